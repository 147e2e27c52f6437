// Stand-in for TextMeshPro: text components and input fields keep the values set on them; nothing is
// drawn. Typing into a field is its text being set and its onEndEdit invoked.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        Right = 516,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
    }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";

        public float fontSize { get; set; } = 36f;

        public TMP_FontAsset font { get; set; }

        public Material fontSharedMaterial { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool enableWordWrapping { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; }

        public bool enableAutoSizing { get; set; }

        public float fontSizeMin { get; set; }

        public float fontSizeMax { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            IntegerNumber,
            DecimalNumber,
        }

        public class OnChangeEvent : UnityEvent<string> { }

        public class SubmitEvent : UnityEvent<string> { }

        private string textSet = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public ContentType contentType { get; set; }

        public int characterLimit { get; set; }

        public TMP_Text textComponent { get; set; }

        public Graphic placeholder { get; set; }

        public string text
        {
            get => textSet;
            set
            {
                SetTextWithoutNotify(value);
                // Fires even when the text is unchanged; TextMeshPro's field returns early when
                // the new text equals the old.
                onValueChanged.Invoke(textSet);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            // With a character limit set, a null input throws here; TextMeshPro's field takes null
            // as an empty string.
            textSet = characterLimit > 0 && input.Length > characterLimit ? input.Substring(0, characterLimit) : input;
            if (textComponent != null)
            {
                textComponent.text = textSet;
            }
        }
    }
}

// Stand-in for the engine's UI (UnityEngine.UI) and canvases: graphics, buttons, sliders, scroll views
// and their settings are kept as set; nothing is drawn. A click is the button's onClick being invoked.
using UnityEngine.Events;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas above = t.GetComponent<Canvas>();
                    if (above != null)
                    {
                        root = above;
                    }
                }
                return root;
            }
        }
    }

    public class AudioListener : Behaviour { }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot argument is dropped: Unity's sprite keeps it and reports it through pivot,
        /// which this one lacks.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>
    /// Unity's Slider holds a value, its minimum and maximum, and an onValueChanged event; this one
    /// holds none of them.
    /// </summary>
    public class Slider : Selectable
    {
    }

    public class ScrollRect : EventSystems.UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped,
        }

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float scrollSensitivity { get; set; } = 1f;
    }

    public class RectMask2D : EventSystems.UIBehaviour { }

    public class Outline : EventSystems.UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public abstract class LayoutGroup : EventSystems.UIBehaviour { }
}

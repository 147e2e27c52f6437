// A box on the Host Settings screen for how many players may join the
// lobby, kept in the mod's config.

using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HarmonyLib;

namespace ExtraHeads.UI;

[HarmonyPatch]
internal static class LobbyPicker
{
    // The row added to the host settings panel, which grows by its height:
    // Confirm and Back move down by half of it, the options up by half.
    const float ExtraHeight = 34, RowY = -19;

    // The label, to the left of the box.
    const float LabelX = -68, LabelWidth = 110, LabelSize = 13;

    // The number box, wide enough for two digits.
    const float FieldX = 24, FieldWidth = 48;
    const int Digits = 2;

    // The allowed range, to the right of the box.
    const float RangeX = 88, RangeWidth = 60, RangeSize = 11;

    const string RowName = "ExtraHeads LobbySize";

    [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.Start))]
    [HarmonyPostfix]
    static void AddPicker(MenuManager __instance)
    {
        if (__instance.isInitScene || __instance.HostSettingsScreen == null || OtherExpanders.Found) return;

        // The row is built once per screen; its name tells whether it is
        // already there.
        Transform? screen = __instance.HostSettingsScreen.transform.Find("HostSettingsContainer");
        Transform? back = screen?.Find("Back");
        Transform? confirm = screen?.Find("Confirm");
        TextMeshProUGUI? title = screen?.Find("LobbyHostOptions/LANOptions/Header")?.GetComponent<TextMeshProUGUI>();
        Transform? nameField = screen?.Find("LobbyHostOptions/OptionsNormal/ServerNameField");
        // Any missing part, or a row already added, stops the change before the panel is resized.
        // Without this check, a second run would grow the panel twice.
        if (screen == null || back == null || confirm == null || title == null || nameField == null || screen.Find(RowName) != null)
        {
            Plugin.Logger.LogWarning("Host settings screen not as expected; no lobby size box.");
            return;
        }

        RectTransform panel = (RectTransform)screen;
        panel.sizeDelta += new Vector2(0, ExtraHeight);

        // Make room for the row.
        foreach (Transform child in screen)
        {
            RectTransform r = (RectTransform)child;
            // Moving the bottom buttons down and the options up by half of the added height each,
            // while the panel's height grows by all of it, opens a gap of that height around the
            // centre line. The new row goes into that gap.
            if (child == confirm || child == back) r.anchoredPosition -= new Vector2(0, ExtraHeight / 2);
            else if (child.name == "LobbyHostOptions") r.anchoredPosition += new Vector2(0, ExtraHeight / 2);
        }

        RectTransform row = new GameObject(RowName, typeof(RectTransform)).GetComponent<RectTransform>();
        row.SetParent(screen, false);
        row.pivot = row.anchorMax = row.anchorMin = new Vector2(0.5f, 0.5f);
        row.anchoredPosition = new Vector2(0, RowY);
        row.sizeDelta = new Vector2(panel.sizeDelta.x, ExtraHeight);

        // Typed, like the server name above, with its range beside it.
        Text(row, "Label", "Lobby size:", title, LabelSize, LabelX, LabelWidth, TextAlignmentOptions.Right);
        Text(row, "Range", string.Format("({0}-{1})", LobbySize.Smallest, LobbySize.Ceiling), title, RangeSize, RangeX, RangeWidth, TextAlignmentOptions.Left);
        // Take writes back to this field, so it holds the one most recently built.
        field = NumberBox(row, nameField);
    }

    // The number box, cloned from the screen's own server name field so it
    // looks like the rest of the screen.
    static TMP_InputField NumberBox(RectTransform row, Transform template)
    {
        GameObject field = Object.Instantiate(template.gameObject, row, false);
        field.name = "Size";
        // The template may be hidden, and the clone starts in the template's active state.
        field.SetActive(true);

        // Centred, and as wide on screen as FieldWidth whatever its scale.
        RectTransform rect = (RectTransform)field.transform;
        rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(FieldX, 0);
        // Dividing by the scale makes the drawn width FieldWidth. For example, at scale 2 the
        // sizeDelta is 24.
        rect.sizeDelta = new Vector2(FieldWidth / rect.localScale.x, rect.sizeDelta.y);

        TMP_InputField box = field.GetComponent<TMP_InputField>();
        // The template's listeners are dropped.
        box.onValueChanged = new TMP_InputField.OnChangeEvent();
        box.onEndEdit = new TMP_InputField.SubmitEvent();
        box.onSubmit = new TMP_InputField.SubmitEvent();
        box.contentType = TMP_InputField.ContentType.IntegerNumber;
        box.characterLimit = Digits;
        box.textComponent.alignment = TextAlignmentOptions.Center;
        if (box.placeholder is TMP_Text hint) { hint.text = LobbySize.Vanilla.ToString(); hint.alignment = TextAlignmentOptions.Center; }
        // The box starts from the saved value, not from the placeholder.
        box.text = Plugin.BoundConfig.LobbySize.Value.ToString();
        box.onEndEdit.AddListener(Take);
        return box;
    }

    static TMP_InputField? field;

    // A typed number is clamped into the range; the box then shows the
    // value that was kept.
    static void Take(string typed)
    {
        var size = Plugin.BoundConfig.LobbySize;
        // Text that is not a number leaves the value as it was. Numbers outside the range are
        // clamped, so 0 becomes 1 and 99 becomes 16.
        if (int.TryParse(typed, out int number)) size.Value = Mathf.Clamp(number, LobbySize.Smallest, LobbySize.Ceiling);
        // Without notify, the rewrite does not fire the box's change events again.
        if (field != null) field.SetTextWithoutNotify(size.Value.ToString());
    }

    // A label in the row, in the screen's own font and colour.
    static void Text(RectTransform row, string name, string text, TextMeshProUGUI style, float size,
                     float x, float width, TextAlignmentOptions align)
    {
        TextMeshProUGUI label = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        RectTransform rect = label.rectTransform;
        rect.SetParent(row, false);
        rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(x, 0);
        rect.sizeDelta = new Vector2(width, row.sizeDelta.y);

        label.font = style.font;
        label.fontSharedMaterial = style.fontSharedMaterial;
        label.color = style.color;
        label.fontSize = size;
        label.alignment = align;
        label.enableWordWrapping = false;
        label.text = text;
    }
}

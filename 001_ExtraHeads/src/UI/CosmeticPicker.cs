// The cosmetics picker, reached from a Cosmetics button on the main menu and
// on the pause menu.
//
// Both rows already have a Settings button, so the Cosmetics one is a copy
// of it, put right under it, with its own label and click.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ExtraHeads.Cosmetics;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ExtraHeads.UI;

/// <summary>
/// Harmony postfixes on the menu managers' Start add a Cosmetics button to each button row.
/// Clicking it builds the picker under the root canvas. The field open tracks the picker's
/// backdrop, so only one picker is on screen at a time.
/// </summary>
[HarmonyPatch]
internal static class CosmeticPicker
{
    // The card grid, as shares of the screen's height, so it is the same
    // size whatever the window. Five a row, then as many rows as needed.
    const float CellShare = 0.15f, PadShare = 0.025f, HeaderShare = 0.11f,
                FooterShare = 0.09f;
    /// <summary>
    /// With seven cosmetics, for example, the grid has two rows: five cards in the first and two in
    /// the second.
    /// </summary>
    const int Columns = 5;

    // The text size of the card names and the buttons.
    const float NameSize = 0.024f, TitleSize = 0.05f, HintSize = 0.026f,
                ButtonTextSize = 0.032f;

    static readonly Color Backdrop = new(0, 0, 0, 0.6f);
    static readonly Color Panel = new(0.12f, 0.02f, 0.01f, 0.97f);
    static readonly Color Cell = new(0.22f, 0.05f, 0.03f, 1f);
    static readonly Color CellWorn = new(0.55f, 0.2f, 0.05f, 1f);
    static readonly Color Orange = new(1f, 0.45f, 0.1f, 1f);

    const string ButtonName = "ExtraHeads Cosmetics Button";
    const string PanelName = "ExtraHeads Cosmetics";
    /// <summary>
    /// This is the backdrop of the picker on screen, or null when none is open. Open calls Close
    /// first, so a second Open replaces the picker rather than stacking another.
    /// </summary>
    static GameObject? open;

    [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.Start))]
    [HarmonyPostfix]
    static void MainMenuButton(MenuManager __instance)
    {
        // The main menu gets no button in the init scene, when it has no button row, or when
        // OtherExpanders.Found is set.
        if (__instance.isInitScene || __instance.menuButtons == null || OtherExpanders.Found) return;
        AddButton(__instance.menuButtons.transform);
    }

    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.Start))]
    [HarmonyPostfix]
    static void PauseMenuButton(QuickMenuManager __instance)
    {
        if (__instance.mainButtonsPanel != null) AddButton(__instance.mainButtonsPanel.transform);
    }

    /// <summary>
    /// Closing the pause menu also destroys the picker, so it cannot stay over the game.
    /// </summary>
    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.CloseQuickMenu))]
    [HarmonyPostfix]
    static void CloseWithPauseMenu() => Close();

    static void AddButton(Transform buttons)
    {
        CosmeticLibrary.Load();
        // The library is loaded before it is counted. With no cosmetics there is no button, and
        // the lookup by name stops a second copy when Start runs again on the same row.
        if (CosmeticLibrary.All.Count == 0 || buttons.Find(ButtonName) != null) return;

        // The row's settings button is the one to copy.
        Transform? settings = buttons.Cast<Transform>().FirstOrDefault(b =>
            b.GetComponentInChildren<TMP_Text>(true)?.text.ToLowerInvariant().Contains("settings") == true);
        // The settings button is the first child whose label contains "settings" in any case. A
        // row without one gets no Cosmetics button.
        if (settings == null || settings.GetComponent<Button>() == null)
        {
            Plugin.Logger.LogWarning($"No Settings button in {buttons.name}; no Cosmetics button there.");
            return;
        }

        GameObject copy = UnityEngine.Object.Instantiate(settings.gameObject, buttons, false);
        copy.name = ButtonName;
        TMP_Text label = copy.GetComponentInChildren<TMP_Text>(true);
        // The replacement follows the case of the match: "SETTINGS" becomes "COSMETICS",
        // "settings" becomes "cosmetics", and any other casing, such as "Settings", becomes
        // "Cosmetics".
        label.text = Regex.Replace(label.text, "settings", m =>
            m.Value == "SETTINGS" ? "COSMETICS" : m.Value == "settings" ? "cosmetics" : "Cosmetics", RegexOptions.IgnoreCase);

        Button button = copy.GetComponent<Button>();
        // A fresh event replaces the onClick copied from the settings button, so a click on the
        // copy only opens the picker.
        button.onClick = new Button.ButtonClickedEvent();
        // The copied label is passed on as the source of the picker's font and material.
        button.onClick.AddListener(() => Open(buttons, label));
        // This places the copy directly after the settings button in the hierarchy, which is the
        // order a layout group lays out.
        copy.transform.SetSiblingIndex(settings.GetSiblingIndex() + 1);

        // A row with a layout group places the copy itself; otherwise the
        // buttons are re-spaced by hand.
        if (buttons.GetComponent<LayoutGroup>() == null)
            Respace(buttons, (RectTransform)settings, (RectTransform)copy.transform);
    }

    /// <summary>
    /// Re-spaces the row's buttons, ours included, evenly between the row's
    /// top and bottom buttons as they were.
    /// </summary>
    static void Respace(Transform buttons, RectTransform settings, RectTransform ours)
    {
        // The candidates are the active children holding a Button, leaving out ours. They are
        // sorted from top to bottom by the y of their Button, measured in the row's space.
        List<RectTransform> row = buttons.Cast<RectTransform>()
            .Where(c => c != ours && c.gameObject.activeSelf && c.GetComponentInChildren<Button>() != null)
            .OrderByDescending(c => Top(c)).ToList();

        // If there are fewer than two buttons, or the settings button is inactive, ours goes 1.2
        // button heights below the settings button and nothing else moves.
        if (row.Count < 2 || !row.Contains(settings))
        {
            ours.anchoredPosition = settings.anchoredPosition - new Vector2(0, settings.rect.height * 1.2f);
            return;
        }

        float Top(RectTransform row) => buttons.InverseTransformPoint(
            row.GetComponentInChildren<Button>().transform.position).y;

        // The old top and bottom buttons stay the ends of the row; every other button, ours
        // included, is spread between them.
        float topY = Top(row[0]);
        float bottomY = Top(row[^1]);
        // Each y is recorded before anything moves, because the moves below are applied as offsets
        // from these values.
        Dictionary<RectTransform, float> before = row.ToDictionary(c => c, Top);

        ours.anchoredPosition = settings.anchoredPosition;
        // The copy starts where the settings button is, so it shares that button's recorded y.
        before[ours] = before[settings];
        row.Insert(row.IndexOf(settings) + 1, ours);

        // Example: four buttons from y 100 to -50 become five with ours. The spacing is 150 / 4 =
        // 37.5, so the targets are 100, 62.5, 25, -12.5 and -50.
        float spacing = (topY - bottomY) / (row.Count - 1);
        for (int i = 0; i < row.Count; i++)
            row[i].anchoredPosition += new Vector2(0, topY - i * spacing - before[row[i]]);
    }

    // --- the panel ---

    internal static void Open(Transform near, TMP_Text style)
    {
        Close();
        // Sizes are derived from the root canvas's height, so the picker scales with the screen.
        Canvas? canvas = near.GetComponentInParent<Canvas>()?.rootCanvas;
        if (canvas == null) return;

        RectTransform screen = (RectTransform)canvas.transform;
        float h = screen.rect.height;

        float cell = h * CellShare;
        float pad = h * PadShare;
        int rows = Mathf.CeilToInt((float)CosmeticLibrary.All.Count / Columns);
        // With CellShare 0.15 and PadShare 0.025, the width is 5 × 0.15 + 6 × 0.025 = 0.9 of the
        // screen height. For two rows, the height is 0.11 + 0.30 + 0.025 + 0.09 + 0.025 = 0.55 of
        // it.
        float width = Columns * cell + (Columns + 1) * pad;
        // Header with its subtitle, the grid, the buttons, and pads around.
        float height = h * HeaderShare + rows * cell + (rows - 1) * pad + h * FooterShare + pad;

        // Full screen, for the dark behind it and to take clicks away.
        RectTransform backdrop = Rect(PanelName, screen, Backdrop);
        backdrop.anchorMin = Vector2.zero; backdrop.anchorMax = Vector2.one;
        backdrop.offsetMin = backdrop.offsetMax = Vector2.zero;
        // Destroying the backdrop removes the whole picker, because everything else is built under
        // it.
        open = backdrop.gameObject;

        RectTransform panel = Rect("Panel", backdrop, Panel);
        panel.sizeDelta = new Vector2(width, height);
        panel.gameObject.AddComponent<Outline>().effectColor = Orange;

        // The title sits 38% of the way down the header band and the hint 82% of the way down.
        Label(panel, "Title", "COSMETICS", style, h * TitleSize, new Vector2(0, height / 2 - h * HeaderShare * .38f), width, Orange);
        Label(panel, "Hint", "Click to wear or take off. Any mix; everyone sees them.", style,
              h * HintSize, new Vector2(0, height / 2 - h * HeaderShare * .82f), width, new Color(1f, 0.8f, 0.6f));

        // This one set is shared by every card's handler and by the take-all-off button, so their
        // changes stay in step.
        HashSet<string> worn = new(Wardrobe.Split(Wardrobe.LocalWorn));
        List<(string id, Image card, Outline outline)> cells = new();
        // This is the centre y of the first row, just below the header.
        float top = height / 2 - h * HeaderShare - cell / 2;

        for (int i = 0; i < CosmeticLibrary.All.Count; i++)
        {
            CosmeticLibrary.Cosmetic cosmetic = CosmeticLibrary.All[i];
            // For example, card 7 lands in column 7 % 5 = 2 and row 7 / 5 = 1.
            Vector2 pos = new(-width / 2 + pad + cell / 2 + i % Columns * (cell + pad),
                              top - i / Columns * (cell + pad));

            RectTransform card = Rect(cosmetic.Id, panel, Cell);
            card.sizeDelta = new Vector2(cell, cell);
            card.anchoredPosition = pos;
            Outline outline = card.gameObject.AddComponent<Outline>();
            outline.effectDistance = new Vector2(2, 2);

            // The item's icon, not a click target: the card takes the click.
            if (cosmetic.Icon != null)
            {
                RectTransform icon = Rect("Icon", card, Color.white);
                Image picture = icon.GetComponent<Image>();
                picture.sprite = cosmetic.Icon;
                picture.preserveAspect = true;
                picture.raycastTarget = false;
                icon.sizeDelta = new Vector2(cell * 0.6f, cell * 0.6f);
                icon.anchoredPosition = new Vector2(0, cell * 0.17f);
            }

            // A name may wrap onto two lines inside 94% of the card's width.
            Label(card, "Name", cosmetic.Name, style, h * NameSize, new Vector2(0, -cell * 0.32f), cell * 0.94f, Color.white, 2);

            Button button = card.gameObject.AddComponent<Button>();
            button.targetGraphic = card.GetComponent<Image>();
            // The id is held by each card's own handler, so a click toggles only that card's item.
            string id = cosmetic.Id;
            button.onClick.AddListener(() =>
            {
                // Remove returns false when the item was not worn, and then it is added, so each
                // click toggles the item. The set is then saved as a comma-joined list.
                if (!worn.Remove(id)) worn.Add(id);
                Wardrobe.SetLocal(string.Join(",", worn));
                Paint(cells, worn);
            });
            cells.Add((cosmetic.Id, card.GetComponent<Image>(), outline));
        }
        // The first paint shows what was already worn when the picker opened.
        Paint(cells, worn);

        float footer = -height / 2 + pad + h * FooterShare * .45f;
        TextButton(panel, "Take all off", style, h, new Vector2(-width / 4, footer), () =>
        {
            worn.Clear();
            Wardrobe.SetLocal("");
            Paint(cells, worn);
        });
        TextButton(panel, "Done", style, h, new Vector2(width / 4, footer), Close);
    }

    static void Paint(List<(string id, Image card, Outline outline)> cells, HashSet<string> worn)
    {
        // Every card is repainted on each change: worn cards get the brighter fill and an orange
        // outline, and the others a clear outline.
        foreach (var (id, card, outline) in cells)
        {
            bool on = worn.Contains(id);
            card.color = on ? CellWorn : Cell;
            outline.effectColor = on ? Orange : Color.clear;
        }
    }

    internal static void Close() { if (open != null) { UnityEngine.Object.Destroy(open); open = null; } }

    // --- helpers ---

    static RectTransform Rect(string name, Transform parent, Color colour)
    {
        // With centred anchors and pivot, anchoredPosition is the offset of the centre from the
        // parent's centre. Every position in the picker relies on this.
        RectTransform rect = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.GetComponent<Image>().color = colour;
        return rect;
    }

    static void Label(RectTransform parent, string name, string text, TMP_Text style, float size, Vector2 pos, float width, Color colour, int lines = 1)
    {
        TextMeshProUGUI label = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        RectTransform rect = label.rectTransform;
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = pos;
        // A single line is 1.4 times the font size tall; n lines are 1.2 × n, so two lines come to
        // 2.4.
        rect.sizeDelta = new Vector2(width, size * (lines == 1 ? 1.4f : 1.2f * lines));
        label.font = style.font;
        label.fontSharedMaterial = style.fontSharedMaterial;
        label.color = colour;
        // A text longer than its width shrinks to fit.
        label.enableAutoSizing = true;
        label.fontSizeMax = size;
        // Auto sizing may shrink one-line text to half size, but multi-line text only to 80%,
        // since wrapping takes up the rest.
        label.fontSizeMin = size * (lines == 1 ? 0.5f : .8f);
        label.alignment = TextAlignmentOptions.Center;
        label.enableWordWrapping = lines > 1;
        label.raycastTarget = false;
        label.text = text;
    }

    static void TextButton(RectTransform parent, string text, TMP_Text style, float h, Vector2 pos, UnityAction act)
    {
        RectTransform rect = Rect(text, parent, Cell);
        // Each footer button is 0.26 of the screen height wide. Its label is 0.25, which leaves a
        // small margin.
        rect.sizeDelta = new Vector2(h * .26f, h * .06f);
        rect.anchoredPosition = pos;
        rect.gameObject.AddComponent<Outline>().effectColor = Orange;

        Label(rect, "Text", text, style, h * ButtonTextSize, Vector2.zero, h * .25f, Orange);

        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = rect.GetComponent<Image>();
        button.onClick.AddListener(act);
    }
}

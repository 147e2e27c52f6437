using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ExtraHeads.UI;

/// <summary>
/// With more than four crew, the end-of-round results are laid out as a grid of cells, four to a row,
/// over the game's own four-slot panel, which is hidden meanwhile.
/// </summary>
[HarmonyPatch]
static class ResultsGrid
{
    const int Columns = 4;
    const float CellGap = 4;
    const float Padding = 4;
    const float NameSize = 12;
    const float NoteSize = 9;
    const float BorderWidth = 1.5f;
    const string GridName = "ExtraHeads Results";

    static readonly Vector2 AreaCentre = new(8, 11);
    static readonly Vector2 AreaSize = new(402, 210);
    static readonly Vector2 IconSize = new(24, 14); // the alive/dead icon, drawn at its own ratio
    static readonly Color Backing = new(0.27f, 0.02f, 0.02f); // dark red behind the grid

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.FillEndGameStats))]
    [HarmonyPostfix]
    static void FillGrid(HUDManager __instance, EndOfGameStats stats)
    {
        var ui = __instance.statsUIElements;
        // The grid goes into the grandparent of the first name text; with no name texts there is
        // nowhere to put it.
        var art = ui.playerNamesText.Length > 0 ? ui.playerNamesText[0].transform.parent?.parent : null;
        if (art == null)
            return;

        // Everyone who took part in the round, in slot order.
        var listed = new List<int>();
        var everyone = StartOfRound.Instance.allPlayerScripts;
        // Players who left mid-game or died still get a cell, unless they have since rejoined.
        for (int i = 0; i < everyone.Length; i++)
            if (everyone[i].disconnectedMidGame || everyone[i].isPlayerDead || everyone[i].isPlayerControlled)
                if (!LeftPlayers.Rejoined(everyone[i]))
                    listed.Add(i);

        // Preview cells only pad the count up to Preview.Players; they never add to a larger real
        // crew.
        var cells = listed.Count + Preview.ExtraResults(listed.Count);
        // Five or more cells, or a listed seat with no row of its own, switch to the grid; four or
        // fewer in the game's rows stay there.
        var grid = cells > Columns || listed.Exists(seat => seat >= ui.playerNamesText.Length);

        // Without the grid, the game's own slots show them, and nothing here moves.
        for (int i = 0; i < ui.playerNamesText.Length; i++)
            ui.playerNamesText[i].transform.parent.gameObject.SetActive(!grid);

        // An earlier round's grid is always removed, even when this round needs none, so it can't
        // linger over the game's slots.
        var stale = art.Find(GridName); // the grid from an earlier round
        if (stale != null)
            Object.Destroy(stale.gameObject);
        if (!grid)
            return;

        var frame = Box(art, GridName, AreaCentre, AreaSize, Backing);

        // At least one row, e.g. 6 cells give ceil(6 / 4) = 2 rows.
        var rows = Mathf.Max(1, Mathf.CeilToInt(cells / (float)Columns));
        // With 2 rows a cell is (402 - 8 - 12) / 4 = 95.5 wide and (210 - 12) / 2 = 99 tall.
        var cell = new Vector2((AreaSize.x - 2 * Padding - CellGap * (Columns - 1)) / Columns, (AreaSize.y - CellGap * (rows + 1)) / rows);
        var style = ui.playerNamesText[0];

        for (int slot = 0; slot < cells; slot++)
        {
            var column = slot % Columns;
            var row = slot / Columns;
            // Cells fill left to right, then downward, e.g. column 0's centre is -201 + 4 + 47.75
            // = -149.25.
            var origin = new Vector2(-AreaSize.x / 2 + Padding + cell.x / 2 + column * (cell.x + CellGap),
                                     AreaSize.y / 2 - Padding - cell.y / 2 - row * (cell.y + CellGap));

            // Each cell is outlined in the names' text colour.
            var box = Box(frame, $"Cell {slot}", origin, cell, Color.clear);
            Outline(box, style.color);

            if (slot < listed.Count)
            {
                var player = everyone[listed[slot]];
                var notes = stats.allPlayerStats[listed[slot]].playerNotes;
                var left = LeftPlayers.HasLeft(player);
                // A death by abandonment and a player who left both show the missing icon.
                var icon = player.isPlayerDead
                    ? (player.causeOfDeath == CauseOfDeath.Abandoned ? ui.missingIcon : ui.deceasedIcon)
                    : left ? ui.missingIcon : ui.aliveIcon;
                // Only the first note is shown; a player who left gets a fixed note instead.
                var note = left ? LeftPlayers.Note : notes.Count > 0 ? notes[0] : "";
                Fill(box, cell, style, player.playerUsername, icon, note);
            }
            else // a preview slot
            {
                // Preview cells vary their icon and note by slot so a mixed grid can be seen.
                Fill(box, cell, style, Preview.Name(slot), slot % 3 == 0 ? ui.deceasedIcon : ui.aliveIcon,
                    slot % 2 == 0 ? "Most paranoid employee" : "");
            }
        }
    }

    static void Fill(RectTransform frame, Vector2 cell, TextMeshProUGUI style, string name, Sprite icon, string note)
    {
        // The name sits along the cell's top edge, inset by the padding.
        Text(frame, "Name", name, style, NameSize, new Vector2(0, cell.y / 2 - Padding - 6), new Vector2(cell.x - 2 * Padding, 14));

        // The state icon sits in the bottom-right corner, and the note takes the width left of it.
        var state = Box(frame, "State", new Vector2(cell.x / 2 - Padding - IconSize.x / 2, -cell.y / 2 + Padding + IconSize.y / 2), IconSize, style.color);
        var image = state.GetComponent<Image>();
        image.sprite = icon;
        // The sprite keeps its own proportions inside the 24 x 14 box.
        image.preserveAspect = true;

        if (note.Length > 0)
        {
            // E.g. 95.5 - 24 - 12 = 59.5 wide for a 95.5-wide cell, keeping the note clear of the
            // icon.
            var noteWidth = cell.x - IconSize.x - NameSize;
            Text(frame, "Note", "* " + note, style, NoteSize,
                new Vector2(-cell.x / 2 + Padding + noteWidth / 2, -cell.y / 2 + Padding + NoteSize), new Vector2(noteWidth, 20));
        }
    }

    /// <summary>
    /// Centre-anchored and centre-pivoted, so every position passed in is measured from the
    /// parent's centre.
    /// </summary>
    static RectTransform Box(Transform parent, string name, Vector2 centre, Vector2 size, Color color)
    {
        var box = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
        box.SetParent(parent, false);
        box.pivot = box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
        box.anchoredPosition = centre;
        box.sizeDelta = size;
        box.GetComponent<Image>().color = color;
        return box;
    }

    /// <summary>
    /// Each line is centred on an edge, so half of its width falls outside the frame.
    /// </summary>
    static void Outline(RectTransform frame, Color color)
    {
        var size = frame.sizeDelta;
        Box(frame, "Top", new Vector2(0, size.y / 2), new Vector2(size.x, BorderWidth), color);
        Box(frame, "Bottom", new Vector2(0, -size.y / 2), new Vector2(size.x, BorderWidth), color);
        Box(frame, "Left", new Vector2(-size.x / 2, 0), new Vector2(BorderWidth, size.y), color);
        Box(frame, "Right", new Vector2(size.x / 2, 0), new Vector2(BorderWidth, size.y), color);
    }

    // A label styled after the game's own text: same font, material and colour.
    static void Text(RectTransform parent, string name, string text, TextMeshProUGUI style,
        float size, Vector2 centre, Vector2 box)
    {
        // Created unstyled; every visual setting is copied from the game's label below.
        var label = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        var rect = label.rectTransform;
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = centre;
        rect.sizeDelta = box;
        label.font = style.font;
        label.fontSharedMaterial = style.fontSharedMaterial;
        label.color = style.color;
        label.fontSize = size;
        label.alignment = TextAlignmentOptions.TopLeft;
        label.overflowMode = TextOverflowModes.Ellipsis; // long text ends in an ellipsis
        label.text = text;
    }
}

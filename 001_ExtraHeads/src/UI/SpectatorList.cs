using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ExtraHeads.UI;

/// <summary>
/// More boxes would run off the bottom of the screen, so every five start the next column over,
/// kept in player order and at positions measured from where the first column starts.
/// </summary>
[HarmonyPatch]
static class SpectatorList
{
    const float RowSpacing = 70;
    const float FirstX = -64, FirstY = 0;
    const int RowsPerColumn = 5;
    const float ColumnSpacing = 170; // sideways, comfortably wider than a box is tall
    /// <summary>
    /// Preview boxes are kept between calls and reused, not rebuilt each update.
    /// </summary>
    static readonly Dictionary<int, RectTransform> previewBoxes = new();

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.UpdateBoxesSpectateUI))]
    [HarmonyPostfix]
    static void WrapIntoColumns(HUDManager __instance, Dictionary<Animator, PlayerControllerB> ___spectatingPlayerBoxes)
    {
        if (!LobbySize.Expanded)
            return;

        // Real and preview boxes are ordered by player slot, so the columns follow player order.
        var boxes = ___spectatingPlayerBoxes
            .Where(pair => pair.Key != null && pair.Key.gameObject.activeSelf) // only the boxes the game shows
            .Select(pair => ((int)pair.Value.playerClientId, (RectTransform)pair.Key.transform))
            .Concat(PreviewBoxes(__instance))
            .OrderBy(box => box.Item1)
            .Select(box => box.Item2)
            .ToList();

        for (int i = 0; i < boxes.Count; i++)
        {
            // E.g. the 8th box (i = 7) goes to column 1, row 2, at (106, -140).
            var column = i / RowsPerColumn;
            var row = i % RowsPerColumn;
            boxes[i].anchoredPosition = new Vector2(FirstX + column * ColumnSpacing, FirstY - row * RowSpacing);
        }
    }

    static IEnumerable<(int, RectTransform)> PreviewBoxes(HUDManager hud)
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        for (int slot = 0; slot < Preview.Players && slot < players.Length; slot++)
        {
            // A slot with a real player already has a box from the game.
            if (players[slot].isPlayerControlled || players[slot].isPlayerDead)
            {
                if (previewBoxes.TryGetValue(slot, out var taken) && taken != null)
                    Object.Destroy(taken.gameObject); // the real game already made a box for it
                continue;
            }
            // The null check also catches a cached box that Unity has destroyed, which is then
            // remade.
            if (!previewBoxes.TryGetValue(slot, out var box) || box == null)
            {
                var copy = Object.Instantiate(hud.spectatingPlayerBoxPrefab, hud.SpectateBoxesContainer, false);
                copy.SetActive(true);
                copy.GetComponentInChildren<TextMeshProUGUI>().text = Preview.Name(slot);
                previewBoxes[slot] = box = (RectTransform)copy.transform;
            }
            yield return (slot, box);
        }
    }
}

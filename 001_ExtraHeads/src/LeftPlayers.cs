/*
 * Marks players who disconnected mid-round on the end-of-round stats screen, and blanks the row of
 * a slot whose player came back in another slot. HasLeft and Rejoined share three tests
 * (disconnected mid-game, not controlled, not dead), and HasLeft also excludes Rejoined, so a row
 * is never both. MarkRows runs after FillEndGameStats, so its edits replace what the game wrote
 * there. ForgetLeavers clears the disconnected flag on every player after dead players are
 * revived.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Linq;
using TMPro;
using UnityEngine;

namespace ExtraHeads;

[HarmonyPatch]
internal static class LeftPlayers {
    internal const string Note = "Left the game";

    internal static bool HasLeft(PlayerControllerB player) =>
        player.disconnectedMidGame && !player.isPlayerControlled
        && !player.isPlayerDead && !Rejoined(player);

    /// <summary>
    /// A zero Steam ID never counts as rejoined, so two slots that both hold zero are not matched
    /// to each other.
    /// </summary>
    internal static bool Rejoined(PlayerControllerB player) =>
        player.disconnectedMidGame && !player.isPlayerControlled
        && !player.isPlayerDead
        && player.playerSteamId != 0UL
        && StartOfRound.Instance.allPlayerScripts.Any(
                other => other != player && other.playerSteamId == player.playerSteamId
                         && (other.isPlayerControlled || other.isPlayerDead));

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.FillEndGameStats))]
    [HarmonyPostfix]
    private static void MarkRows(HUDManager __instance) {
        EndOfGameStatUIElements stats = __instance.statsUIElements;
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;

        // Bounded by both arrays, because the stats screen may have fewer rows than there are
        // player slots.
        for (int slot = 0; slot < players.Length && slot < stats.playerNamesText.Length; slot++) {
            // A rejoined player's old slot gets a blank name, a hidden state icon and no notes.
            if (Rejoined(players[slot])) {
                stats.playerNamesText[slot].text = "";
                stats.playerStates[slot].enabled = false;
                stats.playerNotesText[slot].text = "";
            } else if (HasLeft(players[slot])) {
                // A leaver gets the missing icon and a single note built from Note.
                stats.playerStates[slot].sprite = stats.missingIcon;
                stats.playerNotesText[slot].text = $"Notes: \n* {Note}\n";
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    [HarmonyPostfix]
    private static void ForgetLeavers(StartOfRound __instance) {
        foreach (PlayerControllerB player in __instance.allPlayerScripts)
            player.disconnectedMidGame = false;
    }
}

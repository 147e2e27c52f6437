/*
 * Rewrites the game's own methods at load time so that hardcoded player counts follow the lobby
 * size. Most transpilers give Il.Swap two things: a predicate that spots a constant 4 in one
 * particular IL shape, such as a loop bound after a local load or the length of a new array, and a
 * factory that emits a call to a LobbySize getter in its place. Il.Swap edits a method only when
 * it finds exactly the number of matches the patch expects. A few patches route the count through
 * helpers here or LobbySize.LoopEnd instead, and two prefixes guard the player-list removal and
 * fill in chat name tags above the vanilla slots.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ExtraHeads
{
    /// <summary>
    /// Hardcoded player counts in code the game ships, widened to the lobby size.
    /// </summary>
    [HarmonyPatch]
    internal static class GameFixes
    {
        /// <summary>
        /// Expects exactly one `ldloc; ldc 4; branch` loop bound in OnClientConnect and swaps the 4
        /// for the LobbySize.Slots getter.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnClientConnect))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> FreeSlotSearch(IEnumerable<CodeInstruction> code)
            => Il.Swap(code, "OnClientConnect", 1, Il.LoopTo4, Il.Slots);

        /// <summary>
        /// Two hits in total are required, counting both shapes together: an array created with
        /// length 4 and a loop bounded by 4. If either shape changes, the count no longer matches
        /// and the method is left unedited.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SyncShipUnlockablesServerRpc))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> SuitsServer(IEnumerable<CodeInstruction> code)
            => Il.Swap(code, "SyncShipUnlockablesServerRpc", 2,
                (c, i) => Il.NewArrayOf4(c, i) || Il.LoopTo4(c, i), Il.Slots);

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SyncShipUnlockablesClientRpc))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> SuitsClient(IEnumerable<CodeInstruction> code)
            => Il.Swap(code, "SyncShipUnlockablesClientRpc", 1, Il.LoopTo4, Il.Slots);

        /// <summary>
        /// The empty Type array selects the parameterless overload. The two `new T[4]` arrays in it
        /// are sized from LobbySize.Slots instead.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SyncAllPlayerLevelsServerRpc), new Type[] { })]  // levels
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Levels(IEnumerable<CodeInstruction> code)
            => Il.Swap(code, "SyncAllPlayerLevelsServerRpc", 2, Il.NewArrayOf4, Il.Slots);

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SendNewPlayerValuesServerRpc))] // our name
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Names(IEnumerable<CodeInstruction> code)
            => Il.Swap(code, "SendNewPlayerValuesServerRpc", 1, Il.LoopTo4, Il.Slots);

        /// <summary>
        /// Narrower than LoopTo4: the 4 must follow a local load and be followed by bne.un, a
        /// not-equal compare-and-branch, so other 4s in Update are not counted.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> CameraCheck(IEnumerable<CodeInstruction> code)
            => Il.Swap(code, "PlayerControllerB.Update", 1,
                (c, i) => Il.IsConst(c[i], 4) && i > 0 && Il.LoadsLocal(c[i - 1])
                          && i + 1 < c.Count && (c[i + 1].opcode == OpCodes.Bne_Un || c[i + 1].opcode == OpCodes.Bne_Un_S),
                Il.Slots);

        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.TargetClosestPlayer))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> TargetEverySlot(IEnumerable<CodeInstruction> code)
            => LoopOverGaps(code, nameof(EnemyAI.TargetClosestPlayer));

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.AverageOfLivingGroupedPlayerPositions))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> AverageEverySlot(IEnumerable<CodeInstruction> code)
            => LoopOverGaps(code, nameof(RoundManager.AverageOfLivingGroupedPlayerPositions));

        /// <summary>
        /// Finds `connectedPlayersAmount + 1` feeding a branch. It keeps the add and passes the sum
        /// through LobbySize.LoopEnd, so the loop end becomes whatever LoopEnd returns. For
        /// example, with 2 connected players the sum 3 goes in as LoopEnd(3).
        /// </summary>
        private static IEnumerable<CodeInstruction> LoopOverGaps(IEnumerable<CodeInstruction> code, string where)
            => Il.Swap(code, where, 1,
                (c, i) => c[i].opcode == OpCodes.Add && i >= 2 && Il.IsConst(c[i - 1], 1)
                          && Il.Loads(c[i - 2], nameof(StartOfRound.connectedPlayersAmount))
                          && i + 1 < c.Count && c[i + 1].Branches(out _),
                () => new[]
                {
                    new CodeInstruction(OpCodes.Add),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LobbySize), nameof(LobbySize.LoopEnd))),
                });

        /// <summary>
        /// The 4 tested by a branch becomes the length of this menu's playerListSlots. Ldarg_0
        /// pushes the QuickMenuManager instance that ListRowCount takes as its argument.
        /// </summary>
        [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.AddUserToPlayerList))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> ListRows(IEnumerable<CodeInstruction> code)
            => Il.Swap(code, "AddUserToPlayerList", 1,
                (c, i) => Il.IsConst(c[i], 4) && i + 1 < c.Count && c[i + 1].Branches(out _),
                () => new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(GameFixes), nameof(ListRowCount))),
                });

        /// <summary>
        /// Returning false skips the original, so an id that is negative or at or past the slot
        /// array's length never reaches the game's row lookup.
        /// </summary>
        [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.RemoveUserFromPlayerList))]
        [HarmonyPrefix]
        static bool OnlyListedRows(QuickMenuManager __instance, int playerObjectId)
            => playerObjectId >= 0 && playerObjectId < __instance.playerListSlots.Length;

        /// <summary>
        /// Invoked from the patched AddUserToPlayerList IL, with the menu instance that method ran
        /// on.
        /// </summary>
        public static int ListRowCount(QuickMenuManager menu) => menu.playerListSlots.Length;

        /// <summary>
        /// The constant 3 loaded right after playerObjToKick becomes the LobbySize.LastSlot getter,
        /// so the kick bound follows the lobby size rather than slot 3.
        /// </summary>
        [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.ConfirmKickUserFromServer))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> KickAnyone(IEnumerable<CodeInstruction> code)
            => Il.Swap(code, "ConfirmKickUserFromServer", 1,
                (c, i) => Il.IsConst(c[i], 3) && i > 0 && Il.Loads(c[i - 1], nameof(QuickMenuManager.playerObjToKick)),
                Il.LastSlot);

        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.AddChatMessage))]
        [HarmonyPrefix]
        static void NameEveryone(ref string chatMessage)
        {
            // Leaves the message alone unless the lobby is expanded and the text holds a
            // `[playerNum` tag; `ref` lets the rewritten text reach the original method.
            if (!LobbySize.Expanded || string.IsNullOrEmpty(chatMessage) || !chatMessage.Contains("[playerNum"))
                return;
            var players = StartOfRound.Instance.allPlayerScripts;
            var text = new System.Text.StringBuilder(chatMessage);
            // Starts at LobbySize.Vanilla, leaving lower tags to the game. With 6 players, tags
            // from index Vanilla up to `[playerNum5]` become those players' usernames.
            for (int i = LobbySize.Vanilla; i < players.Length; i++)
                text.Replace(string.Format("[playerNum{0}]", i), players[i].playerUsername);
            chatMessage = text.ToString();
        }

        /// <summary>
        /// Expects one `allPlayerScripts.Length` in FillEndGameStats. The replacement keeps ldlen
        /// and adds conv.i4, because ldlen yields a native unsigned size and ShownResults takes an
        /// int.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "FillEndGameStats")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> ResultsRows(IEnumerable<CodeInstruction> code)
            => Il.Swap(code, "FillEndGameStats", 1,
                (c, i) => c[i].opcode == OpCodes.Ldlen && i > 0 && Il.Loads(c[i - 1], nameof(StartOfRound.allPlayerScripts)),
                () => new[]
                {
                    new CodeInstruction(OpCodes.Ldlen),
                    new CodeInstruction(OpCodes.Conv_I4),
                    new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(GameFixes), nameof(ShownResults))),
                });

        /// <summary>
        /// Caps the count at the number of name text fields. For example, 8 players with 4 fields
        /// gives 4, so rows beyond the UI's text fields are not filled.
        /// </summary>
        public static int ShownResults(int players) => Mathf.Min(players, HUDManager.Instance.statsUIElements.playerNamesText.Length);
    }
}

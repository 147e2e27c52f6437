/*
 * Patches enemy and ship code that is built around four players so it covers every slot. Most
 * patches are transpilers that hand the method's IL to Il.Swap with a label for the method, a
 * number, a matcher and a replacement, chosen per method. The two line-of-sight patches share
 * NoAllSeenShortcut. The ShipTeleporter postfix grows its array directly instead.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ExtraHeads;

[HarmonyPatch]
internal static class MonsterFixes {
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.GetClosestPlayer))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> ClosestOfAll(IEnumerable<CodeInstruction> code) =>
        Il.Swap(code, $"{nameof(EnemyAI)}.{nameof(EnemyAI.GetClosestPlayer)}", 1,
                Il.LoopTo4, Il.Slots);

    /// <summary>
    /// NoAllSeenShortcut's matcher takes a constant 4 only when the instruction before it calls
    /// get_Count, so other 4s in the method are left as they are. Its replacement reads
    /// LobbySize.AllSeenShortcut, which is still 4 in a vanilla-size lobby.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.GetAllPlayersInLineOfSight))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> SeenAreSeen(IEnumerable<CodeInstruction> code) =>
        NoAllSeenShortcut(code, $"{nameof(EnemyAI)}.{nameof(EnemyAI.GetAllPlayersInLineOfSight)}");

    /// <summary>
    /// The Maneater's body check goes through the same shortcut replacement as EnemyAI's.
    /// </summary>
    [HarmonyPatch(typeof(CaveDwellerAI), nameof(CaveDwellerAI.GetAllPlayerBodiesInLineOfSight))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> ManeaterSeenAreSeen(IEnumerable<CodeInstruction> code) =>
        NoAllSeenShortcut(code,
                          $"{nameof(CaveDwellerAI)}.{nameof(CaveDwellerAI.GetAllPlayerBodiesInLineOfSight)}");

    // The four that follows a list's count read is the "everyone is seen" check.
    private static IEnumerable<CodeInstruction> NoAllSeenShortcut(
            IEnumerable<CodeInstruction> code,
            string where) =>
        Il.Swap(code, where, 1,
                (codes, i) => Il.IsConst(codes[i], LobbySize.Vanilla) && i > 0
                              && Il.Calls(codes[i - 1], "get_Count"),
                () => new[] {
                        new CodeInstruction(
                                OpCodes.Call,
                                AccessTools.PropertyGetter(typeof(LobbySize), nameof(LobbySize
                                                                   .AllSeenShortcut)))
                });

    [HarmonyPatch(typeof(BushWolfEnemy), nameof(BushWolfEnemy.GetClosestPlayerToNest))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> FoxNest(IEnumerable<CodeInstruction> code) =>
        Il.Swap(code, $"{nameof(BushWolfEnemy)}.{nameof(BushWolfEnemy.GetClosestPlayerToNest)}",
                1, Il.LoopTo4, Il.Slots);

    [HarmonyPatch(typeof(SpringManAI), nameof(SpringManAI.Update))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> CoilHeadWatchers(IEnumerable<CodeInstruction> code) =>
        Il.Swap(code, $"{nameof(SpringManAI)}.{nameof(SpringManAI.Update)}", 1, Il.LoopTo4,
                Il.Slots);

    /// <summary>
    /// ChoosePlayerToHaunt is named by string, and its matcher accepts either the Il.LoopTo4 or the
    /// Il.NewArrayOf4 shape, with 3 passed instead of 1.
    /// </summary>
    [HarmonyPatch(typeof(DressGirlAI), "ChoosePlayerToHaunt")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> GhostGirlChoice(IEnumerable<CodeInstruction> code) =>
        Il.Swap(code, "DressGirlAI.ChoosePlayerToHaunt", 3,
                (codes, i) => Il.LoopTo4(codes, i) || Il.NewArrayOf4(codes, i), Il.Slots);

    /// <summary>
    /// These Start patches match Il.NewArrayOf4 and replace it with Il.Slots.
    /// </summary>
    [HarmonyPatch(typeof(ForestGiantAI), nameof(ForestGiantAI.Start))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> GiantStealth(IEnumerable<CodeInstruction> code) =>
        Il.Swap(code, $"{nameof(ForestGiantAI)}.{nameof(ForestGiantAI.Start)}", 1,
                Il.NewArrayOf4, Il.Slots);

    /// <summary>
    /// Unlike the other Start patches, the Butler's passes 3.
    /// </summary>
    [HarmonyPatch(typeof(ButlerEnemyAI), nameof(ButlerEnemyAI.Start))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> ButlerMemory(IEnumerable<CodeInstruction> code) =>
        Il.Swap(code, $"{nameof(ButlerEnemyAI)}.{nameof(ButlerEnemyAI.Start)}", 3, Il.NewArrayOf4,
                Il.Slots);

    [HarmonyPatch(typeof(BlobAI), nameof(BlobAI.Start))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> HygrodereBodies(IEnumerable<CodeInstruction> code) =>
        Il.Swap(code, $"{nameof(BlobAI)}.{nameof(BlobAI.Start)}", 1, Il.NewArrayOf4, Il.Slots);

    [HarmonyPatch(typeof(CrawlerAI), nameof(CrawlerAI.Start))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> ThumperReach(IEnumerable<CodeInstruction> code) =>
        Il.Swap(code, $"{nameof(CrawlerAI)}.{nameof(CrawlerAI.Start)}", 1, Il.NewArrayOf4,
                Il.Slots);

    [HarmonyPatch(typeof(ShipTeleporter), "Awake")]
    [HarmonyPostfix]
    private static void TeleportAnyone(ref int[] ___playersBeingTeleported) {
        int old = ___playersBeingTeleported.Length;
        // An array that already has Slots entries or more is left alone, as in a vanilla lobby.
        if (old >= LobbySize.Slots) return;

        System.Array.Resize(ref ___playersBeingTeleported, LobbySize.Slots);
        // Resize keeps the old entries. Only the new ones are set to -1; with old 4 and Slots 8,
        // indices 4–7 become -1.
        for (int i = old; i < LobbySize.Slots; i++) ___playersBeingTeleported[i] = -1;
    }
}

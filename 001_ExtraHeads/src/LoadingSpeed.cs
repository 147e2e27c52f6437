/*
 * Times dungeon generation and, when FastLoading is on, raises DunGen's per-frame time budget for
 * asynchronous generation to 40 ms. The GenerateNewFloor prefix sets the budget, notes the frame
 * count and restarts the shared stopwatch. The FinishGeneratingLevel postfix stops it and logs
 * seconds and frames.
 */
using DunGen;
using HarmonyLib;
using System.Diagnostics;
using UnityEngine;

namespace ExtraHeads;

[HarmonyPatch]
internal static class LoadingSpeed {
    private const float FrameBudgetMs = 40f;

    private static readonly Stopwatch building = new();
    private static int frames;

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
    [HarmonyPrefix]
    private static void BuildFaster(RoundManager __instance) {
        DungeonGenerator generator = __instance.dungeonGenerator?.Generator;
        // With no generator the stopwatch is not restarted, so Built logs nothing for this floor.
        if (generator == null) return;

        if (Plugin.BoundConfig.FastLoading.Value && generator.GenerateAsynchronously)
            generator.MaxAsyncFrameMilliseconds = FrameBudgetMs;

        frames = Time.frameCount;
        building.Restart();
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
    [HarmonyPostfix]
    private static void Built() {
        // Guards against a finish with no matching start. Example: frames 1000 at start and 1120
        // at finish logs "over 120 frames".
        if (!building.IsRunning) return;
        building.Stop();

        Plugin.Logger.LogInfo(
                $"Facility built in {building.Elapsed.TotalSeconds:0.00} s over "
                + $"{Time.frameCount - frames} frames "
                + $"(fast loading {(Plugin.BoundConfig.FastLoading.Value ? "on" : "off")}).");
    }
}

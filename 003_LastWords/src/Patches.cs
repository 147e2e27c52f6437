using HarmonyLib;
using UnityEngine;

namespace LastWords;

/// <summary>
/// Hooks into the game.
/// </summary>
[HarmonyPatch]
internal static class Patches
{
    // Register messages first, then give StartOfRound the runner: the runner's Update is what
    // speaks, and it must never run before Register has wired the handlers.

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void StartOfRoundStarted(StartOfRound __instance)
    {
        // Register also clears the host's speech and cooldown tables, so each new StartOfRound
        // begins empty.
        SpiritNet.Register();
        // The runner's OnDestroy unregisters and clears everything, tying the mod's state to this
        // object's lifetime.
        __instance.gameObject.AddComponent<SpiritRunner>();
    }

    // UpdatePlayerVoiceEffects resets any voice we had applied; re-apply the spirits' voices.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.UpdatePlayerVoiceEffects))]
    [HarmonyPostfix]
    private static void VoicesReset() => Spirit.ReapplyVoices();
}

using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace ExtraHeads;

[HarmonyPatch]
internal static class Voice {
    // Per-player voice settings, indexed by playerObjNum, for the slots the game
    // never had.
    private const float PitchLerpSpeed = 3f;
    private const float NeutralPitch = 1f;
    private const float StartVolume = 0.5f;

    // Grows the per-player voice arrays to every slot in an expanded lobby.
    [HarmonyPatch(typeof(SoundManager), "Start")]
    [HarmonyPostfix]
    private static void VoiceForEveryone(SoundManager __instance) {
        // Vanilla lobbies keep the game's own arrays.
        if (!LobbySize.Expanded) return;

        int slots = LobbySize.Slots;

        // New slots get a lerp speed of 3, a neutral pitch of 1 and a volume of 0.5.
        Grow(ref __instance.playerVoicePitchLerpSpeed, slots, PitchLerpSpeed);
        Grow(ref __instance.playerVoicePitchTargets, slots, NeutralPitch);
        Grow(ref __instance.playerVoicePitches, slots, NeutralPitch);
        Grow(ref __instance.playerVoiceVolumes, slots, StartVolume);

        // New slots reuse the existing mixer groups in turn.
        AudioMixerGroup[] mixers = __instance.playerVoiceMixers;
        int known = mixers.Length;
        System.Array.Resize(ref __instance.playerVoiceMixers, slots);
        // Mixers repeat in turn. With four mixers, slot 6 uses mixer 2 and slot 9 uses mixer 1.
        for (int i = known; i < slots; i++)
            __instance.playerVoiceMixers[i] = mixers[i % known];
    }

    private static void Grow(ref float[] values, int slots, float fill) {
        int known = values.Length;
        // Never shrinks an array that is already long enough.
        if (known >= slots) return;

        System.Array.Resize(ref values, slots);
        for (int i = known; i < slots; i++) values[i] = fill;
    }

    // Caps the number of players the method walks at the four real mixer channels.
    [HarmonyPatch(typeof(SoundManager), nameof(SoundManager.SetPlayerVoiceFilters))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> OnlyRealChannels(IEnumerable<CodeInstruction> code) =>
        Il.Swap(code,
                nameof(SoundManager.SetPlayerVoiceFilters), 2,
                (codes, i) => codes[i].opcode == OpCodes.Ldlen && i > 0
                              && Il.Loads(codes[i - 1], nameof(StartOfRound.allPlayerScripts)),
                () => new[] {
                        new CodeInstruction(OpCodes.Ldlen),
                        new CodeInstruction(OpCodes.Conv_I4),
                        new CodeInstruction(
                                OpCodes.Call,
                                AccessTools.Method(typeof(Voice), nameof(MixerChannels)))
                });

    /// <summary>
    /// Used in place of the allPlayerScripts length in SetPlayerVoiceFilters, so the walk stops at
    /// four. Ten players give 4; three give 3.
    /// </summary>
    public static int MixerChannels(int players) => Mathf.Min(players, LobbySize.Vanilla);

    // Pitch is only set for the four real channels.
    [HarmonyPatch(typeof(SoundManager), nameof(SoundManager.SetPlayerPitch))]
    [HarmonyPrefix]
    private static bool OnlyRealPitch(int playerObjNum) => playerObjNum < LobbySize.Vanilla;
}

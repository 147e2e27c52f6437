/*
 * Harmony hooks on StartOfRound drive the song. Each round start attaches a player and registers
 * the network cue. An automatic ship departure starts the song locally and on the clients, and the
 * end-of-day results fade it out.
 */
using HarmonyLib;
using UnityEngine;

namespace WipeSong
{
    [HarmonyPatch]
    internal static class Patches
    {
        // Each round's StartOfRound gets its own player, and the network message is registered alongside it.
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void StartOfRoundStarted(StartOfRound __instance)
        {
            SongNet.Register();
            __instance.gameObject.AddComponent<SongPlayer>();
        }

        // The cue: an automatic departure that isn't the midnight one, and that this call actually starts.
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeaveAutomatically))]
        [HarmonyPrefix]
        private static void BeforeShipLeavesAutomatically(StartOfRound __instance, bool leavingOnMidnight, out bool __state)
        {
            // Captured before the original runs, so the postfix can tell a departure that this
            // call began from one already under way; repeated calls then yield false and never
            // restart the song.
            __state = !leavingOnMidnight && !__instance.shipLeftAutomatically && !__instance.shipIsLeaving;
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeaveAutomatically))]
        [HarmonyPostfix]
        private static void AfterShipLeavesAutomatically(StartOfRound __instance, bool __state)
        {
            // Requires both: the prefix saw a fresh departure that was not the midnight one, and
            // the original really set the flag.
            if (__state && __instance.shipLeftAutomatically)
            {
                // Everyone plays their own copy: locally here, and the host tells the clients to do the same.
                SongPlayer.Begin();
                SongNet.HostTellEveryone();
            }
        }

        // The end-of-day results fade the song out.
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc))]
        [HarmonyPrefix]
        private static void EndOfDay()
        {
            SongPlayer.End();
        }
    }
}

/*
 * Shuts down unoccupied roster slots while the lobby is expanded. On each StartOfRound.Update
 * postfix it walks allPlayerScripts, and any player that is neither controlled nor dead and has
 * isCameraDisabled set loses its enabled behaviours, character controller and three model
 * renderers. The behaviours it turned off are stored per player in parked, and they are turned
 * back on in the first frame the slot fails that test. A prefix skips PlayerControllerB Update and
 * LateUpdate for the same slots, and StartOfRound.Awake empties parked.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ExtraHeads
{
    /// <summary>
    /// An empty roster slot with its camera disabled is switched off - its scripts, its
    /// controller and its renderers - until a head takes it.
    /// </summary>
    [HarmonyPatch]
    internal static class IdleSlots
    {
        /// <summary>
        /// Reads isCameraDisabled by name through a compiled field reference, which avoids a
        /// reflection lookup on every frame.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerControllerB, bool> CameraDisabled =
            AccessTools.FieldRefAccess<PlayerControllerB, bool>("isCameraDisabled");

        /// <summary>
        /// A player is a key exactly while it is parked, and its list holds only the behaviours
        /// this class switched off.
        /// </summary>
        static readonly Dictionary<PlayerControllerB, List<Behaviour>> parked = new();

        static bool Empty(PlayerControllerB player) => !player.isPlayerControlled && !player.isPlayerDead;

        /// <summary>
        /// Network components, cameras and AudioListeners are left alone.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Update))]
        [HarmonyPostfix]
        static void ParkEmptySlots(StartOfRound __instance)
        {
            if (!LobbySize.Expanded || __instance.allPlayerScripts == null)
                return;
            foreach (var player in __instance.allPlayerScripts)
            {
                if (player == null)
                    continue;
                if (Empty(player) && CameraDisabled(player))
                {
                    // Behaviours are switched off only on the first parked frame. Later frames
                    // just reassert the controller and renderers through Switch.
                    if (!parked.ContainsKey(player))
                        parked[player] = SwitchOffScripts(player);
                    Switch(player, false);
                }
                else if (parked.TryGetValue(player, out var pausedScripts))
                {
                    // The entry is removed first, then the body and the recorded scripts are
                    // switched back on.
                    parked.Remove(player);
                    Switch(player, true);
                    foreach (var script in pausedScripts)
                    {
                        // A destroyed component compares equal to null in Unity, so scripts whose
                        // objects are gone are skipped.
                        if (script != null)
                            script.enabled = true;
                    }
                }
            }
        }

        /// <remarks>
        /// Only what was enabled is switched off, so only that is switched back on.
        /// </remarks>
        static List<Behaviour> SwitchOffScripts(PlayerControllerB player)
        {
            List<Behaviour> paused = new();
            // GetComponentsInChildren without includeInactive only returns components on active
            // GameObjects, so behaviours under inactive children are neither disabled nor
            // recorded.
            foreach (var script in player.GetComponentsInChildren<Behaviour>())
            {
                if (script.enabled && script is not NetworkBehaviour && script is not NetworkObject
                    && script is not Camera && script is not AudioListener)
                {
                    script.enabled = false;
                    paused.Add(script);
                }
            }
            return paused;
        }

        static void Switch(PlayerControllerB player, bool on)
        {
            // Writes only on change, so a parked slot revisited every frame does not set enabled
            // again each time; missing parts are skipped.
            if (player.thisController != null && player.thisController.enabled != on)
                player.thisController.enabled = on;
            Switch(player.thisPlayerModel, on);
            Switch(player.thisPlayerModelLOD1, on);
            Switch(player.thisPlayerModelLOD2, on);
        }

        static void Switch(Renderer body, bool on)
        {
            if (body != null && body.enabled != on)
                body.enabled = on;
        }

        /// <summary>
        /// Both attributes attach this one prefix to Update and LateUpdate. It returns false,
        /// skipping the original, only for the same expanded, empty, camera-disabled case that
        /// ParkEmptySlots parks.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.LateUpdate))]
        [HarmonyPrefix]
        static bool RunUnlessEmpty(PlayerControllerB __instance)
            => !LobbySize.Expanded || !Empty(__instance) || !CameraDisabled(__instance);

        /// <remarks>Each level load ends with a fresh roster — last match's bodies are gone.</remarks>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Awake))]
        [HarmonyPostfix]
        static void Forget()
        {
            parked.Clear();
        }
    }
}

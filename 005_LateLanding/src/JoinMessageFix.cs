/*
 * Brackets the handler that announces a new player so the round's state survives it. Before the
 * handler runs on a client that is landed and isn't the joiner, the prefix copies global time,
 * each level's weather, the terminal's sale percentages and the ship decor selection into a Kept
 * object. The postfix writes those values back, hides the planet and the outer-space sun, and
 * calls SwitchMapMonitorPurpose(false). Harmony passes Kept from prefix to postfix, and null means
 * there is nothing to restore. On any machine the postfix also recounts the living players once
 * the game has started, and grows every puma's knowledge array to cover the connected players.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LateLanding
{
    /// <summary>
    /// Every client runs the handler that announces a joiner; keep the round's state across it
    /// and put it back afterwards.
    /// </summary>
    [HarmonyPatch]
    internal static class JoinMessageFix
    {
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerConnectedClientRpc))]
        [HarmonyPrefix]
        private static void KeepRound(StartOfRound __instance, ulong clientId, out Kept __state)
        {
            // The out parameter needs a value on every path, and null tells RestoreRound to skip
            // restoring.
            __state = null;
            // The host, a client still in orbit, and the joiner itself all keep whatever the
            // handler sets.
            if (__instance.IsServer || __instance.inShipPhase || clientId == NetworkManager.Singleton.LocalClientId)
            {
                return;
            }
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            // The sales array is cloned so writes the handler makes to it can't reach the copy.
            // The decor is copied into an array because the list is cleared and refilled in the
            // postfix.
            __state = new Kept
            {
                globalTime = TimeOfDay.Instance.globalTime,
                weathers = __instance.levels.Select(l => (int)l.currentWeather).ToArray(),
                sales = (int[])terminal.itemSalesPercentages.Clone(),
                decor = terminal.ShipDecorSelection.ToArray()
            };
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerConnectedClientRpc))]
        [HarmonyPostfix]
        private static void RestoreRound(StartOfRound __instance, Kept __state)
        {
            if (__state != null)
            {
                TimeOfDay.Instance.globalTime = __state.globalTime;
                // Weathers are paired with levels by index, so levels must keep the length it had
                // in the prefix.
                for (int i = 0; i < __instance.levels.Length; i++)
                {
                    __instance.levels[i].currentWeather = (LevelWeatherType)__state.weathers[i];
                }
                Terminal terminal = Object.FindObjectOfType<Terminal>();
                terminal.itemSalesPercentages = __state.sales;
                terminal.ShipDecorSelection.Clear();
                terminal.ShipDecorSelection.AddRange(__state.decor);
                HideSpace(__instance);
                __instance.SwitchMapMonitorPurpose(false);
            }
            // This runs on the host and on clients alike, whether or not anything was kept.
            if (GameNetworkManager.Instance.gameHasStarted)
            {
                RecountLiving(__instance);
            }
            KnowEveryone(__instance);
        }

        /// <summary>
        /// Gives every puma a knowledge entry for each connected player it doesn't know yet.
        /// </summary>
        private static void KnowEveryone(StartOfRound round)
        {
            // The count is one more than connectedPlayersAmount, capped at the number of player
            // scripts. With 5 connected and 4 scripts it is 4; with 2 connected it is 3.
            int need = Mathf.Min(round.connectedPlayersAmount + 1, round.allPlayerScripts.Length);
            foreach (PumaAI puma in Object.FindObjectsOfType<PumaAI>())
            {
                // A null array is skipped, and an array that is already long enough is left alone,
                // so arrays only ever grow.
                if (puma.playerKnowledge != null && puma.playerKnowledge.Length < need)
                {
                    PumaPlayerKnowledge[] before = puma.playerKnowledge;
                    puma.playerKnowledge = new PumaPlayerKnowledge[need];
                    for (int i = 0; i < need; i++)
                    {
                        // Existing entries stay at their index. A missing or null slot gets a new
                        // entry for the player script at that index.
                        puma.playerKnowledge[i] = i < before.Length && before[i] != null ? before[i] : new PumaPlayerKnowledge(round.allPlayerScripts[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Hides the planet and the outer-space sun while landed.
        /// </summary>
        internal static void HideSpace(StartOfRound round)
        {
            if (round.currentPlanetPrefab != null)
            {
                round.currentPlanetPrefab.SetActive(false);
            }
            round.outerSpaceSunAnimator.gameObject.SetActive(false);
        }

        /// <summary>
        /// Counts the living players again; dead ones are no longer controlled.
        /// </summary>
        internal static void RecountLiving(StartOfRound round)
        {
            int living = 0;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                // A dead player loses control and isn't counted. Living means not dead and
                // controlled, so one dead, two alive and controlled and one unused slot give 2.
                if (player.isPlayerDead)
                {
                    player.isPlayerControlled = false;
                }
                else if (player.isPlayerControlled)
                {
                    living++;
                }
            }
            round.livingPlayers = living;
        }

        /// <summary>
        /// Carries the kept values from KeepRound to RestoreRound.
        /// </summary>
        internal class Kept
        {
            public float globalTime;
            public int[] weathers;
            public int[] sales;
            public TerminalNode[] decor;
        }
    }
}

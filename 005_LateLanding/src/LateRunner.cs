/*
 * One component per StartOfRound runs the mod's per-frame work. Attach adds it on Awake and
 * registers the messages, Update polls the lobby once a second, logs the host's landing, ticks
 * LateJoiner, MonsterCatchUp and LateNet, and shows queued join tips after a delay, and OnDestroy
 * clears the shared static state.
 */
using System.Collections.Generic;
using Unity.Netcode;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LateLanding
{
    // Per-frame work of the mod, attached to StartOfRound.
    [HarmonyPatch]
    internal class LateRunner : MonoBehaviour
    {
        /// <summary>
        /// A join tip appears 2.5 seconds after AnnounceJoin is called.
        /// </summary>
        private const float AnnounceDelay = 2.5f;
        private const float LobbyCheckEvery = 1f;

        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        private static void Attach(StartOfRound __instance)
        {
            __instance.gameObject.AddComponent<LateRunner>();
            LateNet.Register();
            JoinGate.WarnAboutOtherGates();
        }

        /// <summary>
        /// Starts at 0, so the first Update checks the lobby at once.
        /// </summary>
        private float nextLobbyCheck;
        /// <summary>
        /// The last JoinGate.Landed value the host saw. The landing is logged only on a change to
        /// landed.
        /// </summary>
        private bool wasLanded;

        /// <summary>
        /// Static list: entries come from message handlers and are consumed in Update.
        /// </summary>
        private static readonly List<(int slot, bool playing, float at)> announcements = new();

        internal static void AnnounceJoin(int slot, bool playing)
        {
            if (slot >= 0)
                announcements.Add((slot, playing, UnityEngine.Time.time + AnnounceDelay));
        }

        private void Update()
        {
            if (UnityEngine.Time.time >= nextLobbyCheck)
            {
                nextLobbyCheck = UnityEngine.Time.time + LobbyCheckEvery;
                JoinGate.UpdateLobby();
            }
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && JoinGate.Landed != wasLanded)
            {
                wasLanded = JoinGate.Landed;
                if (wasLanded) Plugin.Logger.LogInfo("Ship landed on " + StartOfRound.Instance.currentLevel.PlanetName + ": late joins are open.");
            }
            LateJoiner.Tick();
            MonsterCatchUp.Tick();
            LateNet.AnswerLaterHellos();
            LateNet.Pump();

            // The loop runs backwards so RemoveAt does not skip entries. An entry whose slot is
            // outside allPlayerScripts is removed without a tip.
            for (int i = announcements.Count - 1; i >= 0; i--)
            {
                if (UnityEngine.Time.time < announcements[i].at) continue;
                GameNetcodeStuff.PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
                (int slot, bool playing, float at) = announcements[i];
                announcements.RemoveAt(i);
                if (slot >= players.Length || HUDManager.Instance == null) continue;
                HUDManager.Instance.DisplayTip("Late Landing",
                    playing ? players[slot].playerUsername + " joined and landed with the crew."
                            : players[slot].playerUsername + " landed late. They'll join in when the ship takes off.",
                    false, false, "LC_Tip1");
            }
        }

        /// <summary>
        /// Clears static state so the next StartOfRound starts with no handlers, queue or pending
        /// tips.
        /// </summary>
        private void OnDestroy()
        {
            LateNet.Unregister();
            JoinGate.Reset();
            LateJoiner.Reset();
            MonsterCatchUp.Reset();
            announcements.Clear();
        }
    }
}

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace LateLanding
{
    /// <summary>
    /// Everything about who may join.
    /// </summary>
    /// <remarks>
    /// The game refuses joiners once it has started. While a connection is being approved,
    /// gameHasStarted is lowered if someone may join now and raised again afterwards. The host
    /// keeps its lobby when the game starts, and the invite button stays usable.
    /// </remarks>
    [HarmonyPatch]
    internal static class JoinGate
    {
        /// <summary>A late joiner we've approved but who hasn't spawned yet.</summary>
        private static ulong? preparing;
        /// <summary>
        /// Time.time when Preparing was last set; UpdateLobby measures the timeout from here.
        /// </summary>
        private static float preparingSince;
        private const float PreparingTimeout = 120f;

        /// <summary>
        /// Null means unknown, so the first UpdateLobby always pushes joinability to the lobby,
        /// even if it matches the default.
        /// </summary>
        private static bool? lobbyOpen;
        private static bool checkedOtherGates;

        /// <summary>
        /// Setting the value, including to null, restarts the timeout clock.
        /// </summary>
        internal static ulong? Preparing { get => preparing; set { preparing = value; preparingSince = Time.time; } }

        private static StartOfRound Round => StartOfRound.Instance;

        /// <summary>On the surface with the doors usable, not in orbit or leaving.</summary>
        internal static bool Landed => Round != null && !Round.inShipPhase && Round.shipDoorsEnabled && !Round.shipIsLeaving;

        /// <summary>
        /// Before a round exists anyone may join. In orbit, joining is allowed unless a new game is
        /// loading. On the surface it needs the config switch, landed state and no other late
        /// joiner still catching up, so only one is prepared at a time.
        /// </summary>
        internal static bool CanJoinNow
        {
            get
            {
                var round = Round;
                if (round == null)
                {
                    return true; // before the game
                }
                if (round.inShipPhase)
                {
                    return !round.newGameIsLoading; // in orbit
                }
                return Plugin.BoundConfig.JoinWhileLanded.Value && Landed && !Preparing.HasValue;
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ConnectionApproval))]
        [HarmonyPrefix]
        private static void OpenForApproval(out bool __state)
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            // The flag is only lowered if it was raised and joining is allowed. __state carries
            // that choice to the postfix and finalizer, so only a flag this prefix lowered is
            // restored.
            __state = gnm.gameHasStarted && CanJoinNow;
            if (__state)
            {
                gnm.gameHasStarted = false; // netcode opens then and won't refuse while we do
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ConnectionApproval))]
        [HarmonyPostfix]
        private static void NoteLateJoiner(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response, bool __state)
        {
            // Recorded only when the lowered flag let this client through and the ship is still on
            // the surface; in-orbit joins need no catching up.
            if (__state && response.Approved && Landed)
            {
                Preparing = request.ClientNetworkId;
                Plugin.Logger.LogInfo($"Late joiner {request.ClientNetworkId} approved while landed.");
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ConnectionApproval))]
        [HarmonyFinalizer]
        private static void CloseAfterApproval(bool __state)
        {
            // A finalizer runs even when ConnectionApproval throws, so the flag is raised again
            // whatever happens.
            if (__state)
            {
                GameNetworkManager.Instance.gameHasStarted = true;
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), "LeaveLobbyAtGameStart")]
        [HarmonyPrefix]
        private static bool KeepHostLobby()
        {
            // Only the server skips leaving its lobby. Clients, and a game with no NetworkManager
            // yet, run the original and leave as usual.
            return NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer;
        }

        [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.DisableInviteFriendsButton))]
        [HarmonyPrefix]
        private static bool KeepInviteButton() => false;

        /// <summary>Unity's onClick can't carry arguments, so this one asks again when pressed.</summary>
        [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.InviteFriendsButton))]
        [HarmonyPrefix]
        private static bool InviteAfterLanding()
        {
            // Before the game starts the original button behaviour is left alone.
            if (!GameNetworkManager.Instance.gameHasStarted)
            {
                return true; // forming a lobby, before the game
            }
            // Opening the invite UI while joining isn't allowed would only invite players the gate
            // then refuses.
            if (CanJoinNow)
            {
                GameNetworkManager.Instance.InviteFriendsUI();
            }
            return false;
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnClientDisconnect))]
        [HarmonyPostfix]
        private static void JoinerLeft(ulong clientId)
        {
            // Without this, a joiner who quits before spawning would keep Preparing set until the
            // timeout and block other joiners.
            if (Preparing == clientId)
            {
                Preparing = null;
            }
        }

        /// <remarks>
        /// The lobby is made joinable or not by ourselves, whenever whether someone may join now
        /// or whether the lobby is full changes.
        /// </remarks>
        internal static void UpdateLobby()
        {
            // A joiner stuck for over PreparingTimeout (120 s) stops blocking the gate. Clearing
            // through the property also restarts the clock.
            if (preparing.HasValue && Time.time - preparingSince > PreparingTimeout)
            {
                Plugin.Logger.LogWarning($"Late joiner {preparing} never finished catching up; opening the gate again.");
                Preparing = null;
            }
            GameNetworkManager gnm = GameNetworkManager.Instance;
            // Only a host with an actual Steam lobby can change joinability; clients and non-Steam
            // sessions return early.
            if (gnm == null || gnm.disableSteam || !gnm.currentLobby.HasValue || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            {
                return;
            }
            // The larger of the game's limit and the lobby's member cap is used. With 4 allowed
            // and a lobby cap of 8, the lobby stays open up to 8.
            int max = Math.Max(gnm.maxAllowedPlayers, gnm.currentLobby.Value.MaxMembers);
            bool want = CanJoinNow && gnm.connectedPlayers < max;
            // SetLobbyJoinable is only called when the wanted state changes, not on every update.
            if (lobbyOpen != want)
            {
                lobbyOpen = want;
                gnm.SetLobbyJoinable(want);
            }
        }

        /// <summary>
        /// Clears preparingSince-dependent state and forces the next UpdateLobby to resend
        /// joinability. checkedOtherGates is not cleared, so the warning stays once per session.
        /// </summary>
        internal static void Reset()
        {
            preparing = null;
            lobbyOpen = null;
        }

        /// <remarks>
        /// Once per session: someone else may decide who can join too, and then both of us
        /// may fall over.
        /// </remarks>
        internal static void WarnAboutOtherGates()
        {
            if (checkedOtherGates)
            {
                return;
            }
            checkedOtherGates = true;
            MethodInfo approval = AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.ConnectionApproval));
            MethodInfo leaving = AccessTools.Method(typeof(GameNetworkManager), "LeaveLobbyAtGameStart");
            HashSet<string> owners = new HashSet<string>();
            foreach (MethodInfo method in new[] { approval, leaving })
            {
                Patches info = method != null ? Harmony.GetPatchInfo(method) : null;
                if (info != null)
                {
                    owners.UnionWith(info.Owners);
                }
            }
            // This mod's own Harmony id is removed so only other owners are reported.
            owners.Remove(PluginInfo.PLUGIN_GUID);
            if (owners.Count > 0)
            {
                Plugin.Logger.LogWarning("Other mods also change who may join (" + string.Join(", ", owners) + "). If late joins misbehave, try without them; two late-join mods at once will clash.");
            }
        }
    }
}

/*
 * Keeps the host and its joiners on one lobby size. The host takes LobbySize from config before
 * StartHost, caps the Steam lobby at LobbySize.Limit, and marks the lobby with LobbyKey set to its
 * version; a Steam joiner reads that marker and MaxMembers during the joinable check to adopt the
 * size or refuse. Every client appends an `ExtraHeads:version:slots` entry to its connection
 * payload, and the host's approval postfix checks it, answering a size-only mismatch with a
 * SizeReason-prefixed reason. The refused client parses that size, and retryAtHostSize carries the
 * outcome from the disconnect prefix to its postfix, which retries LAN or asks a Steam player to
 * rejoin.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;

namespace ExtraHeads
{
    /// <summary>
    /// Agrees the lobby size between the host and its joiners.
    /// </summary>
    [HarmonyPatch]
    internal static class Joining
    {
        /// <summary>
        /// The lobby data the host stamps with its version, which TakeLobbySize and RoomOf read.
        /// </summary>
        internal const string LobbyKey = "extraheads";
        const string PayloadTag = "ExtraHeads";
        const string SizeReason = "EXTRAHEADS_SIZE:";
        const float LanRetryDelay = 1f;

        static bool retryAtHostSize;

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.StartHost))]
        [HarmonyPrefix]
        static void HostAtConfigSize()
        {
            // Sets the size before hosting begins, then copies LobbySize.Limit into the game's
            // maxAllowedPlayers.
            LobbySize.Set(Plugin.BoundConfig.LobbySize.Value, "hosting");
            GameNetworkManager.Instance.maxAllowedPlayers = LobbySize.Limit;
        }

        [HarmonyPatch(typeof(Steamworks.SteamMatchmaking), nameof(Steamworks.SteamMatchmaking.CreateLobbyAsync))]
        [HarmonyPrefix]
        static void LobbyRoom(ref int maxMembers) => maxMembers = LobbySize.Limit;

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SteamMatchmaking_OnLobbyCreated))]
        [HarmonyPostfix]
        static void MarkLobby(Lobby lobby) => lobby.SetData(LobbyKey, Plugin.Version);

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.LobbyDataIsJoinable))]
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> FullAtLobbyRoom(System.Collections.Generic.IEnumerable<CodeInstruction> code)
            => Il.Swap(code, "LobbyDataIsJoinable", 1,
                (c, i) => Il.IsConst(c[i], 4) && i > 0 && Il.Calls(c[i - 1], "get_MemberCount"),
                () => new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_1),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LobbySize), nameof(LobbySize.RoomOf))),
                });

        /// <remarks>
        /// A lobby without the marker is refused on the spot, but only above vanilla.
        /// </remarks>
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.LobbyDataIsJoinable))]
        [HarmonyPostfix]
        static void TakeLobbySize(Lobby lobby, ref bool __result)
        {
            // Only a lobby the game already judged joinable is examined; a false result stays
            // false.
            if (!__result)
                return;
            string version = lobby.GetData(LobbyKey);
            if (string.IsNullOrEmpty(version))
            {
                if (lobby.MaxMembers > LobbySize.Vanilla)
                    __result = Refuse("This lobby uses a different player-count mod, not Extra Heads.");
                else
                    LobbySize.Set(LobbySize.Vanilla, "joining a normal lobby");
            }
            else if (version != Plugin.Version)
                __result = Refuse($"The host has Extra Heads {version}; you have {Plugin.Version}.");
            else
                LobbySize.Set(lobby.MaxMembers, "joining a Steam lobby");
        }

        /// <summary>
        /// Always returns false, so callers can refuse and set __result in one assignment. The
        /// null-conditional call skips the screen when no MenuManager exists.
        /// </summary>
        static bool Refuse(string why)
        {
            // clears the loading screen and shows our reason, instead of hanging
            UnityEngine.Object.FindObjectOfType<MenuManager>()
                ?.SetLoadingScreen(false, Steamworks.RoomEnter.Error, why);
            return false;
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SetConnectionDataBeforeConnecting))]
        [HarmonyPostfix]
        static void TagConnectionData()
        {
            var config = NetworkManager.Singleton.NetworkConfig;
            // Decodes the existing payload as ASCII, appends a comma-led ExtraHeads entry, and
            // re-encodes it. For example, with Slots 8 the entry ends in `:8`.
            config.ConnectionData = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(config.ConnectionData)
                + $",{PayloadTag}:{Plugin.Version}:{LobbySize.Slots}");
        }

        /// <remarks>vanilla caps the lobby at 4</remarks>
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ConnectionApproval))]
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> FullAtLimit(System.Collections.Generic.IEnumerable<CodeInstruction> code)
            => Il.Swap(code, "ConnectionApproval", 1,
                (c, i) => Il.IsConst(c[i], 4) && i > 0 && Il.Loads(c[i - 1], nameof(GameNetworkManager.connectedPlayers)),
                () => new[]
                {
                    new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(LobbySize), nameof(LobbySize.Limit))),
                });

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ConnectionApproval))]
        [HarmonyPostfix]
        [HarmonyBefore("LateLanding")]
        static void CheckJoiner(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            // Only approved joiners are checked, so an earlier refusal keeps its own reason; the
            // host's own client id is skipped.
            if (!response.Approved || request.ClientNetworkId == NetworkManager.Singleton.LocalClientId)
                return;
            string why = JoinerProblem(Encoding.ASCII.GetString(request.Payload));
            if (why != null)
            {
                response.Approved = false;
                response.Reason = why;
                Plugin.Logger.LogInfo($"Refused joiner {request.ClientNetworkId}: {why}");
            }
        }

        static string JoinerProblem(string payload)
        {
            // Finds the comma-separated entry starting with `ExtraHeads:`. Without one, the joiner
            // is refused only when this host is expanded.
            string mine = payload.Split(',').FirstOrDefault(p => p.StartsWith(PayloadTag + ":"));
            if (mine == null)
                return LobbySize.Expanded
                    ? $"This lobby holds {LobbySize.Limit} players and needs the Extra Heads mod."
                    : null;
            // `ExtraHeads:v:8` splits into three parts: tag, version and size. A matching version
            // with size 8 equal to Slots passes.
            string[] parts = mine.Split(':');
            string version = parts.Length > 1 ? parts[1] : "?";
            if (version != Plugin.Version)
                return "ExtraCompany version mismatch: the host has " + Plugin.Version + ", you have " + version + ".";
            // A wrong, missing or unparsable size yields SizeReason plus the host's Slots, for
            // example `EXTRAHEADS_SIZE:8`, which ReadSizeRefusal parses on the joiner.
            if (parts.Length < 3 || !int.TryParse(parts[2], out int size) || size != LobbySize.Slots)
                return SizeReason + LobbySize.Slots;
            return null;
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.OnLocalClientConnectionDisapproved))]
        [HarmonyPrefix]
        static void ReadSizeRefusal()
        {
            string reason = NetworkManager.Singleton?.DisconnectReason;
            // Only a reason that starts with SizeReason and ends in an integer is acted on; other
            // refusals pass through unchanged.
            if (reason == null || !reason.StartsWith(SizeReason) || !int.TryParse(reason.Substring(SizeReason.Length), out int size))
                return;
            LobbySize.Set(size, "the host's lobby size");
            // The prefix runs before the original and the postfix after it, so this flag hands the
            // decision to RetryAtHostSize within the same call.
            retryAtHostSize = true;
        }

        /// <remarks>
        /// Blanks the shown reason. LAN joins again after a short wait; Steam asks the
        /// player to join again.
        /// </remarks>
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.OnLocalClientConnectionDisapproved))]
        [HarmonyPostfix]
        static void RetryAtHostSize(GameNetworkManager __instance)
        {
            if (!retryAtHostSize)
                return;
            // Cleared first so a later, unrelated disapproval does not trigger a retry.
            retryAtHostSize = false;
            __instance.disconnectionReasonMessage = "";
            if (__instance.disableSteam)
                __instance.StartCoroutine(JoinLanAgain());
            else
                UnityEngine.Object.FindObjectOfType<MenuManager>()?.SetLoadingScreen(false, Steamworks.RoomEnter.Error, $"The lobby now holds {LobbySize.Slots} players. Join again.");
        }

        static IEnumerator JoinLanAgain()
        {
            // Waits LanRetryDelay seconds of scaled game time. If no MenuManager is found
            // afterwards, nothing is retried.
            yield return new WaitForSeconds(LanRetryDelay);
            MenuManager menu = UnityEngine.Object.FindObjectOfType<MenuManager>();
            if (menu != null)
            {
                Plugin.Logger.LogInfo($"Joining the LAN host again at its lobby size ({LobbySize.Slots}).");
                // By now LobbySize holds the size taken from the host's refusal, so any payload
                // tagged from here on carries that size.
                menu.StartAClient();
            }
        }
    }
}

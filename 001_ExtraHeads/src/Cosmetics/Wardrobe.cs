/*
 * Begin runs after each StartOfRound.Start. It loads the cosmetic library, resets the shared
 * wornBy map and registers the handler for this peer's role. The server takes Wear messages in
 * OnWear and records them through Store, which relays a Worn message to each other client. A
 * sender's first Wear also gets a Worn for every player already recorded. Clients record relayed
 * lists in OnWorn. SetLocal is the path for local changes: it saves the list to the config, then
 * stores or sends it. The Dresser reads wornBy through WornBy and hands each body its list.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using GameNetcodeStuff;

namespace ExtraHeads.Cosmetics
{
    // Cosmetics everyone sees: each player's choice goes to the server over Netcode's named
    // messages, the server passes it on to everyone else, and a player who arrives is told
    // what those already there wear. A Dresser puts them on every body twice a second.
    [HarmonyPatch]
    internal static class Wardrobe
    {
        /// <summary>
        /// Client-to-server message carrying only the cleaned list.
        /// </summary>
        const string WearMessage = "ExtraHeads.Wear";
        /// <summary>
        /// Server-to-client message carrying the client id first, then that client's list.
        /// </summary>
        const string WornMessage = "ExtraHeads.Worn";
        const float DressInterval = 0.5f;
        /// <summary>
        /// Upper bound in bytes the message writer may grow to from its 64-byte start.
        /// </summary>
        const int MessageCapacity = 1024;

        /// <summary>
        /// Keyed by client id. On the server it holds every player; on a client it holds its own
        /// list plus whatever the server relayed.
        /// </summary>
        static readonly Dictionary<ulong, string> wornBy = new Dictionary<ulong, string>();

        internal static bool ShowCosmetics => Plugin.BoundConfig.ShowCosmetics.Value;

        internal static string LocalWorn => Clean(Plugin.BoundConfig.Wearing.Value);

        /// <summary>
        /// Empty pieces are dropped, so " a, ,b " yields "a" and "b", and "" yields nothing.
        /// </summary>
        internal static IEnumerable<string> Split(string worn) =>
            worn.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);

        // Keeps only the ids of cosmetics that are loaded, in the library's order.
        internal static string Clean(string worn)
        {
            // With a library in the order hat, lamp, the input "lamp,hat,x,hat" gives "hat,lamp".
            // Unknown ids and duplicates drop out, and the same set always gives the same string.
            HashSet<string> want = new HashSet<string>(Split(worn));
            return string.Join(",", CosmeticLibrary.All.Where(c => want.Contains(c.Id)).Select(c => c.Id));
        }

        internal static void SetLocal(string worn)
        {
            worn = Clean(worn);
            // The choice is saved even when no session is running, so it is applied when the next
            // one starts.
            Plugin.BoundConfig.Wearing.Value = worn;
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || network.CustomMessagingManager == null)
                return;
            // The server records and relays directly; a client sends to the server, which has
            // client id 0.
            if (network.IsServer)
                Store(network.LocalClientId, worn);
            else
                Send(WearMessage, 0, null, worn);
        }

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        static void Begin(StartOfRound __instance)
        {
            CosmeticLibrary.Load();
            NetworkManager network = NetworkManager.Singleton;
            // With no cosmetics loaded, no handlers are registered and no Dresser is added.
            if (network == null || network.CustomMessagingManager == null || CosmeticLibrary.All.Count == 0)
                return;
            // Clears lists kept from an earlier session before this one fills the map.
            wornBy.Clear();
            CustomMessagingManager messages = network.CustomMessagingManager;
            // Both names are unregistered first, so only this session's handler, chosen by role,
            // stays attached.
            messages.UnregisterNamedMessageHandler(WearMessage);
            messages.UnregisterNamedMessageHandler(WornMessage);
            if (network.IsServer)
            {
                messages.RegisterNamedMessageHandler(WearMessage, OnWear);
                // The host is recorded without a broadcast; each client receives it in the
                // catch-up that follows its first Wear.
                wornBy[network.LocalClientId] = LocalWorn;
            }
            else
            {
                messages.RegisterNamedMessageHandler(WornMessage, OnWorn);
                wornBy[network.LocalClientId] = LocalWorn;
                // The client's first Wear makes the server send back what everyone else wears.
                Send(WearMessage, 0, null, LocalWorn);
            }
            // Added only once per StartOfRound object.
            if (__instance.gameObject.GetComponent<Dresser>() == null)
                __instance.gameObject.AddComponent<Dresser>();
        }

        static void OnWear(ulong sender, FastBufferReader reader)
        {
            // The server cleans the list itself, so ids missing from its own library are neither
            // stored nor relayed.
            reader.ReadValueSafe(out string worn);
            // Checked before Store, because Store adds the sender's key.
            bool wasAway = !wornBy.ContainsKey(sender);
            Store(sender, Clean(worn));
            if (wasAway)
                foreach (KeyValuePair<ulong, string> entry in wornBy.Where(e => e.Key != sender).ToArray())
                    Send(WornMessage, sender, entry.Key, entry.Value);
        }

        static void Store(ulong client, string worn)
        {
            wornBy[client] = worn;
            NetworkManager network = NetworkManager.Singleton;
            // Every connected client except the server gets the entry, including the client it is
            // about.
            foreach (ulong other in network.ConnectedClientsIds)
                if (other != network.LocalClientId)
                    Send(WornMessage, other, client, worn);
        }

        static void OnWorn(ulong sender, FastBufferReader reader)
        {
            // Read in the order Send wrote them: id, then list.
            reader.ReadValueSafe(out ulong client);
            reader.ReadValueSafe(out string worn);
            wornBy[client] = Clean(worn);
        }

        static void Send(string message, ulong to, ulong? about, string worn)
        {
            using FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp, MessageCapacity);
            // Only Worn messages pass an id, so a Wear message holds the string alone.
            if (about.HasValue)
                writer.WriteValueSafe(about.Value);
            writer.WriteValueSafe(worn);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(message, to, writer);
        }

        /// <summary>
        /// A player with no record wears nothing.
        /// </summary>
        internal static string WornBy(PlayerControllerB player) =>
            wornBy.TryGetValue(player.actualClientId, out string worn) ? worn : "";

        // Dresses every player, dead body and masked enemy, as they come and go.
        sealed class Dresser : MonoBehaviour
        {
            /// <summary>
            /// Time of the next dressing pass. It starts at 0, so the first Update dresses.
            /// </summary>
            float next;

            void Update()
            {
                if (Time.time < next)
                    return;
                // At Time.time 3.2 the next pass runs at 3.7.
                next = Time.time + DressInterval;

                StartOfRound round = StartOfRound.Instance;
                if (round == null)
                    return;
                foreach (PlayerControllerB player in round.allPlayerScripts)
                {
                    if (player == null || player.thisPlayerModel == null)
                        continue;
                    // Slots nobody plays in wear nothing.
                    string worn = player.isPlayerControlled || player.isPlayerDead ? WornBy(player) : "";
                    Dress(player.thisPlayerModel, worn);
                    if (player.deadBody != null)
                    {
                        // The corpse's first skinned mesh gets the same list as its player.
                        SkinnedMeshRenderer corpse = player.deadBody.GetComponentInChildren<SkinnedMeshRenderer>();
                        if (corpse != null)
                            Dress(corpse, worn);
                    }
                }
                // A masked enemy wears what the player it mimics wears, and nothing when it mimics
                // no one.
                List<MaskedPlayerEnemy> masked = RoundManager.Instance != null
                    ? RoundManager.Instance.SpawnedEnemies?.OfType<MaskedPlayerEnemy>().ToList()
                    : null;
                if (masked != null)
                    foreach (MaskedPlayerEnemy enemy in masked)
                        if (enemy.rendererLOD0 != null)
                            Dress(enemy.rendererLOD0,
                                enemy.mimickingPlayer != null ? WornBy(enemy.mimickingPlayer) : "");
            }

            static void Dress(SkinnedMeshRenderer body, string worn)
            {
                Wearer wearer = body.GetComponent<Wearer>();
                // A body with nothing to wear and no Wearer stays untouched. An existing Wearer
                // still gets the empty list, which removes everything it built.
                if (wearer == null && worn.Length == 0)
                    return;
                (wearer ?? Wearer.On(body)).Wear(worn);
            }
        }
    }
}

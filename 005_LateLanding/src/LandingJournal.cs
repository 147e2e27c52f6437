/*
 * Records, on the host, the reliable rpcs and named messages that reach every client and whose
 * handlers belong to other mods, then lets a late joiner run them locally. Entries are tagged with
 * three windows. Generation lasts from the host sending GenerateNewLevelClientRpc until it sends
 * FinishGeneratingNewLevelClientRpc. Setup is the span after that. Spawn covers a few seconds
 * after any object spawns. Describe serializes the entries sent before a given joiner connected.
 * On the joiner, Read parses them into received, and the two replay methods run rpcs through
 * netcode's rpc function table and named messages through the messaging manager's name lookup. A
 * byte counter caps the journal, and Reset clears all shared state.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;

namespace LateLanding
{
    /// <summary>
    /// Everything other mods say while the facility is generating and the moon is set up,
    /// recorded on the host and replayed for a late joiner.
    /// </summary>
    [HarmonyPatch]
    internal static class LandingJournal
    {
        /// <summary>
        /// Read through reflection so Executing can tell the host's local execution of a client rpc
        /// apart from its sending pass.
        /// </summary>
        private static readonly FieldInfo ExecStage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
        /// <summary>
        /// A static table mapping each behaviour type to a table from rpc method id to handler
        /// delegate. It decides ownership and supplies the handler on replay.
        /// </summary>
        private static readonly FieldInfo RpcTable = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_func_table");
        /// <summary>
        /// Used to run a named message's handler locally as if the server had sent it.
        /// </summary>
        private static readonly MethodInfo InvokeNamed = AccessTools.Method(typeof(CustomMessagingManager), "InvokeNamedMessage");

        /// <summary>
        /// RPC target types that reach every client.
        /// </summary>
        private static readonly HashSet<string> EveryoneTargets = new HashSet<string>
        {
            "EveryoneRpcTarget", "ClientsAndHostRpcTarget", "NotServerRpcTarget", "NotMeRpcTarget", "NotOwnerRpcTarget"
        };

        /// <summary>
        /// The host's entries for the current landing, cleared when the next landing starts.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Spawn time for each network object id, pruned of despawned objects at each landing
        /// start.
        /// </summary>
        private static readonly Dictionary<ulong, float> spawnedAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Connection time for each client id, used as the cutoff in Describe. A reconnect
        /// overwrites it.
        /// </summary>
        private static readonly Dictionary<ulong, float> connectedAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Results never change for a type and method id, so false results are cached too.
        /// </summary>
        private static readonly Dictionary<(Type, uint), bool> fromOtherMods = new Dictionary<(Type, uint), bool>();
        /// <summary>
        /// The journal parsed on the joiner, replaced by each Read.
        /// </summary>
        private static List<Entry> received = new List<Entry>();

        /// <summary>
        /// How long after spawning an object's rpcs are still recorded once the landing is set up.
        /// </summary>
        private const float SpawnSetupSeconds = 3f;

        /// <summary>
        /// The cap is tested before an entry is added, so the total can pass it by one entry. After
        /// that, nothing is recorded until the next landing resets the count.
        /// </summary>
        private const int MaxJournalBytes = 262144;
        /// <summary>
        /// Named messages starting with this prefix are this mod's own and are never recorded.
        /// </summary>
        private const string OwnMessages = "jalrinia.LateLanding.";

        /// <summary>
        /// Written as a single byte in the journal.
        /// </summary>
        private enum Phase : byte { Generation, Setup, Spawn }

        private static bool generating;
        private static float setupEndsAt = -1f;
        private static int journalBytes;

        private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>Null once the landing's set up.</summary>
        private static Phase? LandingPhase
        {
            get
            {
                // setupEndsAt starts at -1, so Setup can't apply until generation has finished
                // once.
                if (generating) return Phase.Generation;
                if (Time.time < setupEndsAt) return Phase.Setup;
                return null;
            }
        }

        /// <summary>
        /// Host-side prefixes on a client rpc run for both the send and the local Execute pass.
        /// Only the send should count.
        /// </summary>
        private static bool Executing(NetworkBehaviour b) => ExecStage.GetValue(b).ToString() == "Execute";

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewLevelClientRpc))]
        [HarmonyPrefix]
        private static void LandingStarts(RoundManager __instance)
        {
            // Acting only on the send pass clears the journal once per landing.
            if (IsHost && !Executing(__instance))
            {
                entries.Clear();
                journalBytes = 0;
                generating = true;
                setupEndsAt = -1f;
                var spawned = NetworkManager.Singleton.SpawnManager.SpawnedObjects;
                // ToList copies the keys first, because removing from a dictionary while
                // enumerating it throws.
                foreach (ulong id in spawnedAt.Keys.Where(id => !spawned.ContainsKey(id)).ToList())
                {
                    spawnedAt.Remove(id);
                }
            }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
        [HarmonyPrefix]
        private static void SetupStarts(RoundManager __instance)
        {
            // The generating check stops a repeated finish call from pushing the setup window
            // further out.
            if (IsHost && generating && !Executing(__instance))
            {
                generating = false;
                // The setup phase lasts LevelSetupSeconds (9 s) of Time.time after generation
                // finishes; LandingPhase then returns null.
                setupEndsAt = Time.time + MoonRebuild.LevelSetupSeconds;
            }
        }

        [HarmonyPatch(typeof(NetworkSpawnManager), "SpawnNetworkObjectLocallyCommon")]
        [HarmonyPostfix]
        private static void Spawned(NetworkObject networkObject)
        {
            if (IsHost)
            {
                // A later spawn with the same id overwrites the earlier time.
                spawnedAt[networkObject.NetworkObjectId] = Time.time;
            }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnClientConnect))]
        [HarmonyPostfix]
        private static void Connected(ulong clientId)
        {
            if (IsHost)
            {
                connectedAt[clientId] = Time.time;
            }
        }

        /// <remarks>
        /// Only reliable sends to every client are kept.
        /// </remarks>
        [HarmonyPatch(typeof(NetworkBehaviour), "__endSendClientRpc")]
        [HarmonyPrefix]
        private static void ClientRpcGoesOut(NetworkBehaviour __instance, ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            // Explicit target lists mean chosen clients, not everyone, so only broadcast sends are
            // recorded.
            if (rpcDelivery == RpcDelivery.Unreliable || clientRpcParams.Send.TargetClientIds != null || clientRpcParams.Send.TargetClientIdsNativeArray.HasValue)
            {
                return;
            }
            Record(__instance, rpcMethodId, ref bufferWriter);
        }

        /// <remarks>
        /// Only reliable rpcs aimed at every client are recorded.
        /// </remarks>
        [HarmonyPatch(typeof(NetworkBehaviour), "__endSendRpc")]
        [HarmonyPrefix]
        private static void RpcGoesOut(NetworkBehaviour __instance, ref FastBufferWriter bufferWriter, uint rpcMethodId, RpcParams rpcParams, SendTo defaultTarget, RpcDelivery rpcDelivery)
        {
            if (rpcDelivery == RpcDelivery.Unreliable || !ToEveryone(rpcParams.Send.Target, defaultTarget))
            {
                return;
            }
            Record(__instance, rpcMethodId, ref bufferWriter);
        }

        private static bool ToEveryone(BaseRpcTarget target, SendTo defaultTarget)
        {
            if (target != null)
            {
                // A custom target is matched by its class name against EveryoneTargets.
                return EveryoneTargets.Contains(target.GetType().Name);
            }
            // Default target: the ones that reach every client.
            return defaultTarget == SendTo.Everyone || defaultTarget == SendTo.ClientsAndHost
                || defaultTarget == SendTo.NotServer || defaultTarget == SendTo.NotMe || defaultTarget == SendTo.NotOwner;
        }

        private static void Record(NetworkBehaviour b, uint method, ref FastBufferWriter payload)
        {
            // The object must be spawned, since its NetworkObjectId identifies the entry.
            if (!IsHost || !b.IsSpawned || journalBytes > MaxJournalBytes)
            {
                return;
            }
            Phase? phase = LandingPhase;
            if (phase == null)
            {
                // After setup, an rpc is still kept if its object spawned within
                // SpawnSetupSeconds. An object spawned at 100.0 is kept for a send at 102.5 and
                // dropped for one at 103.5.
                if (!spawnedAt.TryGetValue(b.NetworkObjectId, out float spawnTime) || Time.time - spawnTime > SpawnSetupSeconds)
                {
                    return;
                }
                phase = Phase.Spawn;
            }
            // Checked after the phase, so the cache fills only for rpcs sent inside a window.
            if (!FromAnotherMod(b.GetType(), method))
            {
                // Only other mods' rpcs are kept.
                return;
            }
            // Copies the bytes written so far, before netcode finishes the send.
            byte[] bytes = payload.ToArray();
            // Besides the payload, a fixed 24 is added to the running count for each entry.
            journalBytes += bytes.Length + 24;
            entries.Add(new Entry
            {
                phase = phase.Value,
                sentAt = Time.time,
                objectId = b.NetworkObjectId,
                behaviour = b.NetworkBehaviourId,
                method = method,
                payload = bytes
            });
        }

        /// <remarks>
        /// Named messages other mods send reliably to every client while the landing's being set up.
        /// </remarks>
        [HarmonyPatch(typeof(CustomMessagingManager), "SendNamedMessage", new[] { typeof(string), typeof(IReadOnlyList<ulong>), typeof(FastBufferWriter), typeof(NetworkDelivery) })]
        [HarmonyPrefix]
        private static void NamedMessageGoesOut(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            Phase? phase = LandingPhase;
            // Named messages are kept only during Generation and Setup, never in the Spawn window.
            if (!IsHost || phase == null || journalBytes > MaxJournalBytes || messageName.StartsWith(OwnMessages)
                || networkDelivery == NetworkDelivery.Unreliable || networkDelivery == NetworkDelivery.UnreliableSequenced)
            {
                return;
            }
            // Every connected client except the server must be a recipient, and extra ids don't
            // matter. With only the host connected, the test passes vacuously.
            if (!NetworkManager.Singleton.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).All(id => clientIds.Contains(id)))
            {
                return;
            }
            byte[] bytes = messageStream.ToArray();
            journalBytes += bytes.Length + messageName.Length + 24;
            entries.Add(new Entry
            {
                phase = phase.Value,
                sentAt = Time.time,
                message = messageName,
                payload = bytes
            });
        }

        /// <summary>
        /// Whether the handler for this rpc belongs to another mod rather than the game or this one.
        /// </summary>
        private static bool FromAnotherMod(Type type, uint method)
        {
            if (!fromOtherMods.TryGetValue((type, method), out bool result))
            {
                // Null when no handler is registered, which counts as not another mod.
                Assembly owner = Handler(type, method)?.Method.DeclaringType?.Assembly;
                result = owner != null && IsAnotherMod(owner);
                fromOtherMods[(type, method)] = result;
            }
            return result;
        }

        /// <summary>Not the game, not the engine, and not this mod.</summary>
        private static bool IsAnotherMod(Assembly assembly)
        {
            string name = assembly.GetName().Name;
            return assembly != typeof(LandingJournal).Assembly && name != "Assembly-CSharp"
                && name != "Assembly-CSharp-firstpass" && !name.StartsWith("Unity.") && !name.StartsWith("UnityEngine");
        }

        private static Delegate Handler(Type type, uint method)
        {
            // Returns null when the type or the method id is missing from the table.
            return (RpcTable.GetValue(null) as IDictionary)?.Contains(type) == true
                && ((RpcTable.GetValue(null) as IDictionary)[type] as IDictionary) is IDictionary byMethod
                && byMethod.Contains(method) ? byMethod[method] as Delegate : null;
        }

        /// <summary>
        /// Only what was sent before the joiner asked us, and only for objects the server still
        /// has.
        /// </summary>
        internal static byte[] Describe(ulong joiner)
        {
            // A joiner with no recorded connection time gets MaxValue, so no entry is excluded by
            // time.
            float cutoff = connectedAt.TryGetValue(joiner, out float since) ? since : float.MaxValue;
            var spawned = NetworkManager.Singleton.SpawnManager.SpawnedObjects;
            // Named messages don't depend on objects. Rpc entries need their object still spawned
            // on the host.
            var sent = entries.Where(e => e.sentAt < cutoff && (e.message.Length > 0 || spawned.ContainsKey(e.objectId))).ToList();
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory))
            {
                // Layout: count, then for each entry the phase byte, a length-prefixed string,
                // objectId, behaviour, method, the payload length and the payload. Read must
                // consume fields in this order.
                writer.Write(sent.Count);
                foreach (var e in sent)
                {
                    writer.Write((byte)e.phase);
                    writer.Write(e.message);
                    writer.Write(e.objectId);
                    writer.Write(e.behaviour);
                    writer.Write(e.method);
                    writer.Write(e.payload.Length);
                    writer.Write(e.payload);
                }
                return memory.ToArray();
            }
        }

        internal static void Read(byte[] journal)
        {
            // Replaced before parsing, so an empty journal leaves nothing to replay.
            received = new List<Entry>();
            if (journal.Length == 0)
            {
                return;
            }
            using (var reader = new BinaryReader(new MemoryStream(journal)))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    Entry e = new Entry
                    {
                        phase = (Phase)reader.ReadByte(),
                        message = reader.ReadString(),
                        objectId = reader.ReadUInt64(),
                        behaviour = reader.ReadUInt16(),
                        method = reader.ReadUInt32()
                    };
                    // The length is read first, then that many bytes.
                    e.payload = reader.ReadBytes(reader.ReadInt32());
                    received.Add(e);
                }
            }
        }

        internal static void ReplayGeneration()
        {
            Replay("while the facility was generated", e => e.phase == Phase.Generation);
        }

        internal static void ReplaySetup()
        {
            // Covers both the Setup and the Spawn entries.
            Replay("while the moon was set up and as things spawned", e => e.phase != Phase.Generation);
        }

        private static void Replay(string when, Func<Entry, bool> which)
        {
            var kept = received.Where(which).ToList();
            if (kept.Count == 0)
            {
                return;
            }
            var ran = new List<string>();
            foreach (var e in kept)
            {
                // Each entry gets its own Safely call, labelled with its message name or its
                // object id and method id.
                LateLanding.MoonSnapshot.Safely($"another mod's message ({e.message}{e.objectId}/{e.method})", () =>
                {
                    string done = Run(e);
                    if (done != null)
                    {
                        ran.Add(done);
                    }
                });
            }
            // Equal names are grouped, so three runs for one behaviour type print as "TypeName
            // x3".
            string who = string.Join(", ", ran.GroupBy(w => w).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key));
            Plugin.Logger.LogInfo($"Replayed {ran.Count} of {kept.Count} messages other mods sent {when}: {who}.");
        }

        private static string Run(Entry e)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // The reader uses a Temp allocation and is disposed when the handler returns.
            using (var reader = new FastBufferReader(e.payload, Allocator.Temp))
            {
                if (e.message.Length > 0)
                {
                    // The hash is found by name among the handlers registered on this machine.
                    ulong? hash = NamedHash(nm, e.message);
                    if (hash == null)
                    {
                        return null; // their mod isn't loaded here
                    }
                    // The message is delivered as if from the server client id, with 0 as the
                    // final argument.
                    InvokeNamed.Invoke(nm.CustomMessagingManager, new object[] { hash.Value, NetworkManager.ServerClientId, reader, 0 });
                    return e.message;
                }
                if (!nm.SpawnManager.SpawnedObjects.TryGetValue(e.objectId, out NetworkObject networkObject))
                {
                    return null;
                }
                // The behaviour is found by the index the host recorded from NetworkBehaviourId.
                NetworkBehaviour b = networkObject.GetNetworkBehaviourAtOrderIndex(e.behaviour);
                Delegate handler = b != null ? Handler(b.GetType(), e.method) : null;
                if (handler == null)
                {
                    return null;
                }
                // Invoked with default rpc params. The type name returned feeds the replay
                // summary.
                handler.DynamicInvoke(b, reader, default(__RpcParams));
                return b.GetType().Name;
            }
        }

        private static ulong? NamedHash(NetworkManager nm, string name)
        {
            // The configured hash size decides which of the two name lookups holds the handlers.
            bool rpcHash32 = nm.NetworkConfig.RpcHashSize == HashSize.VarIntFourBytes;
            var lookup = Traverse.Create(nm.CustomMessagingManager).Field(rpcHash32 ? "m_MessageHandlerNameLookup32" : "m_MessageHandlerNameLookup64")
                .GetValue<Dictionary<ulong, string>>();
            // A linear reverse search from name to hash, returning the first match.
            foreach (var pair in lookup)
            {
                if (pair.Value == name)
                {
                    return pair.Key;
                }
            }
            return null;
        }

        internal static void Reset()
        {
            received.Clear();
            entries.Clear();
            spawnedAt.Clear();
            connectedAt.Clear();
            generating = false;
            setupEndsAt = -1f;
            journalBytes = 0;
        }

        /// <summary>
        /// An empty message marks an rpc entry, and a non-empty one marks a named message. Describe
        /// and Run branch on that.
        /// </summary>
        private class Entry
        {
            public Phase phase;
            public float sentAt;
            public ulong objectId;
            public ushort behaviour;
            public uint method;
            public byte[] payload;
            public string message = "";
        }
    }
}

/*
 * Carries the late-join handshake between one client and the host over named custom messages. The
 * client sends Hello once connected, and the host replies with a LevelInfo (clock, weathers,
 * sales, decor, door state and the fields MoonRebuild.Describe fills in), which the client hands
 * to LateJoiner.ApplyLanded. Once its level is built the client sends Built; the host serializes a
 * MoonSnapshot, cuts it into pieces that Pump sends a batch per frame, and the client joins them
 * in Collect before LateJoiner.ApplySnapshot. Ready reports whether the client is playing; the
 * host relays it to the other clients as Joined, and every side queues a join tip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LateLanding
{
    // Custom messages exchanged by a late joiner and the host, through the CustomMessagingManager.
    internal static class LateNet
    {
        /// <summary>
        /// Write and Read must handle the fields in the same order, because the buffer stores bare
        /// values with no names: hangarDoorsClosed, for instance, is declared last but travels
        /// fifth. A new field goes into both methods at the same position.
        /// </summary>
        internal class LevelInfo
        {
            public float globalTime;
            public int[] weathers;          // currentWeather of each level, indexed like StartOfRound.levels

            // Ship merchandise and decoration.
            public int[] sales;             // discount of each buyable item
            public int[] decor;             // ShipDecorSelection, as indexes in unlockablesList

            // The moon matching, filled in by MoonRebuild.
            public int seed;
            public int levelID;
            /// <summary>
            /// These start as empty arrays rather than null when MoonRebuild.Describe leaves them
            /// untouched.
            /// </summary>
            public int[] destroyedMold = Array.Empty<int>();
            public int moldIterations;
            public int moldStart;

            public int interiorNodes;
            public float interiorHash;

            public byte[] journal = Array.Empty<byte>();

            public void Write(FastBufferWriter w)
            {
                w.WriteValueSafe(globalTime);
                w.WriteValueSafe(weathers);
                w.WriteValueSafe(sales);
                w.WriteValueSafe(decor);
                w.WriteValueSafe(hangarDoorsClosed);
                w.WriteValueSafe(seed);
                w.WriteValueSafe(levelID);
                w.WriteValueSafe(moldIterations);
                w.WriteValueSafe(moldStart);
                w.WriteValueSafe(destroyedMold);
                w.WriteValueSafe(interiorNodes);
                w.WriteValueSafe(interiorHash);
                w.WriteValueSafe(journal);
            }

            public bool hangarDoorsClosed;

            /// <summary>
            /// Builds a fresh instance from the reader in exactly the order Write used.
            /// </summary>
            public static LevelInfo Read(FastBufferReader r)
            {
                LevelInfo info = new LevelInfo();
                r.ReadValueSafe(out info.globalTime);
                r.ReadValueSafe(out info.weathers);
                r.ReadValueSafe(out info.sales);
                r.ReadValueSafe(out info.decor);
                r.ReadValueSafe(out info.hangarDoorsClosed);
                r.ReadValueSafe(out info.seed);
                r.ReadValueSafe(out info.levelID);
                r.ReadValueSafe(out info.moldIterations);
                r.ReadValueSafe(out info.moldStart);
                r.ReadValueSafe(out info.destroyedMold);
                r.ReadValueSafe(out info.interiorNodes);
                r.ReadValueSafe(out info.interiorHash);
                r.ReadValueSafe(out info.journal);
                return info;
            }
        }
        // Requests from the client and the host's replies.
        private const string HelloMessage = "jalrinia.LateLanding.Hello";
        private const string LevelInfoMessage = "jalrinia.LateLanding.LevelInfo";

        // The client asks for the snapshot once its own level is built.
        private const string BuiltMessage = "jalrinia.LateLanding.Built";

        // The snapshot goes in pieces; ready / joined then announce the join.
        private const string SnapshotMessage = "jalrinia.LateLanding.Snapshot";
        private const string ReadyMessage = "jalrinia.LateLanding.Ready";
        private const string JoinedMessage = "jalrinia.LateLanding.Joined";

        /// <summary>
        /// Unregister removes every handler named here, so a new message name belongs both in this
        /// list and in Register.
        /// </summary>
        private static readonly string[] All =
        {
            HelloMessage, LevelInfoMessage, BuiltMessage, SnapshotMessage, ReadyMessage, JoinedMessage,
        };

        // Outgoing pieces go through an ordered queue and are sent a batch per frame.
        private static readonly Queue<(ulong client, string message, int index, int total, byte[] bytes)> outgoing = new();
        /// <summary>
        /// Snapshot pieces received so far on this client, in arrival order.
        /// </summary>
        private static readonly List<byte[]> received = new();

        /// <summary>
        /// Caps the writers of SendInOrder and SendTo at 512 KiB. A payload that does not fit makes
        /// the write throw; for the snapshot, OnBuilt catches and logs that.
        /// </summary>
        private const int MaxMessageBytes = 512 * 1024;
        /// <summary>
        /// Together with PiecesPerFrame this sets the rate: a 30,000-byte snapshot becomes 30
        /// pieces, with 24 sent on the first Pump and 6 on the next frame.
        /// </summary>
        private const int PieceBytes = 1000;
        private const int PiecesPerFrame = 24;

        /// <summary>
        /// Null when there is no NetworkManager. In that case Register and SendToHost do nothing.
        /// </summary>
        private static CustomMessagingManager Messages =>
            NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;

        /// <summary>
        /// Called from LateRunner.Attach each time a StartOfRound wakes.
        /// </summary>
        internal static void Register()
        {
            CustomMessagingManager messages = Messages;
            if (messages == null) return;

            messages.RegisterNamedMessageHandler(HelloMessage, OnHello);
            messages.RegisterNamedMessageHandler(LevelInfoMessage, OnLevelInfo);
            messages.RegisterNamedMessageHandler(BuiltMessage, OnBuilt);
            messages.RegisterNamedMessageHandler(SnapshotMessage, OnSnapshot);
            messages.RegisterNamedMessageHandler(ReadyMessage, OnReady);
            messages.RegisterNamedMessageHandler(JoinedMessage, OnJoined);
        }

        /// <summary>
        /// The queue and the buffer are cleared so that pieces from an ended session are neither
        /// sent nor joined into a later message.
        /// </summary>
        internal static void Unregister()
        {
            outgoing.Clear();
            received.Clear();
            CustomMessagingManager messages = Messages;
            if (messages != null) foreach (string message in All) messages.UnregisterNamedMessageHandler(message);
        }

        // Client side.
        internal static void SayHello() => SendToHost(HelloMessage);

        internal static void AskSnapshot() => SendToHost(BuiltMessage);

        internal static void SayReady(bool playing) =>
            SendToHost(ReadyMessage, writer => writer.WriteValueSafe(playing));

        /// <summary>
        /// Only a client sends here; on the host the call returns. The payloads are small: nothing
        /// for Hello and Built, and one bool for Ready.
        /// </summary>
        private static void SendToHost(string message, Action<FastBufferWriter> write = null)
        {
            CustomMessagingManager messages = Messages;
            if (messages == null || NetworkManager.Singleton.IsServer) return;

            using FastBufferWriter message_out = new FastBufferWriter(8, Allocator.Temp);
            write?.Invoke(message_out);
            messages.SendNamedMessage(message, NetworkManager.ServerClientId, message_out, NetworkDelivery.Reliable);
        }

        /// <summary>
        /// The host answers only while the ship is on a moon (not inShipPhase); otherwise the Hello
        /// is dropped. Decor nodes become indexes into unlockablesList, and a node with no match
        /// (FindIndex gives -1) is left out. Nodes matching unlockables 3 and 7 travel as [3, 7],
        /// and ApplyLanded turns them back into nodes.
        /// </summary>
        private static void OnHello(ulong sender, FastBufferReader reader)
        {
            StartOfRound round = StartOfRound.Instance;
            if (!NetworkManager.Singleton.IsServer || round == null || round.inShipPhase) return;

            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            var unlockables = round.unlockablesList.unlockables;
            LevelInfo info = new LevelInfo
            {
                globalTime = TimeOfDay.Instance.globalTime,
                weathers = round.levels.Select(l => (int)l.currentWeather).ToArray(),
                sales = terminal.itemSalesPercentages,
                decor = terminal.ShipDecorSelection
                    .Select(node => unlockables.FindIndex(u => u.shopSelectionNode == node))
                    .Where(i => i >= 0).ToArray(),
                hangarDoorsClosed = round.hangarDoorsClosed,
            };
            // Fills the seed, level and matching fields for this particular sender before the info
            // is written.
            MoonRebuild.Describe(info, sender);
            // The LevelInfo goes as one message with fragmented sequenced delivery, not through
            // the piece queue.
            SendTo(sender, LevelInfoMessage, info.Write);
        }

        // The client's own level is built: send it the snapshot of the round.
        private static void OnBuilt(ulong sender, FastBufferReader reader)
        {
            // The snapshot is taken on the host when Built arrives. If Take or Write throws, the
            // error is logged and the client receives no snapshot.
            if (NetworkManager.Singleton.IsServer && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase)
            {
                try { SendInOrder(sender, SnapshotMessage, MoonSnapshot.Take().Write); }
                catch (Exception failure) { Plugin.Logger.LogError($"Couldn't describe the round for the late joiner: {failure}"); }
            }
        }

        /// <summary>
        /// Serializes the whole payload first, then splits it into PieceBytes chunks, each queued
        /// with its index and the total count.
        /// </summary>
        private static void SendInOrder(ulong client, string message, Action<FastBufferWriter> write)
        {
            byte[] bytes;
            using (FastBufferWriter writer = new FastBufferWriter(1024, Allocator.Temp, MaxMessageBytes))
            {
                write(writer);
                bytes = writer.ToArray();
            }

            // Ceiling division: 2,500 bytes gives (2500 + 999) / 1000 = 3 pieces. Max(1) means an
            // empty payload still sends one empty piece, so the receiver's count completes.
            int total = Mathf.Max(1, (bytes.Length + PieceBytes - 1) / PieceBytes);
            for (int i = 0; i < total; i++)
            {
                int start = i * PieceBytes;
                // Only the last piece can be shorter: 1000, 1000, then 500 in the example above.
                int length = Mathf.Min(PieceBytes, bytes.Length - start);
                byte[] chunk = new byte[length];
                Array.Copy(bytes, start, chunk, 0, length);
                outgoing.Enqueue((client, message, i, total, chunk));
            }
            // Sends the first batch at once. LateRunner.Update calls Pump each frame for the rest.
            Pump();
        }

        // Dropped if the client left in between.
        internal static void Pump()
        {
            CustomMessagingManager messages = Messages;
            // Each call removes at most PiecesPerFrame entries, and dropped entries count too. The
            // queue is first-in first-out for all clients, so one message's pieces leave in order,
            // and ReliableSequenced delivery keeps that order.
            for (int sent = 0; sent < PiecesPerFrame && outgoing.Count > 0; sent++)
            {
                (ulong client, string message, int index, int total, byte[] bytes) = outgoing.Dequeue();
                // A piece for a client that is no longer connected is discarded here.
                if (messages == null || !NetworkManager.Singleton.ConnectedClientsIds.Contains(client)) continue;

                using FastBufferWriter frame = new FastBufferWriter(PieceBytes + 32, Allocator.Temp);
                // Frame layout is index, total, then the chunk, which Collect reads back in that
                // order. The extra 32 bytes leave room for the two ints and the array's length
                // prefix.
                frame.WriteValueSafe(index);
                frame.WriteValueSafe(total);
                frame.WriteValueSafe(bytes);
                messages.SendNamedMessage(message, client, frame, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Returns true and the joined bytes once as many pieces as total have arrived. A piece
        /// with index 0 starts a new message and discards leftovers. Pieces are concatenated in
        /// arrival order.
        /// </summary>
        private static bool Collect(FastBufferReader reader, out byte[] whole)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out int total);
            reader.ReadValueSafe(out byte[] chunk);
            if (index == 0) received.Clear();
            received.Add(chunk);

            whole = null;
            if (received.Count < total) return false;
            // Three pieces of 1000, 1000 and 500 bytes become one 2,500-byte array, and the buffer
            // is emptied for the next message.
            whole = received.SelectMany(p => p).ToArray();
            received.Clear();
            return true;
        }

        // The client is done joining: tell the other clients and announce it.
        private static void OnReady(ulong sender, FastBufferReader reader)
        {
            // Only the host handles Ready.
            if (!NetworkManager.Singleton.IsServer || StartOfRound.Instance == null) return;

            reader.ReadValueSafe(out bool playing);

            // The slot is -1 if the sender has no entry in ClientPlayerList. It is still relayed,
            // but AnnounceJoin ignores negative slots, so no tip appears.
            int slot = StartOfRound.Instance.ClientPlayerList.TryGetValue(sender, out int found) ? found : -1;

            using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
            {
                w.WriteValueSafe(slot);
                w.WriteValueSafe(playing);
                CustomMessagingManager messages = Messages;
                // The host and the sender are left out: the host announces through AnnounceJoin
                // below, and the sender has already shown its own tip in LateJoiner.
                List<ulong> others = NetworkManager.Singleton.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId && id != sender).ToList();
                if (others.Count > 0) messages.SendNamedMessage(JoinedMessage, others, w, NetworkDelivery.Reliable);
            }

            LateRunner.AnnounceJoin(slot, playing);
            JoinMessageFix.RecountLiving(StartOfRound.Instance);

            // Clears JoinGate.Preparing only when it holds this sender.
            if (JoinGate.Preparing == sender) JoinGate.Preparing = null;
        }

        private static void OnJoined(ulong sender, FastBufferReader reader)
        {
            // Joined is accepted only from the host.
            if (sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out int slot);
            reader.ReadValueSafe(out bool playing);
            LateRunner.AnnounceJoin(slot, playing);
        }

        /// <summary>
        /// Sends the whole payload as one named message; used for LevelInfo.
        /// </summary>
        private static void SendTo(ulong client, string message, Action<FastBufferWriter> write)
        {
            using FastBufferWriter writer = new FastBufferWriter(1024, Allocator.Temp, MaxMessageBytes);
            write(writer);
            Messages.SendNamedMessage(message, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        private static void OnLevelInfo(ulong sender, FastBufferReader reader)
        {
            // Only the host knows the round state.
            if (sender != NetworkManager.ServerClientId) return;
            LateJoiner.ApplyLanded(LevelInfo.Read(reader));
        }

        private static void OnSnapshot(ulong sender, FastBufferReader reader)
        {
            // Returns until the last piece has arrived, then parses the joined bytes as one
            // snapshot.
            if (sender != NetworkManager.ServerClientId || !Collect(reader, out byte[] whole)) return;
            using FastBufferReader message = new FastBufferReader(whole, Allocator.Temp);
            LateJoiner.ApplySnapshot(MoonSnapshot.Read(message));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LateLanding
{
    // Everything the mod puts on the wire. Six messages:
    //   joiner -> host  Hello       "I've joined"
    //   host -> joiner  LevelInfo   how the ship looks, and the host's starting state
    //   joiner -> host  Built       "the moon is built in my world"
    //   host -> joiner  Snapshot    the round as the host sees it
    //   joiner -> host  Ready       "I'm playing"
    //   host -> rest    Joined      a player joined while landed
    //
    // A snapshot can be too big for one message, so the host sends it in pieces and
    // the joiner reassembles them.
    internal static class LateNet
    {
        /// <summary>
        /// Handlers are registered by these names. Host and joiner must use the same strings.
        /// </summary>
        private const string HelloMessage    = "jalrinia.LateLanding.Hello";
        private const string LevelInfoMessage = "jalrinia.LateLanding.LevelInfo";
        private const string BuiltMessage    = "jalrinia.LateLanding.Built";
        private const string SnapshotMessage = "jalrinia.LateLanding.Snapshot";
        private const string ReadyMessage    = "jalrinia.LateLanding.Ready";
        private const string JoinedMessage   = "jalrinia.LateLanding.Joined";

        private static readonly string[] All =
        {
            HelloMessage, LevelInfoMessage, BuiltMessage,
            SnapshotMessage, ReadyMessage, JoinedMessage,
        };

        /// <summary>
        /// Writers are capped at 512 KB. A snapshot or LevelInfo written past that throws instead
        /// of growing.
        /// </summary>
        private const int MaxMessageBytes = 512 * 1024;
        private const int PieceBytes = 1000;        // under one MTU once netcode's own headers are on
        /// <summary>
        /// 24 pieces × 1000 bytes = 24,000 bytes a frame. A 50,000-byte snapshot is 50 pieces and
        /// goes out over three frames (24, 24, 2).
        /// </summary>
        private const int PiecesPerFrame = 24;      // ~24 KB a frame

        // Pieces waiting to be sent, and the pieces received so far.
        private static readonly Queue<(ulong client, string message, int index, int count, byte[] bytes)> outgoing = new();
        /// <summary>
        /// A single reassembly buffer, so only one pieced message can be in flight to this client
        /// at a time.
        /// </summary>
        private static readonly List<byte[]> received = new();

        // Late joiners we heard from while the ship was still landing; answered once it's down.
        private static readonly List<ulong> helloLater = new();

        private static CustomMessagingManager Messages =>
            NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;

        internal static void Register()
        {
            var messages = Messages;
            if (messages == null) return;

            messages.RegisterNamedMessageHandler(HelloMessage,     OnHello);
            messages.RegisterNamedMessageHandler(LevelInfoMessage, OnLevelInfo);
            messages.RegisterNamedMessageHandler(BuiltMessage,     OnBuilt);
            messages.RegisterNamedMessageHandler(SnapshotMessage,  OnSnapshot);
            messages.RegisterNamedMessageHandler(ReadyMessage,     OnReady);
            messages.RegisterNamedMessageHandler(JoinedMessage,    OnJoined);
        }

        internal static void Unregister()
        {
            outgoing.Clear();
            received.Clear();
            helloLater.Clear();

            var messages = Messages;
            if (messages == null) return;
            foreach (var name in All) messages.UnregisterNamedMessageHandler(name);
        }

        // --- Joiner side ---------------------------------------------------------

        internal static void SayHello()
        {
            SendToHost(HelloMessage, null);
        }

        // "The moon is built in my world": the host answers with the round's snapshot.
        internal static void AskSnapshot()
        {
            SendToHost(BuiltMessage, null);
        }

        // playing=false is the give-up fallback.
        internal static void SayReady(bool playing)
        {
            SendToHost(ReadyMessage, w => w.WriteValueSafe(in playing));
        }

        private static void SendToHost(string message, Action<FastBufferWriter> write)
        {
            var messages = Messages;
            // The host never sends these. A listen host calling them does nothing.
            if (messages == null || NetworkManager.Singleton.IsServer) return;   // the host is never a late joiner

            // Holds at most the one bool written by SayReady.
            using var writer = new FastBufferWriter(8, Allocator.Temp);
            write?.Invoke(writer);
            messages.SendNamedMessage(message, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
        }

        // --- Host side -----------------------------------------------------------

        private static void OnHello(ulong sender, FastBufferReader reader)
        {
            var round = StartOfRound.Instance;
            if (!NetworkManager.Singleton.IsServer || round == null) return;
            // Pulling the lever sets beganLoadingNewLevel while still in ship phase. A hello then
            // is held rather than dropped.
            if (round.inShipPhase && !round.beganLoadingNewLevel) return;   // still in orbit: nothing to catch up

            if (!JoinGate.Landed)
            {
                // The ship is still coming down; answer once it's landed, in AnswerLaterHellos.
                Plugin.Logger.LogInfo($"LATELANDING: player {sender} arrived while the ship was landing; catching them up once it's down.");
                helloLater.Add(sender);
                return;
            }

            SendLevelInfo(sender);
        }

        // Answers the players who said hello while the ship was landing, skipping anyone who's left.
        internal static void AnswerLaterHellos()
        {
            if (helloLater.Count == 0) return;

            var round = StartOfRound.Instance;
            // The round is over or back in orbit, so held hellos are discarded unanswered.
            if (round == null || round.shipIsLeaving || (round.inShipPhase && !round.beganLoadingNewLevel))
            {
                helloLater.Clear();   // the round's over or back in orbit
                return;
            }
            if (!JoinGate.Landed) return;   // still landing; hold until it's down

            // Players who disconnected while the ship was landing are skipped.
            foreach (var id in helloLater.Where(id => NetworkManager.Singleton.ConnectedClientsIds.Contains(id)).ToList())
                SendLevelInfo(id);
            helloLater.Clear();
        }

        private static void SendLevelInfo(ulong joiner)
        {
            var round = StartOfRound.Instance;
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            var unlockables = round.unlockablesList.unlockables;

            // The clock, each moon's weather, the store's sales, the ship's decor and its doors.
            var info = new LevelInfo
            {
                globalTime = TimeOfDay.Instance.globalTime,
                weathers = round.levels.Select(l => (int)l.currentWeather).ToArray(),
                sales = terminal.itemSalesPercentages,
                decor = terminal.ShipDecorSelection
                    .Select(node => unlockables.FindIndex(u => u.shopSelectionNode == node))
                    .Where(i => i >= 0)
                    .ToArray(),
                hangarDoorsClosed = round.hangarDoorsClosed,
            };

            // What the moon itself is made of.
            MoonRebuild.Describe(info, joiner);

            // A single message; netcode's fragmented delivery splits it. Only the snapshot uses
            // the mod's own pieces.
            SendTo(joiner, LevelInfoMessage, info.Write);
        }

        private static void OnBuilt(ulong sender, FastBufferReader reader)
        {
            if (!NetworkManager.Singleton.IsServer || StartOfRound.Instance == null ||
                StartOfRound.Instance.inShipPhase) return;

            try
            {
                // Taken when Built arrives, so the snapshot reflects the round after the joiner
                // finished building.
                SendInOrder(sender, SnapshotMessage, MoonSnapshot.Take().Write);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Couldn't describe the round for the late joiner: {e}");
            }
        }

        // The message is sent in pieces, each stamped with its position and the count.
        private static void SendInOrder(ulong client, string message, Action<FastBufferWriter> write)
        {
            byte[] bytes;
            using (var writer = new FastBufferWriter(1024, Allocator.Temp, MaxMessageBytes))
            {
                write(writer);
                bytes = writer.ToArray();
            }

            // Ceiling division, at least 1. 2,500 bytes gives 3 pieces (1000, 1000, 500). Zero
            // bytes still sends one empty piece, so the joiner completes a message.
            var count = Mathf.Max(1, (bytes.Length + PieceBytes - 1) / PieceBytes);
            for (int i = 0; i < count; i++)
            {
                int from = i * PieceBytes;
                int length = Mathf.Min(PieceBytes, bytes.Length - from);
                var piece = new byte[length];
                Array.Copy(bytes, from, piece, 0, length);
                outgoing.Enqueue((client, message, i, count, piece));
            }
            // The first batch goes out now rather than on the next frame.
            Pump();
        }

        // Called every frame; spreading the pieces out keeps a late join
        // from hitching for the people already playing.
        internal static void Pump()
        {
            var messages = Messages;
            for (int i = 0; i < PiecesPerFrame && outgoing.Count > 0; i++)
            {
                var (client, message, index, count, piece) = outgoing.Dequeue();
                // Pieces for a departed client are still dequeued and count toward this frame's
                // limit.
                if (messages == null || !NetworkManager.Singleton.ConnectedClientsIds.Contains(client)) continue;

                using var writer = new FastBufferWriter(PieceBytes + 32, Allocator.Temp);
                writer.WriteValueSafe(in index);
                writer.WriteValueSafe(in count);
                writer.WriteValueSafe(piece);
                // Sequenced delivery matters here: Collect appends pieces in arrival order and
                // only uses the index to spot a restart.
                messages.SendNamedMessage(message, client, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static bool Collect(FastBufferReader reader, out byte[] whole)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out int count);
            reader.ReadValueSafe(out byte[] piece);

            // A piece with index 0 discards any half-built message. The whole is ready once count
            // pieces are held, e.g. the third of 3.
            if (index == 0) received.Clear();
            received.Add(piece);

            whole = null;
            if (received.Count < count) return false;

            whole = received.SelectMany(p => p).ToArray();
            received.Clear();
            return true;
        }

        // The joiner says it's playing; tell the others.
        private static void OnReady(ulong sender, FastBufferReader reader)
        {
            if (!NetworkManager.Singleton.IsServer || StartOfRound.Instance == null) return;

            reader.ReadValueSafe(out bool playing);

            // -1 when the sender has no player slot. The value is still forwarded.
            int slot = StartOfRound.Instance.ClientPlayerList.TryGetValue(sender, out int value) ? value : -1;

            var messages = Messages;
            using (var writer = new FastBufferWriter(8, Allocator.Temp))
            {
                writer.WriteValueSafe(in slot);
                writer.WriteValueSafe(in playing);

                // Everyone but the host and the joiner.
                var others = NetworkManager.Singleton.ConnectedClientsIds
                    .Where(id => id != NetworkManager.ServerClientId && id != sender)
                    .ToList();

                // Sending to an empty list is skipped. The host announces for itself below.
                if (others.Count > 0)
                    messages.SendNamedMessage(JoinedMessage, others, writer, NetworkDelivery.Reliable);
            }

            LateRunner.AnnounceJoin(slot, playing);
            JoinMessageFix.RecountLiving(StartOfRound.Instance);
            // Frees JoinGate for the next joiner, but only if this sender held it.
            if (JoinGate.Preparing == sender) JoinGate.Preparing = null;
        }

        private static void SendTo(ulong client, string message, Action<FastBufferWriter> write)
        {
            using var writer = new FastBufferWriter(1024, Allocator.Temp, MaxMessageBytes);
            write(writer);
            Messages.SendNamedMessage(message, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        // --- Both sides ----------------------------------------------------------

        private static void OnLevelInfo(ulong sender, FastBufferReader reader)
        {
            // Only the host's LevelInfo is applied. Any other client sending this message is
            // ignored.
            if (sender != NetworkManager.ServerClientId) return;
            LateJoiner.ApplyLanded(LevelInfo.Read(reader));
        }

        private static void OnSnapshot(ulong sender, FastBufferReader reader)
        {
            if (sender != NetworkManager.ServerClientId || !Collect(reader, out var bytes)) return;
            // Reads the reassembled bytes, not the last piece's reader.
            using var copy = new FastBufferReader(bytes, Allocator.Temp);
            LateJoiner.ApplySnapshot(MoonSnapshot.Read(copy));
        }

        private static void OnJoined(ulong sender, FastBufferReader reader)
        {
            if (sender != NetworkManager.ServerClientId) return;

            reader.ReadValueSafe(out int slot);
            reader.ReadValueSafe(out bool playing);
            LateRunner.AnnounceJoin(slot, playing);
        }

        // What the late joiner needs from the host about the ship and the moon.
        internal class LevelInfo
        {
            public float globalTime;
            public int[] weathers;
            public int[] sales;
            public int[] decor;
            public bool hangarDoorsClosed;

            // The moon's description.
            public int seed;
            public int levelID;
            public int moldIterations;
            public int moldStart;
            /// <summary>
            /// Empty by default so Write never gets null arrays when the moon description is not
            /// filled in.
            /// </summary>
            public int[] destroyedMold = new int[0];
            public int interiorNodes;
            public float interiorHash;
            public byte[] journal = new byte[0];

            public void Write(FastBufferWriter w)
            {
                w.WriteValueSafe(in globalTime);
                w.WriteValueSafe(weathers);
                w.WriteValueSafe(sales);
                w.WriteValueSafe(decor);
                w.WriteValueSafe(in hangarDoorsClosed);
                w.WriteValueSafe(in seed);
                w.WriteValueSafe(in levelID);
                w.WriteValueSafe(in moldIterations);
                w.WriteValueSafe(in moldStart);
                w.WriteValueSafe(destroyedMold);
                w.WriteValueSafe(in interiorNodes);
                w.WriteValueSafe(in interiorHash);
                w.WriteValueSafe(journal);
            }

            public static LevelInfo Read(FastBufferReader r)
            {
                var info = new LevelInfo();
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
    }
}

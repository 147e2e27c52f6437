// Stand-in for Netcode's named messages. A message to the local client is handled at once; one to
// another client waits in that client's outbox (the stand-in's own), which a test or the example reads
// and hands to a handler with Receive (also the stand-in's own).
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        public sealed class Sent
        {
            public string Name;
            public ulong Sender;
            public byte[] Payload;
            public NetworkDelivery Delivery;
        }

        private readonly NetworkManager manager;
        private readonly Dictionary<ulong, HandleNamedMessageDelegate> m_NamedMessageHandlers32 = new Dictionary<ulong, HandleNamedMessageDelegate>();
        private readonly Dictionary<ulong, HandleNamedMessageDelegate> m_NamedMessageHandlers64 = new Dictionary<ulong, HandleNamedMessageDelegate>();
        private readonly Dictionary<ulong, string> m_MessageHandlerNameLookup32 = new Dictionary<ulong, string>();
        private readonly Dictionary<ulong, string> m_MessageHandlerNameLookup64 = new Dictionary<ulong, string>();
        private readonly Dictionary<ulong, List<Sent>> outboxes = new Dictionary<ulong, List<Sent>>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            ulong hash32 = Hash(name, 32), hash64 = Hash(name, 64);
            m_NamedMessageHandlers32[hash32] = callback;
            m_NamedMessageHandlers64[hash64] = callback;
            m_MessageHandlerNameLookup32[hash32] = name;
            m_MessageHandlerNameLookup64[hash64] = name;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            ulong hash32 = Hash(name, 32), hash64 = Hash(name, 64);
            m_NamedMessageHandlers32.Remove(hash32);
            m_NamedMessageHandlers64.Remove(hash64);
            m_MessageHandlerNameLookup32.Remove(hash32);
            m_MessageHandlerNameLookup64.Remove(hash64);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Deliver(messageName, clientId, messageStream.ToArray(), networkDelivery);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            foreach (ulong id in clientIds)
            {
                Deliver(messageName, id, payload, networkDelivery);
            }
        }

        private void Deliver(string name, ulong clientId, byte[] payload, NetworkDelivery delivery)
        {
            // Netcode's transport can drop or reorder messages according to their delivery kind,
            // but this stub does neither: a message to the local client runs its handler at once,
            // and any other message is only queued with its delivery kind recorded.
            if (clientId == manager.LocalClientId)
            {
                Receive(name, manager.LocalClientId, payload);
                return;
            }
            Outbox(clientId).Add(new Sent { Name = name, Sender = manager.LocalClientId, Payload = payload, Delivery = delivery });
        }

        // The stand-in's own: what this process has sent to that client and not yet handed on.
        public List<Sent> Outbox(ulong clientId)
        {
            if (!outboxes.TryGetValue(clientId, out List<Sent> box))
            {
                outboxes[clientId] = box = new List<Sent>();
            }
            return box;
        }

        // The stand-in's own: a message from that sender arrives here and goes to its handler, if any.
        public void Receive(string name, ulong senderClientId, byte[] payload)
        {
            bool hash32 = manager.NetworkConfig.RpcHashSize == HashSize.VarIntFourBytes;
            using var reader = new FastBufferReader(payload, Allocator.Temp);
            InvokeNamedMessage(Hash(name, hash32 ? 32 : 64), senderClientId, reader, 0);
        }

        internal void InvokeNamedMessage(ulong hash, ulong sender, FastBufferReader reader, int serializedHeaderSize = 0)
        {
            var handlers = manager.NetworkConfig.RpcHashSize == HashSize.VarIntFourBytes ? m_NamedMessageHandlers32 : m_NamedMessageHandlers64;
            if (handlers.TryGetValue(hash, out HandleNamedMessageDelegate handler))
            {
                handler(sender, reader);
            }
        }

        // FNV-1a over the name's UTF-8 bytes, at 32 or 64 bits.
        private static ulong Hash(string name, int bits)
        {
            // Netcode hashes message names with xxHash at these sizes, so the ids this stub
            // computes differ from the library's and agree only with other code using this stub.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(name);
            if (bits == 32)
            {
                uint h = 2166136261;
                foreach (byte b in bytes) h = unchecked((h ^ b) * 16777619);
                return h;
            }
            ulong h64 = 14695981039346656037;
            foreach (byte b in bytes) h64 = unchecked((h64 ^ b) * 1099511628211);
            return h64;
        }
    }
}

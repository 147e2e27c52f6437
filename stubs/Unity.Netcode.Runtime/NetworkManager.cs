// Stand-in for Netcode's NetworkManager: one process, started as host (server and local client 0).
// The stand-in's own calls (ConnectClient, PlayAs) let the
// example and the tests play other clients.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private readonly List<ulong> connectedClientsIds = new List<ulong>();

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; set; } = new NetworkConfig();

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public bool IsServer { get; private set; }

        public bool IsHost => IsServer && IsClient;

        public bool IsClient { get; private set; }

        public bool IsListening { get; private set; }

        public ulong LocalClientId { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientsIds;

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        public bool StartHost()
        {
            IsServer = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            connectedClientsIds.Clear();
            connectedClientsIds.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            NetworkObject.ResetIds();
            return true;
        }

        public void Shutdown()
        {
            IsServer = IsClient = IsListening = false;
            connectedClientsIds.Clear();
            CustomMessagingManager = null;
        }

        // The stand-in's own: a client with this id has connected to the host.
        public void ConnectClient(ulong clientId)
        {
            if (!connectedClientsIds.Contains(clientId))
            {
                connectedClientsIds.Add(clientId);
            }
        }

        // The stand-in's own: this process plays the client with this id (the host for the server's id).
        public void PlayAs(ulong clientId)
        {
            LocalClientId = clientId;
            IsServer = clientId == ServerClientId;
        }

        public void DisconnectClient(ulong clientId)
        {
            connectedClientsIds.Remove(clientId);
        }
    }

    public class NetworkConfig
    {
        public HashSize RpcHashSize = HashSize.VarIntFourBytes;

        public byte[] ConnectionData = Array.Empty<byte>();
    }

    public enum HashSize : byte
    {
        VarIntFourBytes,
        VarIntEightBytes,
    }

    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }
}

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
        private readonly Dictionary<ulong, string> refusals = new Dictionary<ulong, string>();

        public struct ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason = "";
        }

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public event Action<ulong> OnClientConnectedCallback;

        public event Action<ulong> OnClientDisconnectCallback;

        public NetworkSceneManager SceneManager { get; } = new NetworkSceneManager();

        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        // Why this process's client was refused, as the host said.
        public string DisconnectReason => refusals.TryGetValue(LocalClientId, out string reason) ? reason : "";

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
            refusals.Clear();
            CustomMessagingManager = new CustomMessagingManager(this);
            NetworkObject.ResetIds();
            return true;
        }

        // A client starts and asks the host to let it in.
        public bool StartClient()
        {
            IsServer = false;
            IsClient = IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        public void Shutdown()
        {
            IsServer = IsClient = IsListening = false;
            connectedClientsIds.Clear();
            CustomMessagingManager = null;
        }

        // The stand-in's own: a client with this id asks the host to connect, with its connection
        // data; the host's approval decides, and an approved client is connected.
        public ConnectionApprovalResponse ConnectClient(ulong clientId, byte[] connectionData = null)
        {
            var request = new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = connectionData ?? Array.Empty<byte>() };
            var response = new ConnectionApprovalResponse { Approved = ConnectionApprovalCallback == null };
            ConnectionApprovalCallback?.Invoke(request, response);
            if (!response.Approved)
            {
                refusals[clientId] = response.Reason;
                return response;
            }
            refusals.Remove(clientId);
            if (!connectedClientsIds.Contains(clientId))
            {
                connectedClientsIds.Add(clientId);
                OnClientConnectedCallback?.Invoke(clientId);
            }
            return response;
        }

        // The stand-in's own: this process plays the client with this id (the host for the server's id).
        public void PlayAs(ulong clientId)
        {
            LocalClientId = clientId;
            IsServer = clientId == ServerClientId;
        }

        public void DisconnectClient(ulong clientId)
        {
            if (connectedClientsIds.Remove(clientId))
            {
                OnClientDisconnectCallback?.Invoke(clientId);
            }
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

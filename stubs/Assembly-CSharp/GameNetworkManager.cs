// Stand-in for the game's GameNetworkManager: hosting (with its Steam lobby), joining a lobby,
// connection data and approval, and the local player.
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public int gameVersionNum = 1;
    public int maxAllowedPlayers = 4;
    public bool disableSteam;
    public bool gameHasStarted;
    public int connectedPlayers;
    public string disconnectionReasonMessage = "";
    public Lobby? currentLobby;
    public ulong localSteamId;
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
        SteamMatchmaking.OnLobbyCreated += SteamMatchmaking_OnLobbyCreated;
        NetworkManager.Singleton.OnClientConnectedCallback += Singleton_OnClientConnectedCallback;
        NetworkManager.Singleton.OnClientDisconnectCallback += Singleton_OnClientDisconnectCallback;
    }

    // Hosting: the network starts as host, and, with Steam, a lobby is made for the others to find.
    public void StartHost()
    {
        NetworkManager network = NetworkManager.Singleton;
        network.ConnectionApprovalCallback = ConnectionApproval;
        if (!network.StartHost())
        {
            return;
        }
        gameHasStarted = false;
        connectedPlayers = 1;
        currentLobby = null;
        if (!disableSteam)
        {
            currentLobby = SteamMatchmaking.CreateLobbyAsync(maxAllowedPlayers).Result;
        }
    }

    public void SteamMatchmaking_OnLobbyCreated(Result result, Lobby lobby)
    {
        if (result != Result.OK)
        {
            return;
        }
        lobby.SetData("vers", gameVersionNum.ToString());
        lobby.SetData("joinable", "true");
        currentLobby = lobby;
    }

    public void SetLobbyJoinable(bool joinable)
    {
        if (currentLobby.HasValue)
        {
            currentLobby.Value.SetData("joinable", joinable ? "true" : "false");
            currentLobby.Value.SetJoinable(joinable);
        }
    }

    // Whether a lobby found on Steam can be joined; the menu shows why not.
    public bool LobbyDataIsJoinable(Lobby lobby)
    {
        string why = null;
        if (lobby.GetData("vers") != gameVersionNum.ToString())
        {
            why = $"That lobby is on version {lobby.GetData("vers")}; this game is on {gameVersionNum}.";
        }
        else if (lobby.GetData("joinable") == "false")
        {
            why = "That lobby takes no one now.";
        }
        else if (lobby.MemberCount >= 4 || lobby.MemberCount < 1)
        {
            why = "That lobby has no room.";
        }
        if (why != null)
        {
            FindObjectOfType<MenuManager>()?.SetLoadingScreen(false, RoomEnter.Error, why);
            return false;
        }
        return true;
    }

    // A joiner's game says which version it is and who it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetConnectionDataBeforeConnecting()
    {
        NetworkManager.Singleton.NetworkConfig.ConnectionData = Encoding.ASCII.GetBytes($"{gameVersionNum},{localSteamId}");
    }

    // The host lets a joiner in: the same version, a game not yet under way, and room for them.
    public void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        response.CreatePlayerObject = false;
        if (request.ClientNetworkId == NetworkManager.Singleton.LocalClientId)
        {
            response.Approved = true;
            return;
        }
        string[] data = Encoding.ASCII.GetString(request.Payload).Split(',');
        string reason = "";
        if (data[0] != gameVersionNum.ToString())
        {
            reason = $"Version {data[0]} can't join version {gameVersionNum}.";
        }
        else if (gameHasStarted)
        {
            reason = "The round is under way.";
        }
        else if (connectedPlayers >= 4)
        {
            reason = "No seat is free.";
        }
        response.Approved = reason.Length == 0;
        response.Reason = reason;
    }

    // The local client was refused by the host.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLocalClientConnectionDisapproved(ulong clientId)
    {
        disconnectionReasonMessage = NetworkManager.Singleton.DisconnectReason;
    }

    private void Singleton_OnClientConnectedCallback(ulong clientId)
    {
        connectedPlayers = NetworkManager.Singleton.ConnectedClientsIds.Count;
        StartOfRound.Instance?.OnClientConnect(clientId);
    }

    private void Singleton_OnClientDisconnectCallback(ulong clientId)
    {
        connectedPlayers = NetworkManager.Singleton.ConnectedClientsIds.Count;
        StartOfRound.Instance?.OnClientDisconnect(clientId);
    }

    // The ship is on its way down: the host's lobby closes, and the host leaves it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveLobbyAtGameStart()
    {
        SetLobbyJoinable(false);
        currentLobby = null;
    }

    // The Steam invite overlay; the stand-in's Steam has none to open.
    public void InviteFriendsUI() { }
}

// The stand-in's own scene set-up: what the game's scenes would build when they load, for the example
// and the tests. Host goes from the main menu to hosting and loads the ship with the local player in
// seat 0; Join lets a client in as its game would; Land takes the ship down.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class GameScene
{
    public const int Players = 4;

    // The main menu, with the network and the game's network manager that outlive every scene.
    public static MenuManager Menu()
    {
        SceneManager.LoadScene("MainMenu");
        if (NetworkManager.Singleton == null)
        {
            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Object.DontDestroyOnLoad(network.gameObject);
        }
        NetworkManager.Singleton.Shutdown();
        if (GameNetworkManager.Instance == null)
        {
            var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Object.DontDestroyOnLoad(gnm.gameObject);
        }
        return MenuScene();
    }

    // The player hosts from the main menu; the ship scene loads and its network objects are taken in.
    public static void Host()
    {
        Menu();
        Frames.Run(1);
        GameNetworkManager.Instance.StartHost();
        SceneManager.LoadScene("SampleSceneRelay");
        ShipScene();
        NetworkManager.Singleton.SceneManager.SceneLoaded(SceneManager.GetActiveScene());
    }

    // A client joins the host as its game does: it sets its connection data, the host approves and
    // seats it, and it tells the host its Steam id. Returns its seat's player, or null if refused.
    public static PlayerControllerB Join(ulong clientId)
    {
        GameNetworkManager gnm = GameNetworkManager.Instance;
        ulong hostSteamId = gnm.localSteamId;
        gnm.localSteamId = SteamIdOf(clientId);
        gnm.SetConnectionDataBeforeConnecting();
        gnm.localSteamId = hostSteamId;
        if (!NetworkManager.Singleton.ConnectClient(clientId, NetworkManager.Singleton.NetworkConfig.ConnectionData).Approved)
        {
            return null;
        }
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB player = round.allPlayerScripts[round.ClientPlayerList[clientId]];
        player.SendNewPlayerValuesServerRpc(SteamIdOf(clientId));
        return player;
    }

    public static ulong SteamIdOf(ulong clientId) => 76561198000000000UL + clientId;

    // The host pulls the lever and waits until the ship has landed on the moon.
    public static void Land()
    {
        StartOfRound.Instance.StartGame();
        for (int i = 0; i < 3000 && !StartOfRound.Instance.shipHasLanded; i++)
        {
            Frames.Run(1);
        }
    }

    private static Transform Part(Transform parent, string name, float up, float forward)
    {
        Transform part = new GameObject(name).transform;
        part.SetParent(parent, false);
        part.localPosition = new Vector3(0f, up, forward);
        return part;
    }
}

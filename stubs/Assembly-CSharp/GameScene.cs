// The stand-in's own scene set-up: what the game's scene load would build, for the example and the
// tests. Host loads the ship scene with the network started as host and the local player in slot 0.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameScene
{
    public const int Players = 4;

    public static void Host()
    {
        SceneManager.LoadScene("SampleSceneRelay");
        if (NetworkManager.Singleton == null)
        {
            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Object.DontDestroyOnLoad(network.gameObject);
        }
        NetworkManager.Singleton.StartHost();
        if (GameNetworkManager.Instance == null)
        {
            var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Object.DontDestroyOnLoad(gnm.gameObject);
        }

        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerObjects = new GameObject[Players];
        round.allPlayerScripts = new PlayerControllerB[Players];
        for (int i = 0; i < Players; i++)
        {
            var player = new GameObject(i == 0 ? "Player" : $"Player ({i})").AddComponent<PlayerControllerB>();
            player.playerClientId = (ulong)i;
            player.playerUsername = $"Player #{i}";
            round.allPlayerObjects[i] = player.gameObject;
            round.allPlayerScripts[i] = player;
        }
        PlayerControllerB local = round.allPlayerScripts[0];
        local.isPlayerControlled = true;
        local.actualClientId = NetworkManager.ServerClientId;
        round.livingPlayers = 1;
        GameNetworkManager.Instance.localPlayerController = local;
    }
}

// The stand-in's own scene set-up: what the game's scene load would build, for the example and the
// tests. Host loads the ship scene with the network started as host and the local player in slot 0.
using Dissonance;
using GameNetcodeStuff;
using TMPro;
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
        round.voiceChatModule = round.gameObject.AddComponent<DissonanceComms>();
        round.activeCamera = NewCamera("MainCamera", "MainCamera");
        round.spectateCamera = NewCamera("SpectateCamera", "Untagged");
        var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        var sound = new GameObject("SoundManager").AddComponent<SoundManager>();
        sound.playerVoicePitchTargets = new float[Players];
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.spectatingPlayerText = new GameObject("SpectatingPlayer", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        hud.spectatingPlayerText.transform.SetParent(canvas.transform, false);

        round.allPlayerObjects = new GameObject[Players];
        round.allPlayerScripts = new PlayerControllerB[Players];
        for (int i = 0; i < Players; i++)
        {
            var player = new GameObject(i == 0 ? "Player" : $"Player ({i})").AddComponent<PlayerControllerB>();
            player.playerClientId = (ulong)i;
            player.playerUsername = $"Player #{i}";
            player.quickMenuManager = menu;
            player.spectateCameraPivot = new GameObject("SpectateCameraPivot").transform;
            player.spectateCameraPivot.SetParent(player.transform, false);
            sound.playerVoicePitchTargets[i] = 1f;
            AddVoice(player, round.voiceChatModule);
            round.allPlayerObjects[i] = player.gameObject;
            round.allPlayerScripts[i] = player;
        }
        PlayerControllerB local = round.allPlayerScripts[0];
        local.isPlayerControlled = true;
        local.actualClientId = NetworkManager.ServerClientId;
        round.livingPlayers = 1;
        round.voiceChatModule.LocalPlayerName = local.voicePlayerState.Name;
        GameNetworkManager.Instance.localPlayerController = local;
    }

    // A client joins the host and takes the next free seat; returns its player.
    public static PlayerControllerB Join(ulong clientId)
    {
        NetworkManager.Singleton.ConnectClient(clientId);
        StartOfRound round = StartOfRound.Instance;
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (!player.isPlayerControlled && !player.isPlayerDead)
            {
                player.isPlayerControlled = true;
                player.actualClientId = clientId;
                round.livingPlayers++;
                return player;
            }
        }
        return null;
    }

    private static Camera NewCamera(string name, string tag)
    {
        var camera = new GameObject(name).AddComponent<Camera>();
        camera.tag = tag;
        return camera;
    }

    // The player's voice chain as the game sets it up when the voice chat finds them.
    private static void AddVoice(PlayerControllerB player, DissonanceComms comms)
    {
        var voice = new GameObject("VoiceSource");
        voice.transform.SetParent(player.transform, false);
        player.currentVoiceChatAudioSource = voice.AddComponent<AudioSource>();
        player.currentVoiceChatAudioSource.spatialBlend = 1f;
        voice.AddComponent<AudioLowPassFilter>().enabled = false;
        voice.AddComponent<AudioHighPassFilter>().enabled = false;
        voice.AddComponent<AudioReverbFilter>().enabled = false;
        player.currentVoiceChatIngameSettings = voice.AddComponent<PlayerVoiceIngameSettings>();
        player.voicePlayerState = new VoicePlayerState(player.playerUsername);
        comms.players.Add(player.voicePlayerState);
    }
}

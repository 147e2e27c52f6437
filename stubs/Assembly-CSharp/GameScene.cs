// The stand-in's own scene set-up: what the game's scene load would build, for the example and the
// tests. Host loads the ship scene with the network started as host and the local player in slot 0.
using Dissonance;
using GameNetcodeStuff;
using TMPro;
using UnityEngine.InputSystem;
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
        new GameObject("RoundManager").AddComponent<RoundManager>();
        round.levels = new[] { NewLevel("ExperimentationLevel", "41 Experimentation", 0), NewLevel("AssuranceLevel", "220 Assurance", 1),
            NewLevel("VowLevel", "56 Vow", 2) };
        round.currentLevel = round.levels[0];
        var shipRoom = new GameObject("ShipInside").AddComponent<BoxCollider>();
        shipRoom.center = new Vector3(0f, 1.5f, 0f);
        shipRoom.size = new Vector3(12f, 3f, 6f);
        round.shipInnerRoomBounds = shipRoom;
        round.voiceChatModule = round.gameObject.AddComponent<DissonanceComms>();
        round.activeCamera = NewCamera("MainCamera", "MainCamera");
        round.spectateCamera = NewCamera("SpectateCamera", "Untagged");
        var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        var sound = new GameObject("SoundManager").AddComponent<SoundManager>();
        sound.playerVoicePitchTargets = new float[Players];
        sound.diageticMixer = new UnityEngine.Audio.AudioMixer("Master", "SFX");
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.spectatingPlayerText = NewText(canvas, "SpectatingPlayer");
        hud.tipsPanelHeader = NewText(canvas, "TipsHeader");
        hud.tipsPanelBody = NewText(canvas, "TipsBody");
        hud.controlTipLines = new[] { NewText(canvas, "ControlTip1"), NewText(canvas, "ControlTip2"), NewText(canvas, "ControlTip3") };
        var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
        settings.playerInput.actions = new InputActionAsset(new InputAction("ActivateItem", InputActionType.Button, "<Mouse>/leftButton"));
        settings.playerInput.actions.FindAction("ActivateItem").Enable();
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        round.allItemsList.itemsList.Add(NewShovel());
        RoundManager.Instance.timeScript = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        RoundManager.Instance.spawnedScrapContainer = new GameObject("SpawnedScrap").transform;
        hud.playerScreenShakeAnimator = hud.gameObject.AddComponent<Animator>();

        round.allPlayerObjects = new GameObject[Players];
        round.allPlayerScripts = new PlayerControllerB[Players];
        sound.playerVoicePitches = new float[Players];
        hud.gasHelmetAnimator = new GameObject("GasHelmet").AddComponent<Animator>();
        hud.gameOverAnimator = new GameObject("GameOverScreen").AddComponent<Animator>();
        hud.audioListenerLowPass = round.activeCamera.gameObject.AddComponent<AudioLowPassFilter>();
        for (int i = 0; i < Players; i++)
        {
            PlayerControllerB player = NewPlayer(i, menu, round.voiceChatModule);
            sound.playerVoicePitchTargets[i] = 1f;
            sound.playerVoicePitches[i] = 1f;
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
                player.NetworkObject.ChangeOwnership(clientId);
                round.livingPlayers++;
                return player;
            }
        }
        return null;
    }

    // The host pulls the lever and waits until the ship has landed on the moon.
    public static void Land()
    {
        StartOfRound.Instance.StartGame();
        for (int i = 0; i < 3000 && !StartOfRound.Instance.shipHasLanded; i++)
        {
            Frames.Run(1);
        }
    }

    // A player's body as the game's player prefab has it: the rig the animations pose, the cameras,
    // lights and the hand items are held in.
    private static PlayerControllerB NewPlayer(int i, QuickMenuManager menu, DissonanceComms comms)
    {
        var root = new GameObject(i == 0 ? "Player" : $"Player ({i})");
        root.AddComponent<NetworkObject>().Spawn();
        var player = root.AddComponent<PlayerControllerB>();
        player.playerClientId = (ulong)i;
        player.playerUsername = $"Player #{i}";
        player.quickMenuManager = menu;
        player.transform.position = new Vector3(i * 0.7f - 1f, 0f, 0f);
        player.thisController = root.AddComponent<CharacterController>();
        player.gameplayCamera = NewCamera("PlayerCamera", "Untagged");
        player.gameplayCamera.transform.SetParent(player.transform, false);
        player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.visorCamera = NewCamera("VisorCamera", "Untagged");
        player.visorCamera.transform.SetParent(player.gameplayCamera.transform, false);
        player.localVisor = Part(player.gameplayCamera.transform, "ScavengerHelmet", 0f, 0f);
        player.localVisor.gameObject.AddComponent<MeshRenderer>();
        player.spectateCameraPivot = Part(player.transform, "SpectateCameraPivot", 1.5f, 0f);
        player.nightVisionRadar = Part(player.transform, "NightVision", 1.6f, 0f).gameObject.AddComponent<Light>();
        player.helmetLight = Part(player.gameplayCamera.transform, "HelmetLight", 0f, 0.2f).gameObject.AddComponent<Light>();
        player.statusEffectAudio = root.AddComponent<AudioSource>();
        player.mapRadarDotAnimator = Part(player.transform, "PlayerRadarDot", 0f, 0f).gameObject.AddComponent<Animator>();

        Transform model = Part(player.transform, "ScavengerModel", 0f, 0f);
        player.playerBodyAnimator = model.gameObject.AddComponent<Animator>();
        player.thisPlayerModel = Part(model, "LOD1", 0f, 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelArms = Part(player.gameplayCamera.transform, "ScavengerModelArmsOnly", -0.4f, 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
        Transform bone = model;
        foreach (string name in new[] { "spine", "spine.001", "spine.002", "spine.003", "shoulder.R", "arm.R_upper", "arm.R_lower", "hand.R" })
        {
            bone = Part(bone, name, 0.2f, 0f);
        }
        player.serverItemHolder = Part(bone, "ServerItemHolder", 0f, 0.1f);
        AddVoice(player, comms);
        return player;
    }

    private static Transform Part(Transform parent, string name, float up, float forward)
    {
        Transform part = new GameObject(name).transform;
        part.SetParent(parent, false);
        part.localPosition = new Vector3(0f, up, forward);
        return part;
    }

    private static SelectableLevel NewLevel(string name, string planet, int id)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = name;
        level.PlanetName = planet;
        level.levelID = id;
        return level;
    }

    private static TextMeshProUGUI NewText(GameObject canvas, string name)
    {
        var text = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        text.transform.SetParent(canvas.transform, false);
        return text;
    }

    // The game's shovel, whose hit sounds other code borrows.
    private static Item NewShovel()
    {
        var shovel = ScriptableObject.CreateInstance<Item>();
        shovel.itemName = "Shovel";
        shovel.spawnPrefab = AssetBundle.NewPrefab("ShovelItem");
        shovel.spawnPrefab.AddComponent<Shovel>().hitSFX = new[] { new AudioClip { name = "ShovelHit0" }, new AudioClip { name = "ShovelHit1" } };
        return shovel;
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
        player.currentVoiceChatIngameSettings.voiceAudio = player.currentVoiceChatAudioSource;
        voice.AddComponent<OccludeAudio>();
        player.voicePlayerState = new VoicePlayerState(player.playerUsername);
        comms.players.Add(player.voicePlayerState);
    }
}

// The stand-in's own ship scene: the round's managers, the ship with its spawn spots and radar, the
// HUD and the pause menu, and the four seats' players, named as the game's are.
using System.Linq;
using Dissonance;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static partial class GameScene
{
    private static void ShipScene()
    {
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        var manager = new GameObject("RoundManager").AddComponent<RoundManager>();
        round.levels = new[] { NewLevel("Level1", "Moon 1", 0, "Moon1"), NewLevel("Level2", "Moon 2", 1, "Moon2"),
            NewLevel("Level3", "Moon 3", 2, "Moon3") };
        round.currentLevel = round.levels[0];
        round.voiceChatModule = round.gameObject.AddComponent<DissonanceComms>();
        round.activeCamera = NewCamera("MainCamera", "MainCamera");
        round.spectateCamera = NewCamera("SpectateCamera", "Untagged");
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        round.allItemsList.itemsList.Add(NewShovel());
        manager.timeScript = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        manager.timeScript.effects = new[] { "DustClouds", "Rainy", "Stormy", "Foggy", "Flooded", "Eclipsed" }
            .Select(weather => new WeatherEffect { name = weather, effectPermanentObject = new GameObject(weather + "Effect") }).ToArray();
        foreach (WeatherEffect effect in manager.timeScript.effects)
        {
            effect.effectPermanentObject.SetActive(false);
        }
        manager.spawnedScrapContainer = new GameObject("SpawnedScrap").transform;

        Transform ship = new GameObject("HangarShip").transform;
        var shipRoom = Part(ship, "ShipInside", 0f, 0f).gameObject.AddComponent<BoxCollider>();
        shipRoom.center = new Vector3(0f, 1.5f, 0f);
        shipRoom.size = new Vector3(12f, 3f, 6f);
        round.shipInnerRoomBounds = shipRoom;
        round.playerSpawnPositions = new Transform[Players];
        for (int i = 0; i < Players; i++)
        {
            round.playerSpawnPositions[i] = Part(ship, $"PlayerSpawnPosition ({i})", 0f, 0f);
            round.playerSpawnPositions[i].localPosition = new Vector3(i * 0.7f - 1f, 0f, 0f);
        }
        round.notSpawnedPosition = Part(ship, "NotSpawnedPosition", -100f, 0f);
        round.elevatorTransform = ship;
        round.shipBounds = shipRoom;
        round.shipAnimatorObject = ship.gameObject;
        ship.gameObject.AddComponent<Animator>();
        round.shipDoorsAnimator = Part(ship, "HangarDoor", 0f, 3f).gameObject.AddComponent<Animator>();
        round.shipDoorsAnimator.gameObject.AddComponent<HangarShipDoor>();
        var lever = Part(ship, "StartGameLever", 1f, 2f).gameObject.AddComponent<StartMatchLever>();
        lever.triggerScript = lever.gameObject.AddComponent<InteractTrigger>();
        lever.triggerScript.animationString = "SA_PullLever";
        round.currentPlanetPrefab = new GameObject("Planet");
        round.outerSpaceSunAnimator = new GameObject("OuterSpaceSun").AddComponent<Animator>();
        // AssetBundle.NewPrefab makes a prefab here from nothing but a name, which Unity's
        // AssetBundle cannot do; there, a prefab is loaded from a loaded bundle with LoadAsset.
        round.itemRadarIconPrefab = AssetBundle.NewPrefab("ItemRadarIcon");
        round.playerRagdolls.Add(AssetBundle.NewPrefab("PlayerRagdoll"));
        var terminal = Part(ship, "Terminal", 1f, -2f).gameObject.AddComponent<Terminal>();
        terminal.itemSalesPercentages = round.allItemsList.itemsList.Select(item => 100).ToArray();
        foreach (string decor in new[] { "Decor 1", "Decor 2", "Decor 3", "Decor 4" })
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = decor + "Node";
            round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = decor, shopSelectionNode = node });
        }
        terminal.ShipDecorSelection.AddRange(round.unlockablesList.unlockables.Take(2).Select(u => u.shopSelectionNode));
        round.mapScreen = Part(ship, "MapScreen", 1.5f, 2f).gameObject.AddComponent<ManualCameraRenderer>();
        new GameObject("ShipTeleporter").AddComponent<ShipTeleporter>();

        var sound = new GameObject("SoundManager").AddComponent<SoundManager>();
        // This stub builds an AudioMixer with new, from a name and group names; Unity's AudioMixer
        // has no public constructor and is made as an asset in the editor.
        sound.diageticMixer = new UnityEngine.Audio.AudioMixer("Master", "SFX");
        var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
        // This stub builds the actions asset with new, around one action; Unity's Input System has
        // no such constructor and makes an InputActionAsset with ScriptableObject.CreateInstance,
        // adding action maps to it.
        settings.playerInput.actions = new InputActionAsset(new InputAction("ActivateItem", InputActionType.Button, "<Mouse>/leftButton"));
        settings.playerInput.actions.FindAction("ActivateItem").Enable();
        HUDManager hud = HUD(round);
        QuickMenuManager menu = PauseMenu();

        round.allPlayerObjects = new GameObject[Players];
        round.allPlayerScripts = new PlayerControllerB[Players];
        round.gameStats.allPlayerStats = new PlayerStats[Players];
        for (int i = 0; i < Players; i++)
        {
            PlayerControllerB player = NewPlayer(i, menu, round.voiceChatModule);
            player.TeleportPlayer(round.playerSpawnPositions[i].position);
            round.allPlayerObjects[i] = player.gameObject;
            round.allPlayerScripts[i] = player;
            round.gameStats.allPlayerStats[i] = new PlayerStats();
            round.mapScreen.radarTargets.Add(new TransformAndName(player.transform, player.playerUsername));
        }
        PlayerControllerB local = round.allPlayerScripts[0];
        local.isPlayerControlled = true;
        local.actualClientId = NetworkManager.ServerClientId;
        round.livingPlayers = 1;
        round.voiceChatModule.LocalPlayerName = local.voicePlayerState.Name;
        GameNetworkManager.Instance.localPlayerController = local;
        menu.AddUserToPlayerList(local.playerSteamId, local.playerUsername, 0);
    }

    // The HUD: the spectating line, tips, control tips, chat, the clock, the results screen and the
    // spectators' boxes.
    private static HUDManager HUD(StartOfRound round)
    {
        Transform canvas = Canvas("Systems");
        var hud = canvas.gameObject.AddComponent<HUDManager>();
        hud.spectatingPlayerText = Text(canvas, "SpectatingPlayer", "");
        hud.tipsPanelHeader = Text(canvas, "TipsHeader", "");
        hud.tipsPanelBody = Text(canvas, "TipsBody", "");
        hud.controlTipLines = new[] { Text(canvas, "ControlTip1", ""), Text(canvas, "ControlTip2", ""), Text(canvas, "ControlTip3", "") };
        hud.chatText = Text(canvas, "ChatText", "");
        hud.LoadingScreen = UI(canvas, "LoadingScreen", typeof(Animator)).GetComponent<Animator>();
        hud.loadingText = Text(hud.LoadingScreen.transform, "LoadingText", "");
        hud.clockNumber = Text(canvas, "ClockNumber", "8:00\nAM");
        hud.playerScreenShakeAnimator = canvas.gameObject.AddComponent<Animator>();
        hud.gasHelmetAnimator = UI(canvas, "GasHelmet", typeof(Animator)).GetComponent<Animator>();
        hud.gameOverAnimator = UI(canvas, "GameOverScreen", typeof(Animator)).GetComponent<Animator>();
        hud.audioListenerLowPass = round.activeCamera.gameObject.AddComponent<AudioLowPassFilter>();

        Transform rows = UI(UI(canvas, "EndgameStats"), "BoxesContainer");
        // The three icons are Sprites made with new, which this stub allows; Unity's Sprite has no
        // public constructor and is made with Sprite.Create.
        hud.statsUIElements = new EndOfGameStatUIElements
        {
            playerNamesText = new TextMeshProUGUI[Players],
            playerStates = new Image[Players],
            playerNotesText = new TextMeshProUGUI[Players],
            aliveIcon = new Sprite { name = "AliveIcon" },
            deceasedIcon = new Sprite { name = "DeceasedIcon" },
            missingIcon = new Sprite { name = "MissingIcon" },
        };
        for (int i = 0; i < Players; i++)
        {
            Transform row = UI(rows, $"PlayerSlot{i}");
            hud.statsUIElements.playerNamesText[i] = Text(row, "Name", "");
            hud.statsUIElements.playerStates[i] = UI(row, "State", typeof(Image)).GetComponent<Image>();
            hud.statsUIElements.playerNotesText[i] = Text(row, "Notes", "");
        }

        hud.SpectateBoxesContainer = UI(canvas, "SpectateBoxes");
        hud.spectatingPlayerBoxPrefab = AssetBundle.NewPrefab("SpectatingPlayerBox");
        hud.spectatingPlayerBoxPrefab.AddComponent<Image>();
        hud.spectatingPlayerBoxPrefab.AddComponent<Animator>();
        Text(UI(hud.spectatingPlayerBoxPrefab.transform, "Frame"), "PlayerName", "");
        return hud;
    }

    // The pause menu: its buttons and the crew list, a row a seat.
    private static QuickMenuManager PauseMenu()
    {
        Transform canvas = Canvas("QuickMenu");
        var menu = canvas.gameObject.AddComponent<QuickMenuManager>();
        menu.menuContainer = UI(canvas, "MenuContainer").gameObject;
        menu.mainButtonsPanel = UI(menu.menuContainer.transform, "MainButtons").gameObject;
        string[] buttons = { "> Resume", "> Settings", "> Quit" };
        for (int i = 0; i < buttons.Length; i++)
        {
            TextButton(menu.mainButtonsPanel.transform, buttons[i].Substring(2) + "Button", buttons[i], new Vector2(0f, 60f - i * 60f));
        }
        menu.inviteFriendsButton = TextButton(menu.mainButtonsPanel.transform, "InviteFriends", "> Invite friends", new Vector2(0f, -180f)).gameObject;
        menu.playerListPanel = UI(menu.menuContainer.transform, "PlayerList").gameObject;
        Transform panel = UI(menu.playerListPanel.transform, "Image", typeof(Image));
        ((RectTransform)panel).sizeDelta = new Vector2(300f, 320f);
        Text(panel, "Header", "CREW");
        menu.playerListSlots = new PlayerListSlot[Players];
        for (int i = 0; i < Players; i++)
        {
            var row = (RectTransform)UI(panel, i == 0 ? "PlayerListSlot" : $"PlayerListSlot ({i})");
            row.anchoredPosition = new Vector2(0f, -64f - 64f * i);
            Transform slider = UI(row, "VoiceVolumeSlider");
            menu.playerListSlots[i] = new PlayerListSlot
            {
                slotContainer = row.gameObject,
                usernameHeader = Text(UI(row, "PlayerNameButton", typeof(Button)), "PName", ""),
                volumeSliderContainer = slider.gameObject,
                volumeSlider = UI(slider, "Slider", typeof(Slider)).GetComponent<Slider>(),
                KickUserButton = UI(row, "KickButton", typeof(Image), typeof(Button)).gameObject,
            };
            UI(row, "ProfileIcon", typeof(Image), typeof(Button));
            row.gameObject.SetActive(false);
        }
        return menu;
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
        player.thisPlayerModelLOD1 = Part(model, "LOD2", 0f, 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelLOD2 = Part(model, "LOD3", 0f, 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelArms = Part(player.gameplayCamera.transform, "ScavengerModelArmsOnly", -0.4f, 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
        Transform bone = model;
        var bones = new System.Collections.Generic.List<Transform>();
        foreach (string name in new[] { "spine", "spine.001", "spine.002", "spine.003", "shoulder.R", "arm.R_upper", "arm.R_lower", "hand.R" })
        {
            bone = Part(bone, name, 0.2f, 0f);
            bones.Add(bone);
        }
        // The hips ("spine") carry the rig but are no bone of the skinned body.
        player.thisPlayerModel.bones = bones.GetRange(1, bones.Count - 1).ToArray();
        player.thisPlayerModel.sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "ScavengerSuit" };
        player.serverItemHolder = Part(bone, "ServerItemHolder", 0f, 0.1f);
        AddVoice(player, comms);
        return player;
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
        player.voicePlayerState = comms.AddPlayer(player.playerUsername);
    }

    private static SelectableLevel NewLevel(string name, string planet, int id, string scene)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = name;
        level.PlanetName = planet;
        level.levelID = id;
        level.sceneName = scene;
        return level;
    }

    // The game's shovel, whose hit sounds other code borrows.
    private static Item NewShovel()
    {
        var shovel = ScriptableObject.CreateInstance<Item>();
        shovel.itemName = "Shovel";
        shovel.spawnPrefab = AssetBundle.NewPrefab("ShovelItem");
        // The hit sounds are AudioClips made with new, which this stub allows; Unity's AudioClip
        // has no public constructor and is made at run time with AudioClip.Create.
        shovel.spawnPrefab.AddComponent<Shovel>().hitSFX = new[] { new AudioClip { name = "ShovelHit0" }, new AudioClip { name = "ShovelHit1" } };
        return shovel;
    }

    private static Camera NewCamera(string name, string tag)
    {
        var camera = new GameObject(name).AddComponent<Camera>();
        camera.tag = tag;
        return camera;
    }
}

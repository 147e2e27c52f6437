// Stand-in for the game's StartOfRound: the round's state and the plain vanilla effects the parts rely on.
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class StartOfRound : NetworkBehaviour
{
    // How long the ship takes to leave before the end-of-day results.
    private const float ShipLeaveSeconds = 10f;

    public static StartOfRound Instance { get; private set; }

    public GameObject[] allPlayerObjects;
    public PlayerControllerB[] allPlayerScripts;
    public int livingPlayers;
    public bool allPlayersDead;
    public bool shipLeftAutomatically;
    public bool shipIsLeaving;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public DissonanceComms voiceChatModule;
    public Camera activeCamera;
    public Camera spectateCamera;
    public int collidersAndRoomMaskAndDefault = 1;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;
    public bool shipDoorsEnabled;
    public Collider shipInnerRoomBounds;
    public bool hangarDoorsClosed = true;
    public AllItemsList allItemsList;
    public int connectedPlayersAmount;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public EndOfGameStats gameStats = new EndOfGameStats();
    public Transform[] playerSpawnPositions;
    public Transform notSpawnedPosition;
    public ManualCameraRenderer mapScreen;
    public bool newGameIsLoading;
    public bool beganLoadingNewLevel;
    public UnlockablesList unlockablesList = new UnlockablesList();
    public GameObject currentPlanetPrefab;
    public Animator outerSpaceSunAnimator;
    public GameObject shipAnimatorObject;
    public Animator shipDoorsAnimator;
    public Collider shipBounds;
    public Transform elevatorTransform;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public GameObject itemRadarIconPrefab;
    public List<GameObject> slimeDecals = new List<GameObject>();
    public bool mapScreenShowsInfo;
    public bool playerObjectsExtrapolate = true;
    public GameObject[] footprintsPool = new GameObject[0];

    // How long the ship takes to come down once the facility is built.
    private const float LandingSeconds = 3f;
    private GameObject moon;

    public void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        if (IsServer)
        {
            ClientPlayerList[NetworkManager.ServerClientId] = 0;
        }
        RefreshPlayerVoicePlaybackObjects();
    }

    public void Update()
    {
    }

    // The host seats a client that has just connected in the first free seat, and tells everyone.
    public void OnClientConnect(ulong clientId)
    {
        if (!IsServer)
        {
            return;
        }
        int assigned = -1;
        for (int i = 1; i < 4; i++)
        {
            if (!ClientPlayerList.ContainsValue(i))
            {
                assigned = i;
                break;
            }
        }
        if (assigned == -1)
        {
            NetworkManager.DisconnectClient(clientId);
            return;
        }
        ClientPlayerList[clientId] = assigned;
        allPlayerObjects[assigned].GetComponent<NetworkObject>().ChangeOwnership(clientId);
        connectedPlayersAmount = ClientPlayerList.Count - 1;
        OnPlayerConnectedClientRpc(clientId, connectedPlayersAmount, ClientPlayerList.Keys.ToArray(), assigned, randomMapSeed);
        SyncShipUnlockablesServerRpc();
    }

    // On every client: the joiner takes their seat.
    [ClientRpc]
    public void OnPlayerConnectedClientRpc(ulong clientId, int connectedPlayers, ulong[] connectedPlayerIdsOrdered, int assignedPlayerObjectId, int randomSeed)
    {
        if (!IsServer)
        {
            SetTimeAndPlanetToSavedSettings(randomSeed);
            // Every connected player's seat is in play.
            foreach (ulong id in connectedPlayerIdsOrdered)
            {
                allPlayerScripts[ClientPlayerList[id]].isPlayerControlled = true;
            }
        }
        ClientPlayerList[clientId] = assignedPlayerObjectId;
        connectedPlayersAmount = connectedPlayers;
        PlayerControllerB player = allPlayerScripts[assignedPlayerObjectId];
        player.actualClientId = clientId;
        player.isPlayerControlled = true;
        player.isPlayerDead = false;
        player.health = 100;
        player.disconnectedMidGame = false;
        livingPlayers = allPlayerScripts.Count(p => p.isPlayerControlled && !p.isPlayerDead);
        if (clientId == NetworkManager.LocalClientId)
        {
            GameNetworkManager.Instance.localPlayerController = player;
        }
        RefreshPlayerVoicePlaybackObjects();
        FindObjectOfType<QuickMenuManager>()?.AddUserToPlayerList(player.playerSteamId, player.playerUsername, assignedPlayerObjectId);
    }

    // A client takes the host's saved settings: the day from its start, and each moon's weather, the
    // store's sales and the ship's decor drawn from the save's seed.
    private void SetTimeAndPlanetToSavedSettings(int randomSeed)
    {
        var random = new System.Random(randomSeed);
        TimeOfDay.Instance.globalTime = 100f;
        foreach (SelectableLevel level in levels)
        {
            level.currentWeather = (LevelWeatherType)random.Next(-1, 6);
        }
        Terminal terminal = FindObjectOfType<Terminal>();
        for (int i = 0; i < terminal.itemSalesPercentages.Length; i++)
        {
            terminal.itemSalesPercentages[i] = random.Next(2) == 0 ? 100 : random.Next(50, 100);
        }
        terminal.ShipDecorSelection.Clear();
        terminal.ShipDecorSelection.AddRange(unlockablesList.unlockables.Select(u => u.shopSelectionNode).OrderBy(n => random.Next()).Take(2));
    }

    // The map screen shows the radar, or the planet's information in orbit.
    public void SwitchMapMonitorPurpose(bool displayInfo = false) => mapScreenShowsInfo = displayInfo;

    // Other players' bodies are moved ahead of their last known place between updates.
    public void SetPlayerObjectExtrapolate(bool enable) => playerObjectsExtrapolate = enable;

    public void SetShipDoorsClosed(bool closed) => hangarDoorsClosed = closed;

    // The snow's footprints come from a pool made as the level is set up.
    public void InstantiateFootprintsPooledObjects()
    {
        footprintsPool = new GameObject[50];
        for (int i = 0; i < footprintsPool.Length; i++)
        {
            footprintsPool[i] = new GameObject("Footprint");
            footprintsPool[i].SetActive(false);
        }
    }

    // The host frees a leaver's seat.
    public void OnClientDisconnect(ulong clientId)
    {
        if (!ClientPlayerList.TryGetValue(clientId, out int seat))
        {
            return;
        }
        ClientPlayerList.Remove(clientId);
        connectedPlayersAmount = ClientPlayerList.Count - 1;
        PlayerControllerB player = allPlayerScripts[seat];
        player.disconnectedMidGame = !inShipPhase;
        player.isPlayerControlled = false;
        player.isPlayerDead = false;
        player.TeleportPlayer(notSpawnedPosition.position);
        livingPlayers = allPlayerScripts.Count(p => p.isPlayerControlled && !p.isPlayerDead);
        FindObjectOfType<QuickMenuManager>()?.RemoveUserFromPlayerList(seat);
    }

    // Each seat's voice state from the voice chat, found by the player's name.
    public void RefreshPlayerVoicePlaybackObjects()
    {
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            player.voicePlayerState = voiceChatModule.FindPlayer(player.playerUsername) ?? voiceChatModule.AddPlayer(player.playerUsername);
        }
    }

    public void KickPlayer(int playerObjToKick)
    {
        NetworkManager.DisconnectClient(allPlayerScripts[playerObjToKick].actualClientId);
    }

    // The host sends every seat's suit to everyone.
    [ServerRpc(RequireOwnership = false)]
    public void SyncShipUnlockablesServerRpc()
    {
        int[] playerSuits = new int[4];
        for (int i = 0; i < 4; i++)
        {
            playerSuits[i] = allPlayerScripts[i].currentSuitID;
        }
        SyncShipUnlockablesClientRpc(playerSuits);
    }

    [ClientRpc]
    public void SyncShipUnlockablesClientRpc(int[] playerSuitIDs)
    {
        for (int i = 0; i < 4; i++)
        {
            allPlayerScripts[i].currentSuitID = playerSuitIDs[i];
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetPlayerSpawnPosition(int playerNum, bool simpleTeleport = false)
    {
        return playerSpawnPositions[playerNum].position;
    }

    // A new day: everyone in a seat is back on their feet at their spawn spot, and the dead are cleared.
    public void ReviveDeadPlayers()
    {
        allPlayersDead = false;
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB player = allPlayerScripts[i];
            if (player.isPlayerDead && player.deadBody != null)
            {
                Destroy(player.deadBody.gameObject);
                player.deadBody = null;
            }
            if (player.isPlayerControlled || player.isPlayerDead)
            {
                player.isPlayerDead = false;
                player.isPlayerControlled = true;
                player.health = 100;
                player.TeleportPlayer(GetPlayerSpawnPosition(i));
            }
        }
        livingPlayers = allPlayerScripts.Count(p => p.isPlayerControlled);
        UpdatePlayerVoiceEffects();
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // The host pulls the lever: the ship goes down to the current level, built from a new seed.
    public void StartGame()
    {
        if (!IsServer || !inShipPhase)
        {
            return;
        }
        inShipPhase = false;
        beganLoadingNewLevel = true;
        GameNetworkManager.Instance.gameHasStarted = true;
        GameNetworkManager.Instance.LeaveLobbyAtGameStart();
        FindObjectOfType<QuickMenuManager>()?.DisableInviteFriendsButton();
        randomMapSeed = Random.Range(1, 100000000);
        currentLevel = levels[currentLevelID];
        LoadMoon();
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
    }

    // The moon's own scene: the outside AI nodes, the main entrance's outside door and the container
    // of the props left on it.
    private void LoadMoon()
    {
        SceneManager.LoadScene(currentLevel.sceneName, LoadSceneMode.Additive);
        moon = new GameObject(currentLevel.PlanetName);
        RoundManager.Instance.mapPropsContainer = new GameObject("MapPropsContainer");
        RoundManager.Instance.mapPropsContainer.transform.SetParent(moon.transform, false);
        for (int i = 0; i < 8; i++)
        {
            var node = new GameObject("OutsideAINode") { tag = "OutsideAINode" };
            node.transform.SetParent(moon.transform, false);
            node.transform.position = new Vector3(Mathf.Cos(i * Mathf.PI / 4f) * 30f, 0f, 40f + Mathf.Sin(i * Mathf.PI / 4f) * 30f);
        }
        var door = new GameObject("EntranceTeleportA").AddComponent<EntranceTeleport>();
        door.transform.SetParent(moon.transform, false);
        door.transform.position = new Vector3(0f, 0f, 60f);
        door.isEntranceToBuilding = true;
        door.entrancePoint = door.transform;
    }

    // Every client has built the facility: the ship lands.
    internal void LevelBuilt()
    {
        StartCoroutine(Landing());
    }

    private IEnumerator Landing()
    {
        yield return new WaitForSeconds(LandingSeconds);
        shipHasLanded = true;
        shipDoorsEnabled = true;
    }

    // A departure the game starts itself: at midnight, or when the whole crew is dead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        if (shipLeftAutomatically || shipIsLeaving)
        {
            return;
        }
        shipLeftAutomatically = true;
        ShipLeave();
    }

    public void ShipLeave()
    {
        shipIsLeaving = true;
        StartCoroutine(Leaving());
    }

    private IEnumerator Leaving()
    {
        yield return new WaitForSeconds(ShipLeaveSeconds);
        if (IsServer)
        {
            EndOfGameClientRpc(0, 0, livingPlayers, 0);
        }
    }

    // The end of the day: the ship is back in orbit.
    [ClientRpc]
    public void EndOfGameClientRpc(int bodiesInsured, int daysPlayersSurvived, int connectedPlayersOnServer, int scrapCollectedOnServer)
    {
        shipIsLeaving = false;
        shipLeftAutomatically = false;
        shipHasLanded = false;
        shipDoorsEnabled = false;
        inShipPhase = true;
        beganLoadingNewLevel = false;
        if (moon != null)
        {
            Destroy(moon);
            SceneManager.UnloadSceneAsync(currentLevel.sceneName);
        }
        RoundManager.Instance.dungeonGenerator?.Generator.Clear(true);
        HUDManager.Instance.FillEndGameStats(gameStats, scrapCollectedOnServer);
        StartCoroutine(NextDay());
    }

    // The results show for a while; then the crew is back for the next day.
    private IEnumerator NextDay()
    {
        yield return new WaitForSeconds(5f);
        ReviveDeadPlayers();
    }

    // Sets how each other player's voice reaches the local player: the living don't hear the dead, and
    // a dead listener hears every voice flat.
    public void UpdatePlayerVoiceEffects()
    {
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        if (local == null)
        {
            return;
        }
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p == local || p.voicePlayerState == null || p.currentVoiceChatAudioSource == null)
            {
                continue;
            }
            p.voicePlayerState.Volume = p.isPlayerDead && !local.isPlayerDead ? 0f : 1f;
            p.currentVoiceChatIngameSettings.set2D = local.isPlayerDead;
            p.currentVoiceChatAudioSource.spatialBlend = local.isPlayerDead ? 0f : 1f;
        }
        SoundManager.Instance.SetPlayerVoiceFilters();
    }

    // Tells the other clients the local player's carried weight changed; nothing else here keeps it.
    public void SendChangedWeightEvent() { }

    // Dead players watch the round from the spectate camera; a living one is back in their own.
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null)
    {
        spectateCamera.enabled = enableGameOver;
    }

    // A player has died; the last death makes the ship leave on its own.
    internal void PlayerDied()
    {
        livingPlayers--;
        if (livingPlayers <= 0 && IsServer)
        {
            allPlayersDead = true;
            ShipLeaveAutomatically();
        }
    }
}

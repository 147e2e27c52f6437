// Stand-in for the game's StartOfRound: the round's state and the plain vanilla effects the parts rely on.
using System.Collections;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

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
    public int collidersAndRoomMaskAndDefault = 2305;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;
    public bool shipDoorsEnabled;
    public Collider shipInnerRoomBounds;
    public bool hangarDoorsClosed = true;
    public AllItemsList allItemsList;

    // How long the ship takes to come down once the facility is built.
    private const float LandingSeconds = 3f;
    private GameObject moon;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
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
        randomMapSeed = Random.Range(1, 100000000);
        currentLevel = levels[currentLevelID];
        LoadMoon();
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
    }

    // The moon's own scene: the outside AI nodes, the main entrance's outside door and the container
    // of the props left on it.
    private void LoadMoon()
    {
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
        if (moon != null)
        {
            Destroy(moon);
        }
        RoundManager.Instance.dungeonGenerator?.Generator.Clear(true);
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

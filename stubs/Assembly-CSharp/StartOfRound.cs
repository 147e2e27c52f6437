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
        inShipPhase = true;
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

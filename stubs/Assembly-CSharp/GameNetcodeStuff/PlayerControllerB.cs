// Stand-in for the game's player controller: the members the parts use, with their plain vanilla effects.
using System.Runtime.CompilerServices;
using Dissonance;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public bool isTypingChat;
        public QuickMenuManager quickMenuManager;
        public Transform spectateCameraPivot;
        public VoicePlayerState voicePlayerState;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public AudioSource currentVoiceChatAudioSource;
        public Camera gameplayCamera;
        public EnemyAI inAnimationWithEnemy;
        public bool inSpecialInteractAnimation;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public bool isInsideFactory;
        public Vector3 externalForceAutoFade;
        public GrabbableObject currentlyHeldObjectServer;
        public Transform serverItemHolder;
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public Animator mapRadarDotAnimator;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Camera visorCamera;
        public Transform localVisor;
        public Light nightVisionRadar;
        public Light helmetLight;
        public AudioSource statusEffectAudio;
        public PlayerActions playerActions = new PlayerActions();
        public bool isClimbingLadder;
        public bool clampLooking;
        public bool inVehicleAnimation;
        public bool overridePoisonValue;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool disableInteract;
        public bool hasBeenCriticallyInjured;
        public bool criticallyInjured;
        public bool bleedingHeavily;
        public EnemyAI enemyWaitingForBodyRagdoll;
        public bool parentedToElevatorLastFrame;
        public Transform overrideGameOverSpectatePivot;
        public bool setPositionOfDeadPlayer;
        public bool activatingItem;
        public bool twoHanded;
        public bool inShockingMinigame;
        public bool freeRotationInInteractAnimation;
        public bool disableSyncInAnimation;
        public bool holdingWalkieTalkie;
        public bool speakingToWalkieTalkie;
        public bool isSinking;
        public bool isUnderwater;
        public float sinkingValue;
        public float carryWeight = 1f;
        public bool voiceMuffledByEnemy;
        public bool hasBegunSpectating;
        public float hinderedMultiplier = 1f;
        public int isMovementHindered;
        public int sourcesCausingSinking;
        public PlayerControllerB spectatedPlayerScript;
        public bool isCrouching;
        public ulong playerSteamId;
        public bool disconnectedMidGame;
        public bool isCameraDisabled;
        public Renderer thisPlayerModelLOD1;
        public Renderer thisPlayerModelLOD2;
        public int currentSuitID;
        public int playerLevelNumber;
        public EnemyAI redirectToEnemy;
        public Vector3 serverPlayerPosition;
        public Vector3 oldPlayerPosition;
        private float targetYRot;
        private Collider[] nearByPlayers;
        private int cameraSeat;
        private bool otherCamerasOff;

        private void Start()
        {
            nearByPlayers = new Collider[4];
        }

        // The local player's game switches off the other seats' cameras, a seat a frame, until it has
        // been round the four; and the local player uses the item in hand when the use action is
        // pressed.
        public void Update()
        {
            if (IsOwner && isPlayerControlled && !otherCamerasOff)
            {
                int seat = cameraSeat;
                PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
                if (seat < players.Length)
                {
                    if (players[seat] != this)
                    {
                        players[seat].gameplayCamera.enabled = false;
                        players[seat].isCameraDisabled = true;
                    }
                    cameraSeat = seat + 1;
                }
                if (seat == 4)
                {
                    otherCamerasOff = true;
                }
            }
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            if (IsOwner && isPlayerControlled && !isPlayerDead && currentlyHeldObjectServer != null && !inSpecialInteractAnimation
                && settings != null && settings.playerInput.actions.FindAction("ActivateItem").WasPressedThisFrame())
            {
                currentlyHeldObjectServer.UseItemOnClient();
            }
        }

        // The voice comes from the player's head.
        public void LateUpdate()
        {
            if (currentVoiceChatIngameSettings != null && !isPlayerDead)
            {
                currentVoiceChatIngameSettings.transform.position = gameplayCamera.transform.position;
            }
        }

        // Whether another player is within the radius.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool NearOtherPlayers(PlayerControllerB playerScript = null, float checkRadius = 10f)
        {
            return Physics.OverlapSphereNonAlloc(transform.position, checkRadius, nearByPlayers, 8, QueryTriggerInteraction.Ignore) > 1;
        }

        // A joiner tells the host its Steam id; the host sends every seat's id to everyone.
        [ServerRpc(RequireOwnership = false)]
        public void SendNewPlayerValuesServerRpc(ulong newPlayerSteamId)
        {
            playerSteamId = newPlayerSteamId;
            ulong[] playerSteamIds = new ulong[StartOfRound.Instance.allPlayerScripts.Length];
            for (int i = 0; i < 4; i++)
            {
                playerSteamIds[i] = StartOfRound.Instance.allPlayerScripts[i].playerSteamId;
            }
            SendNewPlayerValuesClientRpc(playerSteamIds);
        }

        [ClientRpc]
        public void SendNewPlayerValuesClientRpc(ulong[] playerSteamIds)
        {
            for (int i = 0; i < playerSteamIds.Length; i++)
            {
                PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[i];
                player.playerSteamId = playerSteamIds[i];
                if (player.isPlayerControlled)
                {
                    quickMenuManager.AddUserToPlayerList(player.playerSteamId, player.playerUsername, i);
                }
            }
        }

        // Takes the item into the hand, on every client.
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject networkObject))
            {
                return;
            }
            GrabbableObject item = networkObject.GetComponentInChildren<GrabbableObject>();
            item.isHeld = true;
            item.playerHeldBy = this;
            item.parentObject = serverItemHolder;
            currentlyHeldObjectServer = item;
            item.EquipItem();
        }

        public void ResetPlayerBloodObjects(bool resetBodyBlood = true)
        {
            bleedingHeavily = false;
        }

        public void ResetZAndXRotation()
        {
            Vector3 euler = transform.localEulerAngles;
            transform.localEulerAngles = new Vector3(0f, euler.y, 0f);
        }

        // Shows or hides the player's body (and, for the local player, the arms).
        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
            foreach (SkinnedMeshRenderer renderer in playerObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                renderer.enabled = enable;
            }
            if (disableLocalArms && thisPlayerModelArms != null)
            {
                thisPlayerModelArms.enabled = false;
            }
        }

        public void Crouch(bool crouch)
        {
            isCrouching = crouch;
            playerBodyAnimator?.SetBool("crouching", crouch);
        }

        // The jetpack's controls; a player without a jetpack has none to turn off.
        public void DisableJetpackControlsLocally() { }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation)
            {
                transform.rotation = Quaternion.Euler(0f, rot, 0f);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled)
            {
                return;
            }
            // Only health changes here, because hasDamageSFX, callRPC and fallDamage are ignored;
            // the game's own DamagePlayer sends the damage to the other clients when callRPC is
            // set.
            health = Mathf.Max(0, health - damageNumber);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
            }
        }

        // A blood decal under the player; nothing is drawn.
        public void DropBlood(Vector3 direction = default, bool leaveBlood = true, bool leaveFootprint = false) { }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
            Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead || !isPlayerControlled)
            {
                return;
            }
            // setOverrideDropItems is ignored and currentlyHeldObjectServer stays set, so the dead
            // player keeps the item in hand, while the game's KillPlayer drops everything the
            // player carries.
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            if (spawnBody)
            {
                SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation, null, null, positionOffset);
            }
            StartOfRound.Instance.PlayerDied();
            StartOfRound.Instance.UpdatePlayerVoiceEffects();
            HUDManager.Instance.UpdateBoxesSpectateUI();
        }

        // Heights of the ragdoll's parts above its spawn point: head, arms, legs, chest (5), hips (6).
        private static readonly float[] BodyPartHeights = { 1.8f, 1.4f, 1.4f, 0.5f, 0.5f, 1.5f, 1.32f, 1.1f, 1.1f, 0.1f, 0.1f };

        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController, int deathAnimation = 0,
            Transform overridePosition = null, Transform spawnPoint = null, Vector3 positionOffset = default)
        {
            Transform at = spawnPoint != null ? spawnPoint : overridePosition != null ? overridePosition : transform;
            Vector3 root = at.position + positionOffset;
            // The body is built here from bare objects and deathAnimation is ignored, while the
            // game instantiates one of StartOfRound's playerRagdolls prefabs, chosen by
            // deathAnimation.
            var body = new GameObject("PlayerRagdoll").AddComponent<DeadBodyInfo>();
            body.transform.position = root;
            body.playerScript = deadPlayerController;
            body.playerObjectId = playerId;
            body.causeOfDeath = (CauseOfDeath)causeOfDeath;
            body.bodyParts = new Rigidbody[BodyPartHeights.Length];
            for (int i = 0; i < BodyPartHeights.Length; i++)
            {
                var part = new GameObject($"BodyPart{i}").AddComponent<Rigidbody>();
                part.transform.SetParent(body.transform, false);
                part.transform.localPosition = Vector3.up * BodyPartHeights[i];
                part.velocity = bodyVelocity;
                body.bodyParts[i] = part;
            }
            // The ragdoll's skinned body, the rig's bones riding its parts: hips, chest, head and right arm.
            var model = new GameObject("PlayerRagdollModel").AddComponent<SkinnedMeshRenderer>();
            model.transform.SetParent(body.transform, false);
            model.sharedMaterial = deadPlayerController.thisPlayerModel.sharedMaterial;
            (string name, int part)[] rig = { ("spine.001", 6), ("spine.002", 5), ("spine.003", 0), ("hand.R", 1) };
            model.bones = new Transform[rig.Length];
            for (int i = 0; i < rig.Length; i++)
            {
                model.bones[i] = new GameObject(rig[i].name).transform;
                model.bones[i].SetParent(body.bodyParts[rig[i].part].transform, false);
            }
            deadPlayerController.deadBody = body;
        }
    }
}

/*
 * Finds a body to revive near a reviver, places the reviver beside it, and brings the dead player
 * back. FindBody runs CheckBody on each player and returns the nearest eligible body within range,
 * or a Refusal that Explain turns into a message. FindKneelSpot uses the revive clip's chest pose
 * to pick a spot on the navmesh where the reviver's animated chest meets the body's chest. Attach
 * and Release pin a body's chest to a transform and free it again. Bring resets every
 * death-related flag on the player and teleports them. While a body is attached, CheckBody reports
 * it as Carried, so a second reviver can't select it.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace Shaqible
{
    internal static class Revive
    {
        /// <summary>
        /// None means the body can be revived. Every other value names the first reason it can't.
        /// </summary>
        internal enum Refusal
        {
            None,
            NoBody,
            Carried,
            OnShip,
            TooFar,
            NoRoom,
        }

        /// <summary>
        /// Returns an empty string for None and for any value not listed.
        /// </summary>
        internal static string Explain(Refusal r)
        {
            switch (r)
            {
                case Refusal.NoBody: return "No one to revive nearby.";
                case Refusal.Carried: return "Someone's carrying that body.";
                case Refusal.OnShip: return "Bodies on the ship can't be revived.";
                case Refusal.TooFar: return "Get closer to the body.";
                case Refusal.NoRoom: return "Can't reach the body from here.";
                default: return "";
            }
        }

        /// <summary>
        /// Checks run in order, and the first match wins: a body that is both on the ship and held
        /// reports OnShip. The Hips length test also guarantees that index Chest exists.
        /// </summary>
        internal static Refusal CheckBody(PlayerControllerB dead)
        {
            // A null player, or a player who is still alive, counts as having no body.
            DeadBodyInfo body = dead != null && dead.isPlayerDead ? dead.deadBody : null;
            if (body == null || body.deactivated || !body.gameObject.activeSelf || body.bodyParts.Length <= Hips)
            {
                return Refusal.NoBody;
            }
            if (body.isInShip)
            {
                return Refusal.OnShip;
            }
            // && binds tighter than ||, so a held grab object or any attachment, including
            // Attach's guide, reports Carried.
            if (body.grabBodyObject != null && body.grabBodyObject.isHeld || body.attachedTo != null)
            {
                return Refusal.Carried;
            }
            return Refusal.None;
        }

        /// <summary>
        /// Returns the closest body within range whose check passes; why explains the result only
        /// when null is returned. A blocked body inside range always overrides TooFar. TooFar is
        /// set only while why is still NoBody. For example, with range 2, a free body at 3 m gives
        /// TooFar, a carried body at 1.5 m then turns it into Carried, and a free body at 5 m
        /// leaves NoBody.
        /// </summary>
        internal static PlayerControllerB FindBody(PlayerControllerB reviver, float range, out Refusal why)
        {
            PlayerControllerB best = null;
            float bestDistance = float.MaxValue;
            why = Refusal.NoBody;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == reviver)
                {
                    continue;
                }
                Refusal state = CheckBody(player);
                if (state == Refusal.NoBody)
                {
                    continue;
                }
                // Measured to the chest part; CheckBody has already confirmed that bodyParts
                // reaches past Chest.
                float distance = Vector3.Distance(reviver.transform.position, player.deadBody.bodyParts[Chest].position);
                if (state != Refusal.None)
                {
                    if (distance <= range)
                    {
                        // Among several blocked bodies in range, the last one in allPlayerScripts
                        // sets the reason.
                        why = state;
                    }
                    continue;
                }
                if (distance > range)
                {
                    if (distance <= range * 2f && why == Refusal.NoBody)
                    {
                        why = Refusal.TooFar;
                    }
                    continue;
                }
                if (distance < bestDistance)
                {
                    best = player;
                    bestDistance = distance;
                }
            }
            // A hit clears any reason collected from other bodies.
            if (best != null)
            {
                why = Refusal.None;
            }
            return best;
        }

        /// <summary>
        /// Offsets added to the facing yaw, in degrees: facing the body first, then either side,
        /// then from behind.
        /// </summary>
        private static readonly float[] SidesToTry = { 0f, 90f, -90f, 180f };

        /// <summary>
        /// Fix the reviver's world position with the chest landing next to the body: a yaw is chosen (facing
        /// them if possible) rotating the reviver's origin-to-chest offset, then it's sampled onto the navmesh and
        /// linecast against level geometry. Returns false if no clear spot is near enough.
        /// </summary>

        internal static bool FindKneelSpot(PlayerControllerB reviver, DeadBodyInfo body, out Vector3 spot, out float yaw)
        {
            // Facing is the horizontal direction from the reviver to the chest. When the reviver
            // stands within 0.1 m of the chest horizontally, that direction would be degenerate,
            // so the reverse of their forward vector stands in for it.
            Vector3 chest = body.bodyParts[Chest].position;
            Vector3 toReviver = reviver.transform.position - chest;
            toReviver.y = 0f;
            if (toReviver.sqrMagnitude < 0.01f)
            {
                toReviver = -reviver.transform.forward;
            }
            float facing = Quaternion.LookRotation(-toReviver).eulerAngles.y;

            foreach (float side in SidesToTry)
            {
                yaw = facing + side;
                if (TryKneelSpot(chest, yaw, out spot))
                {
                    return true;
                }
            }
            // On failure, spot is zero and yaw is the plain facing direction.
            spot = default;
            yaw = facing;
            return false;
        }

        /// <summary>
        /// Depends on ReviveClip.Instance being loaded. The clip's chest pose at frame 16, taken
        /// relative to the reviver's origin, is flattened and rotated by yaw, then subtracted from
        /// the body's chest. For example, an offset of (0, 0, 0.5) at yaw 0 puts the reviver half a
        /// metre toward -z from the chest.
        /// </summary>
        private static bool TryKneelSpot(Vector3 chest, float yaw, out Vector3 spot)
        {
            Pose chestPose = ReviveClip.Instance.BodyChest(16f);
            Vector3 offset = chestPose.position;
            offset.y = 0f;
            spot = chest - Quaternion.Euler(0f, yaw, 0f) * offset;

            const float snap = 1f;
            // The spot keeps the chest's height. A navmesh point within 1 m is accepted only if it
            // lies no more than 1.2 m above or below that height.
            if (!NavMesh.SamplePosition(spot, out NavMeshHit hit, snap, NavMesh.AllAreas)
                || Mathf.Abs(hit.position.y - spot.y) > 1.2f)
            {
                return false;
            }
            spot = hit.position;

            // A linecast from above the spot to a point above the chest: a wall or a low ceiling in between
            // rules the spot out.
            const float clearance = 0.4f;
            return !Physics.Linecast(spot + Vector3.up, chest + Vector3.up * clearance,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Indices into DeadBodyInfo.bodyParts.
        /// </summary>
        internal const int Chest = 5;
        internal const int Hips = 6;

        /// <summary>Everything StartOfRound.ReviveDeadPlayers does for one player, minus the part naming a player/enemy cause of death.</summary>
        internal static void Bring(PlayerControllerB p, PlayerControllerB reviver, Vector3 position, int health)
        {
            // Each call adds one to livingPlayers whatever the earlier state was, so one revive
            // should run Bring exactly once on each machine.
            StartOfRound round = StartOfRound.Instance;
            int id = (int)p.playerClientId;
            p.ResetPlayerBloodObjects(true);
            p.isClimbingLadder = false;
            p.clampLooking = false;
            p.inVehicleAnimation = false;
            p.overridePoisonValue = false;
            p.disableMoveInput = false;
            p.ResetZAndXRotation();
            p.thisController.enabled = true;
            p.health = health;
            p.hasBeenCriticallyInjured = false;
            p.disableLookInput = false;
            p.disableInteract = false;
            p.nightVisionRadar.enabled = false;
            p.isPlayerDead = false;
            p.enemyWaitingForBodyRagdoll = null;
            p.isPlayerControlled = true;
            // The revived player takes the reviver's inside-factory and ship flags, not flags
            // derived from position.
            p.isInElevator = reviver.isInElevator;
            p.isInHangarShipRoom = reviver.isInHangarShipRoom;
            p.isInsideFactory = reviver.isInsideFactory;
            p.parentedToElevatorLastFrame = false;
            p.overrideGameOverSpectatePivot = null;
            // Teleports only after health and the dead/controlled flags have already been reset.
            p.TeleportPlayer(position, false, 0f, false, true);
            p.setPositionOfDeadPlayer = false;
            p.DisablePlayerModel(p.gameObject, true, true);
            p.helmetLight.enabled = false;
            p.Crouch(false);
            p.criticallyInjured = false;
            if (p.playerBodyAnimator != null)
            {
                p.playerBodyAnimator.SetBool("Limp", false);
                // Only non-owner copies trigger the spawn animation; the owner's view is reset in
                // the HUD block below.
                if (!p.IsOwner)
                {
                    p.playerBodyAnimator.SetTrigger("SpawnPlayer");
                }
            }
            p.bleedingHeavily = false;
            p.activatingItem = false;
            p.twoHanded = false;
            p.inShockingMinigame = false;
            p.inSpecialInteractAnimation = false;
            p.freeRotationInInteractAnimation = false;
            p.disableSyncInAnimation = false;
            p.inAnimationWithEnemy = null;
            p.holdingWalkieTalkie = false;
            p.speakingToWalkieTalkie = false;
            p.isSinking = false;
            p.isUnderwater = false;
            p.sinkingValue = 0f;
            p.statusEffectAudio.Stop();
            p.DisableJetpackControlsLocally();
            p.mapRadarDotAnimator.SetBool("dead", false);
            p.externalForceAutoFade = Vector3.zero;
            p.carryWeight = 1f;
            p.voiceMuffledByEnemy = false;
            // id indexes the per-player voice pitch arrays by client id.
            SoundManager.Instance.playerVoicePitchTargets[id] = 1f;
            SoundManager.Instance.SetPlayerPitch(1f, id);

            PlayerVoiceIngameSettings voice = p.currentVoiceChatIngameSettings;
            if (voice != null && voice.voiceAudio != null
                && voice.voiceAudio.TryGetComponent(out OccludeAudio occlude))
            {
                occlude.overridingLowPass = false;
            }

            // HUD, spectating and weight updates apply only on the machine that owns the revived
            // player.
            if (p.IsOwner)
            {
                HUDManager hud = HUDManager.Instance;
                hud.SetCracksOnVisor(health);
                hud.gasHelmetAnimator.SetBool("gasEmitting", false);
                p.hasBegunSpectating = false;
                hud.RemoveSpectateUI();
                hud.gameOverAnimator.SetTrigger("revive");
                p.hinderedMultiplier = 1f;
                p.isMovementHindered = 0;
                p.sourcesCausingSinking = 0;
                round.SendChangedWeightEvent();
                hud.HideHUD(false);
                hud.UpdateHealthUI(health, false);
                hud.audioListenerLowPass.enabled = false;
                hud.cadaverFilter = 0f;
                p.spectatedPlayerScript = null;
                round.SetSpectateCameraToGameOverMode(false, p);
                hud.DisplayTip("Revived", "Someone fed you Shaqibles.", false, false, "LC_Tip1");
            }
            round.livingPlayers++;
            round.allPlayersDead = false;
            round.UpdatePlayerVoiceEffects();

            // A local player who is still dead refreshes the spectate boxes so the revived player
            // shows as alive.
            PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            if (local != null && local.isPlayerDead)
            {
                HUDManager.Instance.UpdateBoxesSpectateUI();
            }
        }

        /// <summary>
        /// Park the body's chest on <paramref name="guide"/> so it follows it exactly and can't be grabbed meanwhile.
        /// </summary>
        internal static void Attach(DeadBodyInfo body, Transform guide)
        {
            // While attachedTo is set, CheckBody reports Carried, which keeps FindBody from
            // offering this body to anyone else.
            body.attachedLimb = body.bodyParts[Chest];
            body.attachedTo = guide;
            body.matchPositionExactly = true;
            body.lerpBeforeMatchingPosition = false;
            body.canBeGrabbedBackByPlayers = false;
        }

        /// <summary>
        /// Detach a body again and restore whether players can grab it back.
        /// </summary>
        internal static void Release(DeadBodyInfo body, bool canBeGrabbed)
        {
            // Accepts a null body, so it can be called after the body is gone.
            if (body == null)
            {
                return;
            }
            body.attachedTo = null;
            body.attachedLimb = null;
            body.canBeGrabbedBackByPlayers = canBeGrabbed;
        }
    }
}

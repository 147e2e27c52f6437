using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = System.Random;

namespace Omshaq
{
    public class OmshaqAI : EnemyAI
    {
        private enum State
        {
            Roaming,
            Chasing,
            Hugging,  // kill move
            JumpSlam, // chase option: leap and pound
            Eating,   // kill move
        }

        private enum VoiceLine
        {
            IdleWalking,
            Giggle,
            Caught,
            Pssh,
        }

        public Transform holdPoint;
        public AudioClip[] stompClips;
        public AudioClip landClip;
        public AudioClip slamClip;
        public AudioClip crunchClip;
        public AudioClip jumpGruntClip;
        public AudioClip growlClip;
        public AudioClip whooshClip;
        public AudioClip farRumbleClip;
        public AudioClip idleWalkingClip;
        public AudioClip giggleClip;
        public AudioClip caughtClip;
        public AudioClip psshClip;
        public Transform facePoint;

        public Renderer[] mouthRenderers;
        private Transform swellBone;
        private int grinShape = -1, eyesShape = -1;

        // Where a victim held by the hands is lifted from.
        public Transform leftHand;
        public Transform rightHand;

        public ParticleSystem bloodBurst;
        public ParticleSystem bloodDrip;
        public AudioClip biteClip;
        public AudioClip[] chewClips;
        public AudioClip splatterClip;
        public AudioClip gulpClip;
        public AudioClip deathThudClip;
        public AudioClip deathSwellClip;
        public AudioClip[] deathLineClips;

        private static readonly int MoveSpeedId = Animator.StringToHash("moveSpeed");
        private static readonly int ChasingId = Animator.StringToHash("chasing");
        private static readonly int AnimSpeedId = Animator.StringToHash("animSpeed");
        private static readonly int AttackId = Animator.StringToHash("attack");
        private static readonly int JumpSlamId = Animator.StringToHash("jumpSlam");
        private static readonly int EatId = Animator.StringToHash("eat");
        private static readonly int LookAroundId = Animator.StringToHash("lookAround");
        private static readonly int CrouchingId = Animator.StringToHash("crouching");
        private static readonly float[] EatChomps = { 2f, 2.5333333f, 3.0666666f };
        private static readonly Color PulseColor = new Color(0.9f, 0.04f, 0.02f) * 0.3f;

        public GameObject nukePrefab;
        public Material remainsMaterial;
        private bool mouthShown = true;
        private float upperSwell = 1f;
        private AudioSource lineSource;
        private float lineCooldown = 3f;
        private const float RoamSilenceMin = 12f, RoamSilenceMax = 35f;
        private VoiceLine lastRoamLine = VoiceLine.Caught;
        private float RandomRange(float min, float max) { return min + (float)enemyRandom.NextDouble() * (max - min); }
        private Random killLineRandom;
        private bool killLinePending;

        // --- Far rumble: beyond shaking range, heavy steps still carry ----------------------
        private const float FarRumbleFrom = 15f, FarRumbleTo = 35f;
        private const float BuildingTremorFloor = 0.04f;
        private AudioSource farSource;

        private enum Hold
        {
            Spine,
            Face,
            Hands,
        }
        private Hold holdMode;
        private float holdTime;
        private Vector3 holdFrom;
        private PlayerControllerB pinnedPlayer;
        private Vector3 pinPosition;

        // --- Animation speeds the clips were made for -----------------------------------------
        private const float WalkClipSpeed = 0.53f;
        private const float RunClipSpeed = 1.81f;
        private const float CrouchClipSpeed = 0.37f;

        // --- Timings, straight out of the clips --------------------------------------------
        private const float HugKillTime = 1.7f;
        private const float HugEndTime = 2.6666667f;
        private const float HugEyesFrom = 0.45f, HugEyesTo = 0.75f;
        private const float HugGrinFrom = 0.75f, HugGrinTo = 1.35f; // and smiles before the kill
        private const float FaceGap = 0.45f;
        private const float AfterKillGrabCooldown = 3f;

        private const float JumpLiftOff = 2f / 3f;
        private const float JumpGrab = 1f;
        private const float JumpThrow = 1.3f;
        private const float JumpTouchDown = 1.4666667f;
        private const float JumpLand = 1.5333333f;
        private const float JumpSlam1 = 1.8666667f;
        private const float JumpSlam2 = 2.2333333f;
        private const float JumpEnd = 3.5f;
        internal const float JumpMinDistance = 4.5f, JumpMaxDistance = 11f;
        private const float PoundRadius = 3f;
        private const int PoundDamage = 30;
        private const float AirGrabReach = 6f;

        private const float EatGrab = 0.4f;
        private const float EatBite = 4f / 3f;
        private const float EatSwallow = 3.6f;            // after the third chew
        private const float EatEnd = 5f;

        // --- Death, straight out of the clips: one slam, a swell, and the burst ------------
        private const float DeathStagger = 0.4f;          // the knee buckles to the thud
        private const float SwellStart = 2f;
        private const float BurstTime = 8f;
        private const float SwellScale = 1.5f;
        private const string SwellBone = "Spine02";
        private const float PulseRateFrom = 0.8f, PulseRateTo = 6f;
        private const float BlastThroughCover = 0.3f;     // sound and blast still come through a wall
        internal const float BlastEdgeDamage = 5f;
        private const float ExposedToDie = 0.5f;          // more than half unshielded = a caught kill
        private const float DespawnAfterBurst = 3f;       // long enough for the one last line

        // --- Sight ---------------------------------------------------------------------------
        private const float SpotAngle = 55f;
        private const int SpotProximity = 3;
        private const float ChaseSightAngle = 70f;
        private const float ChaseSightProximity = 4f;
        private const float ChaseLineGapMin = 1.5f, ChaseLineGapMax = 5f;

        private Random enemyRandom;
        private Random chewRandom;

        private float timeSinceSawTarget;
        private float jumpCooldown;
        private float grabCooldown;

        // --- Roaming: rambles near wherever he was put, putters to a stop, starts off ----
        private const float RoamWalkMin = 8f, RoamWalkMax = 20f, RoamPauseMin = 3f, RoamPauseMax = 7f;
        private float roamWalkTimer, roamPauseTimer;

        // --- Chasing in bursts: sprint till the breath runs out, recover, get up running --
        private enum Gait { Running, CatchingBreath, Recovering }
        private Gait chaseGait;
        private float gaitTimer, chaseRunTime;

        private const float RecoverWalkMin = 1f, RecoverWalkMax = 1.5f;
        private const float SpeedUpPerSecond = 3f, SlowDownPerSecond = 6f;

        // --- The animation follows the measured speed, smoothed, so he doesn't pop between
        // walk and run. The agent keeps the true speed.
        private bool animRunning;
        private Vector3 previousPosition;
        private float smoothedSpeed;

        // --- Footsteps, played from the animation ------------------------------------------
        private float timeSinceFootstep;

        private Vector3 lastSeenTargetPosition;

        // --- Sight and patience: from the config outside, fixed inside ----------------------
        private const float InsideSpotRange = 30f;
        private const float InsideChaseRange = 40f;
        private const float InsideGiveUpTime = 8f;
        private float SpotRange { get { return isOutside ? Plugin.BoundConfig.OutsideSightRange.Value : InsideSpotRange; } }
        private float ChaseRange { get { return isOutside ? Plugin.BoundConfig.OutsideSightRange.Value : InsideChaseRange; } }
        private float GiveUpTime { get { return isOutside ? Plugin.BoundConfig.OutsideGiveUpTime.Value : InsideGiveUpTime; } }

        // --- Doors: he follows a target through an entrance, and outside he heads back in.
        // After going out he looks around first; in the ship he crouches.
        private const float DoorReach = 2f;
        private const float DoorCooldown = 3f;
        private const float FollowSeenWithin = 3f;
        private const float FollowDoorRadius = 8f;
        private const float ReturnSpeed = 1.2f;
        private const float CrouchMargin = 2.5f;
        private const float ShipSpeed = 1.1f;
        private EntranceTeleport doorToUse;
        private float lookAroundTimer;

        private bool crouching;
        private bool loggedShip;

        private float lastDoorTime = -DoorCooldown; // same both ways: he'd bounce straight back through
        [Conditional("DEBUG")]
        private void LogIfDebugBuild(string text)
        {
            Plugin.Logger.LogInfo(text);
        }
        public override void Start()
        {
            base.Start();
            // Each client builds its own generator from the map seed and the network id, so every
            // machine draws the same sequence. The kill-line and chew generators use fixed offsets
            // from that seed so that drawing from one does not shift the others.
            enemyRandom = new Random(StartOfRound.Instance.randomMapSeed + (int)NetworkObjectId);
            killLineRandom = new Random(StartOfRound.Instance.randomMapSeed + (int)NetworkObjectId + 7766);
            chewRandom = new Random(StartOfRound.Instance.randomMapSeed + (int)NetworkObjectId + 7768);
            // Half the configured cooldown at spawn, so the first leap can come no sooner than
            // half a normal gap.
            jumpCooldown = Plugin.BoundConfig.JumpSlamCooldown.Value * 0.5f; // the first spring isn't instant
            // At least 1 HP even if the config says 0 or less, so a single hit can still kill him.
            enemyHP = Mathf.Max(1, Plugin.BoundConfig.Health.Value);
            roamWalkTimer = RandomRange(RoamWalkMin, RoamWalkMax);
            // The first line comes 4 s to RoamSilenceMax after spawn and uses Unity's shared
            // random. Only the owner counts this timer down, so it does not have to match across
            // machines.
            lineCooldown = UnityEngine.Random.Range(4f, RoamSilenceMax); // never from spawn frame one
            previousPosition = transform.position;
            SetUpAudio();
            // The blend-shape indices stay -1 when there is no mesh or no such shape, and
            // ApplyExpression skips any index below 0.
            var mesh = skinnedMeshRenderers.Length > 0 ? skinnedMeshRenderers[0].sharedMesh : null;
            if (mesh != null)
            {
                grinShape = mesh.GetBlendShapeIndex("GrinWide");
                eyesShape = mesh.GetBlendShapeIndex("EyesWide");
            }
            // Blood that lands decorates: the corpse and the walls, like any other.
            foreach (var blood in new[] { bloodBurst, bloodDrip })
            {
                var collision = blood.collision;
                collision.collidesWith = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            }
            // Starts in Roaming (index 0) with a search around the spawn point.
            currentBehaviourStateIndex = 0;
            StartSearch(transform.position);
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead) { return; }
            grabCooldown -= Time.deltaTime;
            jumpCooldown -= Time.deltaTime;
            UpdateOutsideLook();

            // The previous footstep fades out under the next one.
            timeSinceFootstep += Time.deltaTime;
            // stepSourceIndex points at the source that played last, so 1 - index is the older
            // step, which gets faded.
            var previousStep = stepSources[1 - stepSourceIndex];
            if (previousStep != null && previousStep.isPlaying)
            {
                // Fades from full volume to silent in StepTailFade (0.6 s).
                previousStep.volume = Mathf.MoveTowards(previousStep.volume, 0f, Time.deltaTime / StepTailFade);
            }

            // The animation follows the speed the body actually moves at.
            float measuredSpeed = Time.deltaTime > 0f ? Vector3.Distance(transform.position, previousPosition) / Time.deltaTime : 0f;
            // This must be stored after the measurement, or the next frame would measure against
            // the wrong spot.
            previousPosition = transform.position;
            // A lerp factor of 6·dt settles in roughly 1/6 s. For example, at 60 fps each frame
            // closes 10% of the gap.
            smoothedSpeed = Mathf.Lerp(smoothedSpeed, measuredSpeed, 6f * Time.deltaTime); // ~0.17 s
            // Starts running above 1.6 and keeps running down to 1.2, so a speed hovering near one
            // threshold does not flicker between walk and run.
            animRunning = smoothedSpeed > 1.6f || (animRunning && smoothedSpeed > 1.2f);                  // hysteresis
            creatureAnimator.SetFloat(MoveSpeedId, smoothedSpeed);
            creatureAnimator.SetBool(ChasingId, animRunning);
            // Pace the cycle to the legs as they actually are at this model's scale.
            float clipSpeed = (crouching ? CrouchClipSpeed : animRunning ? RunClipSpeed : WalkClipSpeed)
                * creatureAnimator.transform.localScale.y;
            // Playback is clamped to 0.6–2.4 so walking never freezes; crouching may drop to 0 so
            // he can stand still in the ship.
            creatureAnimator.SetFloat(AnimSpeedId, Mathf.Clamp(smoothedSpeed / clipSpeed, crouching ? 0f : 0.6f, 2.4f));

            // --- Frozen interactions get torn down ------------------------------------------
            if (stunNormalizedTimer > 0f)
            {
                // A stun holds him in place every frame, not just on the AI interval.
                agent.speed = 0f;
                // A stun ends any hold or pin and snaps him to the floor.
                if (inSpecialAnimationWithPlayer != null || pinnedPlayer != null) { CancelSpecial(); }
            }

            // --- Voice lines run every frame; the state machine only runs on the AI interval. ---
            if (IsOwner && !inSpecialAnimation)
            {
                ChooseVoiceLine();
            }
        }

        // Chasing: mostly the giggle. Roaming: a weighted pick, never the same line twice in a row.
        private void ChooseVoiceLine()
        {
            lineCooldown -= Time.deltaTime;
            // No new line while one is still playing or while a kill line is queued, so the
            // closing line is never talked over.
            if (lineCooldown > 0f || lineSource.isPlaying || killLinePending)
            {
                return;
            }

            if (currentBehaviourStateIndex == (int)State.Chasing)
            {
                // 40% "caught" and 60% giggle. The cooldown is the clip's length plus a 1.5–5 s
                // gap.
                bool caught = UnityEngine.Random.value < 0.4f; // mostly the giggle
                PlayVoiceLineClientRpc(caught ? (int)VoiceLine.Caught : (int)VoiceLine.Giggle);
                lineCooldown = (caught ? caughtClip : giggleClip).length + UnityEngine.Random.Range(1.5f, 5f);
            }
            else if (currentBehaviourStateIndex == (int)State.Roaming)
            {
                VoiceLine line;
                do
                {
                    float pick = UnityEngine.Random.value;
                    // Weights are 20% giggle, 30% pssh, 50% idle. A roll equal to the last line is
                    // redrawn, which moves its share to the other two.
                    line = pick < 0.2f ? VoiceLine.Giggle : pick < 0.5f ? VoiceLine.Pssh : VoiceLine.IdleWalking;
                } while (line == lastRoamLine); // no back-to-back repeats: a fresh roll, not fewer chances
                lastRoamLine = line;
                PlayVoiceLineClientRpc((int)line);
                // After a roaming line come 12–35 s of silence on top of the clip's length.
                lineCooldown = LineClip((int)line).length + UnityEngine.Random.Range(RoamSilenceMin, RoamSilenceMax);
            }
        }

        [ClientRpc]
        public void PlayVoiceLineClientRpc(int line)
        {
            // A dead one keeps quiet.
            if (isEnemyDead) { return; }
            PlayLine(LineClip(line));
        }

        private AudioClip LineClip(int line)
        {
            switch ((VoiceLine)line)
            {
                case VoiceLine.Giggle: return giggleClip;
                case VoiceLine.Caught: return caughtClip;
                case VoiceLine.Pssh: return psshClip;
                // Any unknown value falls back to the idle line.
                default: return idleWalkingClip;
            }
        }

        // After a kill: a moment's silence, then the closing line. Everyone hears it.
        private void QueueKillLine()
        {
            killLinePending = true;
            // The delay comes from the seeded generator, so every client waits the same time.
            StartCoroutine(KillLineRoutine(2f + (float)killLineRandom.NextDouble())); // 2-3s of silence
        }

        private IEnumerator KillLineRoutine(float delay)
        {
            yield return new WaitForSeconds(delay);
            // The wait never cuts off the "caught" line that the hug or grab started.
            while (lineSource.isPlaying && lineSource.clip == caughtClip) { yield return null; } // the caught line plays out whole
            // A death during the wait drops the line. KillEnemy has already cleared the pending
            // flag.
            if (isEnemyDead) { yield break; }
            PlayLine(psshClip);
            // The cooldown is reset on each client, but only the owner's value drives
            // ChooseVoiceLine.
            lineCooldown = psshClip.length + UnityEngine.Random.Range(3f, 8.0f);
            killLinePending = false;
        }

        private void PlayLine(AudioClip clip)
        {
            // A single line source means a new line always cuts off the one before it.
            lineSource.Stop();
            lineSource.clip = clip;
            lineSource.Play();
        }

        // --- Expression and the held victim, after the animation ----------------------------
        private void LateUpdate()
        {
            ApplyExpression();
            if (swellBone != null) { swellBone.localScale = Vector3.one * upperSwell; }

            PlayerControllerB victim = null;
            if (inSpecialAnimationWithPlayer != null)
            {
                victim = inSpecialAnimationWithPlayer;
                // A victim who dies or disconnects is let go at once, and nothing more is moved
                // this frame.
                if (victim.isPlayerDead || !victim.isPlayerControlled) { ReleaseVictim(); return; }
                if (holdMode == Hold.Spine)
                {
                    // A spine hold fixes the victim to the hold point every frame.
                    victim.transform.position = holdPoint.position;
                    victim.transform.rotation = holdPoint.rotation;
                }
                else
                {
                    // Face and hands holds lift the victim from where the grab found them
                    // up to his face.
                    holdTime += Time.deltaTime;
                    Vector3 target = holdMode == Hold.Face
                        ? facePoint.position + transform.forward * FaceGap
                        : (leftHand.position + rightHand.position) * 0.5f + transform.forward * 0.25f;
                    if (holdMode == Hold.Hands) { target.y = facePoint.position.y; }
                    // Offset by the camera, so the victim's eyes end up at the target, facing him.
                    Vector3 camOffset = victim.gameplayCamera.transform.position - victim.transform.position;
                    // The lift eases over EatGrab (0.4 s) and then holds at the target.
                    float t = Mathf.SmoothStep(0f, 1f, holdTime / EatGrab);
                    // holdFrom is where the grab found them, so the lift starts from their real
                    // position instead of snapping.
                    victim.transform.position = Vector3.Lerp(holdFrom, target - camOffset, t);
                    victim.transform.rotation = Quaternion.LookRotation(-transform.forward);
                }
            }
            else if (pinnedPlayer != null)
            {
                victim = pinnedPlayer;
                if (victim.isPlayerDead || !victim.isPlayerControlled) { ReleaseVictim(); return; }
                // This is held every frame so the player's own movement cannot carry them off the
                // pound spot.
                victim.transform.position = pinPosition; // pinned at the landing until the pound
            }

            // A held local player looks him in the face.
            if (victim != null && victim == GameNetworkManager.Instance.localPlayerController)
            {
                OmshaqCamera.LookAtThisFrame(facePoint.position);
            }
        }

        // Weights for the two blend-shape expressions; the mouth shows with the grin.
        private float faceEyes, faceGrin;
        private void SetExpression(float eyes, float grin)
        {
            faceEyes = eyes;
            faceGrin = grin;
        }

        private void ApplyExpression()
        {
            if (skinnedMeshRenderers.Length == 0) { return; }
            var face = skinnedMeshRenderers[0];
            // Weights run 0–1 in code and 0–100 in Unity's blend-shape scale.
            if (eyesShape >= 0) { face.SetBlendShapeWeight(eyesShape, faceEyes * 100f); }
            if (grinShape >= 0) { face.SetBlendShapeWeight(grinShape, faceGrin * 100f); }
            // The teeth renderers are switched only when visibility actually changes, not every
            // frame.
            bool showMouth = faceGrin > 0.01f;
            if (showMouth != mouthShown)
            {
                mouthShown = showMouth;
                foreach (var teeth in mouthRenderers) { teeth.enabled = showMouth; }
            }
        }

        // --- The behaviour interval: all the decisions live here, movement is just committed to ---
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // This is never reached on non-owners, because base.DoAIInterval only runs the state
            // logic on the owner.
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead) { return; }

            // After stepping out of a door he stands still until the look-around ends.
            if (lookAroundTimer > 0f)
            {
                agent.speed = 0f;
                return;
            }

            switch (currentBehaviourStateIndex)
            {
                case (int)State.Roaming:
                    if (isOutside)
                    {
                        UpdateGoingBackIn();
                    }
                    else
                    {
                        // Inside: heed a noise first, otherwise roam with pauses; chase whoever he sees.
                        float investigateSpeed = UpdateInvestigating();
                        // Investigating returns -1 when nothing is being heeded, and that skips
                        // the roaming pace.
                        if (investigateSpeed >= 0f)
                        {
                            EaseSpeed(investigateSpeed);
                        }
                        else
                        {
                            UpdateRoamPause();
                            // During a pause he eases to a stop and then eases back up, instead of
                            // halting in one step.
                            EaseSpeed(roamPauseTimer > 0f ? 0f : Plugin.BoundConfig.RoamSpeed.Value);
                        }

                        // Sight is checked even while investigating, so seeing a player beats
                        // heeding a noise.
                        PlayerControllerB player = CheckLineOfSightForPlayer(SpotAngle, (int)SpotRange, SpotProximity);
                        if (player != null && PlayerIsTargetable(player, false, false, true))
                        {
                            BeginChase(player);
                        }
                    }
                    break;

                case (int)State.Chasing:
                    {
                        bool canSee;

                        // False means the chase gave up and already switched state, so the speed
                        // is left alone.
                        if (UpdateChase(out canSee))
                        {
                            EaseSpeed(ChaseGaitSpeed(canSee));
                        }
                    }
                    break;
            }

            // In the ship he crouches and slows down.
            if (crouching) { agent.speed = Mathf.Min(agent.speed, ShipSpeed); }
        }

        // Spotted someone: growl, giggle and give chase.
        private void BeginChase(PlayerControllerB player)
        {
            targetPlayer = player;
            doorToUse = null;
            // The investigate flag is cleared so that when the chase ends he does not walk back to
            // an old noise.
            investigating = false; // whatever he was heeding, he's on the scent now
            timeSinceSawTarget = 0f;
            chaseGait = Gait.Running;
            chaseRunTime = 0f;
            lastSeenTargetPosition = player.transform.position;
            // The roaming search has to stop, or it keeps setting its own destinations against the
            // chase.
            StopSearch(currentSearch);
            SwitchToBehaviourClientRpc((int)State.Chasing);
            GrowlClientRpc();
            // A queued kill line is not stepped on by the chase giggle.
            if (!killLinePending)
            {
                PlayVoiceLineClientRpc((int)VoiceLine.Giggle);
                lineCooldown = giggleClip.length + UnityEngine.Random.Range(1.5f, 5f);
            }
        }

        // Switch to someone else while already chasing
        private void TurnOn(PlayerControllerB player)
        {
            targetPlayer = player;
            doorToUse = null; // going after them directly, not after a door
            timeSinceSawTarget = 0f;
            lastSeenTargetPosition = player.transform.position;
        }

        private bool UpdateChase(out bool canSee)
        {
            canSee = false;

            // A door picked to follow the target: keep walking to it while the target is out of reach.
            if (doorToUse != null && (targetPlayer == null || !PlayerIsTargetable(targetPlayer, false, false, true)))
            {
                canSee = true;
                WalkToDoor();
                return true;
            }
            // A door is only kept while the target is out of reach; once they are targetable again
            // he goes straight at them.
            doorToUse = null;

            bool hadTarget = targetPlayer != null && PlayerIsTargetable(targetPlayer, false, false, true);

            // Lost the target: follow through a door if they went through one, otherwise take
            // whoever else is in sight, or give up.
            if (!hadTarget)
            {
                if (TryFollowThroughDoor())
                {
                    canSee = true;
                    WalkToDoor();
                    return true;
                }
                PlayerControllerB player = CheckLineOfSightForPlayer(SpotAngle, (int)SpotRange, SpotProximity);
                if (player != null && PlayerIsTargetable(player, false, false, true))
                {
                    targetPlayer = player;
                }
                else
                {
                    // When there is no target left, the trail is picked up from his own position.
                    LoseTrail(targetPlayer != null ? targetPlayer.transform.position : transform.position);
                    return false;
                }
            }

            // The check aims at the camera, so a player crouched behind low cover but with their
            // head showing is still seen.
            canSee = CheckLineOfSightForPosition(targetPlayer.gameplayCamera.transform.position, ChaseSightAngle, (int)ChaseRange, ChaseSightProximity);
            if (canSee)
            {
                timeSinceSawTarget = 0f;
                lastSeenTargetPosition = targetPlayer.transform.position;
            }
            else
            {
                // Counted in AI intervals, not frames, because this only runs on the interval.
                timeSinceSawTarget += AIIntervalTime;
                if (timeSinceSawTarget > GiveUpTime)
                {
                    LoseTrail(lastSeenTargetPosition); // give up, but still check it where they went
                    return false;
                }
            }

            // Unseen, he heads to where they were last seen, not where they really are.
            SetDestinationToPosition(canSee ? targetPlayer.transform.position : lastSeenTargetPosition);

            // Now and then, at middle distance, spring at the target; not while winded.
            if (canSee && jumpCooldown <= 0f && chaseGait == Gait.Running && !crouching) // no room to jump in the ship
            {
                float distance = Vector3.Distance(transform.position, targetPlayer.transform.position);
                // The config gives a percent per second, turned into a chance per interval. For
                // example, 20%/s at 0.2 s intervals gives 0.04 per tick.
                float chance = Plugin.BoundConfig.JumpSlamChancePerSecond.Value / 100f * AIIntervalTime;
                // Only between 4.5 and 11 m: too close and he would just grab, too far and the
                // leap would not reach.
                if (distance > JumpMinDistance && distance < JumpMaxDistance && enemyRandom.NextDouble() < chance)
                {
                    TryStartJumpSlam(targetPlayer);
                }
            }

            return true;
        }

        // The chase comes in bursts: sprint until the stamina is spent, stand panting, walk,
        // and run again once he sees the target.
        private float ChaseGaitSpeed(bool canSee)
        {
            switch (chaseGait)
            {
                case Gait.CatchingBreath:
                    // The pause counts down only in AI intervals, matching how often this is
                    // called.
                    gaitTimer -= AIIntervalTime;
                    if (gaitTimer <= 0f)
                    {
                        chaseGait = Gait.Recovering;
                        gaitTimer = RandomRange(RecoverWalkMin, RecoverWalkMax);
                    }
                    return 0f; // panting: he stands still
                case Gait.Recovering:
                    gaitTimer -= AIIntervalTime;
                    // Once recovered he runs again only when he sees the target; until then he
                    // keeps walking.
                    if (gaitTimer <= 0f && canSee)
                    {
                        chaseGait = Gait.Running;
                        chaseRunTime = 0f;
                        // Caught his wind and off again, with a giggle.
                        PlayVoiceLineClientRpc((int)VoiceLine.Giggle);
                        lineCooldown = giggleClip.length + UnityEngine.Random.Range(1.5f, 5f);
                        return Plugin.BoundConfig.ChaseSpeed.Value;
                    }
                    return Plugin.BoundConfig.RoamSpeed.Value; // still short of breath
                default:
                    chaseRunTime += AIIntervalTime;
                    // Run time is spent; he stops to pant.
                    if (chaseRunTime >= Plugin.BoundConfig.ChaseStamina.Value)
                    {
                        chaseGait = Gait.CatchingBreath;
                        // Randomised a little, so the recovery windows don't add up to a rhythm.
                        gaitTimer = Plugin.BoundConfig.CatchBreathTime.Value * RandomRange(0.85f, 1.25f);
                        PlayVoiceLineClientRpc((int)VoiceLine.IdleWalking);
                        return 0f;
                    }
                    return Plugin.BoundConfig.ChaseSpeed.Value;
            }
        }

        // --- One rhythm of movement: a random stroll, a pause, off again ----------------
        private void EaseSpeed(float target)
        {
            // He slows twice as fast as he speeds up, so stops look sharp and starts look heavy.
            float rate = target > agent.speed ? SpeedUpPerSecond : SlowDownPerSecond;
            agent.speed = Mathf.MoveTowards(agent.speed, target, rate * AIIntervalTime);
        }

        private void UpdateRoamPause()
        {
            if (roamPauseTimer > 0f)
            {
                // The next walk length is drawn only when the pause ends, so each walk gets a
                // fresh duration.
                roamPauseTimer -= AIIntervalTime;
                if (roamPauseTimer <= 0f)
                {
                    roamWalkTimer = RandomRange(RoamWalkMin, RoamWalkMax);
                }
                return;
            }

            roamWalkTimer -= AIIntervalTime;
            if (roamWalkTimer <= 0f)
            {
                roamPauseTimer = RandomRange(RoamPauseMin, RoamPauseMax);
            }
        }

        // --- Giving up: inside he roams from where the trail ended; outside he heads back in.
        private void LoseTrail(Vector3 searchFrom)
        {
            // Inside he searches from where the trail went cold. Outside there is no search;
            // Roaming sends him back to a door.
            if (!isOutside) { GoBackToRoaming(searchFrom); return; }
            targetPlayer = null;
            doorToUse = null;
            SwitchToBehaviourClientRpc((int)State.Roaming);
        }

        private void GoBackToRoaming(Vector3 searchFrom)
        {
            targetPlayer = null;
            investigating = false;
            // Any current pause is cleared, so he sets off at once.
            roamPauseTimer = 0f;
            roamWalkTimer = RandomRange(RoamWalkMin, RoamWalkMax);
            SwitchToBehaviourClientRpc((int)State.Roaming);
            StartSearch(searchFrom);
        }
        // --- Colliding with a player: a ground pound, an eat or a hug ------------------------
        // Every kill move freezes the AI while its clip plays.
        private bool InKillMove { get { return currentBehaviourStateIndex == (int)State.Hugging || currentBehaviourStateIndex == (int)State.JumpSlam || currentBehaviourStateIndex == (int)State.Eating; } }

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // Every gate here is local. The server checks again in GrabPlayerServerRpc, because
            // two clients can both report a touch.
            if (isEnemyDead || grabCooldown > 0f || stunNormalizedTimer > 0f || inSpecialAnimation || InKillMove || lookAroundTimer > 0f)
            {
                return;
            }
            PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, false, false);
            if (player == null || player.inAnimationWithEnemy != null)
            {
                return;
            }
            // One second stops the same touch from sending repeated RPCs while the server decides.
            grabCooldown = 1f; // swallow a touch or two while he's lunging
            GrabPlayerServerRpc((int)player.playerClientId);
        }

        [ServerRpc(RequireOwnership = false)]
        public void GrabPlayerServerRpc(int playerId)
        {
            // playerId is an index into allPlayerScripts, taken from the reporting client's
            // playerClientId.
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
            if (isEnemyDead || stunNormalizedTimer > 0f || inSpecialAnimation || inSpecialAnimationWithPlayer != null || InKillMove || player.isPlayerDead || player.inAnimationWithEnemy != null)
            {
                return;
            }

            Vector3 toPlayer = player.transform.position - transform.position;
            toPlayer.y = 0f;
            // This is the yaw toward the player. When they overlap (less than
            // 0.1 m apart) he keeps his own heading, because LookRotation of a zero vector is
            // undefined.
            float yRot = toPlayer.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(toPlayer).eulerAngles.y
                : transform.eulerAngles.y;
            // The roll is 0–100 on the server only; the outcome reaches clients through the RPC.
            double roll = enemyRandom.NextDouble() * 100.0;

            // Ground-pound: the victim is snatched off their feet as he springs and crushed
            // on the landing.
            // Crouched in a ship he has no jump: the roll falls through to the eat or hug.
            float groundPoundChance = crouching ? 0f : Plugin.BoundConfig.GroundPoundChance.Value;
            // The chances stack. For example, pound 20 and eat 30 give pound below 20, eat below
            // 50, and a hug otherwise.
            if (roll < groundPoundChance)
            {
                Vector3 wantedLanding = transform.position + toPlayer.normalized * 0.4f;
                // He lands 0.4 m toward the player. With no navmesh within 1 m he pounds where he
                // stands.
                Vector3 land = NavMesh.SamplePosition(wantedLanding, out NavMeshHit hit, 1f, NavMesh.AllAreas)
                    ? hit.position
                    : transform.position;
                JumpSlamClientRpc(playerId, transform.position, land, true);
            }
            else if (roll < groundPoundChance + Plugin.BoundConfig.EatChance.Value)
            {
                EatClientRpc(playerId, transform.position, yRot);
            }
            else
            {
                HugClientRpc(playerId, transform.position, yRot);
            }
        }

        [ClientRpc]
        public void HugClientRpc(int playerId, Vector3 position, float yRot)
        {
            // Every client runs the same routine from the server's position and yaw, so the pose
            // matches everywhere.
            StartSpecial(HugRoutine(StartOfRound.Instance.allPlayerScripts[playerId], position, yRot));
        }

        private IEnumerator HugRoutine(PlayerControllerB player, Vector3 position, float yRot)
        {
            SwitchToBehaviourStateOnLocalClient((int)State.Hugging);
            FreezeForSpecial(position, yRot);
            GrabVictim(player, Hold.Face); // held up to his face
            creatureAnimator.SetTrigger(AttackId);
            PlayLine(caughtClip);
            float timeSinceHugStart = 0f;
            // The eyes widen over 0.45–0.75 s and the grin over 0.75–1.35 s, both before the
            // crunch at 1.7 s.
            while (timeSinceHugStart < HugKillTime)
            {
                SetExpression(
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(HugEyesFrom, HugEyesTo, timeSinceHugStart)),
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(HugGrinFrom, HugGrinTo, timeSinceHugStart)));
                yield return null;
                // Time is added after the yield, so the first frame draws at t = 0.
                timeSinceHugStart += Time.deltaTime;
            }
            SetExpression(1f, 1f);
            creatureSFX.PlayOneShot(crunchClip);
            WalkieTalkie.TransmitOneShotAudio(creatureSFX, crunchClip);
            // Only the victim's own machine kills its player.
            if (player == GameNetworkManager.Instance.localPlayerController
                && player.inAnimationWithEnemy == this && !player.isPlayerDead)
            {
                player.KillPlayer(transform.forward * 3f + Vector3.up * 2f, spawnBody: true, CauseOfDeath.Crushing);
            }
            ReleaseVictim();
            QueueKillLine();
            timeSinceHugStart = 0f;
            // The remaining ~0.97 s of the clip; the face relaxes fully in 0.6 s.
            while (timeSinceHugStart < HugEndTime - HugKillTime) // the rest of the clip: the face relaxes
            {
                float fade = 1f - Mathf.SmoothStep(0f, 1f, timeSinceHugStart / 0.6f);
                SetExpression(fade, fade);
                yield return null;
                timeSinceHugStart += Time.deltaTime;
            }
            EndSpecial();
        }

        [ClientRpc]
        public void EatClientRpc(int playerId, Vector3 position, float yRot)
        {
            StartSpecial(EatRoutine(StartOfRound.Instance.allPlayerScripts[playerId], position, yRot));
        }

        private IEnumerator EatRoutine(PlayerControllerB player, Vector3 position, float yRot)
        {
            SwitchToBehaviourStateOnLocalClient((int)State.Eating);
            FreezeForSpecial(position, yRot);
            GrabVictim(player, Hold.Hands); // lifted in his hands up to the mouth

            creatureAnimator.SetTrigger(EatId);
            creatureVoice.PlayOneShot(growlClip);

            // The wait is counted from the routine's start, and the lift to the mouth takes the
            // first EatGrab seconds of it.
            yield return new WaitForSeconds(EatBite);
            PlayGore(biteClip, 110);
            // The bite: only the victim's own machine kills its player.
            if (inSpecialAnimationWithPlayer == player && !player.isPlayerDead)
            {
                player.DropBlood(Vector3.down);
                if (player == GameNetworkManager.Instance.localPlayerController)
                {
                    player.KillPlayer(Vector3.zero, false, CauseOfDeath.Mauling);
                }
            }
            ReleaseVictim();
            SetBloodDrip(true);
            QueueKillLine();

            float bitten = EatBite;
            // The chomp times are absolute from the start, so each wait is the gap since the last.
            // For example, 2 − 4/3 ≈ 0.67 s before the first chew.
            foreach (float chomp in EatChomps)
            {
                yield return new WaitForSeconds(chomp - bitten);
                bitten = chomp;
                // The seeded chew generator picks the same chew clip on every client.
                PlayGore(chewClips[chewRandom.Next(chewClips.Length)], 20);
            }

            // The swallow comes at 3.6 s and the routine ends at 5 s, when the clip finishes.
            yield return new WaitForSeconds(EatSwallow - bitten);
            SetBloodDrip(false);
            creatureVoice.PlayOneShot(gulpClip);
            yield return new WaitForSeconds(EatEnd - EatSwallow);
            EndSpecial();
        }

        // Bite, chew, swallow: the mouth's sound, the tearing, and the nearest ears.
        private void PlayGore(AudioClip clip, int droplets)
        {
            creatureSFX.PlayOneShot(clip);
            // A big spray, such as the 110-droplet bite, gets a louder splatter than a chew's 20.
            creatureSFX.PlayOneShot(splatterClip, droplets > 50 ? 0.9f : 0.45f);
            WalkieTalkie.TransmitOneShotAudio(creatureSFX, clip);
            // Other enemies can hear him eating within 20 m.
            RoundManager.Instance.PlayAudibleNoise(transform.position, 20f, 0.6f, 0, false, 5467);
            bloodBurst.Emit(droplets);
        }

        private void SetBloodDrip(bool on)
        {
            if (on) { bloodDrip.Play(); }
            else if (bloodDrip.isEmitting) { bloodDrip.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        }

        // --- JumpSlam: a leap to a landing spot, a grab at the top, a throw, and two pounds
        //     that crush whoever is pinned. ----------------------------------------------------
        private void TryStartJumpSlam(PlayerControllerB player)
        {
            Vector3 toPlayer = player.transform.position - transform.position;
            toPlayer.y = 0f;
            // The landing spot is 1.2 m short of the player, so he lands in front of them, not on
            // top.
            Vector3 wantedLanding = player.transform.position - toPlayer.normalized * 1.2f;
            if (!NavMesh.SamplePosition(wantedLanding, out NavMeshHit hit, 2f, NavMesh.AllAreas))
            {
                return; // no floor where he'd land
            }
            Vector3 landPoint = hit.position;
            // The line is aimed 1.5 m above the landing spot. Any wall or prop in between cancels
            // the leap before the cooldown starts.
            if (Physics.Linecast(eye.position, landPoint + Vector3.up * 1.5f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                return; // he has to be able to see the spot, or he wouldn't have sprung
            }
            // The cooldown only starts once a leap really happens; failed attempts can retry on
            // the next interval.
            jumpCooldown = Plugin.BoundConfig.JumpSlamCooldown.Value;
            JumpSlamClientRpc((int)player.playerClientId, transform.position, landPoint, false);
        }

        [ClientRpc]
        public void JumpSlamClientRpc(int playerId, Vector3 start, Vector3 land, bool caught)
        {
            StartSpecial(JumpSlamRoutine(StartOfRound.Instance.allPlayerScripts[playerId], start, land, caught));
        }

        private IEnumerator JumpSlamRoutine(PlayerControllerB player, Vector3 start, Vector3 land, bool caught)
        {
            SwitchToBehaviourStateOnLocalClient((int)State.JumpSlam);
            Vector3 leap = land - start;
            leap.y = 0f;
            // He faces the leap's direction; a zero-length leap keeps his current heading.
            float yRot = leap.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(leap).eulerAngles.y
                : transform.eulerAngles.y;
            FreezeForSpecial(start, yRot);
            creatureAnimator.SetTrigger(JumpSlamId);
            if (caught) { GrabVictim(player, Hold.Spine); } // the pound's snatch
            bool grunted = false, grabbed = false, landed = false, slam1 = false, slam2 = false;
            float t = 0f;
            while (t < JumpEnd)
            {
                t += Time.deltaTime;

                // Horizontal travel between lift-off and touch-down; height is the animation's business.
                float travel = Mathf.Clamp01((t - JumpLiftOff) / (JumpTouchDown - JumpLiftOff));
                travel = travel * travel * (3f - 2f * travel);
                transform.position = Vector3.Lerp(start, land, travel);

                // The grunt leads lift-off by 0.05 s.
                if (!grunted && t >= JumpLiftOff - 0.05f)
                {
                    grunted = true;
                    creatureVoice.PlayOneShot(jumpGruntClip);
                    creatureSFX.PlayOneShot(whooshClip, 0.8f);
                }

                if (!grabbed && t >= JumpGrab)
                {
                    grabbed = true;
                    if (caught)
                    {
                        // A pound victim was already grabbed at the start; at the top of the leap
                        // they only hear the line.
                        if (inSpecialAnimationWithPlayer == player) { PlayLine(caughtClip); }
                    }
                    else if (IsServer && player != null && !player.isPlayerDead && player.isPlayerControlled
                        && player.inAnimationWithEnemy == null && Vector3.Distance(player.transform.position, holdPoint.position) < AirGrabReach)
                    {
                        AirGrabClientRpc((int)player.playerClientId);
                    }
                }

                // At 1.3 s a held victim becomes pinned. The hold is cleared so LateUpdate moves
                // them to the pin spot instead.
                if (t >= JumpThrow && !slam2 && inSpecialAnimationWithPlayer != null)
                {
                    pinnedPlayer = inSpecialAnimationWithPlayer; // thrown down in front of him
                    inSpecialAnimationWithPlayer = null;
                    Vector3 target = land + transform.forward * 1.4f;
                    // The pin spot is 1.4 m ahead of the landing, or the landing itself when there
                    // is no floor.
                    pinPosition = NavMesh.SamplePosition(target, out NavMeshHit thrown, 2f, NavMesh.AllAreas)
                        ? thrown.position
                        : land;
                }

                if (!landed && t >= JumpLand)
                {
                    landed = true;
                    // Players within 10 m get the big shake and those within 28 m a small one.
                    Impact(landClip, land, bigShakeRange: 10f, smallShakeRange: 28f, closeShake: ScreenShakeType.Big);
                }

                if (!slam1 && t >= JumpSlam1)
                {
                    slam1 = true;
                    Impact(slamClip, PoundPoint(land), bigShakeRange: 6f, smallShakeRange: 20f, closeShake: ScreenShakeType.VeryStrong);
                    // The first pound hurts bystanders within 3 m but never the pinned player, who
                    // is killed by the second.
                    DamageNearbyLocalPlayer(PoundPoint(land), PoundRadius, PoundDamage);
                }

                if (!slam2 && t >= JumpSlam2)
                {
                    slam2 = true;
                    Impact(slamClip, PoundPoint(land), bigShakeRange: 6f, smallShakeRange: 20f, closeShake: ScreenShakeType.VeryStrong);
                    // The second pound kills the pinned player, and only on their own machine.
                    if (pinnedPlayer != null && pinnedPlayer == GameNetworkManager.Instance.localPlayerController && !pinnedPlayer.isPlayerDead)
                    {
                        pinnedPlayer.KillPlayer(Vector3.down * 6f, spawnBody: true, CauseOfDeath.Gravity);
                    }
                    if (pinnedPlayer != null)
                    {
                        creatureSFX.PlayOneShot(crunchClip);
                        QueueKillLine();
                    }
                    // Released before the splash damage, so a player let go just now is hit by the
                    // area damage only if they were not the pinned one.
                    ReleaseVictim();
                    DamageNearbyLocalPlayer(PoundPoint(land), PoundRadius, PoundDamage);
                }

                yield return null;
            }

            // Any leftover hold is released in case the routine ended without a second pound.
            ReleaseVictim();
            // He is left at the landing spot so the agent warps there.
            EndSpecial(land);
        }

        // The target within reach at the top of the leap is grabbed.
        [ClientRpc]
        public void AirGrabClientRpc(int playerId)
        {
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
            // Clients that have already left the leap, or that already hold someone, ignore a late
            // grab.
            if (isEnemyDead || currentBehaviourStateIndex != (int)State.JumpSlam
                || inSpecialAnimationWithPlayer != null || pinnedPlayer != null || player.isPlayerDead)
            {
                return;
            }
            GrabVictim(player, Hold.Spine); // held until he throws or releases
            PlayLine(caughtClip);
        }

        private Vector3 PoundPoint(Vector3 land)
        {
            return land + transform.forward * 1.3f;
        }

        // The landing is loud: it carries far more than a footstep, and close up it shakes.
        private void Impact(AudioClip clip, Vector3 where, float bigShakeRange, float smallShakeRange, ScreenShakeType closeShake)
        {
            creatureSFX.PlayOneShot(clip);
            WalkieTalkie.TransmitOneShotAudio(creatureSFX, clip);
            // Enemies hear it from 40 m, against 18–25 m for a footstep.
            RoundManager.Instance.PlayAudibleNoise(where, 40f, 1f, 0, false, 5466);
            Quake(1.6f);
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player == null || player.isPlayerDead) { return; }
            float distance = Vector3.Distance(player.transform.position, where);
            // The shake ranges are measured from the impact point, not from him.
            if (distance < bigShakeRange) { HUDManager.Instance.ShakeCamera(closeShake); }
            else if (distance < smallShakeRange) { HUDManager.Instance.ShakeCamera(ScreenShakeType.Small); }
        }

        private void DamageNearbyLocalPlayer(Vector3 where, float radius, int damage)
        {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            // Held and pinned players are left out: their fate is the kill, not chip damage.
            if (player == null || player.isPlayerDead || player == pinnedPlayer || player.inAnimationWithEnemy == this) { return; }
            if (Vector3.Distance(player.transform.position, where) < radius)
            {
                // Each client damages only its own player, since the damage is applied locally.
                player.DamagePlayer(damage, true, true, CauseOfDeath.Bludgeoning);
            }
        }

        // --- The shared frame of the special states: frozen, and snapped back at the end ---
        private Coroutine specialRoutine;

        private void StartSpecial(IEnumerator routine)
        {
            // Only one special move runs at a time; a new one cancels the old without cleanup, and
            // the new routine resets the shared state.
            if (specialRoutine != null) { StopCoroutine(specialRoutine); }
            specialRoutine = StartCoroutine(routine);
        }

        private void FreezeForSpecial(Vector3 position, float yRot)
        {
            inSpecialAnimation = true;
            // Only the owner drives the agent; other clients just have the transform set.
            if (IsOwner && agent.enabled)
            {
                if (agent.isOnNavMesh) { agent.ResetPath(); }
                agent.velocity = Vector3.zero;
                agent.enabled = false;
            }
            transform.position = position;
            transform.rotation = Quaternion.Euler(0f, yRot, 0f);
        }

        private void EndSpecial(Vector3 finalPosition = default)
        {
            specialRoutine = null;
            SetBloodDrip(false);
            SetExpression(0f, 0f);
            // Vector3.zero means "stay where you are", so a real target at the world origin would
            // be ignored.
            if (finalPosition != Vector3.zero) { transform.position = finalPosition; }
            // serverPosition is reset here so the synced position does not drag him back to where
            // the move started.
            serverPosition = transform.position;
            inSpecialAnimation = false;
            // Three seconds before he can grab again, so he does not chain kills.
            grabCooldown = AfterKillGrabCooldown;
            if (IsOwner)
            {
                agent.enabled = true;
                // Warp puts the re-enabled agent on the navmesh at the new spot instead of letting
                // it walk there.
                agent.Warp(transform.position);
                SyncPositionToClients();
                // After a kill move he chases anyone in sight; otherwise he goes back to roaming
                // or heads home.
                PlayerControllerB player = CheckLineOfSightForPlayer(SpotAngle, (int)SpotRange, SpotProximity);
                if (player != null && PlayerIsTargetable(player, false, false, true))
                {
                    BeginChase(player);
                }
                else
                {
                    LoseTrail(transform.position);
                }
            }
        }

        // Stunned mid-move: let everyone go and settle on the floor
        private void CancelSpecial()
        {
            if (specialRoutine != null) { StopCoroutine(specialRoutine); }
            ReleaseVictim();
            Vector3 somewhereOnTheFloor = NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 4f, NavMesh.AllAreas)
                ? hit.position
                : Vector3.zero;
            EndSpecial(somewhereOnTheFloor);
        }

        // The victim stays in his hold until he throws or releases them.
        private void GrabVictim(PlayerControllerB player, Hold hold = Hold.Spine)
        {
            holdMode = hold;
            holdTime = 0f;
            holdFrom = player.transform.position;
            inSpecialAnimationWithPlayer = player;
            player.inSpecialInteractAnimation = true;
            player.inAnimationWithEnemy = this;
            // The elevator and ship-room flags are cleared while he carries the victim.
            player.isInElevator = false;
            player.isInHangarShipRoom = false;
        }

        private void ReleaseVictim()
        {
            foreach (PlayerControllerB held in new[] { inSpecialAnimationWithPlayer, pinnedPlayer })
            {
                // A player already taken by another enemy is not released from that enemy's hold.
                if (held != null && held.inAnimationWithEnemy == this)
                {
                    held.inSpecialInteractAnimation = false;
                    held.inAnimationWithEnemy = null;
                }
            }
            inSpecialAnimationWithPlayer = null;
            pinnedPlayer = null;
            // The hold mode goes back to the default so a stale face or hands hold cannot carry
            // over.
            holdMode = Hold.Spine;
        }

        public override void OnDestroy()
        {
            // A despawn mid-move must still release the victim, or they would stay stuck in the
            // animation.
            ReleaseVictim();
            base.OnDestroy();
        }

        // --- Two footstep sources, alternating, so the previous step fades out under the next ---
        private readonly AudioSource[] stepSources = new AudioSource[2];
        private int stepSourceIndex;
        private const float StepTailFade = 0.6f;

        private void SetUpAudio()
        {
            // Everything he plays goes through the game's SFX group, when there is one.
            var sfxGroup = SoundManager.Instance?.diageticMixer?.FindMatchingGroups("SFX").FirstOrDefault();

            farSource = new GameObject("FarRumble").AddComponent<AudioSource>();
            farSource.transform.SetParent(transform, false);
            farSource.spatialBlend = 0f; // a rumble from nowhere in particular
            farSource.playOnAwake = false;
            farSource.dopplerLevel = 0f;

            // The voice lines copy the creature's voice source, so they carry like it.
            var lines = Instantiate(creatureVoice.gameObject, creatureVoice.transform.parent);
            lines.name = "VoiceLines";
            lineSource = lines.GetComponent<AudioSource>();
            lineSource.Stop();
            lineSource.clip = null;
            lineSource.loop = false;
            lineSource.playOnAwake = false;
            lineSource.volume = 1f;
            // Voice lines fade out by 32 m.
            lineSource.maxDistance = 32f;
            for (int i = 0; i < stepSources.Length; i++)
            {
                // The footsteps copy the creature's SFX source.
                var steps = Instantiate(creatureSFX.gameObject, creatureSFX.transform.parent);
                steps.name = "Footsteps" + i;
                stepSources[i] = steps.GetComponent<AudioSource>();
                stepSources[i].Stop();
                stepSources[i].clip = null;
                stepSources[i].loop = false;
                stepSources[i].playOnAwake = false;
            }
            foreach (var source in new[] { creatureSFX, creatureVoice, farSource, lineSource, stepSources[0], stepSources[1] })
            {
                if (sfxGroup != null) { source.outputAudioMixerGroup = sfxGroup; }
            }
        }
        // --- Tremors ---------------------------------------------------------------------
        // The local player feels him only on the same side of the doors; inside the building
        // there is always a little.
        private float TremorAtLocalPlayer(out float distance)
        {
            distance = float.MaxValue;
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            // Nothing is felt across the building's doors: the player's inside flag must match
            // his.
            if (player == null || player.isPlayerDead || player.isInsideFactory == isOutside) { return 0f; }
            distance = Vector3.Distance(player.transform.position, transform.position);
            float range = Mathf.Max(1f, Plugin.BoundConfig.TremorRange.Value);
            // The falloff is eased. For example, at half the range the strength is 0.5^1.5 ≈ 0.35.
            float curve = Mathf.Pow(Mathf.Clamp01(1f - distance / range), 1.5f);
            // Inside the building there is always a faint tremor of at least 0.04.
            return isOutside ? curve : Mathf.Max(BuildingTremorFloor, curve);
        }

        // A tremor for the local player, with the far rumble at middle distance. Returns the
        // distance read, so callers can tell a big shake from a small one.
        private float Quake(float weight)
        {
            float strength = TremorAtLocalPlayer(out float distance);
            if (strength <= 0f) { return distance; }

            OmshaqCamera.AddTremor(strength * weight);
            // The rumble plays only between 15 and 35 m, fading from full at 15 to zero at 35. For
            // example, at 25 m it is 0.5.
            if (distance is > FarRumbleFrom and < FarRumbleTo && farRumbleClip != null)
            {
                float far = 1f - ((distance - FarRumbleFrom) / (FarRumbleTo - FarRumbleFrom));
                farSource.pitch = UnityEngine.Random.Range(0.85f, 1.05f);
                farSource.PlayOneShot(farRumbleClip, Mathf.Clamp01(0.45f * strength * weight * far));
            }
            return distance;
        }

        // --- Footsteps: heavy, heard by enemies, felt by players ------------------------------
        public void PlayFootstep()
        {
            // Animation events closer than 0.15 s together count as one step.
            if (stompClips == null || stompClips.Length == 0 || timeSinceFootstep < 0.15f) { return; }
            timeSinceFootstep = 0f;
            AudioClip clip = stompClips[UnityEngine.Random.Range(0, stompClips.Length)];
            bool running = animRunning;

            stepSourceIndex = 1 - stepSourceIndex; // alternate which AudioSource rings
            var source = stepSources[stepSourceIndex];
            source.Stop();
            source.clip = clip;
            source.volume = running ? 0.7f : 0.55f;
            source.pitch = UnityEngine.Random.Range(0.9f, 1.05f);
            source.Play();
            WalkieTalkie.TransmitOneShotAudio(source, clip, 0.55f);
            // Enemies hear steps from 25 m running and 18 m walking, under the same noise id that
            // DetectNoise ignores for passing on, and from his own spot.
            RoundManager.Instance.PlayAudibleNoise(transform.position, running ? 25f : 18f, 0.6f, 0, false, OwnFootstepNoiseId);

            float distance = Quake(running ? 1f : 0.7f);
            if (!Plugin.BoundConfig.FootstepScreenShake.Value) { return; }
            // Quake returns float.MaxValue when nothing is felt, so this only shakes a player on
            // his side of the doors and within 6 m.
            if (running && distance < 6f) { HUDManager.Instance.ShakeCamera(ScreenShakeType.Small); }
        }

        // --- Net-visible reaction --------------------------------------------------------
        [ClientRpc]
        public void GrowlClientRpc()
        {
            creatureVoice.PlayOneShot(growlClip);
        }

        // Hits after death are ignored.
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            if (isEnemyDead) { return; }
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            // enemyHP is lowered on every client, so each keeps its own count. Only the owner acts
            // on zero.
            enemyHP -= force;
            creatureVoice.PlayOneShot(growlClip, 0.8f);
            // The owner kills him, and the death show runs from KillEnemy on every client.
            if (enemyHP <= 0 && IsOwner)
            {
                KillEnemyOnOwnerClient();
                return;
            }
            // Whoever hits him becomes the target.
            if (IsOwner && playerWhoHit != null && PlayerIsTargetable(playerWhoHit, false, false, true))
            {
                if (currentBehaviourStateIndex == (int)State.Roaming)
                {
                    BeginChase(playerWhoHit);
                }
                else if (currentBehaviourStateIndex == (int)State.Chasing && targetPlayer != playerWhoHit)
                {
                    TurnOn(playerWhoHit); // already going: the hit's who he's after now
                }
            }
        }

        // --- Death: stagger, swell on the spine, a nuke in his chest ---
        public override void KillEnemy(bool destroy = false)
        {
            // The base call runs first so isEnemyDead is set before the routines below check it.
            base.KillEnemy(destroy);
            if (destroy) { return; } // destroyed outright: no death show
            // The running move is stopped and its victim released before the death show takes
            // over.
            if (specialRoutine != null) { StopCoroutine(specialRoutine); specialRoutine = null; }
            ReleaseVictim();
            SetExpression(0f, 0f);
            SetBloodDrip(false);
            lineSource.Stop();
            // A queued kill line will never play, so the flag is cleared for good.
            killLinePending = false;
            if (NavMesh.SamplePosition(transform.position, out var hit, 4f, NavMesh.AllAreas))
            {
                transform.position = hit.position; // the fall can leave him hanging above the floor
            }
            serverPosition = transform.position;
            // Without this the Animator stops while off screen and the death clip falls out of
            // step with the burst timer.
            creatureAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate; // keeps going while unwatched
            StartCoroutine(DeathRoutine());
        }

        private IEnumerator DeathRoutine()
        {
            float timeDead = 0f;
            bool staggered = false, spoke = false, swelling = false;
            swellBone = FindBone(creatureAnimator.transform, SwellBone);
            var block = new MaterialPropertyBlock();
            float phase = 0f;
            // One of the last words, at random - seeded, so everyone hears the same one.
            AudioClip lastWords = deathLineClips[new Random(StartOfRound.Instance.randomMapSeed + (int)NetworkObjectId + 7767)
                .Next(deathLineClips.Length)];
            // A clip longer than 8 s gives a negative start and plays on the first frame.
            float speakAt = BurstTime - lastWords.length; // ending where the burst is

            while (timeDead < BurstTime)
            {
                timeDead += Time.deltaTime;
                if (!spoke && timeDead >= speakAt) { spoke = true; PlayLine(lastWords); }
                if (!staggered && timeDead >= DeathStagger)
                {
                    staggered = true;
                    creatureSFX.PlayOneShot(deathThudClip, 0.45f);
                    Quake(0.6f);
                }
                if (!swelling && timeDead >= SwellStart)
                {
                    swelling = true;
                    creatureSFX.PlayOneShot(deathSwellClip); // the swell's scream, running till the bang
                }
                if (swelling)
                {
                    // The swell runs from 2 s to 8 s. Scale 1.5 at its end; the ^1.6 keeps it slow
                    // at first. For example, halfway it is about 1.16.
                    float t = Mathf.Clamp01((timeDead - SwellStart) / (BurstTime - SwellStart));
                    upperSwell = 1f + ((SwellScale - 1f) * Mathf.Pow(t, 1.6f));
                    // The pulse rate climbs from 0.8 to 6 Hz; the phase is accumulated so the rate
                    // can change without a jump.
                    phase += Time.deltaTime * Mathf.Lerp(PulseRateFrom, PulseRateTo, t * t) * Mathf.PI * 2f;
                    // A sin² glow, quickening and brightening as the swell grows.
                    float pulse = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(phase), 2f) * (0.3f + (1f - 0.3f) * t);
                    block.SetColor("_EmissiveColor", PulseColor * pulse);
                    block.SetFloat("_EmissiveExposureWeight", 0f); // he's the source, not lit by it
                    // The same property block goes on every skinned renderer, so the whole body
                    // glows together.
                    foreach (var bodyRenderer in skinnedMeshRenderers) { bodyRenderer.SetPropertyBlock(block); }
                }
                yield return null;
            }

            Burst();
            // The server despawns him once the burst has played out.
            if (IsServer)
            {
                // Only the server waits and then despawns; clients are left to the network
                // despawn.
                yield return new WaitForSeconds(DespawnAfterBurst);
                if (NetworkObject != null && NetworkObject.IsSpawned) { NetworkObject.Despawn(); }
            }
        }

        // The burst: the body vanishes, a nuke goes off in his chest, and the blast hurts
        // players and enemies nearby, less through cover.
        private void Burst()
        {
            lineSource.Stop();
            // The blast centre is 0.5 m above the hold point's parent.
            Vector3 chest = holdPoint.parent.position + Vector3.up * 0.5f;
            foreach (var piece in creatureAnimator.GetComponentsInChildren<Renderer>()) { piece.enabled = false; }
            if (nukePrefab != null)
            {
                // Every client spawns its own nuke locally with the same id.
                var nuke = OmshaqNuke.Spawn(nukePrefab, chest, (int)NetworkObjectId, creatureSFX.outputAudioMixerGroup);
                // The legs are left standing as remains.
                if (skinnedMeshRenderers.Length > 0)
                {
                    nuke.LeaveLegs(skinnedMeshRenderers[0], remainsMaterial, transform.position.y,
                        StartOfRound.Instance.randomMapSeed + (int)NetworkObjectId * 7919);
                }
            }
            RoundManager.Instance.PlayAudibleNoise(chest, 60f, 1f, 0, false, 5468);

            var config = Plugin.BoundConfig;
            // The hurt radius is always at least 0.1 m beyond the kill radius, so the
            // interpolation below never divides by zero.
            float killRadius = config.BlastKillRadius.Value, hurtRadius = Mathf.Max(killRadius + 0.1f, config.BlastDamageRadius.Value);

            var local = GameNetworkManager.Instance.localPlayerController;
            if (local != null && !local.isPlayerDead && local.isPlayerControlled)
            {
                Vector3 away = local.transform.position - chest;
                float dist = away.magnitude;
                // Standing right at the blast centre pushes straight up.
                away = dist > 0.01f ? away / dist : Vector3.up;
                // Head, chest, feet and both sides: how much of the player the blast can reach.
                Vector3 head = local.gameplayCamera.transform.position;
                // Five points on the player: head, chest, feet and both sides.
                float exposure = Exposure(chest, head, local.transform.position + Vector3.up * 1.1f,
                    local.transform.position + Vector3.up * 0.2f,
                    local.transform.position + Vector3.up * 1.1f + local.transform.right * 0.35f,
                    local.transform.position + Vector3.up * 1.1f - local.transform.right * 0.35f);
                float shielded = Shielded(exposure);

                // Inside the kill radius only more than half exposed dies; more cover drops to
                // heavy damage.
                if (dist < killRadius && exposure >= ExposedToDie)
                {
                    local.KillPlayer(away * 35f + Vector3.up * 12f, spawnBody: true, CauseOfDeath.Blast);
                }
                else if (dist < hurtRadius)
                {
                    // t runs 0 at the kill edge to 1 at the hurt edge, and damage lerps from the
                    // maximum to 5. For example, halfway with max 60 gives 32.5.
                    float t = dist < killRadius ? 0f : (dist - killRadius) / (hurtRadius - killRadius);
                    // A shielded player inside the kill radius takes 100 times the shield factor.
                    // For example, fully covered gives 30.
                    float wanted = dist < killRadius ? 100f : Mathf.Lerp(config.BlastMaxDamage.Value, BlastEdgeDamage, t);
                    // At least 1 damage inside the hurt radius, however shielded.
                    int damage = Mathf.Max(1, Mathf.RoundToInt(wanted * shielded));
                    local.DamagePlayer(damage, true, true, CauseOfDeath.Blast, 0, false, away * 20f * (1f - t) * shielded);
                    local.externalForceAutoFade += (away + Vector3.up * 0.3f) * 18f * (1f - t) * shielded;
                }

                if (!local.isPlayerDead)
                {
                    HUDManager.Instance.ShakeCamera(dist < hurtRadius ? ScreenShakeType.VeryStrong : dist < hurtRadius * 2f ? ScreenShakeType.Big : ScreenShakeType.Long);
                    if (local.isInsideFactory)
                    {
                        OmshaqCamera.AddTremor(Mathf.Clamp(1.6f - (dist / 40f), 0.25f, 1.6f));
                    }
                }
            }

            // The server applies the blast to other enemies, scaled by their exposure.
            if (IsServer)
            {
                // The list is copied first, since hits can kill enemies and change it during the
                // loop.
                foreach (var enemy in RoundManager.Instance.SpawnedEnemies.ToArray())
                {
                    if (enemy == null || enemy == this || enemy.isEnemyDead) { continue; }
                    float dist = Vector3.Distance(enemy.transform.position, chest);
                    if (dist >= hurtRadius) { continue; }
                    float exposure = Exposure(chest, enemy.transform.position + Vector3.up * 0.5f,
                        enemy.transform.position + Vector3.up * 1.5f);
                    // Other enemies take 20 in the kill zone when exposed, up to 20 scaled by
                    // cover inside it, and up to 3 beyond it.
                    int damage = dist < killRadius && exposure >= ExposedToDie
                        ? 20
                        : Mathf.Max(1, Mathf.RoundToInt((dist < killRadius ? 20f : 3f) * Shielded(exposure)));
                    // This is called on the server only, so each enemy is hit once.
                    enemy.HitEnemyOnLocalClient(damage, enemy.transform.position - chest);
                }
            }
        }

        private static Transform FindBone(Transform root, string name)
        {
            // Inactive children are searched too; the first match by name wins.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name) { return t; }
            }
            return null;
        }

        // The share of the points the center reaches without hitting anything solid.
        private static float Exposure(Vector3 center, params Vector3[] points)
        {
            int clear = 0;
            foreach (var p in points)
            {
                if (!Physics.Linecast(center, p, OmshaqNuke.Solid, QueryTriggerInteraction.Ignore))
                {
                    clear++;
                }
            }
            // With no points this divides zero by zero and gives NaN; every caller passes at least
            // two.
            return (float)clear / points.Length;
        }

        // Waves round a wall, but thinner: full strength through air, this fraction through stone.
        private static float Shielded(float exposure)
        {
            // For example, 0.4 exposure gives 0.4 + 0.6 × 0.3 = 0.58.
            return exposure + (1f - exposure) * BlastThroughCover;
        }
        // --- Hearing: each client hears locally; non-owners pass what they hear to the server ---
        private const float LoudEnoughToHear = 0.5f;
        private const int VoiceNoiseId = 75;
        private const float ShoutLoudness = 0.75f;
        private const int FootstepNoiseId = 7;
        private const int OwnFootstepNoiseId = 6;
        private const float PassOnGap = 0.25f;

        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
            // His own steps, and anything past the configured hearing range, are ignored before loudness is checked.
            if (isEnemyDead || (noiseID == OwnFootstepNoiseId && noisePosition == transform.position)
                || Vector3.Distance(transform.position, noisePosition) > Plugin.BoundConfig.HearingRange.Value)
            {
                return;
            }
            // A voice needs 0.75 loudness, anything else 0.5.
            if (noiseLoudness < (noiseID == VoiceNoiseId ? ShoutLoudness : LoudEnoughToHear)) { return; } // voices must be louder

            if (IsOwner)
            {
                Hear(noisePosition);
            }
            else if (noiseID != FootstepNoiseId && noiseID != OwnFootstepNoiseId && Time.time - lastPassedOn > PassOnGap) // footsteps aren't passed on
            {
                lastPassedOn = Time.time;
                HeardNoiseServerRpc(noisePosition);
            }
        }


        [ServerRpc(RequireOwnership = false)]
        public void HeardNoiseServerRpc(Vector3 position)
        {
            Hear(position);
        }

        private void Hear(Vector3 position)
        {
            // Only a roaming, living, indoor one heeds noises; during a chase they are ignored.
            if (isEnemyDead || isOutside || inSpecialAnimation || currentBehaviourStateIndex != (int)State.Roaming) { return; }
            investigating = true;
            investigatePosition = position;
            investigateLingerTimer = InvestigateLinger;
            // A noise cuts any pause short.
            roamPauseTimer = 0f; // a pause means "nothing here" - this draws him over
            StopSearch(currentSearch);
            SetDestinationToPosition(position);
        }

        private bool investigating;
        private Vector3 investigatePosition;
        private float investigateLingerTimer;
        private float lastPassedOn;
        private const float InvestigateSpeedFactor = 2f, InvestigateLinger = 4f, InvestigateArrive = 1.5f;
        // --- Investigating what he heard: a run to the spot, a look, then back to roaming ---
        // Returns the speed to move at, or -1 if he isn't heeding anything at all.
        private float UpdateInvestigating()
        {
            if (!investigating) { return -1f; }

            // A path that was dropped or could not be made also counts as arrived, so he never
            // waits forever on an unreachable spot.
            bool arrived = Vector3.Distance(transform.position, investigatePosition) < InvestigateArrive
                || (!agent.pathPending && !agent.hasPath);
            if (!arrived)
            {
                // He runs to the noise at twice roaming speed.
                return Plugin.BoundConfig.RoamSpeed.Value * InvestigateSpeedFactor;
            }

            investigateLingerTimer -= AIIntervalTime;
            // He lingers for 4 s, then searches around the spot.
            if (investigateLingerTimer <= 0f)
            {
                investigating = false;
                roamWalkTimer = RandomRange(RoamWalkMin, RoamWalkMax);
                StartSearch(investigatePosition);
            }
            return 0f; // eyeballing the spot
        }

        // --- Outside ------------------------------------------------------------------------
        private const float LookAroundTime = 1.6f;

        // Near the ship's inner room (its bounds grown by a margin) he crouches, and he is up
        // again once clear of it.
        private void UpdateOutsideLook()
        {
            lookAroundTimer -= Time.deltaTime;
            bool insideShip = false;
            if (isOutside && StartOfRound.Instance != null && StartOfRound.Instance.shipInnerRoomBounds != null)
            {
                var headroom = StartOfRound.Instance.shipInnerRoomBounds.bounds;
                // Expand takes the total size, so this grows each side by CrouchMargin (2.5 m).
                headroom.Expand(CrouchMargin * 2f);
                insideShip = headroom.Contains(transform.position);
                // The log line is written only on the first time he is actually inside the room,
                // not just in the margin.
                if (!loggedShip && StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(transform.position))
                {
                    loggedShip = true;
                    Plugin.Logger.LogInfo($"Omshaq is squeezing into the ship (room {StartOfRound.Instance.shipInnerRoomBounds.bounds.size.y:F1} m tall).");
                }
            }
            if (insideShip != crouching)
            {
                crouching = insideShip;
                creatureAnimator.SetBool(CrouchingId, crouching);
            }
        }

        // If the target went through a door shortly after being seen, follow through the
        // nearest one.
        private bool TryFollowThroughDoor()
        {
            if (!Plugin.BoundConfig.FollowOutside.Value || targetPlayer == null || targetPlayer.isPlayerDead
                || targetPlayer.isInsideFactory != isOutside || timeSinceSawTarget > FollowSeenWithin)
            {
                return false;
            }
            // The door must be within 8 m of where they were last seen.
            doorToUse = NearestDoor(lastSeenTargetPosition, FollowDoorRadius);
            return doorToUse != null;
        }

        // Outside with nobody in sight he walks back to the nearest entrance.
        private void UpdateGoingBackIn()
        {
            PlayerControllerB player = CheckLineOfSightForPlayer(SpotAngle, (int)SpotRange, SpotProximity);
            if (player != null && PlayerIsTargetable(player, false, false, true))
            {
                doorToUse = null;
                BeginChase(player);
                return;
            }

            // Zero radius means no limit: the nearest matching door anywhere.
            if (doorToUse == null) { doorToUse = NearestDoor(transform.position, 0f); }
            EaseSpeed(ReturnSpeed);
            WalkToDoor();
        }

        private EntranceTeleport NearestDoor(Vector3 near, float radius)
        {
            EntranceTeleport best = null;
            float bestDistance = radius > 0f ? radius : float.MaxValue;
            foreach (var door in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                // Only doors leading the way he needs to go: into the building from outside, out
                // from inside.
                if (door.isEntranceToBuilding != isOutside || door.entrancePoint == null) { continue; }
                // A door with no linked exit is skipped.
                if (door.exitScript == null && !door.FindExitPoint()) { continue; } // unlinked
                float distance = Vector3.Distance(near, door.entrancePoint.position);
                if (distance < bestDistance) { best = door; bestDistance = distance; }
            }
            return best;
        }

        private void WalkToDoor()
        {
            if (doorToUse == null) { return; }
            Vector3 front = doorToUse.entrancePoint.position;
            SetDestinationToPosition(front);
            // The cooldown uses realtime, the same clock GoThroughDoor stamps, so he cannot bounce
            // straight back within 3 s.
            if (Vector3.Distance(transform.position, front) < DoorReach && Time.realtimeSinceStartup - lastDoorTime > DoorCooldown)
            {
                Vector3 onTheOtherSide = doorToUse.exitScript.entrancePoint.position;
                bool outside = !isOutside;
                // The door is cleared before moving, so the next interval picks a new goal on the
                // far side.
                doorToUse = null;
                GoThroughDoor(onTheOtherSide, outside); // here at once, on the others through the RPC
                // The owner moves first and then tells the server, which relays to the others.
                GoThroughDoorServerRpc(onTheOtherSide, outside);
            }
        }


        [ServerRpc]
        public void GoThroughDoorServerRpc(Vector3 to, bool outside)
        {
            GoThroughDoorClientRpc(to, outside);
        }
        [ClientRpc]
        public void GoThroughDoorClientRpc(Vector3 to, bool outside)
        {
            if (IsOwner) { return; } // the owner already went through
            GoThroughDoor(to, outside);
        }


        // Moving through a door: the owner goes at once, the others when the RPC arrives.
        private void GoThroughDoor(Vector3 to, bool outside)
        {
            lastDoorTime = Time.realtimeSinceStartup;
            Vector3 onTheNavmesh = RoundManager.Instance.GetNavMeshPosition(to);

            if (IsOwner)
            {
                // The agent is toggled around the jump so it does not try to walk the gap.
                agent.enabled = false;
                transform.position = onTheNavmesh;
                agent.enabled = true;
            }
            else
            {
                transform.position = onTheNavmesh;
            }
            serverPosition = onTheNavmesh;
            previousPosition = onTheNavmesh; // no phantom sprint when the new spot reads zero

            SetEnemyOutside(outside);
            // The door sound plays at any exit within 3 m of where he arrives.
            foreach (var door in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (door.isEntranceToBuilding == outside && door.entrancePoint != null && door.entrancePointAudio != null && door.doorAudios != null
                    && door.doorAudios.Length > 0 && Vector3.Distance(door.entrancePoint.position, to) < 3f)
                {
                    door.entrancePointAudio.PlayOneShot(door.doorAudios[UnityEngine.Random.Range(0, door.doorAudios.Length)]);
                }
            }

            if (outside)
            {
                // Every client sets the pause, but only the owner's interval checks it.
                lookAroundTimer = LookAroundTime;
                creatureAnimator.SetTrigger(LookAroundId);
            }

            if (!IsOwner) { return; }

            if (currentBehaviourStateIndex == (int)State.Chasing && targetPlayer != null)
            {
                timeSinceSawTarget = 0f; // the trail knows where to go now
                lastSeenTargetPosition = targetPlayer.transform.position;
            }
            else if (!outside)
            {
                // Back inside and not chasing, he searches around the door.
                StartSearch(transform.position);
            }
        }
    }
}

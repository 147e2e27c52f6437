/*
 * Runs a hostile creature whose owner decides everything while every client mirrors it. On the
 * owner, the AI interval drives a state machine: roaming or investigating noises, a short spotted
 * pause, then a timed rush. The rush ends in either a chomp that kills the target or a tongue grab
 * that carries the player toward a chosen navmesh spot, preferably beside a drop, before letting
 * go. Each decision is sent as a client RPC that starts a coroutine, which freezes the body, pins
 * the victim each LateUpdate and restores navigation when it ends. Non-owners never path
 * themselves; they replay the owner's buffered position and yaw messages. Health drops only on
 * hits judged from behind, and death plays a last line, a tremble and a burst that throws syringe
 * items and damages the nearby local player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

namespace Zenvatro;

public partial class ZenvatroAI : EnemyAI
{
    // --- Part references ---

    public Transform facePoint;            // the snapping maw on the face (attack focus)
    public Transform modelRoot;            // the skinned model; mover for hover and death
    /// <summary>
    /// Its Length is driven by the grab and release coroutines, SetWrap coils it around the held
    /// player every LateUpdate, and Clear resets it whenever the creature lets go.
    /// </summary>
    public TongueRig tongue;

    public SkinnedMeshRenderer face;       // Grin blendshape + Skin material

    public AudioClip biteClip;
    /// <summary>Tongue coiling around the victim.</summary>
    public AudioClip tongueWrapClip;
    /// <summary>Chin on the deck at the end of the dying thrash.</summary>
    public AudioClip deathThudChin;
    /// <summary>The body drops on its side.</summary>
    public AudioClip deathThudSide;
    /// <summary>Played under the death burst.</summary>
    public AudioClip burstRumble;
    /// <summary>
    /// Plays lines on each machine; Update sets its mouthShare from the state every frame, and the
    /// owner uses Length(line) to know how long a line keeps the voice busy.
    /// </summary>
    public ZenvatroVoice voice;
    /// <summary>Inactive template, copied at burst time.</summary>
    public GameObject burstTemplate;
    /// <summary>
    /// SpawnSyringes uses ghkSyringe for model parts whose name contains GHK and retaSyringe for
    /// every other part named Syringe_.
    /// </summary>
    public Item retaSyringe;
    public Item ghkSyringe;

    public const float Size = 2f;
    public const float ModelScale = 1.2658228f;
    /// <summary>
    /// Resting local height of modelRoot; LateUpdate rewrites the local position each frame as this
    /// plus the current carry lift.
    /// </summary>
    public const float HoverHeight = 1.4101266f;

    /// <summary>
    /// Seconds after death until the chin thud; DeathThuds then waits DeathSideHit minus this, so
    /// the side thud lands 0.93 s after death.
    /// </summary>
    const float DeathChinHit = 0.43333334f;
    const float DeathSideHit = 0.93333334f;
    const float DeathThudSideVolume = 0.8f;
    const float DeathBlend = 0.1f;
    /// <summary>
    /// The bite sound plays BiteLeadIn before this (at about 0.44 s), the kill lands at 0.53 s, and
    /// ChompRoutine ends at ChompEndTime, 1.6 s after it starts.
    /// </summary>
    const float ChompKillTime = 0.53333336f;
    const float ChompEndTime = 1.6f;
    const float GrabJawOpen = 0.2f;
    /// <summary>
    /// The roaming sight cone is 45 degrees either side; a rush widens it to RushSightHalfAngle and
    /// multiplies the configured range by RushSightFactor.
    /// </summary>
    const float SightHalfAngle = 45f;
    const int SightProximity = 2;
    /// <summary>
    /// Voice noises (VoiceNoiseId) must reach ShoutingLoudness and are ignored if voice attraction
    /// is off; every other noise needs LoudEnough. Footstep ids are never passed on from
    /// non-owners.
    /// </summary>
    const float LoudEnough = 0.5f;
    const int VoiceNoiseId = 75;
    const float ShoutingLoudness = 0.65f;
    const int FootstepNoiseId = 7;
    const int OwnFootstepNoiseId = 6;
    /// <summary>
    /// Minimum seconds between noise reports a non-owner sends to the host, so a burst of sounds
    /// becomes one RPC.
    /// </summary>
    const float PassOnGap = 0.25f;
    const float ListenCooldown = 2f;
    const float InvestigateLinger = 3f;
    const float InvestigateSpeedFactor = 1.4f;
    const float SpotPause = 0.4f;
    const float SpotTurnRate = 360f;
    /// <summary>
    /// Seconds a rushing creature may lose sight of its target before giving up, counted in AI
    /// intervals.
    /// </summary>
    const float GiveUpUnseen = 1f;
    /// <summary>
    /// FaceFront plus the configured GrabReach gives AttackReach, the flat distance at which a
    /// visible rush target is attacked.
    /// </summary>
    const float FaceFront = 1.2025316f;
    const float RushSightHalfAngle = 70f;
    const float RushSightFactor = 1.5f;
    /// <summary>
    /// A chomp pulls the victim to this distance; a grab keeps the victim where they stood, clamped
    /// between GrabMinDistance and GrabMaxDistance.
    /// </summary>
    const float ChompDistance = 2.0025315f;
    const float GrabMinDistance = 3.0025315f;
    const float GrabMaxDistance = 3.8025315f;
    /// <summary>
    /// Seconds the held player takes to slide from where they stood to the hold point, eased with
    /// SmoothStep.
    /// </summary>
    const float HoldEaseIn = 0.25f;
    /// <summary>
    /// The tongue coil is centred ChestHeight plus half of WrapDrop above the held player, with
    /// this radius, WrapTurns turns and WrapDrop of vertical spread.
    /// </summary>
    const float ChestHeight = 1.2f;
    const float WrapRadius = 0.45f;
    const float WrapTurns = 1.5f;
    const float WrapDrop = 0.22f;
    const float TongueShootTime = 0.45f;
    const float TongueRetractTime = 0.35f;
    /// <summary>
    /// The carried player is raised this far; LateUpdate eases lift at CarryLift / LiftEaseTime =
    /// 0.5 m per second.
    /// </summary>
    const float CarryLift = 0.5f;
    const float LiftEaseTime = 1f;
    /// <summary>
    /// Seconds added to path length divided by carry speed to get the carry time limit.
    /// </summary>
    const float CarryTimeSpare = 4f;
    const float ArriveDistance = 1.5f;
    /// <summary>
    /// While carrying, the victim is kept CarryWallClearance short of any wall hit ahead, but never
    /// closer than CarryClosest, and the hold grows back at CarryLetOutSpeed m/s once the wall is
    /// gone.
    /// </summary>
    const float CarryWallClearance = 0.5f;
    const float CarryClosest = 1.6025316f;
    const float CarryLetOutSpeed = 3f;
    /// <summary>
    /// FindDrop probes LedgeProbe metres out from a spot and counts it as a drop when nothing is
    /// found within LedgeDepth metres straight down.
    /// </summary>
    const float LedgeDepth = 6f;
    const float LedgeProbe = 1.6f;
    /// <summary>
    /// MoveOn samples spots between these distances and walks to the one farthest from a given
    /// point.
    /// </summary>
    const float MoveOnMin = 8f;
    const float MoveOnMax = 15f;
    const float HeldViewDrop = 0.56962025f;
    const float HeldViewFov = 80f;
    /// <summary>
    /// Minimum seconds between whack presses a held client sends.
    /// </summary>
    const float WhackGap = 0.35f;
    const float WhackJoltAngle = 12f;
    const float WhackJoltTime = 0.25f;
    const float WhackVolume = 0.9f;
    const string UseActionName = "ActivateItem";
    /// <summary>
    /// Grin rises 0 to 1 in 0.2 s and falls back in 0.5 s.
    /// </summary>
    const float GrinOnRate = 5f;
    const float GrinOffRate = 2f;
    const float TongueWrapVolume = 0.9f;
    const float BiteLeadIn = 0.09f;
    /// <summary>
    /// Mouth share used while rushing or dead; during attacks it is 0 and otherwise 1.
    /// </summary>
    const float OpenJawMouthShare = 0.5f;
    const float HurtFlashTime = 0.4f;
    /// <summary>
    /// The rumble starts RumbleLead seconds before the burst, and the burst comes BurstAfterLine
    /// seconds after the final line ends.
    /// </summary>
    const float BurstAfterLine = 0.15f;
    const float RumbleLead = 1.2f;
    /// <summary>
    /// Tremble amplitude in metres and degrees at full ramp, and the speed at which the Perlin
    /// noise is walked.
    /// </summary>
    const float TrembleMove = 0.025f;
    const float TrembleTurn = 1.2f;
    const float TrembleRate = 22f;
    /// <summary>
    /// Each syringe gets a random horizontal speed, upward speed and tumble rate from these ranges.
    /// </summary>
    const float ThrowOutMin = 2f;
    const float ThrowOutMax = 3.5f;
    const float ThrowUpMin = 2f;
    const float ThrowUpMax = 3.5f;
    const float TumbleMin = 300f;
    const float TumbleMax = 800f;

    /// <summary>
    /// Index of the Grin blend shape, found in Start; -1 leaves the grin unapplied.
    /// </summary>
    int grinShape = -1;

    // --- Perception, communication, attack ---

    System.Random enemyRandom;
    /// <summary>
    /// Start far in the past so the first listen and the first whack are never blocked by their
    /// cooldowns.
    /// </summary>
    float lastListen = -99f;
    float lastWhackSent = -99f;
    /// <summary>
    /// Starts at -1 so the PassOnGap check passes on the first noise.
    /// </summary>
    float lastPassedOn = -1f;
    /// <summary>
    /// Player currently pinned by a chomp or grab, set by Hold and cleared by ReleaseVictim;
    /// LateUpdate moves them every frame while it is set.
    /// </summary>
    PlayerControllerB victim;
    Vector3 holdFrom;                      // where the victim stood when entering the animation
    /// <summary>
    /// Horizontal distance in front of the body where a chomp or grab holds the victim before
    /// carrying begins.
    /// </summary>
    float holdDistance;
    /// <summary>
    /// Seconds since Hold, driving the HoldEaseIn slide.
    /// </summary>
    float holdTime;
    float carryDistance;                   // measured the instant the tongue connects
    float carryHeld;                       // smoothed so the collapse into a wall never pops
    float lift;                            // eased on every machine — the victim is hung off the root
    /// <summary>
    /// Lift goal: CarryLift once the tongue connects, 0 on release or let-go.
    /// </summary>
    float liftTarget;
    /// <summary>
    /// Current grin weight 0..1, moved toward grinTarget in LateUpdate.
    /// </summary>
    float grin;

    // --- Client motion (clones follow the host's messages, never their own navmesh) ---

    readonly ClientMotion motion = new();
    float motionSentAt = -99f;                 // host: last position message
    Vector3 motionSentPosition;
    float motionSentYaw;
    /// <summary>
    /// Measured speed smoothed toward each frame's value; it feeds the animator's moveSpeed on
    /// every machine.
    /// </summary>
    float smoothedSpeed;

    /// <summary>
    /// Position from the previous Update, used to measure speed on owner and clones alike.
    /// </summary>
    Vector3 previousPosition;

    // --- Timers and per-behaviour data ---

    Vector3 investigatePosition;
    /// <summary>
    /// Seconds left to stand at an investigate spot; Hear resets it to InvestigateLinger.
    /// </summary>
    float lingerTimer;
    /// <summary>
    /// Spotted pause countdown, rush duration, time out of sight, and carry duration, each advanced
    /// in AI intervals.
    /// </summary>
    float spotTimer;
    float rushTimer;
    float unseenTimer;
    float carryTimer;
    float grinTarget;
    /// <summary>The host's knowledge of where the target was last seen.</summary>
    Vector3 lastSeenPosition;
    /// <summary>
    /// Navmesh spot the carry walks to; releasePosition is the probe beside it over a drop, or
    /// Vector3.zero when no drop was found.
    /// </summary>
    Vector3 carryTo;
    Vector3 releasePosition;
    /// <summary>Where the grab happened.</summary>
    Vector3 carryStart;
    /// <summary>
    /// Carry ends when the creature arrives or this many seconds pass, whichever comes first.
    /// </summary>
    float carryTimeLimit;
    /// <summary>
    /// Keeps the release RPC to one per carry, though the interval keeps running until the state
    /// changes.
    /// </summary>
    bool releaseSent;
    /// <summary>
    /// Until this time the creature is Resting and won't spot, attack or react to touches.
    /// </summary>
    float catchAllowedAt;
    /// <summary>Whacks landed by the held player.</summary>
    int whacks;
    /// <summary>0..1 head jolt, decayed in LateUpdate.</summary>
    float whackJolt;
    /// <summary>
    /// Found once for the whole process from the player input actions; null is retried on each
    /// call.
    /// </summary>
    static InputAction useAction;
    /// <summary>
    /// The shovel's hit clips, looked up once for all instances.
    /// </summary>
    static AudioClip[] whackClips;
    /// <summary>
    /// Owner-side time until the current line finishes; SpeakNext and Chatter wait for it.
    /// </summary>
    float speakingUntil;
    /// <summary>
    /// Lines waiting to be spoken on the owner; Say skips a line already queued.
    /// </summary>
    readonly Queue<ZenvatroVoice.Line> sayNext = new();
    /// <summary>The chatter picks from a shuffled round before repeating: last time and this time differ.</summary>
    int lastChatter = -1;
    /// <summary>
    /// Chatter indices not yet used in the current round, refilled when empty.
    /// </summary>
    readonly List<int> chatterLeft = new();
    float nextChatter;
    /// <summary>A chase is either just a chase or "Chase, Barkantooly" back to back. Rolled when it starts, spent by the first bark.</summary>
    bool barkantoolyThisChase;

    // --- Hurt and death ---

    float hurt;
    /// <summary>
    /// One shared silent clip for all instances, built the first time an instance has no death
    /// sound.
    /// </summary>
    static AudioClip silence;
    /// <summary>
    /// Created on first use and reused to write the hurt tint to the skin slot only.
    /// </summary>
    MaterialPropertyBlock hurtBlock;
    /// <summary>
    /// Time the death rumble started; -1 means no tremble.
    /// </summary>
    float rumbleStart = -1f;

    /// <summary>
    /// When set before Start on the owner, Start makes the creature hear this player's position
    /// once and then clears it.
    /// </summary>
    internal PlayerControllerB testHearPlayer;

    // --- Attack state ---

    Coroutine specialRoutine;

    /// <summary>
    /// Animator parameter and state hashes computed once for all instances.
    /// </summary>
    static readonly int MoveSpeedId = Animator.StringToHash("moveSpeed");
    static readonly int RushingId = Animator.StringToHash("rushing");
    static readonly int ListenId = Animator.StringToHash("listen");
    static readonly int FlinchId = Animator.StringToHash("flinch");
    static readonly int ChompId = Animator.StringToHash("chomp");
    static readonly int GrabId = Animator.StringToHash("grab");
    static readonly int ReleaseId = Animator.StringToHash("release");
    static readonly int DeathStateId = Animator.StringToHash("Death");
    static readonly int DeadId = Animator.StringToHash("Dead");

    /// <summary>
    /// Indices into this array are what the chatter rounds shuffle.
    /// </summary>
    static readonly ZenvatroVoice.Line[] ChatterLines = { ZenvatroVoice.Line.Roam, ZenvatroVoice.Line.Barka4 };

    /// <summary>
    /// Hurt flash colours: the glow scales down to black and the base tint fades to white as hurt
    /// decays.
    /// </summary>
    static readonly Color HurtGlow = new Color(0.9f, 0.04f, 0.02f) * 0.35f;
    static readonly Color HurtTint = new Color(1f, 0.25f, 0.22f);
    static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
    static readonly int EmissiveWeightId = Shader.PropertyToID("_EmissiveExposureWeight");
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    /// <summary>The slot in <c>face</c> that carries the Skin material; -1 if the mesh has none.</summary>
    int skinSlot = -1;

    /// <summary>
    /// Converted to and from currentBehaviourStateIndex and sent as ints over RPCs, so each
    /// member's position is its value.
    /// </summary>
    enum State
    {
        Roaming,
        Investigating,
        Spotted,
        Rushing,
        Chomping,
        Grabbing,
        Carrying,
    }

    /// <summary>The model's rest rotation; <see cref="LateUpdate"/> and <see cref="Tremble"/> re-base on it.</summary>
    Quaternion modelRestRotation = Quaternion.identity;

    /// <summary>
    /// Read live from config, so a changed GrabReach takes effect on the next check.
    /// </summary>
    static float AttackReach => FaceFront + Plugin.BoundConfig.GrabReach.Value;

    /// <summary>
    /// With the Conditional attribute, calls to this are removed unless DEBUG is defined when
    /// compiling.
    /// </summary>
    [Conditional("DEBUG")]
    void LogIfDebugBuild(string text)
    {
        Plugin.Logger.LogInfo(text);
    }

    public override void Start()
    {
        base.Start();
        // Both inputs match on every machine for the same enemy, so each machine builds the same
        // sequence.
        enemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex);
        enemyHP = Plugin.BoundConfig.Health.Value;
        // Saved before anything rotates the model, since LateUpdate and Tremble rebuild the
        // rotation from it each frame.
        modelRestRotation = modelRoot.localRotation;
        // First moveSpeed sample = no movement, not the spawn distance.
        previousPosition = transform.position;
        // Sends this creature's unassigned audio sources through the game's SFX group.
        RouteToGameMixer(gameObject);

        // A silent one-sample clip stands in when no death sound is set.
        if (dieSFX == null)
        {
            // 64 samples at 44100 Hz, mono, created only if no earlier instance built it.
            silence ??= AudioClip.Create("ZenvatroSilence", 64, 1, 44100, false);
            dieSFX = silence;
        }

        if (face != null && face.sharedMesh != null)
        {
            grinShape = face.sharedMesh.GetBlendShapeIndex("Grin");
            // FindIndex gives -1 when no material name starts with Zenvatro_Skin, which turns the
            // hurt flash off.
            skinSlot = Array.FindIndex(face.sharedMaterials, m => m != null && m.name.StartsWith("Zenvatro_Skin"));
        }

        currentBehaviourStateIndex = (int)State.Roaming;

        SpawnCap.Recount(enemyType, null);

        // The very first chatter waits, same as every later one.
        nextChatter = Time.time + ChatterGap();

        // The owner starts roaming with a search from the spawn point.
        StartSearch(transform.position);

        // Debug: hand the host a player to hear at spawn.
        if (IsOwner && testHearPlayer != null)
        {
            Hear(testHearPlayer.transform.position);
            testHearPlayer = null;
        }
    }

    /// <summary>
    /// The owner sends motion and, while Spotted, turns to face the target; a non-owner outside
    /// special animations sets its transform from sampled host motion. Then every machine measures
    /// speed, sets mouth share and animator values, and lets go of any victim while stunned.
    /// </summary>
    public override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;

        // The owner's own transform is the source, so only it sends motion and turns during the
        // spotted pause.
        if (IsServer && IsOwner)
        {
            if (!isEnemyDead && NetworkObject.IsSpawned)
                SendMotion();

            if (currentBehaviourStateIndex == (int)State.Spotted && !isEnemyDead)
                FaceTarget(dt);
        }
        else if (!IsOwner && ventAnimationFinished && !inSpecialAnimation && !isEnemyDead && motion.Active)
        {
            // Only yaw is taken from the sample; pitch and roll stay as they are.
            motion.Sample(dt, out Vector3 sampled, out float sampledYaw);
            transform.position = sampled;
            transform.eulerAngles = new Vector3(transform.eulerAngles.x, sampledYaw, transform.eulerAngles.z);
        }

        // Example: moving 0.1 m in a 0.02 s frame measures 5 m/s, and the lerp moves smoothedSpeed
        // 12 percent of the way there (6 × 0.02).
        float measured = dt > 0f ? Vector3.Distance(transform.position, previousPosition) / dt : 0f;
        previousPosition = transform.position;
        smoothedSpeed = Mathf.Lerp(smoothedSpeed, measured, 6f * dt);

        // Open jaw while rushing or dead, closed during attacks so the jaw animation isn't fought,
        // full mouth movement otherwise.
        voice.mouthShare = isEnemyDead || currentBehaviourStateIndex == (int)State.Rushing ? OpenJawMouthShare : InAttack ? 0f : 1f;

        // A dead creature still runs the code above; returning here leaves the animator untouched
        // after KillEnemy set the death state.
        if (isEnemyDead)
        {
            grinTarget = 0f;
            return;
        }

        // Runs every frame so queued lines and chase barks start as soon as the previous line
        // ends.
        if (IsOwner) SpeakNext();

        creatureAnimator.SetFloat(MoveSpeedId, smoothedSpeed);
        creatureAnimator.SetBool(RushingId, currentBehaviourStateIndex == (int)State.Rushing);

        // A stunned creature stands still and drops whatever it holds.
        if (stunNormalizedTimer > 0f)
        {
            agent.speed = 0f;
            if (victim != null || specialRoutine != null) LetGo();
        }
    }

    /// <summary>
    /// Chomping, Grabbing and Carrying; used to refuse new attacks and to pick mouth share and
    /// let-go behaviour.
    /// </summary>
    bool InAttack => currentBehaviourStateIndex == (int)State.Chomping ||
                     currentBehaviourStateIndex == (int)State.Grabbing ||
                     currentBehaviourStateIndex == (int)State.Carrying;

    /// <summary>
    /// Runs after animation on every machine: eases grin, lift and whack jolt onto the model, adds
    /// tremble and the hurt flash, then pins any held victim in front of the body and aims the
    /// local victim's camera.
    /// </summary>
    void LateUpdate()
    {
        float dt = Time.deltaTime;

        // Grin rises at GrinOnRate and falls at GrinOffRate, so it appears faster than it fades.
        grin = Mathf.MoveTowards(grin, grinTarget, (grinTarget > grin ? GrinOnRate : GrinOffRate) * dt);
        if (grinShape >= 0) face.SetBlendShapeWeight(grinShape, grin * 100f);

        // Setting the local position outright every frame is also what keeps the tremble offsets
        // from building up.
        lift = Mathf.MoveTowards(lift, liftTarget, CarryLift / LiftEaseTime * dt);
        modelRoot.localPosition = new Vector3(0f, HoverHeight + lift, 0f);

        // A whack sets the jolt to 1; it falls to 0 in WhackJoltTime and tips the head back up to
        // WhackJoltAngle degrees.
        whackJolt = Mathf.Max(0f, whackJolt - dt / WhackJoltTime);
        modelRoot.localRotation = modelRestRotation * Quaternion.Euler(-WhackJoltAngle * whackJolt, 0f, 0f);

        // Tremble adds on top of the position and rotation just written, so it must follow them.
        if (rumbleStart >= 0f) Tremble(Time.time - rumbleStart);

        if (hurt > 0f && skinSlot >= 0)
        {
            // Fades from 1 to 0 over HurtFlashTime; once it reaches 0 this block stops running and
            // the last write left the colours at their rest values.
            hurt = Mathf.Max(0f, hurt - dt / HurtFlashTime);
            hurtBlock ??= new MaterialPropertyBlock();
            face.GetPropertyBlock(hurtBlock, skinSlot);
            hurtBlock.SetColor(EmissiveColorId, HurtGlow * hurt);
            hurtBlock.SetFloat(EmissiveWeightId, 0f);
            hurtBlock.SetColor(BaseColorId, Color.Lerp(Color.white, HurtTint, hurt));
            face.SetPropertyBlock(hurtBlock, skinSlot);
        }

        // Everything below pins a held victim.
        if (victim == null) return;

        // Letting go when the victim died, left control or was taken by another enemy keeps this
        // creature from moving a player it no longer owns.
        if (victim.isPlayerDead || !victim.isPlayerControlled || victim.inAnimationWithEnemy != this)
        {
            LetGo();
            return;
        }

        holdTime += dt;

        // Forward projected onto the ground, so pitch never tips the hold point up or down.
        Vector3 facing = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        Vector3 targetPosition;

        if (currentBehaviourStateIndex == (int)State.Carrying)
        {
            // The tongue holds its own length unless a wall is in the way.
            float held = carryDistance;
            Vector3 neck = transform.position + Vector3.up * (ChestHeight + lift);
            if (Physics.Raycast(neck, facing, out RaycastHit hit, carryDistance + CarryWallClearance, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                held = Mathf.Max(CarryClosest, hit.distance - CarryWallClearance);

            // Shortening takes effect at once so the victim never clips into a wall, while
            // lengthening is let out at 3 m/s. Example: 3.0 m held drops to 2.0 m on a wall hit,
            // then grows back about 0.05 m per frame at 60 fps.
            carryHeld = held < carryHeld ? held : Mathf.MoveTowards(carryHeld, held, CarryLetOutSpeed * dt);
            targetPosition = transform.position + facing * carryHeld + Vector3.up * lift;
        }
        else
        {
            // During chomp and grab the victim keeps their starting height and slides from
            // holdFrom to the hold point over HoldEaseIn seconds.
            Vector3 target = transform.position + facing * holdDistance;
            target.y = holdFrom.y;
            targetPosition = Vector3.Lerp(holdFrom, target, Mathf.SmoothStep(0f, 1f, holdTime / HoldEaseIn));
        }

        victim.transform.position = targetPosition;

        // Turns the victim to face the creature on the ground plane; a near-zero vector is skipped
        // because LookRotation needs a direction.
        Vector3 faceAt = transform.position - targetPosition;
        faceAt.y = 0f;
        if (faceAt.sqrMagnitude > 0.001f)
            victim.transform.rotation = Quaternion.LookRotation(faceAt);

        // Only the victim's own machine aims their camera and listens for whack presses.
        if (victim == GameNetworkManager.Instance.localPlayerController)
        {
            HeldPlayerCamera.LookAtThisFrame(facePoint.position - Vector3.up * HeldViewDrop, HeldViewFov);
            ListenForWhacks(victim);
        }

        // The coil is redrawn around the moving victim each frame during grab and carry, but not
        // during a chomp.
        if (currentBehaviourStateIndex == (int)State.Grabbing || currentBehaviourStateIndex == (int)State.Carrying)
            tongue.SetWrap(targetPosition + Vector3.up * (ChestHeight + WrapDrop * 0.5f), WrapRadius, WrapTurns, WrapDrop);
    }

    /// <summary>
    /// Owner-side state step, run at each AI interval and skipped while dead, stunned or when all
    /// players are dead.
    /// </summary>
    public override void DoAIInterval()
    {
        base.DoAIInterval();

        if (isEnemyDead || StartOfRound.Instance.allPlayersDead || stunNormalizedTimer > 0f)
            return;

        switch ((State)currentBehaviourStateIndex)
        {
            case State.Roaming:
                agent.speed = Plugin.BoundConfig.RoamSpeed.Value;
                // Finding a player switches to Spotted and skips chatter for this interval.
                if (LookForPlayers()) break;
                Chatter();
                break;

            case State.Investigating:
                agent.speed = Plugin.BoundConfig.RoamSpeed.Value * InvestigateSpeedFactor;
                if (LookForPlayers()) break;
                Chatter();

                // && binds tighter than ||: arriving within ArriveDistance, or having no path and
                // none pending, both count as being there.
                if (Vector3.Distance(transform.position, investigatePosition) < ArriveDistance || !agent.pathPending && !agent.hasPath)
                {
                    agent.speed = 0f; // Stand and listen; retriggers refresh the timer in Hear.
                    lingerTimer -= AIIntervalTime;
                    if (lingerTimer <= 0f) GoBackToRoaming(investigatePosition);
                }
                break;

            case State.Spotted:
                // Stands still for SpotPause while Update turns it to face the target, then
                // rushes.
                agent.speed = 0f;
                spotTimer -= AIIntervalTime;
                if (spotTimer <= 0f) StartRush();
                break;

            case State.Rushing:
                UpdateRush();
                break;

            case State.Carrying:
                // Arrival or the time limit sends a single release RPC; ReleaseRoutine on each
                // machine then ends the carry.
                carryTimer += AIIntervalTime;
                bool arrived = Vector3.Distance(transform.position, carryTo) < ArriveDistance;
                if (!releaseSent)
                {
                    if (arrived || carryTimer > carryTimeLimit)
                    {
                        releaseSent = true;
                        Plugin.Logger.LogInfo($"Zenvatro let go {Vector3.Distance(carryStart, transform.position):F0} m from the grab ({(arrived ? "arrived" : "took too long")}{(releasePosition != Vector3.zero ? ", over a drop" : "")})");
                        ReleaseClientRpc(releasePosition);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// True during the post-carry cooldown set by StartCarryCooldown.
    /// </summary>
    bool Resting => Time.time < catchAllowedAt;

    void StartCarryCooldown()
    {
        catchAllowedAt = Time.time + Plugin.BoundConfig.CarryCooldown.Value;
    }

    bool LookForPlayers()
    {
        // While resting the creature neither sees nor spots anyone.
        if (Resting) return false;

        // Sight range is config rounded to whole metres; SightProximity is passed as the
        // close-range argument.
        PlayerControllerB seen = CheckLineOfSightForPlayer(SightHalfAngle, Mathf.RoundToInt(Plugin.BoundConfig.SightRange.Value), SightProximity);
        if (seen != null && PlayerIsTargetable(seen, false, false, true))
        {
            Spot(seen);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Owner: targets the player, stops searching, stands still for SpotPause and tells every
    /// client to enter Spotted and grin.
    /// </summary>
    void Spot(PlayerControllerB player)
    {
        targetPlayer = player;
        lastSeenPosition = player.transform.position;
        StopSearch(currentSearch, true);
        agent.speed = 0f;
        spotTimer = SpotPause;
        SpottedClientRpc();
        // Queued rather than forced, so a line already playing finishes first.
        Say(ZenvatroVoice.Line.Spotted);
    }

    [ClientRpc]
    public void SpottedClientRpc()
    {
        SwitchToBehaviourStateOnLocalClient((int)State.Spotted);
        grinTarget = 1f;
    }

    /// <summary>
    /// Resets the rush timers and rolls once per chase whether the first Chase bark is followed by
    /// Barkantooly.
    /// </summary>
    void StartRush()
    {
        rushTimer = 0f;
        unseenTimer = 0f;
        // Config value is a percentage: 25 means a quarter of chases.
        barkantoolyThisChase = enemyRandom.NextDouble() * 100d < Plugin.BoundConfig.ChaseBarkantoolyChance.Value;
        agent.speed = Plugin.BoundConfig.RushSpeed.Value;
        SwitchToBehaviourClientRpc((int)State.Rushing);
    }

    /// <summary>
    /// Each interval: give up if the target is gone or untargetable, otherwise keep rush speed,
    /// update the last seen spot while visible, chase it, and attack once the target is visible
    /// within reach.
    /// </summary>
    void UpdateRush()
    {
        if (targetPlayer == null || !PlayerIsTargetable(targetPlayer, false, false, true))
        {
            GiveUp();
            return;
        }

        agent.speed = Plugin.BoundConfig.RushSpeed.Value;
        rushTimer += AIIntervalTime;

        float range = Plugin.BoundConfig.SightRange.Value * RushSightFactor;
        // Looks for the target's camera with the wider rush cone and the longer range, so ducking
        // out of that cone or behind cover counts as unseen.
        bool seen = CheckLineOfSightForPosition(targetPlayer.gameplayCamera.transform.position, RushSightHalfAngle, Mathf.RoundToInt(range), 2f, null);
        if (seen)
        {
            unseenTimer = 0f;
            lastSeenPosition = targetPlayer.transform.position;
        }
        else
        {
            unseenTimer += AIIntervalTime;
        }

        // Heads for the last seen spot, which is the target's current position while they stay
        // visible.
        SetDestinationToPosition(lastSeenPosition, false);

        Vector3 toTarget = targetPlayer.transform.position - transform.position;
        toTarget.y = 0f;
        // Reach is measured flat. Example: FaceFront 1.2 plus GrabReach 1.0 attacks when the
        // horizontal distance is under 2.2 m.
        if (seen && toTarget.magnitude < AttackReach)
        {
            Attack(targetPlayer, false);
            return;
        }

        // Out of sight for more than GiveUpUnseen or past RushTime ends the rush.
        if (unseenTimer > GiveUpUnseen || rushTimer > Plugin.BoundConfig.RushTime.Value)
            GiveUp();
    }

    /// <summary>
    /// Drops the grin everywhere and resumes roaming with a search from where the target was last
    /// seen.
    /// </summary>
    void GiveUp()
    {
        GiveUpClientRpc();
        GoBackToRoaming(lastSeenPosition);
    }

    [ClientRpc]
    public void GiveUpClientRpc()
    {
        grinTarget = 0f;
    }

    /// <summary>
    /// At SpotTurnRate, 360 degrees a second, the SpotPause of 0.4 s allows up to 144 degrees of
    /// turning before the rush.
    /// </summary>
    void FaceTarget(float dt)
    {
        if (targetPlayer == null) return;

        Vector3 toTarget = targetPlayer.transform.position - transform.position;
        toTarget.y = 0f;
        if (toTarget.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toTarget), SpotTurnRate * dt);
    }

    /// <summary>Host: sends position and yaw at most fifteen times a second, and at least every half second while still.</summary>
    void SendMotion()
    {
        float now = Time.time;
        float sinceSent = now - motionSentAt;
        // SendInterval is the floor between messages; a still body waits up to StillInterval
        // before sending again.
        if (sinceSent < ClientMotion.SendInterval) return;

        float yaw = transform.eulerAngles.y;
        bool moved = Vector3.Distance(transform.position, motionSentPosition) > ClientMotion.MovedEnough || Mathf.Abs(Mathf.DeltaAngle(yaw, motionSentYaw)) > ClientMotion.TurnedEnough;
        if (!moved && sinceSent < ClientMotion.StillInterval) return;

        motionSentAt = now;
        motionSentPosition = transform.position;
        motionSentYaw = yaw;
        MotionClientRpc(transform.position, yaw, now);
    }

    /// <summary>
    /// Sent unreliably, so lost messages are simply skipped by the interpolation buffer.
    /// </summary>
    [ClientRpc(Delivery = RpcDelivery.Unreliable)]
    public void MotionClientRpc(Vector3 position, float yaw, float hostTime)
    {
        // The owner drives its own transform and ignores its own motion messages.
        if (IsOwner) return;

        motion.Add(hostTime, position, yaw);
        // Kept current so serverPosition follows the host's motion on every client.
        serverPosition = position;
    }

    /// <summary>
    /// Owner: drops the target, switches every machine to Roaming and starts a search from the
    /// given spot.
    /// </summary>
    void GoBackToRoaming(Vector3 searchFrom)
    {
        targetPlayer = null;
        SwitchToBehaviourClientRpc((int)State.Roaming);
        StartSearch(searchFrom);
    }

    /// <summary>
    /// Runs on any machine that detects the noise: the owner acts on it, and other machines pass
    /// loud, non-footstep noises to the host at most once per PassOnGap.
    /// </summary>
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        if (isEnemyDead) return;

        bool voiceNoise = noiseID == VoiceNoiseId;
        // Example: a voice noise at 0.6 is ignored because it is under 0.65, while a footstep at
        // 0.6 passes the LoudEnough check.
        if (voiceNoise ? !Plugin.BoundConfig.VoiceChatAttracts.Value || noiseLoudness < ShoutingLoudness : noiseLoudness < LoudEnough)
            return;

        if (IsOwner)
        {
            Hear(noisePosition);
            return;
        }

        if (noiseID != FootstepNoiseId && noiseID != OwnFootstepNoiseId && Time.time - lastPassedOn > PassOnGap)
        {
            lastPassedOn = Time.time;
            HeardNoiseServerRpc(noisePosition);
        }
    }

    /// <summary>
    /// Any client may call this; the host treats the reported position as heard.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void HeardNoiseServerRpc(Vector3 position)
    {
        Hear(position);
    }

    /// <summary>
    /// Owner: only a roaming or investigating creature reacts; it plays the listen animation at
    /// most every ListenCooldown, heads for the sound, and resets the linger timer, so repeated
    /// sounds keep it investigating.
    /// </summary>
    void Hear(Vector3 position)
    {
        State state = (State)currentBehaviourStateIndex;
        if (isEnemyDead || inSpecialAnimation || state != State.Roaming && state != State.Investigating)
            return;

        if (Time.time - lastListen > ListenCooldown)
        {
            lastListen = Time.time;
            ListenClientRpc();
        }

        investigatePosition = position;
        lingerTimer = InvestigateLinger;
        StopSearch(currentSearch, true);
        SetDestinationToPosition(position, false);

        // Already investigating just retargets the position without sending a state switch.
        if (state != State.Investigating)
            SwitchToBehaviourClientRpc((int)State.Investigating);
    }

    [ClientRpc]
    public void ListenClientRpc()
    {
        creatureAnimator.SetTrigger(ListenId);
    }

    /// <summary>
    /// Test hook: plays a line on the owner right away, clearing the queue.
    /// </summary>
    internal void TestSay(ZenvatroVoice.Line line)
    {
        if (IsOwner && !isEnemyDead) SayNow(line);
    }

    internal void TestHear(PlayerControllerB player)
    {
        if (IsOwner) Hear(player.transform.position);
    }

    /// <summary>
    /// Queues the line once, then speaks it now if nothing is playing.
    /// </summary>
    void Say(ZenvatroVoice.Line line)
    {
        if (!sayNext.Contains(line)) sayNext.Enqueue(line);
        SpeakNext();
    }

    /// <summary>
    /// Owner: waits for the current line to end, then plays the next queued line, or while rushing
    /// plays Chase, adding Barkantooly layered on the first one of the chase.
    /// </summary>
    void SpeakNext()
    {
        if (Time.time < speakingUntil) return;

        if (sayNext.Count > 0)
        {
            Speak(sayNext.Dequeue());
            return;
        }

        if (currentBehaviourStateIndex == (int)State.Rushing)
        {
            Speak(ZenvatroVoice.Line.Chase);
            if (barkantoolyThisChase)
            {
                barkantoolyThisChase = false;
                SpeakAlso(ZenvatroVoice.Line.Barkantooly);
            }
        }
    }

    /// <summary>
    /// Plays a line layered over the current one; the busy time stretches only if the new line ends
    /// later.
    /// </summary>
    void SpeakAlso(ZenvatroVoice.Line line)
    {
        speakingUntil = Mathf.Max(speakingUntil, Time.time + voice.Length(line));
        nextChatter = speakingUntil + ChatterGap();
        SayAlsoClientRpc((int)line);
    }

    [ClientRpc]
    public void SayAlsoClientRpc(int line)
    {
        // Dead machines stay silent even if the RPC arrives.
        if (!isEnemyDead) voice.SayAlso((ZenvatroVoice.Line)line);
    }

    internal void TestSayChaseLayered()
    {
        if (IsOwner && !isEnemyDead)
        {
            SayNow(ZenvatroVoice.Line.Chase);
            SpeakAlso(ZenvatroVoice.Line.Barkantooly);
        }
    }

    /// <summary>
    /// Drops pending lines and speaks immediately, even over a line already playing.
    /// </summary>
    void SayNow(ZenvatroVoice.Line line)
    {
        sayNext.Clear();
        Speak(line);
    }

    /// <summary>
    /// Clears the queue and busy time on the owner and stops the voice on every machine.
    /// </summary>
    void Hush()
    {
        sayNext.Clear();
        speakingUntil = 0f;
        HushClientRpc();
    }

    [ClientRpc]
    public void HushClientRpc()
    {
        voice.Stop();
    }

    /// <summary>
    /// Marks the owner busy for the line's length and pushes the next chatter a random gap past its
    /// end.
    /// </summary>
    void Speak(ZenvatroVoice.Line line)
    {
        speakingUntil = Time.time + voice.Length(line);
        nextChatter = speakingUntil + ChatterGap();
        SayClientRpc((int)line);
    }

    [ClientRpc]
    public void SayClientRpc(int line)
    {
        if (!isEnemyDead) voice.Say((ZenvatroVoice.Line)line);
    }

    /// <summary>
    /// Called from Roaming and Investigating only; speaks a chatter line once the voice is idle,
    /// nothing is queued and the gap has passed.
    /// </summary>
    void Chatter()
    {
        if (Time.time < speakingUntil || sayNext.Count > 0 || Time.time < nextChatter) return;
        Speak(ChatterLines[NextChatterLine()]);
    }

    int NextChatterLine()
    {
        if (chatterLeft.Count == 0)
        {
            for (int i = 0; i < ChatterLines.Length; i++)
                chatterLeft.Add(i);
        }

        int pick = enemyRandom.Next(chatterLeft.Count);
        if (chatterLeft[pick] == lastChatter && chatterLeft.Count > 1)
            pick = (pick + 1) % chatterLeft.Count;

        lastChatter = chatterLeft[pick];
        chatterLeft.RemoveAt(pick);
        return lastChatter;
    }

    /// <summary>
    /// A configured max below min is raised to min, giving a fixed gap.
    /// </summary>
    float ChatterGap()
    {
        float min = Plugin.BoundConfig.ChatterGapMin.Value;
        float max = Mathf.Max(min, Plugin.BoundConfig.ChatterGapMax.Value);
        return Mathf.Lerp(min, max, (float)enemyRandom.NextDouble());
    }

    /// <summary>
    /// On any machine, touching an unheld player outside attacks sends that player's id to the
    /// host.
    /// </summary>
    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        if (isEnemyDead || stunNormalizedTimer > 0f || inSpecialAnimation || InAttack) return;

        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, false, false);
        if (player != null && player.inAnimationWithEnemy == null)
            TouchedServerRpc((int)player.playerClientId);
    }

    /// <summary>
    /// Host recheck: a rushing or spotted creature attacks the toucher, a roaming or investigating
    /// one spots them, and it ignores touches while resting or attacking.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void TouchedServerRpc(int playerId)
    {
        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
        State state = (State)currentBehaviourStateIndex;
        if (isEnemyDead || inSpecialAnimation || InAttack || Resting || !PlayerIsTargetable(player, false, false, true))
            return;

        if (state == State.Rushing || state == State.Spotted)
        {
            Attack(player, false);
            return;
        }

        Spot(player);
    }

    /// <summary>
    /// Owner: faces the player and rolls KillChance percent for a chomp; otherwise it silences the
    /// voice, picks where to carry them, sets the carry time limit and starts a grab on every
    /// machine.
    /// </summary>
    void Attack(PlayerControllerB player, bool forceGrab = false)
    {
        if (InAttack || Resting) return;

        Vector3 toPlayer = player.transform.position - transform.position;
        toPlayer.y = 0f;
        // Yaw toward the player; when standing on top of them the current yaw is kept.
        float yRot = toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer).eulerAngles.y : transform.eulerAngles.y;
        int playerId = (int)player.playerClientId;

        // forceGrab skips the roll, so the test grab always uses the tongue.
        if (!forceGrab && enemyRandom.NextDouble() * 100d < Plugin.BoundConfig.KillChance.Value)
        {
            SayNow(ZenvatroVoice.Line.Eating);
            ChompClientRpc(playerId, transform.position, yRot);
            return;
        }

        Hush();
        ChooseDropSpot(out carryTo, out releasePosition, out float pathLength);
        // Example: a 20 m path at CarrySpeed 5 gives 20 / 5 + 4 = 8 seconds before it lets go
        // anyway.
        carryTimeLimit = pathLength / Plugin.BoundConfig.CarrySpeed.Value + CarryTimeSpare;
        releaseSent = false;
        whacks = 0;
        GrabClientRpc(playerId, transform.position, yRot, Plugin.BoundConfig.WhacksToEscape.Value);
    }

    [ClientRpc]
    public void ChompClientRpc(int playerId, Vector3 position, float yRot)
    {
        // Each machine looks the player up by client id and runs the same chomp.
        StartSpecial(ChompRoutine(StartOfRound.Instance.allPlayerScripts[playerId], position, yRot));
    }

    /// <summary>
    /// On every machine: enter Chomping, freeze in place and pull the victim close, play the bite,
    /// kill the victim on their own machine, release, make a noise, then wait out the animation and
    /// return to roaming.
    /// </summary>
    IEnumerator ChompRoutine(PlayerControllerB player, Vector3 position, float yRot)
    {
        SwitchToBehaviourStateOnLocalClient((int)State.Chomping);
        FreezeForSpecial(position, yRot);
        Hold(player, ChompDistance);
        grinTarget = 1f;
        creatureAnimator.SetTrigger(ChompId);

        yield return new WaitForSeconds(ChompKillTime - BiteLeadIn);

        creatureSFX.PlayOneShot(biteClip, 1f);
        WalkieTalkie.TransmitOneShotAudio(creatureSFX, biteClip, 1f);

        yield return new WaitForSeconds(BiteLeadIn);
        // Only the victim's own machine calls KillPlayer, and only if they are still held here and
        // alive.
        if (victim == player && player == GameNetworkManager.Instance.localPlayerController && !player.isPlayerDead)
        {
            player.KillPlayer(transform.forward * 3f + Vector3.up, true, CauseOfDeath.Mauling);
        }

        ReleaseVictim();
        // Runs where this coroutine runs, on every machine.
        RoundManager.Instance.PlayAudibleNoise(transform.position, 15f, 0.6f, 0, false, 7767);

        yield return new WaitForSeconds(ChompEndTime - ChompKillTime);
        grinTarget = 0f;

        // Only the owner queues the follow-up bark.
        if (IsOwner) Say(ZenvatroVoice.Line.Barka4);

        // Returns control to navigation; on the owner this also resumes roaming and walks away.
        EndSpecial();
    }

    [ClientRpc]
    public void GrabClientRpc(int playerId, Vector3 position, float yRot, int whacksNeeded)
    {
        // The same grab runs on every machine; whacksNeeded comes from the host so the tip shows
        // the host's count.
        StartSpecial(GrabRoutine(StartOfRound.Instance.allPlayerScripts[playerId], position, yRot, whacksNeeded));
    }

    /// <summary>
    /// Freezes, holds the player, shows the whack tip to the victim, and opens the jaw. After
    /// GrabJawOpen the tongue shoots out over TongueShootTime, then the carry starts with its
    /// length and lift measured. On the owner the agent walks toward carryTo, and the tongue tracks
    /// the wrap until the state changes or the victim is gone.
    /// </summary>
    IEnumerator GrabRoutine(PlayerControllerB player, Vector3 position, float yRot, int whacksNeeded)
    {
        SwitchToBehaviourStateOnLocalClient((int)State.Grabbing);
        FreezeForSpecial(position, yRot);

        Vector3 toPlayer = player.transform.position - transform.position;
        toPlayer.y = 0f;
        // The victim stays where they stood, held between 3.0 m and 3.8 m.
        Hold(player, Mathf.Clamp(toPlayer.magnitude, GrabMinDistance, GrabMaxDistance));

        if (player == GameNetworkManager.Instance.localPlayerController)
            ShowWhackTip(0, whacksNeeded);

        grinTarget = 1f;
        creatureAnimator.SetTrigger(GrabId);

        yield return new WaitForSeconds(GrabJawOpen);

        creatureSFX.PlayOneShot(tongueWrapClip, TongueWrapVolume);
        WalkieTalkie.TransmitOneShotAudio(creatureSFX, tongueWrapClip, TongueWrapVolume);

        // Ease-out: halfway through, left = 0.5 and the tongue is at 1 − 0.25 = 75 percent of the
        // wrap path.
        for (float t = 0f; t < TongueShootTime; t += Time.deltaTime)
        {
            float left = 1f - t / TongueShootTime;
            tongue.Length = (1f - left * left) * tongue.WrapPathLength();
            yield return null;
        }

        // If the victim escaped during the shot, the coroutine ends here; LetGo has already
        // cleaned up.
        if (victim != player) yield break;

        Vector3 reach = player.transform.position - transform.position;
        reach.y = 0f;
        // Carry distance is captured once at contact, and the smoothed hold starts equal to it.
        carryDistance = carryHeld = reach.magnitude;
        carryStart = transform.position;
        liftTarget = CarryLift;
        // Cleared so the agent and client motion can move the body while carrying, even though the
        // victim stays pinned.
        inSpecialAnimation = false;
        SwitchToBehaviourStateOnLocalClient((int)State.Carrying);

        // Only the owner turns its agent back on; clones follow its motion messages.
        if (IsOwner)
        {
            carryTimer = 0f;
            agent.enabled = true;
            agent.Warp(transform.position);
            agent.speed = Plugin.BoundConfig.CarrySpeed.Value;
            SetDestinationToPosition(carryTo, false);
        }

        while (currentBehaviourStateIndex == (int)State.Carrying && victim == player)
        {
            tongue.Length = tongue.WrapPathLength();
            yield return null;
        }
    }

    /// <summary>Host: picks a reachable spot within the configured carry distance, preferring one beside a drop.</summary>
    void ChooseDropSpot(out Vector3 carryTo, out Vector3 releaseAt, out float pathLength)
    {
        carryTo = transform.position;
        releaseAt = Vector3.zero;
        pathLength = 0f;

        float min = Plugin.BoundConfig.CarryDistanceMin.Value;
        float max = Mathf.Max(min, Plugin.BoundConfig.CarryDistanceMax.Value);
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        NavMeshPath path = new NavMeshPath();
        float bestScore = float.MaxValue;

        // 48 random tries. The first in-range path beside a drop wins; otherwise the best-scoring
        // reachable spot is kept, and if none is reachable the creature stays put with a zero path
        // length.
        for (int i = 0; i < 48; i++)
        {
            float angle = (float)enemyRandom.NextDouble() * Mathf.PI * 2f;
            // Candidates start at 60 percent of min because path length is usually longer than the
            // straight line.
            float distance = Mathf.Lerp(min * 0.6f, max, (float)enemyRandom.NextDouble());
            Vector3 candidate = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;

            if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 4f, NavMesh.AllAreas) ||
                !NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path) ||
                path.status != NavMeshPathStatus.PathComplete)
                continue;

            float length = PathLength(path);
            bool inRange = length >= min && length <= max;

            // Only spots whose path length is in range are checked for a drop.
            if (inRange && FindDrop(hit.position, mask, out Vector3 drop))
            {
                carryTo = hit.position;
                releaseAt = drop;
                pathLength = length;
                Plugin.Logger.LogInfo($"Zenvatro carrying someone {length:F0} m to a drop");
                return;
            }

            // In range scores by distance from the middle of the range; out of range adds 1000 so
            // any in-range spot wins. Example: min 10, max 30, length 25 scores 5, and length 35
            // scores 1025.
            float score = inRange ? Mathf.Abs(length - (min + max) / 2f) : 1000f + Mathf.Abs(length - min);
            if (score < bestScore)
            {
                bestScore = score;
                carryTo = hit.position;
                pathLength = length;
            }
        }

        Plugin.Logger.LogInfo($"Zenvatro carrying someone {pathLength:F0} m (no drop found)");
    }

    /// <summary>
    /// Probes eight directions 45 degrees apart and returns the first that has a clear line from
    /// the spot and no ground within LedgeDepth below.
    /// </summary>
    bool FindDrop(Vector3 spot, int mask, out Vector3 drop)
    {
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI / 4f;
            Vector3 probe = spot + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * LedgeProbe + Vector3.up * 0.3f;
            // The linecast runs from 1 m above the spot to 1 m above the probe, so a wall between
            // them rules that direction out.
            if (!Physics.Linecast(spot + Vector3.up, probe + Vector3.up * 0.7f, mask, QueryTriggerInteraction.Ignore) &&
                !Physics.Raycast(probe, Vector3.down, LedgeDepth, mask, QueryTriggerInteraction.Ignore))
            {
                drop = probe;
                return true;
            }
        }

        drop = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Sum of straight segments between corners; a path with fewer than two corners has length 0.
    /// </summary>
    static float PathLength(NavMeshPath path)
    {
        Vector3[] corners = path.corners;
        float length = 0f;
        for (int i = 1; i < corners.Length; i++)
            length += Vector3.Distance(corners[i - 1], corners[i]);
        return length;
    }

    /// <summary>Host: walks off to the reachable spot farthest from <paramref name="awayFrom"/>.</summary>
    void MoveOn(Vector3 awayFrom)
    {
        NavMeshPath path = new NavMeshPath();
        float bestDistance = -1f;
        Vector3 best = transform.position;

        // 12 random reachable spots; if none is reachable the current destination is left
        // unchanged.
        for (int i = 0; i < 12; i++)
        {
            float angle = (float)enemyRandom.NextDouble() * Mathf.PI * 2f;
            float distance = Mathf.Lerp(MoveOnMin, MoveOnMax, (float)enemyRandom.NextDouble());
            Vector3 candidate = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;

            if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 3f, NavMesh.AllAreas) &&
                NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path) &&
                path.status == NavMeshPathStatus.PathComplete)
            {
                float away = Vector3.Distance(hit.position, awayFrom);
                if (away > bestDistance)
                {
                    bestDistance = away;
                    best = hit.position;
                }
            }
        }

        if (bestDistance >= 0f)
        {
            agent.speed = Plugin.BoundConfig.RoamSpeed.Value;
            SetDestinationToPosition(best, false);
        }
    }

    [ClientRpc]
    public void ReleaseClientRpc(Vector3 releaseAt)
    {
        // Runs on every machine and replaces any special coroutine still running.
        StartSpecial(ReleaseRoutine(releaseAt));
    }

    /// <summary>
    /// Drops the held player, over the drop if one was found, plays the release animation, lowers
    /// the lift and pulls the tongue in over TongueRetractTime. The owner then starts the cooldown,
    /// roams, moves on and barks.
    /// </summary>
    IEnumerator ReleaseRoutine(Vector3 releaseAt)
    {
        inSpecialAnimation = false;
        serverPosition = transform.position;

        PlayerControllerB held = victim;
        // Turns to face the drop and places the victim at the probe point, out past the ledge.
        if (held != null && releaseAt != Vector3.zero)
        {
            Vector3 toDrop = releaseAt - transform.position;
            toDrop.y = 0f;
            if (toDrop.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(toDrop);
            held.transform.position = releaseAt;
        }

        ReleaseVictim();
        if (IsOwner) agent.speed = 0f;

        creatureAnimator.SetTrigger(ReleaseId);
        liftTarget = 0f;

        float from = tongue.Length;
        for (float t = 0f; t < TongueRetractTime; t += Time.deltaTime)
        {
            float left = 1f - t / TongueRetractTime;
            // Ease-in retract: halfway through, the tongue is at a quarter of its starting length.
            tongue.Length = from * left * left;
            yield return null;
        }

        tongue.Clear();
        grinTarget = 0f;
        // Cleared by hand because this coroutine doesn't end through EndSpecial.
        specialRoutine = null;

        if (IsOwner)
        {
            StartCarryCooldown();
            GoBackToRoaming(transform.position);
            MoveOn(transform.position + transform.forward * 3f);
            Say(ZenvatroVoice.Line.Barka4);
        }
    }

    /// <summary>
    /// Every machine flinches and drops any victim; only the owner applies damage and may turn on
    /// the hitter.
    /// </summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead) return;

        Flinch();
        if (IsOwner) TakeHit(force, playerWhoHit != null && IsBehindHim(playerWhoHit.transform.position), playerWhoHit);
    }

    /// <summary>
    /// A flinch always ends a chomp or grab in progress.
    /// </summary>
    void Flinch()
    {
        creatureAnimator.SetTrigger(FlinchId);
        if (victim != null || specialRoutine != null) LetGo();
    }

    void TakeHit(int force, bool fromBehind, PlayerControllerB hitter)
    {
        // Only hits to the back of his head take health and flash red; any hit still flinches him
        // and can turn him on the hitter.
        if (fromBehind)
        {
            enemyHP -= force;
            HurtClientRpc();
        }

        // Checked even when the hit didn't come from behind, so HP already at zero still kills.
        if (enemyHP <= 0)
        {
            KillEnemyOnOwnerClient(false);
            return;
        }

        // Only a roaming or investigating creature turns on the hitter, and not while resting.
        if (hitter != null && !Resting && PlayerIsTargetable(hitter, false, false, true))
        {
            if (currentBehaviourStateIndex == (int)State.Roaming || currentBehaviourStateIndex == (int)State.Investigating)
                Spot(hitter);
        }
    }

    [ClientRpc]
    public void HurtClientRpc()
    {
        // Starts the flash at full strength; LateUpdate fades it.
        hurt = 1f;
    }

    /// <summary>
    /// Runs on the victim's machine each frame while grabbed or carried; a use press, rate-limited
    /// by WhackGap and ignored while a menu or chat is open, is sent to the host.
    /// </summary>
    void ListenForWhacks(PlayerControllerB held)
    {
        if (currentBehaviourStateIndex != (int)State.Grabbing && currentBehaviourStateIndex != (int)State.Carrying) return;

        // ??= keeps retrying the lookup while the action can't be found.
        useAction ??= IngamePlayerSettings.Instance?.playerInput?.actions.FindAction(UseActionName, false);

        if (useAction != null && useAction.WasPressedThisFrame() && Time.time - lastWhackSent >= WhackGap &&
            !held.quickMenuManager.isMenuOpen && !held.isTypingChat)
        {
            lastWhackSent = Time.time;
            WhackServerRpc((int)held.playerClientId);
        }
    }

    /// <summary>
    /// Host counts whacks only from the current victim during grab or carry, and once the
    /// configured number is reached every machine flinches, which lets go.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void WhackServerRpc(int playerId)
    {
        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
        if (isEnemyDead || victim != player ||
            currentBehaviourStateIndex != (int)State.Grabbing && currentBehaviourStateIndex != (int)State.Carrying)
            return;

        whacks++;
        int needed = Plugin.BoundConfig.WhacksToEscape.Value;
        WhackClientRpc(playerId, whacks, needed);

        if (whacks >= needed)
        {
            Plugin.Logger.LogInfo($"Zenvatro let go: {player.playerUsername} whacked him {whacks} times");
            WhackedLooseClientRpc();
        }
    }

    [ClientRpc]
    public void WhackClientRpc(int playerId, int count, int needed)
    {
        if (isEnemyDead) return;

        // Every machine jolts the head and plays the hit clip chosen by count, so all of them hear
        // the same sound.
        whackJolt = 1f;
        AudioClip clip = WhackClip(count);
        if (clip != null)
        {
            creatureSFX.PlayOneShot(clip, WhackVolume);
            WalkieTalkie.TransmitOneShotAudio(creatureSFX, clip, WhackVolume);
        }

        // The victim's tip stops updating on the final whack, since the flinch and release reset
        // the tips.
        if (count < needed && StartOfRound.Instance.allPlayerScripts[playerId] == GameNetworkManager.Instance.localPlayerController)
            ShowWhackTip(count, needed);
    }

    [ClientRpc]
    public void WhackedLooseClientRpc()
    {
        if (!isEnemyDead) Flinch();
    }

    /// <summary>The shovel's hit sounds in turn, the same on every machine for the same count.</summary>
    AudioClip WhackClip(int count)
    {
        if (whackClips == null)
        {
            // Searches all items for one whose prefab has a Shovel; none found leaves an empty
            // array and the chin thud is used.
            Item shovel = StartOfRound.Instance.allItemsList.itemsList.Find(i => i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent<Shovel>() != null);
            whackClips = shovel != null ? (shovel.spawnPrefab.GetComponent<Shovel>().hitSFX ?? Array.Empty<AudioClip>()) : Array.Empty<AudioClip>();
        }
        // Counts start at 1. Example: with 3 clips, whack 4 gives index (4 − 1) % 3 = 0.
        return whackClips.Length > 0 ? whackClips[(count - 1) % whackClips.Length] : deathThudChin;
    }

    static void ShowWhackTip(int count, int needed)
    {
        // Control tip slot 0 shows the whack count.
        HUDManager.Instance?.ChangeControlTip(0, $"Whack him! : [LMB] ({count}/{needed})", true);
    }

    /// <summary>
    /// Test hook: sends a whack as if the held player pressed use.
    /// </summary>
    internal bool TestWhack(PlayerControllerB player)
    {
        if (victim != player || isEnemyDead) return false;

        WhackServerRpc((int)player.playerClientId);
        return true;
    }

    /// <summary>
    /// Test hook on the owner: forces a grab on a targetable player, skipping the chomp roll.
    /// </summary>
    internal bool TestGrab(PlayerControllerB player)
    {
        if (!IsOwner || isEnemyDead || InAttack || Resting || !PlayerIsTargetable(player, false, false, true))
            return false;

        targetPlayer = player;
        Attack(player, true);
        return true;
    }

    internal float TestRestLeft => Mathf.Max(0f, catchAllowedAt - Time.time);

    [ClientRpc]
    public void TestFlinchClientRpc()
    {
        if (!isEnemyDead) Flinch();
    }

    /// <summary>
    /// On every machine: switches the animator to death, drops any victim and queued lines, then
    /// either stops the voice if destroyed or plays the final line, the thuds and the timed burst.
    /// </summary>
    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        SpawnCap.Recount(enemyType, null);

        creatureAnimator.ResetTrigger(FlinchId);
        creatureAnimator.SetBool(DeadId, true);
        // DeathBlend seconds of crossfade into the Death state.
        creatureAnimator.CrossFadeInFixedTime(DeathStateId, DeathBlend);

        LetGo();
        sayNext.Clear();

        if (destroy)
        {
            voice.Stop();
            return;
        }

        // Played locally on each machine rather than through the owner's queue.
        voice.Say(ZenvatroVoice.Line.Barkantooly);
        StartCoroutine(DeathThuds());
        StartCoroutine(BurstAfterLastWords());
    }

    /// <summary>
    /// Shakes the model with Perlin noise, ramping in quadratically over RumbleLead. Example: 0.6 s
    /// in, ramp = 0.5² = 0.25, so moves are up to about 6 mm and turns up to 0.3 degrees.
    /// </summary>
    void Tremble(float t)
    {
        float ramp = Mathf.Clamp01(t / RumbleLead);
        ramp *= ramp;
        float phase = t * TrembleRate;
        // Each noise sample lies in 0..1; doubling and subtracting one centres the shake around
        // zero.
        Vector3 shake = new Vector3(Mathf.PerlinNoise(phase, 0.3f), Mathf.PerlinNoise(0.7f, phase), Mathf.PerlinNoise(phase, phase + 5f)) * 2f - Vector3.one;
        modelRoot.localPosition += shake * (TrembleMove * ramp);
        modelRoot.localRotation = modelRestRotation * Quaternion.Euler(shake.z * TrembleTurn * ramp, shake.x * TrembleTurn * ramp, shake.y * TrembleTurn * ramp);
    }

    IEnumerator DeathThuds()
    {
        yield return new WaitForSeconds(DeathChinHit);
        creatureSFX.PlayOneShot(deathThudChin, 1f);
        WalkieTalkie.TransmitOneShotAudio(creatureSFX, deathThudChin, 1f);

        // Waits the remainder so the side thud lands at DeathSideHit after death.
        yield return new WaitForSeconds(DeathSideHit - DeathChinHit);
        creatureSFX.PlayOneShot(deathThudSide, DeathThudSideVolume);
    }

    /// <summary>
    /// Example: a 3 s final line gives a wait of 3 + 0.15 − 1.2 = 1.95 s, then 1.2 s of rumble, so
    /// the burst comes 0.15 s after the line ends.
    /// </summary>
    IEnumerator BurstAfterLastWords()
    {
        yield return new WaitForSeconds(Mathf.Max(0f, voice.Length(ZenvatroVoice.Line.Barkantooly) + BurstAfterLine - RumbleLead));

        rumbleStart = Time.time;
        creatureSFX.PlayOneShot(burstRumble, 1f);
        WalkieTalkie.TransmitOneShotAudio(creatureSFX, burstRumble, 1f);

        yield return new WaitForSeconds(RumbleLead);
        rumbleStart = -1f;

        Vector3 burstAt = face.bounds.center;
        // Only the owner spawns networked items; every machine plays the burst effect and hides
        // the body.
        if (IsOwner) SpawnSyringes(burstAt);

        GameObject burst = Instantiate(burstTemplate, burstAt, Quaternion.identity);
        burst.SetActive(true);
        // The seed is built from the same values on every machine, so each one passes the same
        // seed.
        burst.GetComponent<ZenvatroBurst>().Play(StartOfRound.Instance.randomMapSeed + (int)NetworkObjectId * 31 + 7);

        HideRemains();
        HurtLocalPlayer(burstAt);
    }

    /// <summary>
    /// Disables every renderer under the model and the scan node; the object itself stays.
    /// </summary>
    void HideRemains()
    {
        foreach (Renderer part in modelRoot.GetComponentsInChildren<Renderer>(true))
            part.enabled = false;

        ScanNodeProperties scanNode = GetComponentInChildren<ScanNodeProperties>();
        if (scanNode != null) scanNode.gameObject.SetActive(false);
    }

    /// <summary>
    /// Stops all coroutines, voice and tremble, and hides the body right away, skipping the death
    /// sequence.
    /// </summary>
    void LateLandingDiedBefore()
    {
        StopAllCoroutines();
        specialRoutine = null;
        voice.Stop();
        rumbleStart = -1f;
        HideRemains();
    }

    /// <summary>Routes every AudioSource under <paramref name="root"/> that has no mixer group to the game's SFX group.</summary>
    internal static void RouteToGameMixer(GameObject root)
    {
        AudioMixerGroup[] groups = SoundManager.Instance != null && SoundManager.Instance.diageticMixer != null
            ? SoundManager.Instance.diageticMixer.FindMatchingGroups("SFX")
            : null;
        // With no mixer or no SFX group, sources keep whatever routing they have.
        if (groups == null || groups.Length == 0) return;

        foreach (AudioSource source in root.GetComponentsInChildren<AudioSource>(true))
        {
            // Sources already assigned a group are left alone.
            if (source.outputAudioMixerGroup == null)
                source.outputAudioMixerGroup = groups[0];
        }
    }

    /// <summary>
    /// Runs on every machine for its own player: shakes the camera below 14 m (big) or 25 m
    /// (small), then damages the player if they are inside BurstRadius with a clear line from the
    /// burst to their eyes.
    /// </summary>
    void HurtLocalPlayer(Vector3 at)
    {
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        if (local == null || local.isPlayerDead || !local.isPlayerControlled) return;

        Vector3 eye = local.gameplayCamera.transform.position;
        float distance = Vector3.Distance(eye, at);

        if (distance < 14f)
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
        else if (distance < 25f)
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);

        float radius = Plugin.BoundConfig.BurstRadius.Value;
        if (distance >= radius || Physics.Linecast(at, eye, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            return;

        // Damage falls off linearly and is capped at health − 1, so the blast never kills.
        // Example: BurstDamage 60, radius 10, distance 4 gives 60 × 0.6 = 36.
        int damage = Mathf.Min(Mathf.RoundToInt(Plugin.BoundConfig.BurstDamage.Value * (1f - distance / radius)), local.health - 1);
        if (damage > 0)
            local.DamagePlayer(damage, true, true, CauseOfDeath.Blast, 0, false, (eye - at).normalized * 6f);
    }

    /// <summary>
    /// Owner: for each Syringe_ mesh in the model, spawns the matching item at the mesh's middle
    /// pointing along its length, tosses it outward from the burst with random speed and spin, and
    /// gives it a random value.
    /// </summary>
    void SpawnSyringes(Vector3 burstAt)
    {
        RoundManager round = RoundManager.Instance;
        // Values are at least 1, and a max below min collapses to min.
        int minValue = Mathf.Max(1, Plugin.BoundConfig.SyringeValueMin.Value);
        int maxValue = Mathf.Max(minValue, Plugin.BoundConfig.SyringeValueMax.Value);
        List<int> values = new();

        foreach (MeshRenderer part in modelRoot.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (!part.name.StartsWith("Syringe_") || !part.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null)
                continue;

            Item item = part.name.Contains("GHK") ? ghkSyringe : retaSyringe;
            SyringePose(part.transform, filter.sharedMesh.bounds, out Vector3 middle, out Vector3 along);

            GameObject spawned = Instantiate(item.spawnPrefab, middle, Quaternion.LookRotation(along), round.spawnedScrapContainer);
            SyringeItem syringe = spawned.GetComponent<SyringeItem>();
            spawned.GetComponent<NetworkObject>().Spawn(false);

            Vector3 outward = middle - burstAt;
            outward.y = 0f;
            // A syringe sitting right at the burst centre gets a random horizontal direction
            // instead.
            if (outward.sqrMagnitude < 0.0001f)
                outward = Quaternion.Euler(0f, (float)enemyRandom.NextDouble() * 360f, 0f) * Vector3.forward;

            Vector3 velocity = outward.normalized * Mathf.Lerp(ThrowOutMin, ThrowOutMax, (float)enemyRandom.NextDouble()) +
                               Vector3.up * Mathf.Lerp(ThrowUpMin, ThrowUpMax, (float)enemyRandom.NextDouble());
            Vector3 spin = new Vector3((float)enemyRandom.NextDouble() - 0.5f, (float)enemyRandom.NextDouble() - 0.5f, (float)enemyRandom.NextDouble() - 0.5f).normalized *
                           Mathf.Lerp(TumbleMin, TumbleMax, (float)enemyRandom.NextDouble());
            // The landing is computed from the same velocity and spin and sent together with them.
            syringe.TossClientRpc(velocity, spin, syringe.LandingOf(velocity, spin));

            // Random.Next excludes the upper bound, hence the + 1.
            int value = enemyRandom.Next(minValue, maxValue + 1);
            syringe.SetValueClientRpc(value);
            values.Add(value);
        }

        Plugin.Logger.LogInfo($"Zenvatro burst: {values.Count} syringes worth {string.Join(", ", values)}");
    }

    /// <summary>The world-space middle of a syringe mesh and the direction of its longest axis, pointing away from the pivot.</summary>
    internal static void SyringePose(Transform syringe, Bounds mesh, out Vector3 middle, out Vector3 along)
    {
        Vector3 size = mesh.size;
        // Picks the largest extent, ties going to x, then y.
        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        Vector3 local = Vector3.zero;
        // The axis points toward the side the mesh centre lies on, so along aims away from the
        // pivot.
        local[axis] = mesh.center[axis] >= 0f ? 1f : -1f;
        middle = syringe.TransformPoint(mesh.center);
        along = syringe.TransformDirection(local).normalized;
    }

    /// <summary>
    /// Ends any chomp, grab or carry: starts the cooldown on the owner if a grab was under way,
    /// stops the special coroutine, frees the victim and clears tongue, lift and grin, then resets
    /// the animator and navigation if an attack was in progress.
    /// </summary>
    void LetGo()
    {
        if (IsOwner)
        {
            if (currentBehaviourStateIndex == (int)State.Grabbing || currentBehaviourStateIndex == (int)State.Carrying)
                StartCarryCooldown();
        }

        if (specialRoutine != null)
        {
            StopCoroutine(specialRoutine);
            specialRoutine = null;
        }

        ReleaseVictim();
        tongue.Clear();
        liftTarget = 0f;
        grinTarget = 0f;

        // Checked after the stop above, since the state is still the attack state at this point.
        if (InAttack || inSpecialAnimation)
        {
            creatureAnimator.SetTrigger(ReleaseId);
            EndSpecial();
        }
    }

    /// <summary>
    /// Only one special coroutine runs at a time; a new one stops the old.
    /// </summary>
    void StartSpecial(IEnumerator routine)
    {
        if (specialRoutine != null) StopCoroutine(specialRoutine);
        specialRoutine = StartCoroutine(routine);
    }

    /// <summary>
    /// Disables the owner's agent so it can't move the body during the animation, and snaps every
    /// machine to the same position and yaw.
    /// </summary>
    void FreezeForSpecial(Vector3 position, float yRot)
    {
        inSpecialAnimation = true;
        if (IsOwner && agent.enabled)
        {
            if (agent.isOnNavMesh) agent.ResetPath();
            agent.velocity = Vector3.zero;
            agent.enabled = false;
        }

        transform.position = position;
        transform.rotation = Quaternion.Euler(0f, yRot, 0f);
    }

    /// <summary>
    /// Clears the special state everywhere; the owner then re-enables the agent at the current
    /// spot, syncs clients, resumes roaming and walks away from the spot in front of it.
    /// </summary>
    void EndSpecial()
    {
        specialRoutine = null;
        serverPosition = transform.position;
        inSpecialAnimation = false;

        if (IsOwner && !isEnemyDead && NetworkObject.IsSpawned)
        {
            agent.enabled = true;
            agent.Warp(transform.position);
            SyncPositionToClients();
            GoBackToRoaming(transform.position);
            MoveOn(transform.position + transform.forward * 3f);
        }
    }

    /// <summary>
    /// Marks the player as held by this enemy and pulls them out of the elevator and ship room
    /// flags, which LateUpdate and ReleaseVictim depend on.
    /// </summary>
    void Hold(PlayerControllerB player, float distance)
    {
        victim = player;
        holdFrom = player.transform.position;
        holdDistance = distance;
        holdTime = 0f;
        inSpecialAnimationWithPlayer = player;
        player.inSpecialInteractAnimation = true;
        player.inAnimationWithEnemy = this;
        player.isInElevator = false;
        player.isInHangarShipRoom = false;
    }

    /// <summary>
    /// Frees the victim only if this enemy still holds them, then always clears its own references.
    /// </summary>
    void ReleaseVictim()
    {
        if (victim != null && victim.inAnimationWithEnemy == this)
        {
            victim.inSpecialInteractAnimation = false;
            victim.inAnimationWithEnemy = null;

            // The victim's HUD tips go back to their held item's tips or are cleared, replacing
            // the whack tip.
            if (victim == GameNetworkManager.Instance?.localPlayerController && HUDManager.Instance != null)
            {
                GrabbableObject heldItem = victim.currentlyHeldObjectServer;
                if (heldItem != null)
                    HUDManager.Instance.ChangeControlTipMultiple(heldItem.itemProperties.toolTips, true, heldItem.itemProperties);
                else
                    HUDManager.Instance.ClearControlTips();
            }
        }

        victim = null;
        inSpecialAnimationWithPlayer = null;
    }

    /// <summary>
    /// Frees any held player before the object goes away.
    /// </summary>
    public override void OnDestroy()
    {
        ReleaseVictim();
        SpawnCap.Recount(enemyType, this);
        base.OnDestroy();
    }
}

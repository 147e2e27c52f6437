using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace Zenvatro;

/// <summary>
/// The monster: a head that is almost all mouth, with syringes strung through it.
/// </summary>
public class ZenvatroAI : EnemyAI
{
    /// <summary> Front of the head. </summary>
    public Transform facePoint = null!;
    /// <summary> The posable skeleton. The hover, lift and tremble move this. </summary>
    public Transform modelRoot = null!;
    public TongueRig tongue = null!;
    public SkinnedMeshRenderer face = null!;
    /// <summary> The bite and the tongue wrapping round. </summary>
    public AudioClip biteClip = null!, tongueWrapClip = null!;
    public AudioClip deathThudChin = null!, deathThudSide = null!, burstRumble = null!;
    public ZenvatroVoice voice = null!;
    /// <summary> The syringe burst effect from the bundle. </summary>
    public GameObject burstTemplate = null!;
    /// <summary> The two syringe scrap items that burst out of it. </summary>
    public Item retaSyringe = null!, ghkSyringe = null!;

    static readonly int MoveSpeedId = Animator.StringToHash("moveSpeed");
    static readonly int RushingId = Animator.StringToHash("rushing");
    static readonly int ListenId = Animator.StringToHash("listen");
    static readonly int FlinchId = Animator.StringToHash("flinch");
    static readonly int ChompId = Animator.StringToHash("chomp");
    static readonly int GrabId = Animator.StringToHash("grab");
    static readonly int ReleaseId = Animator.StringToHash("release");
    static readonly int DeathStateId = Animator.StringToHash("Death");
    static readonly int DeadId = Animator.StringToHash("Dead");

    static readonly ZenvatroVoice.Line[] ChatterLines = { ZenvatroVoice.Line.Roam, ZenvatroVoice.Line.Barka4 };

    public const float Size = 2f;

    public const float ModelScale = 1.2658228f;

    /// <summary> How far the model floats above the agent's origin. </summary>
    public const float HoverHeight = 1.4101266f;

    /// <summary> The chin-first slam in the death clip. </summary>
    const float DeathChinHit = 13f / 30f;

    /// <summary> The second slam, on its side. </summary>
    const float DeathSideHit = 28f / 30f;

    const float DeathThudSideVolume = 0.8f;

    /// <summary> The cross-fade into the death clip. </summary>
    const float DeathBlend = 0.1f;

    /// <summary> When the jaws close on the victim, and when the chomp is over. </summary>
    const float ChompKillTime = 16f / 30f;

    const float ChompEndTime = 1.6f;

    /// <summary> The jaws opening before the tongue shoots out. </summary>
    const float GrabJawOpen = 0.2f;

    const float SightHalfAngle = 45f;
    const int SightProximity = 2;

    /// <summary> What it hears at all. </summary>
    const float LoudEnough = 0.5f;

    /// <summary> Only shouting at it draws it in. </summary>
    const int VoiceNoiseId = 75;
    const float ShoutingLoudness = 0.65f;

    /// <summary> Footsteps are never passed on to the server. </summary>
    const int FootstepNoiseId = 7;

    const int OwnFootstepNoiseId = 6;

    const float PassOnGap = 0.25f;

    const float ListenCooldown = 2f;
    const float InvestigateLinger = 3f;
    const float InvestigateSpeedFactor = 1.4f;

    /// <summary> The stop when it spots someone, before it rushes. </summary>
    const float SpotPause = 0.4f;

    /// <summary> How long the target may stay out of sight before it gives up. </summary>
    const float GiveUpUnseen = 1f;

    const float FaceFront = 1.2025316f;

    const float AttackReach = 2.3025317f;

    const float RushSightHalfAngle = 70f;
    const float RushSightFactor = 1.5f;

    /// <summary> Where the victim is held for the bite. </summary>
    const float ChompDistance = 2.0025315f;

    /// <summary> The reach of the tongue. </summary>
    const float GrabMinDistance = 3.0025315f;
    const float GrabMaxDistance = 3.8025315f;

    const float HoldEaseIn = 0.25f;

    /// <summary> Wrapping the tongue round the chest. </summary>
    const float ChestHeight = 1.2f;
    const float WrapRadius = 0.45f;
    const float WrapTurns = 1.5f;
    const float WrapDrop = 0.22f;

    const float TongueShootTime = 0.45f;

    const float TongueRetractTime = 0.35f;

    /// <summary> Held up off the ground by this much, reaching it in this long. </summary>
    const float CarryLift = 0.5f;
    const float LiftEaseTime = 1f;

    /// <summary> Spare time on top of the carrying path before it lets go anyway. </summary>
    const float CarryTimeSpare = 4f;
    const float ArriveDistance = 1.5f;

    /// <summary> Keeps the carried player off walls in front. </summary>
    const float CarryWallClearance = 0.5f;
    const float CarryClosest = 1.6025316f;

    const float CarryLetOutSpeed = 3f;

    /// <summary> How far down counts as a ledge, and how far from the spot to look for one. </summary>
    const float LedgeDepth = 6f;
    const float LedgeProbe = 1.6f;

    /// <summary> Where it wanders off to after letting go. </summary>
    const float MoveOnMin = 8f;
    const float MoveOnMax = 15f;

    /// <summary> The held player's camera looks just below the face. </summary>
    const float HeldViewDrop = 0.56962025f;
    const float HeldViewFov = 80f;

    /// <summary>
    /// -1 means the mesh has no grin shape; the same goes for skinSlot with no skin material.
    /// </summary>
    int grinShape = -1;
    const float GrinOnRate = 5f;
    const float GrinOffRate = 2f;

    const float TongueWrapVolume = 0.9f;
    const float BiteLeadIn = 0.09f;

    const float OpenJawMouthShare = 0.5f;

    readonly Queue<ZenvatroVoice.Line> sayNext = new();

    /// <summary> Only hits from this far round the back hurt it. </summary>
    const float BackHitAngle = 100f;
    const float HurtFlashTime = 0.4f;

    static readonly Color HurtGlow = new Color(0.9f, 0.04f, 0.02f) * 0.35f;
    static readonly Color HurtTint = new Color(1f, 0.25f, 0.22f);
    static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
    static readonly int EmissiveWeightId = Shader.PropertyToID("_EmissiveExposureWeight");
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    MaterialPropertyBlock? hurtBlock;
    float hurt;
    int skinSlot = -1;

    /// <summary> The burst comes this long after the last words end. </summary>
    const float BurstAfterLine = 0.15f;

    /// <summary> The rumble starts this long before the burst. </summary>
    const float RumbleLead = 1.2f;

    /// <summary> The head quivering before the burst. </summary>
    const float TrembleMove = 0.025f;
    const float TrembleTurn = 1.2f;
    const float TrembleRate = 22f;
    float rumbleStart = -1f;

    readonly List<int> chatterLeft = new();
    int lastChatter = -1;

    const float ThrowOutMin = 2f;
    const float ThrowOutMax = 3.5f;
    const float ThrowUpMin = 2f;
    const float ThrowUpMax = 3.5f;

    /// <summary> Deg/sec for the tumble. </summary>
    const float TumbleMin = 300f;
    const float TumbleMax = 800f;

    System.Random enemyRandom = null!;
    PlayerControllerB? victim;
    Vector3 holdFrom;
    float holdDistance;
    float holdTime;
    float carryDistance;
    float carryHeld;
    float lift;
    float liftTarget;
    float grinTarget;
    float grin;
    Vector3 investigatePosition;
    float lingerTimer;
    float spotTimer;
    float rushTimer;
    float unseenTimer;
    float carryTimer;
    Vector3 lastSeenPosition;
    Vector3 carryTo;
    Vector3 releasePosition;
    Vector3 carryStart;
    float carryTimeLimit;
    bool releaseSent;
    float lastListen = -99f;
    float lastPassedOn = -1f;
    Quaternion modelRestRotation = Quaternion.identity;

    /// <summary>
    /// How fast it's moving, measured by distance travelled.
    /// </summary>
    float smoothedSpeed;

    Vector3 previousPosition;

    Coroutine? specialRoutine;
    float speakingUntil;
    float nextChatter;
    bool barkantoolyThisChase;
    static AudioClip? silence;

    internal PlayerControllerB? testHearPlayer;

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

    /// <summary>
    /// These three states count as an attack in progress: new attacks, touches and the listen
    /// reaction are ignored during them.
    /// </summary>
    bool InAttack => currentBehaviourStateIndex is (int)State.Chomping or (int)State.Grabbing or (int)State.Carrying;

    [System.Diagnostics.Conditional("DEBUG")]
    void LogIfDebugBuild(string text)
    {
        Plugin.Logger.LogInfo(text);
    }

    public override void Start()
    {
        base.Start();
        // Seeded from the map seed and the enemy index, so the random choices repeat for the same
        // seed and index.
        enemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex);
        enemyHP = Plugin.BoundConfig.Health.Value;
        modelRestRotation = modelRoot.localRotation;
        previousPosition = transform.position;
        RouteToGameMixer(gameObject);
        // Falls back to a short silent clip when no death sound is set; the clip is shared by all
        // instances.
        if (dieSFX == null)
        {
            silence ??= AudioClip.Create("ZenvatroSilence", 64, 1, 44100, false);
            dieSFX = silence;
        }
        if (face != null && face.sharedMesh != null)
        {
            grinShape = face.sharedMesh.GetBlendShapeIndex("Grin");
            skinSlot = Array.FindIndex(face.sharedMaterials, m => m != null && m.name.StartsWith("Zenvatro_Skin"));
        }
        currentBehaviourStateIndex = (int)State.Roaming;
        nextChatter = Time.time + ChatterGap();
        StartSearch(transform.position);
        // A player set to be heard before Start is heard once, and then cleared.
        if (IsOwner && testHearPlayer != null)
        {
            Hear(testHearPlayer.transform.position);
            testHearPlayer = null;
        }
    }

    public override void Update()
    {
        base.Update();

        float dt = Time.deltaTime;
        // Speed is measured from the position change, so it also works on clients, where the agent
        // does not drive movement.
        float speed = dt > 0f ? Vector3.Distance(transform.position, previousPosition) / dt : 0f;
        previousPosition = transform.position;
        smoothedSpeed = Mathf.Lerp(smoothedSpeed, speed, 6f * dt);
        // Half-open mouth while dead or rushing, closed during attacks, and full mouth movement
        // otherwise.
        voice.mouthShare = isEnemyDead || currentBehaviourStateIndex == (int)State.Rushing ? OpenJawMouthShare
            : InAttack ? 0f : 1f;
        if (isEnemyDead)
        {
            grinTarget = 0f;
            return;
        }

        if (IsOwner) SpeakNext();

        creatureAnimator.SetFloat(MoveSpeedId, smoothedSpeed);
        creatureAnimator.SetBool(RushingId, currentBehaviourStateIndex == (int)State.Rushing);

        // A stun breaks any hold or attack in progress.
        if (stunNormalizedTimer > 0f)
        {
            agent.speed = 0f;
            if (victim != null || specialRoutine != null) LetGo();
        }
    }

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        grin = Mathf.MoveTowards(grin, grinTarget, (grinTarget > grin ? GrinOnRate : GrinOffRate) * dt);
        if (grinShape >= 0) face.SetBlendShapeWeight(grinShape, grin * 100f);

        // The rate reaches the full CarryLift in LiftEaseTime.
        lift = Mathf.MoveTowards(lift, liftTarget, CarryLift / LiftEaseTime * dt);
        modelRoot.localPosition = new Vector3(0f, HoverHeight + lift, 0f);
        // Reset every frame so that Tremble's offsets do not build up.
        modelRoot.localRotation = modelRestRotation;
        if (rumbleStart >= 0f) Tremble(Time.time - rumbleStart);

        if (hurt > 0f && skinSlot >= 0)
        {
            // The flash fades from 1 to 0 over HurtFlashTime.
            hurt = Mathf.Max(0f, hurt - dt / HurtFlashTime);
            hurtBlock ??= new MaterialPropertyBlock();
            face.GetPropertyBlock(hurtBlock, skinSlot);
            hurtBlock.SetColor(EmissiveColorId, HurtGlow * hurt);
            hurtBlock.SetFloat(EmissiveWeightId, 0f);
            hurtBlock.SetColor(BaseColorId, Color.Lerp(Color.white, HurtTint, hurt));
            face.SetPropertyBlock(hurtBlock, skinSlot);
        }

        if (victim == null) return;
        // Lets go if the victim died, left, or was taken over by something else.
        if (victim.isPlayerDead || !victim.isPlayerControlled || victim.inAnimationWithEnemy != this)
        {
            LetGo();
            return;
        }

        holdTime += dt;
        Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        Vector3 held;
        if (currentBehaviourStateIndex == (int)State.Carrying)
        {
            float room = carryDistance;
            Vector3 from = transform.position + Vector3.up * (ChestHeight + lift);
            // The ray reaches carryDistance plus the clearance, so a wall counts only once it is
            // close enough to push the held player nearer.
            if (Physics.Raycast(from, forward, out RaycastHit hit, carryDistance + CarryWallClearance,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                room = Mathf.Max(CarryClosest, hit.distance - CarryWallClearance);
            // Pulls in at once when a wall gets closer, but lets out again only at
            // CarryLetOutSpeed, so the held player never pops outward when the ray clears.
            carryHeld = room < carryHeld ? room : Mathf.MoveTowards(carryHeld, room, CarryLetOutSpeed * dt);
            held = transform.position + forward * carryHeld + Vector3.up * lift;
        }
        else
        {
            // Eases the victim from where it was grabbed to holdDistance in front, keeping its
            // height, over HoldEaseIn.
            Vector3 target = transform.position + forward * holdDistance;
            target.y = holdFrom.y;
            held = Vector3.Lerp(holdFrom, target, Mathf.SmoothStep(0f, 1f, holdTime / HoldEaseIn));
        }
        victim.transform.position = held;
        Vector3 toMe = transform.position - held;
        toMe.y = 0f;
        // Skipped when the victim is almost on top of it, since LookRotation needs a non-zero
        // direction.
        if (toMe.sqrMagnitude > 0.001f) victim.transform.rotation = Quaternion.LookRotation(toMe);

        if (victim == GameNetworkManager.Instance.localPlayerController)
            HeldPlayerCamera.LookAtThisFrame(facePoint.position - Vector3.up * HeldViewDrop, HeldViewFov);

        if (currentBehaviourStateIndex is (int)State.Grabbing or (int)State.Carrying)
            tongue.SetWrap(held + Vector3.up * (ChestHeight + WrapDrop / 2f), WrapRadius, WrapTurns, WrapDrop);
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        // Stunned, dead, or all players dead: the AI does nothing this interval.
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead || stunNormalizedTimer > 0f) return;

        switch ((State)currentBehaviourStateIndex)
        {
            case State.Roaming:
                agent.speed = Plugin.BoundConfig.RoamSpeed.Value;
                if (!LookForPlayers()) Chatter();
                break;

            case State.Investigating:
                agent.speed = Plugin.BoundConfig.RoamSpeed.Value * InvestigateSpeedFactor;
                if (LookForPlayers()) break;
                Chatter();
                // It arrives when close, or when the path is gone. Then it stands for
                // InvestigateLinger before roaming again.
                if (Vector3.Distance(transform.position, investigatePosition) < ArriveDistance
                    || !agent.pathPending && !agent.hasPath)
                {
                    agent.speed = 0f;
                    lingerTimer -= AIIntervalTime;
                    if (lingerTimer <= 0f) GoBackToRoaming(investigatePosition);
                }
                break;

            case State.Spotted:
                agent.speed = 0f;
                FaceTarget();
                spotTimer -= AIIntervalTime;
                if (spotTimer <= 0f) StartRush();
                break;

            case State.Rushing:
                UpdateRush();
                break;

            case State.Carrying:
                carryTimer += AIIntervalTime;
                bool arrived = Vector3.Distance(transform.position, carryTo) < ArriveDistance;
                // releaseSent keeps the release RPC from going out on every interval while the
                // release plays.
                if (!releaseSent && (arrived || carryTimer > carryTimeLimit))
                {
                    releaseSent = true;
                    Plugin.Logger.LogInfo($"Zenvatro let go {Vector3.Distance(carryStart, transform.position):F0} m from the grab ("
                        + (arrived ? "arrived" : "took too long")
                        + (releasePosition != Vector3.zero ? ", over a drop)" : ")"));
                    ReleaseClientRpc(releasePosition);
                }
                break;
        }
    }

    bool LookForPlayers()
    {
        PlayerControllerB seen = CheckLineOfSightForPlayer(SightHalfAngle, Mathf.RoundToInt(Plugin.BoundConfig.SightRange.Value), SightProximity);
        if (seen != null && PlayerIsTargetable(seen, false, false, true))
        {
            Spot(seen);
            return true;
        }
        return false;
    }

    void Spot(PlayerControllerB player)
    {
        targetPlayer = player;
        lastSeenPosition = player.transform.position;
        StopSearch(currentSearch, true);
        agent.speed = 0f;
        spotTimer = SpotPause;
        SpottedClientRpc();
        Say(ZenvatroVoice.Line.Spotted);
    }

    [ClientRpc]
    public void SpottedClientRpc()
    {
        SwitchToBehaviourStateOnLocalClient((int)State.Spotted);
        grinTarget = 1f;
    }

    void StartRush()
    {
        rushTimer = 0f;
        unseenTimer = 0f;
        // Rolled once per chase as a percentage; SpeakNext then plays the extra line at most once.
        barkantoolyThisChase = enemyRandom.NextDouble() * 100d < Plugin.BoundConfig.ChaseBarkantoolyChance.Value;
        agent.speed = Plugin.BoundConfig.RushSpeed.Value;
        SwitchToBehaviourClientRpc((int)State.Rushing);
    }

    void UpdateRush()
    {
        // Gives up on a target that can no longer be targeted, without waiting for the timers.
        if (targetPlayer == null || !PlayerIsTargetable(targetPlayer, false, false, true))
        {
            GiveUp();
            return;
        }
        agent.speed = Plugin.BoundConfig.RushSpeed.Value;
        rushTimer += AIIntervalTime;

        float range = Plugin.BoundConfig.SightRange.Value * RushSightFactor;
        bool sees = CheckLineOfSightForPosition(targetPlayer.gameplayCamera.transform.position, RushSightHalfAngle,
            Mathf.RoundToInt(range), SightProximity);
        if (sees)
        {
            unseenTimer = 0f;
            lastSeenPosition = targetPlayer.transform.position;
        }
        else
            unseenTimer += AIIntervalTime;
        SetDestinationToPosition(lastSeenPosition);

        Vector3 toTarget = targetPlayer.transform.position - transform.position;
        toTarget.y = 0f;
        // Attacks only while the target is in sight, so it does not bite through walls.
        if (sees && toTarget.magnitude < AttackReach)
        {
            Attack(targetPlayer);
            return;
        }
        if (unseenTimer > GiveUpUnseen || rushTimer > Plugin.BoundConfig.RushTime.Value)
            GiveUp();
    }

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

    void FaceTarget()
    {
        if (targetPlayer == null) return;
        Vector3 toTarget = targetPlayer.transform.position - transform.position;
        toTarget.y = 0f;
        if (toTarget.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toTarget), 360f * AIIntervalTime);
    }

    void GoBackToRoaming(Vector3 searchFrom)
    {
        targetPlayer = null;
        SwitchToBehaviourClientRpc((int)State.Roaming);
        StartSearch(searchFrom);
    }

    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        if (isEnemyDead) return;

        bool voiceChat = noiseID == VoiceNoiseId;
        // Voice chat needs shouting loudness and the config switch. Every other noise only needs
        // LoudEnough.
        if (voiceChat ? !Plugin.BoundConfig.VoiceChatAttracts.Value || noiseLoudness < ShoutingLoudness
                      : noiseLoudness < LoudEnough)
            return;

        if (IsOwner)
        {
            Hear(noisePosition);
            return;
        }
        // Only the owner runs the AI, so other clients send noises on to it. Footsteps are left
        // out and sends are spaced at least PassOnGap apart to limit RPC traffic.
        if (noiseID != FootstepNoiseId && noiseID != OwnFootstepNoiseId && Time.time - lastPassedOn > PassOnGap)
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

    void Hear(Vector3 position)
    {
        var state = (State)currentBehaviourStateIndex;
        // Noises only matter while roaming or investigating, not during a chase or an attack.
        if (isEnemyDead || inSpecialAnimation || state is not (State.Roaming or State.Investigating)) return;

        // The listen animation plays at most once per ListenCooldown, even when noises keep
        // coming.
        if (Time.time - lastListen > ListenCooldown)
        {
            lastListen = Time.time;
            ListenClientRpc();
        }
        investigatePosition = position;
        lingerTimer = InvestigateLinger;
        StopSearch(currentSearch, true);
        SetDestinationToPosition(position);
        if (state != State.Investigating) SwitchToBehaviourClientRpc((int)State.Investigating);
    }

    [ClientRpc]
    public void ListenClientRpc()
    {
        creatureAnimator.SetTrigger(ListenId);
    }

    internal void TestSay(ZenvatroVoice.Line line)
    {
        if (IsOwner && !isEnemyDead) SayNow(line);
    }

    internal void TestHear(PlayerControllerB player)
    {
        if (IsOwner) Hear(player.transform.position);
    }

    void Say(ZenvatroVoice.Line line)
    {
        // The same line is never queued twice.
        if (!sayNext.Contains(line)) sayNext.Enqueue(line);
        SpeakNext();
    }

    void SpeakNext()
    {
        // A queued line waits until the current one ends. The chase line repeats whenever it is
        // free during a rush.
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

    void SpeakAlso(ZenvatroVoice.Line line)
    {
        // Layered lines extend the speaking time only if they run past the current line.
        speakingUntil = Mathf.Max(speakingUntil, Time.time + voice.Length(line));
        nextChatter = speakingUntil + ChatterGap();
        SayAlsoClientRpc((int)line);
    }

    [ClientRpc]
    public void SayAlsoClientRpc(int line)
    {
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

    void SayNow(ZenvatroVoice.Line line)
    {
        sayNext.Clear();
        Speak(line);
    }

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

    void Chatter()
    {
        if (Time.time < speakingUntil || sayNext.Count > 0 || Time.time < nextChatter) return;
        Speak(ChatterLines[NextChatterLine()]);
    }

    int NextChatterLine()
    {
        if (chatterLeft.Count == 0)
            for (int i = 0; i < ChatterLines.Length; i++)
                chatterLeft.Add(i);
        int pick = enemyRandom.Next(chatterLeft.Count);
        // Avoids repeating the last chatter line when a new round starts, except when only one
        // line is left. Each round plays every line once.
        if (chatterLeft[pick] == lastChatter && chatterLeft.Count > 1)
            pick = (pick + 1) % chatterLeft.Count;
        lastChatter = chatterLeft[pick];
        chatterLeft.RemoveAt(pick);
        return lastChatter;
    }

    float ChatterGap()
    {
        float min = Plugin.BoundConfig.ChatterGapMin.Value;
        // A max set below min is raised to min.
        float max = Mathf.Max(min, Plugin.BoundConfig.ChatterGapMax.Value);
        return Mathf.Lerp(min, max, (float)enemyRandom.NextDouble());
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        if (isEnemyDead || stunNormalizedTimer > 0f || inSpecialAnimation || InAttack) return;
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, false, false);
        // The player must not already be held by an enemy.
        if (player != null && player.inAnimationWithEnemy == null)
            TouchedServerRpc((int)player.playerClientId);
    }

    [ServerRpc(RequireOwnership = false)]
    public void TouchedServerRpc(int playerId)
    {
        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
        var state = (State)currentBehaviourStateIndex;
        if (isEnemyDead || inSpecialAnimation || InAttack || !PlayerIsTargetable(player, false, false, true)) return;
        // Touching it mid-rush or while it is spotting someone attacks at once; otherwise the
        // touch only counts as being spotted.
        if (state is State.Rushing or State.Spotted)
        {
            Attack(player);
            return;
        }
        Spot(player);
    }

    void Attack(PlayerControllerB player)
    {
        // A second attack while one is underway is ignored.
        if (InAttack) return;
        Vector3 toPlayer = player.transform.position - transform.position;
        toPlayer.y = 0f;
        float yRot = toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer).eulerAngles.y : transform.eulerAngles.y;
        int playerId = (int)player.playerClientId;

        // KillChance is a percentage. Otherwise it grabs and carries the player instead.
        if (enemyRandom.NextDouble() * 100d < Plugin.BoundConfig.KillChance.Value)
        {
            SayNow(ZenvatroVoice.Line.Eating);
            ChompClientRpc(playerId, transform.position, yRot);
            return;
        }

        // Silenced before the grab; the chosen drop spot is needed for the carry time limit.
        Hush();
        ChooseDropSpot(out carryTo, out releasePosition, out float pathLength);
        // Time limit is path length over carry speed plus spare. Example: 20 m at 4 m/s with 4 s
        // spare gives 9 s.
        carryTimeLimit = pathLength / Plugin.BoundConfig.CarrySpeed.Value + CarryTimeSpare;
        releaseSent = false;
        GrabClientRpc(playerId, transform.position, yRot);
    }

    [ClientRpc]
    public void ChompClientRpc(int playerId, Vector3 position, float yRot)
    {
        StartSpecial(ChompRoutine(StartOfRound.Instance.allPlayerScripts[playerId], position, yRot));
    }

    IEnumerator ChompRoutine(PlayerControllerB player, Vector3 position, float yRot)
    {
        SwitchToBehaviourStateOnLocalClient((int)State.Chomping);
        FreezeForSpecial(position, yRot);
        Hold(player, ChompDistance);
        grinTarget = 1f;
        creatureAnimator.SetTrigger(ChompId);

        // The bite sound starts BiteLeadIn early so it lands as the jaws close at ChompKillTime.
        yield return new WaitForSeconds(ChompKillTime - BiteLeadIn);
        creatureSFX.PlayOneShot(biteClip, 1f);
        WalkieTalkie.TransmitOneShotAudio(creatureSFX, biteClip, 1f);
        yield return new WaitForSeconds(BiteLeadIn);

        // Only the victim's own client kills the player. The victim check skips the kill if the
        // grip was broken during the lead-in.
        if (victim == player && player == GameNetworkManager.Instance.localPlayerController && !player.isPlayerDead)
            player.KillPlayer(transform.forward * 3f + Vector3.up, true, CauseOfDeath.Mauling, 0, default, false);
        ReleaseVictim();
        RoundManager.Instance.PlayAudibleNoise(transform.position, 15f, 0.6f, 0, false, 7767);

        yield return new WaitForSeconds(ChompEndTime - ChompKillTime);
        grinTarget = 0f;
        if (IsOwner) Say(ZenvatroVoice.Line.Barka4);
        EndSpecial();
    }

    [ClientRpc]
    public void GrabClientRpc(int playerId, Vector3 position, float yRot)
    {
        StartSpecial(GrabRoutine(StartOfRound.Instance.allPlayerScripts[playerId], position, yRot));
    }

    IEnumerator GrabRoutine(PlayerControllerB player, Vector3 position, float yRot)
    {
        SwitchToBehaviourStateOnLocalClient((int)State.Grabbing);
        FreezeForSpecial(position, yRot);
        Vector3 toPlayer = player.transform.position - transform.position;
        toPlayer.y = 0f;
        Hold(player, Mathf.Clamp(toPlayer.magnitude, GrabMinDistance, GrabMaxDistance));
        grinTarget = 1f;
        creatureAnimator.SetTrigger(GrabId);

        yield return new WaitForSeconds(GrabJawOpen);
        creatureSFX.PlayOneShot(tongueWrapClip, TongueWrapVolume);
        WalkieTalkie.TransmitOneShotAudio(creatureSFX, tongueWrapClip, TongueWrapVolume);
        for (float t = 0f; t < TongueShootTime; t += Time.deltaTime)
        {
            // Ease-out: the tongue starts fast and slows to full length. At half the time it is at
            // 75%.
            float shot = 1f - (1f - t / TongueShootTime) * (1f - t / TongueShootTime);
            tongue.Length = shot * tongue.WrapPathLength();
            yield return null;
        }
        // The victim was dropped mid-shot, for example by LetGo, so there is nothing to carry.
        if (victim != player) yield break;

        Vector3 held = player.transform.position - transform.position;
        held.y = 0f;
        carryDistance = carryHeld = held.magnitude;
        carryStart = transform.position;
        liftTarget = CarryLift;
        // Cleared so the base class moves the body again during the carry; the agent is switched
        // back on only on the owner.
        inSpecialAnimation = false;
        SwitchToBehaviourStateOnLocalClient((int)State.Carrying);
        if (IsOwner)
        {
            carryTimer = 0f;
            agent.enabled = true;
            agent.Warp(transform.position);
            agent.speed = Plugin.BoundConfig.CarrySpeed.Value;
            SetDestinationToPosition(carryTo);
        }
        while (currentBehaviourStateIndex == (int)State.Carrying && victim == player)
        {
            tongue.Length = tongue.WrapPathLength();
            yield return null;
        }
    }

    void ChooseDropSpot(out Vector3 carryTo, out Vector3 releaseAt, out float pathLength)
    {
        carryTo = transform.position;
        // Vector3.zero stands for "no drop" here and in ReleaseRoutine, so a real drop at the
        // world origin would be treated as none.
        releaseAt = Vector3.zero;
        pathLength = 0f;
        float min = Plugin.BoundConfig.CarryDistanceMin.Value;
        float max = Mathf.Max(min, Plugin.BoundConfig.CarryDistanceMax.Value);
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        var path = new NavMeshPath();
        float bestScore = float.MaxValue;

        for (int attempt = 0; attempt < 48; attempt++)
        {
            float angle = (float)enemyRandom.NextDouble() * Mathf.PI * 2f;
            // Straight-line distances start at 60% of min because the path is usually longer than
            // the straight line; only path length is checked against the range.
            float distance = Mathf.Lerp(min * 0.6f, max, (float)enemyRandom.NextDouble());
            Vector3 candidate = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
            if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 4f, NavMesh.AllAreas)
                || !NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path)
                || path.status != NavMeshPathStatus.PathComplete)
                continue;

            float length = PathLength(path);
            bool inRange = length >= min && length <= max;
            // The first in-range spot with a drop is taken at once. Otherwise the best-scoring
            // spot is kept, and releaseAt stays zero, meaning no drop.
            if (inRange && FindDrop(hit.position, mask, out Vector3 drop))
            {
                carryTo = hit.position;
                releaseAt = drop;
                pathLength = length;
                Plugin.Logger.LogInfo($"Zenvatro carrying someone {length:F0} m to a drop");
                return;
            }
            // Spots in range score by distance from the middle of the range. Out-of-range spots
            // get 1000 added so any in-range spot beats them. Example: min 10, max 30, length 25
            // scores 5.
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

    bool FindDrop(Vector3 spot, int mask, out Vector3 drop)
    {
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI / 4f;
            Vector3 edge = spot + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * LedgeProbe + Vector3.up * 0.3f;
            // A side counts as a ledge when nothing blocks the way out to it and no ground lies
            // within LedgeDepth below. The eight probes are 45 degrees apart.
            if (!Physics.Linecast(spot + Vector3.up, edge + Vector3.up * 0.7f, mask, QueryTriggerInteraction.Ignore)
                && !Physics.Raycast(edge, Vector3.down, LedgeDepth, mask, QueryTriggerInteraction.Ignore))
            {
                drop = edge;
                return true;
            }
        }
        drop = Vector3.zero;
        return false;
    }

    static float PathLength(NavMeshPath path)
    {
        Vector3[] corners = path.corners;
        float length = 0f;
        for (int i = 1; i < corners.Length; i++)
            length += Vector3.Distance(corners[i - 1], corners[i]);
        return length;
    }

    void MoveOn(Vector3 awayFrom)
    {
        var path = new NavMeshPath();
        float bestDistance = -1f;
        Vector3 best = transform.position;
        for (int attempt = 0; attempt < 12; attempt++)
        {
            float angle = (float)enemyRandom.NextDouble() * Mathf.PI * 2f;
            float distance = Mathf.Lerp(MoveOnMin, MoveOnMax, (float)enemyRandom.NextDouble());
            Vector3 candidate = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
            if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 3f, NavMesh.AllAreas)
                && NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path)
                && path.status == NavMeshPathStatus.PathComplete)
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
            SetDestinationToPosition(best);
        }
    }

    [ClientRpc]
    public void ReleaseClientRpc(Vector3 releaseAt)
    {
        StartSpecial(ReleaseRoutine(releaseAt));
    }

    IEnumerator ReleaseRoutine(Vector3 releaseAt)
    {
        // The body has to be free to turn and snap before the victim lets go.
        inSpecialAnimation = false;
        serverPosition = transform.position;
        PlayerControllerB? held = victim;
        if (held != null && releaseAt != Vector3.zero)
        {
            Vector3 toDrop = releaseAt - transform.position;
            toDrop.y = 0f;
            if (toDrop.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(toDrop);
            // Puts the victim over the ledge so the fall does the rest.
            held.transform.position = releaseAt;
        }
        ReleaseVictim();
        if (IsOwner) agent.speed = 0f;
        creatureAnimator.SetTrigger(ReleaseId);
        liftTarget = 0f;

        float from = tongue.Length;
        for (float t = 0f; t < TongueRetractTime; t += Time.deltaTime)
        {
            // Quadratic ease from the current length down to zero.
            tongue.Length = from * (1f - t / TongueRetractTime) * (1f - t / TongueRetractTime);
            yield return null;
        }
        tongue.Clear();
        grinTarget = 0f;
        specialRoutine = null;
        if (IsOwner)
        {
            GoBackToRoaming(transform.position);
            MoveOn(transform.position + transform.forward * 3f);
            Say(ZenvatroVoice.Line.Barka4);
        }
    }

    public override void HitEnemy(int force = 1, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead) return;
        Flinch();
        if (IsOwner)
            TakeHit(force, playerWhoHit != null && IsBehindHim(playerWhoHit.transform.position), playerWhoHit);
    }

    void Flinch()
    {
        creatureAnimator.SetTrigger(FlinchId);
        if (victim != null || specialRoutine != null) LetGo();
    }

    void TakeHit(int force, bool fromBehind, PlayerControllerB? hitter)
    {
        // Only hits from behind take health, but any hit still flinches and can set it on the
        // hitter.
        if (fromBehind)
        {
            enemyHP -= force;
            HurtClientRpc();
        }
        if (enemyHP <= 0)
        {
            KillEnemyOnOwnerClient(false);
            return;
        }
        if (hitter != null && PlayerIsTargetable(hitter, false, false, true)
            && currentBehaviourStateIndex is (int)State.Roaming or (int)State.Investigating)
            Spot(hitter);
    }

    bool IsBehindHim(Vector3 position)
    {
        Vector3 toHitter = position - transform.position;
        toHitter.y = 0f;
        // A hitter exactly on top of it counts as in front.
        return toHitter.sqrMagnitude > 0.0001f && Vector3.Angle(transform.forward, toHitter) > BackHitAngle;
    }

    [ClientRpc]
    public void HurtClientRpc()
    {
        hurt = 1f;
    }

    internal void TestHit(bool fromBehind)
    {
        if (IsOwner && !isEnemyDead)
        {
            TestFlinchClientRpc();
            TakeHit(1, fromBehind, null);
        }
    }

    [ClientRpc]
    public void TestFlinchClientRpc()
    {
        if (!isEnemyDead) Flinch();
    }

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        // Cleared so that a flinch triggered just before death doesn't override the death clip.
        creatureAnimator.ResetTrigger(FlinchId);
        creatureAnimator.SetBool(DeadId, true);
        creatureAnimator.CrossFadeInFixedTime(DeathStateId, DeathBlend);
        LetGo();
        sayNext.Clear();
        // When destroyed, there are no last words or burst.
        if (destroy)
        {
            voice.Stop();
            return;
        }
        voice.Say(ZenvatroVoice.Line.Barkantooly);
        StartCoroutine(DeathThuds());
        StartCoroutine(BurstAfterLastWords());
    }

    void Tremble(float t)
    {
        float strength = Mathf.Clamp01(t / RumbleLead);
        // Squared so the shake builds slowly, then hard near the burst.
        strength *= strength;
        float phase = t * TrembleRate;
        // Each Perlin value is mapped from 0..1 to -1..1.
        Vector3 shake = new Vector3(Mathf.PerlinNoise(phase, 0.3f), Mathf.PerlinNoise(0.7f, phase), Mathf.PerlinNoise(phase, phase + 5f)) * 2f - Vector3.one;
        modelRoot.localPosition += shake * (TrembleMove * strength);
        modelRoot.localRotation = modelRestRotation * Quaternion.Euler(shake.z * TrembleTurn * strength, shake.x * TrembleTurn * strength, shake.y * TrembleTurn * strength);
    }

    IEnumerator DeathThuds()
    {
        yield return new WaitForSeconds(DeathChinHit);
        creatureSFX.PlayOneShot(deathThudChin, 1f);
        WalkieTalkie.TransmitOneShotAudio(creatureSFX, deathThudChin, 1f);
        yield return new WaitForSeconds(DeathSideHit - DeathChinHit);
        creatureSFX.PlayOneShot(deathThudSide, DeathThudSideVolume);
    }

    IEnumerator BurstAfterLastWords()
    {
        // The wait ends RumbleLead before the burst, so the rumble leads into it. If the last line
        // is shorter than RumbleLead minus BurstAfterLine, the wait clamps to zero and the burst
        // comes late.
        yield return new WaitForSeconds(Mathf.Max(0f, voice.Length(ZenvatroVoice.Line.Barkantooly) + BurstAfterLine - RumbleLead));
        rumbleStart = Time.time;
        creatureSFX.PlayOneShot(burstRumble, 1f);
        WalkieTalkie.TransmitOneShotAudio(creatureSFX, burstRumble, 1f);
        yield return new WaitForSeconds(RumbleLead);
        rumbleStart = -1f;

        Vector3 center = face.bounds.center;
        // Only the owner spawns the networked syringes; every client plays the effect locally.
        if (IsOwner) SpawnSyringes(center);
        GameObject burst = Instantiate(burstTemplate, center, Quaternion.identity);
        burst.SetActive(true);
        // Every client gets the same seed, so the effect looks the same everywhere.
        burst.GetComponent<ZenvatroBurst>().Play(StartOfRound.Instance.randomMapSeed + (int)NetworkObjectId * 31 + 7);
        HideRemains();
        HurtLocalPlayer(center);
    }

    void HideRemains()
    {
        foreach (Renderer r in modelRoot.GetComponentsInChildren<Renderer>(true))
            r.enabled = false;
        ScanNodeProperties scanNode = GetComponentInChildren<ScanNodeProperties>();
        if (scanNode != null) scanNode.gameObject.SetActive(false);
    }

    /// <summary>
    /// Stops everything, including the death coroutines, and hides the body.
    /// </summary>
    void LateLandingDiedBefore()
    {
        StopAllCoroutines();
        specialRoutine = null;
        voice.Stop();
        rumbleStart = -1f;
        HideRemains();
    }

    internal static void RouteToGameMixer(GameObject root)
    {
        AudioMixerGroup[]? groups = SoundManager.Instance != null && SoundManager.Instance.diageticMixer != null
            ? SoundManager.Instance.diageticMixer.FindMatchingGroups("SFX")
            : null;
        if (groups == null || groups.Length == 0) return;
        foreach (AudioSource source in root.GetComponentsInChildren<AudioSource>(true))
            if (source.outputAudioMixerGroup == null)
                source.outputAudioMixerGroup = groups[0];
    }

    void HurtLocalPlayer(Vector3 at)
    {
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        if (player == null || player.isPlayerDead || !player.isPlayerControlled) return;

        Vector3 eyes = player.gameplayCamera.transform.position;
        float distance = Vector3.Distance(eyes, at);
        if (distance < 14f)
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
        else if (distance < 25f)
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);

        float radius = Plugin.BoundConfig.BurstRadius.Value;
        if (distance >= radius || Physics.Linecast(at, eyes, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            return;
        // Capped at health - 1 so the burst can hurt but never kill; a player on 1 health takes
        // nothing. Example: damage 40, radius 10, standing 5 m away gives 20.
        int damage = Mathf.Min(Mathf.RoundToInt(Plugin.BoundConfig.BurstDamage.Value * (1f - distance / radius)), player.health - 1);
        if (damage > 0)
            player.DamagePlayer(damage, true, true, CauseOfDeath.Blast, 0, false, (eyes - at).normalized * 6f);
    }

    void SpawnSyringes(Vector3 burstAt)
    {
        RoundManager round = RoundManager.Instance;
        // Value at least 1, and max at least min; Next's upper bound is exclusive, hence +1.
        int minValue = Mathf.Max(1, Plugin.BoundConfig.SyringeValueMin.Value);
        int maxValue = Mathf.Max(minValue, Plugin.BoundConfig.SyringeValueMax.Value);
        var values = new List<int>();

        foreach (MeshRenderer mesh in modelRoot.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Only meshes named Syringe_ become loot; the name picks which of the two items.
            if (!mesh.name.StartsWith("Syringe_") || !mesh.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null)
                continue;
            Item item = mesh.name.Contains("GHK") ? ghkSyringe : retaSyringe;
            SyringePose(mesh.transform, filter.sharedMesh.bounds, out Vector3 middle, out Vector3 along);
            GameObject spawned = Instantiate(item.spawnPrefab, middle, Quaternion.LookRotation(along), round.spawnedScrapContainer);
            SyringeItem syringe = spawned.GetComponent<SyringeItem>();
            spawned.GetComponent<NetworkObject>().Spawn(false);

            Vector3 outward = middle - burstAt;
            outward.y = 0f;
            // A syringe right at the center is thrown in a random direction.
            if (outward.sqrMagnitude < 0.0001f)
                outward = Quaternion.Euler(0f, (float)enemyRandom.NextDouble() * 360f, 0f) * Vector3.forward;
            Vector3 velocity = outward.normalized * Mathf.Lerp(ThrowOutMin, ThrowOutMax, (float)enemyRandom.NextDouble())
                               + Vector3.up * Mathf.Lerp(ThrowUpMin, ThrowUpMax, (float)enemyRandom.NextDouble());
            Vector3 spin = new Vector3((float)enemyRandom.NextDouble() - 0.5f, (float)enemyRandom.NextDouble() - 0.5f, (float)enemyRandom.NextDouble() - 0.5f).normalized
                           * Mathf.Lerp(TumbleMin, TumbleMax, (float)enemyRandom.NextDouble());
            // The landing is worked out here and sent along, so every client lands it in the same
            // place.
            syringe.TossClientRpc(velocity, spin, syringe.LandingOf(velocity, spin));
            int value = enemyRandom.Next(minValue, maxValue + 1);
            syringe.SetValueClientRpc(value);
            values.Add(value);
        }
        Plugin.Logger.LogInfo($"Zenvatro burst: {values.Count} syringes worth {string.Join(", ", values)}");
    }

    internal static void SyringePose(Transform syringe, Bounds mesh, out Vector3 middle, out Vector3 along)
    {
        Vector3 size = mesh.size;
        // The longest side of the mesh bounds is taken as the syringe's axis. The pointing
        // direction follows the side the center is offset to.
        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        Vector3 local = Vector3.zero;
        local[axis] = mesh.center[axis] >= 0f ? 1f : -1f;
        middle = syringe.TransformPoint(mesh.center);
        along = syringe.TransformDirection(local).normalized;
    }

    void LetGo()
    {
        if (specialRoutine != null)
        {
            StopCoroutine(specialRoutine);
            specialRoutine = null;
        }
        ReleaseVictim();
        tongue.Clear();
        liftTarget = 0f;
        grinTarget = 0f;
        // Only ends the special when one is running, so a plain LetGo does not send it back to
        // roaming.
        if (InAttack || inSpecialAnimation)
        {
            creatureAnimator.SetTrigger(ReleaseId);
            EndSpecial();
        }
    }

    void StartSpecial(IEnumerator routine)
    {
        if (specialRoutine != null) StopCoroutine(specialRoutine);
        specialRoutine = StartCoroutine(routine);
    }

    void FreezeForSpecial(Vector3 position, float yRot)
    {
        inSpecialAnimation = true;
        // The agent is off during the animation so it doesn't fight the fixed position.
        if (IsOwner && agent.enabled)
        {
            if (agent.isOnNavMesh) agent.ResetPath();
            agent.velocity = Vector3.zero;
            agent.enabled = false;
        }
        transform.position = position;
        transform.rotation = Quaternion.Euler(0f, yRot, 0f);
    }

    void EndSpecial()
    {
        specialRoutine = null;
        serverPosition = transform.position;
        inSpecialAnimation = false;
        // The agent and roaming are restarted only on the owner while it is alive and spawned.
        if (IsOwner && !isEnemyDead && NetworkObject.IsSpawned)
        {
            agent.enabled = true;
            agent.Warp(transform.position);
            SyncPositionToClients();
            GoBackToRoaming(transform.position);
            MoveOn(transform.position + transform.forward * 3f);
        }
    }

    void Hold(PlayerControllerB player, float distance)
    {
        victim = player;
        holdFrom = player.transform.position;
        holdDistance = distance;
        holdTime = 0f;
        inSpecialAnimationWithPlayer = player;
        player.inSpecialInteractAnimation = true;
        player.inAnimationWithEnemy = this;
        // Clears these flags, since the held player is moved by this enemy.
        player.isInElevator = false;
        player.isInHangarShipRoom = false;
    }

    void ReleaseVictim()
    {
        // The player's flags are left alone if another enemy now holds it.
        if (victim != null && victim.inAnimationWithEnemy == this)
        {
            victim.inSpecialInteractAnimation = false;
            victim.inAnimationWithEnemy = null;
        }
        victim = null;
        inSpecialAnimationWithPlayer = null;
    }

    public override void OnDestroy()
    {
        // Frees the victim so the player is not left stuck in the animation.
        ReleaseVictim();
        base.OnDestroy();
    }
}

// Stand-in for the game's enemy base class: the owner thinks every AIIntervalTime, moves its agent to
// its destination, searches the AI nodes, sees players in a cone (nothing blocks sight: there are no
// colliders), hears noises, and is hit and killed, with the plain vanilla effects the parts rely on.
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int thisEnemyIndex;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public AudioClip dieSFX;
    public NavMeshAgent agent;
    public Transform eye;
    public SkinnedMeshRenderer[] skinnedMeshRenderers = new SkinnedMeshRenderer[0];
    public float stunNormalizedTimer;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public bool inSpecialAnimation;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool isOutside;
    public Vector3 serverPosition;
    public Vector3 destination;
    public float AIIntervalTime = 0.2f;
    public AISearchRoutine currentSearch;
    public GameObject[] allAINodes = new GameObject[0];
    public GameObject[] nodesTempArray = new GameObject[0];
    public float syncMovementSpeed = 0.22f;
    public float addPlayerVelocityToDestination;
    public float updatePositionThreshold = 1f;
    private float targetYRotation;
    private float previousYRotation;
    public bool ventAnimationFinished = true;

    private float updateDestinationInterval;
    private Coroutine searchCoroutine;

    public virtual void Start()
    {
        if (agent == null)
        {
            agent = GetComponentInChildren<NavMeshAgent>();
        }
        if (eye == null)
        {
            eye = transform;
        }
        RoundManager round = RoundManager.Instance;
        if (round != null && !round.SpawnedEnemies.Contains(this))
        {
            round.SpawnedEnemies.Add(this);
        }
        SetEnemyOutside(enemyType != null && enemyType.isOutsideEnemy);
        serverPosition = transform.position;
        destination = transform.position;
    }

    public virtual void Update()
    {
        if (isEnemyDead)
        {
            return;
        }
        if (stunNormalizedTimer > 0f)
        {
            stunNormalizedTimer -= Time.deltaTime;
        }
        if (!IsOwner)
        {
            return;
        }
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 1E-04f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
    }

    // The owner's decision tick; the base walks the agent to the destination.
    public virtual void DoAIInterval()
    {
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            destination = RoundManager.Instance.GetNavMeshPosition(targetPlayer.transform.position);
        }
        if (!inSpecialAnimation && agent != null && agent.isOnNavMesh)
        {
            agent.SetDestination(destination);
        }
    }

    public void SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        movingTowardsTargetPlayer = false;
        // checkForPath is ignored in this stub and nothing is returned. In the game the method
        // returns a bool and, when asked, reports whether a path exists.
        destination = RoundManager.Instance.GetNavMeshPosition(position);
    }

    // A search walks from node to node, nearest first from where it stands, starting near the centre.
    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        StopSearch(currentSearch);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.searchCenter = startOfSearch;
        currentSearch.inProgress = true;
        currentSearch.unsearchedNodes = allAINodes.Where(n => n != null).ToList();
        searchCoroutine = StartCoroutine(Search(currentSearch));
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null)
        {
            return;
        }
        search.inProgress = false;
        if (searchCoroutine != null && search == currentSearch)
        {
            StopCoroutine(searchCoroutine);
            searchCoroutine = null;
        }
        if (clear)
        {
            search.unsearchedNodes.Clear();
            search.currentTargetNode = null;
        }
    }

    private IEnumerator Search(AISearchRoutine search)
    {
        Vector3 from = search.searchCenter;
        while (search.inProgress)
        {
            if (search.unsearchedNodes.Count == 0)
            {
                search.unsearchedNodes = allAINodes.Where(n => n != null).ToList();
                if (search.unsearchedNodes.Count == 0)
                {
                    yield break;
                }
            }
            GameObject node = search.unsearchedNodes.OrderBy(n => Vector3.Distance(from, n.transform.position)).First();
            search.unsearchedNodes.Remove(node);
            search.currentTargetNode = node;
            SetDestinationToPosition(node.transform.position);
            float giveUpAt = Time.time + 20f;
            while (search.inProgress && Vector3.Distance(transform.position, destination) > 1f && Time.time < giveUpAt)
            {
                yield return new WaitForSeconds(AIIntervalTime);
            }
            from = transform.position;
        }
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false,
        bool checkForHeldByEnemy = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead)
        {
            return false;
        }
        if (checkForHeldByEnemy && playerScript.inAnimationWithEnemy != null && playerScript.inAnimationWithEnemy != this)
        {
            return false;
        }
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside)
        {
            return false;
        }
        return !cannotBeInShip || !playerScript.isInHangarShipRoom;
    }

    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f,
        Transform overrideEye = null)
    {
        Transform from = overrideEye != null ? overrideEye : eye;
        float distance = Vector3.Distance(from.position, objectPosition);
        if (distance >= range)
        {
            return false;
        }
        if (distance < proximityAwareness)
        {
            return true;
        }
        return Vector3.Angle(from.forward, objectPosition - from.position) < width
            && !Physics.Linecast(from.position, objectPosition, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (PlayerIsTargetable(player) && CheckLineOfSightForPosition(player.gameplayCamera.transform.position, width, range, proximityAwareness))
            {
                return player;
            }
        }
        return null;
    }

    public float mostOptimalDistance;

    // Targets the nearest targetable player among the seats in play, keeping the old target when the
    // new one is hardly nearer.
    public bool TargetClosestPlayer(float bufferDistance = 1.5f, bool requireLineOfSight = false, float viewWidth = 70f)
    {
        mostOptimalDistance = 2000f;
        PlayerControllerB previousTarget = targetPlayer;
        targetPlayer = null;
        for (int i = 0; i < StartOfRound.Instance.connectedPlayersAmount + 1; i++)
        {
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[i];
            if (PlayerIsTargetable(player) && (!requireLineOfSight || CheckLineOfSightForPosition(player.gameplayCamera.transform.position, viewWidth, 40)))
            {
                float distance = Vector3.Distance(transform.position, player.transform.position);
                if (distance < mostOptimalDistance)
                {
                    mostOptimalDistance = distance;
                    targetPlayer = player;
                }
            }
        }
        if (targetPlayer != null && previousTarget != null && targetPlayer != previousTarget
            && Mathf.Abs(mostOptimalDistance - Vector3.Distance(transform.position, previousTarget.transform.position)) < bufferDistance)
        {
            targetPlayer = previousTarget;
        }
        return targetPlayer != null;
    }

    public PlayerControllerB GetClosestPlayer(bool requireLineOfSight = false, bool cannotBeInShip = false, bool cannotBeNearShip = false)
    {
        PlayerControllerB closest = null;
        float best = float.MaxValue;
        for (int i = 0; i < 4; i++)
        {
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[i];
            // cannotBeNearShip is never read in this stub.
            if (!PlayerIsTargetable(player, cannotBeInShip)
                || requireLineOfSight && !CheckLineOfSightForPosition(player.gameplayCamera.transform.position))
            {
                continue;
            }
            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (distance < best)
            {
                best = distance;
                closest = player;
            }
        }
        return closest;
    }

    // The players in sight; when all of them are, the whole crew.
    public PlayerControllerB[] GetAllPlayersInLineOfSight(float width = 45f, int range = 60, Transform eyeObject = null, float proximityCheck = -1f,
        int layerMask = -1)
    {
        var seen = new List<PlayerControllerB>();
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (PlayerIsTargetable(player) && CheckLineOfSightForPosition(player.gameplayCamera.transform.position, width, range, proximityCheck, eyeObject))
            {
                seen.Add(player);
            }
        }
        if (seen.Count == 4)
        {
            return StartOfRound.Instance.allPlayerScripts;
        }
        return seen.Count > 0 ? seen.ToArray() : null;
    }

    // A touch counts for the local player only, while this enemy can hurt them.
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation || stunNormalizedTimer > 0f)
        {
            return null;
        }
        PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
        if (player == null || player != GameNetworkManager.Instance.localPlayerController
            || !PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck))
        {
            return null;
        }
        return player;
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    [ClientRpc]
    public void SwitchToBehaviourClientRpc(int stateIndex)
    {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        if (currentBehaviourStateIndex != stateIndex)
        {
            previousBehaviourStateIndex = currentBehaviourStateIndex;
            currentBehaviourStateIndex = stateIndex;
        }
    }

    public void SyncPositionToClients()
    {
        // Only the local serverPosition is set in this stub. In the game the owner sends its
        // position to the other clients through an RPC.
        serverPosition = transform.position;
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        GetAINodes();
    }

    // The nodes of the side (inside or outside) the enemy is on.
    public void GetAINodes()
    {
        RoundManager round = RoundManager.Instance;
        allAINodes = round == null ? new GameObject[0] : isOutside ? round.outsideAINodes : round.insideAINodes;
    }

    // The node nearest the position, or the offset-th nearest (farthest first if asked).
    public Transform ChooseClosestNodeToPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0)
    {
        // avoidLineOfSight is ignored in this stub. In the game it skips nodes that players can
        // see.
        nodesTempArray = allAINodes.Where(n => n != null)
            .OrderBy(n => Vector3.Distance(pos, n.transform.position)).ToArray();
        return nodesTempArray.Length == 0 ? null : nodesTempArray[Mathf.Clamp(offset, 0, nodesTempArray.Length - 1)].transform;
    }

    // The enemy runs at the player itself rather than toward a destination.
    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    // Who runs the enemy's AI.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        NetworkObject.ChangeOwnership(newOwnerClientId);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    // A hit reaches the enemy on every client.
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false,
        int hitID = -1)
    {
        // In this stub only the calling client's HitEnemy runs. In the game the hit is also sent
        // to the other clients through RPCs.
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    // The owner decides a death; every client then runs KillEnemy.
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner && !isEnemyDead)
        {
            // In this stub only the owner's own KillEnemy runs. In the game the death is also sent
            // on to the other clients.
            KillEnemy(overrideDestroy);
        }
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (creatureVoice != null && dieSFX != null)
        {
            creatureVoice.PlayOneShot(dieSFX);
        }
        if (agent != null)
        {
            agent.enabled = false;
        }
        if (destroy && IsServer && NetworkObject != null && NetworkObject.IsSpawned)
        {
            NetworkObject.Despawn();
        }
    }

    public override void OnDestroy()
    {
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.SpawnedEnemies.Remove(this);
        }
        base.OnDestroy();
    }
}

// The state of an enemy's walk over the AI nodes.
public class AISearchRoutine
{
    public Vector3 searchCenter;
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
    public bool inProgress;
}

// Stand-in for the game's enemies, as far as the parts use them: each with the player loops and
// arrays the vanilla four-player code has, and the state the parts read and set.
using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// The cave dweller sees players' bodies as well as players; it starts as a baby (a prop players carry)
// and grows into the adult.
public class CaveDwellerAI : EnemyAI
{
    public GameObject adultContainer;
    public GameObject babyContainer;
    public float leapSpeed;
    public bool babyCrying;
    public bool rolledOver;
    public Transform spine2;
    public GrabbableObject propScript;
    private Vector3 caveHidingSpot;
    private bool isFakingBabyVoice;
    private bool clickingMandibles;
    private bool chasingAfterLeap;
    private int scrapEaten;

    private void SetCryingLocalClient(bool setCrying) => babyCrying = setCrying;

    private void SetRolledOverLocalClient(bool setRolledOver, bool scared) => rolledOver = setRolledOver;

    public PlayerControllerB[] GetAllPlayerBodiesInLineOfSight(float width = 45f, int range = 60, Transform eyeObject = null, float proximityCheck = -1f)
    {
        var seen = new List<PlayerControllerB>();
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            Vector3 at = player.isPlayerDead && player.deadBody != null ? player.deadBody.transform.position : player.transform.position;
            if ((player.isPlayerControlled || player.isPlayerDead) && CheckLineOfSightForPosition(at, width, range, proximityCheck, eyeObject))
            {
                seen.Add(player);
            }
        }
        // Everyone seen: the whole crew.
        if (seen.Count == 4)
        {
            return StartOfRound.Instance.allPlayerScripts;
        }
        return seen.Count > 0 ? seen.ToArray() : null;
    }
}

// The fox picks the player closest to its nest.
public class BushWolfEnemy : EnemyAI
{
    public Vector3 nestPosition;
    public float nestRange;
    private float baseNestRange;
    private Vector3 mostHiddenPosition;
    private Vector3 aggressivePosition;
    private Vector3 currentHidingSpot;

    public PlayerControllerB GetClosestPlayerToNest()
    {
        PlayerControllerB closest = null;
        float best = float.MaxValue;
        for (int i = 0; i < 4; i++)
        {
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[i];
            float distance = Vector3.Distance(player.transform.position, nestPosition);
            if (PlayerIsTargetable(player) && distance < best)
            {
                best = distance;
                closest = player;
            }
        }
        return closest;
    }
}

// The coil-head stops while any player looks at it; after a while it rests on a cooldown.
public class SpringManAI : EnemyAI
{
    public bool stoppingMovement;
    private bool setOnCooldown;
    private bool inCooldownAnimation;
    private float onCooldownPhase;

    public override void Update()
    {
        base.Update();
        bool watched = false;
        for (int i = 0; i < 4; i++)
        {
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[i];
            if (PlayerIsTargetable(player)
                && Vector3.Angle(player.gameplayCamera.transform.forward, transform.position - player.gameplayCamera.transform.position) < 68f)
            {
                watched = true;
            }
        }
        stoppingMovement = watched;
        if (agent != null)
        {
            agent.speed = watched ? 0f : 14.5f;
        }
    }
}

// The ghost girl haunts one player, picked by how long each has gone unhaunted.
public class DressGirlAI : EnemyAI
{
    public PlayerControllerB hauntingPlayer;
    public bool hauntingLocalPlayer;
    private int timesChoosingAPlayer;

    private void ChoosePlayerToHaunt()
    {
        timesChoosingAPlayer++;
        float[] weights = new float[4];
        float total = 0f;
        for (int i = 0; i < 4; i++)
        {
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[i];
            weights[i] = player.isPlayerControlled && !player.isPlayerDead ? 1f : 0f;
            total += weights[i];
        }
        float pick = Random.Range(0f, total);
        for (int i = 0; i < 4; i++)
        {
            pick -= weights[i];
            if (weights[i] > 0f && pick <= 0f)
            {
                hauntingPlayer = StartOfRound.Instance.allPlayerScripts[i];
                break;
            }
        }
        hauntingLocalPlayer = hauntingPlayer != null && hauntingPlayer == GameNetworkManager.Instance.localPlayerController;
    }
}

// The forest giant tracks how well it has noticed each player, and chases one.
public class ForestGiantAI : EnemyAI
{
    public float[] playerStealthMeters;
    public PlayerControllerB chasingPlayer;
    private bool lostPlayerInChase;
    private bool lookingAtTarget;
    private Behaviour bloodOnFaceDecal;

    private void FindAndTargetNewPlayerOnLocalClient(PlayerControllerB newPlayer)
    {
        chasingPlayer = newPlayer;
        targetPlayer = newPlayer;
    }

    public override void Start()
    {
        base.Start();
        playerStealthMeters = new float[4];
    }
}

// The butler remembers each player it has seen and where, and whom it watches.
public class ButlerEnemyAI : EnemyAI
{
    public bool madlySearchingForPlayers;
    private bool killedLastTarget;
    private bool startedButlerDeathAnimation;
    private PlayerControllerB watchingPlayer;
    private PlayerControllerB syncedTargetPlayer;
    public bool[] seenPlayers;
    public float[] timeSinceSeeingPlayers;
    public Vector3[] lastSeenPlayerPositions;

    public override void Start()
    {
        base.Start();
        seenPlayers = new bool[4];
        timeSinceSeeingPlayers = new float[4];
        lastSeenPlayerPositions = new Vector3[4];
    }
}

// The hygrodere keeps the bodies it has touched.
public class BlobAI : EnemyAI
{
    public float[] playerTouchTimers;

    public override void Start()
    {
        base.Start();
        playerTouchTimers = new float[4];
    }
}

// The thumper remembers each player's reach.
public class CrawlerAI : EnemyAI
{
    public float[] timeSincePlayerHit;

    public override void Start()
    {
        base.Start();
        timeSincePlayerHit = new float[4];
    }
}

// A masked player: it looks like the player it mimics, in their suit, with one of two masks.
public class MaskedPlayerEnemy : EnemyAI
{
    public SkinnedMeshRenderer rendererLOD0;
    public PlayerControllerB mimickingPlayer;
    public bool allowSpawningWithoutPlayer;
    public Transform stareAtTransform;
    public int currentSuit;
    private int maskTypeIndex;
    private bool crouching;
    private bool handsOut;
    private bool running;
    private Vector3 mainEntrancePosition;

    public void SetSuit(int suitId) => currentSuit = suitId;

    // Mask type 5 is the second mask; any other the first.
    public void SetMaskType(int maskType) => maskTypeIndex = maskType == 5 ? 1 : 0;

    // The body is shown.
    public void SetVisibilityOfMaskedEnemy()
    {
        if (rendererLOD0 != null)
        {
            rendererLOD0.enabled = true;
        }
    }
}

// Something an enemy can see as a threat.
public interface IVisibleThreat { }

// The nutcracker carries a shotgun at its gun point and inspects for movement.
public class NutcrackerEnemyAI : EnemyAI
{
    public ShotgunItem gun;
    public Transform gunPoint;
    public int lastPlayerSeenMoving = -1;
    private int randomSeedNumber;
    private int timesDoingInspection;
    private int previousBehaviourState;
    private bool lostPlayerInChase;
    private NetworkObjectReference gunObjectRef;

    private void GrabGun(GameObject gunObject)
    {
        gun = gunObject.GetComponent<ShotgunItem>();
        gun.parentObject = gunPoint;
        gun.isHeldByEnemy = true;
        gun.grabbable = false;
        gun.grabbableToEnemies = false;
    }

    private void SwitchTargetToPlayer(int playerId)
    {
        lastPlayerSeenMoving = playerId;
        targetPlayer = StartOfRound.Instance.allPlayerScripts[playerId];
    }
}

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;
}

public enum HoarderBugItemStatus
{
    Owned,
    Stolen,
    Returned,
}

// An item the hoarding bugs keep, and the nest it belongs in.
public class HoarderBugItem
{
    public GrabbableObject itemGrabbableObject;
    public HoarderBugItemStatus status;
    public Vector3 itemNestPosition;

    public HoarderBugItem(GrabbableObject newObject, HoarderBugItemStatus newStatus, Vector3 nestPosition)
    {
        itemGrabbableObject = newObject;
        status = newStatus;
        itemNestPosition = nestPosition;
    }
}

// The hoarding bug carries items to its nest; every bug's items are in one list.
public class HoarderBugAI : EnemyAI
{
    public static List<HoarderBugItem> HoarderBugItems = new List<HoarderBugItem>();
    public Vector3 nestPosition;
    public HoarderBugItem heldItem;

    private void GrabItem(NetworkObject item)
    {
        GrabbableObject grabbed = item.GetComponent<GrabbableObject>();
        grabbed.parentObject = transform;
        grabbed.isHeldByEnemy = true;
        heldItem = new HoarderBugItem(grabbed, HoarderBugItemStatus.Owned, nestPosition);
        HoarderBugItems.Add(heldItem);
    }
}

// The baboon hawk carries scrap to its camp and rests there.
public class BaboonBirdAI : EnemyAI
{
    public GrabbableObject heldScrap;
    private int aggressiveMode;
    private bool eyesClosed;
    private bool restingAtCamp;

    private void GrabScrap(NetworkObject item)
    {
        heldScrap = item.GetComponent<GrabbableObject>();
        heldScrap.parentObject = transform;
        heldScrap.isHeldByEnemy = true;
    }
}

public class KiwiBabyItem : GrabbableObject { }

// The sapsucker guards its eggs and carries a taken one back to its nest.
public class GiantKiwiAI : EnemyAI
{
    public List<KiwiBabyItem> eggs = new List<KiwiBabyItem>();
    public bool carryingEgg;
    public PlayerControllerB abandonedThreat;
    private bool hasSpawnedEggs;
    private bool isPeckingTree;
    private KiwiBabyItem takeEggBackToNest;
    private IVisibleThreat attackingThreat;
    private IVisibleThreat watchingThreat;
    private List<Transform> seenThreatsHoldingEgg = new List<Transform>();
    private int idleBehaviour;

    private void GrabScrap(NetworkObject item)
    {
        takeEggBackToNest = item.GetComponent<KiwiBabyItem>();
        takeEggBackToNest.parentObject = transform;
        takeEggBackToNest.isHeldByEnemy = true;
        carryingEgg = true;
    }

    private void AddPlayerIDsToSeenThreatsHoldingEggsList(int[] playerIds)
    {
        foreach (int id in playerIds)
        {
            Transform seen = StartOfRound.Instance.allPlayerScripts[id].transform;
            if (!seenThreatsHoldingEgg.Contains(seen))
            {
                seenThreatsHoldingEgg.Add(seen);
            }
        }
    }
}

// The red locusts swarm around their hive.
public class RedLocustBees : EnemyAI
{
    public GrabbableObject hive;
    public Vector3 lastKnownHivePosition;
    private bool hasSpawnedHive;
    private bool syncedLastKnownHivePosition;
}

// The barbers move to the beat of one master.
public class ClaySurgeonAI : EnemyAI
{
    public ClaySurgeonAI master;
    private bool isMaster;

    // This barber becomes the master, and every barber follows it.
    [ClientRpc]
    public void SyncMasterClaySurgeonClientRpc()
    {
        isMaster = true;
        foreach (ClaySurgeonAI barber in FindObjectsOfType<ClaySurgeonAI>())
        {
            barber.master = this;
        }
    }
}

// The snare flea hides on the ceiling and drops onto a player's head.
public class CentipedeAI : EnemyAI
{
    public Vector3 ceilingHidingPoint;
    public PlayerControllerB clingingToPlayer;
    public AudioClip clingToPlayer3D;
    private Coroutine ceilingAnimationCoroutine;
    private bool startedCeilingAnimationCoroutine;
    private bool clingingToCeiling;
    private bool clingingToLocalClient;
    private bool inDroppingOffPlayerAnim;

    [ClientRpc]
    public void SwitchToHidingOnCeilingClientRpc(Vector3 ceilingPoint)
    {
        ceilingHidingPoint = ceilingPoint;
        clingingToCeiling = true;
        transform.position = ceilingPoint;
        SwitchToBehaviourStateOnLocalClient(1);
    }
}

// What the feiopar knows of one player.
public class PumaPlayerKnowledge
{
    public PlayerControllerB player;

    public PumaPlayerKnowledge(PlayerControllerB playerScript)
    {
        player = playerScript;
    }
}

// The feiopar stalks the players it knows of and climbs trees.
public class PumaAI : EnemyAI
{
    public PumaPlayerKnowledge[] playerKnowledge;
    public bool clingingToTree;
    public Vector3 treeBottomPosition;
    public Vector3 treeTopPosition;
    private float treeClingRotation;
    private int previousState;

    public override void Start()
    {
        base.Start();
        StartOfRound round = StartOfRound.Instance;
        playerKnowledge = round.allPlayerScripts.Take(round.connectedPlayersAmount + 1).Select(p => new PumaPlayerKnowledge(p)).ToArray();
    }

    [Rpc(SendTo.Everyone)]
    public void StartTreeClimbRpc(Vector3 bottomOfTree, Vector3 topOfTree, float clingRotation)
    {
        clingingToTree = true;
        treeBottomPosition = bottomOfTree;
        treeTopPosition = topOfTree;
        treeClingRotation = clingRotation;
    }
}

// The stingray leaves slime where it goes.
public class StingrayAI : EnemyAI
{
    private void CreateSlime(Vector3[] positions)
    {
        foreach (Vector3 position in positions)
        {
            var decal = new GameObject("SlimeDecal");
            decal.transform.position = position;
            StartOfRound.Instance.slimeDecals.Add(decal);
        }
    }
}

// The eyeless dog hunts by sound.
public class MouthDogAI : EnemyAI
{
    public int suspicionLevel;
    public AudioClip breathingSFX;
    private bool hasEnteredChaseModeFully;
    private bool startedChaseModeCoroutine;
    private Vector3 lastHeardNoisePosition;
    private Vector3 noisePositionGuess;
    private float lastHeardNoiseDistanceWhenHeard;
}

// The old bird flies, aims its gun and charges.
public class RadMechAI : EnemyAI
{
    public bool aimingGun;
    public bool chargingForward;
    private bool inFlyingMode;
    private bool inSky;
    private bool finishingFlight;
    private Vector3 landingPosition;

    private void EnterFlight(Vector3 landAt)
    {
        inFlyingMode = true;
        landingPosition = landAt;
    }

    public void SetChargingForwardOnLocalClient(bool charging) => chargingForward = charging;
}

// The tulip snake clings to a player and flaps.
public class FlowerSnakeEnemy : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
    public int clingPosition;
    public float clingToPlayerTimer;
    private bool flapping;

    private void SetClingToPlayer(PlayerControllerB playerToCling, int setClingPosition, float setClingTimer)
    {
        clingingToPlayer = playerToCling;
        clingPosition = setClingPosition;
        clingToPlayerTimer = setClingTimer;
    }

    private void SetFlappingLocalClient(bool isFlapping, bool isMainSnake) => flapping = isFlapping;

    public void StopClingingOnLocalClient(bool playerDead)
    {
        clingingToPlayer = null;
        flapping = false;
    }
}

// A web strung between two points; its container faces along it.
public class SandSpiderWebTrap : MonoBehaviour
{
    public SandSpiderAI mainScript;
    public float zScale = 1f;
}

// The bunker spider strings webs and wraps the bodies it carries.
public class SandSpiderAI : EnemyAI
{
    public Transform homeNode;
    public List<SandSpiderWebTrap> webTraps = new List<SandSpiderWebTrap>();
    public Transform meshContainer;
    public Vector3 meshContainerServerPosition;
    public Vector3 meshContainerServerRotation;
    public Vector3 meshContainerPosition;
    public Mesh playerBodyWebMesh;
    public Material playerBodyWebMat;
    private Quaternion meshContainerTargetRotation;
    private DeadBodyInfo currentlyHeldBody;
    private bool spooledPlayerBody;

    // A web four units long per zScale, from start toward end.
    [ClientRpc]
    public void SpawnWebTrapClientRpc(Vector3 startPosition, Vector3 endPosition)
    {
        var container = new GameObject("WebContainer").transform;
        container.position = startPosition;
        container.rotation = Quaternion.LookRotation(endPosition - startPosition);
        SandSpiderWebTrap web = new GameObject("SpiderWeb").AddComponent<SandSpiderWebTrap>();
        web.transform.SetParent(container, false);
        web.mainScript = this;
        web.zScale = Vector3.Distance(startPosition, endPosition) / 4f;
        webTraps.Add(web);
    }

    private void GrabBody(DeadBodyInfo body)
    {
        currentlyHeldBody = body;
        body.attachedTo = meshContainer;
        body.attachedLimb = body.bodyParts[6];
        body.matchPositionExactly = true;
    }
}

// The bracken carries bodies off and grows angry when watched.
public class FlowermanAI : EnemyAI
{
    public bool carryingPlayerBody;
    public DeadBodyInfo bodyBeingCarried;
    public float angerMeter;
    public int timesThreatened;
    public Transform rightHandGrip;
}

// The jester winds up its song.
public class JesterAI : EnemyAI
{
    public AudioSource farAudio;
}

// A cadaver growth's plants of one kind, drawn in batches of up to 1000.
public class PlantBatcher
{
    public List<List<Matrix4x4>> Batches = new List<List<Matrix4x4>>();
    public List<Vector3> batchedPositions = new List<Vector3>();
    public List<int> batchedPositionTiles = new List<int>();
    public int amountOfMatrices;
}

// How far the growth has taken one player.
public class PlayerInfection
{
    public bool infected;
    public bool severe;
    public bool emittingSpores;
    public bool bloomOnDeath;
    public float infectionMeter;
    public Renderer[] backFlowerRenderers;
}

// A room of the facility the growth has reached, with the containers of what grew there.
public class TileWithGrowth
{
    public Tile tile;
    public Vector3 lastPlantGrownPosition;
    public bool eradicated;
    public bool cannotSpread;
    public GameObject plantsContainer;
    public GameObject particlesContainer;
    public GameObject scanNodesContainer;
    public GameObject decalsContainer;

    public TileWithGrowth(Tile growthTile, int capacity, string caveTag, string roomTag, string tunnelTag, Vector3 lastPlant)
    {
        tile = growthTile;
        lastPlantGrownPosition = lastPlant;
        plantsContainer = Container("Plants");
        particlesContainer = Container("Particles");
        scanNodesContainer = Container("ScanNodes");
        decalsContainer = Container("Decals");
    }

    private GameObject Container(string name)
    {
        var container = new GameObject(name);
        container.transform.SetParent(tile.transform, false);
        return container;
    }
}

// The cadaver growth spreads plants through the facility's rooms and infects players, who bloom.
public class CadaverGrowthAI : EnemyAI
{
    private const float PlantScale = 7.75f;
    private const int BatchSize = 1000;

    public List<TileWithGrowth> GrowthTiles = new List<TileWithGrowth>();
    public PlantBatcher[] plantBatchers = { new PlantBatcher(), new PlantBatcher() };
    public bool growingRecentPlant;
    public PlayerInfection[] playerInfections = new PlayerInfection[0];
    public CadaverBloomAI[] bloomEnemies = new CadaverBloomAI[0];
    public AudioSource plantAudio;
    public int TileCapacity = 40;
    public string CaveTileTag = "CaveTile";
    public string RoomTileTag = "RoomTile";
    public string TunnelTileTag = "TunnelTile";
    private (int, int, int) growingPlant = (-1, -1, -1);
    private float recentPlantSizeTarget;

    public override void Start()
    {
        base.Start();
        playerInfections = StartOfRound.Instance.allPlayerScripts.Select(p => new PlayerInfection()).ToArray();
    }

    // A plant of this kind grows in this room, with a scan node and a decal beside it if asked; it
    // starts small and grows to its size.
    [Rpc(SendTo.Everyone)]
    public void SyncSpawnPlantRpc(int plantType, int tileIndex, Vector3 position, Quaternion rotation, float size, bool scanNode, bool decal)
    {
        PlantBatcher batcher = plantBatchers[plantType];
        if (batcher.Batches.Count == 0 || batcher.Batches[batcher.Batches.Count - 1].Count == BatchSize)
        {
            batcher.Batches.Add(new List<Matrix4x4>());
        }
        List<Matrix4x4> batch = batcher.Batches[batcher.Batches.Count - 1];
        batch.Add(Matrix4x4.TRS(position, rotation, Vector3.one * 0.01f));
        batcher.batchedPositions.Add(position);
        batcher.batchedPositionTiles.Add(tileIndex);
        batcher.amountOfMatrices++;
        growingPlant = (batcher.Batches.Count - 1, batch.Count - 1, plantType);
        growingRecentPlant = true;
        recentPlantSizeTarget = size * PlantScale;
        TileWithGrowth tile = GrowthTiles[tileIndex];
        tile.lastPlantGrownPosition = position;
        if (scanNode)
        {
            Marker(tile.scanNodesContainer, position).AddComponent<ScanNodeProperties>();
        }
        if (decal)
        {
            Marker(tile.scanNodesContainer, position);
        }
    }

    private static GameObject Marker(GameObject container, Vector3 plant)
    {
        var marker = new GameObject("Marker");
        marker.transform.SetParent(container.transform, false);
        marker.transform.position = plant + Vector3.up * 1.1f;
        return marker;
    }

    // The plant still growing reaches its full size at once.
    private void QuickFinishGrowingPlant()
    {
        if (!growingRecentPlant)
        {
            return;
        }
        (int batch, int index, int type) = growingPlant;
        List<Matrix4x4> matrices = plantBatchers[type].Batches[batch];
        Matrix4x4 grown = matrices[index];
        matrices[index] = Matrix4x4.TRS(grown.GetPosition(), grown.rotation, Vector3.one * recentPlantSizeTarget);
        growingRecentPlant = false;
    }

    public void InfectPlayer(PlayerControllerB player, bool severe, bool emittingSpores)
    {
        PlayerInfection infection = playerInfections[(int)player.playerClientId];
        infection.infected = true;
        infection.severe = severe;
        infection.emittingSpores = emittingSpores;
    }

    // One more flower on the player's back; the first growth makes the flowers, hidden.
    private void IncreaseBackFlowers(int playerId)
    {
        PlayerInfection infection = playerInfections[playerId];
        if (infection.backFlowerRenderers == null)
        {
            Transform back = StartOfRound.Instance.allPlayerScripts[playerId].transform;
            infection.backFlowerRenderers = new Renderer[8];
            for (int i = 0; i < infection.backFlowerRenderers.Length; i++)
            {
                var flower = new GameObject("BackFlower").AddComponent<MeshRenderer>();
                flower.transform.SetParent(back, false);
                flower.enabled = false;
                infection.backFlowerRenderers[i] = flower;
            }
        }
        Renderer next = infection.backFlowerRenderers.FirstOrDefault(f => !f.enabled);
        if (next != null)
        {
            next.enabled = true;
        }
    }
}

// A cadaver bloom bursts from an infected player's body.
public class CadaverBloomAI : EnemyAI
{
    public bool hasBurst;
    public PlayerControllerB burstPlayer;

    public void BurstForth(PlayerControllerB player, bool kill, Vector3 burstPosition, Vector3 burstRotation)
    {
        hasBurst = true;
        burstPlayer = player;
        player.redirectToEnemy = this;
        transform.position = burstPosition;
        transform.eulerAngles = burstRotation;
    }
}

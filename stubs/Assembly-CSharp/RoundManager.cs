// Stand-in for the game's RoundManager: loading a level (the facility generated from the seed), the
// enemies spawned on it, noises they hear, and positions on the navmesh.
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public RuntimeDungeon dungeonGenerator;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public GameObject mapPropsContainer;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public Transform spawnedScrapContainer;
    public float totalScrapValueInLevel;
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public float currentMaxInsidePower;
    public float currentEnemyPower;
    public TimeOfDay timeScript;
    public bool dungeonCompletedGenerating;
    public bool dungeonIsGenerating;
    public bool powerOffPermanently;
    public UnityEvent<bool> onPowerSwitch = new UnityEvent<bool>();
    public int scrapCollectedInLevel;
    public int valueOfFoundScrapItems;
    public List<Light> allPoweredLights = new List<Light>();

    private int seed;

    private void Awake()
    {
        Instance = this;
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // The host starts a landing on this level with this seed; every client then builds it.
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        GenerateNewLevelClientRpc(randomSeed, newLevel.levelID);
    }

    [ClientRpc]
    public void GenerateNewLevelClientRpc(int randomSeed, int levelID, int moldIterations = 0, int moldStartPosition = -1, int[] syncDestroyedMold = null)
    {
        // Received or sent, the call leaves the stage at Send, as the patched form's body does.
        __rpc_exec_stage = __RpcExecStage.Send;
        seed = randomSeed;
        currentLevel = StartOfRound.Instance.levels[levelID];
        currentLevel.moldSpreadIterations = moldIterations;
        currentLevel.moldStartPosition = moldStartPosition;
        // The level's generator is found before its floor is built.
        if (dungeonGenerator == null)
        {
            dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<RuntimeDungeon>();
        }
        GenerateNewFloor();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        dungeonCompletedGenerating = false;
        dungeonIsGenerating = true;
        dungeonGenerator.Generator.Seed = seed;
        dungeonGenerator.Generator.OnGenerationStatusChanged += Generator_OnGenerationStatusChanged;
        dungeonGenerator.Generate();
    }

    private void Generator_OnGenerationStatusChanged(DungeonGenerator generator, GenerationStatus status)
    {
        if (status == GenerationStatus.Complete)
        {
            dungeonCompletedGenerating = true;
            dungeonIsGenerating = false;
            generator.OnGenerationStatusChanged -= Generator_OnGenerationStatusChanged;
            FinishGeneratingLevel();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingLevel()
    {
        insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
        outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        FinishGeneratingNewLevelClientRpc();
    }

    [ClientRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc()
    {
        StartOfRound.Instance.LevelBuilt();
    }

    // The lights the breaker powers.
    public void RefreshLightsList()
    {
        allPoweredLights = FindObjectsOfType<Light>().Where(l => l.CompareTag("PoweredLight")).ToList();
    }

    // The level's objects take their places: each entrance finds its exit.
    public void SetLevelObjectVariables()
    {
        foreach (EntranceTeleport door in FindObjectsOfType<EntranceTeleport>())
        {
            door.FindExitPoint();
        }
    }

    public void TurnOnAllLights(bool on)
    {
        foreach (Light light in allPoweredLights.Where(l => l != null))
        {
            light.enabled = on;
        }
    }

    // The main entrance (entrance 0) inside the building, or outside; its teleport point if asked.
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        EntranceTeleport main = FindObjectsOfType<EntranceTeleport>()
            .FirstOrDefault(e => e.entranceId == 0 && e.isEntranceToBuilding == getOutsideEntrance);
        if (main == null)
        {
            return Vector3.zero;
        }
        return getTeleportPosition && main.entrancePoint != null ? main.entrancePoint.position : main.transform.position;
    }

    // The enemies on the level now.
    private void RefreshEnemiesList()
    {
        SpawnedEnemies = FindObjectsOfType<EnemyAI>().ToList();
    }

    // Where the living players are, on average, among the seats in play.
    public Vector3 AverageOfLivingGroupedPlayerPositions()
    {
        Vector3 sum = Vector3.zero;
        int living = 0;
        for (int i = 0; i < StartOfRound.Instance.connectedPlayersAmount + 1; i++)
        {
            GameNetcodeStuff.PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[i];
            if (player.isPlayerControlled && !player.isPlayerDead)
            {
                sum += player.transform.position;
                living++;
            }
        }
        return living > 0 ? sum / living : Vector3.positiveInfinity;
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, UnityEngine.AI.NavMeshHit navHit = default, float sampleRadius = 5f, int areaMask = -1) => pos;

    // Enemies within the noise's range hear it.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (EnemyAI enemy in SpawnedEnemies.ToList())
        {
            if (enemy != null && Vector3.Distance(enemy.transform.position, noisePosition) < noiseRange)
            {
                enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
            }
        }
    }

    // An enemy comes out of a vent: the vent's type, at the vent.
    public void SpawnEnemyFromVent(EnemyVent vent)
    {
        SpawnEnemyGameObject(vent.transform.position, vent.transform.eulerAngles.y, -1, vent.enemyType);
        vent.occupied = false;
    }

    // The host spawns an enemy from its type's prefab.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        EnemyType type = enemyType ?? currentLevel.Enemies[enemyNumber].enemyType;
        GameObject enemy = Instantiate(type.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject networkObject = enemy.GetComponentInChildren<NetworkObject>();
        networkObject.Spawn(true);
        EnemyAI ai = enemy.GetComponentInChildren<EnemyAI>();
        ai.enemyType = type;
        type.numberSpawned++;
        SpawnedEnemies.Add(ai);
        return networkObject;
    }
}

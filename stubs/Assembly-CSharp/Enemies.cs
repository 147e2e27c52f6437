// Stand-in for the game's enemies, as far as the parts use them: each with the player loops and
// arrays the vanilla four-player code has.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

// The cave dweller sees players' bodies as well as players.
public class CaveDwellerAI : EnemyAI
{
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

// The coil-head stops while any player looks at it.
public class SpringManAI : EnemyAI
{
    public bool stoppingMovement;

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

    private void ChoosePlayerToHaunt()
    {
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

// The forest giant tracks how well it has noticed each player.
public class ForestGiantAI : EnemyAI
{
    public float[] playerStealthMeters;

    public override void Start()
    {
        base.Start();
        playerStealthMeters = new float[4];
    }
}

// The butler remembers each player it has seen and where.
public class ButlerEnemyAI : EnemyAI
{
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

// A masked player: it looks like the player it mimics.
public class MaskedPlayerEnemy : EnemyAI
{
    public SkinnedMeshRenderer rendererLOD0;
    public PlayerControllerB mimickingPlayer;
}

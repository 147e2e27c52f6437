using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zenvatro;

/// <summary>
/// Test keys, host only, while inside: F5 spawns one Zenvatro ten to
/// twenty metres from you, F6 removes them all, F7 makes them hear you.
/// Installed only when the TestKeys setting is on.
/// </summary>
internal class ZenvatroTestSpawner : MonoBehaviour
{
    private const Key SpawnKey = Key.F5;
    private const Key DespawnKey = Key.F6;
    private const Key HearKey = Key.F7;

    // Spawn somewhere between this and that, from you.
    private const float MinDistance = 10f;
    private const float IdealDistance = 15f;
    private const float MaxDistance = 20f;

    public static void Install()
    {
        var host = new GameObject("ZenvatroTestSpawner");
        host.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(host);
        host.AddComponent<ZenvatroTestSpawner>();
        Plugin.Logger.LogInfo("Test keys on (host, inside): F5 spawns "
            + "Zenvatro, F7 makes him hear you, F6 removes him.");
    }

    private void Update()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null) return;
        // Else-if handles only one test key per frame, checked in the order spawn, remove, hear.
        if (Keyboard.current[SpawnKey].wasPressedThisFrame) Spawn();
        else if (Keyboard.current[DespawnKey].wasPressedThisFrame) DespawnAll();
        else if (Keyboard.current[HearKey].wasPressedThisFrame) HearMe();
    }

    /// <summary>Makes every Zenvatro hear the local player.</summary>
    private static void HearMe()
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        var roundManager = RoundManager.Instance;
        // Only the server may act; on clients the key does nothing, without a tip.
        if (player == null || roundManager == null || !roundManager.IsServer) return;

        var all = FindObjectsOfType<ZenvatroAI>();
        foreach (var ai in all) ai.TestHear(player);
        Tip(all.Length == 0 ? "No Zenvatro yet - press F5." : "He heard you.");
    }

    /// <summary>
    /// Spawns one on the NavMesh at the inside AI node closest to 15 m away,
    /// preferring nodes between 10 and 20 m, facing you.
    /// </summary>
    private static void Spawn()
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        var roundManager = RoundManager.Instance;
        if (player == null || roundManager == null || Plugin.ZenvatroType == null) return;

        if (!roundManager.IsServer)
        {
            Tip("Only the host can spawn him.");
            return;
        }
        if (!player.isInsideFactory || roundManager.insideAINodes == null
            || roundManager.insideAINodes.Length == 0)
        {
            Tip("Go inside the facility first.");
            return;
        }

        var me = player.transform.position;
        // Nodes between 10 and 20 m are ranked by closeness to 15 m; if none are in that band, all
        // nodes are ranked the same way instead.
        var target = roundManager.insideAINodes
            .Where(n => n != null)
            .Select(n => (position: n.transform.position, distance: Vector3.Distance(n.transform.position, me)))
            .Where(n => n.distance >= MinDistance && n.distance <= MaxDistance)
            .OrderBy(n => Mathf.Abs(n.distance - IdealDistance))
            .Select(n => (Vector3?)n.position)
            .FirstOrDefault()
            ?? roundManager.insideAINodes
                .Where(n => n != null)
                .OrderBy(n => Mathf.Abs(Vector3.Distance(n.transform.position, me) - IdealDistance))
                .First().transform.position;

        // Snaps to the NavMesh within 3 m, since AI nodes need not lie on walkable floor.
        if (!UnityEngine.AI.NavMesh.SamplePosition(target, out var hit, 3f, UnityEngine.AI.NavMesh.AllAreas))
        {
            Tip("Couldn't find floor to spawn him on.");
            return;
        }

        var face = me - hit.position;
        // Flattened so he turns only about the vertical axis; when the player is almost on top of
        // the spawn point the yaw falls back to 0.
        face.y = 0f;
        float y = face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face).eulerAngles.y : 0f;
        var netRef = roundManager.SpawnEnemyGameObject(hit.position, y, 0, Plugin.ZenvatroType);

        if (netRef.TryGet(out var netObj, null) && netObj.TryGetComponent<ZenvatroAI>(out var ai))
        {
            // Points the new enemy at the spawning player so it starts out having heard them.
            ai.testHearPlayer = player;
        }

        Tip(string.Format("Spawned {0:F0} m away - he heard you. Walk slowly...",
            Vector3.Distance(hit.position, me)));
    }

    private static void DespawnAll()
    {
        var roundManager = RoundManager.Instance;
        if (roundManager == null || !roundManager.IsServer) return;

        var all = FindObjectsOfType<ZenvatroAI>();
        foreach (var ai in all)
        {
            // Removed from the round's list before despawning so it is not left there pointing at
            // a destroyed enemy.
            roundManager.SpawnedEnemies.Remove(ai);
            // Already-despawned objects are skipped because despawning twice is not allowed.
            if (ai.NetworkObject != null && ai.NetworkObject.IsSpawned)
                ai.NetworkObject.Despawn();
        }
        Tip(all.Length == 0 ? "No Zenvatro to remove." : "Removed.");
    }

    /// <summary>Host only. Kills every living one at once.</summary>
    private static void KillAll()
    {
        var roundManager = RoundManager.Instance;
        if (roundManager == null || !roundManager.IsServer) return;

        var living = FindObjectsOfType<ZenvatroAI>().Where(ai => !ai.isEnemyDead).ToArray();
        // Only living ones are killed; dead ones stay as they are.
        foreach (var ai in living) ai.KillEnemyOnOwnerClient();
        Tip(living.Length == 0 ? "No living Zenvatro." : "Killed.");
    }

    /// <summary>Hits him in the back of the head.</summary>
    private static void HitFromBehind()
    {
        Hit(true);
    }

    /// <summary>Hits him in the face.</summary>
    private static void HitFromFront()
    {
        Hit(false);
    }

    private static void Hit(bool fromBehind)
    {
        var roundManager = RoundManager.Instance;
        if (roundManager == null || !roundManager.IsServer) return;

        var living = FindObjectsOfType<ZenvatroAI>().Where(ai => !ai.isEnemyDead).ToArray();
        foreach (var ai in living) ai.TestHit(fromBehind);
        Tip(living.Length == 0 ? "No living Zenvatro."
            : fromBehind ? "Hit him in the back of the head."
            : "Hit him in the face (no damage).");
    }

    /// <summary>
    /// Makes every Zenvatro say a given line now.
    /// </summary>
    private static void SayRoam()
    {
        Say(ZenvatroVoice.Line.Roam);
    }

    private static void SaySpotted()
    {
        Say(ZenvatroVoice.Line.Spotted);
    }

    private static void SayChase()
    {
        Say(ZenvatroVoice.Line.Chase);
    }

    /// <summary>Makes every Zenvatro say the layered chase lines.</summary>
    private static void SayChaseLayered()
    {
        var roundManager = RoundManager.Instance;
        if (roundManager == null || !roundManager.IsServer) return;
        var living = FindObjectsOfType<ZenvatroAI>();
        foreach (var ai in living) ai.TestSayChaseLayered();
        if (living.Length == 0) Tip("No Zenvatro yet - spawn him first.");
    }

    private static void SayBarkantooly()
    {
        Say(ZenvatroVoice.Line.Barkantooly);
    }

    private static void SayEating()
    {
        Say(ZenvatroVoice.Line.Eating);
    }

    private static void SayBarka4()
    {
        Say(ZenvatroVoice.Line.Barka4);
    }

    private static void Say(ZenvatroVoice.Line line)
    {
        var roundManager = RoundManager.Instance;
        if (roundManager == null || !roundManager.IsServer) return;

        var living = FindObjectsOfType<ZenvatroAI>();
        foreach (var ai in living) ai.TestSay(line);
        if (living.Length == 0) Tip("No Zenvatro yet - spawn him first.");
    }

    private static void Tip(string text)
    {
        HUDManager.Instance?.DisplayTip("Zenvatro test", text);
    }
}

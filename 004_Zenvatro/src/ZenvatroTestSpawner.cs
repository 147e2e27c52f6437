/*
 * Host-side test helper: Update maps F5, F6 and F7 to spawning a Zenvatro near the local player
 * inside the facility, removing every one, and making them all hear the player, and further static
 * actions grab, whack, kill, count, voice lines or push him through the game's own vent spawning.
 * Each action looks up the local player and RoundManager.Instance afresh and returns quietly when
 * one is missing. Most of them also stop unless this machine is the server. Results go to the
 * player as HUD tips, and Install creates the single hidden holder that carries the component.
 */
namespace Zenvatro;

using GameNetcodeStuff;
using Unity.Netcode;
using System.Linq;
using UnityEngine;

/// <summary>
/// Test-only helpers: host keys to spawn him near the player inside, make him hear you and
/// remove him, plus further test actions. The mod's actual spawning is left to the game.
/// </summary>
internal partial class ZenvatroTestSpawner : MonoBehaviour
{
    const UnityEngine.InputSystem.Key SpawnKey = UnityEngine.InputSystem.Key.F5;
    const UnityEngine.InputSystem.Key DespawnKey = UnityEngine.InputSystem.Key.F6;
    const UnityEngine.InputSystem.Key HearKey = UnityEngine.InputSystem.Key.F7;

    const float MinDistance = 10f;
    const float IdealDistance = 15f;
    const float MaxDistance = 20f;

    public static void Install()
    {
        GameObject holder = new GameObject("ZenvatroTestSpawner");
        // HideAndDontSave keeps the holder out of the hierarchy and out of saved scenes, and
        // DontDestroyOnLoad keeps it alive across scene loads, so the keys keep working from one
        // round to the next.
        holder.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(holder);
        holder.AddComponent<ZenvatroTestSpawner>();
        Plugin.Logger.LogInfo("Test keys on (host, inside): F5 spawns Zenvatro, F7 makes him hear you, F6 removes him.");
    }

    private void Update()
    {
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        if (keyboard == null) return;
        // The else-if chain runs at most one action per frame: if F5 and F6 go down on the same
        // frame, only the spawn happens.
        if (keyboard[SpawnKey].wasPressedThisFrame) Spawn();
        else if (keyboard[DespawnKey].wasPressedThisFrame) DespawnAll();
        else if (keyboard[HearKey].wasPressedThisFrame) HearMe();
    }

    static void Whack()
    {
        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
        if (me == null) return;
        // Any stops at the first AI whose TestWhack returns true, so at most one of them whacks
        // the player.
        bool any = Object.FindObjectsOfType<ZenvatroAI>().Any(a => a.TestWhack(me));
        if (!any) Tip("He isn't holding you. Use \"Make him grab me\" first.");
    }

    static void GrabMe()
    {
        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
        RoundManager rm = RoundManager.Instance;
        if (me == null || rm == null || !rm.IsServer) return;
        // Only living ones count, and the one nearest the player is chosen.
        ZenvatroAI ai = Object.FindObjectsOfType<ZenvatroAI>().Where(a => !a.isEnemyDead)
            .OrderBy(a => Vector3.Distance(a.transform.position, me.transform.position)).FirstOrDefault();
        if (ai == null) { Tip("No Zenvatro yet - press F5."); return; }
        if (!ai.TestGrab(me)) Tip(ai.TestRestLeft > 0f ? $"He's resting after a carry: {ai.TestRestLeft:F0} s left." : "He's busy right now.");
    }

    static void HearMe()
    {
        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
        RoundManager rm = RoundManager.Instance;
        if (me == null || rm == null || !rm.IsServer) return;
        var all = Object.FindObjectsOfType<ZenvatroAI>();
        foreach (var ai in all) ai.TestHear(me);
        Tip(all.Length == 0 ? "No Zenvatro yet - press F5." : "He heard you.");
    }

    private static void Spawn()
    {
        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
        RoundManager rm = RoundManager.Instance;
        if (me == null || rm == null || Plugin.ZenvatroType == null) return;
        if (!rm.IsServer) { Tip("Only the host can spawn him."); return; }
        if (!me.isInsideFactory || rm.insideAINodes == null || rm.insideAINodes.Length == 0) { Tip("Go inside the facility first."); return; }

        // An inside AI node 10-20 m away, the one nearest to 15 m; failing that, whichever node
        // comes closest to 15 m. Then snapped to the navmesh.
        Vector3 myPosition = me.transform.position;
        // Example: nodes at 8, 12 and 19 m; 8 is outside the 10-20 band, 12 is 3 m off the ideal
        // and 19 is 4 m off, so 12 wins. The nullable cast makes "no node in the band" come out as
        // null instead of the zero vector.
        Vector3? near = rm.insideAINodes.Where(n => n != null).Select(n => (pos: n.transform.position, dist: Vector3.Distance(n.transform.position, myPosition)))
            .Where(n => n.dist >= MinDistance && n.dist <= MaxDistance).OrderBy(n => Mathf.Abs(n.dist - IdealDistance)).Select(n => (Vector3?)n.pos).FirstOrDefault();
        // Fallback example: nodes only at 5 and 30 m give 10 and 15 m off the ideal, so the node
        // at 5 m is used.
        Vector3 place = near ?? rm.insideAINodes.Where(n => n != null).OrderBy(n => Mathf.Abs(Vector3.Distance(n.transform.position, myPosition) - IdealDistance)).First().transform.position;
        // Looks for navmesh within 3 m of the node, on every area.
        if (!UnityEngine.AI.NavMesh.SamplePosition(place, out UnityEngine.AI.NavMeshHit hit, 3f, UnityEngine.AI.NavMesh.AllAreas)) { Tip("Couldn't find floor to spawn him on."); return; }

        // Flattened so he turns only about the vertical axis toward the player.
        Vector3 face = myPosition - hit.position;
        face.y = 0;
        // When he lands within 0.1 m of the player horizontally (squared length 0.01), there is no
        // direction to face, so yaw stays 0.
        float yaw = face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face).eulerAngles.y : 0f;

        NetworkObjectReference spawned = rm.SpawnEnemyGameObject(hit.position, yaw, 0, Plugin.ZenvatroType);
        // Only when the spawned object resolves here with a ZenvatroAI does he start out having
        // heard the player; the tip below is shown either way.
        if (spawned.TryGet(out NetworkObject networkObject, null) && networkObject.TryGetComponent(out ZenvatroAI ai)) ai.testHearPlayer = me;
        Tip($"Spawned {Vector3.Distance(hit.position, myPosition):F0} m away - he heard you. Walk slowly...");
    }

    static void DespawnAll()
    {
        RoundManager rm = RoundManager.Instance;
        if (rm == null || !rm.IsServer) return;
        var all = Object.FindObjectsOfType<ZenvatroAI>();
        foreach (var ai in all)
        {
            // Taken out of the round's enemy list first, so the list no longer holds him; the
            // despawn itself only runs on an object that is still spawned.
            rm.SpawnedEnemies.Remove(ai);
            if (ai.NetworkObject != null && ai.NetworkObject.IsSpawned) ai.NetworkObject.Despawn();
        }
        Tip(all.Length == 0 ? "No Zenvatro to remove." : "Removed.");
    }

    static void KillAll()
    {
        RoundManager rm = RoundManager.Instance;
        if (rm == null || !rm.IsServer) return;
        // ToArray fixes the set before any of them dies, so the kills don't change what is
        // iterated or counted for the tip.
        var all = Object.FindObjectsOfType<ZenvatroAI>().Where(ai => !ai.isEnemyDead).ToArray();
        foreach (var ai in all) ai.KillEnemyOnOwnerClient();
        Tip(all.Length == 0 ? "No living Zenvatro." : "Killed.");
    }

    static void SayRoam() => Say(ZenvatroVoice.Line.Roam);

    static void SaySpotted() => Say(ZenvatroVoice.Line.Spotted);

    static void SayChase() => Say(ZenvatroVoice.Line.Chase);

    static void SayChaseLayered()
    {
        RoundManager rm = RoundManager.Instance;
        if (rm == null || !rm.IsServer) return;
        var all = Object.FindObjectsOfType<ZenvatroAI>();
        foreach (var ai in all) ai.TestSayChaseLayered();
        if (all.Length == 0) Tip("No Zenvatro yet - spawn him first.");
    }

    static void SayBarkantooly() => Say(ZenvatroVoice.Line.Barkantooly);

    static void SayEating() => Say(ZenvatroVoice.Line.Eating);

    static void SayBarka4() => Say(ZenvatroVoice.Line.Barka4);

    static void Say(ZenvatroVoice.Line line)
    {
        RoundManager rm = RoundManager.Instance;
        if (rm == null || !rm.IsServer) return;
        var all = Object.FindObjectsOfType<ZenvatroAI>();
        foreach (var ai in all) ai.TestSay(line);
        if (all.Length == 0) Tip("No Zenvatro yet - spawn him first.");
    }

    static void Count()
    {
        var type = Plugin.ZenvatroType;
        if (type == null) return;
        int seen = Object.FindObjectsOfType<ZenvatroAI>().Count(ai => !ai.isEnemyDead);
        // Puts the live count beside the game's own numberSpawned and MaxCount, so a mismatch
        // between them shows.
        Tip($"Alive: {seen}. The game counts {type.numberSpawned} of {type.MaxCount} allowed at once.");
    }

    /// <summary>
    /// Goes through <c>RoundManager.SpawnEnemyFromVent</c> itself: the game's own checks decide,
    /// with him forced to the head of the queue and the inside power budget opened for the call.
    /// </summary>
    static void SpawnFromVent()
    {
        RoundManager rm = RoundManager.Instance;
        var type = Plugin.ZenvatroType;
        if (rm == null || type == null || !rm.IsServer || StartOfRound.Instance.inShipPhase) return;
        // The game's spawn methods take his index in the moon's enemy list.
        int index = rm.currentLevel.Enemies.FindIndex(e => e.enemyType == type);
        EnemyVent vent = rm.allEnemyVents.FirstOrDefault(v => v != null && !v.occupied);
        if (index < 0 || vent == null) { Tip(index < 0 ? "He isn't on this moon's monster list." : "No free vent right now."); return; }

        // Force head of queue and an open budget for the call; both are restored afterwards.
        const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
        var queueField = typeof(RoundManager).GetField("enemyRushIndex", all);
        var cannotSpawn = typeof(RoundManager).GetMethod("InsideEnemyCannotBeSpawned", all);
        var assign = typeof(RoundManager).GetMethod("AssignRandomEnemyToVent", all);
        if (queueField == null || cannotSpawn == null || assign == null) { Tip("This game version spawns differently; can't run this test."); return; }
        // The inside power cap and the queue index are saved here and put back in the finally
        // block, whatever happens in between.
        float earlier = rm.currentMaxInsidePower;
        object queueBefore = queueField.GetValue(rm);
        rm.currentMaxInsidePower = 1000f;
        try
        {
            // The return inside try still goes through finally, so a refused spawn leaves the cap
            // and queue restored.
            if ((bool)cannotSpawn.Invoke(rm, new object[] { index, rm.currentEnemyPower })) { Tip($"The game won't send another: {type.numberSpawned} of {type.MaxCount} already in."); return; }
            // Writing his index into enemyRushIndex puts him at the head of the queue for the
            // assignment call.
            queueField.SetValue(rm, index);
            // The vent only spawns when the game's assignment, given the current day time,
            // accepts; otherwise nothing is sent and no tip is shown.
            if ((bool)assign.Invoke(rm, new object[] { vent, rm.timeScript.currentDayTime }))
            {
                string what = vent.enemyType == type ? "Zenvatro" : vent.enemyType.enemyName; // assign may choose another enemy
                rm.SpawnEnemyFromVent(vent);
                Tip($"The game sent {what} from a vent.");
            }
        }
        finally { queueField.SetValue(rm, queueBefore); rm.currentMaxInsidePower = earlier; }
    }

    private static void Tip(string text)
    {
        // Without a HUD the tip is simply dropped.
        HUDManager.Instance?.DisplayTip("Zenvatro test", text);
    }
}

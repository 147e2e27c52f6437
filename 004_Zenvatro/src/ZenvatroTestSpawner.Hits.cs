using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zenvatro;

/// <summary>
/// Test keys, host only, while inside: F5 spawns one Zenvatro ten to
/// twenty metres from you, F6 removes them all, F7 makes them hear you.
/// Installed only when the TestKeys setting is on.
/// </summary>
internal partial class ZenvatroTestSpawner
{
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
}

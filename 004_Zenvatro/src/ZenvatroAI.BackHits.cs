using UnityEngine;

namespace Zenvatro;

/// <summary>
/// The monster: a head that is almost all mouth, with syringes strung through it.
/// </summary>
public partial class ZenvatroAI
{
    /// <summary> Only hits from this far round the back hurt it. </summary>
    const float BackHitAngle = 100f;

    bool IsBehindHim(Vector3 position)
    {
        Vector3 toHitter = position - transform.position;
        toHitter.y = 0f;
        // A hitter exactly on top of it counts as in front.
        return toHitter.sqrMagnitude > 0.0001f && Vector3.Angle(transform.forward, toHitter) > BackHitAngle;
    }

    internal void TestHit(bool fromBehind)
    {
        if (IsOwner && !isEnemyDead)
        {
            TestFlinchClientRpc();
            TakeHit(1, fromBehind, null);
        }
    }
}

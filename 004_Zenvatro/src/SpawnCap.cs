using System.Linq;
using UnityEngine;

namespace Zenvatro;

/// <summary>
/// Keeps the game's spawn count for his type equal to the living Zenvatros in the level, so one
/// that dies or is removed frees its place under the type's MaxCount.
/// </summary>
internal static class SpawnCap
{
    /// <summary>
    /// Counts the living ones again; <paramref name="leaving"/>, when given, is on its way out and
    /// no longer counts.
    /// </summary>
    internal static void Recount(EnemyType type, EnemyAI leaving)
    {
        if (type == null) return;
        type.numberSpawned = Object.FindObjectsOfType<ZenvatroAI>()
            .Count(ai => ai != leaving && ai.enemyType == type && !ai.isEnemyDead);
    }
}

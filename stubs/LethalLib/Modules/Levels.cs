// Stand-in for LethalLib's level types, and the hand-over of registered enemies and scrap to each level
// the game loads.
using System;
using HarmonyLib;

namespace LethalLib.Modules
{
    [HarmonyPatch]
    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 1 << 0,
            Level1 = 1 << 1,
            Level2 = 1 << 2,
            Level3 = 1 << 3,
            All = ~0,
        }

        // A level named as a level type (Level1, ...) gets what was registered for it.
        private static bool Covers(LevelTypes types, SelectableLevel level)
            => types == LevelTypes.All || Enum.TryParse(level.name, out LevelTypes own) && types.HasFlag(own);

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
        [HarmonyPrefix]
        private static void AddContent(SelectableLevel newLevel)
        {
            foreach (Enemies.SpawnableEnemy enemy in Enemies.spawnableEnemies)
            {
                var list = enemy.enemy.isOutsideEnemy ? newLevel.OutsideEnemies : newLevel.Enemies;
                if (Covers(enemy.spawnLevels, newLevel) && !list.Exists(e => e.enemyType == enemy.enemy))
                {
                    list.Add(new SpawnableEnemyWithRarity { enemyType = enemy.enemy, rarity = enemy.rarity });
                }
            }
            foreach (Items.ScrapItem scrap in Items.scrapItems)
            {
                if (Covers(scrap.spawnLevels, newLevel) && !newLevel.spawnableScrap.Exists(s => s.spawnableItem == scrap.item))
                {
                    newLevel.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = scrap.item, rarity = scrap.rarity });
                }
            }
        }
    }
}

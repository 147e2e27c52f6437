// Stand-in for LethalLib's enemy registry.
using System.Collections.Generic;

namespace LethalLib.Modules
{
    public static class Enemies
    {
        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }

        public static List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, TerminalNode infoNode, TerminalKeyword infoKeyword)
        {
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, rarity = rarity, spawnLevels = levelFlags, terminalNode = infoNode, infoKeyword = infoKeyword,
            });
        }
    }
}

// Stand-in for LethalLib's item registry.
using System.Collections.Generic;

namespace LethalLib.Modules
{
    public static class Items
    {
        public class ScrapItem
        {
            public Item item;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
        }

        public static List<ScrapItem> scrapItems = new List<ScrapItem>();

        public static List<Item> plainItems = new List<Item>();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            scrapItems.Add(new ScrapItem { item = spawnableItem, rarity = rarity, spawnLevels = levelFlags });
        }

        public static void RegisterItem(Item plainItem)
        {
            plainItems.Add(plainItem);
        }
    }
}

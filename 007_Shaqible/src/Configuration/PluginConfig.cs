/*
 * Binds the plugin's four settings to the BepInEx config file, then drops leftover entries from
 * that file. Callers read the public entries after constructing the class.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace Shaqible.Configuration
{
    /// <summary>
    /// The plugin's settings, in BepInEx/config/jalrinia.Shaqible.cfg.
    /// </summary>
    public class PluginConfig
    {
        public ConfigEntry<int> SpawnWeight;
        public ConfigEntry<int> MinValue;
        public ConfigEntry<int> MaxValue;
        public ConfigEntry<bool> TestKeys;

        /// <summary>
        /// Each Bind call returns the value already in the file for that section and key, or
        /// creates the entry with the given default if the file lacks it.
        /// </summary>
        public PluginConfig(ConfigFile cfg)
        {
            SpawnWeight = cfg.Bind("General", "Spawn weight", 12,
                "How often a Shaqible turns up as scrap, relative to other scrap. Vanilla weights run from about\n1 (very rare) to 100 (very common).");
            MinValue = cfg.Bind("General", "Min value", 30,
                "Lowest sell value of a Shaqible, as players see it.");
            MaxValue = cfg.Bind("General", "Max value", 70,
                "Highest sell value of a Shaqible, as players see it.");
            TestKeys = cfg.Bind("Testing", "Test keys", false,
                "For testing only. When on, the host can press F8 to spawn a Shaqible beside them, to try the revive.\nTakes effect after restarting the game.");

            // This runs after every Bind, so the only entries still orphaned are those no binding
            // claimed.
            ClearUnusedEntries(cfg);
        }

        // Removes entries in the file that nothing in the plugin bound.
        private void ClearUnusedEntries(ConfigFile cfg)
        {
            // The orphaned-entry store is non-public on ConfigFile, so it is reached through
            // reflection.
            var orphans = (Dictionary<ConfigDefinition, string>)cfg.GetType()
                .GetProperty("OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(cfg, null);
            orphans.Clear();
            // Saving rewrites the file from the bound entries alone, removing cleared orphans from
            // disk.
            cfg.Save();
        }
    }
}

/*
 * Registers four user settings with the BepInEx config file, covering lobby size, fast loading,
 * the worn cosmetics list and cosmetic visibility, and keeps the entries for later reads. Then it
 * reaches into the file's non-public orphaned-entry table through reflection, empties it and
 * saves. Any key in the file that was not bound above is dropped from disk.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace ExtraHeads.Configuration
{
    public class PluginConfig
    {
        public PluginConfig(ConfigFile cfg)
        {
            // The AcceptableValueRange limits the setting to 1–16, and BepInEx clamps values
            // outside that range back into it.
            LobbySize = cfg.Bind("General", "Lobby size", 8,
                new ConfigDescription(
                    "How many players lobbies you host can hold, 1-16. 4 is the normal game's " +
                    "size; 1-3 keeps the normal game with fewer seats. Players joining you use " +
                    "your size automatically; this only matters when you host.",
                    new AcceptableValueRange<int>(1, 16)));

            FastLoading = cfg.Bind("General", "Fast loading", true,
                "Build the facility faster while the landing's loading screen shows (the same " +
                "facility, fewer pauses). The ship waits for every player to finish, so this " +
                "helps most when everyone has it on.");

            // Holds comma-separated cosmetic ids; Wardrobe.Clean normalises what is read from it
            // and what is written to it.
            Wearing = cfg.Bind("Cosmetics", "Wearing", "", "The cosmetics you wear, separated by commas. Easier to pick from the Cosmetics button on the main menu or the pause menu.");

            ShowCosmetics = cfg.Bind("Cosmetics", "Show cosmetics", true, "See everyone's cosmetics. Off hides them on your screen only; others still see yours.");

            // Runs after every Bind, so the entries just bound are no longer orphaned when the
            // rest are cleared.
            ClearUnusedEntries(cfg);
        }

        public ConfigEntry<int> LobbySize;
        public ConfigEntry<bool> FastLoading;
        public ConfigEntry<string> Wearing;
        public ConfigEntry<bool> ShowCosmetics;

        // Drops entries left in the file that no longer have a binding.
        private void ClearUnusedEntries(ConfigFile cfg)
        {
            // OrphanedEntries is not public, so it is fetched by name through reflection and cast
            // to the dictionary of unbound keys.
            PropertyInfo orphanedEntries = cfg.GetType()
                .GetProperty("OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Instance);
            ((Dictionary<ConfigDefinition, string>)orphanedEntries.GetValue(cfg, null)).Clear();
            // Saving rewrites the file without the cleared entries.
            cfg.Save();
        }
    }
}

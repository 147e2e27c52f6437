using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace LateLanding.Configuration;

public class PluginConfig
{
    public ConfigEntry<bool> JoinWhileLanded;

    public PluginConfig(ConfigFile cfg)
    {
        JoinWhileLanded = cfg.Bind("General", "Join while landed", true,
            "Let players join while the ship is down on a moon (they appear in the ship). " +
            "Off: joining is still allowed in orbit between days, like before the first landing. The host's setting is used.");

        // Runs after every Bind, since any key bound later would otherwise count as orphaned and
        // be dropped.
        ClearUnusedEntries(cfg);
    }

    private void ClearUnusedEntries(ConfigFile cfg)
    {
        // Normally, Config wouldn't clear its entries on save. Therefore, remove
        // unused entries manually.
        PropertyInfo orphanedEntriesProp =
            cfg.GetType().GetProperty("OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Instance);
        // OrphanedEntries is a non-public BepInEx property read by reflection; if it is renamed,
        // GetProperty returns null and construction throws.
        var orphanedEntries = (Dictionary<ConfigDefinition, string>)orphanedEntriesProp.GetValue(cfg, null);
        orphanedEntries.Clear(); // Clear orphaned entries (Unbinded/Abandoned entries)
        cfg.Save(); // Save the config file
    }
}

/*
 * Binds each tunable setting of the plugin to a BepInEx config file, under the sections General,
 * Senses, Attack, Voice, Death and Testing, each with a default and a player-facing description.
 * The constructor does all the binding, so every public ConfigEntry field stays null until a
 * PluginConfig has been built from a ConfigFile. Other code reads the current setting through each
 * entry's Value. Once everything is bound, the constructor empties the ConfigFile's non-public
 * OrphanedEntries dictionary by reflection and saves, so the file on disk keeps only the keys
 * bound here.
 */
using BepInEx.Configuration;

namespace Zenvatro.Configuration;

/// <summary>
/// The plugin's config file. Every number is editable.
/// </summary>
public class PluginConfig
{
    /// <summary>
    /// Integer counts and weights. Each entry holds its current value, read from the file when it
    /// was bound.
    /// </summary>
    public ConfigEntry<int> SpawnWeight;
    public ConfigEntry<int> Health;

    public ConfigEntry<float> RoamSpeed;
    public ConfigEntry<float> SightRange;
    public ConfigEntry<bool> VoiceChatAttracts;

    public ConfigEntry<float> RushSpeed;
    public ConfigEntry<float> RushTime;
    /// <summary>
    /// Stored as a percent from 0 to 100, not a fraction, so the default of 50 means half of
    /// catches.
    /// </summary>
    public ConfigEntry<float> KillChance;
    public ConfigEntry<float> GrabReach;
    /// <summary>
    /// The min and max carry distances are read as a pair of bounds. The defaults give a range from
    /// 20 to 35 metres.
    /// </summary>
    public ConfigEntry<float> CarryDistanceMin;
    public ConfigEntry<float> CarryDistanceMax;
    public ConfigEntry<float> CarrySpeed;
    public ConfigEntry<float> CarryCooldown;
    public ConfigEntry<int> WhacksToEscape;

    public ConfigEntry<float> ChatterGapMin;
    public ConfigEntry<float> ChatterGapMax;
    /// <summary>
    /// Also a percent, so the default of 10 means one chase in ten.
    /// </summary>
    public ConfigEntry<float> ChaseBarkantoolyChance;

    public ConfigEntry<int> SyringeValueMin;
    public ConfigEntry<int> SyringeValueMax;
    public ConfigEntry<int> BurstDamage;
    public ConfigEntry<float> BurstRadius;

    public ConfigEntry<bool> TestKeys;

    public PluginConfig(ConfigFile cfg)
    {
        // Bind keys each entry by its section and key text. If the file already holds that key,
        // its stored value wins over the default. If a key's text is changed, the old line no
        // longer matches anything, and ClearUnusedEntries removes it.
        SpawnWeight = cfg.Bind("General", "Spawn weight", 35,
            "Spawn chance weight relative to other enemies (inside the facility only). Vanilla weights run from\nabout 1 (very rare) to 60 (very common).");
        Health = cfg.Bind("General", "Health", 4,
            "How many shovel hits to the BACK of his head kill him (hits to his face don't hurt him; he flashes red\nwhen a hit counts). Any hit or stun makes him drop someone he's carrying.");

        RoamSpeed = cfg.Bind("Senses", "Roam speed", 1.6f,
            "How fast he drifts around (metres per second) while he hasn't seen anyone.");
        SightRange = cfg.Bind("Senses", "Sight range", 8f,
            "How far he can see (metres). He's short-sighted: slow, quiet players can walk past just outside this.");
        VoiceChatAttracts = cfg.Bind("Senses", "Loud voice chat attracts him", true,
            "When on, shouting or loud talking near him counts as a noise he comes to check. Quiet talking doesn't.");

        RushSpeed = cfg.Bind("Attack", "Rush speed", 9f,
            "How fast he rushes someone he's seen (metres per second). Faster than a sprinting player.");
        RushTime = cfg.Bind("Attack", "Rush time", 3f,
            "Seconds a rush lasts. Break his line of sight for a second, or outlast this, and he gives up.");
        KillChance = cfg.Bind("Attack", "Kill chance", 50f,
            "Percent of catches where he chomps the player on the spot. The rest he grabs with his tongue and carries off.");
        GrabReach = cfg.Bind("Attack", "Grab reach", 1.1f,
            "How far past his face (metres) he can catch someone he's rushing.");
        CarryDistanceMin = cfg.Bind("Attack", "Carry distance min", 20f,
            "Shortest distance (metres, along his path) he carries a grabbed player before dropping them.");
        CarryDistanceMax = cfg.Bind("Attack", "Carry distance max", 35f,
            "Longest distance (metres, along his path) he carries a grabbed player. He prefers drop spots over a pit or ledge.");
        CarrySpeed = cfg.Bind("Attack", "Carry speed", 6f,
            "How fast he flies while carrying someone (metres per second).");
        CarryCooldown = cfg.Bind("Attack", "Carry cooldown", 15f,
            "Seconds he rests after a carry before he catches anyone again.");
        WhacksToEscape = cfg.Bind("Attack", "Whacks to escape", 3,
            "How many whacks (the use button) a player he's holding needs to get free.");

        ChatterGapMin = cfg.Bind("Voice", "Muttering gap min", 10f,
            "Shortest wait (seconds) between the lines he mutters while drifting around. One of them carries far,\nso you can hear roughly where he is.");
        ChatterGapMax = cfg.Bind("Voice", "Muttering gap max", 25f,
            "Longest wait (seconds) between the lines he mutters while drifting around.");
        ChaseBarkantoolyChance = cfg.Bind("Voice", "Chase barkantooly chance", 10f,
            "Percent of chases where he says \"barkantooly\" over the top of his chase line, both at once.");

        SyringeValueMin = cfg.Bind("Death", "Syringe value min", 29,
            "When he dies his head bursts and the three syringes fall out as scrap. Lowest sell value of each.");
        SyringeValueMax = cfg.Bind("Death", "Syringe value max", 60,
            "Highest sell value of each syringe.");
        BurstDamage = cfg.Bind("Death", "Burst damage", 20,
            "Damage his bursting head does to a player right next to it, less further away. Never kills.");
        BurstRadius = cfg.Bind("Death", "Burst radius", 5f,
            "How far (metres) his bursting head hurts. Walls block it.");

        TestKeys = cfg.Bind("Testing", "Test keys", false,
            "For testing only. When on, the host inside the facility can press F5 to spawn Zenvatro 10-20 m away,\nF7 to make him hear them (he comes to look), and F6 to remove him. Takes effect after restarting the game.");

        // Drop config entries that the plugin no longer registers. After the bindings above so those still get written.
        ClearUnusedEntries(cfg);
    }

    // Removes entries in the file that nothing in the plugin bound.
    private void ClearUnusedEntries(ConfigFile cfg)
    {
        // The property name and binding flags must match a non-public instance property on
        // ConfigFile. If none is found, prop is null and the next line throws.
        var prop = cfg.GetType().GetProperty("OrphanedEntries", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // BepInEx keeps here the values it read from the file for keys that no Bind call has
        // claimed yet.
        var orphans = (System.Collections.Generic.Dictionary<BepInEx.Configuration.ConfigDefinition, string>)prop.GetValue(cfg, null);
        // Clearing drops those values. Any Bind made after this point finds no stored value for
        // its key and falls back to its default.
        orphans.Clear();
        // Rewrites the file from the bound entries alone, so the cleared keys disappear from disk.
        cfg.Save();
    }
}

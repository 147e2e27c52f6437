/*
 * Binds the mod's settings to a BepInEx configuration file under the sections General, Behaviour,
 * Outside, Death and Effects. Each entry has a key, a default and a description that players see.
 * The constructor does all the binding first. It then calls ClearUnusedEntries, which removes keys
 * the file still holds but nothing bound, and saves, so the file on disk ends up holding only the
 * entries below. Other code reads settings through each public ConfigEntry field's Value; Plugin
 * reads SpawnWeight once at load to register the enemy.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Reflection;

namespace Omshaq.Configuration;

/// <summary>
/// Built once in Plugin.Awake from the plugin's own ConfigFile and kept in Plugin.BoundConfig.
/// </summary>
public class PluginConfig{
    /// <summary>
    /// Its Value is passed as an int when the enemy is registered in Plugin.Awake, so later edits
    /// to this entry don't reach that registration call.
    /// </summary>
    public ConfigEntry<int> SpawnWeight;
    public ConfigEntry<float> RoamSpeed;
    public ConfigEntry<float> HearingRange;
    public ConfigEntry<float> ChaseSpeed;
    public ConfigEntry<float> ChaseStamina;
    public ConfigEntry<float> CatchBreathTime;
    public ConfigEntry<float> JumpSlamChancePerSecond;
    public ConfigEntry<float> JumpSlamCooldown;
    /// <summary>
    /// EatChance and GroundPoundChance are separate percentages, and catches that fall to neither
    /// are bear hugs. With the defaults, 30 + 25 leaves 45% bear hugs. Nothing here checks that the
    /// two together stay at or under 100.
    /// </summary>
    public ConfigEntry<float> EatChance;
    public ConfigEntry<float> GroundPoundChance;
    public ConfigEntry<bool> FollowOutside;
    public ConfigEntry<float> OutsideSightRange;
    public ConfigEntry<float> OutsideGiveUpTime;
    public ConfigEntry<int> Health;
    public ConfigEntry<float> BlastKillRadius;
    public ConfigEntry<float> BlastDamageRadius;
    public ConfigEntry<int> BlastMaxDamage;
    public ConfigEntry<bool> FootstepScreenShake;
    public ConfigEntry<float> TremorStrength;
    public ConfigEntry<float> TremorRange;
    
    public PluginConfig(ConfigFile cfg){
        // Bind takes section, key, default and description, and the section and key together
        // identify the entry in the file. Renaming either turns a previously saved value into an
        // orphan that ClearUnusedEntries deletes, so the default applies again.
        SpawnWeight = cfg.Bind(
            "General",
            "Spawn weight",
            32,
            "The spawn chance weight for Omshaq, relative to other existing enemies. The game raises it in the\n" +
            "afternoon (x1.6); mornings run at about x1. 32 puts him between the Bracken and the Thumper averaged\n" +
            "over all moons (roughly 1 in 12 indoor spawns without other monster mods); vanilla weights run from about\n" +
            "1 (very rare) to 60 (very common).");
        
        RoamSpeed = cfg.Bind(
            "Behaviour",
            "Roam speed",
            0.6f,
            "How fast Omshaq lumbers around while he hasn't noticed anyone (metres per second).");
        
        HearingRange = cfg.Bind(
            "Behaviour",
            "Hearing range",
            15f,
            "How close (metres) a loud sound must be for Omshaq to hear it while he roams: sprinting, something dropped,\n" +
            "a shout. He walks over to look but only attacks what he sees. Walking and normal talking he never hears. 0 makes him deaf.");
        
        ChaseSpeed = cfg.Bind(
            "Behaviour",
            "Chase speed",
            3f,
            "How fast Omshaq runs after a player (metres per second). Sprinting players are faster, until their stamina runs out.");
        
        ChaseStamina = cfg.Bind(
            "Behaviour",
            "Chase stamina",
            10f,
            "Seconds Omshaq can run after someone before he has to stop and catch his breath.");
        
        CatchBreathTime = cfg.Bind(
            "Behaviour",
            "Catch-breath time",
            4f,
            "Seconds he stands still catching his breath before carrying on with the chase.");
        
        // The jump distances are interpolated only into the description text. Interpolation uses the
        // current culture, so the decimal separator may print as a comma.
        JumpSlamChancePerSecond = cfg.Bind(
            "Behaviour",
            "Jump-slam chance per second",
            6f,
            $"Percent chance, for each second of a chase at the right distance ({OmshaqAI.JumpMinDistance} to {OmshaqAI.JumpMaxDistance} m, in sight), that Omshaq leaps at the player.");
        
        JumpSlamCooldown = cfg.Bind(
            "Behaviour",
            "Jump-slam cooldown",
            25f,
            "Minimum seconds between jump-slams.");
        
        GroundPoundChance = cfg.Bind(
            "Behaviour",
            "Ground-pound chance",
            30f,
            "Percent of catches where Omshaq hops up with the player, hurls them down and ground-pounds them.");
        
        EatChance = cfg.Bind(
            "Behaviour",
            "Eat chance",
            25f,
            "Percent of catches where Omshaq eats the player. Catches that are neither a ground pound nor eaten are a bear hug.");
        
        FollowOutside = cfg.Bind(
            "Outside",
            "Follows players outside",
            true,
            "When Omshaq sees the player he's chasing go out through a door, he follows them out (and back in),\n" +
            "chases anyone he can see outside, even into the ship, and walks back into the facility once he's lost them.");
        
        OutsideSightRange = cfg.Bind(
            "Outside",
            "Outside sight range",
            80f,
            "How far (metres) Omshaq can see players outside. Inside the facility he sees about 40 m.");
        
        OutsideGiveUpTime = cfg.Bind(
            "Outside",
            "Outside give-up time",
            6f,
            "Seconds without seeing anyone outside before he gives up and walks back to the facility.");
        
        Health = cfg.Bind(
            "Death",
            "Health",
            12,
            "How many hits Omshaq takes to kill (a shovel hit is 1; a Bracken has 5, an Eyeless Dog 12). The host's setting is used.");
        
        // Kill and damage radii are independent entries. A damage band only exists where
        // BlastDamageRadius is larger than BlastKillRadius, which with the defaults is 10 to 30 m.
        BlastKillRadius = cfg.Bind(
            "Death",
            "Blast kill radius",
            10f,
            "When he bursts, everyone within this many metres dies.");
        
        BlastDamageRadius = cfg.Bind(
            "Death",
            "Blast damage radius",
            30f,
            "Beyond the kill radius and up to this many metres, the blast hurts: the closer, the worse.");
        
        // The edge damage is interpolated into the description text only, like the distances above.
        BlastMaxDamage = cfg.Bind(
            "Death",
            "Blast max damage",
            90,
            $"Damage (out of 100 health) just outside the kill radius, fading to {OmshaqAI.BlastEdgeDamage} at the edge of the damage radius.");
        
        FootstepScreenShake = cfg.Bind("Effects", "Footstep screen shake", true, "Shake the camera when Omshaq stomps nearby.");
        
        TremorStrength = cfg.Bind(
            "Effects",
            "Building tremor strength",
            1f,
            "How strongly the whole facility trembles with each of Omshaq's steps. 0 turns it off, 2 is double.");
        
        TremorRange = cfg.Bind(
            "Effects",
            "Building tremor range",
            45f,
            "Distance (metres) over which the tremor fades from full strength to its faint building-wide minimum.");
        
        // This has to come after every Bind. Until an entry is bound, its saved value sits in
        // OrphanedEntries, so clearing any earlier would throw away the stored value of each
        // setting bound afterwards.
        ClearUnusedEntries(cfg);
    }
    
    private void ClearUnusedEntries(ConfigFile cfg){
        // OrphanedEntries is a non-public instance property of ConfigFile, so it can only be
        // reached through reflection. If the lookup finds nothing, GetValue is called on a null
        // result and throws, which fails the constructor.
        var orphanedEntriesProp = cfg.GetType().GetProperty("OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Instance);
        var orphanedEntries = (Dictionary<ConfigDefinition, string>) orphanedEntriesProp.GetValue(cfg, null);
        orphanedEntries.Clear(); // Clear orphaned entries (Unbinded/Abandoned entries)
        // Writes the file back, so dropped keys disappear from disk and newly added entries appear
        // with their defaults.
        cfg.Save(); // Save the config file
    }
}

using BepInEx.Configuration;

namespace LastWords.Configuration
{
    /// <summary>
    /// Binds all settings; the comments state which ones the host's value decides.
    /// </summary>
    public class PluginConfig
    {
        public ConfigEntry<string> SpeakKey;
        public ConfigEntry<float> MinSeconds;
        public ConfigEntry<float> MaxSeconds;
        public ConfigEntry<float> CooldownSeconds;
        public ConfigEntry<float> Volume;
        public ConfigEntry<float> HearingRange;
        public ConfigEntry<bool> TestKeys;

        public PluginConfig(ConfigFile cfg)
        {
            // An Input System binding path, read once when the key is created.
            SpeakKey = cfg.Bind("General", "Speak key",
                "<Keyboard>/r",
                "The key a dead player presses to go back to their body and speak "
                + "(an Input System path, e.g. <Keyboard>/r or <Keyboard>/v).");

            // Shortest and longest bound a random speaking time; nothing here checks that the
            // shortest is not above the longest.
            MinSeconds = cfg.Bind("Speech", "Shortest speech",
                5f, "Each time, the spirit can speak for a random time between the shortest and longest (seconds). The host's setting is used.");
            MaxSeconds = cfg.Bind("Speech", "Longest speech",
                10f, "See \"Shortest speech\".");
            CooldownSeconds = cfg.Bind("Speech", "Cooldown",
                30f, "Seconds the spirit rests after speaking before it can speak again. The host's setting is used.");
            Volume = cfg.Bind("Voice", "Spirit volume",
                0.6f,
                "How loud the spirit is for the living, compared with a living player's voice "
                + "(1 = as loud). Each player's own setting.");
            HearingRange = cfg.Bind("Voice", "Hearing range",
                15f,
                "How far (metres) from the body the spirit can be heard; it fades out to nothing at this "
                + "distance. Each player's own setting.");

            TestKeys = cfg.Bind("Testing", "Test keys",
                false,
                "For testing only. When on, anyone can press F6 to drop dead (to have a body "
                + "to speak from). Takes effect after restarting the game.");

            // Removes entries no longer bound from the file. Reaches a non-public property by
            // reflection; if it is absent nothing is cleared, but the file is still saved.
            ClearUnusedEntries(cfg);
        }

        private void ClearUnusedEntries(ConfigFile cfg)
        {
            var orphaned = cfg.GetType()
                    .GetProperty("OrphanedEntries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(cfg, null)
                as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            orphaned?.Clear();
            cfg.Save();
        }
    }
}

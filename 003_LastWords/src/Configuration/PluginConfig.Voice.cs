using BepInEx.Configuration;

namespace LastWords.Configuration
{
    /// <summary>
    /// Binds the voice settings, each player's own, then clears entries no longer bound and saves the file.
    /// </summary>
    internal partial class PluginConfig
    {
        public ConfigEntry<float> Volume;
        public ConfigEntry<float> HearingRange;

        // Bound last by the constructor, after every other entry.
        private void BindVoice(ConfigFile cfg)
        {
            Volume = cfg.Bind("Voice", "Spirit volume",
                0.6f,
                "How loud the spirit is for the living, compared with a living player's voice "
                + "(1 = as loud). Each player's own setting.");
            HearingRange = cfg.Bind("Voice", "Hearing range",
                15f,
                "How far (metres) from the body the spirit can be heard; it fades out to nothing at this "
                + "distance. Each player's own setting.");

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

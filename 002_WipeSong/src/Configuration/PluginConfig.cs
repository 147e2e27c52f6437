/*
 * Binds the three user settings under the Song section of the plugin's config file. The song
 * player reads them every frame, so changes take effect during playback.
 */
using BepInEx.Configuration;

namespace WipeSong.Configuration
{
    internal class PluginConfig
    {
        public ConfigEntry<float> Volume;
        public ConfigEntry<float> FadeInSeconds;
        public ConfigEntry<float> FadeOutSeconds;

        public PluginConfig(ConfigFile cfg)
        {
            // Values above 1 are clamped when played, and 0 or below stops the song from starting
            // at all.
            Volume = cfg.Bind("Song", "Volume", 0.6f,
                "How loud the song plays once faded in (0 = off, 1 = full). Each player's own setting; the game's master volume still applies.");
            FadeInSeconds = cfg.Bind("Song", "Fade in", 1f,
                "Seconds the song takes to fade in after the last player dies.");
            FadeOutSeconds = cfg.Bind("Song", "Fade out", 1f,
                "Seconds the song takes to fade out once the ship has left and the end-of-day results come up.");
        }
    }
}

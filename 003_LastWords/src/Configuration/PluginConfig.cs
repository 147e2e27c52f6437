/*
 * Binds the mod's settings to the BepInEx config file under Speech, Controls, Display and Testing
 * sections, each with a default and, for the three timings, an accepted range. The constructor
 * binds every entry here, then passes the same file to BindVoice.
 */
using BepInEx.Configuration;

namespace LastWords.Configuration;

/// <summary>
/// Settings in BepInEx/config/jalrinia.LastWords.cfg.
/// </summary>
internal partial class PluginConfig
{
    internal readonly ConfigEntry<float> MinSeconds;
    internal readonly ConfigEntry<float> MaxSeconds;
    internal readonly ConfigEntry<float> CooldownSeconds;
    internal readonly ConfigEntry<string> SpeakKey;
    internal readonly ConfigEntry<bool> ShowFeed;
    internal readonly ConfigEntry<bool> TestKeys;

    internal PluginConfig(ConfigFile file)
    {
        // The host draws each speech length between this and MaxSeconds, raising this to at least
        // 1; if Max is set below Min, say Min 8 and Max 5, every speech lasts 8 seconds.
        MinSeconds = file.Bind("Speech", "Minimum speech length (seconds)", 2f,
            new ConfigDescription("Shortest a dead player's remaining words may run, in whole seconds",
                new AcceptableValueRange<float>(1f, 30f)));

        MaxSeconds = file.Bind("Speech", "Maximum speech length (seconds)", 5f,
            new ConfigDescription("Longest a dead player's remaining words may run, in whole seconds",
                new AcceptableValueRange<float>(2f, 30f)));

        // Counted from a speech's end on the host; at 0 a player may ask again from the next
        // frame.
        CooldownSeconds = file.Bind("Speech", "Speech cooldown (seconds)", 30f,
            new ConfigDescription("Whole seconds a dead player must wait after their speech ends",
                new AcceptableValueRange<float>(0f, 300f)));

        SpeakKey = file.Bind("Controls", "Speak key", "<Keyboard>/l",
            "An Input System binding path (<Keyboard>/l, <Keyboard>/space, <Keyboard>/enter…)");

        ShowFeed = file.Bind("Display", "Show the feed of spoken words", true,
            "The last few lines ('Name: words') at the top left of the screen");

        TestKeys = file.Bind("Testing", "Test keys", false,
            "Adds F6 for local testing: it drops your own alive player dead so you can hold the " +
            "speech button right away. Leave this off for normal play.");

        BindVoice(file);
    }
}

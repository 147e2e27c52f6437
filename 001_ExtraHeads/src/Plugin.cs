/*
 * BepInEx entry point. Awake stores the logger, binds the config, creates a Harmony instance under
 * Guid and applies each patch class in turn. The static Logger, BoundConfig and Harmony are read
 * by the other classes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BepInEx.Logging;
using ExtraHeads.Configuration;

namespace ExtraHeads;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Guid is also the Harmony ID that OtherExpanders removes from the list of owners, so a change
    /// to it reaches that check too.
    /// </summary>
    internal const string Guid = "ExtraCompany";
    internal const string Name = "ExtraCompany";
    internal const string Version = "1.0.1";

    internal static new ManualLogSource Logger;
    internal static PluginConfig BoundConfig { get; private set; }
    internal static Harmony Harmony { get; private set; }

    private void Awake() {
        Logger = base.Logger;

        BoundConfig = new PluginConfig(base.Config);
        Harmony = new Harmony(Guid);

        // OtherExpanders is applied first, so its MenuManager prefix is in place before the rest
        // are patched.
        Harmony.PatchAll(typeof(OtherExpanders));

        Harmony.PatchAll(typeof(Joining));
        Harmony.PatchAll(typeof(PlayerSlots));
        Harmony.PatchAll(typeof(IdleSlots));

        Harmony.PatchAll(typeof(GameFixes));
        Harmony.PatchAll(typeof(LeftPlayers));

        Harmony.PatchAll(typeof(Voice));

        Harmony.PatchAll(typeof(MonsterFixes));

        Harmony.PatchAll(typeof(LoadingSpeed));

        Harmony.PatchAll(typeof(ExtraHeads.UI.LobbyPicker));

        Harmony.PatchAll(typeof(ExtraHeads.UI.PlayerList));

        Harmony.PatchAll(typeof(ExtraHeads.UI.ResultsGrid));

        Harmony.PatchAll(typeof(ExtraHeads.UI.SpectatorList));

        Harmony.PatchAll(typeof(ExtraHeads.Cosmetics.Wardrobe));

        Harmony.PatchAll(typeof(ExtraHeads.UI.CosmeticPicker));

        Logger.LogInfo($"Plugin {Guid} is loaded!");
    }
}

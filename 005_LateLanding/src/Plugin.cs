/*
 * Binds the settings and applies the Harmony patches from five patch classes when BepInEx wakes
 * the plugin.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LateLanding.Configuration;

namespace LateLanding;

[BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Logger = null!;
    internal static PluginConfig BoundConfig { get; private set; } = null!;

    private void Awake()
    {
        // Logger and BoundConfig stay null until Awake runs, because the null! initializers only
        // silence nullable warnings, so nothing may read them earlier.
        Logger = base.Logger;
        BoundConfig = new PluginConfig(Config);

        var harmony = new Harmony(PluginInfo.PLUGIN_GUID);
        harmony.PatchAll(typeof(JoinGate));
        harmony.PatchAll(typeof(JoinMessageFix));
        harmony.PatchAll(typeof(LateJoiner));
        harmony.PatchAll(typeof(LateRunner));
        harmony.PatchAll(typeof(LandingJournal));

        Logger.LogInfo($"Plugin {PluginInfo.PLUGIN_NAME} is loaded!");
    }
}

/*
 * Entry point that BepInEx runs on load: Awake binds the config, loads the glow prefab from the
 * bundle beside the plugin's DLL, creates the speak key, patches the game and installs the test
 * keys when enabled. Logger, BoundConfig and SpiritPrefab are set before PatchAll so the hooks
 * find them.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LastWords.Configuration;
using UnityEngine;

namespace LastWords;

[BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Logger = null!;

    internal static PluginConfig BoundConfig { get; private set; } = null!;

    internal static GameObject? SpiritPrefab;

    private void Awake()
    {
        Logger = base.Logger;
        BoundConfig = new PluginConfig(Config);

        var assets = AssetBundle.LoadFromFile(Path.Combine(
            Path.GetDirectoryName(Info.Location)!, "lastwordsassets"));
        // A missing bundle is not fatal: SpiritPrefab stays null and SpiritGlow.Spawn returns no
        // glow.
        if (assets == null)
        {
            Logger.LogError("Failed to load the lastwordsassets bundle; spirits will have no glow.");
        }
        else
        {
            // The prefab is only a template: spirits are copies of it at runtime, and the bundle
            // stays in memory for the session.
            SpiritPrefab = assets.LoadAsset<GameObject>("LastWordsSpirit");
        }

        SpiritView.CreateKey(BoundConfig.SpeakKey.Value);

        new Harmony(PluginInfo.PLUGIN_GUID).PatchAll(typeof(Patches));

        if (BoundConfig.TestKeys.Value) LastWordsTestKeys.Install();

        Logger.LogInfo("LastWords 1.0.0 loaded.");
    }
}

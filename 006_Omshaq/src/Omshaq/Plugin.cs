/*
 * BepInEx entry point that sets up the mod in Awake. It stores the logger, binds the
 * configuration, calls OmshaqCamera.Install, runs this assembly's netcode initializers, then loads
 * the asset bundle and registers the enemy. Configuration is bound before the bundle is touched,
 * so the settings exist even when loading fails. If the bundle can't be loaded, it logs an error
 * and returns, leaving nothing registered.
 */
using jalrinia.Omshaq.NetcodePatcher;
using BepInEx;
using BepInEx.Logging;
using LethalLib.Modules;
using Omshaq.Configuration;
using System.IO;
using System.Reflection;
using UnityEngine;
using static LethalLib.Modules.Enemies;
using static LethalLib.Modules.Levels;
using static LethalLib.Modules.NetworkPrefabs;

namespace Omshaq;

[BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
[BepInDependency(LethalLib.Plugin.ModGUID)]
public class Plugin : BaseUnityPlugin{
    internal static new ManualLogSource Logger;
    internal static PluginConfig BoundConfig{ get; private set; }

    public static AssetBundle? ModAssets;
    internal static EnemyType OmshaqType;

    private void Awake(){
        Logger = base.Logger;
        BoundConfig = new PluginConfig(base.Config);
        OmshaqCamera.Install();
        InitializeNetworkBehaviours();

        var bundleName = "omshaqassets";
        // Info.Location is the plugin DLL's path, so the bundle file must sit in the same folder.
        ModAssets = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), bundleName));
        if(ModAssets == null){
            Logger.LogError($"Failed to load custom assets.");
            return;
        }

        var enemy = ModAssets.LoadAsset<EnemyType>("Omshaq");
        OmshaqType = enemy;
        var terminalNode = ModAssets.LoadAsset<TerminalNode>("OmshaqTN");
        var terminalKeyword = ModAssets.LoadAsset<TerminalKeyword>("OmshaqTK");

        // Registered as a network prefab before spawn registration, so clients can instantiate it
        // when the host spawns it.
        NetworkPrefabs.RegisterNetworkPrefab(enemy.enemyPrefab);

        // Register enemies
        LethalLib.Modules.Enemies.RegisterEnemy(enemy, BoundConfig.SpawnWeight.Value, Levels.LevelTypes.All, terminalNode, terminalKeyword);

        Logger.LogInfo($"Plugin {PluginInfo.PLUGIN_GUID} is loaded!");
    }
    /// <summary>
    /// Calls each non-public method in this assembly marked RuntimeInitializeOnLoadMethod, such as
    /// NetworkVariableSerializationHelper.InitializeSerialization. Invoke with a null target and no
    /// arguments suits only static, parameterless methods.
    /// </summary>
    private static void InitializeNetworkBehaviours(){
        // See https://github.com/EvaisaDev/UnityNetcodePatcher?tab=readme-ov-file#preparing-mods-for-patching
        var types = Assembly.GetExecutingAssembly().GetTypes();
        foreach (var type in types)
        {
            var methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            foreach (var method in methods)
            {
                var attributes = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                if (attributes.Length > 0)
                {
                    method.Invoke(null, null);
                }
            }
        }
    }
}

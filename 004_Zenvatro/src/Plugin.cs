/*
 * Loads the mod at startup. It sets up logging and settings, hooks the camera turn, and runs this
 * assembly's RuntimeInitializeOnLoadMethod methods. Then it loads the asset bundle beside the
 * plugin's file and registers the enemy, two syringe items and their network prefabs through
 * LethalLib. If the bundle fails to load, registration is skipped, but the earlier steps have
 * already run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Zenvatro
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    [BepInDependency("evaisa.lethallib")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Logger;
        /// <summary>The bound settings.</summary>
        internal static Configuration.PluginConfig BoundConfig { get; private set; }

        public static AssetBundle ModAssets;

        static private string BundleName = "zenvatroassets";

        internal static EnemyType ZenvatroType;

        private void Awake()
        {
            Logger = base.Logger;
            BoundConfig = new Configuration.PluginConfig(Config);
            HeldPlayerCamera.Install();
            InitializeNetworkBehaviours();
            
            // The bundle is looked for in the same folder as the plugin's own file, under the name
            // in BundleName.
            ModAssets = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), BundleName));
            if (ModAssets == null)
            {
                Logger.LogError($"Failed to load {BundleName}.");
                // Nothing after this point runs, so the enemy and syringes stay unregistered for
                // the session.
                return;
            }

            var enemyType = ModAssets.LoadAsset<EnemyType>("Zenvatro");
            ZenvatroType = enemyType;
            var terminalNode = ModAssets.LoadAsset<TerminalNode>("ZenvatroTN");
            var terminalKeyword = ModAssets.LoadAsset<TerminalKeyword>("ZenvatroTK");

            LethalLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(enemyType.enemyPrefab);
            foreach (string syringeName in new[] { "RetaSyringe", "GhkSyringe" })
            {
                Item syringe = ModAssets.LoadAsset<Item>(syringeName);
                LethalLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(syringe.spawnPrefab);
                LethalLib.Modules.Utilities.FixMixerGroups(syringe.spawnPrefab);
                LethalLib.Modules.Items.RegisterItem(syringe);
            }
            // The spawn weight is read once here, so the enemy is registered on every level type
            // with the setting's value at load time.
            LethalLib.Modules.Enemies.RegisterEnemy(enemyType, BoundConfig.SpawnWeight.Value, LethalLib.Modules.Levels.LevelTypes.All, terminalNode, terminalKeyword);

            if (BoundConfig.TestKeys.Value)
            {
                ZenvatroTestSpawner.Install();
            }

            Logger.LogInfo("Plugin Zenvatro is loaded!");
        }

        /// <summary>
        /// Scans every type in this assembly and invokes each non-public method carrying the
        /// attribute, with no target and no arguments.
        /// </summary>
        private static void InitializeNetworkBehaviours()
        {
            var types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var type in types)
            {
                var methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                foreach (var method in methods)
                {
                    // Passing false means only attributes declared directly on the method count.
                    var attributes = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                    if (attributes.Length > 0)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }
    }
}

/*
 * Sets up the plugin when it loads: binds the config, invokes every assembly method tagged with
 * RuntimeInitializeOnLoadMethod, then loads the asset bundle that sits beside the plugin DLL. From
 * that bundle it reads the scrap item and the revive clip (which fills ReviveClip.Instance),
 * scales the item's value range, and registers the item with LethalLib as scrap on all level
 * types. The item is also kept in a static field. If the bundle fails to load, Awake stops before
 * any of this, so the clip and the item stay unset.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using LethalLib.Modules;
using Shaqible.Configuration;
using UnityEngine;

namespace Shaqible
{
    [BepInPlugin("jalrinia.Shaqible", "Shaqible", "1.0.3")]
    [BepInDependency(LethalLib.Plugin.ModGUID, BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Hides BaseUnityPlugin.Logger so that static code elsewhere can log; it is assigned first
        /// thing in Awake.
        /// </summary>
        internal static new ManualLogSource Logger;
        internal static Item ShaqibleItemType;

        /// <summary>
        /// The config bounds are divided by this, which multiplies them by 2.5: a configured 30
        /// becomes an item value of 75.
        /// </summary>
        private const float ScrapValueMultiplier = 0.4f;

        internal static PluginConfig BoundConfig { get; private set; }

        private void Awake()
        {
            Logger = base.Logger;
            BoundConfig = new PluginConfig(base.Config);
            // Runs before the bundle is loaded, so the tagged methods are invoked even when the
            // bundle check below fails.
            InitializeNetworkBehaviours();

            AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "shaqibleassets"));
            // LoadFromFile returns null on failure; returning here leaves ShaqibleItemType null
            // and nothing registered.
            if (bundle == null)
            {
                Logger.LogError("Failed to load the shaqibleassets bundle.");
                return;
            }

            Item item = bundle.LoadAsset<Item>("Shaqible");
            ReviveClip.Load(bundle.LoadAsset<TextAsset>("ShaqibleRevive").bytes);

            // Min is held at 1 or more and max at min or more, so the range can't invert: MinValue
            // 30 and MaxValue 10 give 30..30, which stores 75..75.
            int min = Mathf.Max(1, BoundConfig.MinValue.Value);
            int max = Mathf.Max(min, BoundConfig.MaxValue.Value);
            item.minValue = Mathf.RoundToInt(min / ScrapValueMultiplier);
            item.maxValue = Mathf.RoundToInt(max / ScrapValueMultiplier);
            ShaqibleItemType = item;

            // The spawn prefab is registered for networking before the item is registered as
            // scrap.
            NetworkPrefabs.RegisterNetworkPrefab(item.spawnPrefab);
            Utilities.FixMixerGroups(item.spawnPrefab);
            Items.RegisterScrap(item, BoundConfig.SpawnWeight.Value, Levels.LevelTypes.All);

            // Test keys are installed only when the config flag is set.
            if (BoundConfig.TestKeys.Value)
            {
                ShaqibleTestKeys.Install();
            }

            Logger.LogInfo("Plugin jalrinia.Shaqible is loaded!");
        }

        /// <summary>
        /// Collects non-public methods, both static and instance, from every type. Any method that
        /// carries the attribute is invoked with no target and no arguments, so it must be static
        /// and parameterless.
        /// </summary>
        private static void InitializeNetworkBehaviours()
        {
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length != 0)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }
    }
}

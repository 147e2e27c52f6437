// Stand-in for BepInEx's plug-in loader. Start (the stand-in's own entry) finds the [BepInPlugin]
// classes in the DLLs of a folder, orders them by [BepInDependency], fills their info and adds each to
// the loader's GameObject, where Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        public static void Start(string pluginFolder)
        {
            var found = new List<(Type type, BepInPlugin metadata, string location)>();
            // Only the folder's top level is searched, unlike BepInEx, which also scans the
            // subfolders of its plug-in folder.
            foreach (string dll in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                // Every DLL is loaded into the domain before it is checked, while BepInEx inspects
                // plug-in files without loading them first.
                Assembly assembly = Load(dll);
                if (assembly == null || !assembly.GetReferencedAssemblies().Any(a => a.Name == "BepInEx"))
                {
                    continue;
                }
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata != null)
                    {
                        found.Add((type, metadata, dll));
                    }
                }
            }

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            // Two plug-ins with one GUID make ToDictionary throw here; BepInEx keeps the one with
            // the newest version and skips the others.
            var byGuid = found.ToDictionary(f => f.metadata.GUID);
            var loaded = new HashSet<string>(PluginInfos.Keys);
            var visiting = new HashSet<string>();
            foreach (var plugin in found.OrderBy(f => f.metadata.GUID, StringComparer.Ordinal))
            {
                LoadInOrder(plugin.metadata.GUID, byGuid, loaded, visiting);
            }
        }

        private static void LoadInOrder(string guid, Dictionary<string, (Type type, BepInPlugin metadata, string location)> byGuid,
            HashSet<string> loaded, HashSet<string> visiting)
        {
            if (loaded.Contains(guid) || !visiting.Add(guid))
            {
                return;
            }
            var (type, metadata, location) = byGuid[guid];
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
            {
                if (byGuid.ContainsKey(dependency.DependencyGUID))
                {
                    LoadInOrder(dependency.DependencyGUID, byGuid, loaded, visiting);
                }
                if (!loaded.Contains(dependency.DependencyGUID) && dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                {
                    Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has a missing dependency: {dependency.DependencyGUID}");
                    return;
                }
            }
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            PluginInfos[guid] = new PluginInfo { Metadata = metadata, Location = location };
            try
            {
                ManagerObject.AddComponent(type);
                loaded.Add(guid);
            }
            catch (TargetInvocationException e)
            {
                PluginInfos.Remove(guid);
                Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {e.InnerException}");
            }
        }

        private static Assembly Load(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null)
            {
                return loaded;
            }
            try
            {
                return Assembly.LoadFrom(path);
            }
            catch (BadImageFormatException)
            {
                return null;
            }
        }
    }
}

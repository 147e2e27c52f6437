/*
 * On the first MenuManager.Start, looks up which Harmony owners patch
 * NetworkSceneManager.PopulateScenePlacedObjects. If any owner other than this plugin's Guid is
 * found, it sets Found, logs their IDs and removes every patch made by this plugin.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;

namespace ExtraHeads;

// If another mod also patches the method that adds player slots, this plugin
// removes its own patches and reports the conflict.
[HarmonyPatch]
internal static class OtherExpanders {
    private static bool done;

    internal static bool Found { get; private set; }

    [HarmonyPatch(typeof(MenuManager), "Start")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void StepAsideIfAnother() {
        // The check runs once per process, even if the menu starts again.
        if (done) return;
        done = true;

        MethodInfo populate = AccessTools.Method(typeof(NetworkSceneManager),
                                                 "PopulateScenePlacedObjects");
        // A missing method or one with no patches gives an empty set, and nothing happens.
        Patches patches = populate != null ? Harmony.GetPatchInfo(populate) : null;
        HashSet<string> owners = patches != null ? new HashSet<string>(patches.Owners) : new HashSet<string>();
        // This plugin's own ID is removed first, since it patches that method too.
        owners.Remove(Plugin.Guid);
        if (owners.Count == 0) return;

        Found = true;
        Plugin.Logger.LogError(
                $"Another mod also adds player slots ({string.Join(", ", owners)}): Extra Heads stays off. "
                + "Remove one of the two; they can't run together.");
        // This removes every patch under Plugin.Harmony, this prefix included.
        Plugin.Harmony.UnpatchSelf();
    }
}

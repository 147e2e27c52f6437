// Stand-in for the HarmonyX members that BepInEx ships and the parts call, handing on to Lib.Harmony.
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Patches the [HarmonyPatch] methods of one class.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}

// Stand-in for the HarmonyX members that BepInEx ships and the parts call, handing on to Lib.Harmony.
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Patches the [HarmonyPatch] methods of one class. As in HarmonyX, a method that names
        // several complete targets with several [HarmonyPatch] attributes patches each of them
        // (Lib.Harmony merges them into one).
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
            foreach (MethodInfo patch in AccessTools.GetDeclaredMethods(type))
            {
                var targets = patch.GetCustomAttributes<HarmonyPatch>()
                    .Select(a => a.info)
                    .Where(info => info.declaringType != null && info.methodName != null)
                    .ToList();
                if (targets.Count < 2)
                {
                    continue;
                }
                foreach (HarmonyMethod target in targets)
                {
                    MethodBase original = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
                    Patches already = Harmony.GetPatchInfo(original);
                    if (already != null && already.Prefixes.Concat(already.Postfixes).Concat(already.Transpilers).Concat(already.Finalizers)
                        .Any(p => p.owner == harmony.Id && p.PatchMethod == patch))
                    {
                        continue;
                    }
                    var method = new HarmonyMethod(patch);
                    harmony.Patch(original,
                        prefix: patch.IsDefined(typeof(HarmonyPrefix)) ? method : null,
                        postfix: patch.IsDefined(typeof(HarmonyPostfix)) ? method : null,
                        transpiler: patch.IsDefined(typeof(HarmonyTranspiler)) ? method : null,
                        finalizer: patch.IsDefined(typeof(HarmonyFinalizer)) ? method : null);
                }
            }
        }

        // Removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

// A test's own plug-in: another mod that patches the method ExtraHeads adds its player slots in.
using BepInEx;
using HarmonyLib;
using Unity.Netcode;

namespace OtherExpander
{
    [BepInPlugin("OtherExpander", "OtherExpander", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("OtherExpander").Patch(AccessTools.Method(typeof(NetworkSceneManager), "PopulateScenePlacedObjects"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AddSlots)));
        }

        private static void AddSlots()
        {
        }
    }
}

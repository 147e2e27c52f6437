// Stand-in for LethalLib's plug-in: it records what other plug-ins register and hands it to the game as
// the game loads a level (a Harmony prefix on RoundManager.LoadNewLevel).
using BepInEx;
using HarmonyLib;
using LethalLib.Modules;

namespace LethalLib
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "evaisa.lethallib";
        public const string ModName = "LethalLib";
        public const string ModVersion = "0.16.2";

        private void Awake()
        {
            new Harmony(ModGUID).PatchAll(typeof(Levels));
        }
    }
}

/*
 * Plugin entry point. On load it keeps the logger, binds the config, loads the song clip once from
 * the plugin's folder and then applies the Harmony patches. A missing or unreadable file leaves
 * Song null, which the player treats as nothing to play.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using WipeSong.Configuration;

namespace WipeSong
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        // Loaded from the file that sits beside the plugin.
        private const string SongFile = "Crazy.ogg";

        internal static ManualLogSource Logger;
        internal static AudioClip Song;
        internal static PluginConfig BoundConfig { get; private set; }

        private void Awake()
        {
            // Set first, because LoadSong logs through it.
            Logger = base.Logger;
            BoundConfig = new PluginConfig(base.Config);

            // Loaded before patching, so the clip exists by the time any hook can fire.
            Song = LoadSong(Path.Combine(Path.GetDirectoryName(Info.Location), SongFile));

            new Harmony(PluginInfo.PLUGIN_GUID).PatchAll(typeof(Patches));
            Logger.LogInfo($"Plugin {PluginInfo.PLUGIN_GUID} is loaded!");
        }

        private static AudioClip LoadSong(string path)
        {
            if (!File.Exists(path))
            {
                Logger.LogError($"Song not found at {path}; no music when the crew dies.");
                return null;
            }

            using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip($"file:///{path.Replace('\\', '/')}", AudioType.OGGVORBIS);
            ((DownloadHandlerAudioClip) request.downloadHandler).compressed = true;
            // Sending starts an asynchronous load, and the empty loop below polls it until it
            // finishes.
            request.SendWebRequest();

            do
            {
                // Blocks the main thread until the file has loaded; this happens once, at startup.
            } while (!request.isDone);

            // A failed read or decode also returns null, so callers only ever see either a usable
            // clip or none.
            if (request.result != UnityWebRequest.Result.Success)
            {
                Logger.LogError($"Couldn't load the song ({request.error}); no music when the crew dies.");
                return null;
            }

            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            clip.name = "WipeSong";
            return clip;
        }
    }
}

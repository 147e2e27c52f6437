// Stand-in for LethalLib's network prefab registry and its prefab utilities.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        public static List<GameObject> prefabs = new List<GameObject>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!prefabs.Contains(prefab))
            {
                prefabs.Add(prefab);
            }
        }
    }

    public static class Utilities
    {
        // Points the prefab's audio at the game's mixer group of the same name, where the game has one.
        public static void FixMixerGroups(GameObject prefab)
        {
            var mixer = SoundManager.Instance != null ? SoundManager.Instance.diageticMixer : null;
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                if (mixer != null && source.outputAudioMixerGroup != null)
                {
                    var groups = mixer.FindMatchingGroups(source.outputAudioMixerGroup.name);
                    if (groups.Length > 0)
                    {
                        source.outputAudioMixerGroup = groups[0];
                    }
                }
            }
        }
    }
}

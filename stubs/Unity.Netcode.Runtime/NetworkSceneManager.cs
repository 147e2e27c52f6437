// Stand-in for Netcode's scene manager and spawn manager: the objects placed in a loaded scene are
// registered by their hash and scene, and spawned objects are kept by id.
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public class NetworkSceneManager
    {
        private readonly Dictionary<uint, Dictionary<int, NetworkObject>> ScenePlacedObjects = new Dictionary<uint, Dictionary<int, NetworkObject>>();

        // Called as a scene loads: its network objects become known by hash, then by scene handle.
        internal void PopulateScenePlacedObjects(Scene sceneToFilterBy, bool clearScenePlacedObjects = true)
        {
            if (clearScenePlacedObjects)
            {
                ScenePlacedObjects.Clear();
            }
            foreach (NetworkObject networkObject in Object.FindObjectsOfType<NetworkObject>(true))
            {
                if (networkObject.gameObject.scene.handle != sceneToFilterBy.handle)
                {
                    continue;
                }
                if (!ScenePlacedObjects.TryGetValue(networkObject.GlobalObjectIdHash, out Dictionary<int, NetworkObject> byScene))
                {
                    ScenePlacedObjects[networkObject.GlobalObjectIdHash] = byScene = new Dictionary<int, NetworkObject>();
                }
                byScene[sceneToFilterBy.handle] = networkObject;
            }
        }

        // The stand-in's own: the host's scene has loaded; its placed objects are taken in.
        public void SceneLoaded(Scene scene) => PopulateScenePlacedObjects(scene);

        // The stand-in's own: the placed object a client would find for this hash in this scene.
        public NetworkObject ScenePlacedObject(uint hash, int sceneHandle)
            => ScenePlacedObjects.TryGetValue(hash, out var byScene) && byScene.TryGetValue(sceneHandle, out NetworkObject found) ? found : null;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SpawnNetworkObjectLocallyCommon(NetworkObject networkObject, ulong networkId, bool sceneObject, bool playerObject, ulong ownerClientId, bool destroyWithScene)
        {
            SpawnedObjects[networkId] = networkObject;
        }
    }
}

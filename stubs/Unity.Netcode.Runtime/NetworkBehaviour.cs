// Stand-in for Netcode's NetworkBehaviour and NetworkObject: one process, started as host.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

        public bool IsOwner => NetworkObject != null ? NetworkObject.IsOwner : IsServer;

        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        // Its place among its object's network behaviours.
        public ushort NetworkBehaviourId => (ushort)System.Array.IndexOf(NetworkObject.GetComponentsInChildren<NetworkBehaviour>(true), this);

        public virtual void OnNetworkSpawn() { }

        public virtual void OnNetworkDespawn() { }

        public virtual void OnDestroy() { }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        private static ulong nextId = 1;

        // Which object this is across machines.
        internal uint GlobalObjectIdHash;

        private static uint nextHash = 1;

        public NetworkObject()
        {
            // Each instance here takes the next counter value, whereas in Netcode the hash is
            // serialized on the prefab or scene object, so copies of one prefab share it.
            GlobalObjectIdHash = nextHash++;
        }

        public ulong NetworkObjectId { get; private set; }

        // A new session numbers its objects from the start.
        internal static void ResetIds() => nextId = 1;

        public ulong OwnerClientId { get; private set; }

        public bool IsSpawned { get; private set; }

        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>
        /// Ownership changes at once here, with no check for a server or a spawned object; Netcode
        /// lets only the server change it, and only on a spawned object.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        // The network behaviour at this place among the object's (NetworkBehaviourId).
        public NetworkBehaviour GetNetworkBehaviourAtOrderIndex(ushort index)
        {
            NetworkBehaviour[] behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
            return index < behaviours.Length ? behaviours[index] : null;
        }

        /// <summary>
        /// Netcode throws when a client calls Spawn, but this stub spawns for any caller and does
        /// not check that the manager is listening.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkObjectId = nextId++;
            IsSpawned = true;
            NetworkManager.Singleton?.SpawnManager.SpawnNetworkObjectLocallyCommon(this, NetworkObjectId, false, false, OwnerClientId, destroyWithScene);
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                b.OnNetworkSpawn();
            }
        }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                b.OnNetworkDespawn();
            }
            if (destroy)
            {
                Destroy(gameObject);
            }
        }
    }
}

namespace Unity.Netcode
{
    public struct NetworkObjectReference
    {
        private readonly NetworkObject networkObject;

        /// <summary>
        /// Netcode throws here for a null or unspawned object, while this stub accepts both.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { this.networkObject = networkObject; }

        /// <summary>
        /// This stub holds the object itself, so TryGet succeeds for any non-null object, spawned
        /// or not; Netcode's reference keeps an id and looks it up among the spawned objects.
        /// </summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = this.networkObject;
            return networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public static implicit operator NetworkObject(NetworkObjectReference reference) => reference.networkObject;
    }
}

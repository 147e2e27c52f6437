/*
 * Empty RuntimeInitializeOnLoadMethod hook that Plugin.InitializeNetworkBehaviours finds and
 * invokes at load.
 */
using Unity.Netcode;
using UnityEngine;

namespace __GEN { 
    internal class NetworkVariableSerializationHelper { 
        [RuntimeInitializeOnLoadMethod]
        internal static void InitializeSerialization() {
        } 
    }
}

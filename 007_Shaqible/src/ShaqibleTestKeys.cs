using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Shaqible
{
    /// <summary>
    /// A key that only exists while the Test keys setting is on; Plugin installs this object only
    /// then. F8 (host) spawns a Shaqible beside you, so the revive can be tried.
    /// </summary>
    internal class ShaqibleTestKeys : MonoBehaviour
    {
        private const Key SpawnKey = Key.F8;

        public static void Install()
        {
            GameObject holder = new GameObject("ShaqibleTestKeys");
            holder.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(holder);
            holder.AddComponent<ShaqibleTestKeys>();
            Plugin.Logger.LogInfo("Test keys on (host): F8 spawns a Shaqible beside you.");
        }

        private void Update()
        {
            Keyboard keys = Keyboard.current;
            if (keys == null || !keys[SpawnKey].wasPressedThisFrame)
            {
                return;
            }
            Spawn();
        }

        private static void Spawn()
        {
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            RoundManager round = RoundManager.Instance;
            if (player == null || round == null || Plugin.ShaqibleItemType == null)
            {
                return;
            }
            // Spawning a network object is the host's to do.
            if (!round.IsServer)
            {
                Tip("Only the host can spawn one.");
                return;
            }
            Vector3 beside = player.transform.position + player.transform.forward + Vector3.up * 0.5f;
            GameObject spawned = Instantiate(Plugin.ShaqibleItemType.spawnPrefab, beside, Quaternion.identity, round.spawnedScrapContainer);
            spawned.GetComponent<NetworkObject>().Spawn();
            Tip("Spawned a Shaqible beside you.");
        }

        private static void Tip(string text)
        {
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip("Shaqible test", text);
            }
        }
    }
}

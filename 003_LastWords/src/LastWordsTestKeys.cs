using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LastWords;

/// <summary>
/// Global keys that only exist while the Test keys setting is on; Plugin installs this object only
/// then. F6 drops your own alive player dead (so you can hold the speak key at once).
/// </summary>
internal class LastWordsTestKeys : MonoBehaviour
{
    private const Key DieKey = Key.F6;

    public static void Install()
    {
        var holder = new GameObject("LastWordsTestKeys");
        holder.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(holder);

        holder.AddComponent<LastWordsTestKeys>();
        Plugin.Logger.LogInfo("Test keys on: F6 drops you dead.");
    }

    private void Update()
    {
        var keys = Keyboard.current;
        // Keyboard.current is null when no keyboard is attached.
        if (keys == null || !keys[DieKey].wasPressedThisFrame) return;

        var player = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController : null;
        // Dead or uncontrolled players are skipped so a second press cannot run the death sequence
        // twice.
        if (player == null || player.isPlayerDead || !player.isPlayerControlled) return;

        // KillPlayer rather than a direct field write: the death sequence sets up the ragdoll and
        // the dead body.
        player.KillPlayer(Vector3.up, true, CauseOfDeath.Unknown, 0, default(Vector3), false);
    }
}

/*
 * Sends an empty, reliable named message from the host to every other client, so that their song
 * starts when the host's does. Register runs at each round start and Unregister runs when the song
 * player is destroyed. Without a NetworkManager both do nothing, and each player relies on their
 * own local cue.
 */
using System.Linq;
using Unity.Netcode;

namespace WipeSong
{
    // A named message, sent one way from the host to the clients, that starts the song.
    internal static class SongNet
    {
        private const string StartMessage = "jalrinia.WipeSong.Start";

        /// <summary>
        /// Null whenever no NetworkManager exists, and every caller checks for that before use.
        /// </summary>
        private static CustomMessagingManager Messages =>
            NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;

        internal static void Register()
        {
            CustomMessagingManager messages = Messages;
            if (messages == null)
            {
                Plugin.Logger.LogWarning("No network messaging; each player's song starts on their own game's cue only.");
                return;
            }

            messages.RegisterNamedMessageHandler(StartMessage, OnStart);
        }

        internal static void Unregister()
        {
            Messages?.UnregisterNamedMessageHandler(StartMessage);
        }

        // Only the host sends the cue, to every connected client but itself.
        internal static void HostTellEveryone()
        {
            NetworkManager manager = NetworkManager.Singleton;
            CustomMessagingManager messages = Messages;
            if (manager == null || !manager.IsServer || messages == null)
            {
                return;
            }

            // The host is left out because it already began the song locally in the patch.
            var recipients = manager.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToList();
            if (recipients.Count == 0)
            {
                return;
            }

            // A zero-size buffer, since the message name alone is the cue and there is no payload.
            using var writer = new FastBufferWriter(0, Unity.Collections.Allocator.Temp);
            messages.SendNamedMessage(StartMessage, recipients, writer, NetworkDelivery.Reliable);
        }

        // Only a cue from the host starts the song.
        private static void OnStart(ulong sender, FastBufferReader reader)
        {
            if (sender == NetworkManager.ServerClientId)
            {
                SongPlayer.Begin();
            }
        }
    }
}

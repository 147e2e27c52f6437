/*
 * Checks the song played when every player is dead. It loads from a file beside the plugin, and
 * its settings are written to config. The host starts it 10 s in and sends a named message to each
 * other client, while clients start it only on the server's message. It then fades and stops on
 * its own.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using WipeSong;
using Xunit;

namespace Tests
{
    public class WipeSongTests
    {
        /// <summary>
        /// The name of the message the plugin sends and listens for; tests use it to inspect and
        /// inject messages.
        /// </summary>
        private const string Start = "jalrinia.WipeSong.Start";

        public WipeSongTests()
        {
            Host.NewRound();
        }

        private static AudioSource Song => StartOfRound.Instance.GetComponent<AudioSource>();

        /// <summary>
        /// When no other player has joined, the host's death is the wipe.
        /// </summary>
        private static void Wipe() => GameNetworkManager.Instance.localPlayerController.KillPlayer(Vector3.up);

        [Fact]
        public void SongLoadsFromTheFileBesideThePlugin()
        {
            Assert.Equal("WipeSong", Plugin.Song.name);
            Assert.InRange(Plugin.Song.length, 29.9f, 30.1f);
        }

        [Fact]
        public void MissingOrUnreadableSongIsLoggedAndThePluginStillLoads()
        {
            string missing = Host.RunExample(folder => File.Delete(Path.Combine(folder, "Crazy.ogg")), "1\n");
            Assert.Contains("Song not found at", missing);
            Assert.Contains("Plugin jalrinia.WipeSong is loaded!", missing);

            string unreadable = Host.RunExample(folder => File.WriteAllText(Path.Combine(folder, "Crazy.ogg"), "not a song"), "1\n");
            Assert.Contains("Couldn't load the song", unreadable);
            Assert.Contains("Plugin jalrinia.WipeSong is loaded!", unreadable);
        }

        [Fact]
        public void SettingsAreWrittenToTheirFile()
        {
            string cfg = Host.Cfg("jalrinia.WipeSong");
            Assert.Contains("[Song]", cfg);
            Assert.Contains("Volume = 0.6", cfg);
            Assert.Contains("Fade in = 1", cfg);
            Assert.Contains("Fade out = 1", cfg);
        }

        [Fact]
        public void WipeStartsTheSongTenSecondsInAndTellsEveryOtherClient()
        {
            // The joined player dies first, so the host's death leaves no one alive.
            GameScene.Join(1).KillPlayer(Vector3.up);
            Wipe();

            Assert.True(StartOfRound.Instance.shipLeftAutomatically);
            Assert.True(Song.isPlaying);
            Assert.Equal(10f, Song.time, 2);
            // Exactly one start message goes to client 1 and none to client 0, which is the host
            // itself.
            Assert.Equal(Start, Host.Messages.Outbox(1).Single().Name);
            Assert.Empty(Host.Messages.Outbox(0));

            Host.RunSeconds(2f);
            Assert.Equal(0.6f, Song.volume, 3);
        }

        [Fact]
        public void ClientStartsTheSongOnlyOnTheServersMessage()
        {
            // Playing as client 2, a start message from client 1 is ignored; one from the server's
            // id starts the song.
            Unity.Netcode.NetworkManager.Singleton.PlayAs(2);
            Host.Messages.Receive(Start, 1, new byte[0]);
            Assert.False(Song.isPlaying);

            Host.Messages.Receive(Start, Unity.Netcode.NetworkManager.ServerClientId, new byte[0]);
            Assert.True(Song.isPlaying);
        }

        [Fact]
        public void MidnightOrAnAlreadyLeavingShipStartsNothing()
        {
            // Neither the midnight departure nor a second automatic leave after the ship has
            // already left may start the song.
            StartOfRound.Instance.ShipLeaveAutomatically(true);
            Assert.True(StartOfRound.Instance.shipLeftAutomatically);
            Assert.False(Song.isPlaying);

            Host.NewRound();
            StartOfRound.Instance.ShipLeave();
            StartOfRound.Instance.ShipLeaveAutomatically();
            Assert.False(Song.isPlaying);
        }

        [Fact]
        public void EndOfDayFadesTheSongOutAtTheConfiguredRates()
        {
            Wipe();
            Host.RunSeconds(0.5f);
            // The fade-in is linear over 1 s, so halfway gives 0.3 of 0.6. The day ends 10 s after
            // the wipe, so at 10.5 s the 1 s fade-out is halfway too, and by 11.05 s playback has
            // stopped.
            Assert.Equal(0.3f, Song.volume, 2);
            Host.RunSeconds(0.5f);
            Assert.Equal(0.6f, Song.volume, 3);

            // The ship's leaving ends the day 10 s after the wipe (give or take a frame).
            Host.RunSeconds(9.5f);
            Assert.InRange(Song.volume, 0.28f, 0.32f);
            Host.RunSeconds(0.55f);
            Assert.False(Song.isPlaying);
        }

        [Fact]
        public void SongStopsByItselfAtTheClipsEnd()
        {
            Host.Messages.Receive(Start, Unity.Netcode.NetworkManager.ServerClientId, new byte[0]);
            // The 30 s clip, started 10 s in, has 20 s left: it still plays at 19.9 s and has
            // stopped by 20.1 s.
            Host.RunSeconds(19.9f);
            Assert.True(Song.isPlaying);
            Host.RunSeconds(0.2f);
            Assert.False(Song.isPlaying);
            Assert.False(StartOfRound.Instance.GetComponent<SongPlayer>().enabled);
        }

        [Fact]
        public void VolumeZeroKeepsItSilent()
        {
            // Volume 0 skips playback entirely; finally puts back 0.6, the value the settings test
            // expects.
            Plugin.BoundConfig.Volume.Value = 0f;
            try
            {
                Wipe();
                Assert.False(Song.isPlaying);
            }
            finally
            {
                Plugin.BoundConfig.Volume.Value = 0.6f;
            }
        }
    }
}

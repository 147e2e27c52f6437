/*
 * Tests the feature that lets a dead player speak from their body. The speak key sends a Request
 * to the host, or handles it directly when pressed on the host. The host answers with Start, with
 * Refused, or later with End. Each test begins from a fresh round with the host and client 1
 * joined. It drives the game through the Host, GameScene and Frames helpers by pressing keys,
 * delivering named messages and advancing frames or seconds. It then checks the outbox, voice
 * audio, glow light and HUD state.
 */
using System.Linq;
using GameNetcodeStuff;
using LastWords;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace Tests
{
    public class LastWordsTests
    {
        /// <summary>
        /// Named message channels. Start and End carry (int player, float seconds), and Refused
        /// carries (byte reason, float seconds), as Sent reads them.
        /// </summary>
        private const string Request = "jalrinia.LastWords.Request";
        private const string Start = "jalrinia.LastWords.Start";
        private const string End = "jalrinia.LastWords.End";
        private const string Refused = "jalrinia.LastWords.Refused";

        private readonly PlayerControllerB host;
        private readonly PlayerControllerB speaker;

        /// <summary>
        /// Every test gets a new round. host is the local controller and speaker is the player that
        /// joined as client 1.
        /// </summary>
        public LastWordsTests()
        {
            Host.NewRound();
            host = GameNetworkManager.Instance.localPlayerController;
            speaker = GameScene.Join(1);
        }

        private static void Die(PlayerControllerB player) => player.KillPlayer(Vector3.zero);

        /// <summary>
        /// Delivers a Request as though client sender had sent it over the network. The payload is
        /// only the player index being asked for, so the host must check it against sender itself.
        /// </summary>
        private static void Ask(int player, ulong sender) => Host.Messages.Receive(Request, sender, Host.Bytes(w => w.WriteValueSafe(player)));

        // The message of that name last sent to the client, read as (int or byte, float).
        private static (int first, float second) Sent(ulong client, string name)
        {
            // Last makes a test that triggers the same message twice read the newest one, and it
            // throws if none was sent.
            var message = Host.Messages.Outbox(client).Last(m => m.Name == name);
            using var reader = new FastBufferReader(message.Payload, Allocator.Temp);
            int first;
            // Refused starts with a single byte, so reading an int there would misalign the float
            // that follows.
            if (name == Refused)
            {
                reader.ReadValueSafe(out byte why);
                first = why;
            }
            else
            {
                reader.ReadValueSafe(out first);
            }
            reader.ReadValueSafe(out float second);
            return (first, second);
        }

        /// <summary>
        /// The status line is a sibling of the spectating text under the same HUD parent, found by
        /// name.
        /// </summary>
        private static TextMeshProUGUI Line => HUDManager.Instance.spectatingPlayerText.transform.parent.Find("LastWordsLine").GetComponent<TextMeshProUGUI>();

        [Fact]
        public void SettingsAreBoundOnceAndOrphansCleared()
        {
            // Each setting must appear exactly once with its default value, and the Gone entry
            // must no longer appear in the file.
            string cfg = Host.Cfg("jalrinia.LastWords");
            foreach (string key in new[] { "Minimum speech length (seconds) = 2", "Maximum speech length (seconds) = 5", "Speech cooldown (seconds) = 30",
                "Speak key = <Keyboard>/l", "Show the feed of spoken words = true", "Test keys = true", "Spirit volume = 0.6", "Hearing range = 15" })
            {
                Assert.Single(cfg.Split('\n'), line => line.Trim() == key);
            }
            Assert.DoesNotContain("Gone", cfg);
        }

        [Fact]
        public void SpeakKeyAsksTheHostFromAClientAndDirectlyOnTheHost()
        {
            // A second client is present, so the checks below cover sending Start to more than
            // just the asking client.
            GameScene.Join(2);
            Die(speaker);
            NetworkManager.Singleton.PlayAs(1);
            GameNetworkManager.Instance.localPlayerController = speaker;
            Host.Press(Key.L);
            // Acting as client 1, the key only sends one Request to the server and changes nothing
            // locally.
            var request = Host.Messages.Outbox(NetworkManager.ServerClientId).Single();
            Assert.Equal(Request, request.Name);

            NetworkManager.Singleton.PlayAs(NetworkManager.ServerClientId);
            GameNetworkManager.Instance.localPlayerController = host;
            Host.Messages.Receive(request.Name, 1, request.Payload);
            // The granted duration must fall between the minimum (2) and maximum (5) speech
            // settings.
            Assert.Equal(1, Sent(1, Start).first);
            Assert.InRange(Sent(1, Start).second, 2f, 5f);

            Die(host);
            Host.Press(Key.L);
            // A dead host pressing the key starts at once, and client 1 still receives Start
            // naming player 0.
            Assert.Equal(0, Sent(1, Start).first);
            Assert.StartsWith("Your spirit speaks…", Line.text);
        }

        [Fact]
        public void HostGrantsWithinTheSettingsThenRefusesWhileSpeakingResting()
        {
            // Refusal reasons seen here are 1 while already speaking, 2 while resting and 0 once
            // the body is deactivated.
            Die(speaker);
            Ask(1, 1);
            var (player, seconds) = Sent(1, Start);
            Assert.Equal(1, player);
            Assert.InRange(seconds, 2f, 5f);

            Ask(1, 1);
            Assert.Equal(1, Sent(1, Refused).first);

            Host.RunSeconds(seconds + 0.1f);
            // End reports the 30 second cooldown. After 10 more seconds, about 20 remain, with the
            // range allowing frame timing slack.
            Assert.Equal((1, 30f), Sent(1, End));
            Host.RunSeconds(10f);
            Ask(1, 1);
            var (why, resting) = Sent(1, Refused);
            Assert.Equal(2, why);
            Assert.InRange(resting, 19.8f, 20f);

            speaker.deadBody.deactivated = true;
            Ask(1, 1);
            Assert.Equal(0, Sent(1, Refused).first);
        }

        [Fact]
        public void ForgedLivingOrLeavingRequestsAreDropped()
        {
            // Each request here is dropped without a reply: the player is still alive, the sender
            // does not own player 1, there is no player 7, or the ship is leaving.
            Ask(1, 1);
            Die(speaker);
            Ask(1, 2);
            Ask(7, 1);
            StartOfRound.Instance.shipIsLeaving = true;
            Ask(1, 1);
            Assert.Empty(Host.Messages.Outbox(1));
            Assert.Empty(Host.Messages.Outbox(2));
        }

        [Fact]
        public void LivingListenersHearTheSpiritAtTheBodyUntilItsVoiceIsPutBack()
        {
            Die(speaker);
            AudioSource source = speaker.currentVoiceChatAudioSource;
            // Before speaking, the dead speaker is silent to the living host.
            Assert.Equal(0f, speaker.voicePlayerState.Volume);
            Ask(1, 1);
            Frames.Run(1);

            // During speech the voice uses the spirit volume (0.6). It turns 3D with a custom
            // rolloff that reaches silence at the 15 m hearing range, and it gets filter effects
            // and a raised pitch. It is placed at bodyParts[0].
            Assert.Equal(0.6f, speaker.voicePlayerState.Volume);
            Assert.False(speaker.currentVoiceChatIngameSettings.set2D);
            Assert.Equal(AudioRolloffMode.Custom, source.rolloffMode);
            Assert.Equal(15f, source.maxDistance);
            AnimationCurve curve = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
            Assert.Equal(new[] { 1f, 1f, 0f }, curve.keys.Select(k => k.value));
            Assert.True(source.GetComponent<AudioLowPassFilter>().enabled);
            Assert.Equal(380f, source.GetComponent<AudioHighPassFilter>().cutoffFrequency);
            Assert.Equal(0.7f, source.GetComponent<AudioChorusFilter>().dryMix);
            Assert.Equal(3.4f, source.GetComponent<AudioReverbFilter>().decayTime);
            Assert.Equal(1.06f, SoundManager.Instance.playerVoicePitchTargets[1]);
            Assert.Equal(speaker.deadBody.bodyParts[0].position, speaker.currentVoiceChatIngameSettings.transform.position);

            // The game's own voice refresh must not undo the spirit volume mid-speech.
            StartOfRound.Instance.UpdatePlayerVoiceEffects();
            Assert.Equal(0.6f, speaker.voicePlayerState.Volume);

            // 5.1 seconds passes the 5 second maximum, so every voice change is undone and the
            // chorus filter is removed.
            Host.RunSeconds(5.1f);
            Assert.Equal(0f, speaker.voicePlayerState.Volume);
            Assert.Equal(AudioRolloffMode.Logarithmic, source.rolloffMode);
            Assert.Equal(500f, source.maxDistance);
            Assert.False(source.GetComponent<AudioLowPassFilter>().enabled);
            Assert.False(source.GetComponent<AudioReverbFilter>().enabled);
            Assert.Null(source.GetComponent<AudioChorusFilter>());
            Assert.Equal(1f, SoundManager.Instance.playerVoicePitchTargets[1]);
        }

        [Fact]
        public void OtherDeadPlayersHaveTheSpeakerMuted()
        {
            GameScene.Join(2);
            Die(speaker);
            Die(host);
            // A dead listener normally hears another dead player at full volume, but a speaking
            // spirit is muted for them, even through a refresh.
            Assert.Equal(1f, speaker.voicePlayerState.Volume);
            Ask(1, 1);
            Frames.Run(1);
            Assert.Equal(0f, speaker.voicePlayerState.Volume);
            StartOfRound.Instance.UpdatePlayerVoiceEffects();
            Assert.Equal(0f, speaker.voicePlayerState.Volume);

            Host.RunSeconds(5.1f);
            Assert.Equal(1f, speaker.voicePlayerState.Volume);
            Assert.Null(speaker.currentVoiceChatAudioSource.GetComponent<AudioChorusFilter>());
        }

        [Fact]
        public void SpeechEndsWhenTheBodyIsLostOrTheShipLeaves()
        {
            Die(speaker);
            Ask(1, 1);
            // Losing the body ends the speech within one frame, and End still carries the full
            // cooldown.
            speaker.deadBody.gameObject.SetActive(false);
            Frames.Run(1);
            Assert.Equal((1, 30f), Sent(1, End));

            // A new round resets state, so the ship-leaving case starts fresh.
            Host.NewRound();
            PlayerControllerB other = GameScene.Join(1);
            Die(other);
            Ask(1, 1);
            StartOfRound.Instance.ShipLeave();
            Frames.Run(1);
            Assert.Equal((1, 30f), Sent(1, End));
        }

        [Fact]
        public void GlowFollowsTheChestFadesAndSwellsWithTheVoice()
        {
            Die(speaker);
            Ask(1, 1);
            Frames.Run(1);
            SpiritGlow glow = Object.FindObjectOfType<SpiritGlow>();
            // The glow sits at the body's chest part and starts near zero intensity.
            Assert.Equal(speaker.deadBody.bodyParts[Spirit.Chest].position, glow.transform.position);
            var light = glow.transform.Find("Glow").GetComponent<HDAdditionalLightData>();
            Assert.InRange(light.intensity, 0f, 4f);

            Host.RunSeconds(0.5f);
            // After half a second it has faded up to about 36–40. With speech at amplitude 0.15 it
            // swells to about 80–88, and the soul scales to 1.6.
            Assert.InRange(light.intensity, 36f, 40f);
            speaker.voicePlayerState.IsSpeaking = true;
            speaker.voicePlayerState.Amplitude = 0.15f;
            Host.RunSeconds(0.5f);
            Assert.InRange(light.intensity, 80f, 88f);
            Assert.Equal(1.6f, glow.transform.Find("Soul").localScale.x, 2);

            Host.RunSeconds(6f);
            // Once the speech is over, the glow object is destroyed.
            Assert.Null(Object.FindObjectOfType<SpiritGlow>());
        }

        [Fact]
        public void StatusLineAndSpectateCameraFollowTheLocalSpirit()
        {
            Frames.Run(1);
            // The line stays empty while alive and shows the key hint once dead.
            Assert.Equal("", Line.text);
            Die(host);
            Frames.Run(1);
            Assert.Equal("[L] Speak from your body", Line.text);

            Host.Press(Key.L);
            Assert.StartsWith("Your spirit speaks…", Line.text);
            // While speaking, the spectate camera orbits a pivot 0.2 above bodyParts[5] at 2.5 m.
            Vector3 pivot = host.deadBody.bodyParts[5].position + Vector3.up * 0.2f;
            Assert.Equal(pivot, host.spectateCameraPivot.position);
            Assert.Equal(2.5f, Vector3.Distance(pivot, StartOfRound.Instance.spectateCamera.transform.position), 3);

            Host.RunSeconds(5.1f);
            Assert.StartsWith("Your spirit rests…", Line.text);
            host.deadBody.deactivated = true;
            Frames.Run(1);
            // A deactivated body replaces the resting text with the gone message.
            Assert.Equal("Your body is gone", Line.text);
        }

        [Fact]
        public void F6KillsTheLocalLivingPlayer()
        {
            // F6 is a test key, enabled by the Test keys setting, that kills the local living
            // player and leaves a body.
            Host.Press(Key.F6);
            Assert.True(host.isPlayerDead);
            Assert.NotNull(host.deadBody);
        }
    }
}

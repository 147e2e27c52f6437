/*
 * Plays the song as a flat 2D sound on its own AudioSource, attached to the round's StartOfRound
 * object. A static instance lets the patches and the network handler call Begin and End. A small
 * state machine runs Idle, FadingIn, Playing, FadingOut and back to Idle. Update runs only while a
 * song is active, and it stops once the fade-out reaches silence or the clip ends.
 */
using UnityEngine;

namespace WipeSong
{
    // Direct playback through its own AudioSource, so the volume and spatial settings are all ours.
    internal class SongPlayer : MonoBehaviour
    {
        // Where in the track it actually starts. Checked against the decoded clip's length at play time, so
        // a clip shorter than this just starts near its own end.
        private const float SongStartSeconds = 10f;

        private enum State { Idle, FadingIn, Playing, FadingOut }

        /// <summary>
        /// Points to the most recent player, and OnDestroy clears it only if it still points to
        /// this one.
        /// </summary>
        private static SongPlayer instance;

        private AudioSource source;
        private State state = State.Idle;

        private void Awake()
        {
            instance = this;
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0f;       // 2D: it's the player's own, not the ship's speakers.
            source.bypassReverbZones = true;
            source.bypassListenerEffects = true;
            source.priority = 0;

            // No per-frame work until a cue arrives; StartSong re-enables this.
            enabled = false;
        }

        internal static void Begin()
        {
            if (instance != null)
            {
                instance.StartSong();
            }
        }

        internal static void End()
        {
            // An idle player stays idle, so the results screen never starts a fade when nothing is
            // playing.
            if (instance != null && instance.state != State.Idle)
            {
                instance.state = State.FadingOut;
            }
        }

        private void StartSong()
        {
            AudioClip song = Plugin.Song;
            // Ignores a second cue while already active, so the local cue and the network cue
            // together start the song only once.
            if (state != State.Idle || song == null || Plugin.BoundConfig.Volume.Value <= 0f)
            {
                return;
            }

            source.clip = song;
            source.volume = 0f;
            source.Play();
            // The position is set after Play. A 60 s clip starts at 10 s, while an 8 s clip starts
            // at 7.9 s.
            source.time = Mathf.Min(SongStartSeconds, song.length - 0.1f);
            state = State.FadingIn;
            enabled = true;
        }

        private void Update()
        {
            if (!source.isPlaying)
            {
                // The track has ended on its own; go back to idle and stop the per-frame work.
                StopSong();
                return;
            }

            // Read every frame so config changes apply live, and values above 1 play at full
            // volume.
            float full = Mathf.Clamp01(Plugin.BoundConfig.Volume.Value);
            switch (state)
            {
                case State.FadingIn:
                    source.volume = Step(source.volume, full, Plugin.BoundConfig.FadeInSeconds.Value, full);
                    if (source.volume >= full)
                    {
                        state = State.Playing;
                    }
                    break;

                case State.Playing:
                    source.volume = full;
                    break;

                case State.FadingOut:
                    source.volume = Step(source.volume, 0f, Plugin.BoundConfig.FadeOutSeconds.Value, full);
                    if (source.volume <= 0f)
                    {
                        StopSong();
                    }
                    break;
            }
        }

        private void StopSong()
        {
            source.Stop();
            state = State.Idle;
            enabled = false;
        }

        /// <summary>
        /// The rate is full/seconds per second, so a fade lasts the configured time whatever the
        /// volume. With full at 0.6 and 1 s, each 0.016 s frame moves the volume by 0.0096,
        /// reaching 0.6 after about 62 frames.
        /// </summary>
        private static float Step(float volume, float target, float seconds, float full)
        {
            // A zero or negative fade time, or a silent full volume, is an instant cut.
            return seconds <= 0f || full <= 0f
                ? target
                : Mathf.MoveTowards(volume, target, full / seconds * Time.deltaTime);
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
            // The handler registered at round start is removed along with the player, so the next
            // round registers it again.
            SongNet.Unregister();
        }
    }
}

// Stand-in for the engine's audio: clips and sources keep their state against the frame clock; nothing is heard.
namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        WAV = 20,
        OGGVORBIS = 14,
        MPEG = 13,
    }

    public class AudioClip : Object
    {
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public int samples { get; internal set; }

        public int frequency { get; internal set; }

        public int channels { get; internal set; }
    }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private float startedAt;
        private float startOffset;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public bool bypassReverbZones { get; set; }

        public bool bypassListenerEffects { get; set; }

        public int priority { get; set; } = 128;

        // Where playback stands in the clip, on the frame clock.
        public float time
        {
            get
            {
                if (!playing)
                {
                    return startOffset;
                }
                float t = startOffset + (Time.time - startedAt) * Mathf.Abs(pitch);
                return loop && clip != null && clip.length > 0f ? t % clip.length : t;
            }
            set
            {
                startOffset = value;
                startedAt = Time.time;
            }
        }

        public bool isPlaying => playing && clip != null && (loop || time < clip.length);

        public void Play()
        {
            playing = true;
            time = 0f;
        }

        public void Stop()
        {
            playing = false;
            startOffset = 0f;
        }
    }
}

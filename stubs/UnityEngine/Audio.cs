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
        internal float[] data = new float[0];

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++)
            {
                int at = offsetSamples * channels + i;
                data[i] = at < this.data.Length ? this.data[at] : 0f;
            }
            return true;
        }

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

        public bool mute { get; set; }

        /// <summary>
        /// Nothing in this stub starts playback when the source is enabled, so a source with
        /// playOnAwake and a clip stays silent until Play is called, unlike in Unity.
        /// </summary>
        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public bool bypassReverbZones { get; set; }

        public bool bypassListenerEffects { get; set; }

        public int priority { get; set; } = 128;

        public AudioRolloffMode rolloffMode { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public bool bypassEffects { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // The stand-in's own: the clip last played as a one-shot.
        public AudioClip lastOneShot { get; private set; }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale) => lastOneShot = clip;

        private readonly System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve> curves =
            new System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve>();

        /// <summary>
        /// A curve that was never set comes back as a new curve with no keys, whereas Unity returns
        /// the source's current curve for that type.
        /// </summary>
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out AnimationCurve c) ? c : new AnimationCurve();

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;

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

        /// <summary>
        /// Unity refuses to play a disabled source and logs a warning, but this stub starts on any
        /// source; with no clip, isPlaying still stays false.
        /// </summary>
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

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom,
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff,
        SpatialBlend,
        ReverbZoneMix,
        Spread,
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; set; }

        public float value { get; set; }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys { get; set; }
    }

    public enum AudioReverbPreset
    {
        Off,
        Generic,
        User = 27,
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
        public float dryLevel { get; set; }
        public float room { get; set; } = -1000f;
        public float roomHF { get; set; } = -100f;
        public float roomLF { get; set; }
        public float decayTime { get; set; } = 1.49f;
        public float decayHFRatio { get; set; } = 0.83f;
        public float reflectionsLevel { get; set; } = -2602f;
        public float reflectionsDelay { get; set; }
        public float reverbLevel { get; set; } = 200f;
        public float reverbDelay { get; set; } = 0.011f;
        public float hfReference { get; set; } = 5000f;
        public float lfReference { get; set; } = 250f;
        public float diffusion { get; set; } = 100f;
        public float density { get; set; } = 100f;
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float highpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioChorusFilter : Behaviour
    {
        public float dryMix { get; set; } = 0.5f;
        public float wetMix1 { get; set; } = 0.5f;
        public float wetMix2 { get; set; } = 0.5f;
        public float wetMix3 { get; set; } = 0.5f;
        public float delay { get; set; } = 40f;
        public float rate { get; set; } = 0.8f;
        public float depth { get; set; } = 0.03f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        private readonly AudioMixerGroup[] groups;

        // The stand-in's own: a mixer with groups of these names.
        public AudioMixer(params string[] groupNames)
        {
            groups = System.Array.ConvertAll(groupNames, n => new AudioMixerGroup { name = n });
        }

        public AudioMixerGroup[] FindMatchingGroups(string subPath) => System.Array.FindAll(groups, g => g.name.Contains(subPath));
    }
}

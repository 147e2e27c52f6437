using System.Collections.Generic;
using UnityEngine;

namespace Zenvatro;

/// <summary>
/// Plays Zenvatro's voice lines on a near and a far source, and opens
/// his jaw along with the loudness of what is playing.
/// </summary>
public class ZenvatroVoice : MonoBehaviour
{
    /// <summary>
    /// Which clip a line of dialogue uses.
    /// </summary>
    public enum Line { Roam, Spotted, Chase, Barkantooly, Eating, Barka4 }

    public AudioClip[] clips;        // one per Line

    // The two sources: the far one plays the lines CarriesFar picks, the
    // near one all others.
    public AudioSource near;
    public AudioSource far;

    // The jaw bone opened while he talks.
    public Transform jaw;

    // Whether `line`'s clip plays on the far source.
    internal static bool CarriesFar(Line line)
    {
        // Only Barkantooly uses the far source.
        return line == Line.Barkantooly;
    }

    // How long is `line`'s clip.
    internal float Length(Line line)
    {
        // A missing clip counts as zero length.
        return clips[(int)line] == null ? 0f : clips[(int)line].length;
    }

    private AudioSource Source(int slot)
    {
        // Slot 0 is the near source, any other the far one, matching the indices in playingLine.
        return slot != 0 ? far : near;
    }

    internal bool Speaking => near.isPlaying || far.isPlaying;

    // Starts `line`'s clip, stopping whatever's still playing.
    internal void Say(Line line)
    {
        Stop();
        SayAlso(line);
    }

    // The same, without the stop.
    internal void SayAlso(Line line)
    {
        var clip = clips[(int)line];
        if (clip == null) return;

        int slot = CarriesFar(line) ? 1 : 0;
        var source = Source(slot);
        // Each source remembers its own line, so a near and a far line can play together and the
        // louder one drives the jaw.
        playingLine[slot] = (int)line;
        source.clip = clip;
        source.Play();
        // Also send the line through held walkie-talkies.
        WalkieTalkie.TransmitOneShotAudio(source, clip, source.volume);
    }

    internal void Stop()
    {
        near.Stop();
        far.Stop();
        playingLine[0] = playingLine[1] = -1;
    }
    // LateUpdate, after the animator has written this frame's pose into the head.
    private void LateUpdate()
    {
        float loudness = 0f;
        for (int slot = 0; slot < 2; slot++)
        {
            var source = Source(slot);
            if (playingLine[slot] < 0 || !source.isPlaying) continue;

            var envelope = envelopes[playingLine[slot]];
            // Steps are 0.02 s, so 0.5 s into a clip reads envelope entry 25.
            int step = Mathf.FloorToInt(source.time / EnvelopeStep);
            if (step < envelope.Length)
                loudness = Mathf.Max(loudness, Mathf.Clamp01((envelope[step] - Quiet) / OpenRange));
        }
        loudness *= Mathf.Clamp01(mouthShare);
        // Opening at 30 per second and closing at 14 per second: the jaw snaps open and eases
        // shut.
        open = Mathf.MoveTowards(open, loudness, (loudness > open ? OpenRate : CloseRate) * Time.deltaTime);

        // The base is whatever the animator wrote this frame, or the last base if it wrote nothing; the opening goes on top of it.
        var written = jaw.localRotation == lastWritten ? lastBase : jaw.localRotation;
        lastBase = written;
        jaw.localRotation = open > 0f ? written * Quaternion.AngleAxis(open * TalkAngle, jawOpenAxis) : written;
        lastWritten = jaw.localRotation;
    }

    // How far open the jaw gets at full loudness.
    public const float TalkAngle = 12f;

    public Vector3 jawOpenAxis = Vector3.right;

    // Envelope resolution, in seconds.
    private const float EnvelopeStep = 0.02f;

    // How loud dialogue has to be to count as talking: below it the mouth stays shut.
    private const float Quiet = 0.1f;

    // How much loudness above that opens the mouth fully.
    private const float OpenRange = 0.5f;

    // How fast the mouth opens and closes, per second.
    private const float OpenRate = 30f;
    private const float CloseRate = 14f;

    // How far open right now, 0..1, eased toward the envelope.
    private float open;

    // What LateUpdate last wrote (so it can tell the animator's new pose apart), and
    // the base pose it last saw.
    private Quaternion lastWritten;
    private Quaternion lastBase;

    private float[][] envelopes = new float[0][];

    // The line each source is playing, -1 for none.
    private readonly int[] playingLine = { -1, -1 };

    // Built once per clip: the clips are shared by every enemy.
    static readonly Dictionary<AudioClip, float[]> envelopeCache = new Dictionary<AudioClip, float[]>();

    // Scales how far the mouth opens.
    internal float mouthShare = 1f;

    // Looks up or builds each clip's loudness envelope.
    private void Awake()
    {
        // Envelopes follow clip order, so indexing them by Line relies on clips being ordered the
        // same way.
        envelopes = new float[clips.Length][];
        for (int i = 0; i < clips.Length; i++)
        {
            if (clips[i] == null) envelopes[i] = new float[0];
            else if (!envelopeCache.TryGetValue(clips[i], out envelopes[i]))
                envelopes[i] = envelopeCache[clips[i]] = Envelope(clips[i]);
        }
    }

    // Normalized 0..1 loudness of a clip, one value per EnvelopeStep.
    static float[] Envelope(AudioClip clip)
    {
        if (clip == null || clip.samples == 0) return new float[0];

        // GetData fills interleaved samples, so the buffer is samples times channels.
        var raw = new float[clip.samples * clip.channels];
        if (!clip.GetData(raw, 0)) return new float[0];

        // At 44100 Hz stereo, one step is 882 frames, or 1764 floats.
        int step = Mathf.Max(1, Mathf.RoundToInt(clip.frequency * EnvelopeStep)) * clip.channels;
        // Rounds up so a partial last window still gets its own value.
        var loudness = new float[(raw.Length + step - 1) / step];
        // The small floor on the peak keeps a silent clip from dividing by zero.
        float peak = 1e-6f;
        for (int i = 0; i < loudness.Length; i++)
        {
            float sum = 0f;
            int end = Mathf.Min(raw.Length, (i + 1) * step);
            for (int s = i * step; s < end; s++) sum += raw[s] * raw[s];
            loudness[i] = Mathf.Sqrt(sum / Mathf.Max(1, end - i * step));
            peak = Mathf.Max(peak, loudness[i]);
        }

        // Relative to this clip's own top — quiet and loud phrases both talk.
        for (int i = 0; i < loudness.Length; i++) loudness[i] /= peak;
        return loudness;
    }
}

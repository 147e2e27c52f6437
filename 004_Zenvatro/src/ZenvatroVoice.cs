namespace Zenvatro;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// His voice lines, played from two sources beside his mouth: a near one, and a far one for
/// the line that has to carry.
///
/// The jaw follows the voice: an RMS envelope per clip is computed once, and while a line
/// plays his jaw opens to it, closing when the voice stops.
/// </summary>
public class ZenvatroVoice : MonoBehaviour
{
    /// <summary>The order his clips sit in the array.</summary>
    public enum Line { Roam, Spotted, Chase, Barkantooly, Eating, Barka4 }

    public AudioClip[] clips;
    public AudioSource near;
    public AudioSource far;

    /// <summary>The bone the jaw opens on.</summary>
    public Transform jaw;
    /// <summary>Degrees the jaw opens at full volume.</summary>
    public const float TalkAngle = 12f;
    /// <summary>The jaw bone's local axis it opens around.</summary>
    public Vector3 jawOpenAxis = Vector3.right;

    /// <summary>How far the mouth follows the voice, 0..1.</summary>
    internal float mouthShare = 1f;

    /// <summary>An envelope step is 20 ms.</summary>
    private const float EnvelopeStep = 0.02f;
    /// <summary>Normalised RMS at or below this is silence.</summary>
    private const float Quiet = 0.1f;
    /// <summary>RMS from Quiet to fully open.</summary>
    private const float OpenRange = 0.5f;
    /// <summary>How fast the jaw opens and closes, per second.</summary>
    private const float OpenRate = 30f;
    private const float CloseRate = 14f;

    // The jaw's opening, the rotation last written to it, and the rest that was built on.
    private float open;
    private Quaternion lastWritten, lastBase;

    private void Awake()
    {
        // Parallel to clips and indexed by Line, the same as playingLine.
        envelopes = new float[clips.Length][];
        for (int i = 0; i < clips.Length; i++)
        {
            // A missing clip gets an empty envelope, so LateUpdate's length check keeps the jaw
            // shut for it.
            if (clips[i] == null) { envelopes[i] = new float[0]; continue; }
            // The cache is static and keyed by clip, so every instance shares one envelope per
            // clip.
            if (!envelopeCache.TryGetValue(clips[i], out envelopes[i]))
                envelopes[i] = envelopeCache[clips[i]] = Envelope(clips[i]);
        }
    }

    /// <summary>RMS envelope on a 20 ms grid, normalised to the clip's own loudest step. Computed once per clip and cached.</summary>
    private static float[] Envelope(AudioClip clip)
    {
        if (clip == null || clip.samples == 0) return new float[0];
        float[] samples = new float[clip.samples * clip.channels];
        if (!clip.GetData(samples, 0)) return new float[0];

        // The window counts interleaved samples, so one step covers every channel. At 44100 Hz in
        // stereo, that is 882 × 2 = 1764.
        int window = Mathf.Max(1, Mathf.RoundToInt(clip.frequency * EnvelopeStep)) * clip.channels;
        // Ceiling division keeps a short tail as its own step: 1000 samples with a 300-sample
        // window give 4 steps.
        float[] result = new float[(samples.Length + window - 1) / window];
        // The tiny starting peak keeps an all-silent clip from dividing by zero; its steps just
        // stay 0.
        float peak = 0.000001f;
        for (int i = 0; i < result.Length; i++)
        {
            float sum = 0f;
            int end = Mathf.Min(samples.Length, (i + 1) * window);
            for (int j = i * window; j < end; j++) sum += samples[j] * samples[j];
            // The last window can be partial, so the sum is divided by the samples actually in it.
            result[i] = Mathf.Sqrt(sum / Mathf.Max(1, end - i * window));
            peak = Mathf.Max(peak, result[i]);
        }
        for (int i = 0; i < result.Length; i++) result[i] /= peak;
        return result;
    }

    /// <summary>Whether this line goes out over the far source.</summary>
    internal static bool CarriesFar(Line line) => line == Line.Barkantooly;

    /// <summary>Seconds a line takes.</summary>
    internal float Length(Line line) => clips[(int)line] != null ? clips[(int)line].length : 0f;

    private AudioSource Source(int slot) => slot == 0 ? near : far;

    /// <summary>Whether anything is coming out of him right now.</summary>
    internal bool Speaking => near.isPlaying || far.isPlaying;

    /// <summary>Stops whatever is being said and says this line.</summary>
    internal void Say(Line line)
    {
        Stop();
        SayAlso(line);
    }

    /// <summary>Plays a line on its own source without stopping the other source.</summary>
    internal void SayAlso(Line line)
    {
        AudioClip clip = clips[(int)line];
        if (clip == null) return;
        int slot = CarriesFar(line) ? 1 : 0;
        AudioSource source = Source(slot);
        playingLine[slot] = (int)line;
        source.clip = clip;
        source.Play();
        WalkieTalkie.TransmitOneShotAudio(source, clip, source.volume);
    }

    internal void Stop()
    {
        near.Stop();
        far.Stop();
        // -1 makes LateUpdate skip both sources until a new line is said.
        playingLine[0] = playingLine[1] = -1;
    }

    /// <summary>LateUpdate, so the jaw goes on after the animation has posed his rig.</summary>
    private void LateUpdate()
    {
        float wanted = 0f;
        for (int slot = 0; slot < 2; slot++)
        {
            AudioSource source = Source(slot);
            if (playingLine[slot] < 0 || !source.isPlaying) continue;
            float[] envelope = envelopes[playingLine[slot]];
            // An envelope value of 0.35 gives (0.35 - 0.1) / 0.5 = 0.5, so the jaw opens 6°. At
            // 0.6 or above it opens the full 12°.
            int step = Mathf.FloorToInt(source.time / EnvelopeStep);
            if (step < envelope.Length)
                wanted = Mathf.Max(wanted, Mathf.Clamp01((envelope[step] - Quiet) / OpenRange));
        }
        wanted *= Mathf.Clamp01(mouthShare);
        // Going from shut to fully open takes about 1/30 s, and closing takes about 1/14 s.
        open = Mathf.MoveTowards(open, wanted, (wanted > open ? OpenRate : CloseRate) * Time.deltaTime);

        // If the bone still holds what was written last frame, nothing else posed it: keep the old rest.
        // Otherwise its new rotation is the rest.
        Quaternion rest = jaw.localRotation == lastWritten ? lastBase : jaw.localRotation;
        lastBase = rest;
        // When shut, the rest is written exactly, so next frame's equality check still recognises
        // it.
        jaw.localRotation = open > 0f ? rest * Quaternion.AngleAxis(open * TalkAngle, jawOpenAxis) : rest;
        lastWritten = jaw.localRotation;
    }

    private float[][] envelopes = new float[0][];

    /// <summary>Which line each source is holding right now, or -1.</summary>
    private readonly int[] playingLine = { -1, -1 };

    private static readonly Dictionary<AudioClip, float[]> envelopeCache = new Dictionary<AudioClip, float[]>();
}

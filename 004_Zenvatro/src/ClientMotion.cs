namespace Zenvatro;

using System;
using UnityEngine;

/// <summary>
/// Remote-client interpolation of his body. Pure transient state with no game-state effect:
/// the host's body is the only game state.
///
/// Host samples are buffered and played back a fixed 0.2 s behind, with yaw interpolated over
/// the buffer, a small rate nudge toward that delay, at most 0.1 s of extrapolation past the
/// last sample, then a hold. The buffer holds 32 samples.
/// </summary>
public class ClientMotion
{
    /// <summary>Sending cadence, and the thresholds under which a change is noise.</summary>
    public const float SendInterval = 1f / 15f;
    public const float StillInterval = 0.5f;
    public const float MovedEnough = 0.01f;
    public const float TurnedEnough = 0.5f;

    private const float PlaybackDelay = 0.2f;
    private const float CatchUpGain = 0.5f;
    private const float CatchUpMax = 0.1f;
    private const float ResetGap = 1f;
    private const float ExtrapolateLimit = 0.1f;
    private const float StaleAfter = 1.2f;
    private const int Capacity = 32;

    private readonly float[] times = new float[Capacity];
    private readonly Vector3[] positions = new Vector3[Capacity];
    private readonly float[] yaws = new float[Capacity];
    private int count;
    /// <summary>
    /// Far enough in the past that Active stays false until the first sample arrives.
    /// </summary>
    private float lastReceived = -99f;
    private float playTime;

    /// <summary>Whether samples are buffered and recent.</summary>
    public bool Active => count > 0 && Time.time - lastReceived < StaleAfter;

    public void Clear()
    {
        count = 0;
        // So it stops looking active.
        lastReceived = -99f;
    }

    /// <summary>Samples arrive in order; anything at or before the newest buffered one is dropped.</summary>
    public void Add(float hostTime, Vector3 position, float yaw)
    {
        // Duplicates and samples that arrive late are dropped, which keeps times strictly
        // increasing.
        if (count > 0 && hostTime <= times[count - 1]) return;
        // A full buffer shifts out the oldest sample to make room.
        if (count == Capacity)
        {
            Array.Copy(times, 1, times, 0, Capacity - 1);
            Array.Copy(positions, 1, positions, 0, Capacity - 1);
            Array.Copy(yaws, 1, yaws, 0, Capacity - 1);
            count--;
        }
        times[count] = hostTime;
        positions[count] = position;
        yaws[count] = yaw;
        count++;
        // Checked before lastReceived is updated, so a stale or empty buffer counts as inactive.
        // Playback then restarts 0.2 s behind, as it also does when it has drifted more than 1 s.
        if (!Active || Mathf.Abs(hostTime - PlaybackDelay - playTime) > ResetGap)
            playTime = hostTime - PlaybackDelay;
        lastReceived = Time.time;
    }

    /// <summary>
    /// Where to show him: advances playback by dt, nudged toward the fixed delay, and
    /// interpolates the buffered samples at the playback time.
    /// </summary>
    public void Sample(float dt, out Vector3 position, out float yaw)
    {
        // Needs at least one sample. The host's present time is estimated as its newest sample
        // time plus the local time since that sample arrived.
        float now = times[count - 1] + (Time.time - lastReceived);
        float err = now - playTime;
        // A lag of 0.4 s gives a rate of 1 + 0.2 × 0.5 = 1.1. The rate stays within 0.9..1.1.
        float rate = 1f + Mathf.Clamp((err - PlaybackDelay) * CatchUpGain, -CatchUpMax, CatchUpMax);
        playTime += dt * rate;

        int i = 0;
        while (i < count - 1 && times[i + 1] <= playTime) i++;
        if (i == count - 1)
        {
            position = positions[i];
            yaw = yaws[i];
            if (i > 0)
            {
                float segment = times[i] - times[i - 1];
                // He is extrapolated along the last segment for at most 0.1 s, then held.
                float over = Mathf.Min(playTime - times[i], ExtrapolateLimit);
                if (segment > 0f && over > 0f)
                    position += (positions[i] - positions[i - 1]) * (over / segment);
            }
        }
        else
        {
            float f = Mathf.InverseLerp(times[i], times[i + 1], playTime);
            position = Vector3.Lerp(positions[i], positions[i + 1], f);
            // LerpAngle takes the shorter way around, so 350° to 10° passes through 0°.
            yaw = Mathf.LerpAngle(yaws[i], yaws[i + 1], f);
        }
    }
}

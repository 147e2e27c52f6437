using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LastWords;

/// <summary>
/// One dead player mid-dialogue, from the server's go-ahead until the end: the voice the living
/// hear, the silence for other dead players, and the glow over the body.
/// </summary>
internal class Spirit
{
    /// <summary>
    /// Indexes into DeadBodyInfo.bodyParts; BodyOf requires more than Chest parts so both are in
    /// range.
    /// </summary>
    internal const int Head = 0;
    internal const int Chest = 5;

    /// <summary>
    /// Clients end a spirit themselves only this long after the promised end, so normally the
    /// server's end message, carrying the cooldown, arrives first.
    /// </summary>
    private const float LateEndGrace = 2f;     // let the server's end message arrive first

    private readonly PlayerControllerB player;
    private readonly DeadBodyInfo body;
    private readonly float endsAt;
    /// <summary>The glow from the start. Null only if the bundle failed to load.</summary>
    private readonly SpiritGlow? glow;

    private SpiritVoice? voice;                // set only while a living local player may hear it
    private bool muted;                        // speaker silenced for a dead local player, put back by us

    /// <summary>
    /// Keyed by player index into allPlayerScripts; holds at most one spirit per player.
    /// </summary>
    private static readonly Dictionary<int, Spirit> active = new();

    private Spirit(PlayerControllerB player, DeadBodyInfo body, float seconds)
    {
        this.player = player;
        this.body = body;
        // Local clock: each machine times the speech from when it received the start, not from the
        // host's clock.
        endsAt = Time.time + seconds;
        glow = SpiritGlow.Spawn(player, body);
    }

    internal static DeadBodyInfo? BodyOf(PlayerControllerB? player)
    {
        if (player == null || !player.isPlayerDead) return null;
        var found = player.deadBody;

        // A ragdoll the game has pushed aside lives on but no longer holds the bones: the glow
        // would be at world zero.
        if (found == null || found.deactivated || !found.gameObject.activeInHierarchy) return null;

        return found.bodyParts.Length > Chest ? found : null;
    }

    // ---------- Server decisions, applied on every client ----------

    internal static void Begin(int index, float seconds)
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        if (index < 0 || index >= players.Length) return;

        // Stop before creating, so a repeated start restores the previous voice and fades the old
        // glow instead of leaking them.
        Stop(index);   // one spirit per player; the server never sends two, this is the safety net

        var player = players[index];
        var body = BodyOf(player);
        if (body == null) return;              // they left, or the body was taken away underneath

        var spirit = new Spirit(player, body, seconds);
        active[index] = spirit;
        spirit.UpdateVoice();

        if (player == Local) SpiritView.Speaking(body, seconds);
    }

    internal static void Finish(int index, float cooldown)
    {
        Stop(index);

        var players = StartOfRound.Instance.allPlayerScripts;
        if (index >= 0 && index < players.Length && players[index] == Local)
            SpiritView.Resting(cooldown);
    }

    internal static void Clear()
    {
        foreach (var spirit in active.Values)
            if (spirit.glow != null) Object.Destroy(spirit.glow.gameObject);

        active.Clear();
    }

    private static void Stop(int index)
    {
        if (!active.TryGetValue(index, out var spirit)) return;
        // Removed before restoring, so the UpdatePlayerVoiceEffects call below runs ReapplyVoices
        // without touching this spirit.
        active.Remove(index);

        if (spirit.glow != null) spirit.glow.FadeOut();
        spirit.voice?.Restore();

        // Let the game set the speaker's volume again.
        if (spirit.muted) StartOfRound.Instance.UpdatePlayerVoiceEffects();

        if (spirit.player == Local) SpiritView.StoppedSpeaking();
    }

    // ---------- Per frame ----------

    internal static void TickAll()
    {
        if (active.Count == 0) return;   // nothing dead is speaking

        // Copied with ToList because Stop removes entries during the loop.
        foreach (var (index, spirit) in active.ToList())
        {
            // Over: past the time the server promised, or the body is gone some other way.
            if (Time.time > spirit.endsAt + LateEndGrace
                || BodyOf(spirit.player) != spirit.body)
            {
                Stop(index);
                continue;
            }

            spirit.UpdateVoice();
        }
    }

    internal static void LateTickAll()
    {
        foreach (var spirit in active.Values)
            spirit.voice?.Place();
    }

    /// <summary>The ship rebuilt the voice rigs under us; put our changes back.</summary>
    internal static void ReapplyVoices()
    {
        foreach (var spirit in active.Values)
        {
            spirit.voice?.Apply();
            // Mute is reapplied directly, leaving the flag set, so the game's reset does not
            // unmute a dead listener.
            if (spirit.muted) spirit.Mute();
        }
    }

    private void UpdateVoice()
    {
        var local = Local;
        // The speaker themselves is neither; they get no voice change and no mute.
        var alive = local != null && local != player && !local.isPlayerDead;
        var deadToo = local != null && local != player && local.isPlayerDead;

        // Voice: a living local player hears the spirit through SpiritVoice; a dead local player
        // has the speaker muted.
        if (voice != null && (!alive || !voice.IsCurrent))
        {
            var gone = voice;
            voice = null;
            gone.Restore();
        }
        if (!deadToo && muted)
        {
            muted = false;
            // Handing the volume back to the game; this reruns ReapplyVoices for the other
            // spirits.
            StartOfRound.Instance.UpdatePlayerVoiceEffects();
        }

        if (alive && voice == null)
        {
            voice = SpiritVoice.Create(player, body);
            voice?.Apply();
        }
        // The mute waits until voicePlayerState exists, retrying every frame until then.
        if (deadToo && !muted && player.voicePlayerState != null)
        {
            muted = true;
            Mute();
        }
    }

    private void Mute()
    {
        // What UpdatePlayerVoiceEffects does to a dead player's voice: silence. Instant, and
        // yields entirely to the game the moment it decides otherwise.
        if (player.voicePlayerState != null) player.voicePlayerState.Volume = 0f;
    }

    private static PlayerControllerB? Local =>
        GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
}

using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LastWords;

/// <summary>
/// The server end: decides who gets to speak when, and tells every client. The spirit's own
/// machine only begins or ends the ritual once the server has said so.
/// </summary>
internal static class SpiritNet
{
    /// <summary>
    /// The names are shared across machines; a client without the mod ignores them.
    /// </summary>
    private const string RequestMessage = "jalrinia.LastWords.Request";   // from the spirit: may I speak?
    private const string StartMessage = "jalrinia.LastWords.Start";
    private const string EndMessage = "jalrinia.LastWords.End";
    private const string RefusedMessage = "jalrinia.LastWords.Refused";

    /// <summary>
    /// Host only; a key present means a speech is running, and HostTick ends it once its time is
    /// past.
    /// </summary>
    private static readonly Dictionary<int, float> speakingUntil = new();  // player index → local end time (host only)
    /// <summary>
    /// Player index → host time when the cooldown ends; entries are never removed mid-round, only
    /// compared against Time.time.
    /// </summary>
    private static readonly Dictionary<int, float> restingUntil = new();

    private static CustomMessagingManager? Messages
        => NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;

    private static bool IsHost =>
        NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    // ---------- Lifecycle ----------

    /// <summary>
    /// Handlers register on every machine, host included; the whole protocol turns on them.
    /// Unlisted names reach nothing, so a mod list mismatch degrades to silence, never a broken
    /// lobby.
    /// </summary>
    internal static void Register()
    {
        speakingUntil.Clear();   // a fresh round or connection starts with no speeches or cooldowns
        restingUntil.Clear();

        var messages = Messages;
        if (messages == null) { Plugin.Logger.LogError("No network messaging; Last Words is off for this lobby."); return; }

        messages.RegisterNamedMessageHandler(RequestMessage, OnRequest);
        messages.RegisterNamedMessageHandler(StartMessage, OnStart);
        messages.RegisterNamedMessageHandler(EndMessage, OnEnd);
        messages.RegisterNamedMessageHandler(RefusedMessage, OnRefused);
    }

    internal static void Unregister()
    {
        var messages = Messages;
        if (messages != null)
        {
            messages.UnregisterNamedMessageHandler(RequestMessage);
            messages.UnregisterNamedMessageHandler(StartMessage);
            messages.UnregisterNamedMessageHandler(EndMessage);
            messages.UnregisterNamedMessageHandler(RefusedMessage);
        }

        speakingUntil.Clear();
        restingUntil.Clear();
    }

    // ---------- Client → server ----------

    /// <summary>A dead player asking for words. The server checks the claim itself.</summary>
    internal static void Ask(int player)
    {
        // The host answers itself with client id 0, which HostRequest matches against
        // actualClientId; this assumes the host's own client id is 0.
        if (IsHost) { HostRequest(player, 0ul); return; }

        var messages = Messages;
        if (messages == null) return;

        using var writer = new FastBufferWriter(sizeof(int), Allocator.Temp);
        writer.WriteValueSafe(ref player);
        messages.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer,
            NetworkDelivery.Reliable);
    }

    private static void OnRequest(ulong sender, FastBufferReader reader)
    {
        if (!IsHost) return;
        // Only the index is read; the sender id from the transport is what proves ownership.
        reader.ReadValueSafe(out int player);
        HostRequest(player, sender);
    }

    // ---------- Host: decisions ----------

    private static void HostRequest(int player, ulong sender)
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        if (player < 0 || player >= players.Length) return;

        var who = players[player];
        // A client can only ask for the player it controls; a forged index is dropped without a
        // reply.
        if (who.actualClientId != sender) return;            // nobody else's words
        // Dropped silently, with no refusal, for a living player or a leaving ship.
        if (!who.isPlayerDead || StartOfRound.Instance.shipIsLeaving) return;

        if (Spirit.BodyOf(who) == null) { Refuse(sender, Refusal.NoBody, 0f); return; }
        if (speakingUntil.ContainsKey(player)) { Refuse(sender, Refusal.Speaking, 0f); return; }

        // Refusal reports the remaining wait, e.g. ended at 100 with a 30 s cooldown and asked at
        // 112 gives 18.
        if (restingUntil.TryGetValue(player, out var restEnd) && Time.time < restEnd)
        {
            Refuse(sender, Refusal.Resting, restEnd - Time.time);
            return;
        }

        var config = Plugin.BoundConfig;
        var low = Mathf.Max(1f, config.MinSeconds.Value);
        // With min 2 and max 5 the length is uniform in [2, 5]; a max below the min collapses to
        // the min.
        var seconds = Random.Range(low, Mathf.Max(low, config.MaxSeconds.Value));

        // Set before the broadcast so a second request during the same frame is refused as
        // Speaking.
        speakingUntil[player] = Time.time + seconds;
        Broadcast(StartMessage, player, seconds);
    }

    /// <summary>
    /// Each frame on the host: end speeches whose time is up, whose body is gone, or when the
    /// ship leaves; the cooldown starts either way.
    /// </summary>
    internal static void HostTick()
    {
        if (!IsHost || speakingUntil.Count == 0) return;

        var players = StartOfRound.Instance.allPlayerScripts;

        foreach (var player in speakingUntil.Keys.ToList())
        {
            // Assumes indices in speakingUntil stay valid for allPlayerScripts, since they were
            // range-checked when added.
            var who = players[player];
            // A speech ends when its time is up, its body is gone, or the ship leaves; any one
            // triggers the end.
            if (Time.time < speakingUntil[player] && Spirit.BodyOf(who) != null
                && !StartOfRound.Instance.shipIsLeaving) continue;

            speakingUntil.Remove(player);

            // The cooldown is always set, even when a speech was cut short, so leaving early gives
            // no extra turn.
            var cooldown = Mathf.Max(0f, Plugin.BoundConfig.CooldownSeconds.Value);
            restingUntil[player] = Time.time + cooldown;
            Broadcast(EndMessage, player, cooldown);
        }
    }

    // ---------- Server → clients ----------

    private static void OnStart(ulong sender, FastBufferReader reader)
    {
        // Only the server may start or end spirits; messages from any other sender are ignored.
        if (sender != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out int player);
        reader.ReadValueSafe(out float seconds);
        Spirit.Begin(player, seconds);
    }

    private static void OnEnd(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out int player);
        reader.ReadValueSafe(out float cooldown);
        Spirit.Finish(player, cooldown);
    }

    private static void OnRefused(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out byte why);
        reader.ReadValueSafe(out float resting);
        SpiritView.Refused((Refusal)why, resting);
    }

    private static void Broadcast(string message, int player, float value)
    {
        var messages = Messages;
        // The host is excluded from the send and applies the message locally below; with no other
        // clients only the local call runs.
        var everyone = NetworkManager.Singleton.ConnectedClientsIds
            .Where(id => id != NetworkManager.ServerClientId).ToList();

        if (messages != null && everyone.Count > 0)
        {
            using var writer = new FastBufferWriter(sizeof(int) + sizeof(float), Allocator.Temp);
            writer.WriteValueSafe(ref player);
            writer.WriteValueSafe(ref value);
            // Reliable delivery so every client sees both start and end; a lost end would leave
            // the spirit to time out via LateEndGrace.
            messages.SendNamedMessage(message, everyone, writer, NetworkDelivery.Reliable);
        }

        // The host applies its own broadcast too.
        if (message == StartMessage) Spirit.Begin(player, value);
        else Spirit.Finish(player, value);
    }

    private static void Refuse(ulong client, Refusal why, float resting)
    {
        // A host asking for itself gets the refusal shown directly rather than sent to itself.
        if (client == NetworkManager.ServerClientId) { SpiritView.Refused(why, resting); return; }

        var messages = Messages;
        if (messages == null) return;

        using var writer = new FastBufferWriter(sizeof(byte) + sizeof(float), Allocator.Temp);
        var code = (byte)why;
        writer.WriteValueSafe(ref code);
        writer.WriteValueSafe(ref resting);
        messages.SendNamedMessage(RefusedMessage, client, writer, NetworkDelivery.Reliable);
    }

    /// <summary>
    /// Sent as one byte; the order of the members is the wire format, so new values go at the end.
    /// </summary>
    internal enum Refusal : byte { NoBody, Speaking, Resting }
}

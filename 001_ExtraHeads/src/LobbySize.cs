/*
 * Holds this client's view of the lobby size as two static values. Limit is the requested player
 * count clamped to 1–16, and Slots is the number of player slots, never below the vanilla 4. Set
 * updates both, and RoomOf reads the size of a hosted lobby.
 */
using HarmonyLib;
using UnityEngine;

namespace ExtraHeads;

// How many players this client believes the lobby allows. Vanilla is 4.
internal static class LobbySize {
    internal const int Vanilla = 4;
    internal const int Ceiling = 16;
    internal const int Smallest = 1;

    public static int Limit { get; private set; } = Vanilla;

    public static int Slots { get; private set; } = Vanilla;

    public static int LastSlot => Slots - 1;

    internal static bool Expanded => Slots > Vanilla;

    internal static void Set(int size, string why) {
        // Examples: size 2 gives Limit 2 and Slots 4; size 6 gives 6 and 6; size 20 gives 16 and
        // 16.
        int wanted = Mathf.Clamp(size, Smallest, Ceiling);
        int slots = Mathf.Clamp(size, Vanilla, Ceiling);

        // Logs only when either value changes.
        if (wanted != Limit || slots != Slots)
            Plugin.Logger.LogInfo($"Lobby size {Limit} -> {wanted}, "
                                  + $"player slots {Slots} -> {slots} ({why}).");

        Limit = wanted;
        Slots = slots;
    }


    // The size a lobby was hosted with. No stamp means an ordinary four-player session.
    public static int RoomOf(Steamworks.Data.Lobby lobby) {
        string stamp = lobby.GetData(Joining.LobbyKey);
        // A lobby with a stamp reports its MaxMembers, clamped to 1–16.
        return string.IsNullOrEmpty(stamp)
                ? Vanilla
                : Mathf.Clamp(lobby.MaxMembers, Smallest, Ceiling);
    }

    /// <summary>
    /// In an expanded lobby this gives -1, a value no list count can equal, so a count compared
    /// against it never matches.
    /// </summary>
    public static int AllSeenShortcut => Expanded ? -1 : Vanilla;

    /// <summary>
    /// Returns Slots when expanded, otherwise the vanilla bound passed in unchanged.
    /// </summary>
    public static int LoopEnd(int vanillaEnd) => Expanded ? Slots : vanillaEnd;
}

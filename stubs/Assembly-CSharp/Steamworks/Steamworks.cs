// Stand-in for the Steam client library the game uses (Facepunch.Steamworks): lobbies with their data,
// kept in this process. No Steam service is reached; it is a plain stand-in for the sign-in and
// matchmaking service.
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public enum RoomEnter
    {
        Success = 1,
        DoesntExist = 2,
        NotAllowed = 3,
        Full = 4,
        Error = 5,
    }

    public enum Result
    {
        OK = 1,
        Fail = 2,
    }

    public struct SteamId
    {
        public ulong Value;

        public static explicit operator SteamId(ulong value) => new SteamId { Value = value };

        public static implicit operator ulong(SteamId id) => id.Value;
    }

    public static class SteamMatchmaking
    {
        private static ulong nextLobby = 1;

        public static event Action<Result, Lobby> OnLobbyCreated;

        // Makes a lobby with room for this many members, with the host in it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            var lobby = new Lobby(nextLobby++) { MaxMembers = maxMembers };
            lobby.Join();
            OnLobbyCreated?.Invoke(Result.OK, lobby);
            return Task.FromResult<Lobby?>(lobby);
        }
    }

    public static class SteamFriends
    {
        // The user whose Steam overlay page was last opened, and the page.
        public static (SteamId user, string page) LastOverlay { get; private set; }

        public static void OpenUserOverlay(SteamId id, string type) => LastOverlay = (id, type);
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        private sealed class State
        {
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public int MaxMembers;
            public int MemberCount;
            public bool Joinable = true;
        }

        private static readonly Dictionary<ulong, State> lobbies = new Dictionary<ulong, State>();

        public Lobby(ulong id)
        {
            Id = (SteamId)id;
            if (!lobbies.ContainsKey(id))
            {
                lobbies[id] = new State();
            }
        }

        public SteamId Id { get; }

        private State Kept => lobbies[Id.Value];

        public int MaxMembers
        {
            get => Kept.MaxMembers;
            set => Kept.MaxMembers = value;
        }

        public int MemberCount => Kept.MemberCount;

        public bool Joinable => Kept.Joinable;

        public string GetData(string key) => Kept.Data.TryGetValue(key, out string value) ? value : "";

        public bool SetData(string key, string value)
        {
            Kept.Data[key] = value;
            return true;
        }

        public bool SetJoinable(bool joinable)
        {
            Kept.Joinable = joinable;
            return true;
        }

        // A member enters the lobby.
        public RoomEnter Join()
        {
            if (Kept.MemberCount >= Kept.MaxMembers)
            {
                return RoomEnter.Full;
            }
            Kept.MemberCount++;
            return RoomEnter.Success;
        }
    }
}

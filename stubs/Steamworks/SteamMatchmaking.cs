// Stand-in for Steamworks.NET: SteamMatchmaking lobbies, their call-result structs and enums.
// Lobbies live in this process only; another process never sees them.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        private sealed class Lobby
        {
            public ulong Owner;
            public ELobbyType Type;
            public int Limit;
            public bool Joinable = true;
            public readonly HashSet<ulong> Members = new();
            public readonly Dictionary<string, string> Data = new();
        }

        // Lobby ids carry Steam's chat-account prefix so they never look like a user's id.
        private const ulong LobbyIdBase = 0x0186000000000000UL;
        private const int DefaultResultCount = 50;

        private static readonly SortedDictionary<ulong, Lobby> _lobbies = new();
        private static ulong _lastLobby;
        private static int _countFilter = DefaultResultCount;
        private static readonly List<(string Key, string Value, ELobbyComparison Cmp)> _stringFilters = new();
        private static List<ulong> _lastList = new();

        internal static void Reset()
        {
            _lobbies.Clear();
            _stringFilters.Clear();
            _countFilter = DefaultResultCount;
            _lastList = new List<ulong>();
        }

        private static ulong Me => SteamStandIn.SteamId;

        private static Lobby Find(CSteamID id)
        {
            SteamAPI.Need();
            return _lobbies.TryGetValue(id.m_SteamID, out var l) ? l : null;
        }

        // Only the owner may change a lobby.
        private static Lobby Owned(CSteamID id)
        {
            var l = Find(id);
            return l != null && l.Owner == Me ? l : null;
        }

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            SteamAPI.Need();
            return CallResult<LobbyCreated_t>.Start(() =>
            {
                ulong id = LobbyIdBase + ++_lastLobby;
                var l = new Lobby { Owner = Me, Type = eLobbyType, Limit = cMaxMembers };
                l.Members.Add(Me);
                _lobbies[id] = l;
                return new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id };
            });
        }

        /// <summary>
        /// Steam refuses entry to a lobby that is already at its member limit, but this stub never
        /// checks Limit. SetLobbyMemberLimit and the cMaxMembers given to CreateLobby therefore
        /// have no effect on joins, and a joinable lobby takes any number of members.
        /// </summary>
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            SteamAPI.Need();
            return CallResult<LobbyEnter_t>.Start(() =>
            {
                var l = Find(steamIDLobby);
                var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
                if (l != null && l.Joinable)
                {
                    l.Members.Add(Me);
                    response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                }
                return new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response };
            });
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            var l = Find(steamIDLobby);
            if (l == null) return;
            l.Members.Remove(Me);
            // In Steam, when the owner leaves, ownership passes to another member, and the lobby
            // lasts until its last member leaves. Here the owner's leave deletes the lobby at
            // once, even while other members are still in it.
            if (l.Owner == Me) _lobbies.Remove(steamIDLobby.m_SteamID);
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            var l = Owned(steamIDLobby);
            if (l == null || string.IsNullOrEmpty(pchKey)) return false;
            l.Data[pchKey] = pchValue ?? string.Empty;
            return true;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            var l = Find(steamIDLobby);
            return l != null && pchKey != null && l.Data.TryGetValue(pchKey, out var v) ? v : string.Empty;
        }

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            var l = Owned(steamIDLobby);
            if (l == null) return false;
            l.Limit = cMaxMembers;
            return true;
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            var l = Owned(steamIDLobby);
            if (l == null) return false;
            l.Joinable = bLobbyJoinable;
            return true;
        }

        public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType)
        {
            var l = Owned(steamIDLobby);
            if (l == null) return false;
            l.Type = eLobbyType;
            return true;
        }

        /// <summary>
        /// Steam answers owner and member-count queries only for a lobby the local user is in.
        /// These two answer for any lobby this process holds, member or not.
        /// </summary>
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => new CSteamID(Find(steamIDLobby)?.Owner ?? 0UL);

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Find(steamIDLobby)?.Members.Count ?? 0;

        public static void AddRequestLobbyListResultCountFilter(int cMaxResults)
        {
            SteamAPI.Need();
            _countFilter = cMaxResults;
        }

        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter)
        {
            // Every lobby is in this process, so it is within any distance.
            SteamAPI.Need();
        }

        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
        {
            SteamAPI.Need();
            _stringFilters.Add((pchKeyToMatch ?? string.Empty, pchValueToMatch ?? string.Empty, eComparisonType));
        }

        public static SteamAPICall_t RequestLobbyList()
        {
            SteamAPI.Need();
            // The filters apply to this request only, as in Steam.
            int count = _countFilter;
            var filters = _stringFilters.ToArray();
            _countFilter = DefaultResultCount;
            _stringFilters.Clear();
            return CallResult<LobbyMatchList_t>.Start(() =>
            {
                var list = new List<ulong>();
                // Steam orders search results by distance. Here they come in ascending lobby id,
                // which is creation order, so the count cap keeps the oldest matching lobbies.
                foreach (var kv in _lobbies)
                {
                    if (list.Count >= count) break;
                    var l = kv.Value;
                    // Search finds joinable public and invisible lobbies, never private or friends-only ones.
                    if (!l.Joinable || (l.Type != ELobbyType.k_ELobbyTypePublic && l.Type != ELobbyType.k_ELobbyTypeInvisible)) continue;
                    bool match = true;
                    foreach (var f in filters)
                        if (!Compare(l.Data.TryGetValue(f.Key, out var v) ? v : string.Empty, f.Value, f.Cmp)) { match = false; break; }
                    if (match) list.Add(kv.Key);
                }
                _lastList = list;
                return new LobbyMatchList_t { m_nLobbiesMatching = (uint)list.Count };
            });
        }

        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            SteamAPI.Need();
            return new CSteamID(iLobby >= 0 && iLobby < _lastList.Count ? _lastList[iLobby] : 0UL);
        }

        // The lobby's value compared with the filter's value, ordinally.
        private static bool Compare(string lobbyValue, string value, ELobbyComparison cmp)
        {
            int c = string.CompareOrdinal(lobbyValue, value);
            switch (cmp)
            {
                case ELobbyComparison.k_ELobbyComparisonEqualToOrLessThan: return c <= 0;
                case ELobbyComparison.k_ELobbyComparisonLessThan: return c < 0;
                case ELobbyComparison.k_ELobbyComparisonEqual: return c == 0;
                case ELobbyComparison.k_ELobbyComparisonGreaterThan: return c > 0;
                case ELobbyComparison.k_ELobbyComparisonEqualToOrGreaterThan: return c >= 0;
                case ELobbyComparison.k_ELobbyComparisonNotEqual: return c != 0;
                default: return false;
            }
        }
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
        k_ELobbyTypeInvisible = 3,
    }

    public enum ELobbyComparison
    {
        k_ELobbyComparisonEqualToOrLessThan = -2,
        k_ELobbyComparisonLessThan = -1,
        k_ELobbyComparisonEqual = 0,
        k_ELobbyComparisonGreaterThan = 1,
        k_ELobbyComparisonEqualToOrGreaterThan = 2,
        k_ELobbyComparisonNotEqual = 3,
    }

    public enum ELobbyDistanceFilter
    {
        k_ELobbyDistanceFilterClose = 0,
        k_ELobbyDistanceFilterDefault = 1,
        k_ELobbyDistanceFilterFar = 2,
        k_ELobbyDistanceFilterWorldwide = 3,
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
    }
}

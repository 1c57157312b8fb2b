using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Process-local identity cache for roster membership: active players,
    /// disconnected players holding a seat, abandoned players and deliberate
    /// leavers.
    /// </summary>
    public static class MatchRosterState
    {
        public const int UnassignedTeam = -1;

        /// <summary>Default reconnect window before a reserved seat is freed. 0 to disable.</summary>
        public static double RejoinWindowSeconds = 120.0;

        public struct Entry
        {
            public ulong SteamId;
            public string DisplayName;
            public int Team;
            public int SpawnSlot;
            public int Kills;
            public int Goals;
            public int Deaths;
            public int Assists;
            public int Saves;
            public double DisconnectTime;

            /// <summary>
            /// True while the entry records a dropped or abandoned connection
            /// rather than a live player.
            /// </summary>
            public bool IsDisconnect;
        }

        static readonly HashSet<ulong> s_Leaving = new HashSet<ulong>();

        static readonly Dictionary<ulong, Entry> s_Abandoned = new Dictionary<ulong, Entry>();
        static readonly Dictionary<ulong, Entry> s_Disconnected = new Dictionary<ulong, Entry>();
        static readonly Dictionary<ulong, Entry> s_ActiveRoster = new Dictionary<ulong, Entry>();

        /// <summary>Fires when a player with a roster entry is marked as deliberately leaving.</summary>
        public static event System.Action<Entry> LeftIntentionally;

        public static void MarkLeaving(ulong id)
        {
            if (id == 0UL)
                return;
            s_Leaving.Add(id);
            // Reads the live roster before the disconnected map, so an active entry is reported in
            // preference to a reserved one. The entry is captured before Forget removes it, and
            // the event fires only if one existed.
            var had = s_ActiveRoster.TryGetValue(id, out var entry) ||
                      s_Disconnected.TryGetValue(id, out entry);
            // The id stays in the leaving set after Forget; it is removed only by ConsumeLeaving
            // or Clear.
            Forget(id);
            if (had)
                LeftIntentionally?.Invoke(entry);
        }

        public static IEnumerable<Entry> Abandoned => s_Abandoned.Values;
        public static bool IsAbandoned(ulong steamId) => s_Abandoned.ContainsKey(steamId);

        public static void MarkAbandoned(Entry entry)
        {
            if (entry.SteamId == 0UL)
                return;
            entry.IsDisconnect = true;
            s_Abandoned[entry.SteamId] = entry;
            // An abandoned player loses any reserved seat and live roster entry, so the id is only
            // in the abandoned map afterwards.
            s_Disconnected.Remove(entry.SteamId);
            s_ActiveRoster.Remove(entry.SteamId);
        }

        /// <summary>
        /// Single-use: returns true only for the first call after MarkLeaving, because Remove
        /// deletes the id.
        /// </summary>
        public static bool ConsumeLeaving(ulong id) => s_Leaving.Remove(id);

        /// <summary>
        /// Record the roster identity of a spawned human player with an
        /// assigned team. Bots and party lobby players are excluded.
        /// </summary>
        public static void RememberActivePlayer(NetworkPlayer player)
        {
            if (player == null || player.IsBot || !player.IsSpawned || player.IsPartyLobbyMode || !player.HasAssignedTeam)
                return;
            var id = player.SteamIdValue;
            if (id == 0UL)
                return;
            s_ActiveRoster[id] = CreateEntry(player, isDisconnect: false);
        }

        public static void RememberAllActivePlayers()
        {
            var players = NetworkPlayer.ActivePlayers;
            for (var i = 0; i < players.Count; i++)
                RememberActivePlayer(players[i]);
        }

        public static void RememberDisconnectedPlayer(NetworkPlayer player)
        {
            // Bots never hold a seat.
            if (player == null || player.IsBot)
                return;
            var id = player.SteamIdValue;
            if (id == 0UL)
                return;
            var entry = CreateEntry(player, isDisconnect: true);
            s_Disconnected[id] = entry;
            // The same entry goes into both maps, so a disconnected player still counts as
            // remembered for TryGetPersistent and CollectSteamIds until its window lapses.
            s_ActiveRoster[id] = entry;
        }

        static Entry CreateEntry(NetworkPlayer player, bool isDisconnect)
        {
            return new Entry
            {
                SteamId = player.SteamIdValue,
                DisplayName = player.DisplayName,
                Team = player.HasAssignedTeam ? (int)player.Team : UnassignedTeam,
                SpawnSlot = player.SpawnSlot,
                Kills = player.Kills,
                Goals = player.Goals,
                Deaths = player.Deaths,
                Assists = player.Assists,
                Saves = player.Saves,
                DisconnectTime = isDisconnect ? Time.unscaledTimeAsDouble : 0.0,
                IsDisconnect = isDisconnect
            };
        }

        public static bool TryGetPersistent(ulong steamId, out Entry entry)
        {
            PruneExpired();
            // Prunes first so an expired reservation is never returned; entries with
            // UnassignedTeam are reported as absent.
            return s_ActiveRoster.TryGetValue(steamId, out entry) && entry.Team >= 0;
        }

        /// <summary>
        /// Claim and consume a reconnect record in one step. A record whose
        /// reconnect window has lapsed is dropped instead.
        /// </summary>
        public static bool TryConsumeRejoin(ulong steamId, out Entry entry)
        {
            entry = default;
            if (steamId == 0UL || !s_Disconnected.TryGetValue(steamId, out entry))
                return false;
            // Strictly greater than, so a player returning exactly at the window edge is still
            // accepted. For example, a 120-second window and a disconnect at 10 s allow rejoin up
            // to 130 s. With a window of 0, any elapsed time above zero expires the record.
            if (Time.unscaledTimeAsDouble - entry.DisconnectTime > RejoinWindowSeconds)
            {
                s_Disconnected.Remove(steamId);
                s_ActiveRoster.Remove(steamId);
                return false;
            }
            s_Disconnected.Remove(steamId);
            // The seat moves back to the active roster marked live, but the old DisconnectTime is
            // kept.
            entry.IsDisconnect = false;
            s_ActiveRoster[steamId] = entry;
            return true;
        }

        public static IEnumerable<Entry> Disconnected
        {
            get
            {
                PruneExpired();
                return s_Disconnected.Values;
            }
        }

        /// <summary>True while a seat is reserved for a reconnecting player.</summary>
        public static bool IsReserved(int team, int slot)
        {
            // Goes through the Disconnected property so expired seats are pruned before the check.
            foreach (var entry in Disconnected)
                if (entry.Team == team && entry.SpawnSlot == slot)
                    return true;
            return false;
        }

        public static void Forget(ulong steamId)
        {
            s_Disconnected.Remove(steamId);
            s_ActiveRoster.Remove(steamId);
        }

        /// <summary>
        /// Fill results with every remembered roster identity except
        /// excludeSteamId.
        /// </summary>
        public static void CollectSteamIds(List<ulong> results, ulong excludeSteamId = 0UL)
        {
            results.Clear();
            foreach (var id in s_ActiveRoster.Keys)
            {
                // Contains keeps the list unique even if the caller's list is reused; id 0 is
                // never reported.
                if (id != 0UL && id != excludeSteamId && !results.Contains(id))
                    results.Add(id);
            }
        }

        /// <summary>
        /// Reserve a seat for every remembered identity that is not currently
        /// online, starting its reconnect window now.
        /// </summary>
        public static void ReserveMissingPlayers()
        {
            // Iterates over a copy because the loop writes back into s_ActiveRoster.
            foreach (var pair in new Dictionary<ulong, Entry>(s_ActiveRoster))
            {
                var connected = false;
                foreach (var player in NetworkPlayer.ActivePlayers)
                {
                    if (player != null && player.IsSpawned && player.SteamIdValue == pair.Key)
                    {
                        connected = true;
                        break;
                    }
                }
                // Already-disconnected ids keep their original DisconnectTime, so calling this
                // again does not extend their window.
                if (!connected && !s_Disconnected.ContainsKey(pair.Key))
                {
                    var entry = pair.Value;
                    entry.IsDisconnect = true;
                    entry.DisconnectTime = Time.unscaledTimeAsDouble;
                    s_Disconnected[pair.Key] = entry;
                    s_ActiveRoster[pair.Key] = entry;
                }
            }
        }

        /// <summary>Forget all remembered identities.</summary>
        public static void Clear()
        {
            // Clear does not reset RejoinWindowSeconds or unsubscribe LeftIntentionally.
            s_Leaving.Clear();
            s_Abandoned.Clear();
            s_Disconnected.Clear();
            s_ActiveRoster.Clear();
        }

        /// <summary>
        /// Drop entries whose reconnect window has lapsed. Called from the
        /// read paths so a stale record cannot block a fresh roster.
        /// </summary>
        public static void PruneExpired()
        {
            var now = Time.unscaledTimeAsDouble;
            List<ulong> expired = null;
            // Expired keys are collected first because a dictionary cannot be modified while it is
            // being enumerated.
            foreach (var pair in s_Disconnected)
            {
                if (now - pair.Value.DisconnectTime <= RejoinWindowSeconds)
                    continue;
                (expired ??= new List<ulong>()).Add(pair.Key);
            }
            if (expired == null)
                return;
            for (var i = 0; i < expired.Count; i++)
            {
                s_Disconnected.Remove(expired[i]);
                s_ActiveRoster.Remove(expired[i]);
            }
        }
    }
}

/*
 * Static state shared across scenes for a party's path from the lobby, through matchmaking, into a
 * match and back, plus events that let other code request a lobby join, a return to menu or a
 * clothing-mask refresh without holding references to each other. Queued-party ids are remembered
 * into two sets before a match, and later queries check membership. Display names are cached per
 * client id. EndMatch clears the match state but keeps the party and name caches, while Reset
 * restores every value here to its default.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public static class PartySession
    {
        public static bool IsActive
        {
            get;
            private set;
        }
        public static bool MatchStarted
        {
            get;
            private set;
        }
        public static bool MatchmakingSearchActive { get; set; }
        public static int MatchmakingTeamSize { get; set; } = 3;
        public static bool StartedFromMatchmaking { get; set; }
        public static bool ReturningToMenu { get; set; }
        public static bool SuppressLobbyAutoRebuild { get; set; }
        public static ulong QueuedMatchPartyId { get; private set; }
        public static ulong IncomingMatchPartyId { get; set; }
        /// <summary>
        /// Sets ignore duplicates; a Steam id of 0 and a negative client id are never stored, so
        /// they count as no member.
        /// </summary>
        private static readonly HashSet<ulong> s_QueuedPartySteamIds = new HashSet<ulong>();
        private static readonly HashSet<int> s_QueuedPartyClientIds = new HashSet<int>();
        private static readonly Dictionary<int, string> s_SavedDisplayNames = new Dictionary<int, string>();
        public static event Action<ulong> JoinMatchmakingLobbyRequested;

        /// <summary>
        /// Read-and-clear: returns true at most once for each time StartedFromMatchmaking is set.
        /// </summary>
        public static bool ConsumeMatchmakingReturn()
        {
            if (!StartedFromMatchmaking)
            {
                return false;
            }

            StartedFromMatchmaking = false;
            return true;
        }

        /// <summary>
        /// Both party ids go back to 0, the value RequestJoinMatchmakingLobby treats as no lobby.
        /// </summary>
        public static void ClearQueuedParty()
        {
            s_QueuedPartySteamIds.Clear();
            s_QueuedPartyClientIds.Clear();
            QueuedMatchPartyId = 0UL;
            IncomingMatchPartyId = 0UL;
        }

        public static void RememberQueuedPartySteamId(ulong steamId)
        {
            if (steamId != 0UL)
            {
                s_QueuedPartySteamIds.Add(steamId);
            }
        }

        public static void RememberQueuedPartyClientId(int clientId)
        {
            if (clientId >= 0)
            {
                s_QueuedPartyClientIds.Add(clientId);
            }
        }

        public static void SetQueuedMatchPartyId(ulong partyId)
        {
            QueuedMatchPartyId = partyId;
        }

        public static bool IsQueuedPartySteamId(ulong steamId)
        {
            return steamId != 0UL && s_QueuedPartySteamIds.Contains(steamId);
        }

        public static bool IsQueuedPartyClientId(int clientId)
        {
            return clientId >= 0 && s_QueuedPartyClientIds.Contains(clientId);
        }

        public static bool HasQueuedPartyMembers =>
            s_QueuedPartySteamIds.Count > 0 || s_QueuedPartyClientIds.Count > 0;

        /// <summary>
        /// Needs more than one id in either set, whereas HasQueuedPartyMembers needs only one.
        /// </summary>
        public static bool HasQueuedPartyFriends =>
            s_QueuedPartyClientIds.Count > 1 || s_QueuedPartySteamIds.Count > 1;

        /// <summary>
        /// Returns the live set as a read-only view, so later Remember or Clear calls show through
        /// it.
        /// </summary>
        public static IReadOnlyCollection<ulong> QueuedPartySteamIds => s_QueuedPartySteamIds;

        public static void RequestJoinMatchmakingLobby(ulong lobbyId)
        {
            if (lobbyId == 0UL)
            {
                return;
            }

            JoinMatchmakingLobbyRequested?.Invoke(lobbyId);
        }

        public static void MarkActive()
        {
            IsActive = true;
        }

        public static void MarkMatchStarted()
        {
            MatchStarted = true;
            IsActive = true;
        }

        /// <summary>Clears the match flags, the matchmaking search flag and the cross-scene match roster and snapshot when a match ends.</summary>
        public static void EndMatch()
        {
            MatchStarted = false;
            // IsActive stays true here, unlike Reset, which sets it false.
            IsActive = true;
            MatchmakingSearchActive = false;
            MatchRosterState.Clear();
            MatchSessionSnapshot.Clear();
        }

        public static void RememberDisplayName(int clientId, string displayName)
        {
            if (clientId < 0 || string.IsNullOrWhiteSpace(displayName))
            {
                return;
            }

            displayName = displayName.Trim();
            // A generic "Player " name never replaces a saved custom one: with "Sniper" saved,
            // "Player 2" is ignored, but "Sniper" would replace a saved "Player 2".
            if (displayName.StartsWith("Player ", StringComparison.Ordinal) &&
                s_SavedDisplayNames.TryGetValue(clientId, out string existing) &&
                !existing.StartsWith("Player ", StringComparison.Ordinal))
            {
                return;
            }

            s_SavedDisplayNames[clientId] = displayName;
        }

        public static bool TryGetSavedDisplayName(int clientId, out string displayName)
        {
            return s_SavedDisplayNames.TryGetValue(clientId, out displayName);
        }

        public static event Action MatchEndedRequested;
        public static event Action MatchFinished;
        public static event Action RematchStarted;

        public static void NotifyRematchStarted()
        {
            // Flags are set before the event so handlers already see MatchStarted true.
            MarkMatchStarted();
            RematchStarted?.Invoke();
        }

        public static event Action<GameObject> ClothingHideMaskRefreshRequested;

        /// <summary>
        /// Raises MatchEndedRequested, not MatchFinished, which only NotifyMatchFinished raises.
        /// </summary>
        public static void RequestReturnToMenu()
        {
            MatchEndedRequested?.Invoke();
        }

        public static void NotifyMatchFinished()
        {
            MatchFinished?.Invoke();
        }

        /// <summary>
        /// Null roots are dropped, so handlers never receive null.
        /// </summary>
        public static void RequestClothingHideMaskRefresh(GameObject bodyRoot)
        {
            if (bodyRoot == null)
            {
                return;
            }
            ClothingHideMaskRefreshRequested?.Invoke(bodyRoot);
        }

        /// <summary>
        /// Also clears saved display names, which EndMatch and ClearQueuedParty keep.
        /// </summary>
        public static void Reset()
        {
            IsActive = false;
            MatchStarted = false;
            MatchmakingSearchActive = false;
            MatchmakingTeamSize = 3;
            StartedFromMatchmaking = false;
            ReturningToMenu = false;
            SuppressLobbyAutoRebuild = false;
            ClearQueuedParty();
            s_SavedDisplayNames.Clear();
            MatchRosterState.Clear();
            MatchSessionSnapshot.Clear();
        }
    }
}

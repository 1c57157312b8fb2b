/*
 * Each Update, on the server during a matchmade match that is not practice, newly disconnected
 * roster entries get a reconnect deadline. An entry is dropped when a player with the same Steam
 * ID is present again, or resolved once its deadline passes. While any entry waits, play is held
 * in a disconnect pause that shows the earliest deadline; once none remain, a resume countdown
 * runs before play unpauses. Resolving marks the entry abandoned and either forfeits the team or
 * replaces the player with a bot. Intentional leaves skip the wait and are resolved at once.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNetInstanceFinder = FishNet.InstanceFinder;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Host-authoritative handling of players who leave or disconnect during a
    /// matchmade match. Play pauses while it waits briefly for same-account
    /// reconnects; after that the player is replaced by a bot, or the team
    /// forfeits when no other human teammate remains.
    /// </summary>
    public sealed class MatchLeaveController : MonoBehaviour
    {
        [Tooltip("How long play waits for a disconnected matchmaking player.")]
        public float ReconnectSeconds = 60f;
        [Tooltip("Countdown after the last missing player is back, before play resumes.")]
        public float ResumeCountdownSeconds = 3f;

        /// <summary>
        /// Keyed by Steam ID, so each disconnected player has at most one deadline.
        /// </summary>
        private readonly Dictionary<ulong, Pending> m_Pending =
            new Dictionary<ulong, Pending>();
        /// <summary>
        /// Keys are collected during iteration and removed afterwards, because a Dictionary cannot
        /// be changed while it is being enumerated.
        /// </summary>
        private readonly List<ulong> m_Scratch = new List<ulong>();
        /// <summary>
        /// A negative value means no resume countdown is running.
        /// </summary>
        private float m_ResumeAt = -1f;
        private float m_NextBroadcast;

        private static bool ServerStarted =>
            FishNetInstanceFinder.IsServerStarted;

        private static bool Applies(FootballGameManager match)
        {
            return ServerStarted && match != null && !match.MatchEnded &&
                PartySession.MatchStarted &&
                PartySession.StartedFromMatchmaking &&
                !PracticeSession.IsActive;
        }

        private void OnEnable()
        {
            MatchRosterState.LeftIntentionally += OnLeftIntentionally;
        }

        private void OnDisable()
        {
            MatchRosterState.LeftIntentionally -= OnLeftIntentionally;
        }

        private void OnLeftIntentionally(MatchRosterState.Entry entry)
        {
            FootballGameManager match = FootballGameManager.Instance;
            if (!Applies(match))
                return;
            m_Pending.Remove(entry.SteamId);
            Resolve(match, entry, true);
        }

        private void Update()
        {
            FootballGameManager match = FootballGameManager.Instance;
            if (!Applies(match))
            {
                // Leaving the applicable state drops all waits and any countdown.
                m_Pending.Clear();
                m_ResumeAt = -1f;
                return;
            }

            float now = Time.unscaledTime;
            foreach (MatchRosterState.Entry entry in MatchRosterState.Disconnected)
            {
                // Players who are already waiting or already abandoned are skipped, so a resolved
                // player never gets a second deadline.
                if (m_Pending.ContainsKey(entry.SteamId) ||
                    MatchRosterState.IsAbandoned(entry.SteamId))
                    continue;

                m_Pending[entry.SteamId] = new Pending
                {
                    Entry = entry,
                    Deadline = now + ReconnectSeconds
                };
                MatchSocialSession.Instance?.Announce(
                    $"{entry.DisplayName} disconnected — waiting {Mathf.RoundToInt(ReconnectSeconds)}s for them to return");
            }

            m_Scratch.Clear();
            foreach (KeyValuePair<ulong, Pending> kvp in m_Pending)
            {
                if (IsPresent(kvp.Key))
                {
                    m_Scratch.Add(kvp.Key);
                    MatchSocialSession.Instance?.Announce(
                        $"{kvp.Value.Entry.DisplayName} is back");
                }
                else if (now >= kvp.Value.Deadline)
                {
                    m_Scratch.Add(kvp.Key);
                    Resolve(match, kvp.Value.Entry, false);
                }
            }
            for (int i = 0; i < m_Scratch.Count; i++)
                m_Pending.Remove(m_Scratch[i]);

            // Checked again because a forfeit in Resolve can end the match during this Update.
            if (!match.MatchEnded)
                UpdatePause(match, now);
        }

        /// <summary>
        /// The pending entry with the earliest deadline drives the pause display. The pause is sent
        /// at once if play is not paused yet, then re-sent once a second with the time left; e.g. a
        /// deadline of 60 at time 45 sends 15 seconds.
        /// </summary>
        private void UpdatePause(FootballGameManager match, float now)
        {
            Pending next = null;
            foreach (Pending pending in m_Pending.Values)
                if (next == null || pending.Deadline < next.Deadline)
                    next = pending;

            if (next != null)
            {
                // A disconnect that happens during the resume countdown cancels the countdown.
                m_ResumeAt = -1f;
                if (!match.IsDisconnectPaused || now >= m_NextBroadcast)
                {
                    m_NextBroadcast = now + 1f;
                    match.ServerSetDisconnectPause(
                        true, next.Entry.DisplayName, next.Entry.Team,
                        next.Deadline - now);
                }
                return;
            }

            // With no one pending and no pause active, there is nothing to resume.
            if (!match.IsDisconnectPaused)
                return;
            // The countdown starts on the first frame with no pending players. m_NextBroadcast is
            // zeroed so the countdown is sent at once and then every half second; e.g. with
            // ResumeCountdownSeconds at 3, play resumes 3 seconds later.
            if (m_ResumeAt < 0f)
            {
                m_ResumeAt = now + ResumeCountdownSeconds;
                m_NextBroadcast = 0f;
            }
            if (now >= m_ResumeAt)
            {
                m_ResumeAt = -1f;
                match.ServerSetDisconnectPause(false);
            }
            else if (now >= m_NextBroadcast)
            {
                m_NextBroadcast = now + 0.5f;
                match.ServerSetDisconnectPause(
                    true, string.Empty, -1, m_ResumeAt - now, true);
            }
        }

        /// <summary>
        /// Counts only spawned players that are not bots, so a bot in the slot does not count as
        /// the player's return.
        /// </summary>
        private static bool IsPresent(ulong steamId)
        {
            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
            {
                if (player != null && player.IsSpawned &&
                    !player.IsBot && player.SteamIdValue == steamId)
                    return true;
            }
            return false;
        }

        private static void Resolve(FootballGameManager match,
            MatchRosterState.Entry entry, bool intentional)
        {
            if (match == null || match.MatchEnded)
                return;

            // Marked abandoned before the team checks, so Update does not queue this player again
            // even when the method returns early.
            MatchRosterState.MarkAbandoned(entry);
            // Team size is clamped to 1..3; a size of 1 always leads to a forfeit.
            int teamSize = Mathf.Clamp(PartySession.MatchmakingTeamSize, 1, 3);
            int team = entry.Team;
            string verb = intentional ? "left" : "did not return";
            if (team < 0 || team > 1)
                return;

            // Forfeits when the player was alone or no other spawned human remains on the team;
            // team 0 forfeits to 1 and team 1 to 0, and the announcement calls 0 RED and 1 BLUE.
            if (teamSize == 1 || !TeamHasOtherHumans(team, entry.SteamId))
            {
                int winner = team == 0 ? 1 : 0;
                MatchSocialSession.Instance?.Announce(
                    $"{entry.DisplayName} {verb} — {(winner == 0 ? "RED" : "BLUE")} wins by forfeit");
                match.ServerForfeit(winner);
                return;
            }

            ArenaBotManager manager = ArenaBotManager.EnsureExists();
            // Otherwise a bot takes the leaver's team and spawn slot.
            manager.ServerReplaceWithBot((ArenaTeam)team, entry.SpawnSlot);
            MatchSocialSession.Instance?.Announce(
                $"{entry.DisplayName} {verb} — a bot takes their place");
        }

        private static bool TeamHasOtherHumans(int team, ulong except)
        {
            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
            {
                if (player != null && player.IsSpawned && !player.IsBot &&
                    (int)player.Team == team &&
                    player.SteamIdValue != except)
                    return true;
            }
            return false;
        }

        private sealed class Pending
        {
            public MatchRosterState.Entry Entry;
            public float Deadline;
        }
    }
}

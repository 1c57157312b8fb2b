/*
 * Runs the social layer of a networked match on both server and clients. The server tracks rematch
 * votes, leave requests and chat. Every quarter second it builds a MatchFlowBroadcast with score,
 * readiness and per-player result rows, and sends it to all clients. Clients receive those states,
 * a periodic protocol hello and chat messages. Start registers the handlers on the network manager
 * found then, and OnDestroy removes them. Awake restores flow state from MatchSessionSnapshot
 * after host migration, and Update writes each new state back to that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Transporting;
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Awake makes the most recently awakened component the static Instance, and OnDestroy clears
    /// it only if it still points here.
    /// </summary>
    public class MatchSocialSession : MonoBehaviour
    {
        /// <summary>
        /// Copied into MatchRosterState.RejoinWindowSeconds in Awake, so changes made after Awake
        /// do not reach the roster.
        /// </summary>
        [Min(5f)] public float ReconnectReservationSeconds = 120f;
        /// <summary>
        /// Delay after the match ends before results count as shown; OnVote drops votes that arrive
        /// earlier.
        /// </summary>
        [Min(0f)] public float FinalWhistleSeconds = 2f;
        [Min(1f)] public float RematchCountdownSeconds = 3f;
        /// <summary>
        /// Object ids of players who voted for a rematch this round; cleared when the match ends
        /// and again when a rematch starts.
        /// </summary>
        readonly HashSet<int> m_Votes = new HashSet<int>();
        /// <summary>
        /// Per-connection chat rate limit keyed by ClientId; a connection's entry is forgotten on
        /// leave or disconnect.
        /// </summary>
        readonly MatchChatThrottle m_ChatTimes = new MatchChatThrottle();
        /// <summary>
        /// Result rows frozen when the match ends, including disconnected and abandoned players,
        /// and broadcast until the rematch starts.
        /// </summary>
        readonly List<MatchResultPlayer> m_FinalPlayers = new List<MatchResultPlayer>();
        /// <summary>
        /// Local mute lists: players with a Steam id are muted by that id, and those with id 0 by
        /// their network object id.
        /// </summary>
        readonly HashSet<ulong> m_Muted = new HashSet<ulong>();
        readonly HashSet<int> m_MutedGuests = new HashSet<int>();
        FishNet.Managing.NetworkManager m_Network;
        /// <summary>
        /// Next unscaled time Update may do work, so it runs at most every 0.25 seconds.
        /// </summary>
        float m_NextSync;
        float m_ResultsAt;
        /// <summary>
        /// Absolute unscaled time the rematch starts; 0 means no countdown is running.
        /// </summary>
        float m_CountdownAt;
        bool m_Ended;
        /// <summary>
        /// Set once the ranked decision is made, so m_Ranked and m_RankedMode stay fixed
        /// afterwards.
        /// </summary>
        bool m_RankLocked;
        bool m_Ranked;
        float m_NextHello;
        int m_RankedMode = 3;
        int m_Round = 1;
        /// <summary>
        /// Random id of 32 hex digits with no dashes. It is replaced by ConfigureDedicatedSession,
        /// by a restored snapshot, or by each state a client receives.
        /// </summary>
        string m_SessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Both stay -1 while unset: the time remote play was first seen and the time the last
        /// hello arrived.
        /// </summary>
        float m_RemoteSince = -1f;
        float m_LastHello = -1f;
        public static MatchSocialSession Instance { get; private set; }
        public MatchFlowBroadcast State { get; private set; }
        public event Action<MatchChatMessage> ChatReceived;
        public static event Action<MatchFlowBroadcast> StateUpdated;
        /// <summary>
        /// Must run before the server starts. It throws unless verified players are required, the
        /// id is non-blank and at most 128 characters, and no server is running.
        /// </summary>
        public void ConfigureDedicatedSession(string matchId)
        {
            if (!VerifiedServerPlayers.Required || string.IsNullOrWhiteSpace(matchId) || matchId.Length > 128 ||
                InstanceFinder.IsServerStarted) throw new InvalidOperationException("Configure the allocated session before starting a dedicated server.");
            m_SessionId = matchId;
        }
        void Awake()
        {
            Instance = this;
            MatchRosterState.RejoinWindowSeconds = ReconnectReservationSeconds;
            // After host migration the new host continues the previous round, session and ranked
            // settings, and locks ranking so it is not decided again.
            if (MatchSessionSnapshot.HostMigrationActive && MatchSessionSnapshot.Flow.Players != null)
            {
                State = MatchSessionSnapshot.Flow;
                m_Round = State.Round;
                m_SessionId = State.SessionId;
                m_RankLocked = true;
                m_Ranked = State.Ranked;
                m_RankedMode = State.RankedMode;
            }
        }
        void Start()
        {
            m_Network = InstanceFinder.NetworkManager;
            // Without a network manager nothing is registered, and Update returns at once.
            if (m_Network == null) return;
            m_Network.ServerManager.RegisterBroadcast<RematchRequest>(OnVote);
            m_Network.ServerManager.RegisterBroadcast<MatchLeaveRequest>(OnLeave);
            m_Network.ServerManager.RegisterBroadcast<MatchChatRequest>(OnChat);
            m_Network.ClientManager.RegisterBroadcast<MatchFlowBroadcast>(OnState);
            m_Network.ClientManager.RegisterBroadcast<MatchProtocolHello>(OnHello);
            m_Network.ClientManager.RegisterBroadcast<MatchChatMessage>(OnMessage);
        }
        void OnDestroy()
        {
            // Another instance may already have replaced this one, so Instance is cleared only
            // when it still points here.
            if (Instance == this) Instance = null;
            if (m_Network == null) return;
            m_Network.ServerManager.UnregisterBroadcast<RematchRequest>(OnVote);
            m_Network.ServerManager.UnregisterBroadcast<MatchLeaveRequest>(OnLeave);
            m_Network.ServerManager.UnregisterBroadcast<MatchChatRequest>(OnChat);
            m_Network.ClientManager.UnregisterBroadcast<MatchFlowBroadcast>(OnState);
            m_Network.ClientManager.UnregisterBroadcast<MatchProtocolHello>(OnHello);
            m_Network.ClientManager.UnregisterBroadcast<MatchChatMessage>(OnMessage);
            // Clears the panel flags so the results and chat UI are not left marked open once this
            // object is gone.
            MatchUiState.ResultsOpen = false; MatchUiState.ChatOpen = false;
        }
        /// <summary>
        /// Maps a connection to its spawned human player outside the party lobby. It returns null
        /// for anything else, which makes each server handler ignore the request.
        /// </summary>
        static NetworkPlayer Sender(NetworkConnection connection)
        {
            return NetworkPlayer.ActivePlayers.FirstOrDefault(p => p != null && p.IsSpawned && !p.IsBot &&
                !p.IsPartyLobbyMode && p.Owner == connection);
        }
        void OnHello(MatchProtocolHello hello, Channel channel)
        {
            // A host runs the server itself, so only remote clients take part in the protocol
            // check.
            if (m_Network.IsServerStarted) return;
            m_LastHello = Time.unscaledTime;
            string warning = hello.Version == MatchProtocol.Version ? ""
                : string.Format("Server build is out of date (protocol {0}, this game {1}). Scoreboard and match info may be wrong.",
                    hello.Version, MatchProtocol.Version);
            // Logs only when the warning text changes, so the hello repeated every four seconds
            // does not log again; a matching version clears the warning.
            if (warning != MatchProtocol.Warning && warning.Length > 0)
                Debug.LogWarning("[PitchFire] " + warning + " Server build: " + hello.Build);
            MatchProtocol.Warning = warning;
        }
        void UpdateProtocolCheck()
        {
            // Only a remote client in a started match checks; in any other case the timers and the
            // warning reset.
            if (!m_Network.IsClientStarted || m_Network.IsServerStarted || !PartySession.MatchStarted)
            {
                m_RemoteSince = -1f; m_LastHello = -1f; MatchProtocol.Warning = "";
                return;
            }
            if (m_RemoteSince < 0f) m_RemoteSince = Time.unscaledTime;
            // Warns once if no hello has come 12 seconds after remote play began. For example,
            // remote since 100.0 with no hello by the 112.25 tick sets the warning.
            if (m_LastHello < 0f && Time.unscaledTime - m_RemoteSince > 12f && MatchProtocol.Warning.Length == 0)
            {
                MatchProtocol.Warning = "Server build is out of date (no protocol check). Scoreboard and match info may be missing; deploy the matching server build.";
                Debug.LogWarning("[PitchFire] " + MatchProtocol.Warning);
            }
        }
        void Update()
        {
            if (m_Network == null || Time.unscaledTime < m_NextSync) return;
            m_NextSync = Time.unscaledTime + 0.25f;
            UpdateProtocolCheck();
            // The hello goes out every 4 seconds, before the server-only return below.
            if (m_Network.IsServerStarted && Time.unscaledTime >= m_NextHello)
            {
                m_NextHello = Time.unscaledTime + 4f;
                m_Network.ServerManager.Broadcast(new MatchProtocolHello
                {
                    Version = MatchProtocol.Version,
                    Build = Application.version
                });
            }
            // Runs on clients too, before the server-only part.
            MatchRosterState.RememberAllActivePlayers();
            if (!m_Network.IsServerStarted) return;
            var game = FootballGameManager.Instance;
            if (game == null) return;
            MatchRosterState.PruneExpired();
            var players = NetworkPlayer.ActivePlayers.Where(p => p != null && p.IsSpawned &&
                !p.IsPartyLobbyMode && p.HasAssignedTeam).ToArray();
            // Ranking is decided once, when enough teamed players are present. Team size is
            // clamped to 1..3, so a size of 5 needs 6 players. The match is ranked only for
            // matchmaking outside practice, with every player human and holding a Steam id.
            if (!m_RankLocked && players.Length >= Mathf.Clamp(PartySession.MatchmakingTeamSize, 1, 3) * 2)
            {
                m_RankLocked = true;
                m_Ranked = PartySession.StartedFromMatchmaking && !PracticeSession.IsActive &&
                    players.All(p => !p.IsBot && p.SteamIdValue != 0UL);
                m_RankedMode = Mathf.Clamp(PartySession.MatchmakingTeamSize, 1, 3);
            }
            // Copied so the counts below all work from one fixed list of disconnected
            // reservations.
            var reservations = MatchRosterState.Disconnected.ToArray();
            // Runs once per match end. If the last state already ended with rows, such as one
            // restored after host migration, those rows are kept; otherwise live players are used.
            // Disconnected and abandoned roster entries not yet present by Steam id are then
            // appended, with abandoned ones flagged.
            if (game.MatchEnded && !m_Ended)
            {
                m_Ended = true; m_ResultsAt = Time.unscaledTime + FinalWhistleSeconds; m_Votes.Clear();
                m_FinalPlayers.Clear();
                m_FinalPlayers.AddRange(State.Ended && State.Players != null ? State.Players : players.Select(Result));
                foreach (var entry in MatchRosterState.Disconnected)
                    if (!m_FinalPlayers.Any(p => p.SteamId == entry.SteamId)) m_FinalPlayers.Add(Result(entry));
                foreach (var entry in MatchRosterState.Abandoned)
                    if (!m_FinalPlayers.Any(p => p.SteamId == entry.SteamId))
                    {
                        var row = Result(entry);
                        row.Abandoned = true;
                        m_FinalPlayers.Add(row);
                    }
            }
            MatchResultPlayer[] rows;
            // A bot holding the team and spawn slot of a disconnected player's reservation counts
            // neither as ready nor in the total.
            bool Reserved(NetworkPlayer p) => p.IsBot && reservations.Any(e => e.Team == (int)p.Team && e.SpawnSlot == p.SpawnSlot);
            int ready = players.Count(p => !Reserved(p) && (p.IsBot || m_Votes.Contains(p.ObjectId)));
            // Total adds each reservation whose player is not back in the match. For example, with
            // three humans and a bot filling one reserved slot, the bot is excluded and the
            // reservation added, so total is 4 and ready counts only humans who voted.
            int total = players.Count(p => !Reserved(p)) + reservations.Count(e =>
                !players.Any(p => !p.IsBot && p.SteamIdValue == e.SteamId));
            // The countdown is only allowed once the match has ended and the results delay has
            // passed; the rules also receive the human player count.
            m_CountdownAt = MatchFlowRules.Countdown(Time.unscaledTime, m_CountdownAt, RematchCountdownSeconds, m_Ended && Time.unscaledTime >= m_ResultsAt,
                ready, total, players.Count(p => !p.IsBot));
            // When the countdown time arrives, the round advances and votes, frozen rows and the
            // end flag reset before the game restarts. The next state therefore shows live rows.
            if (m_CountdownAt > 0f && Time.unscaledTime >= m_CountdownAt)
            {
                m_Round++; m_Votes.Clear(); m_FinalPlayers.Clear(); m_CountdownAt = 0f; m_Ended = false;
                game.ServerStartRematch();
            }
            // Rows are matched back to live players by Steam id, or by object id when there is
            // none. A matched row takes the player's current object id, so Ready and the vote
            // lookup use the id the player has now.
            rows = m_Ended ? m_FinalPlayers.ToArray() : players.Select(Result).ToArray();
            for (int i = 0; i < rows.Length; i++)
            {
                var p = players.FirstOrDefault(candidate => rows[i].SteamId != 0UL ? candidate.SteamIdValue == rows[i].SteamId : candidate.ObjectId == rows[i].ObjectId);
                rows[i].Connected = p != null;
                // Ping is -1 for bots, absent players, or when no diagnostics instance exists.
                rows[i].PingMilliseconds = p == null || p.IsBot ? -1 : MatchNetworkDiagnostics.Instance?.PingFor(p.Owner) ?? -1;
                if (p != null) rows[i].ObjectId = p.ObjectId;
                rows[i].Ready = p != null && (p.IsBot || m_Votes.Contains(p.ObjectId));
            }
            // Ranked also needs rank configuration enabled at broadcast time. ResultsDelay and
            // Countdown are remaining seconds and never negative, and Countdown is 0 when no
            // countdown runs.
            var result = new MatchFlowBroadcast
            {
                SessionId = m_SessionId,
                Round = m_Round,
                Red = game.RedScore,
                Blue = game.BlueScore,
                Winner = game.WinningTeam,
                Ranked = m_Ranked && RankConfiguration.Instance?.Enabled == true,
                RankedMode = m_RankedMode,
                Ended = game.MatchEnded,
                Forfeit = game.WonByForfeit,
                Ready = ready,
                Total = total,
                ResultsDelay = Mathf.Max(0f, m_ResultsAt - Time.unscaledTime),
                Countdown = m_CountdownAt > 0f ? Mathf.Max(0f, m_CountdownAt - Time.unscaledTime) : 0f,
                Players = rows
            };
            // The snapshot feeds Awake after host migration. StateUpdated is raised here because
            // OnState returns early on a host.
            State = result;
            MatchSessionSnapshot.Flow = State;
            m_Network.ServerManager.Broadcast(State);
            StateUpdated?.Invoke(result);
        }
        static MatchResultPlayer Result(NetworkPlayer p) => new MatchResultPlayer
        {
            SteamId = p.SteamIdValue, ObjectId = p.ObjectId, Name = p.DisplayName, Team = (int)p.Team, Goals = p.Goals,
            Assists = p.Assists, Kills = p.Kills, Deaths = p.Deaths, Saves = p.Saves, Bot = p.IsBot, Connected = true
        };
        static MatchResultPlayer Result(MatchRosterState.Entry p) => new MatchResultPlayer
        {
            SteamId = p.SteamId, ObjectId = -1, Name = p.DisplayName, Team = p.Team,
            Goals = p.Goals, Assists = p.Assists, Kills = p.Kills, Deaths = p.Deaths, Saves = p.Saves
        };
        void OnState(MatchFlowBroadcast message, Channel channel)
        {
            if (m_Network.IsServerStarted) return;
            // Older rounds are dropped so a late packet cannot roll back a rematch.
            if (message.Round < State.Round) return;
            // A State.Round of 0 means no earlier state, so the first state received is not
            // treated as a new match.
            bool nextMatch = State.Round > 0 && message.Round > State.Round;
            State = message; m_Round = message.Round; m_SessionId = message.SessionId;
            MatchSessionSnapshot.Flow = message;
            if (nextMatch)
            {
                PartySession.NotifyRematchStarted();
                GoalReplayDirector.Instance?.ResetForNewMatch();
            }
            StateUpdated?.Invoke(message);
        }
        /// <summary>
        /// Only while the shown state has ended; it sends the current round so the server ignores
        /// the vote once the round moves on.
        /// </summary>
        public void VoteRematch()
        {
            if (m_Network != null && State.Ended)
                m_Network.ClientManager.Broadcast(new RematchRequest { Round = State.Round });
        }
        public void PlayerDisconnected(NetworkPlayer player)
        {
            if (player == null) return;
            m_Votes.Remove(player.ObjectId);
            // Any disconnect cancels a running countdown, and setting it to 0 hands the decision
            // back to MatchFlowRules on the next Update.
            m_CountdownAt = 0f;
            if (player.Owner != null) m_ChatTimes.Forget(player.Owner.ClientId);
        }
        public void RequestLeave()
        {
            m_Network?.ClientManager.Broadcast(new MatchLeaveRequest());
        }
        void OnLeave(NetworkConnection connection, MatchLeaveRequest request, Channel channel)
        {
            var player = Sender(connection);
            if (player == null) return;
            MatchRosterState.MarkLeaving(player.SteamIdValue);
            m_ChatTimes.Forget(connection.ClientId);
            Announce(player.DisplayName + " left the match");
        }
        void OnVote(NetworkConnection connection, RematchRequest message, Channel channel)
        {
            var player = Sender(connection);
            // Votes count only from a known player, after the match ended, for the current round,
            // and once the results delay has passed; the set absorbs duplicate votes.
            if (player == null || !m_Ended || message.Round != m_Round || Time.unscaledTime < m_ResultsAt) return;
            m_Votes.Add(player.ObjectId);
        }
        public bool IsMuted(ulong id, int objectId)
        {
            // Mutes are local and only filter messages this client receives in OnMessage.
            return id == 0UL ? m_MutedGuests.Contains(objectId) : m_Muted.Contains(id);
        }
        public void ToggleMute(ulong id, int objectId)
        {
            if (id != 0UL)
            {
                // Remove returns false when the id was absent, so one call either unmutes or
                // mutes.
                if (!m_Muted.Remove(id)) m_Muted.Add(id);
            }
            else if (!m_MutedGuests.Remove(objectId)) m_MutedGuests.Add(objectId);
        }
        public void SendChat(string text, bool teamOnly)
        {
            if (m_Network != null && !string.IsNullOrWhiteSpace(text))
                m_Network.ClientManager.Broadcast(new MatchChatRequest { Text = Clean(text), TeamOnly = teamOnly });
        }
        /// <summary>
        /// Keeps the first 180 characters, then drops control characters and angle brackets and
        /// trims. For example, a 200-character line comes back at 180 characters or fewer.
        /// </summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return new string(text.Take(180).Where(c => !char.IsControl(c) && c != '<' && c != '>').ToArray()).Trim();
        }
        void OnChat(NetworkConnection connection, MatchChatRequest request, Channel channel)
        {
            var sender = Sender(connection);
            // Raw text over 180 characters is rejected rather than cut, and the server cleans the
            // text again whatever the client sent.
            if (sender == null || request.Text == null || request.Text.Length > 180) return;
            string text = Clean(request.Text);
            if (text.Length == 0) return;
            // The rate limit is checked only after cleaning, so messages that clean to empty do
            // not use up a slot.
            if (!m_ChatTimes.TryAccept(connection.ClientId, Time.unscaledTimeAsDouble)) return;
            var message = new MatchChatMessage
            {
                SteamId = sender.SteamIdValue, ObjectId = sender.ObjectId, Name = Clean(sender.DisplayName),
                Team = (int)sender.Team, Text = text, TeamOnly = request.TeamOnly
            };
            // Each message goes to every spawned human with an active connection. Team-only
            // messages skip other teams, and the sender also receives a copy.
            foreach (var player in NetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned || player.IsBot || player.Owner == null || !player.Owner.IsActive) continue;
                if (request.TeamOnly && player.Team != sender.Team) continue;
                m_Network.ServerManager.Broadcast(player.Owner, message);
            }
        }
        public void Announce(string text)
        {
            // Server only; OnMessage lets system messages through even when muted.
            if (m_Network != null && m_Network.IsServerStarted)
                m_Network.ServerManager.Broadcast(new MatchChatMessage { Text = Clean(text), Name = "MATCH", System = true });
        }
        void OnMessage(MatchChatMessage message, Channel channel)
        {
            if (!message.System && IsMuted(message.SteamId, message.ObjectId)) return;
            ChatReceived?.Invoke(message);
        }
    }
}

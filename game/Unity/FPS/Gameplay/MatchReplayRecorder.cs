/*
 * Records a server-side match replay as numbered JSON chunks. Each frame, Update checks whether
 * recording applies and builds a match id; when the id changes, the old recording is flushed as
 * final and a new one begins. Sample appends ball and player rows and derives kill, death, touch
 * and goal events by comparing against the previous sample, while shot and suspicion events arrive
 * through static NetworkPlayer events. Flush wraps the roster, frames and events into one
 * document, gzips and base64-encodes it, and raises ChunkReady. An m_Seq of -1 marks a finished
 * match and blocks further appends until a new id begins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using FishNet;
using FishNet.Managing.Server;
using FishNet.Object;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    // Samples the server's authoritative state at 10 Hz and hands compressed chunks to listeners.
    // The sample loop writes into reusable StringBuilders.
    public sealed class MatchReplayRecorder : MonoBehaviour
    {
        /// <summary>
        /// Data holds base64 text of gzipped JSON. DurationMs is milliseconds since match start at
        /// flush time, not the chunk's own length.
        /// </summary>
        public readonly struct Chunk
        {
            public readonly string MatchId;
            public readonly string Data;
            public readonly int Seq;
            public readonly int DurationMs;
            public readonly bool Final;
            public Chunk(string matchId, int seq, string data, bool final, int durationMs)
            { MatchId = matchId; Seq = seq; Data = data; Final = final; DurationMs = durationMs; }
        }

        public static MatchReplayRecorder Instance { get; private set; }
        /// <summary>
        /// Raised synchronously inside Flush; exceptions from listeners are logged and do not stop
        /// recording.
        /// </summary>
        public static event Action<Chunk> ChunkReady;

        public const float SampleInterval = 0.1f;
        public const float ChunkSeconds = 30f;

        /// <summary>
        /// Empty means no match is being recorded.
        /// </summary>
        private string m_MatchId = "";
        /// <summary>
        /// Number of the next chunk; -1 once the final chunk has been sent.
        /// </summary>
        private int m_Seq;
        private float m_MatchStart;
        private float m_ChunkStart;
        private float m_NextSample;
        private int m_LastToucher = -1;
        /// <summary>
        /// Last seen scores, compared each sample to detect goals.
        /// </summary>
        private int m_Red;
        private int m_Blue;
        private FootballBall m_Ball;
        private readonly StringBuilder m_Frames = new StringBuilder(64 * 1024);
        private readonly StringBuilder m_Events = new StringBuilder(8 * 1024);
        /// <summary>
        /// Last kill count and dead flag per ObjectId, so kills and deaths are emitted only on a
        /// change.
        /// </summary>
        private readonly Dictionary<int, (int kills, bool dead)> m_Known = new Dictionary<int, (int, bool)>();
        /// <summary>
        /// One JSON object per ObjectId, rewritten each sample and cleared only in Begin, so every
        /// chunk repeats all players seen so far in the match.
        /// </summary>
        private readonly Dictionary<int, string> m_Roster = new Dictionary<int, string>();
        private float m_NextBallLookup;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Instance != null) return;
            GameObject go = new GameObject("Match replay recorder");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<MatchReplayRecorder>();
        }

        private void OnEnable()
        {
            NetworkPlayer.ServerShotAccepted += OnShot;
            NetworkPlayer.ServerSuspicion += OnSuspicion;
        }
        private void OnDisable()
        {
            NetworkPlayer.ServerShotAccepted -= OnShot;
            NetworkPlayer.ServerSuspicion -= OnSuspicion;
            // Disabling the component ends any current recording with a final chunk.
            Flush(true);
        }

        private static bool ShouldRecord(out MatchFlowBroadcast state)
        {
            state = MatchSocialSession.Instance != null ? MatchSocialSession.Instance.State : default;
            // Records only on a started server, outside practice, with a game manager present, a
            // session id and a round of at least 1.
            return InstanceFinder.IsServerStarted && !PracticeSession.IsActive &&
                FootballGameManager.Instance != null && !string.IsNullOrEmpty(state.SessionId) &&
                state.Round >= 1;
        }

        private void Update()
        {
            MatchFlowBroadcast state;
            string id = ShouldRecord(out state) ? MatchIdentity.Format(state) : "";
            // A new id, or losing the recording conditions, closes the previous match with a final
            // chunk before anything else happens.
            if (id != m_MatchId)
            {
                Flush(true);
                if (!string.IsNullOrEmpty(id)) Begin(id, state);
                else m_MatchId = "";
            }
            if (string.IsNullOrEmpty(m_MatchId)) return;

            float now = Time.unscaledTime;
            if (now >= m_NextSample)
            {
                m_NextSample = now + SampleInterval;
                Sample(state);
            }
            // After the final flush, m_MatchId keeps the same id so the next frame does not begin
            // the ended match again, and m_Seq of -1 blocks samples and events.
            if (state.Ended)
            {
                Flush(true); m_MatchId = id; m_Seq = -1;
                return;
            }
            // Emits a non-final chunk every 30 seconds of unscaled time.
            if (now - m_ChunkStart >= ChunkSeconds) Flush(false);
        }

        private void Begin(string matchId, MatchFlowBroadcast state)
        {
            m_MatchId = matchId; m_Seq = 0;
            m_MatchStart = m_ChunkStart = Time.unscaledTime;
            // Zero makes the first sample run in the same Update that called Begin.
            m_NextSample = 0f;
            m_Red = state.Red; m_Blue = state.Blue; m_LastToucher = -1;
            m_Known.Clear(); m_Roster.Clear();
            m_Frames.Clear(); m_Events.Clear();
        }

        private int Ms => Mathf.RoundToInt((Time.unscaledTime - m_MatchStart) * 1000f);
        /// <summary>
        /// Metres to whole centimetres; for example, 1.234 becomes 123.
        /// </summary>
        private static int Cm(float v) => Mathf.RoundToInt(v * 100f);
        /// <summary>
        /// Wraps to −180..180 and then counts tenths of a degree; for example, 350° becomes −10°,
        /// recorded as −100.
        /// </summary>
        private static int Deci(float degrees) => Mathf.RoundToInt(Mathf.DeltaAngle(0f, degrees) * 10f);

        private void Sample(MatchFlowBroadcast state)
        {
            if (m_Seq < 0) return;
            int t = Ms;
            // While no ball is known, it is looked up at most every two seconds, and the frame
            // records it at the origin.
            if (m_Ball == null && Time.unscaledTime >= m_NextBallLookup)
            {
                m_NextBallLookup = Time.unscaledTime + 2f;
                m_Ball = FindFirstObjectByType<FootballBall>();
            }
            Vector3 bp = m_Ball != null ? m_Ball.transform.position : Vector3.zero;

            // A frame is [t,ballX,ballY,ballZ,player…], where each player is
            // [id,x,y,z,yaw,pitch,health,flags].
            if (m_Frames.Length > 0) m_Frames.Append(',');
            m_Frames.Append('[').Append(t).Append(',').Append(Cm(bp.x)).Append(',').Append(Cm(bp.y)).Append(',').Append(Cm(bp.z));

            var players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                NetworkPlayer player = players[i];
                if (player == null || !player.IsSpawned || player.IsPartyLobbyMode || !player.HasAssignedTeam) continue;
                int id = player.ObjectId;
                RememberRoster(player);
                Vector3 p = player.transform.position;
                // Bit 1 is dead, bit 2 crouched and bit 4 not grounded; a dead player in the air
                // gives 5.
                int flags = (player.IsDead ? 1 : 0) | (player.IsCrouched ? 2 : 0) | (player.AnimGrounded ? 0 : 4);
                m_Frames.Append(",[").Append(id).Append(',').Append(Cm(p.x)).Append(',').Append(Cm(p.y)).Append(',').Append(Cm(p.z))
                    .Append(',').Append(Deci(player.transform.eulerAngles.y)).Append(',').Append(Deci(player.LookPitch))
                    .Append(',').Append(Mathf.RoundToInt(player.SyncedHealth)).Append(',').Append(flags).Append(']');

                bool dead = player.IsDead;
                // No event is emitted the first time a player is seen, only on later changes.
                if (m_Known.TryGetValue(id, out var prev))
                {
                    if (player.Kills > prev.kills) Event(t, "kill", id);
                    if (dead && !prev.dead) Event(t, "death", id);
                }
                m_Known[id] = (player.Kills, dead);
            }
            m_Frames.Append(']');

            // A touch event is written only when the last toucher changes to a non-negative id.
            if (m_Ball != null && m_Ball.LastToucherObjectId != m_LastToucher)
            {
                m_LastToucher = m_Ball.LastToucherObjectId;
                if (m_LastToucher >= 0) Event(t, "touch", m_LastToucher);
            }
            if (state.Red != m_Red || state.Blue != m_Blue)
            {
                // Side is 0 when red's score rose and 1 otherwise. The goal row is
                // [t,"goal",side,lastToucher,red,blue].
                int side = state.Red > m_Red ? 0 : 1;
                m_Red = state.Red; m_Blue = state.Blue;
                BeginEvent(m_Events).Append(t).Append(",\"goal\",").Append(side).Append(',').Append(m_LastToucher).Append(',').Append(m_Red).Append(',').Append(m_Blue).Append(']');
            }
        }

        private void RememberRoster(NetworkPlayer p)
        {
            int id = p.ObjectId;
            // Bots get an empty steam string; the name is escaped through Quote.
            string row = "{\"id\":" + id + ",\"name\":" + Quote(p.DisplayName) +
                ",\"steam\":\"" + (p.IsBot ? "" : p.SteamIdValue.ToString(CultureInfo.InvariantCulture)) + "\"" +
                ",\"team\":" + ((int)p.Team) + ",\"bot\":" + (p.IsBot ? "true" : "false") + "}";
            m_Roster[id] = row;
        }

        private StringBuilder BeginEvent(StringBuilder events)
        {
            if (events.Length > 0) events.Append(',');
            return events.Append('[');
        }
        private void Event(int t, string kind, int id)
        { BeginEvent(m_Events).Append(t).Append(",\"").Append(kind).Append("\",").Append(id).Append(']'); }

        /// <summary>
        /// The direction is normalized and stored in thousandths, so (0, 0.6, 0.8) becomes
        /// 0,600,800.
        /// </summary>
        private void OnShot(NetworkPlayer player, int weapon, Vector3 origin, Vector3 direction)
        {
            if (string.IsNullOrEmpty(m_MatchId) || m_Seq < 0 || player == null) return;
            Vector3 d = direction.normalized;
            BeginEvent(m_Events).Append(Ms).Append(",\"shot\",").Append(player.ObjectId).Append(',').Append(weapon)
                .Append(',').Append(Cm(origin.x)).Append(',').Append(Cm(origin.y)).Append(',').Append(Cm(origin.z))
                .Append(',').Append(Mathf.RoundToInt(d.x * 1000f)).Append(',').Append(Mathf.RoundToInt(d.y * 1000f))
                .Append(',').Append(Mathf.RoundToInt(d.z * 1000f)).Append(']');
        }
        private void OnSuspicion(NetworkPlayer player, string reason)
        {
            if (string.IsNullOrEmpty(m_MatchId) || m_Seq < 0 || player == null) return;
            BeginEvent(m_Events).Append(Ms).Append(",\"flag\",").Append(player.ObjectId).Append(',').Append(Quote(reason)).Append(']');
        }

        private void Flush(bool final)
        {
            if (string.IsNullOrEmpty(m_MatchId) || m_Seq < 0) return;
            // An empty non-final chunk is skipped and its 30-second timer restarted; a final chunk
            // is always emitted, even when empty.
            if (m_Frames.Length == 0 && m_Events.Length == 0 && !final)
            {
                m_ChunkStart = Time.unscaledTime;
                return;
            }

            var json = new StringBuilder(m_Frames.Length + m_Events.Length + 512);
            // Layout: {"v":1,"matchId","seq","interval","roster":[…],"frames":[…],"events":[…]},
            // with an interval of 100 ms.
            json.Append("{\"v\":1,\"matchId\":").Append(Quote(m_MatchId)).Append(",\"seq\":").Append(m_Seq)
                .Append(",\"interval\":").Append(Mathf.RoundToInt(SampleInterval * 1000))
                .Append(",\"roster\":[").Append(string.Join(",", m_Roster.Values)).Append("],\"frames\":[")
                .Append(m_Frames).Append("],\"events\":[").Append(m_Events).Append("]}");
            string data = Compress(json.ToString());

            int duration = Ms;
            var chunk = new Chunk(m_MatchId, m_Seq, data, final, duration);
            // Buffers are cleared only after the document has been built from them.
            m_Seq++; m_Frames.Clear(); m_Events.Clear();
            m_ChunkStart = Time.unscaledTime;
            try { ChunkReady?.Invoke(chunk); } catch (Exception e) { Debug.LogException(e); }
            // Set after the listeners run, so they still see the chunk's real sequence number.
            if (final) m_Seq = -1;
        }

        private static string Compress(string json)
        {
            byte[] raw = Encoding.UTF8.GetBytes(json);
            using (var stream = new MemoryStream(raw.Length / 4 + 64))
            {
                // The MemoryStream stays open so it can be read after disposing the GZipStream
                // writes the gzip trailer. GetBuffer with Length encodes only the written bytes.
                using (var gzip = new GZipStream(stream, CompressionLevel.Optimal, true))
                    gzip.Write(raw, 0, raw.Length);
                return Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        private static string Quote(string value)
        {
            var sb = new StringBuilder(value.Length + 2).Append('"');
            foreach (char c in value)
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            return sb.Append('"').ToString();
        }
    }
}

/*
 * Keeps one persistent diagnostics component that measures round-trip times and combat counters
 * over FishNet broadcasts and formats them as overlay text and saved JSON reports. On the server,
 * the post-tick hook runs one telemetry round every two seconds. Each round sends each
 * authenticated client a ping probe and that client's combat sample, and sends all clients a
 * server performance sample. Clients echo probes back and keep whatever samples arrive. Ping state
 * is kept per client id in samples and combat counters in combat; gameplay calls fill both, and
 * entries for departed clients are pruned. Update must first find the NetworkManager and register
 * the handlers before any telemetry flows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public sealed class MatchNetworkDiagnostics : MonoBehaviour
    {
        /// <summary>
        /// Set by Boot; OnDestroy clears it only while it still points at the component being
        /// destroyed.
        /// </summary>
        public static MatchNetworkDiagnostics Instance { get; private set; }
        public string ServerSummary
        {
            get
            {
                // The text counts as stale once six seconds pass without a server sample, which is
                // about three missed two-second rounds. A process with no started client shows the
                // waiting text even while it computes samples itself.
                if (network == null || !network.IsClientStarted || Time.realtimeSinceStartupAsDouble - lastServerSample >= 6)
                    return "Server telemetry: waiting / unavailable";
                // ManagedMegabytes comes from integer division, so it is rounded down; for
                // example, 157,286,400 bytes shows as 150.
                return $"Server frame: {server.FrameMilliseconds:0.0} ms\nTick rate: {server.TickRate} Hz   Connections: {server.Connections}\nServer managed memory: {server.ManagedMegabytes} MB";
            }
        }
        public int LocalShots { get; private set; }
        public int LocalBallVisualHits { get; private set; }
        public int LocalBodyRequests { get; private set; }
        public int MovementCorrections { get; private set; }
        /// <summary>
        /// Holds only the distance of the most recent correction, not a maximum.
        /// </summary>
        public float LastMovementCorrection { get; private set; }
        public int BallSnapshots { get; private set; }
        /// <summary>
        /// Largest time between two consecutive BallSnapshot calls since the last
        /// ResetBallObservation.
        /// </summary>
        public float BallSnapshotGapMaxMs { get; private set; }
        public float BallTargetGapMaxMeters { get; private set; }
        public string CombatSummary
        {
            get
            {
                // The age check here is a strict greater-than, unlike the greater-or-equal check
                // in ServerSummary.
                if (network == null || !network.IsClientStarted || Time.realtimeSinceStartupAsDouble - lastCombat > 6)
                    return "Combat telemetry: waiting / stale";
                // The server/accepted/rejected figures come from the server's combat entry for
                // this client, while LocalShots is counted on the client. A gap between local and
                // server counts therefore shows shots the server never recorded. The minimum RTT
                // reads -1 until the first echo has been measured.
                return $"Echo RTT raw/min/max: {clientCombat.RawRtt}/{clientCombat.MinRtt}/{clientCombat.MaxRtt} ms\n" +
                       $"RTT variation: {clientCombat.Jitter:0.0} ms | unanswered probes: {clientCombat.UnansweredProbes}\n" +
                       $"Shots local/server/accepted/rejected: {LocalShots}/{clientCombat.Received}/{clientCombat.Accepted}/{clientCombat.Rejected}\n" +
                       $"Last rejection: {clientCombat.LastRejection} | sequence: {clientCombat.LastSequence}\n" +
                       $"Ball visual contacts: {LocalBallVisualHits} | impulses/suppressed: {clientCombat.BallImpulses}/{clientCombat.BallSuppressed}\n" +
                       $"Rewound projectile hits: {clientCombat.RewoundHits}\n" +
                       $"Body requested/accepted: {clientCombat.BodyRequests}/{clientCombat.BodyAccepted}\n" +
                       $"Body rejected distance/state: {clientCombat.BodyDistanceRejected}/{clientCombat.BodyStateRejected}\n" +
                       $"Ball snapshots: {BallSnapshots} | max gap: {BallSnapshotGapMaxMs:0} ms\nMax received target-to-render gap: {BallTargetGapMaxMeters:0.00} m\nPlayer corrections: {MovementCorrections} | last: {LastMovementCorrection:0.00} m";
            }
        }

        public static bool OverlayVisible { get; set; }
        /// <summary>
        /// Server-side combat counters keyed by ClientId. Every update reads the entry through
        /// CombatFor, changes it and stores it back under the same id.
        /// </summary>
        private readonly Dictionary<int, CombatDiagnosticSample> combat = new Dictionary<int, CombatDiagnosticSample>();
        /// <summary>
        /// Server-side ping state keyed by ClientId. Sample is a class, so OnEcho changes entries
        /// in place without storing them back.
        /// </summary>
        private readonly Dictionary<int, Sample> samples = new Dictionary<int, Sample>();
        /// <summary>
        /// Reused scratch list, so ids are removed only after enumeration of the dictionaries
        /// finishes; removing during enumeration would throw.
        /// </summary>
        private readonly List<int> stale = new List<int>();
        private NetworkManager network;
        /// <summary>
        /// Realtime at which the next two-second telemetry round may run.
        /// </summary>
        private double nextProbe;
        /// <summary>
        /// One counter shared by all clients, so each probe carries a value never used before and
        /// an echo of an older probe fails the match in OnEcho.
        /// </summary>
        private uint sequence;
        /// <summary>
        /// frameSum and frames accumulate unscaled frame time and are reset each round, so the
        /// average covers about two seconds; for example, 120 frames totalling 2.0 s gives 16.7 ms.
        /// </summary>
        private float frameSum;
        private int frames;
        private ServerPerformanceSample server;
        private CombatDiagnosticSample clientCombat;
        private double lastServerSample;
        private double lastCombat;
        /// <summary>
        /// Client state from the previous frame, used to detect the moment of disconnect.
        /// </summary>
        private bool wasConnected;
        /// <summary>
        /// Zero means no ball snapshot has been seen since the last reset.
        /// </summary>
        private double lastBallSnapshot;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            if (Instance != null) return;
            var go = new GameObject("Match network diagnostics");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<MatchNetworkDiagnostics>();
        }

        /// <summary>
        /// Returns the smoothed ping, or -1 for an inactive connection, an unknown client or no
        /// echo within six seconds. Only the server fills samples, so clients always get -1.
        /// </summary>
        public int PingFor(NetworkConnection connection)
        {
            if (connection == null || !connection.IsActive) return -1;
            if (!samples.TryGetValue(connection.ClientId, out Sample sample) ||
                Time.realtimeSinceStartupAsDouble - sample.Received >= 6) return -1;
            return sample.Ping;
        }

        void Update()
        {
            // The NetworkManager may not exist yet when Boot runs, so Update retries each frame
            // and registers the handlers only once, on the first frame it is found.
            if (network == null)
            {
                network = InstanceFinder.NetworkManager;
                if (network == null) return;
                network.ServerManager.RegisterBroadcast<MatchPingProbe>(OnEcho, true);
                network.ClientManager.RegisterBroadcast<MatchPingProbe>(OnProbe);
                network.ClientManager.RegisterBroadcast<ServerPerformanceSample>(OnPerformance);
                network.ClientManager.RegisterBroadcast<CombatDiagnosticSample>(OnCombatSample);
                // Telemetry is driven by network ticks, but its two-second throttle uses realtime
                // inside SendTelemetry.
                network.TimeManager.OnPostTick += SendTelemetry;
            }
            CheckDiagnosticConnection();
            frameSum += Time.unscaledDeltaTime; frames++;
        }

        private void CheckDiagnosticConnection()
        {
            bool connected = network != null && network.IsClientStarted;
            // On the frame the client stops, the local counters and the last received combat
            // sample are cleared. Setting lastCombat to 0 makes LocalRtt and
            // SecondsSinceServerSample return -1 until new data arrives.
            if (wasConnected && !connected)
            {
                LocalShots = LocalBallVisualHits = LocalBodyRequests = MovementCorrections = 0;
                LastMovementCorrection = 0f;
                clientCombat = default;
                lastCombat = 0;
                ResetBallObservation();
            }
            wasConnected = connected;
        }

        private void SendTelemetry()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (now >= nextProbe)
            {
                nextProbe = now + 2;
                // A process that is not a server drops any per-client state it held.
                if (network.IsServerStarted)
                {
                    server = new ServerPerformanceSample
                    {
                        FrameMilliseconds = frames > 0 ? frameSum * 1000f / frames : 0,
                        TickRate = network.TimeManager.TickRate,
                        Connections = network.ServerManager.Clients.Count,
                        ManagedMegabytes = GC.GetTotalMemory(false) / (1024L * 1024L)
                    };
                    lastServerSample = now;
                    stale.Clear();
                    // Collects ids present in either dictionary but no longer among the server's
                    // clients. An id present in both is added twice; the second Remove simply
                    // finds nothing.
                    foreach (int id in samples.Keys.Concat(combat.Keys))
                        if (!network.ServerManager.Clients.ContainsKey(id)) stale.Add(id);
                    foreach (int id in stale) { samples.Remove(id); combat.Remove(id); }

                    foreach (NetworkConnection client in network.ServerManager.Clients.Values)
                    {
                        // Unauthenticated connections get no probe and no entry.
                        if (!client.IsAuthenticated) continue;
                        if (!samples.TryGetValue(client.ClientId, out Sample measurement))
                            samples[client.ClientId] = measurement = new Sample();
                        // Sent still above zero means OnEcho never answered the previous probe.
                        // Missed only grows for as long as the entry exists.
                        if (measurement.Sent > 0) measurement.Missed++;
                        // A new probe overwrites Sequence, so a late echo of the previous probe is
                        // discarded.
                        measurement.Sequence = ++sequence;
                        measurement.Sent = now;
                        network.ServerManager.Broadcast(client, new MatchPingProbe { Sequence = measurement.Sequence }, true, Channel.Unreliable);
                        // The RTT figures sent here reflect echoes received up to now; the result
                        // of the probe just sent appears in the next round.
                        CombatDiagnosticSample diagnostic = CombatFor(client);
                        diagnostic.RawRtt = measurement.RawPing;
                        // int.MaxValue means no echo yet and is reported as -1.
                        diagnostic.MinRtt = measurement.MinPing == int.MaxValue ? -1 : measurement.MinPing;
                        diagnostic.MaxRtt = measurement.MaxPing;
                        diagnostic.Jitter = measurement.Jitter;
                        diagnostic.UnansweredProbes = measurement.Missed;
                        network.ServerManager.Broadcast(client, diagnostic, true, Channel.Unreliable);
                    }
                    network.ServerManager.Broadcast(server, true, Channel.Unreliable);
                }
                else
                {
                    samples.Clear();
                    combat.Clear();
                }
                // The frame average is reset every round, whether or not this process is a server.
                frames = 0;
                frameSum = 0;
            }
        }

        private void OnProbe(MatchPingProbe probe, Channel channel)
        {
            // Returns the probe unchanged so the server can match its Sequence.
            if (network.IsClientStarted) network.ClientManager.Broadcast(probe, Channel.Unreliable);
        }

        private void OnEcho(NetworkConnection connection, MatchPingProbe probe, Channel channel)
        {
            // Drops echoes from unknown clients, echoes with a superseded sequence, and echoes of
            // a probe already answered (Sent is 0).
            if (!samples.TryGetValue(connection.ClientId, out Sample sample) || sample.Sequence != probe.Sequence || sample.Sent <= 0) return;
            double now = Time.realtimeSinceStartupAsDouble;
            // Elapsed milliseconds clamped to 0–9999; for example, sent at 10.000 s and received
            // at 10.0834 s gives 83.
            int measured = Mathf.Clamp((int)Math.Round((now - sample.Sent) * 1000), 0, 9999);
            // Jitter is a running average of the change between consecutive RTTs with weight 0.25,
            // skipped on the first echo. For example, jitter 4 with a previous RTT of 80 and a new
            // one of 100 gives 4 + (20 − 4) × 0.25 = 8.
            if (sample.RawPing >= 0) sample.Jitter += (Mathf.Abs(measured - sample.RawPing) - sample.Jitter) * 0.25f;
            sample.RawPing = measured;
            sample.MinPing = Mathf.Min(sample.MinPing, measured);
            sample.MaxPing = Mathf.Max(sample.MaxPing, measured);
            // The first echo is taken as is; later ones blend 75/25, so 80 followed by 100 gives
            // 85.
            sample.Ping = sample.Ping < 0 ? measured : (int)Math.Round(sample.Ping * 0.75 + measured * 0.25);
            sample.Received = now;
            // Marks the probe as answered, so the next round does not count it as missed and a
            // duplicate echo is rejected.
            sample.Sent = 0;
        }

        /// <summary>
        /// Also runs on a host's own client, replacing the sample the server branch just stored.
        /// </summary>
        private void OnPerformance(ServerPerformanceSample sample, Channel channel)
        {
            server = sample;
            lastServerSample = Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>
        /// Unsubscribes exactly the handlers that Update subscribed, and only if registration ever
        /// happened.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (network == null) return;
            network.TimeManager.OnPostTick -= SendTelemetry;
            network.ServerManager.UnregisterBroadcast<MatchPingProbe>(OnEcho);
            network.ClientManager.UnregisterBroadcast<MatchPingProbe>(OnProbe);
            network.ClientManager.UnregisterBroadcast<ServerPerformanceSample>(OnPerformance);
            network.ClientManager.UnregisterBroadcast<CombatDiagnosticSample>(OnCombatSample);
        }

        public void LocalShot() { LocalShots++; }
        public void LocalVisualBallHit() { LocalBallVisualHits++; }
        public void LocalBodyRequest() { LocalBodyRequests++; }
        public void MovementCorrected(float distance) { MovementCorrections++; LastMovementCorrection = distance; }

        /// <summary>
        /// Tracks the largest interval between calls and the largest target gap. For example, calls
        /// at 5.00 s and 5.12 s record 120 ms. The first call after a reset only stores its time.
        /// </summary>
        public void BallSnapshot(float targetGap)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (lastBallSnapshot > 0)
                BallSnapshotGapMaxMs = Mathf.Max(BallSnapshotGapMaxMs, (float)(now - lastBallSnapshot) * 1000f);
            lastBallSnapshot = now;
            BallSnapshots++;
            BallTargetGapMaxMeters = Mathf.Max(BallTargetGapMaxMeters, targetGap);
        }
        /// <summary>
        /// Also called on client disconnect, so ball statistics restart for each session.
        /// </summary>
        public void ResetBallObservation()
        {
            lastBallSnapshot = 0;
            BallSnapshots = 0;
            BallSnapshotGapMaxMs = BallTargetGapMaxMeters = 0;
        }

        /// <summary>
        /// Returns an all-default sample for a null owner or a client with no entry yet, so the
        /// first counted event creates the entry.
        /// </summary>
        private CombatDiagnosticSample CombatFor(NetworkConnection owner)
        {
            return owner != null && combat.TryGetValue(owner.ClientId, out CombatDiagnosticSample sample) ? sample : default;
        }
        public void ShotReceived(NetworkConnection owner, uint sequence)
        {
            if (owner == null) return;
            CombatDiagnosticSample sample = CombatFor(owner); sample.Received++; sample.LastSequence = sequence; combat[owner.ClientId] = sample;
        }
        public void ShotResult(NetworkConnection owner, ShotRejection reason)
        {
            if (owner == null) return;
            CombatDiagnosticSample sample = CombatFor(owner);
            if (reason == ShotRejection.None) sample.Accepted++; else { sample.Rejected++; sample.LastRejection = reason; }
            combat[owner.ClientId] = sample;
        }
        public void BallImpulse(NetworkConnection owner, bool applied)
        {
            if (owner == null) return;
            CombatDiagnosticSample sample = CombatFor(owner); if (applied) sample.BallImpulses++; else sample.BallSuppressed++; combat[owner.ClientId] = sample;
        }
        /// <summary>
        /// Result 0 counts as accepted, 1 as a distance rejection, and any other value as a state
        /// rejection; every call also counts a request.
        /// </summary>
        public void BodyResult(NetworkConnection owner, int result)
        {
            if (owner == null) return;
            CombatDiagnosticSample sample = CombatFor(owner); sample.BodyRequests++;
            if (result == 0) sample.BodyAccepted++;
            else if (result == 1) sample.BodyDistanceRejected++;
            else sample.BodyStateRejected++;
            combat[owner.ClientId] = sample;
        }
        public void RewoundHit(NetworkConnection owner)
        {
            if (owner == null) return;
            CombatDiagnosticSample sample = CombatFor(owner); sample.RewoundHits++; combat[owner.ClientId] = sample;
        }
        private void OnCombatSample(CombatDiagnosticSample sample, Channel channel) { clientCombat = sample; lastCombat = Time.realtimeSinceStartupAsDouble; }

        /// <summary>
        /// Yields -1 when no combat sample has arrived or the last one is six seconds old or more.
        /// </summary>
        public int LocalRtt => lastCombat > 0 && Time.realtimeSinceStartupAsDouble - lastCombat < 6 ? clientCombat.RawRtt : -1;
        /// <summary>
        /// LocalJitter and LocalUnansweredProbes return the last received values without any age
        /// check.
        /// </summary>
        public float LocalJitter => clientCombat.Jitter;
        public int LocalUnansweredProbes => clientCombat.UnansweredProbes;
        /// <summary>
        /// Measures the age of the last combat sample, not of the server performance sample.
        /// </summary>
        public double SecondsSinceServerSample => lastCombat > 0 ? Time.realtimeSinceStartupAsDouble - lastCombat : -1;

        /// <summary>
        /// Serialized with JsonUtility, so these public field names become the report's JSON keys.
        /// </summary>
        [Serializable] private class Report { public string utc; public string unity; public string summary; public string matchId; public CombatDiagnosticSample server; public int localShots; public int localVisualBallHits; public int localBodyRequests; }
        /// <summary>
        /// Writes a pretty-printed report named with a UTC timestamp to millisecond precision under
        /// the persistent data folder, creating the folder if needed. File errors propagate to the
        /// caller.
        /// </summary>
        public string SaveCombatReport()
        {
            string folder = System.IO.Path.Combine(Application.persistentDataPath, "NetworkReports");
            System.IO.Directory.CreateDirectory(folder);
            string path = System.IO.Path.Combine(folder, "network-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".json");
            System.IO.File.WriteAllText(path, JsonUtility.ToJson(new Report
            {
                matchId = MatchIdentity.Current, utc = DateTime.UtcNow.ToString("O"), unity = Application.unityVersion,
                summary = ServerSummary + "\n" + CombatSummary, server = clientCombat,
                localShots = LocalShots, localVisualBallHits = LocalBallVisualHits, localBodyRequests = LocalBodyRequests
            }, true));
            Debug.Log("Network report saved: " + path);
            return path;
        }

        /// <summary>
        /// Sentinels: Ping and RawPing are -1 and MinPing is int.MaxValue until the first echo;
        /// Sent is 0 whenever no probe is outstanding.
        /// </summary>
        private sealed class Sample
        {
            public uint Sequence;
            public double Sent, Received;
            public int Ping = -1, RawPing = -1, MinPing = int.MaxValue, MaxPing, Missed;
            public float Jitter;
        }
    }
}

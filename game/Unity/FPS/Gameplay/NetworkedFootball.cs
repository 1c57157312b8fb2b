/*
 * Runs the ball's physics on the server and has clients follow synced snapshots. The server keeps
 * a dynamic Rigidbody, while a client-only peer makes it kinematic and plays back NetworkTransform
 * snapshots through a 1–10 tick interpolation buffer. A host gets a HostBallPresentation instead.
 * Clients add BallHitPrediction and report to diagnostics how far each new snapshot lies from the
 * currently shown position. The static Current points at the last ball that started on the
 * network.
 */
using FishNet.Component.Transforming;
using FishNet.Object;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    [RequireComponent(typeof(Rigidbody))]
    public class NetworkedFootball : NetworkBehaviour
    {
        public const int InterpolationTicks = 3;
        /// <summary>
        /// Static, so a value set before the ball spawns is still applied in OnStartClient; it
        /// starts at 3.
        /// </summary>
        public static int ClientInterpolationTicks = InterpolationTicks;
        public static NetworkedFootball Current { get; private set; }
        private Rigidbody m_Body;
        private NetworkTransform observedSync;

        public override void OnStartNetwork()
        {
            m_Body = GetComponent<Rigidbody>();
            Current = this;
        }

        public override void OnStopNetwork()
        {
            if (Current == this) Current = null;
        }

        public void ApplyClientInterpolation(int ticks)
        {
            // Clamped, so 15 becomes 10 and 0 becomes 1. Only a client-only peer pushes it live,
            // because a host never sets observedSync.
            ClientInterpolationTicks = Mathf.Clamp(ticks, 1, 10);
            if (!IsServerStarted && observedSync != null)
                observedSync.SetInterpolation((ushort)ClientInterpolationTicks);
        }


        public override void OnStartClient()
        {
            // On a host the server already simulates the ball, so presentation replaces kinematic
            // following and prediction, and the return skips the snapshot subscription.
            if (IsServerStarted)
            {
                HostBallPresentation presentation = GetComponent<HostBallPresentation>();
                if (presentation == null) presentation = gameObject.AddComponent<HostBallPresentation>();
                presentation.Initialize(TimeManager);
                return;
            }
            if (m_Body == null) m_Body = GetComponent<Rigidbody>();
            // Kinematic, so local physics does not fight the positions applied from snapshots.
            if (m_Body != null) { m_Body.isKinematic = true; m_Body.interpolation = RigidbodyInterpolation.None; }
            NetworkTransform sync = GetComponent<NetworkTransform>();
            if (sync != null)
            {
                sync.SetInterpolation((ushort)Mathf.Clamp(ClientInterpolationTicks, 1, 10));
                observedSync = sync;
                observedSync.OnDataReceived += ObserveSnapshot;
                MatchNetworkDiagnostics.Instance?.ResetBallObservation();
            }
            BallHitPrediction prediction = GetComponent<BallHitPrediction>();
            if (prediction == null) prediction = gameObject.AddComponent<BallHitPrediction>();
            prediction.Initialize(GetComponent<FootballBall>(), TimeManager);
        }

        private void ObserveSnapshot(NetworkTransform.TransformData previous, NetworkTransform.TransformData next)
        {
            // The gap between the shown local position and the newest snapshot.
            MatchNetworkDiagnostics.Instance?.BallSnapshot(Vector3.Distance(transform.localPosition, next.Position));
        }

        public override void OnStopClient()
        {
            HostBallPresentation presentation = GetComponent<HostBallPresentation>();
            if (presentation != null) Destroy(presentation);
            BallHitPrediction prediction = GetComponent<BallHitPrediction>();
            if (prediction != null) Destroy(prediction);
            // Removes the handler added in OnStartClient before the reference is cleared.
            if (observedSync != null) observedSync.OnDataReceived -= ObserveSnapshot;
            observedSync = null;
            base.OnStopClient();
        }

        public override void OnStartServer()
        {
            if (m_Body == null) m_Body = GetComponent<Rigidbody>();
            if (m_Body != null)
            {
                m_Body.isKinematic = false;
                // On a host the client side also runs, so its interpolation is left unchanged.
                if (!IsClientStarted) m_Body.interpolation = RigidbodyInterpolation.None;
            }
        }
    }
}

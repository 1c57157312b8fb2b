using System.Collections.Generic;
using FishNet.Managing.Timing;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    // Local visual prediction for football shots. The server remains
    // authoritative; this component only moves the ball's visual children
    // along the predicted arc for about one round trip, then blends the
    // offset away over BlendOutSeconds so the visuals settle back onto the
    // networked ball.
    public sealed class BallHitPrediction : MonoBehaviour
    {
        /// <summary>
        /// Seconds over which the predicted offset fades to zero after the latency window.
        /// </summary>
        const float BlendOutSeconds = 0.22f;
        /// <summary>
        /// Upper bound in metres on how far the visuals may stray from the networked body.
        /// </summary>
        const float MaxOffset = 4f;
        /// <summary>
        /// Upper bound in seconds on the hold before fading, so a long round trip never keeps the
        /// ghost ahead for long.
        /// </summary>
        const float MaxLatency = 0.35f;

        // When false, shots are not predicted locally and the visuals follow
        // the networked ball only.
        public static bool Enabled = true;

        FootballBall m_Ball;
        TimeManager m_Time;
        /// <summary>
        /// Only children that render something are moved; each keeps its rest local position for
        /// Clear.
        /// </summary>
        readonly List<(Transform transform, Vector3 position, Quaternion rotation)> m_Visuals = new();
        Vector3 m_LastRootPosition;
        Vector3 m_RootVelocity;
        bool m_Active;
        float m_Start;
        float m_Latency;
        Vector3 m_StartPosition;
        Vector3 m_StartVelocity;
        Vector3 m_Offset;

        // The ball's mesh children are direct children of this root; collider,
        // rigidbody and NetworkObject stay on the parent untouched.
        public void Initialize(FootballBall ball, TimeManager time)
        {
            m_Ball = ball;
            m_Time = time;
            m_Visuals.Clear();
            foreach (Transform child in transform)
            {
                // The true flag includes inactive renderers and particles, so a child hidden at
                // setup is still tracked.
                if (child.GetComponentInChildren<Renderer>(true) != null
                    || child.GetComponentInChildren<ParticleSystem>(true) != null)
                    m_Visuals.Add((child, child.localPosition, child.localRotation));
            }
            // Seeds the velocity estimate so the first LateUpdate does not measure a jump from the
            // origin.
            m_LastRootPosition = transform.position;
        }

        public void PredictShot(Vector3 projectileVelocity, float damage)
        {
            if (!Enabled || m_Ball == null || m_Visuals.Count == 0) return;
            // Near-zero velocity has no usable direction, so the shot falls back to the ball's
            // forward axis.
            var direction = projectileVelocity.sqrMagnitude > 0.01f
                ? projectileVelocity.normalized
                : transform.forward;
            // Raises the launch angle to at least the ball's upward bias before speed is applied.
            direction.y = Mathf.Max(direction.y, m_Ball.ShotUpwardBias);
            direction.Normalize();
            // Negative damage adds nothing; it never slows the shot below ShotSpeed.
            float launchSpeed = m_Ball.ShotSpeed + Mathf.Max(0f, damage) * m_Ball.ShotSpeedPerDamage;
            // Adds the body's smoothed current motion, so a rolling ball launches from its own
            // velocity.
            var ballVelocity = m_RootVelocity + direction * launchSpeed;
            if (m_Ball.MaxSpeed > 0f && ballVelocity.magnitude > m_Ball.MaxSpeed)
                ballVelocity = ballVelocity.normalized * m_Ball.MaxSpeed;

            // A new shot replaces any in-flight prediction from its current
            // displayed position, so rapid repeats never teleport.
            m_StartPosition = transform.position + (m_Active ? m_Offset : Vector3.zero);
            m_StartVelocity = ballVelocity;
            m_Start = Time.time;
            // Falls back to 0.1 s without a TimeManager. RoundTripTime is in milliseconds: 80 ms
            // gives 0.08 s.
            float rtt = m_Time != null ? m_Time.RoundTripTime / 1000f : 0.1f;
            // Three ticks of slack: at 30 Hz this adds 0.1 s, so 80 ms of RTT gives a 0.18 s hold.
            float tick = m_Time != null ? 3f / Mathf.Max(1, (int)m_Time.TickRate) : 0.05f;
            // Kept to 0.03–0.35 s.
            m_Latency = Mathf.Clamp(rtt + tick, 0.03f, MaxLatency);
            m_Active = true;
        }

        // After transform smoothing, so the offset rides on top of it: real body
        // this frame plus a fading ghost of the predicted flight.
        void LateUpdate()
        {
            // Floor avoids dividing by zero on a frame with no elapsed time.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            var position = transform.position;
            // Half-step blend with the previous value damps per-frame jitter in the measured
            // velocity.
            m_RootVelocity = Vector3.Lerp(m_RootVelocity, (position - m_LastRootPosition) / dt, 0.5f);
            m_LastRootPosition = position;

            if (!m_Active) return;
            var elapsed = Time.time - m_Start;
            // Stays 1 until elapsed reaches m_Latency, then eases to 0 over BlendOutSeconds.
            float remaining = 1f
                - Mathf.SmoothStep(0f, 1f, (elapsed - m_Latency) / BlendOutSeconds);
            if (remaining <= 0f)
            {
                Clear();
                return;
            }
            // Linear damping integrated as a continuous exponential decay.
            float damping = m_Ball.LinearDamping;
            // With damping k the distance factor is (1 − e^(−k·t))/k: k=2, t=0.3 gives about 0.226
            // instead of 0.3. Near-zero k uses t to avoid dividing by zero.
            float dragged = damping > 0.001f ? (1f - Mathf.Exp(-damping * elapsed)) / damping : elapsed;
            var offset = Vector3.ClampMagnitude(
                m_StartPosition + m_StartVelocity * dragged
                + 0.5f * Physics.gravity * elapsed * elapsed - position, MaxOffset);
            // A surface between the ball and the predicted point would render
            // the ghost through it; stop the ghost where that math lands. The
            // real ball still resolves contact itself as the body catches up.
            float radius = m_Ball.Radius;
            // Hits on the ball's own colliders are ignored, and the 0.95 radius keeps resting
            // contact from stopping every ghost.
            if (offset.sqrMagnitude > 0.0001f
                && Physics.SphereCast(position, radius * 0.95f, offset.normalized, out var hit,
                    offset.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<FootballBall>() == null)
            {
                // Leaves a 2 cm gap before the surface.
                offset = offset.normalized * Mathf.Max(0f, hit.distance - 0.02f);
            }
            m_Offset = offset * remaining;
            foreach (var (visual, local, rotation) in m_Visuals)
            {
                if (visual != null)
                    visual.position = transform.TransformPoint(local) + m_Offset;
            }
        }

        void Clear()
        {
            m_Active = false;
            m_Offset = Vector3.zero;
            foreach (var (visual, local, _) in m_Visuals)
            {
                // Restores rest positions so the visuals sit on the networked body again.
                if (visual != null) visual.localPosition = local;
            }
        }

        void OnDisable() => Clear();
    }
}

/*
 * Chooses and places the camera during a goal replay. Choose picks an angle from the replay time
 * relative to the final shot and the goal, or honours ManualAngle, and holds each automatic cut
 * for at least MinimumShotSeconds. Apply moves the camera for that angle, keeps it inside the
 * arena box and in front of obstacles, and blends from its old pose over BlendSeconds. The two
 * methods share blend: Choose zeroes it on a change, which makes Apply capture the current pose as
 * the blend start. ResetDirection restores automatic mode and clears the cut time.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public sealed class ReplayCameraDirector : MonoBehaviour
    {
        public ReplayVisualProfile Profile;
        public ReplayAngle ManualAngle;
        public ReplayAngle CurrentAngle { get; private set; }

        /// <summary>
        /// A negative value skips the hold check, so the first automatic cut is never delayed.
        /// </summary>
        private float lastCut = -100f;
        /// <summary>
        /// Apply grows this blend fraction, and a value of 0 means the start pose has not been
        /// captured yet.
        /// </summary>
        private float blend;
        private Vector3 blendPosition;
        private Quaternion blendRotation;
        /// <summary>
        /// These buffers are reused by the non-alloc queries, so results beyond 32 hits or 16
        /// overlaps are dropped.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        private readonly Collider[] overlaps = new Collider[16];

        public void ResetDirection()
        {
            lastCut = -100f;
            ManualAngle = ReplayAngle.Automatic;
            CurrentAngle = ReplayAngle.BallCinematic;
        }

        public ReplayAngle Choose(float time, float finalShot, float goalTime, bool hasPov)
        {
            if (ManualAngle != ReplayAngle.Automatic)
            {
                // First person falls back to ScorerFollow when there is no POV.
                ReplayAngle selected = ManualAngle == ReplayAngle.ScorerFirstPerson && !hasPov ? ReplayAngle.ScorerFollow : ManualAngle;
                if (selected != CurrentAngle) blend = 0f;
                CurrentAngle = selected;
                return CurrentAngle;
            }
            if (Profile == null || !Profile.Enabled || !Profile.AutomaticCameras)
            {
                CurrentAngle = ReplayAngle.BallCinematic;
                return CurrentAngle;
            }

            ReplayAngle preferred = ReplayAngle.WideStadium;
            // Later checks override earlier ones. With finalShot 3, ShotLeadSeconds 1, goalTime 5
            // and GoalApproachSeconds 1, the angles are Wide below 2, Scorer until 3.18,
            // BallFollow until 4, Goal until 5, then Cinematic.
            if (finalShot >= 0f && time >= Mathf.Max(0f, finalShot - Profile.ShotLeadSeconds))
                preferred = hasPov ? ReplayAngle.ScorerFirstPerson : ReplayAngle.ScorerFollow;
            if (finalShot >= 0f && time >= finalShot + 0.18f) preferred = ReplayAngle.BallFollow;
            if (time >= goalTime - Profile.GoalApproachSeconds) preferred = ReplayAngle.Goal;
            if (time >= goalTime) preferred = ReplayAngle.BallCinematic;

            // The current angle holds until MinimumShotSeconds pass since the last cut. A time
            // earlier than lastCut, as after rewinding, skips the hold.
            if (time >= lastCut && (time - lastCut < Profile.MinimumShotSeconds && lastCut >= 0f))
                return CurrentAngle;
            if (preferred != CurrentAngle)
            {
                CurrentAngle = preferred;
                lastCut = time;
                blend = 0f;
            }
            return CurrentAngle;
        }

        public void Apply(Camera camera, ReplayAngle angle, Vector3 ball, Vector3 scorer,
            Vector3 travel, Vector3 goal, Vector3 goalForward, bool snap)
        {
            if (Profile == null || !Profile.Enabled || camera == null || angle == ReplayAngle.ScorerFirstPerson)
                return;

            Vector3 direction = Vector3.ProjectOnPlane(travel, Vector3.up).normalized;
            // goalForward replaces a travel direction that is near zero or vertical.
            if (direction.sqrMagnitude < 0.1f) direction = goalForward;
            Vector3 side = Vector3.Cross(direction, Vector3.up);
            Vector3 look = ball;
            Vector3 desired = camera.transform.position;

            switch (angle)
            {
                case ReplayAngle.WideStadium:
                    desired = Vector3.Lerp(scorer, ball, 0.5f) + side * 19f + Vector3.up * 12f;
                    break;
                case ReplayAngle.ScorerFollow:
                    desired = scorer - direction * 5f + side * 2f + Vector3.up * 2.6f;
                    look = Vector3.Lerp(scorer + Vector3.up, ball, 0.7f);
                    break;
                case ReplayAngle.BallFollow:
                    desired = ball - direction * 8f + side * 3f + Vector3.up * 3f;
                    break;
                case ReplayAngle.Goal:
                    desired = goal - goalForward * 7f + Vector3.Cross(goalForward, Vector3.up) * 9f + Vector3.up * 4f;
                    break;
                case ReplayAngle.Sideline:
                    // The camera sits 22 m from the ball along x, toward the arena centre. For
                    // example, centre x 0 and ball x 10 give camera x −12.
                    desired = ball + Vector3.right * (ball.x > Profile.ArenaCenter.x ? -22f : 22f) + Vector3.up * 5f;
                    break;
                case ReplayAngle.DynamicTracking:
                    desired = ball - direction * 9f + side * 6f + Vector3.up * 6f;
                    look = Vector3.Lerp(ball, scorer, 0.2f);
                    break;
            }

            desired = SafePosition(ball, desired);
            // If the spot is still blocked, the fallbacks are above and behind the ball, then low
            // beside it.
            if (Blocked(desired))
                desired = SafePosition(ball, ball + Vector3.up * 6f - direction * 3f);
            if (Blocked(desired))
                desired = SafePosition(ball, ball + Vector3.up * 2f + side * 2f);
            Quaternion targetRotation = Quaternion.LookRotation((look - desired).sqrMagnitude > 0.01f ? look - desired : Vector3.forward);
            // BallCinematic, snap requests and a zero blend time all jump straight to the pose.
            if (snap || Profile.BlendSeconds <= 0f || angle == ReplayAngle.BallCinematic)
            {
                camera.transform.SetPositionAndRotation(desired, targetRotation);
                return;
            }
            if (blend == 0f)
            {
                blendPosition = camera.transform.position;
                blendRotation = camera.transform.rotation;
            }
            // Unscaled time keeps the blend moving during slowed or paused replays. A BlendSeconds
            // of 0.5 at 60 fps takes about 30 frames.
            blend += Time.unscaledDeltaTime / Mathf.Max(0.01f, Profile.BlendSeconds);
            camera.transform.SetPositionAndRotation(
                SafePosition(ball, Vector3.Lerp(blendPosition, desired, Mathf.Clamp01(blend))),
                Quaternion.Slerp(blendRotation, targetRotation, Mathf.Clamp01(blend)));
        }

        public Vector3 SafePosition(Vector3 target, Vector3 desired)
        {
            Vector3 min = Profile.ArenaCenter - Profile.ArenaHalfExtents;
            Vector3 max = Profile.ArenaCenter + Profile.ArenaHalfExtents;
            // The floor is raised to 0.35 m above the arena centre rather than using the box
            // bottom.
            min.y = Profile.ArenaCenter.y + 0.35f;
            desired = new Vector3(Mathf.Clamp(desired.x, min.x, max.x), Mathf.Clamp(desired.y, min.y, max.y), Mathf.Clamp(desired.z, min.z, max.z));
            Vector3 delta = desired - target;
            float distance = delta.magnitude;
            if (distance < 0.1f) return desired;
            // The sweep runs from the target toward the desired spot. Ball colliders are ignored,
            // and the camera stops 0.15 m short of a hit, but never closer than 0.3 m to the
            // target.
            int count = Physics.SphereCastNonAlloc(target, Profile.CameraRadius,
                delta.normalized, hits, distance, Profile.CameraCollisionMask, QueryTriggerInteraction.Ignore);
            float allowed = distance;
            for (int i = 0; i < count; i++)
                if (hits[i].collider.GetComponentInParent<FootballBall>() == null)
                    allowed = Mathf.Min(allowed, Mathf.Max(0.3f, hits[i].distance - 0.15f));
            Vector3 safe = target + delta.normalized * allowed;
            // The position is clamped again because the target itself may lie outside the box.
            return new Vector3(Mathf.Clamp(safe.x, min.x, max.x), Mathf.Clamp(safe.y, min.y, max.y), Mathf.Clamp(safe.z, min.z, max.z));
        }

        private bool Blocked(Vector3 position)
        {
            int count = Physics.OverlapSphereNonAlloc(position, Profile.CameraRadius, overlaps, Profile.CameraCollisionMask, QueryTriggerInteraction.Ignore);
            // Any collider other than the ball within CameraRadius counts as blocking.
            for (int i = 0; i < count; i++) if (overlaps[i].GetComponentInParent<FootballBall>() == null) return true;
            return false;
        }
    }
}

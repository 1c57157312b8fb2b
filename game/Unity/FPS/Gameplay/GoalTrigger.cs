/*
 * Reports a goal to FootballGameManager once the whole ball sphere sits inside this object's box
 * collider. Trigger enter and stay both run the check, so a ball that enters partly outside still
 * scores after it moves fully in. Goals are ignored when there is no manager or while play is
 * frozen.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Attach to a trigger collider that sits inside a goal behind the defending team's line.
    /// When the ball enters, FootballGameManager awards a goal to the opposing team.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class GoalTrigger : MonoBehaviour
    {
        [Tooltip("Team that defends this net. The other team scores when the ball enters.")]
        public ArenaTeam DefendingTeam;

        [Tooltip("Label shown when a goal is scored in this net")]
        public string GoalName = "Red Goal";

        private BoxCollider m_GoalVolume;

        /// <summary>
        /// Maps the ball's world radius into the box's local units on each axis, shrinks the box
        /// half-size by it, and tests the ball centre against the result; e.g. box size 4 on x at
        /// unit scale with radius 0.5 allows |offset.x| up to 1.5. Returns false without a
        /// BoxCollider here or a SphereCollider on the ball.
        /// </summary>
        public bool ContainsWholeBall(FootballBall ball)
        {
            if (m_GoalVolume == null)
                m_GoalVolume = GetComponent<BoxCollider>();
            if (m_GoalVolume == null || ball == null)
                return false;
            SphereCollider sphere = ball.GetComponent<SphereCollider>();
            if (sphere == null) return false;
            var scale = sphere.transform.lossyScale;
            // Uses the largest absolute scale axis, so a non-uniformly scaled ball counts as its
            // largest sphere.
            float worldRadius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            Vector3 worldCenter = sphere.transform.TransformPoint(sphere.center);
            Vector3 local = m_GoalVolume.transform.InverseTransformPoint(worldCenter);
            var lossy = m_GoalVolume.transform.lossyScale;
            Vector3 radius = new Vector3(worldRadius / Mathf.Abs(lossy.x), worldRadius / Mathf.Abs(lossy.y), worldRadius / Mathf.Abs(lossy.z));
            Vector3 allowed = m_GoalVolume.size * 0.5f - radius;
            Vector3 offset = local - m_GoalVolume.center;
            return Mathf.Abs(offset.x) <= allowed.x &&
                   Mathf.Abs(offset.y) <= allowed.y &&
                   Mathf.Abs(offset.z) <= allowed.z;
        }

        private void Reset()
        {
            Collider c = GetComponent<Collider>();
            // Runs when the component is added or reset in the editor, and makes the collider a
            // trigger so the enter and stay events fire.
            if (c) c.isTrigger = true;
        }

        private void OnTriggerEnter(Collider other)
        {
            TryScore(other);
        }

        private void OnTriggerStay(Collider other)
        {
            TryScore(other);
        }

        private void TryScore(Collider other)
        {
            FootballBall ball = other.GetComponent<FootballBall>();
            if (ball == null)
            {
                // Also matches colliders on a child object of the ball.
                ball = other.GetComponentInParent<FootballBall>();
            }
            if (ball == null) return;

            FootballGameManager gm = FootballGameManager.Instance;
            if (gm == null || gm.IsPlayFrozen)
            {
                // Ignore goals while play is frozen
                return;
            }

            if (ContainsWholeBall(ball))
                gm.OnGoalScored(this, ball);
        }
    }
}

/*
 * Moves an assigned spectator camera toward a point behind and above a followed target and aims it
 * one unit above the target. Where geometry lies in between, it pulls the point in front of it.
 * SetView must supply both camera and target before anything moves.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public sealed class MatchSpectatorCamera : MonoBehaviour
    {
        Camera view;
        Transform target;
        /// <summary>
        /// World-space offset; it does not turn with the target.
        /// </summary>
        Vector3 offset = new Vector3(0f, 3f, -6f);
        public void SetView(Camera spectatorCamera, Transform followedTarget)
        {
            view = spectatorCamera;
            target = followedTarget;
        }
        public void Follow(Transform followedTarget)
        {
            target = followedTarget;
        }
        void LateUpdate()
        {
            if (view == null || target == null || !view.enabled) return;
            Vector3 ideal = target.position + offset;
            Vector3 look = target.position + Vector3.up;
            // Keep the spectator out of walls.
            if (Physics.Linecast(look, ideal, out RaycastHit hit, ~0, QueryTriggerInteraction.Ignore))
                ideal = hit.point + hit.normal * 0.2f;
            // Frame-rate independent smoothing on unscaled time; at 60 fps blend is about 0.18 per
            // frame.
            float blend = 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime);
            view.transform.position = Vector3.Lerp(view.transform.position, ideal, blend);
            // Skips LookRotation when the camera sits on the look point.
            if ((look - view.transform.position).sqrMagnitude > 0.001f)
                view.transform.rotation = Quaternion.LookRotation(look - view.transform.position);
        }
    }
}

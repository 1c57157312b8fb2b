/*
 * Shows a smoothed copy of the ball while its rigidbody moves only on TimeManager physics ticks.
 * Initialize copies each mesh renderer into a separate unparented visual, hides the originals, and
 * hooks Sample to the post-physics event. Sample keeps the last two body poses, and LateUpdate
 * blends between them by the tick percentage. Trail and particle children are moved under the
 * visual so they follow it. OnDestroy reverses these changes and destroys the visual.
 */
using FishNet.Managing.Timing;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Interpolates the local visual copy of a host-authored ball while the networked physics
    /// body moves only at the TimeManager's physics tick.
    /// </summary>
    public sealed class HostBallPresentation : MonoBehaviour
    {
        /// <summary>
        /// Null before a visual exists and while this component is disabled or inactive.
        /// </summary>
        public Transform Visual =>
            visual != null && isActiveAndEnabled ? visual : null;

        /// <summary>
        /// Does nothing once a visual exists or when the manager is null. Outside TimeManager
        /// physics mode the manager is parked in pending, and LateUpdate retries every frame.
        /// </summary>
        public void Initialize(TimeManager manager)
        {
            if (visual != null || manager == null)
                return;

            if (manager.PhysicsMode != PhysicsMode.TimeManager)
            {
                pending = manager;
                return;
            }

            pending = null;
            timing = manager;
            properties = new MaterialPropertyBlock();
            body = GetComponent<Rigidbody>();
            originalInterpolation = body.interpolation;
            // Body interpolation is turned off while the visual smooths the motion; the old value
            // is restored in OnDestroy.
            body.interpolation = RigidbodyInterpolation.None;

            MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>(true);
            visual = new GameObject("Host ball visual").transform;
            visual.localScale = transform.lossyScale;
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer source = renderers[i];
                MeshFilter filter = source.GetComponent<MeshFilter>();
                if (filter == null)
                    continue;

                GameObject copy = new GameObject($"{source.name} visual")
                {
                    layer = source.gameObject.layer
                };
                copy.transform.SetParent(visual, false);
                copy.transform.localPosition = transform.InverseTransformPoint(source.transform.position);
                copy.transform.localRotation = Quaternion.Inverse(transform.rotation) * source.transform.rotation;
                Vector3 lossy = source.transform.lossyScale;
                Vector3 parent = transform.lossyScale;
                // The visual carries the ball's world scale, so dividing by it per axis leaves
                // each copy at its source's world size; e.g. a source of 0.5 under a ball of 2
                // gives a local scale of 0.25.
                copy.transform.localScale = new Vector3(
                    lossy.x / parent.x,
                    lossy.y / parent.y,
                    lossy.z / parent.z);
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer presenter = copy.AddComponent<MeshRenderer>();
                presenter.sharedMaterials = source.sharedMaterials;
                presenter.shadowCastingMode = source.shadowCastingMode;
                presenter.receiveShadows = source.receiveShadows;
                presenter.renderingLayerMask = source.renderingLayerMask;
                sources.Add(source);
                copies.Add(presenter);
                previousRenderingOff.Add(source.forceRenderingOff);
                // Indices line up across sources, copies and previousRenderingOff; the saved flag
                // lets OnDestroy restore it.
                source.forceRenderingOff = true;
            }

            // Seeds both poses with the body's pose so the first frames do not blend from the
            // origin.
            Snap();
            timing.OnPostPhysicsSimulation += Sample;
            AdoptFollowers();
        }

        /// <summary>
        /// Scans only when the child count differs from the last scan; the starting value of -1
        /// forces the first one. The loop runs backwards because reparenting removes each child and
        /// shifts later indices. Each local pose is reapplied so the follower keeps its offset from
        /// the ball.
        /// </summary>
        private void AdoptFollowers()
        {
            if (visual == null || transform.childCount == followerScanChildCount)
                return;

            followerScanChildCount = transform.childCount;
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Transform child = transform.GetChild(i);
                if (child.GetComponent<TrailRenderer>() == null &&
                    child.GetComponent<ParticleSystem>() == null)
                    continue;

                Vector3 position = child.localPosition;
                Quaternion rotation = child.localRotation;
                Vector3 scale = child.localScale;
                child.SetParent(visual, false);
                child.localPosition = position;
                child.localRotation = rotation;
                child.localScale = scale;
                followers.Add(child);
            }
            followerScanChildCount = transform.childCount;
        }

        public void Snap()
        {
            if (body == null)
                return;
            previousPosition = currentPosition = body.position;
            previousRotation = currentRotation = body.rotation;
            if (visual != null)
                visual.SetPositionAndRotation(currentPosition, currentRotation);
        }

        /// <summary>
        /// After each physics tick the latest pose becomes previous and the body's pose becomes
        /// current, so LateUpdate blends across the newest tick.
        /// </summary>
        private void Sample(float delta)
        {
            previousPosition = currentPosition;
            previousRotation = currentRotation;
            currentPosition = body.position;
            currentRotation = body.rotation;
        }

        public void SetFollowerRenderers(bool enabled)
        {
            foreach (Transform follower in followers)
            {
                if (follower == null)
                    continue;
                Renderer[] renderers = follower.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                    renderers[i].enabled = enabled;
            }
        }

        private void LateUpdate()
        {
            if (visual == null && pending != null)
                Initialize(pending);
            if (visual == null)
                return;

            AdoptFollowers();
            // The tick percent, clamped to 0..1, picks the blend point; e.g. 0.25 puts the visual
            // a quarter of the way from the previous tick's pose to the latest. Without a
            // TimeManager the latest pose is used.
            float alpha = timing != null
                ? Mathf.Clamp01((float)timing.GetTickPercentAsDouble())
                : 1f;
            visual.SetPositionAndRotation(
                Vector3.Lerp(previousPosition, currentPosition, alpha),
                Quaternion.Slerp(previousRotation, currentRotation, alpha));

            for (int i = 0; i < sources.Count; i++)
            {
                MeshRenderer source = sources[i];
                // A copy shows only while its source exists, is enabled and active in the
                // hierarchy, and was not already force-hidden before Initialize. Copying the
                // property block carries per-renderer overrides onto the copy.
                copies[i].enabled = source != null && source.enabled &&
                    source.gameObject.activeInHierarchy && !previousRenderingOff[i];
                if (source == null)
                    continue;
                source.GetPropertyBlock(properties);
                copies[i].SetPropertyBlock(properties);
            }
        }

        private void OnDisable()
        {
            // The visual lives outside the ball's hierarchy, so it has to be hidden by hand when
            // this component or its object is disabled.
            if (visual != null)
                visual.gameObject.SetActive(false);
        }

        private void OnEnable()
        {
            if (visual != null)
            {
                // Snapping first keeps the visual from blending from the pose it had when it was
                // disabled.
                Snap();
                visual.gameObject.SetActive(true);
            }
        }

        private void OnDestroy()
        {
            if (timing != null)
                timing.OnPostPhysicsSimulation -= Sample;
            if (body != null)
                body.interpolation = originalInterpolation;
            foreach (Transform follower in followers)
            {
                // Followers return under the ball before the visual is destroyed, so they are not
                // destroyed along with it.
                if (follower != null)
                    follower.SetParent(transform, false);
            }
            for (int i = 0; i < sources.Count; i++)
            {
                if (sources[i] != null)
                    sources[i].forceRenderingOff = previousRenderingOff[i];
            }
            if (visual != null)
                Destroy(visual.gameObject);
        }

        private readonly List<MeshRenderer> sources = new List<MeshRenderer>();
        private readonly List<MeshRenderer> copies = new List<MeshRenderer>();
        private readonly List<bool> previousRenderingOff = new List<bool>();
        private readonly List<Transform> followers = new List<Transform>();
        private int followerScanChildCount = -1;
        private MaterialPropertyBlock properties;
        private Rigidbody body;
        private TimeManager timing;
        private Transform visual;
        private Vector3 previousPosition;
        private Vector3 currentPosition;
        private Quaternion previousRotation;
        private Quaternion currentRotation;
        private RigidbodyInterpolation originalInterpolation;
        private TimeManager pending;
    }
}

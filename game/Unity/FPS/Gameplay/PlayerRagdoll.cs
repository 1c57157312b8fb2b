using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    // Ragdoll built at runtime on the Animator's human bones. While alive the
    // bodies are kinematic and the Animator drives the rig. On death the
    // Animator is disabled and the bones go fully physical. On revival the
    // physics is switched off and the Animator takes the pose back.
    public class PlayerRagdoll : MonoBehaviour
    {
        // ---- public toggle surface ----------------------------------------

        public bool IsActive => m_Active;
        public bool IsBuilt => m_Built;

        // ---- build --------------------------------------------------------

        private struct BonePart
        {
            public Transform Bone;
            public Rigidbody Body;
            public Collider Collider;
            public GameObject ColliderObject;
            public CharacterJoint Joint;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
        }

        /// <summary>
        /// Parts are appended parent-first, so GetBody for a parent id only finds bodies added by
        /// earlier AddBone calls; reordering Build's calls leaves joints unattached.
        /// </summary>
        private readonly List<BonePart> m_Parts = new List<BonePart>();

        // Call after the Animator (skinned mesh) is set. Maps human bones
        // explicitly so the hips are the root and every limb roots on them.
        public void Build(Animator animator)
        {
            // Clear first, so rebuilding never stacks a second set of joints, colliders or bodies
            // on the same bones.
            Clear();
            m_Animator = animator;
            if (m_Animator == null || !m_Animator.isHuman) return;

            // The hips are the root (no parent joint).
            AddBone(HumanBodyBones.Hips, HumanBodyBones.LastBone, 0.14f, 0.22f, 12.0f, true);

            // A missing bone (null transform) is skipped, and any child naming it as parent then
            // gets no joint and falls freely.
            AddBone(HumanBodyBones.Spine, HumanBodyBones.Hips, 0.13f, 0.20f, 8.0f, false);
            AddBone(HumanBodyBones.Chest, HumanBodyBones.Spine, 0.14f, 0.22f, 8.0f, false);
            AddBone(HumanBodyBones.Head, HumanBodyBones.Chest, 0.11f, 0.20f, 3.0f, false);
            AddBone(HumanBodyBones.LeftUpperArm, HumanBodyBones.Chest, 0.07f, 0.28f, 3.0f, false);
            AddBone(HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, 0.06f, 0.26f, 2.0f, false);
            AddBone(HumanBodyBones.RightUpperArm, HumanBodyBones.Chest, 0.07f, 0.28f, 3.0f, false);
            AddBone(HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, 0.06f, 0.26f, 2.0f, false);
            AddBone(HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, 0.090f, 0.40f, 6.0f, false);
            AddBone(HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, 0.075f, 0.40f, 4.0f, false);
            AddBone(HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, 0.090f, 0.40f, 6.0f, false);
            AddBone(HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, 0.075f, 0.40f, 4.0f, false);

            // Bind the head to the chest (or upper chest / spine) explicitly.
            TryRelinkHead();

            // Ignore collisions between the limbs and the player's
            // CharacterController so the capsule doesn't fight the ragdoll.
            var cc = GetComponentInParent<CharacterController>();
            for (int i = 0; i < m_Parts.Count; i++)
            {
                if (cc != null && m_Parts[i].Collider != null)
                    Physics.IgnoreCollision(cc, m_Parts[i].Collider, true);
            }

            // Built stays false when no bones were found, so SetRagdoll retries Build on every
            // call until it succeeds.
            m_Built = m_Parts.Count > 0;
            m_Active = false;
            // Bodies were created kinematic already; this also disables the capsules so the live
            // character has no ragdoll colliders.
            SetPhysicsEnabled(false);
        }

        // After base joints exist, find the chest body (falling back to the
        // upper chest, then the spine) and bind the head's CharacterJoint to it.
        private void TryRelinkHead()
        {
            Transform upperChest = m_Animator.GetBoneTransform(HumanBodyBones.UpperChest);
            Rigidbody target = GetBody(HumanBodyBones.Chest);
            if (target == null)
            {
                // On rigs without a Chest body the UpperChest transform is checked; Build never
                // adds an UpperChest part, so this lookup only succeeds if that bone coincides
                // with a built one.
                target = upperChest != null ? GetBodyForBone(upperChest) : null;
                if (target == null) target = GetBody(HumanBodyBones.Spine);
            }
            if (target == null) return;

            Transform head = m_Animator.GetBoneTransform(HumanBodyBones.Head);
            for (int i = 0; i < m_Parts.Count; i++)
            {
                // Only the head's own joint is rewired; if the head had no parent body at AddBone
                // time it has no joint and stays unattached.
                if (m_Parts[i].Bone != head || m_Parts[i].Joint == null) continue;
                m_Parts[i].Joint.connectedBody = target;
                return;
            }
        }

        // Adds a kinematic rigidbody on the bone, a capsule collider on a
        // child object and, for non-root bones, a joint to the parent body.
        private void AddBone(HumanBodyBones boneId, HumanBodyBones parentId, float radius, float height, float mass, bool isRoot)
        {
            Transform bone = m_Animator.GetBoneTransform(boneId);
            if (bone == null) return;

            // Reuses an existing Rigidbody, so its settings are overwritten here rather than
            // duplicated.
            Rigidbody body = bone.GetComponent<Rigidbody>();
            if (body == null) body = bone.gameObject.AddComponent<Rigidbody>();
            body.mass = mass;
            body.linearDamping = 1f;
            body.angularDamping = 4f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = false;

            Transform oldCollider = bone.Find("RagdollCol");
            // DestroyImmediate removes the old child now, so the Find on a later rebuild cannot
            // return it and the name stays unique.
            if (oldCollider != null) DestroyImmediate(oldCollider.gameObject);

            var colliderObject = new GameObject("RagdollCol");
            colliderObject.transform.SetParent(bone, false);
            // The capsule is shifted a quarter of its length along the bone's local Y, e.g. 0.1
            // for a 0.40 leg, toward the middle of the limb.
            colliderObject.transform.localPosition = new Vector3(0f, height * 0.25f, 0f);
            colliderObject.transform.localRotation = Quaternion.identity;
            colliderObject.transform.localScale = Vector3.one;
            colliderObject.layer = bone.gameObject.layer;

            var capsule = colliderObject.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            // Height must exceed the diameter to remain a capsule: radius 0.11, height 0.20 gives
            // max(0.20, 0.231) = 0.231.
            capsule.height = Mathf.Max(height, radius * 2.1f);
            capsule.direction = 1;
            capsule.center = Vector3.zero;
            capsule.isTrigger = false;
            // The collider stays off until SetPhysicsEnabled(true), so it cannot block hits or
            // movement while alive.
            capsule.enabled = false;

            CharacterJoint joint = bone.GetComponent<CharacterJoint>();
            // Any joint left on the bone is removed so the rebuilt joint is the only one and
            // points at the current parent body.
            if (joint != null) DestroyImmediate(joint);
            joint = null;

            if (!isRoot && parentId != HumanBodyBones.LastBone)
            {
                Rigidbody parentBody = GetBody(parentId);
                if (parentBody != null)
                {
                    joint = bone.gameObject.AddComponent<CharacterJoint>();
                    joint.connectedBody = parentBody;
                    joint.enableProjection = true;
                    joint.enableCollision = false;
                    joint.autoConfigureConnectedAnchor = true;
                    // Twist is symmetric at ±25°, swing is 30° on one axis and 18° on the other;
                    // the springs soften hits against these limits.
                    joint.lowTwistLimit = new SoftJointLimit { limit = -25f };
                    joint.highTwistLimit = new SoftJointLimit { limit = 25f };
                    joint.swing1Limit = new SoftJointLimit { limit = 30f };
                    joint.swing2Limit = new SoftJointLimit { limit = 18f };
                    joint.twistLimitSpring = new SoftJointLimitSpring { spring = 80f, damper = 15f };
                    joint.swingLimitSpring = new SoftJointLimitSpring { spring = 80f, damper = 15f };
                }
            }

            m_Parts.Add(new BonePart
            {
                Bone = bone,
                Body = body,
                Collider = capsule,
                ColliderObject = colliderObject,
                Joint = joint,
                LocalPosition = bone.localPosition,
                LocalRotation = bone.localRotation
            });
        }

        private bool m_Built;
        private bool m_Active;
        private Animator m_Animator;

        private Rigidbody GetBody(HumanBodyBones boneId)
        {
            Transform bone = (m_Animator != null)
                ? m_Animator.GetBoneTransform(boneId) : null;
            return GetBodyForBone(bone);
        }

        private Rigidbody GetBodyForBone(Transform bone)
        {
            if (bone == null) return null;
            for (int i = 0; i < m_Parts.Count; i++)
            {
                if (m_Parts[i].Bone == bone) return m_Parts[i].Body;
            }
            return null;
        }

        // ---- toggle -------------------------------------------------------

        // velocity: launches the limbs (e.g. lateral + aftershock impulse).
        public void SetRagdoll(bool active, Vector3 velocity)
        {
            if (!m_Built && m_Animator != null) Build(m_Animator);
            if (!m_Built) return;
            // Repeated calls with the same state return early, so the stored pose and launch
            // velocity are applied only on the transition.
            if (m_Active == active)
            {
                // Already in this state, but keep re-freeing the animator
                // while dead so a late Animator re-enable can't snap the
                // body back mid-ragdoll.
                if (active && m_Animator != null && m_Animator.enabled)
                    m_Animator.enabled = false;
                return;
            }
            m_Active = active;

            // The Animator must be off before bodies become dynamic, or it keeps writing poses
            // over the simulated bones.
            if (m_Animator != null) m_Animator.enabled = !active;

            if (active)
            {
                // Remember the CURRENT bone transforms as the pose to
                // restore on revival.
                for (int i = 0; i < m_Parts.Count; i++)
                {
                    var part = m_Parts[i];
                    if (part.Bone == null) continue;
                    // The pose is captured at death rather than build time, so revival restores
                    // the last animated pose.
                    part.LocalPosition = part.Bone.localPosition;
                    part.LocalRotation = part.Bone.localRotation;
                    m_Parts[i] = part;
                }
                // Velocity is set after bodies go non-kinematic; the isKinematic check below skips
                // any body that stayed kinematic.
                SetPhysicsEnabled(true);
                for (int i = 0; i < m_Parts.Count; i++)
                {
                    var body = m_Parts[i].Body;
                    if (body == null || body.isKinematic) continue;
                    body.linearVelocity = velocity;
                    // Small random spin so limbs do not move as one rigid block; all bodies share
                    // the same linear velocity.
                    body.angularVelocity = Random.insideUnitSphere * 0.5f;
                }
            }
            else
            {
                // Physics goes off before the pose is written, so the simulation cannot move the
                // bones again afterward.
                SetPhysicsEnabled(false);
                // Snap the bones back into the stored pose, then let the
                // Animator take back over.
                for (int i = 0; i < m_Parts.Count; i++)
                {
                    var part = m_Parts[i];
                    if (part.Bone == null) continue;
                    part.Bone.localPosition = part.LocalPosition;
                    part.Bone.localRotation = part.LocalRotation;
                }
                // Rebind resets the Animator's bindings and Update(0) evaluates one frame at once,
                // avoiding a frame showing the restored raw pose.
                if (m_Animator != null) { m_Animator.Rebind(); m_Animator.Update(0f); }
            }
        }

        private void SetPhysicsEnabled(bool enabled)
        {
            for (int i = 0; i < m_Parts.Count; i++)
            {
                var part = m_Parts[i];
                if (part.Body == null) continue;
                if (!enabled)
                {
                    // Velocities are cleared only on dynamic bodies; setting them on kinematic
                    // bodies is not meaningful.
                    if (!part.Body.isKinematic)
                    {
                        part.Body.linearVelocity = Vector3.zero;
                        part.Body.angularVelocity = Vector3.zero;
                    }
                    part.Body.isKinematic = true;
                    part.Body.useGravity = false;
                    part.Body.detectCollisions = false;
                }
                else
                {
                    part.Body.isKinematic = false;
                    part.Body.useGravity = true;
                    part.Body.detectCollisions = true;
                }
                if (part.Collider != null) part.Collider.enabled = enabled;
            }
        }

        // Keep this rig physics-only while dead, and stop a dying Animator
        // from writing mismatched pose over the live part rigidbodies.
        private void LateUpdate()
        {
            // Runs every frame after animation, catching anything that turned the Animator back on
            // while dead.
            if (m_Active && m_Animator != null && m_Animator.enabled)
                m_Animator.enabled = false;
        }

        private void Clear()
        {
            for (int i = 0; i < m_Parts.Count; i++)
            {
                // Joints are destroyed before bodies because a CharacterJoint requires the
                // Rigidbody on its object.
                if (m_Parts[i].Joint != null) DestroyImmediate(m_Parts[i].Joint);
                // Colliders live on child objects, so destroy them to free the capsules.
                if (m_Parts[i].ColliderObject != null) DestroyImmediate(m_Parts[i].ColliderObject);
                // Destroy the rigidbody only (never the transform/bone).
                if (m_Parts[i].Body != null) DestroyImmediate(m_Parts[i].Body);
            }
            m_Parts.Clear();
            m_Built = false;
            m_Active = false;
        }

        private void OnDestroy()
        {
            // Explicitly free the child ragdoll colliders, joints and bodies on destroy.
            for (int i = 0; i < m_Parts.Count; i++)
            {
                // Deferred Destroy is used here since the object is already being torn down.
                if (m_Parts[i].ColliderObject != null) Destroy(m_Parts[i].ColliderObject);
                if (m_Parts[i].Joint != null) Destroy(m_Parts[i].Joint);
                if (m_Parts[i].Body != null) Destroy(m_Parts[i].Body);
            }
            m_Parts.Clear();
        }
    }
}

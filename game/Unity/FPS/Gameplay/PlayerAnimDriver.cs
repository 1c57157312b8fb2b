using UnityEngine;
using FishNet.Object;
using FishNet.Component.Animating;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Drives the third-person character body.
    /// Uses an explicit prefab (ThirdPersonPrefab) for the visible body — never auto-detects.
    /// Remote players' Animators are fed by NetworkPlayer sync values.
    /// LobbyAnimatorController: idle controller used in Lobby mode.
    /// LocomotionController: leave null to use prefab's own controller.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public class PlayerAnimDriver : MonoBehaviour
    {
        /// <summary>
        /// Runs late in the frame, so the LateUpdate look pose and anything reading these bones
        /// sees values written after other scripts' LateUpdate.
        /// </summary>
        [Header("Body")]
        public GameObject ThirdPersonPrefab;
        public RuntimeAnimatorController LocomotionController;

        public RuntimeAnimatorController LobbyAnimatorController;

        /// <summary>
        /// All cached references are resolved in Awake and may stay null; every use below checks
        /// them first.
        /// </summary>
        NetworkPlayer    m_NetworkPlayer;
        PlayerCharacterController m_Character;
        NetworkAnimator  m_NetworkAnimator;
        Animator         m_Animator;
        GameObject       m_BodyInstance;

        PlayerRagdoll m_Ragdoll;

        /// <summary>The third-person body's Animator (null until locomotion setup completes).</summary>
        public Animator BodyAnimator => m_Animator;

        /// <summary>The spawned third-person character mesh root.</summary>
        public GameObject BodyInstance => m_BodyInstance;

        /// <summary>True while the death ragdoll is driving the body.</summary>
        public bool IsRagdollActive => m_Ragdoll != null && m_Ragdoll.IsActive;

        /// <summary>
        /// Look bones are resolved together by CacheLookBones; any of them can be null when the rig
        /// lacks a match.
        /// </summary>
        Transform m_Spine;
        Transform m_Chest;
        Transform m_Neck;
        Transform m_Head;
        /// <summary>
        /// Smoothed pitch in degrees; it is reset to 0 for the owner, on ragdoll switch, and it
        /// persists between frames otherwise.
        /// </summary>
        float     m_AppliedLookPitch;
        /// <summary>
        /// Previous world position of a remote player, used only by the speed fallback in
        /// ApplyRemoteLocomotion.
        /// </summary>
        Vector3   m_LastRemotePosition;
        /// <summary>Frame of m_LastRemotePosition; the fallback only trusts the previous frame's.</summary>
        int       m_LastRemoteFrame = int.MinValue;

        /// <summary>Pitch (degrees) currently written to the look bones.</summary>
        public float AppliedLookPitch => m_AppliedLookPitch;

        public Vector3 BodyLocalPosition = Vector3.zero;
        public Vector3 BodyLocalEuler = Vector3.zero;
        /// <summary>
        /// Uniform scale applied to the spawned body, e.g. 1.2 makes a 1.8 m rig stand 2.16 m tall.
        /// </summary>
        public float BodyScale = 1.2f;

        /// <summary>Multi-joint look pose amounts (0..1 of pitch).</summary>
        [Header("Look (procedural)")]
        [Range(0f, 1f)] public float SpineLookWeight = 0.4f;
        [Range(0f, 1f)] public float ChestLookWeight = 0.55f;
        [Range(0f, 1f)] public float HeadLookWeight  = 0.75f;
        /// <summary>
        /// Clamp in degrees on the resolved target pitch before it is spread over the bones.
        /// </summary>
        public float MaxLookPitch = 70f;

        /// <summary>
        /// Starts true so a body spawned in the air fires Jump on its first update.
        /// </summary>
        bool m_WasGrounded = true;
        /// <summary>
        /// -1 means the arm layer has not been resolved yet; resolved once on the first enable.
        /// </summary>
        int  m_FpsArmLayer = -1;

        static readonly int SpeedHash    = Animator.StringToHash("Speed");
        static readonly int GroundedHash = Animator.StringToHash("Grounded");
        static readonly int JumpHash     = Animator.StringToHash("Jump");

        void Awake()
        {
            m_NetworkPlayer   = GetComponent<NetworkPlayer>();
            m_Character       = GetComponent<PlayerCharacterController>();
            m_NetworkAnimator = GetComponent<NetworkAnimator>();
            // Hide the placeholder capsule as early as possible, before any body exists.
            HideCapsuleMesh();
        }

        void Start()
        {
            EnsureBody();
        }

        /// <summary>Creates the third-person body (idempotent). Used on Start and when Lobby begins.</summary>
        public void EnsureBody()
        {
            // Runs before the early returns so the capsule stays hidden even when no body can be
            // built.
            HideCapsuleMesh();

            // Idempotent: a second call never spawns a second body.
            if (m_BodyInstance != null)
            {
                return;
            }

            if (ThirdPersonPrefab == null)
            {
                return;
            }

            try
            {
                // Parented to this player so the body follows its transform.
                m_BodyInstance = Object.Instantiate(ThirdPersonPrefab, transform);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("PlayerAnimDriver failed to spawn third-person body: " + e.Message);
                return;
            }

            m_BodyInstance.name = "ThirdPersonBody";
            m_BodyInstance.transform.localPosition = BodyLocalPosition;
            m_BodyInstance.transform.localRotation = Quaternion.Euler(BodyLocalEuler);
            m_BodyInstance.transform.localScale    = Vector3.one * BodyScale;

            foreach (var mb in m_BodyInstance.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null)
                {
                    continue;
                }

                // Matched by type name, so no compile-time reference to that type is needed.
                if (mb.GetType().Name == "UIControllerDEMO")
                {
                    mb.enabled = false;
                }
            }

            // The first Animator found in the hierarchy is the one driven, IK-resolved and handed
            // to the ragdoll.
            m_Animator = m_BodyInstance.GetComponentInChildren<Animator>();

            if (m_Animator == null)
            {
                m_Animator = m_BodyInstance.AddComponent<Animator>();
            }

            if (LocomotionController != null)
            {
                m_Animator.runtimeAnimatorController = LocomotionController;
            }
            else
            {
                // Kept so the lobby idle controller can be swapped back to the prefab's own.
                LocomotionController = m_Animator.runtimeAnimatorController;
            }

            // Movement comes from the character controller or network, never from clip root
            // motion.
            m_Animator.applyRootMotion = false;
            // Keeps bones updating offscreen so IK, hitboxes and weapon attach points follow even
            // when the body is not visible.
            m_Animator.cullingMode     = AnimatorCullingMode.AlwaysAnimate;
            m_Animator.updateMode      = AnimatorUpdateMode.Normal;
            DisableLodCulling();

            // Remove decorative prefab MeshCollider components (straps, shells, etc.) —
            // they become static scene junk that blocks the player's own body.
            foreach (var mc in m_BodyInstance.GetComponentsInChildren<MeshCollider>(true))
            {
                // Destroy takes effect at end of frame, so the loop below still sees these
                // MeshColliders and disables them immediately too.
                Destroy(mc);
            }

            // All remaining prefab colliders are switched off; hitboxes are built separately by
            // PlayerMeshHitbox.
            foreach (var col in m_BodyInstance.GetComponentsInChildren<Collider>(true))
            {
                if (col != null)
                {
                    col.enabled = false;
                }
            }

            // Bones are resolved now and again after the controller swap, since Rebind can change
            // what the Animator reports.
            CacheLookBones();
            ClearArmCache();
            HideCapsuleMesh();

            // A coroutine cannot start on an inactive object; the deferred setup only runs when
            // this component is active and enabled.
            if (isActiveAndEnabled)
            {
                StartCoroutine(ApplyLocomotionNextFrame());
            }
        }

        Transform m_RightHand;
        Transform m_LeftHand;
        Transform m_ShoulderR;
        Transform m_ForearmR;
        Transform m_ShoulderL;
        Transform m_ForearmL;

        RuntimeAnimatorController m_StanceController;
        bool m_HasCrouchParameter;

        void ClearArmCache()
        {
            // Cleared together so a rebuilt body never mixes bones from an old instance.
            m_RightHand = m_LeftHand = m_ShoulderR = m_ForearmR = m_ShoulderL = m_ForearmL = null;
        }

        /// <summary>
        /// Clears cached arm/hand transforms so they are re-resolved on the next use.
        /// </summary>
        public void ClearArmBoneCache()
        {
            ClearArmCache();
        }

        /// <summary>Rig "Chest" bone for weapon attachment; null until body is built.</summary>
        public Transform GetChest()
        {
            if (m_Chest == null)
            {
                // Lazy resolve; stays null while no body or Animator exists.
                CacheLookBones();
            }

            return m_Chest;
        }

        /// <summary>Right hand bone for weapon holstering; null until body is built.</summary>
        public Transform GetRightHand()
        {
            if (m_RightHand != null)
            {
                return m_RightHand;
            }

            CacheArmBones();
            return m_RightHand;
        }

        /// <summary>Left hand bone (weapon support hand) for weapon holstering.</summary>
        public Transform GetLeftHand()
        {
            if (m_LeftHand != null)
            {
                return m_LeftHand;
            }

            CacheArmBones();
            return m_LeftHand;
        }

        /// <summary>
        /// Rig "Head" bone; null until body is built.
        /// </summary>
        public Transform GetHeadBone()
        {
            if (m_Head == null)
            {
                CacheLookBones();
            }

            return m_Head;
        }

        void CacheArmBones()
        {
            if (m_BodyInstance == null)
            {
                return;
            }

            var bodyRoot = m_BodyInstance.transform;

            if (m_RightHand == null)
            {
                // Explicit rig names take priority; the humanoid mapping is only a fallback.
                m_RightHand = FindBoneByName(bodyRoot, "Hand.R") ?? FindBoneByName(bodyRoot, "hand.R");
                if (m_RightHand == null && m_Animator != null && m_Animator.isHuman)
                {
                    m_RightHand = m_Animator.GetBoneTransform(HumanBodyBones.RightHand);
                }
            }

            if (m_LeftHand == null)
            {
                m_LeftHand = FindBoneByName(bodyRoot, "Hand.L") ?? FindBoneByName(bodyRoot, "hand.L");
                if (m_LeftHand == null && m_Animator != null && m_Animator.isHuman)
                {
                    m_LeftHand = m_Animator.GetBoneTransform(HumanBodyBones.LeftHand);
                }
            }

            // Each bone is looked up only while still null, so earlier hits are kept.
            if (m_ShoulderR == null)
            {
                m_ShoulderR = FindBoneByName(bodyRoot, "Shoulder.R");
            }

            if (m_ForearmR == null)
            {
                m_ForearmR = FindBoneByName(bodyRoot, "Forearm.R");
            }

            if (m_ShoulderL == null)
            {
                m_ShoulderL = FindBoneByName(bodyRoot, "Shoulder.L");
            }

            if (m_ForearmL == null)
            {
                m_ForearmL = FindBoneByName(bodyRoot, "Forearm.L");
            }

            // Humanoid fallback for rigs whose arm bones are not named Shoulder/Forearm.
            if (m_Animator != null && m_Animator.isHuman)
            {
                if (m_ShoulderR == null)
                {
                    m_ShoulderR = m_Animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                }

                if (m_ForearmR == null)
                {
                    m_ForearmR = m_Animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                }

                if (m_ShoulderL == null)
                {
                    m_ShoulderL = m_Animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                }

                if (m_ForearmL == null)
                {
                    m_ForearmL = m_Animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                }
            }
        }

        /// <summary>
        /// Two-bone IK for weapon holding: right hand on the gun grip, left hand support-gripping
        /// the fore-end. Solved directly on the body's arm bones with law-of-cosines angles.
        /// </summary>
        public void ApplyWeaponHoldIk(Vector3 rightTarget, Vector3 leftTarget, Vector3 rightHint, Vector3 leftHint)
        {
            // Bones are re-resolved before every solve; already-found bones are not searched
            // again.
            CacheArmBones();
            SolveTwoBoneIk(m_ShoulderR, m_ForearmR, m_RightHand, rightTarget, rightHint, null);
            SolveTwoBoneIk(m_ShoulderL, m_ForearmL, m_LeftHand, leftTarget, leftHint, null);
        }

        /// <summary>
        /// Left-arm-only two-bone IK: the left hand support-gripping the gun's fore-end.
        /// The right arm is left untouched.
        /// handRotation = optional grip orientation (world) for the left hand.
        /// </summary>
        public void ApplyLeftHandIk(Vector3 leftTarget, Vector3 leftHint, Quaternion? handRotation = null)
        {
            CacheArmBones();
            SolveTwoBoneIk(m_ShoulderL, m_ForearmL, m_LeftHand, leftTarget, leftHint, handRotation);
        }

        /// <summary>Right-arm mirror of <see cref="ApplyLeftHandIk"/>.</summary>
        public void ApplyRightHandIk(Vector3 rightTarget, Vector3 rightHint, Quaternion? handRotation = null)
        {
            CacheArmBones();
            SolveTwoBoneIk(m_ShoulderR, m_ForearmR, m_RightHand, rightTarget, rightHint, handRotation);
        }

        /// <summary>Two-bone IK on one arm: shoulder in its current spot, elbow bent toward the
        /// pole, wrist on the target, optional hand rotation.</summary>
        public static void SolveTwoBoneIk(
            Transform upper, Transform lower, Transform hand,
            Vector3 target, Vector3 pole, Quaternion? handRotation)
        {
            // A missing bone makes the whole solve a no-op, leaving the animated pose.
            if (upper == null || lower == null || hand == null)
            {
                return;
            }

            // Guards against zero-length bones or a target at the shoulder, which would divide by
            // zero below.
            const float lenEps = 0.0001f;

            Vector3 shoulderPos = upper.position;
            Vector3 elbowPos    = lower.position;
            Vector3 wristPos    = hand.position;

            Vector3 upperBone = elbowPos - shoulderPos;
            Vector3 lowerBone = wristPos - elbowPos;
            Vector3 reach0    = wristPos - shoulderPos;
            Vector3 toTarget  = target - shoulderPos;

            float upperLen  = upperBone.magnitude;
            float lowerLen  = lowerBone.magnitude;
            float reach0Len = reach0.magnitude;
            float targetLen = toTarget.magnitude;
            if (upperLen < lenEps || lowerLen < lenEps || targetLen < lenEps)
            {
                return;
            }

            // Clamp the reach to the arm's length, keeping a small margin so the elbow
            // triangle never fully straightens (the pole can never pick the wrong bend).
            float maxReach = upperLen + lowerLen - 0.001f;
            // Also keeps the target from folding the arm completely; e.g. upper 0.30 and lower
            // 0.25 give a reach range of 0.051 to 0.549.
            float minReach = Mathf.Abs(upperLen - lowerLen) + 0.001f;
            if (targetLen > maxReach)
            {
                // A target out of range is pulled along the same direction, e.g. 0.70 away becomes
                // 0.549 away, so the hand stops at full stretch instead of failing.
                toTarget *= maxReach / targetLen;
                targetLen = maxReach;
                target = shoulderPos + toTarget;
            }
            else if (targetLen < minReach)
            {
                toTarget *= minReach / targetLen;
                targetLen = minReach;
                target = shoulderPos + toTarget;
            }

            // Law-of-cosines angles: interior elbow angle of the current pose and of the
            // pose that reaches the target.
            float shoulderAngle = TriangleAngle(reach0Len, upperLen, lowerLen);
            // Example with 0.30 and 0.30 bones: current reach 0.42 gives about 88.9°, target reach
            // 0.50 gives about 112.9°, so the elbow turns by about -24° to open up.
            float reachAngle    = TriangleAngle(targetLen, upperLen, lowerLen);
            // Positive closes the elbow, negative opens it, relative to the current bend plane.
            float bendRad       = shoulderAngle - reachAngle;

            // Elbow bend axis = the arm's current bend plane; pole-steered when bent straight.
            Vector3 bendAxis = Vector3.Cross(upperBone, lowerBone);
            // A straight arm has no bend plane; fall back to the pole, then the target, then the
            // upper bone's right axis.
            if (bendAxis.sqrMagnitude < 1e-8f)
            {
                bendAxis = Vector3.Cross(pole - shoulderPos, lowerBone);
                if (bendAxis.sqrMagnitude < 1e-8f)
                {
                    bendAxis = Vector3.Cross(toTarget, lowerBone);
                }

                if (bendAxis.sqrMagnitude < 1e-8f)
                {
                    bendAxis = upper.right;
                }
            }
            bendAxis.Normalize();

            // The rotation is applied in world space on top of the forearm's current rotation, so
            // the wrist moves but the elbow stays put.
            lower.rotation = Quaternion.AngleAxis(bendRad * Mathf.Rad2Deg, bendAxis) * lower.rotation;

            // Shoulder takes the rest of the reach.
            reach0 = hand.position - shoulderPos;
            if (reach0.sqrMagnitude > 1e-8f)
            {
                // Swings the whole arm about the shoulder so the wrist lies on the target line;
                // bone lengths and the elbow angle are unchanged.
                upper.rotation = Quaternion.FromToRotation(reach0, target - shoulderPos) * upper.rotation;
            }

            // Aim the elbow-bend plane at the pole: rotate the bone chain around the
            // shoulder→wrist axis (so the hand keeps its target) until the elbow bends
            // toward the pole.
            elbowPos = lower.position;
            Vector3 wristNow = hand.position;
            upperBone = elbowPos - shoulderPos;
            reach0    = wristNow - shoulderPos;
            float reachSqr = reach0.sqrMagnitude;
            if (reachSqr > 1e-8f)
            {
                Vector3 reachDir   = reach0 / Mathf.Sqrt(reachSqr);
                Vector3 elbowPlane = Vector3.ProjectOnPlane(upperBone, reachDir);
                Vector3 polePlane  = Vector3.ProjectOnPlane(pole - shoulderPos, reachDir);
                // Skipped when the elbow or pole lies on the shoulder-wrist line, where the twist
                // direction is undefined.
                if (elbowPlane.sqrMagnitude > 1e-6f && polePlane.sqrMagnitude > 1e-6f)
                {
                    // Both vectors are perpendicular to the reach, so this rotates about the
                    // shoulder-wrist axis and the wrist stays on target.
                    upper.rotation = Quaternion.FromToRotation(elbowPlane, polePlane) * upper.rotation;
                }
            }

            // Set last, because every earlier rotation of the parent bones moves the hand.
            if (handRotation.HasValue)
            {
                hand.rotation = handRotation.Value;
            }
        }

        /// <summary>Interior angle (radians) of the triangle at the corner opposite
        /// <paramref name="oppositeLen"/>, with the two adjacent sides given.</summary>
        static float TriangleAngle(float oppositeLen, float sideB, float sideC)
        {
            // Law of cosines; the clamp below absorbs rounding and an out-of-range current reach,
            // so Acos never returns NaN.
            float cos = (sideB * sideB + sideC * sideC - oppositeLen * oppositeLen)
                      / (2f * sideB * sideC);
            return Mathf.Acos(Mathf.Clamp(cos, -1f, 1f));
        }

        /// <summary>
        /// First-person body display: moves the arm meshes onto the weapon camera's layer
        /// (or back to the player's layer when disabled).
        /// </summary>
        public void ApplyFirstPersonWeaponLayers(bool enable)
        {
            if (m_BodyInstance == null)
            {
                return;
            }

            // The arm layer comes from the weapons manager's layer mask, with 10 as fallback.
            int armLayer;
            // Resolved once and cached; later calls reuse it even if the weapons manager mask
            // changes.
            if (enable && m_FpsArmLayer < 0)
            {
                var pwm = GetComponent<PlayerWeaponsManager>();
                if (pwm != null && pwm.FpsWeaponLayer.value != 0)
                {
                    // Turns a single-bit mask into its layer index, e.g. a mask value of 4096
                    // gives layer 12; a multi-bit mask yields a rounded, in-between index.
                    m_FpsArmLayer = Mathf.RoundToInt(Mathf.Log(pwm.FpsWeaponLayer.value, 2f));
                }
                else
                {
                    m_FpsArmLayer = 10;
                }
            }

            // Disabling restores this player's own layer.
            armLayer = enable ? m_FpsArmLayer : gameObject.layer;

            foreach (var r in m_BodyInstance.GetComponentsInChildren<Renderer>(true))
            {
                if (!IsFirstPersonArmRenderer(r))
                {
                    continue;
                }
                r.gameObject.layer = armLayer;
            }
        }

        /// <summary>Arm, hand and shoulder meshes only (never hitbox / bonehit / ragdoll volumes or head).</summary>
        static bool IsFirstPersonArmRenderer(Renderer renderer)
        {
            string n = renderer.name.ToUpperInvariant();
            // Hitbox and ragdoll volumes are excluded first, so their names cannot match the arm
            // keywords below.
            if (n.StartsWith("HITBOX_") || n.StartsWith("BONEHIT_") || n.StartsWith("RAGDOLLCOL"))
            {
                return false;
            }

            // Head-area names win over arm names, e.g. "HEAD_ARMOR" is not an arm.
            if (n.Contains("HEAD") || n.Contains("HAIR") || n.Contains("BEARD") || n.Contains("EYE"))
            {
                return false;
            }

            return n.Contains("ARM") || n.Contains("HAND") || n.Contains("SHOULDER");
        }

        /// <summary>
        /// Destroys decorative LODGroup components and turns off low-detail mesh objects so the shared
        /// character model only uses LOD0 at all times. Skinned meshes are kept updating while offscreen.
        /// </summary>
        void DisableLodCulling()
        {
            if (m_BodyInstance == null)
            {
                return;
            }

            var lodGroups = m_BodyInstance.GetComponentsInChildren<LODGroup>(true);
            for (int i = 0; i < lodGroups.Length; i++)
            {
                if (lodGroups[i] != null)
                {
                    // Destroying the LODGroup stops Unity switching levels, so the renderer
                    // toggles below stay in effect.
                    Destroy(lodGroups[i]);
                }
            }

            foreach (var r in m_BodyInstance.GetComponentsInChildren<Renderer>(true))
            {
                string n = r.name;
                bool isLowDetail = n.IndexOf("lod1", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   n.IndexOf("lod2", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   n.IndexOf("lod3", System.StringComparison.OrdinalIgnoreCase) >= 0;
                // A name matching lod0 counts as high detail even if it also contains a
                // lower-level tag.
                bool isHigh = n.IndexOf("lod0", System.StringComparison.OrdinalIgnoreCase) >= 0;

                if (isLowDetail && !isHigh)
                {
                    r.gameObject.SetActive(false);
                }
                else if (isHigh)
                {
                    r.gameObject.SetActive(true);
                }

                if (r is SkinnedMeshRenderer smr)
                {
                    smr.updateWhenOffscreen = true;
                    // Large local bounds so the skinned mesh is not culled.
                    smr.localBounds = new Bounds(Vector3.up, Vector3.one * 3f);
                }
            }
        }

        void CacheLookBones()
        {
            // Resets all four so stale bones from a previous Animator or body never survive.
            m_Spine = m_Chest = m_Neck = m_Head = null;

            if (m_Animator == null)
            {
                return;
            }

            if (m_Animator.isHuman)
            {
                m_Spine = m_Animator.GetBoneTransform(HumanBodyBones.Spine);
                m_Chest = m_Animator.GetBoneTransform(HumanBodyBones.Chest)
                          ?? m_Animator.GetBoneTransform(HumanBodyBones.UpperChest);
                m_Neck  = m_Animator.GetBoneTransform(HumanBodyBones.Neck);
                m_Head  = m_Animator.GetBoneTransform(HumanBodyBones.Head);
            }

            // Name search covers the body when present, else this object's hierarchy.
            Transform root = m_BodyInstance != null ? m_BodyInstance.transform : transform;

            if (m_Head == null)
            {
                m_Head = FindBoneByName(root, "Head");
            }

            if (m_Neck == null)
            {
                m_Neck = FindBoneByName(root, "Neck");
            }

            if (m_Chest == null)
            {
                m_Chest = FindBoneByName(root, "Chest") ?? FindBoneByName(root, "Spine2");
            }

            if (m_Spine == null)
            {
                // Hips are the last resort for the spine weight.
                m_Spine = FindBoneByName(root, "Spine") ?? FindBoneByName(root, "hips") ?? FindBoneByName(root, "Hips");
            }
        }

        static Transform FindBoneByName(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            // Case-insensitive, depth-first; the first match in child order wins.
            if (string.Equals(root.name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindBoneByName(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        System.Collections.IEnumerator ApplyLocomotionNextFrame()
        {
            // Waits one frame so the freshly spawned body's own components have started before the
            // controller swap and rebinding.
            yield return null;
            if (m_Animator == null)
            {
                yield break;
            }

            if (LocomotionController != null)
            {
                m_Animator.runtimeAnimatorController = LocomotionController;
                m_Animator.Rebind();
                // Evaluates the pose at time 0 so bones read below already hold the new
                // controller's pose.
                m_Animator.Update(0f);
            }

            CacheLookBones();
            ClearArmCache();
            CacheArmBones();

            // FishNet NetworkAnimator syncs only the animator it was initialized with.
            // On spawned players we swap animators onto this body — re-point the network
            // component at our instance and disable FishNet parameter polling.
            if (m_NetworkAnimator != null)
            {
                m_NetworkAnimator.SetAnimator(m_Animator);
                // Parameters are driven locally from NetworkPlayer values instead; SetRagdoll also
                // keeps it off.
                m_NetworkAnimator.enabled = false;
            }

            // Hitboxes and ragdoll are built only after bones are rebound, since both read the
            // rig.
            BuildMeshHitbox();
            BuildRagdoll();

            if (m_NetworkPlayer != null)
            {
                m_NetworkPlayer.RefreshBodyVisibility();
            }

            var handAttach = GetComponent<PlayerHandWeaponAttach>();
            if (handAttach != null)
            {
                handAttach.QueueRefresh();
            }
        }

        /// <summary>Builds the body hitboxes; they are enabled only for living remote spawned players.</summary>
        void BuildMeshHitbox()
        {
            var mh = GetComponent<PlayerMeshHitbox>();
            if (mh == null)
            {
                mh = gameObject.AddComponent<PlayerMeshHitbox>();
            }

            mh.BuildFromBody(m_BodyInstance);

            var np = m_NetworkPlayer != null ? m_NetworkPlayer : GetComponent<NetworkPlayer>();
            if (np != null && np.IsSpawned)
            {
                // Hitboxes and the blocker are active only for living players simulated elsewhere;
                // the local player never hits its own body.
                bool enable = !np.IsDead && !np.IsLocallySimulated;
                mh.SetHitboxesEnabled(enable);
                mh.SetBlockerSolid(enable);
            }
            else
            {
                mh.SetHitboxesEnabled(false);
                mh.SetBlockerSolid(false);
            }
        }

        void BuildRagdoll()
        {
            if (m_BodyInstance == null || m_Animator == null)
            {
                return;
            }

            m_Ragdoll = m_BodyInstance.GetComponent<PlayerRagdoll>();
            if (m_Ragdoll == null)
            {
                m_Ragdoll = m_BodyInstance.AddComponent<PlayerRagdoll>();
            }

            // Building is done once per body instance.
            if (m_Ragdoll.IsBuilt)
            {
                return;
            }

            m_Ragdoll.Build(m_Animator);
        }

        /// <summary>Switches between live animated body and limp ragdoll (death presentation).</summary>
        public void SetRagdoll(bool active)
        {
            if (m_BodyInstance == null)
            {
                // Allows death presentation before Start has built a body.
                EnsureBody();
            }

            if (m_Ragdoll == null)
            {
                BuildRagdoll();
            }

            if (m_Ragdoll == null)
            {
                return;
            }

            // Covers a ragdoll component that exists on the body but was never built.
            if (!m_Ragdoll.IsBuilt)
            {
                m_Ragdoll.Build(m_Animator);
            }

            Vector3 velocity = Vector3.zero;
            if (m_Character != null)
            {
                // Passed to the ragdoll as its starting velocity.
                velocity = m_Character.CharacterVelocity;
            }

            if (m_NetworkAnimator != null)
            {
                m_NetworkAnimator.enabled = false;
            }

            m_Ragdoll.SetRagdoll(active, velocity);
            // Resets the look pose so revival starts from a neutral pitch.
            m_AppliedLookPitch = 0f;

            var handAttach = GetComponent<PlayerHandWeaponAttach>();
            if (handAttach != null)
            {
                if (active)
                {
                    // The held weapon is detached on death and re-attached on revival.
                    handAttach.Detach(true);
                }
                else
                {
                    handAttach.QueueRefresh();
                }
            }
        }

        void Update()
        {
            if (m_Animator == null)
            {
                return;
            }

            // Dead, ragdolled or replayed bodies get no locomotion from this update; replay is
            // driven by ApplyReplayLocomotion.
            if (IsRagdollActive ||
                (m_NetworkPlayer != null && m_NetworkPlayer.IsDead))
            {
                return;
            }

            if (m_NetworkPlayer != null && m_NetworkPlayer.IsReplayPresentation)
            {
                return;
            }

            // Mirror NetworkPlayer setup: Lobby idle vs match locomotion.
            bool lobbyMode = m_NetworkPlayer != null && m_NetworkPlayer.IsPartyLobbyMode;
            // Lobby idle only replaces the locomotion controller when one is assigned.
            var wantedController = lobbyMode && LobbyAnimatorController != null
                ? LobbyAnimatorController
                : LocomotionController;
            // Swapping only on change avoids a Rebind, which resets the pose, every frame.
            if (wantedController != null && m_Animator.runtimeAnimatorController != wantedController)
            {
                m_Animator.runtimeAnimatorController = wantedController;
                m_Animator.Rebind();
                m_Animator.Update(0f);
            }

            if (lobbyMode && LobbyAnimatorController != null)
            {
                // Standing idle only — do not drive locomotion/jump params.
                return;
            }

            // Reached only in lobby mode without a lobby controller: holds the locomotion
            // controller still.
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsPartyLobbyMode)
            {
                m_Animator.SetFloat(SpeedHash, 0f);
                m_Animator.SetBool(GroundedHash, true);
                return;
            }

            // Remote players: use values from NetworkPlayer
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsSpawned && !m_NetworkPlayer.IsLocallySimulated)
            {
                ApplyRemoteLocomotion();
                return;
            }

            // Local player (or offline): drive from CharacterController
            if (m_Character == null)
            {
                return;
            }

            Vector3 vel   = m_Character.CharacterVelocity;
            // Only horizontal speed drives Speed, so falling or jumping does not read as running.
            Vector3 hVel  = Vector3.ProjectOnPlane(vel, Vector3.up);
            float speed   = hVel.magnitude;

            m_Animator.SetFloat(SpeedHash,    speed);
            m_Animator.SetBool(GroundedHash,  m_Character.IsGrounded);

            // Fires on any loss of ground, including walking off a ledge, once per transition.
            if (m_WasGrounded && !m_Character.IsGrounded)
            {
                m_Animator.SetTrigger(JumpHash);
            }
            m_WasGrounded = m_Character.IsGrounded;
        }

        void ApplyRemoteLocomotion()
        {
            bool lobbyMode = m_NetworkPlayer != null && m_NetworkPlayer.IsPartyLobbyMode;
            var wantedController = lobbyMode && LobbyAnimatorController != null
                ? LobbyAnimatorController
                : LocomotionController;

            if (wantedController != null && m_Animator.runtimeAnimatorController != wantedController)
            {
                m_Animator.runtimeAnimatorController = wantedController;
                m_Animator.Rebind();
                m_Animator.Update(0f);
            }

            if (lobbyMode && LobbyAnimatorController != null)
            {
                return;
            }

            if (m_NetworkPlayer != null && m_NetworkPlayer.IsPartyLobbyMode)
            {
                m_Animator.SetFloat(SpeedHash, 0f);
                m_Animator.SetBool(GroundedHash, true);
                return;
            }

            float speed    = m_NetworkPlayer.AnimSpeed;
            bool  grounded = m_NetworkPlayer.AnimGrounded;

            // Fallback: compute speed from position if synced value is 0 and the last position
            // is from the previous frame, not from before a death, lobby or replay.
            if (speed < 0.01f && m_LastRemoteFrame == Time.frameCount - 1)
            {
                Vector3 moved = transform.position - m_LastRemotePosition;
                // Avoids dividing by a zero frame time, e.g. while paused.
                float dt = Time.deltaTime > 0.0001f ? Time.deltaTime : 0.016f;
                speed = Vector3.ProjectOnPlane(moved / dt, Vector3.up).magnitude;
            }
            // Updated every frame so the fallback always measures one frame of movement.
            m_LastRemotePosition = transform.position;
            m_LastRemoteFrame = Time.frameCount;

            m_Animator.SetFloat(SpeedHash,   speed);
            m_Animator.SetBool(GroundedHash, grounded);

            if (m_WasGrounded && !grounded)
            {
                m_Animator.SetTrigger(JumpHash);
            }
            m_WasGrounded = grounded;
        }

        /// <summary>Locomotion for match-replay presentation (same sync fields as remote spawned players).</summary>
        public void ApplyReplayLocomotion(float speed, bool grounded)
        {
            if (m_Animator == null)
            {
                return;
            }

            // Same jump-edge rule as live players, sharing the grounded state with them.
            m_Animator.SetFloat(SpeedHash, speed);
            m_Animator.SetBool(GroundedHash, grounded);

            if (m_WasGrounded && !grounded)
            {
                m_Animator.SetTrigger(JumpHash);
            }

            m_WasGrounded = grounded;
        }

        void LateUpdate()
        {
            if (m_Animator != null)
            {
                // Re-check for a "Crouched" parameter whenever the controller changes.
                if (m_StanceController != m_Animator.runtimeAnimatorController)
                {
                    m_StanceController = m_Animator.runtimeAnimatorController;
                    m_HasCrouchParameter = false;
                    foreach (var parameter in m_Animator.parameters)
                    {
                        if (parameter.name == "Crouched")
                        {
                            m_HasCrouchParameter = true;
                        }
                    }
                }

                if (m_HasCrouchParameter)
                {
                    // Network crouch state wins whenever a NetworkPlayer exists, for local and
                    // remote alike.
                    m_Animator.SetBool("Crouched",
                        m_NetworkPlayer != null
                            ? m_NetworkPlayer.IsCrouched
                            : m_Character != null && m_Character.IsCrouching);
                }
            }

            // The look pose would fight the ragdoll's physics-driven bones.
            if (IsRagdollActive)
            {
                return;
            }

            ApplyLookPose();
        }

        /// <summary>
        /// Procedural look from a single scalar pitch (degrees, + = up), spread over
        /// spine, chest, neck and head bones.
        /// </summary>
        void ApplyLookPose()
        {
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsPartyLobbyMode)
            {
                return;
            }

            if (m_BodyInstance == null)
            {
                return;
            }

            bool replay = m_NetworkPlayer != null && m_NetworkPlayer.IsReplayPresentation;
            // The owner's body gets no pitch, and the pitch resets so it is neutral if ownership
            // or replay state changes.
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsSpawned && m_NetworkPlayer.IsOwner && !replay)
            {
                m_AppliedLookPitch = 0f;
                return;
            }

            if (m_Head == null && m_Chest == null && m_Spine == null)
            {
                CacheLookBones();
            }

            float targetPitch = ResolveTargetPitch();
            // Clamped before smoothing, so the smoothed value never exceeds the range either.
            targetPitch = Mathf.Clamp(targetPitch, -MaxLookPitch, MaxLookPitch);

            // Frame-rate-independent smoothing: at 60 fps each frame closes about 39% of the gap.
            m_AppliedLookPitch = Mathf.Lerp(m_AppliedLookPitch, targetPitch,
                                            1f - Mathf.Exp(-30f * Time.deltaTime));

            ApplyBonePitch(m_Spine, m_AppliedLookPitch * SpineLookWeight);
            ApplyBonePitch(m_Chest, m_AppliedLookPitch * ChestLookWeight);
            // The neck gets 45% of the head share; at 40° pitch the bones get 16°, 22°, 13.5° and
            // 30°.
            ApplyBonePitch(m_Neck,  m_AppliedLookPitch * HeadLookWeight * 0.45f);
            ApplyBonePitch(m_Head,  m_AppliedLookPitch * HeadLookWeight);
        }

        float ResolveTargetPitch()
        {
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsSpawned)
            {
                // Owner in replay reads its own camera angle; other spawned players read the
                // synced pitch.
                if (m_NetworkPlayer.IsOwner && m_Character != null)
                {
                    return m_Character.CameraVerticalAngle;
                }

                return m_NetworkPlayer.LookPitch;
            }

            if (m_Character != null)
            {
                return m_Character.CameraVerticalAngle;
            }

            return 0f;
        }

        void ApplyBonePitch(Transform bone, float pitchDegrees)
        {
            // Near-zero pitches are skipped to avoid needless bone writes.
            if (bone == null || Mathf.Abs(pitchDegrees) < 0.01f)
            {
                return;
            }

            // Added each LateUpdate onto the pose the Animator wrote this frame, about this
            // player's right axis.
            bone.Rotate(transform.right, pitchDegrees, Space.World);
        }

        /// <summary>
        /// Shows the full third-person body or hides it (placeholder Capsule is always hidden).
        /// </summary>
        public void SetBodyVisible(bool visible)
        {
            SetBodyVisibility(visible ? BodyVisMode.Full : BodyVisMode.Hidden);
        }

        /// <summary>
        /// Body visibility / presentation modes:
        ///   Hidden           — nothing drawn (ragdoll hides itself separately)
        ///   Full             — full third-person model (spectate, lobby, death)
        ///   FirstPersonArms  — only the arms and hands; torso, head, neck and legs stay hidden.
        ///                      Pure presentation: the hidden parts are still animated.
        /// </summary>
        public enum BodyVisMode { Hidden, Full, FirstPersonArms }

        public void SetBodyVisibility(BodyVisMode mode)
        {
            // The capsule stays hidden in every mode, even when no body exists.
            HideCapsuleMesh();

            if (m_BodyInstance == null)
            {
                return;
            }

            // Force hidden while the party profile (haircut/body type) hasn't been applied yet,
            // so the default head/model never flashes in multiplayer before the mods are in place.
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsPartyLobbyMode && !m_NetworkPlayer.PartyProfileReady)
            {
                // This override applies to every requested mode, including Full.
                mode = BodyVisMode.Hidden;
            }

            bool anyVisible = mode != BodyVisMode.Hidden;
            bool fpArms = mode == BodyVisMode.FirstPersonArms;

            if (!anyVisible)
            {
                if (m_BodyInstance.activeSelf)
                {
                    m_BodyInstance.SetActive(false);
                }

                var outlineOff = GetComponent<PlayerTeamOutline>();
                if (outlineOff != null)
                {
                    // The team argument is a placeholder; the outline is switched off.
                    outlineOff.Apply(m_BodyInstance, ArenaTeam.Red, false);
                }

                return;
            }

            if (!m_BodyInstance.activeSelf)
            {
                m_BodyInstance.SetActive(true);
            }

            foreach (var r in m_BodyInstance.GetComponentsInChildren<Renderer>(true))
            {
                // These prefixes are matched case-sensitively here, unlike in
                // IsFirstPersonArmRenderer.
                if (r.transform.name.StartsWith("Hitbox_") ||
                    r.transform.name.StartsWith("BoneHit_") ||
                    r.transform.name.StartsWith("RagdollCol"))
                {
                    continue;
                }

                // Skip renderers reparented to a held weapon (hand attach).
                if (r.GetComponentInParent<Unity.FPS.Game.WeaponController>() != null)
                {
                    continue;
                }

                if (fpArms)
                {
                    // First-person body display: hide the head/neck completely (no throat or chin
                    // rig showing in view); let the arms render.
                    bool armRenderer = IsFirstPersonArmRenderer(r);
                    // A renderer must look like an arm and have no head-area name on itself or a
                    // parent.
                    r.enabled = armRenderer && !IsHeadRenderer(r);
                }
                else
                {
                    r.enabled = true;
                }
            }

            if (!fpArms)
            {
                // Full view re-applies clothing hiding, since the loop above enabled every
                // renderer.
                PartySession.RequestClothingHideMaskRefresh(m_BodyInstance);
            }

            var outline = GetComponent<PlayerTeamOutline>();
            if (outline == null)
            {
                outline = gameObject.AddComponent<PlayerTeamOutline>();
            }

            // Outlines are shown only on other players' visible bodies outside the lobby.
            bool showTeamOutline = anyVisible &&
                                   m_NetworkPlayer != null &&
                                   !m_NetworkPlayer.IsOwner &&
                                   !m_NetworkPlayer.IsPartyLobbyMode;
            var team = m_NetworkPlayer != null ? m_NetworkPlayer.Team : ArenaTeam.Red;
            outline.Apply(m_BodyInstance, team, showTeamOutline);
        }

        /// <summary>Re-applies team outline after party team changes (e.g. Red → Blue on join).</summary>
        public void RefreshTeamOutline()
        {
            if (m_BodyInstance == null)
            {
                return;
            }

            var outline = GetComponent<PlayerTeamOutline>();
            if (outline == null)
            {
                outline = gameObject.AddComponent<PlayerTeamOutline>();
            }

            // Unlike SetBodyVisibility, this also hides the outline on dead players.
            bool showOutline = m_NetworkPlayer != null
                               && !m_NetworkPlayer.IsOwner
                               && !m_NetworkPlayer.IsDead
                               && !m_NetworkPlayer.IsPartyLobbyMode;
            var team = m_NetworkPlayer != null
                ? m_NetworkPlayer.Team
                : ArenaTeam.Red;
            outline.Apply(m_BodyInstance, team, showOutline);
        }

        static bool IsHeadRenderer(Renderer renderer)
        {
            string n = renderer.name.ToUpperInvariant();
            var t = renderer.transform;
            // Walks from the renderer up its parents, so meshes under a head bone count as head.
            while (t != null)
            {
                string tn = t.name.ToUpperInvariant();
                if (tn.Contains("HEAD") || tn.Contains("HAIR") || tn.Contains("BEARD") ||
                    tn.Contains("EYE") || tn.Contains("BROW") || tn.Contains("MUSTACHE") ||
                    tn.Contains("MOUSTACHE") || tn == "HEAD")
                {
                    return true;
                }

                t = t.parent;
                // Stops at the body root or a customizable root so names above it cannot match.
                if (t != null && (t.name == "ThirdPersonBody" || t.name.Contains("Customizable")))
                {
                    break;
                }
            }

            // Reached only when no checked name matched; re-checks the renderer's own name.
            return n.Contains("HEAD") || n.Contains("HAIR") || n.Contains("BEARD");
        }

        public void HideCapsuleMesh()
        {
            // Only a direct child named exactly "Capsule" is hidden; its collider is turned off as
            // well.
            Transform capsule = transform.Find("Capsule");
            if (capsule == null)
            {
                return;
            }

            var mr = capsule.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.enabled = false;
            }

            var col = capsule.GetComponent<CapsuleCollider>();
            if (col != null)
            {
                col.enabled = false;
            }
        }
    }
}

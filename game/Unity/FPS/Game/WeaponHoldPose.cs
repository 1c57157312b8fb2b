/*
 * Stores per-weapon data for how the weapon is placed and held in first and third person: offsets,
 * an optional arms pose override, grip and elbow hint transforms, IK targets and weights, sprint
 * offsets and animator trigger names. The class itself only stores this data, draws gizmos for the
 * assigned grip transforms while selected, and resolves the first-person arms pose. GetOrNull
 * fetches it from a WeaponController's GameObject.
 */
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Per-weapon hand placement and local arm animation. Attach to a weapon fab;
    /// all offsets are weapon-local (child of WeaponSocket / WeaponBone).
    /// </summary>
    [DisallowMultipleComponent]
    public class WeaponHoldPose : MonoBehaviour
    {
        [Header("First-person ADS / sprint")] public Vector3 AdsPositionOffset;
        [Header("First-person ADS / sprint")] public Vector3 AdsRotationOffset;

        [Header("First-person (camera socket)")]
        public Vector3 FpsLocalPosition = Vector3.zero;
        public Vector3 FpsLocalEuler = Vector3.zero;
        public Vector3 FpsLocalScale = Vector3.one;

        [Header("First-person arms override")]
        /// <summary>
        /// When off, arms remain authored; when on, these serialized arm values
        /// are used for the first-person arms pose.
        /// </summary>
        public bool OverrideFpArmsPose;
        /// <summary>
        /// Read only by ResolveFpArmsPose, and only while OverrideFpArmsPose is on, together with
        /// FpArmsLocalScale further down.
        /// </summary>
        public Vector3 FpArmsLocalPosition;
        public Vector3 FpArmsLocalEuler;

        /// <summary>
        /// Each assigned grip or hint is marked by OnDrawGizmosSelected with a coloured sphere and
        /// a short ray along its forward axis.
        /// </summary>
        [Header("Editable first-person grips (weapon-local transforms)")]
        public Transform RightHandGrip;
        [Header("Editable first-person grips (weapon-local transforms)")]
        public Transform LeftHandGrip;
        [Header("Editable first-person grips (weapon-local transforms)")]
        public Transform RightElbowHint;
        [Header("Editable first-person grips (weapon-local transforms)")]
        public Transform LeftElbowHint;
        /// <summary>Optional animator controller for the first-person arms.</summary>
        [Header("Optional local arm animation")]
        public RuntimeAnimatorController ArmsAnimatorController;
        public Vector3 RightFingerCurlEuler;
        public Vector3 LeftFingerCurlEuler;
        /// <summary>
        /// Optional authored target for the trigger finger only.
        /// </summary>
        [Header("Trigger finger (optional, weapon-local target)")]
        [Tooltip("Place at the trigger surface. Only the local visual index finger follows this target.")]
        public Transform TriggerFingerTarget;

        /// <summary>
        /// TpGripLocalPosition starts equal to RightHandGripLocalPosition, but they are separate
        /// fields, so editing one leaves the other unchanged.
        /// </summary>
        [Header("Third-person (right hand / WeaponBone)")]
        [Tooltip("Offset of the gun grip relative to Hand.R.")]
        public Vector3 TpGripLocalPosition = new Vector3(0.03f, 0.06f, 0.02f);
        public Vector3 TpGripLocalEuler = Vector3.zero;
        public Vector3 TpAimEuler = Vector3.zero;

        [Tooltip("World scale of this gun in other players' hands.")] public Vector3 TpLocalScale = new Vector3(0.85f, 0.85f, 0.85f);

        [Header("Third-person left hand IK")]
        [Tooltip("Left support hand target relative to WeaponBone (forward = along barrel).")]
        public Vector3 LeftHandGripLocalPosition = new Vector3(0f, 0.02f, 0.18f);
        public Vector3 LeftHandGripLocalEuler = Vector3.zero;

        [Header("Third-person right hand IK")]
        [Tooltip("Right firing-hand target relative to WeaponBone. Used when PlayerHandWeaponAttach.EnableRightHandIk is on.")]
        public Vector3 RightHandGripLocalPosition = new Vector3(0.03f, 0.06f, 0.02f);
        public Vector3 RightHandGripLocalEuler = Vector3.zero;
        public Vector3 FpArmsLocalScale = Vector3.one;
        [Header("First-person hand IK")]
        public bool EnableFpRightHandIk = true;
        /// <summary>
        /// Hidden from the Inspector but still serialized, so values already saved on a weapon
        /// asset take precedence over these defaults.
        /// </summary>
        [HideInInspector]
        public Vector3 FpRightHandIkLocalPosition = new Vector3(0.02f, -0.03f, 0.08f);
        [HideInInspector]
        public Vector3 FpRightHandIkLocalEuler = new Vector3(8f, 0f, 0f);

        public bool EnableFpLeftHandIk = true;
        [HideInInspector]
        public Vector3 FpLeftHandIkLocalPosition = new Vector3(0f, 0.02f, 0.18f);
        [HideInInspector]
        public Vector3 FpLeftHandIkLocalEuler = Vector3.zero;

        /// <summary>
        /// Range limits these weights to 0..1 in the Inspector only; values assigned from code are
        /// not clamped.
        /// </summary>
        [Range(0f, 1f)] public float RightHandWeight = 1f;
        [Range(0f, 1f)] public float LeftHandWeight = 1f;
        [Range(0f, 1f)] public float HandRotationWeight = 1f;

        public Vector3 SprintPositionOffset = new Vector3(0f, -0.035f, -0.015f);
        public Vector3 SprintRotationOffset = new Vector3(-8f, -6f, 6f);

        public string ReloadTrigger = "Reload";

        public string FireTrigger = "Fire";
        [Range(0f, 1f)]
        public float ReloadLeftHandWeight = 0.25f;
        [Range(0f, 1f)] public float TriggerFingerWeight = 1f;

        private void OnDrawGizmosSelected()
        {
            DrawGrip(RightHandGrip, Color.cyan); DrawGrip(LeftHandGrip, Color.yellow); DrawGrip(RightElbowHint, Color.green); DrawGrip(LeftElbowHint, Color.green); DrawGrip(TriggerFingerTarget, Color.magenta);
        }
        /// <summary>
        /// An unassigned grip draws nothing. The 0.025 sphere radius and 0.1 ray length are in
        /// world units, because grip.position and grip.forward are world-space.
        /// </summary>
        private static void DrawGrip(Transform grip, Color color)
        {
            if (grip == null) return; Gizmos.color = color; Gizmos.DrawWireSphere(grip.position, 0.025f); Gizmos.DrawRay(grip.position, grip.forward * 0.1f);
        }
        /// <summary>
        /// All or nothing: with the override on, all three outputs come from the serialized fields,
        /// scale included, and the defaults are ignored. Otherwise the caller's defaults pass
        /// through unchanged.
        /// </summary>
        public void ResolveFpArmsPose(Vector3 defaultPosition, Vector3 defaultEuler, Vector3 defaultScale, out Vector3 position, out Vector3 euler, out Vector3 scale)
        {
            if (OverrideFpArmsPose) { position = FpArmsLocalPosition; euler = FpArmsLocalEuler; scale = FpArmsLocalScale; }
            else { position = defaultPosition; euler = defaultEuler; scale = defaultScale; }
        }
        /// <summary>
        /// Returns null for a null weapon or for one without this component on the same GameObject;
        /// GetComponent does not search children.
        /// </summary>
        public static WeaponHoldPose GetOrNull(WeaponController weapon)
        {
            return weapon != null ? weapon.GetComponent<WeaponHoldPose>() : null;
        }
    }
}

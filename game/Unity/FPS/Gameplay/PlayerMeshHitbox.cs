/*
 * Builds shot-raycast colliders for a player body and keeps a movement blocker sized to the
 * player's stance. BuildFromBody first destroys earlier bone hitboxes and hides the root's
 * "Capsule" child. It then sets up one trigger capsule named "PlayerBlocker" under the root and
 * adds a trigger collider on each bone it finds, through the humanoid Animator or, failing that,
 * by bone name. Each built collider gets a Damageable and is set to ignore the root
 * CharacterController. LateUpdate resizes the blocker every frame, and the public toggles switch
 * its trigger state or enable all colliders together.
 */
using System.Collections.Generic;
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Skinned 파츠에 Animator 본 폴백 콜라이더를 붙여 샷 레이캐스트를 유지합니다.
    /// 이 컴포넌트는 루트의 CharacterController와 같은 오브젝트에서 실행됩니다.
    /// CC 계층 바로 아래의 PlayerBlocker 캡슐이 플레이어 몸통 블로커 역할을 합니다.
    /// 정밀 히트박스는 본(BoneHit_*) 아래에 둡니다.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class PlayerMeshHitbox : MonoBehaviour
    {
        /// <summary>
        /// Holds only bone colliders made by CreateHitboxOnBone; the blocker is kept apart, so
        /// Clear destroys these while the blocker survives and is reused.
        /// </summary>
        readonly List<Collider> m_Hitboxes = new List<Collider>();
        CharacterController m_Controller;
        CapsuleCollider m_Blocker;
        /// <summary>
        /// True after BuildFromBody when at least one bone collider or the blocker exists; Clear
        /// resets it.
        /// </summary>
        bool m_Ready;

        /// <summary>
        /// Bones the avatar does not map (often UpperChest) are skipped by the null check in
        /// AddHumanoidBoneHitbox; with no feet listed, legs end at the lower leg.
        /// </summary>
        static readonly HumanBodyBones[] k_Bones = new HumanBodyBones[]
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest,
            HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg
        };

        /// <summary>
        /// Matched case-insensitively by FindBoneByName; only "Head" becomes a sphere, and every
        /// other name gets a 0.1 capsule.
        /// </summary>
        static readonly string[] k_NameBones = new string[]
        {
            "hips", "Spine1", "Spine2", "Chest", "Neck", "Head",
            "Shoulder.L", "Forearm.L", "Hand.L", "Shoulder.R", "Forearm.R", "Hand.R",
            "Thigh.L", "Shin.L", "Thigh.R", "Shin.R"
        };

        /// <summary>bodyRoot는 표시 body(PlayerAnimDriver의 hips)입니다.</summary>
        public void BuildFromBody(GameObject bodyRoot)
        {
            // Clearing first keeps repeated builds from stacking duplicate hitboxes on the same
            // bones.
            Clear();
            // A null root leaves no bone hitboxes and m_Ready false, but a blocker from an earlier
            // build stays in place.
            if (bodyRoot == null)
            {
                return;
            }

            // Fetched before the blocker and hitboxes are made because both use it for
            // IgnoreCollision.
            m_Controller = GetComponent<CharacterController>();
            DisableVisualCapsule();
            EnsureBlocker();

            // GetComponentInChildren also checks bodyRoot itself, so an Animator on the root
            // counts.
            Animator animator = bodyRoot.GetComponentInChildren<Animator>();
            if (animator != null && animator.isHuman)
            {
                for (int i = 0; i < k_Bones.Length; i++)
                {
                    AddHumanoidBoneHitbox(animator, k_Bones[i]);
                }
            }
            else
            {
                // Name search is the fallback when there is no Animator or its avatar is not
                // humanoid.
                for (int i = 0; i < k_NameBones.Length; i++)
                {
                    AddNamedBoneHitbox(bodyRoot.transform, k_NameBones[i]);
                }
            }

            m_Ready = m_Hitboxes.Count > 0 || m_Blocker != null;
        }

        void EnsureBlocker()
        {
            // 본 레벨 콜라이더가 아닌 CC 계층 바로 아래에 두어 PlayerAnimDriver의
            // 본 트랜스폼 쓰기의 영향을 받지 않도록 합니다.
            Transform existing = transform.Find("PlayerBlocker");
            // Reusing an existing child means repeated builds never add a second blocker.
            GameObject blk = existing != null ? existing.gameObject : new GameObject("PlayerBlocker");
            blk.transform.SetParent(transform, false);
            // Initial pose only: LateUpdate overwrites height and position each frame, moving the
            // centre to half the stance height.
            blk.transform.localPosition = new Vector3(0f, 1f, 0f);
            blk.transform.localRotation = Quaternion.identity;
            // Copying the root's layer lets layer-masked raycasts treat the blocker like the
            // player.
            blk.layer = gameObject.layer;

            m_Blocker = blk.GetComponent<CapsuleCollider>();
            if (m_Blocker == null)
            {
                m_Blocker = blk.AddComponent<CapsuleCollider>();
            }
            // Starts as a trigger; SetBlockerSolid is what makes it block movement.
            m_Blocker.isTrigger = true;
            m_Blocker.height = 1.8f;
            m_Blocker.radius = 0.35f;
            m_Blocker.center = Vector3.zero;
            m_Blocker.direction = 1;

            // The Damageable here lets shots that hit the body blocker, not just a bone, register
            // damage.
            if (blk.GetComponent<Damageable>() == null)
            {
                blk.AddComponent<Damageable>();
            }

            if (m_Controller != null)
            {
                // Without this the player's own controller would collide with its blocker once it
                // is made solid.
                Physics.IgnoreCollision(m_Controller, m_Blocker, true);
            }
        }

        /// <summary>
        /// 이동 차단용 블로커를 단단하게(트리거 해제) 또는 트리거로 전환합니다. 본 히트박스(BoneHit)는
        /// 건드리지 않고 블로커만 토글합니다.
        /// </summary>
        public void SetBlockerSolid(bool solid)
        {
            if (m_Blocker == null)
            {
                // Lets the toggle work before BuildFromBody; m_Controller may still be null then,
                // so the ignore step is skipped.
                EnsureBlocker();
            }
            if (m_Blocker == null)
            {
                return;
            }
            m_Blocker.isTrigger = !solid;
            if (m_Controller != null)
            {
                Physics.IgnoreCollision(m_Controller, m_Blocker, true);
            }
        }

        /// <summary>
        /// Runs every frame once a blocker exists.
        /// </summary>
        void LateUpdate()
        {
            if (m_Blocker == null)
            {
                return;
            }
            PlayerCharacterController pcc = GetComponent<PlayerCharacterController>();
            // body에 동기화된 NetworkPlayer.IsCrouched를 따라, 완료된 자세 높이로 블로커를 맞춥니다.
            NetworkPlayer np = GetComponent<NetworkPlayer>();
            // The synced NetworkPlayer flag takes priority, so every client sizes the blocker from
            // the same crouch state.
            bool crouching = np != null ? np.IsCrouched : (pcc != null && pcc.IsCrouching);
            // Crouch height is clamped to at least the capsule diameter: crouching 0.5 with radius
            // 0.35 gives 0.7; with no PlayerCharacterController the height is fixed at 1.8.
            float currentHeight = pcc != null
                ? (crouching
                    ? Mathf.Max(pcc.CapsuleHeightCrouching, 2f * (m_Controller != null ? m_Controller.radius : m_Blocker.radius))
                    : pcc.CapsuleHeightStanding)
                : 1.8f;

            // 블로커 높이를 현재 자세 높이에 맞추고, 바닥에서 시작하도록 중심을 높이의 절반에 둡니다.
            m_Blocker.height = currentHeight;
            // Half-height centre puts the capsule's bottom at the root origin: height 1.8 gives
            // local y 0.9, spanning 0 to 1.8.
            m_Blocker.transform.localPosition = Vector3.up * (currentHeight * 0.5f);
        }

        void AddHumanoidBoneHitbox(Animator animator, HumanBodyBones boneId)
        {
            // GetBoneTransform gives null for bones the avatar does not map, which are then
            // skipped.
            Transform bone = animator.GetBoneTransform(boneId);
            if (bone == null)
            {
                return;
            }

            // The child sets the capsule's direction and length; head and hands get none and fall
            // back to the defaults.
            Transform child = GetBoneChild(animator, boneId);
            CreateHitboxOnBone(bone, child, boneId == HumanBodyBones.Head, RadiusFor(boneId));
        }

        void AddNamedBoneHitbox(Transform root, string boneName)
        {
            Transform bone = FindBoneByName(root, boneName);
            if (bone == null)
            {
                return;
            }

            bool head = boneName.Equals("Head", System.StringComparison.OrdinalIgnoreCase);
            float radius = head ? 0.16f : 0.1f;
            // The first child is taken as the segment end, which depends on the hierarchy's child
            // order.
            Transform child = bone.childCount > 0 ? bone.GetChild(0) : null;
            CreateHitboxOnBone(bone, child, head, radius);
        }

        void CreateHitboxOnBone(Transform bone, Transform child, bool head, float radius)
        {
            // Parenting to the bone makes the collider follow the animated pose.
            GameObject hitbox = new GameObject("BoneHit_" + bone.name);
            hitbox.transform.SetParent(bone, false);
            hitbox.transform.localPosition = Vector3.zero;
            hitbox.transform.localRotation = Quaternion.identity;
            hitbox.layer = gameObject.layer;

            // Length is the bone-to-child distance, at least 0.12, else 0.2: a 0.3 m forearm gives
            // 0.3, a 0.05 m link gives 0.12.
            float length = child != null
                ? Mathf.Max(0.12f, Vector3.Distance(bone.position, child.position))
                : 0.2f;

            Collider col;
            if (head)
            {
                // The head sphere ignores the radius argument and always uses 0.16, raised 0.08
                // along the bone's local up axis.
                SphereCollider sphere = hitbox.AddComponent<SphereCollider>();
                sphere.radius = 0.16f;
                sphere.center = new Vector3(0f, 0.08f, 0f);
                sphere.isTrigger = true;
                col = sphere;
            }
            else
            {
                if (child != null)
                {
                    // Placement is in world space, so the collider is centred on the segment and
                    // its local Y is turned toward the child in the current pose, then rides with
                    // the bone.
                    Vector3 mid = Vector3.Lerp(bone.position, child.position, 0.5f);
                    Vector3 dir = child.position - bone.position;
                    hitbox.transform.position = mid;
                    // Skips rotating when bone and child are under 0.01 m apart, where the
                    // direction would be unreliable.
                    if (dir.sqrMagnitude > 0.0001f)
                    {
                        hitbox.transform.rotation = Quaternion.FromToRotation(Vector3.up, dir.normalized);
                    }
                }

                CapsuleCollider cap = hitbox.AddComponent<CapsuleCollider>();
                cap.direction = 1;
                // Height adds both hemispherical caps to the segment: length 0.3 and radius 0.09
                // give 0.48.
                cap.height = length + radius * 2f;
                cap.radius = radius;
                cap.center = Vector3.zero;
                cap.isTrigger = true;
                col = cap;
            }

            if (hitbox.GetComponent<Damageable>() == null)
            {
                hitbox.AddComponent<Damageable>();
            }

            if (m_Controller != null)
            {
                Physics.IgnoreCollision(m_Controller, col, true);
            }

            m_Hitboxes.Add(col);
        }

        /// <summary>
        /// Legs and any bone not listed fall to the default 0.095.
        /// </summary>
        static float RadiusFor(HumanBodyBones boneId)
        {
            switch (boneId)
            {
                case HumanBodyBones.Hips:
                case HumanBodyBones.Spine:
                    return 0.16f;
                case HumanBodyBones.Chest:
                case HumanBodyBones.UpperChest:
                    return 0.15f;
                case HumanBodyBones.Neck:
                    return 0.08f;
                case HumanBodyBones.LeftHand:
                case HumanBodyBones.RightHand:
                    return 0.055f;
                case HumanBodyBones.LeftUpperArm:
                case HumanBodyBones.LeftLowerArm:
                case HumanBodyBones.RightUpperArm:
                case HumanBodyBones.RightLowerArm:
                    return 0.09f;
                default:
                    return 0.095f;
            }
        }

        /// <summary>
        /// Maps each bone to the next joint along its limb or spine; Chest falls back to Neck when
        /// UpperChest is unmapped, and Head and hands get null.
        /// </summary>
        static Transform GetBoneChild(Animator animator, HumanBodyBones boneId)
        {
            switch (boneId)
            {
                case HumanBodyBones.Hips:
                    return animator.GetBoneTransform(HumanBodyBones.Spine);
                case HumanBodyBones.LeftUpperArm:
                    return animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                case HumanBodyBones.LeftLowerArm:
                    return animator.GetBoneTransform(HumanBodyBones.LeftHand);
                case HumanBodyBones.RightUpperArm:
                    return animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                case HumanBodyBones.RightLowerArm:
                    return animator.GetBoneTransform(HumanBodyBones.RightHand);
                case HumanBodyBones.LeftUpperLeg:
                    return animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                case HumanBodyBones.LeftLowerLeg:
                    return animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                case HumanBodyBones.RightUpperLeg:
                    return animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                case HumanBodyBones.RightLowerLeg:
                    return animator.GetBoneTransform(HumanBodyBones.RightFoot);
                case HumanBodyBones.Spine:
                    return animator.GetBoneTransform(HumanBodyBones.Chest);
                case HumanBodyBones.Chest:
                    return animator.GetBoneTransform(HumanBodyBones.UpperChest) ?? animator.GetBoneTransform(HumanBodyBones.Neck);
                case HumanBodyBones.UpperChest:
                    return animator.GetBoneTransform(HumanBodyBones.Neck);
                case HumanBodyBones.Neck:
                    return animator.GetBoneTransform(HumanBodyBones.Head);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Depth-first, parent before children, so when a name repeats the earliest match in that
        /// order wins.
        /// </summary>
        static Transform FindBoneByName(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            if (string.Equals(root.name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindBoneByName(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        void DisableVisualCapsule()
        {
            // Transform.Find with a plain name searches only direct children.
            Transform capsule = transform.Find("Capsule");
            if (capsule == null)
            {
                return;
            }

            MeshRenderer renderer = capsule.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.enabled = false;
            }

            CapsuleCollider col = capsule.GetComponent<CapsuleCollider>();
            if (col != null)
            {
                col.enabled = false;
            }
        }

        /// <summary>리플레이처럼 실제로는 맞지 않는 프리젠테이션 스냅샷을 위해 모든 히트박스 콜라이더를 토글합니다.</summary>
        public void SetHitboxesEnabled(bool enabled)
        {
            for (int i = 0; i < m_Hitboxes.Count; i++)
            {
                // Entries can be destroyed elsewhere, so Unity's null check skips them.
                if (m_Hitboxes[i] != null)
                {
                    m_Hitboxes[i].enabled = enabled;
                }
            }

            if (m_Blocker != null)
            {
                m_Blocker.enabled = enabled;
            }
        }

        void Clear()
        {
            for (int i = 0; i < m_Hitboxes.Count; i++)
            {
                if (m_Hitboxes[i] != null)
                {
                    // Destroy is deferred to the end of the frame, so the objects linger until
                    // then even though the list is emptied now.
                    Destroy(m_Hitboxes[i].gameObject);
                }
            }
            m_Hitboxes.Clear();
            m_Ready = false;
        }

        void OnDestroy()
        {
            // The blocker, which Clear keeps, is only removed here.
            Clear();
            if (m_Blocker != null)
            {
                Destroy(m_Blocker.gameObject);
            }
        }
    }
}

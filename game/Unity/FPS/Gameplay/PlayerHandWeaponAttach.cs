/*
 * Places each player's active weapon either in the first-person socket or in the third-person
 * body's right hand, and re-poses it every frame while it is held in the hand. Refresh makes the
 * choice: a dead or ragdolled player has the weapon detached and hidden, party lobby mode and
 * third-person views attach it to a WeaponBone, and the first-person hold parents it to the socket
 * with the overlay camera on. QueueRefresh defers Refresh by up to eight frames until the
 * inventory and the body's hand exist; weapon switches and play-mode inspector edits feed into it.
 * LateUpdate works only while m_HandAttached and m_WeaponBone are both set, aiming the bone along
 * the look pitch or fitting it to the animated hand, then driving hand IK toward the grip
 * children.
 */
using System.Collections;
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// The high order value makes this component's LateUpdate run after components with lower order
    /// values in the same frame, so the poses it writes are based on that frame's hand positions.
    /// </summary>
    [DefaultExecutionOrder(32100)]
    public class PlayerHandWeaponAttach : MonoBehaviour
    {
        [Header("First-person defaults (fallback)")]
        [Tooltip("Optional. If empty, uses PlayerWeaponsManager.WeaponParentSocket.")]
        public Transform FpWeaponSocket;
        /// <summary>
        /// The three Fps* values are used by ApplyFpTransform only when the weapon has no
        /// WeaponHoldPose.
        /// </summary>
        public Vector3 FpsWeaponLocalPosition = Vector3.zero;
        public Vector3 FpsWeaponLocalEuler = Vector3.zero;
        public Vector3 FpsWeaponLocalScale = Vector3.one;

        [Header("Third-person defaults (fallback)")]
        [Tooltip("Created at runtime under Hand.R (or under the player when right-hand IK is on).")]
        public Transform TpGrip;

        /// <summary>
        /// Fallback local position of WeaponBone under the hand or hold root when the weapon has no
        /// WeaponHoldPose.
        /// </summary>
        public Vector3 WeaponBoneLocalPosition = new Vector3(0.03f, 0.06f, 0.02f);
        public Vector3 WeaponBoneLocalEuler = Vector3.zero;
        /// <summary>
        /// Applied after WeaponBoneLocalEuler when building the aim rotation in LateUpdate.
        /// </summary>
        public Vector3 WeaponBoneAimEuler = Vector3.zero;
        public Vector3 TpWeaponLocalScale = new Vector3(0.85f, 0.85f, 0.85f);

        [Header("Left hand IK")]
        [Tooltip("Pulls your left hand to LeftHandGrip on the gun. Only visible in third-person (other players, or Force Third Person Preview on yourself).")]
        public bool EnableLeftHandIk;
        public Vector3 LeftHandGripLocalPosition = new Vector3(0f, 0.02f, 0.18f);
        public Vector3 LeftHandGripLocalEuler = Vector3.zero;
        /// <summary>
        /// Adopted or created under WeaponBone by EnsureLeftHandGrip, and moved back under it if it
        /// was assigned elsewhere.
        /// </summary>
        public Transform LeftHandGrip;

        [Header("Right hand IK")]
        [Tooltip("When on, the gun is held in aim space (not parented to Hand.R) and the right hand is IK'd to RightHandGrip — same idea as left-hand IK.")]
        public bool EnableRightHandIk;
        public Vector3 RightHandGripLocalPosition = new Vector3(0.03f, 0.06f, 0.02f);
        public Vector3 RightHandGripLocalEuler = Vector3.zero;
        public Transform RightHandGrip;

        [Header("Tuning")]
        [Tooltip("Play mode: show YOUR body + hand-held gun so you can place it in the Scene view.")]
        public bool ForceThirdPersonPreview;

        [Tooltip("While TP-holding, write active WeaponHoldPose (or fallbacks) onto grips each frame.")]
        public bool SyncGripFromInspector = true;

        private PlayerAnimDriver m_AnimDriver;
        private PlayerWeaponsManager m_Weapons;
        private NetworkPlayer m_NetworkPlayer;

        /// <summary>
        /// Set by EnsureWeaponBone and cleared by DetachFromHand and SetupFirstPersonWeapon.
        /// </summary>
        private Transform m_WeaponBone;

        /// <summary>Body space the gun sits in when attached to the TP hand / aim space.</summary>
        public Transform ActiveTpGrip => m_WeaponBone != null ? m_WeaponBone : TpGrip;
        /// <summary>
        /// Lazily found or created child named TpWeaponHold, used only when right-hand IK is on.
        /// </summary>
        private Transform m_HoldRoot;
        /// <summary>
        /// The weapon currently parented to WeaponBone; null means LateUpdate does no posing.
        /// </summary>
        private WeaponController m_HandAttached;
        /// <summary>
        /// Cache of the last lobby visibility state so renderers are toggled only when the weapon
        /// or body visibility changes.
        /// </summary>
        private WeaponController m_LobbyShownWeapon;
        private bool m_LobbyWasVisible;
        private WeaponHoldPose m_ActivePose;
        /// <summary>
        /// Guards against subscribing twice, since OnEnable, Start and Refresh all call
        /// TrySubscribe.
        /// </summary>
        private bool m_Subscribed;
        /// <summary>
        /// Handle to the pending DeferredRefresh so a new request can cancel it.
        /// </summary>
        private Coroutine m_DeferredRefresh;
        private bool m_WasPreview;

        private void Awake()
        {
            // Components are cached once here; Refresh and DeferredRefresh fetch them again if
            // they are still null.
            m_AnimDriver = GetComponent<PlayerAnimDriver>();
            m_Weapons = GetComponent<PlayerWeaponsManager>();
            m_NetworkPlayer = GetComponent<NetworkPlayer>();
        }

        private void OnEnable()
        {
            // m_Weapons may not be cached yet; if so, Start and Refresh retry the subscription.
            TrySubscribe();
        }

        private void Start()
        {
            TrySubscribe();
            // Deferred rather than immediate so weapons and the body that appear over the next
            // frames can be found.
            QueueRefresh();
        }

        private void OnDisable()
        {
            // Clearing the handle keeps a later QueueRefresh from stopping a coroutine that no
            // longer runs.
            if (m_DeferredRefresh != null)
            {
                StopCoroutine(m_DeferredRefresh);
                m_DeferredRefresh = null;
            }

            // Only unsubscribes when TrySubscribe actually subscribed, keeping the event list
            // balanced.
            if (m_Weapons != null && m_Subscribed)
            {
                m_Weapons.OnSwitchedToWeapon -= OnWeaponSwitched;
                m_Subscribed = false;
            }
        }

        private void OnValidate()
        {
            // Inspector edits outside play mode are ignored; in play mode they are applied through
            // a deferred refresh.
            if (!Application.isPlaying)
            {
                return;
            }

            if (m_Weapons == null)
            {
                m_Weapons = GetComponent<PlayerWeaponsManager>();
            }

            QueueRefresh();
        }

        private void LateUpdate()
        {
            // Runs once per toggle: entering preview shows the full body, and leaving it hides the
            // body again only for the owning, living player outside the lobby.
            if (ForceThirdPersonPreview != m_WasPreview)
            {
                m_WasPreview = ForceThirdPersonPreview;
                Refresh();
                if (ForceThirdPersonPreview && m_AnimDriver != null)
                {
                    m_AnimDriver.SetBodyVisibility(PlayerAnimDriver.BodyVisMode.Full);
                }
                else if (!ForceThirdPersonPreview && m_NetworkPlayer != null
                         && m_NetworkPlayer.IsOwner && !m_NetworkPlayer.IsPartyLobbyMode
                         && !m_NetworkPlayer.IsDead)
                {
                    m_AnimDriver?.SetBodyVisibility(PlayerAnimDriver.BodyVisMode.Hidden);
                }
            }

            // No third-person hold in progress, so there is nothing to pose this frame.
            if (m_HandAttached == null || m_WeaponBone == null)
            {
                return;
            }

            // Resolved again every frame, so the pose in use follows whatever WeaponGetOrNull
            // returns for the held weapon now.
            ResolveActivePose(m_HandAttached);

            // In lobby mode the bone is fitted to the animated hand instead of the hand following
            // the gun, and the inspector fallbacks are not used.
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsPartyLobbyMode)
            {
                bool bodyVisible = m_NetworkPlayer.PartyProfileReady && m_AnimDriver != null
                                   && m_AnimDriver.BodyInstance != null
                                   && m_AnimDriver.BodyInstance.activeInHierarchy;
                // Renderers are switched only on a change of weapon or of body visibility, not
                // every frame.
                if (m_LobbyShownWeapon != m_HandAttached || m_LobbyWasVisible != bodyVisible)
                {
                    m_HandAttached.SetWeaponRenderersEnabled(bodyVisible);
                    m_LobbyShownWeapon = m_HandAttached;
                    m_LobbyWasVisible = bodyVisible;
                }

                Transform rightHand = m_AnimDriver != null ? m_AnimDriver.GetRightHand() : null;
                // Without a visible body, a hand or a pose, the bone keeps its last placement.
                if (!bodyVisible || rightHand == null || m_ActivePose == null)
                {
                    return;
                }

                // The body's x lossy scale is treated as a uniform scale for all grip offsets.
                float bodyScale = m_AnimDriver.BodyInstance.transform.lossyScale.x;
                // Inverting the right grip rotation and offset places the bone so its
                // RightHandGrip point lands on the hand; with identity rotations, grip (0.03,
                // 0.06, 0.02) and body scale 2, the bone sits at the hand minus (0.06, 0.12,
                // 0.04).
                Quaternion boneRot = rightHand.rotation
                                     * Quaternion.Inverse(Quaternion.Euler(m_ActivePose.RightHandGripLocalEuler));
                m_WeaponBone.SetPositionAndRotation(
                    rightHand.position - boneRot * (m_ActivePose.RightHandGripLocalPosition * bodyScale),
                    boneRot);

                // Dividing by the bone's world scale gives the world scale TpLocalScale times body
                // scale; for example 0.85 × 2 = 1.7 wanted over a bone lossy scale of 0.5 gives a
                // local scale of 3.4.
                Vector3 boneLossy = m_WeaponBone.lossyScale;
                Vector3 wantedScale = m_ActivePose.TpLocalScale * bodyScale;
                m_HandAttached.transform.localScale = new Vector3(
                    wantedScale.x / boneLossy.x,
                    wantedScale.y / boneLossy.y,
                    wantedScale.z / boneLossy.z);

                Transform leftHand = m_AnimDriver.GetLeftHand();
                // The left target is the pose's left grip offset in bone space, and the hint is
                // 0.3 units toward the player's left of the left hand's parent.
                if (leftHand != null && leftHand.parent != null && EnableLeftHandIk)
                {
                    m_AnimDriver.ApplyLeftHandIk(
                        m_WeaponBone.position + boneRot * (m_ActivePose.LeftHandGripLocalPosition * bodyScale),
                        leftHand.parent.position - transform.right * 0.3f,
                        boneRot * Quaternion.Euler(m_ActivePose.LeftHandGripLocalEuler));
                }

                // Returning here keeps the aim-space placement below from overwriting the
                // hand-fitted pose.
                return;
            }

            // Each value comes from the active pose if there is one, otherwise from the inspector
            // fallback fields.
            Vector3 gripPos = m_ActivePose != null ? m_ActivePose.TpGripLocalPosition : WeaponBoneLocalPosition;
            Vector3 gripEuler = m_ActivePose != null ? m_ActivePose.TpGripLocalEuler : WeaponBoneLocalEuler;
            Vector3 aimEuler = m_ActivePose != null ? m_ActivePose.TpAimEuler : WeaponBoneAimEuler;
            Vector3 leftGrip = m_ActivePose != null ? m_ActivePose.LeftHandGripLocalPosition : LeftHandGripLocalPosition;
            Vector3 leftEuler = m_ActivePose != null ? m_ActivePose.LeftHandGripLocalEuler : LeftHandGripLocalEuler;
            Vector3 rightGrip = m_ActivePose != null ? m_ActivePose.RightHandGripLocalPosition : RightHandGripLocalPosition;
            Vector3 rightEuler = m_ActivePose != null ? m_ActivePose.RightHandGripLocalEuler : RightHandGripLocalEuler;

            if (SyncGripFromInspector)
            {
                // With right-hand IK the position is written in world space further down, so the
                // local grip position is skipped here.
                if (!EnableRightHandIk)
                {
                    m_WeaponBone.localPosition = gripPos;
                }

                Vector3 holdScale = m_ActivePose != null ? m_ActivePose.TpLocalScale : TpWeaponLocalScale;
                if (m_HandAttached != null)
                {
                    m_HandAttached.transform.localScale = holdScale;
                }

                if (LeftHandGrip != null)
                {
                    LeftHandGrip.localPosition = leftGrip;
                    LeftHandGrip.localRotation = Quaternion.Euler(leftEuler);
                }

                if (RightHandGrip != null)
                {
                    RightHandGrip.localPosition = rightGrip;
                    RightHandGrip.localRotation = Quaternion.Euler(rightEuler);
                }
            }

            // Pitches the player's forward by the applied look pitch around the player's right
            // axis; zero pitch or no anim driver gives plain forward.
            Vector3 lookDir = Quaternion.AngleAxis(
                    m_AnimDriver != null ? m_AnimDriver.AppliedLookPitch : 0f,
                    transform.right)
                * transform.forward;
            if (lookDir.sqrMagnitude < 0.001f)
            {
                lookDir = transform.forward;
            }

            // Rotations compose left to right: face the look direction with the player's up, then
            // apply the grip rotation, then the aim rotation.
            Quaternion basisRot = Quaternion.LookRotation(lookDir, transform.up)
                                  * Quaternion.Euler(gripEuler)
                                  * Quaternion.Euler(aimEuler);

            if (EnableRightHandIk)
            {
                // Float in front of the body; TP hand IK reaches the grip (gun does not inherit arm bones).
                EnsureHoldRoot();
                // Right-hand IK can be turned on after the bone was made under the hand, so it is
                // moved to the hold root here.
                if (m_WeaponBone.parent != m_HoldRoot)
                {
                    m_WeaponBone.SetParent(m_HoldRoot, false);
                }

                // Fixed hold point relative to the player: 1.25 up, 0.35 along the look direction
                // and 0.2 to the right; a player at the origin facing +Z with zero pitch and zero
                // grip offset gets (0.2, 1.25, 0.35).
                Vector3 holdWorldPos = transform.position
                                       + transform.up * 1.25f
                                       + lookDir * 0.35f
                                       + transform.right * 0.2f;
                if (SyncGripFromInspector)
                {
                    holdWorldPos += basisRot * gripPos;
                }

                m_WeaponBone.SetPositionAndRotation(holdWorldPos, basisRot);
            }
            else
            {
                if (m_AnimDriver != null)
                {
                    Transform hand = m_AnimDriver.GetRightHand();
                    // The local grip position and unit scale are reset only when reparenting;
                    // afterwards the hand animation moves the bone while the rotation below
                    // follows the aim.
                    if (hand != null && m_WeaponBone.parent != hand)
                    {
                        m_WeaponBone.SetParent(hand, false);
                        m_WeaponBone.localPosition = gripPos;
                        m_WeaponBone.localScale = Vector3.one;
                    }
                }

                m_WeaponBone.rotation = basisRot;
            }

            // IK runs after the bone is placed so the grip children report this frame's final
            // positions.
            if (EnableRightHandIk)
            {
                ApplyRightHandIk();
            }

            if (EnableLeftHandIk)
            {
                ApplyLeftHandIk();
            }
        }

        /// <summary>
        /// Leaves m_ActivePose null when the weapon has no WeaponHoldPose, which switches callers
        /// to the fallback fields.
        /// </summary>
        private void ResolveActivePose(WeaponController weapon)
        {
            m_ActivePose = WeaponHoldPose.GetOrNull(weapon);
        }

        private void ApplyLeftHandIk()
        {
            if (m_AnimDriver == null)
            {
                return;
            }

            // The grip is created lazily under WeaponBone; if WeaponBone is missing it stays null
            // and no IK is applied.
            if (LeftHandGrip == null)
            {
                EnsureLeftHandGrip(m_ActivePose);
            }

            if (LeftHandGrip == null)
            {
                return;
            }

            var target = LeftHandGrip.position;
            // Hint point about 1.15 up, 0.45 to the left and 0.15 forward of the player root.
            var hint = transform.position + transform.up * 1.15f - transform.right * 0.45f + transform.forward * 0.15f;
            m_AnimDriver.ApplyLeftHandIk(target, hint, LeftHandGrip.rotation);
        }

        private void ApplyRightHandIk()
        {
            if (m_AnimDriver == null)
            {
                return;
            }

            // Mirrors ApplyLeftHandIk with the hint on the player's right side.
            if (RightHandGrip == null)
            {
                EnsureRightHandGrip(m_ActivePose);
            }

            if (RightHandGrip == null)
            {
                return;
            }

            var target = RightHandGrip.position;
            var hint = transform.position + transform.up * 1.15f + transform.right * 0.45f + transform.forward * 0.15f;
            m_AnimDriver.ApplyRightHandIk(target, hint, RightHandGrip.rotation);
        }

        private void TrySubscribe()
        {
            // Without m_Weapons there is no event to hook; later Refresh calls retry.
            if (m_Subscribed || m_Weapons == null)
            {
                return;
            }

            m_Weapons.OnSwitchedToWeapon += OnWeaponSwitched;
            m_Subscribed = true;
        }

        public void QueueRefresh()
        {
            // Coroutines cannot be started on an inactive or disabled behaviour, so the refresh
            // runs synchronously instead.
            if (!isActiveAndEnabled)
            {
                Refresh();
                return;
            }

            // Restarting keeps at most one deferred refresh pending, so repeated requests collapse
            // into one.
            if (m_DeferredRefresh != null)
            {
                StopCoroutine(m_DeferredRefresh);
            }

            m_DeferredRefresh = StartCoroutine(DeferredRefresh());
        }

        private IEnumerator DeferredRefresh()
        {
            // Waits one frame per attempt, at most eight, spawning inventory and body each time;
            // it stops early once a weapon exists and either the first-person hold applies or the
            // right hand bone is found.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                yield return null;

                if (m_Weapons == null)
                {
                    m_Weapons = GetComponent<PlayerWeaponsManager>();
                }

                if (m_AnimDriver == null)
                {
                    m_AnimDriver = GetComponent<PlayerAnimDriver>();
                }

                m_Weapons?.EnsureInventorySpawned();
                m_AnimDriver?.EnsureBody();

                var weapon = ResolveWeapon();
                if (weapon == null)
                {
                    continue;
                }

                if (UseFirstPersonHold())
                {
                    break;
                }

                var hand = m_AnimDriver != null ? m_AnimDriver.GetRightHand() : null;
                if (hand != null)
                {
                    break;
                }
            }

            // Runs even if all eight attempts failed, so Refresh can detach or hide as needed.
            Refresh();
            m_DeferredRefresh = null;
        }

        private bool UseFirstPersonHold()
        {
            // Checks run in order: lobby, preview and replay always use the hand; a spawned player
            // uses first person only when owner, not a bot and alive; an unspawned non-owner uses
            // the hand; anything else, including no NetworkPlayer, uses first person.
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsPartyLobbyMode)
            {
                return false;
            }

            if (ForceThirdPersonPreview)
            {
                return false;
            }

            if (m_NetworkPlayer != null && m_NetworkPlayer.IsReplayPresentation)
            {
                return false;
            }

            if (m_NetworkPlayer != null && m_NetworkPlayer.IsSpawned)
            {
                return m_NetworkPlayer.IsOwner && !m_NetworkPlayer.IsBot && !m_NetworkPlayer.IsDead;
            }

            if (m_NetworkPlayer != null && !m_NetworkPlayer.IsOwner)
            {
                return false;
            }

            return true;
        }

        private WeaponController ResolveWeapon()
        {
            if (m_Weapons == null)
            {
                return null;
            }

            // Falls back to the first spawned weapon when none is active yet.
            var w = m_Weapons.GetActiveWeapon();
            if (w == null)
            {
                w = m_Weapons.GetFirstSpawnedWeapon();
            }

            return w;
        }

        public void Refresh()
        {
            if (m_Weapons == null)
            {
                m_Weapons = GetComponent<PlayerWeaponsManager>();
            }

            if (m_AnimDriver == null)
            {
                m_AnimDriver = GetComponent<PlayerAnimDriver>();
            }

            TrySubscribe();

            // A ragdolled body counts as dead even when the network state does not say so.
            bool dead = (m_NetworkPlayer != null && m_NetworkPlayer.IsDead)
                        || (m_AnimDriver != null && m_AnimDriver.IsRagdollActive);

            m_Weapons?.EnsureInventorySpawned();
            var weapon = ResolveWeapon();

            // The first-person weapon layers are switched off before choosing a mode;
            // SetupFirstPersonWeapon applies its own layers afterwards.
            m_AnimDriver?.ApplyFirstPersonWeaponLayers(false);

            if (dead)
            {
                // The weapon goes back to the socket hidden, and all meshes and the overlay are
                // switched off.
                DetachFromHand(hide: true);
                if (m_Weapons != null)
                {
                    m_Weapons.HideAllWeaponMeshes();
                    m_Weapons.SetWeaponCameraOverlayEnabled(false);
                }

                return;
            }

            // The lobby always uses the hand hold, even for the owning player.
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsPartyLobbyMode)
            {
                m_Weapons?.SetWeaponCameraOverlayEnabled(false);
                if (weapon != null)
                {
                    AttachToHand(weapon);
                }

                return;
            }

            if (UseFirstPersonHold())
            {
                // Any hand-held weapon is returned to the socket first without hiding, then the
                // resolved weapon is set up there.
                DetachFromHand(hide: false);
                if (weapon != null)
                {
                    SetupFirstPersonWeapon(weapon);
                }

                return;
            }

            if (m_Weapons != null)
            {
                m_Weapons.SetWeaponCameraOverlayEnabled(false);
            }

            if (ForceThirdPersonPreview && m_AnimDriver != null)
            {
                m_AnimDriver.SetBodyVisibility(PlayerAnimDriver.BodyVisMode.Full);
            }

            // With no weapon to show, any hand-held weapon is returned to the socket and hidden.
            if (weapon != null)
            {
                AttachToHand(weapon);
            }
            else
            {
                DetachFromHand(hide: true);
            }
        }

        private void OnWeaponSwitched(WeaponController weapon)
        {
            // The first-person path refreshes at once; the third-person path is deferred because
            // the body or hand may need more frames.
            if (UseFirstPersonHold())
            {
                Refresh();
                return;
            }

            QueueRefresh();
        }

        private void EnsureHoldRoot()
        {
            if (m_HoldRoot != null)
            {
                return;
            }

            // Reuses an existing TpWeaponHold child before creating one with an identity local
            // transform.
            var found = transform.Find("TpWeaponHold");
            if (found != null)
            {
                m_HoldRoot = found;
                return;
            }

            m_HoldRoot = new GameObject("TpWeaponHold").transform;
            m_HoldRoot.SetParent(transform, false);
            m_HoldRoot.localPosition = Vector3.zero;
            m_HoldRoot.localRotation = Quaternion.identity;
            m_HoldRoot.localScale = Vector3.one;
        }

        private void EnsureWeaponBone(WeaponHoldPose pose)
        {
            // Cleared first so that any early return leaves it null, which AttachToHand checks.
            m_WeaponBone = null;
            if (m_AnimDriver == null)
            {
                return;
            }

            m_AnimDriver.EnsureBody();

            Transform parent;
            if (EnableRightHandIk)
            {
                EnsureHoldRoot();
                parent = m_HoldRoot;
            }
            else
            {
                parent = m_AnimDriver.GetRightHand();
            }

            if (parent == null)
            {
                return;
            }

            // An assigned TpGrip is reused and moved under the chosen parent; otherwise a
            // WeaponBone child is found or created and stored in TpGrip so later calls reuse it.
            if (TpGrip != null)
            {
                if (TpGrip.parent != parent)
                {
                    TpGrip.SetParent(parent, false);
                }

                m_WeaponBone = TpGrip;
            }
            else
            {
                var found = parent.Find("WeaponBone");
                if (found != null)
                {
                    m_WeaponBone = found;
                }
                else
                {
                    m_WeaponBone = new GameObject("WeaponBone").transform;
                    m_WeaponBone.SetParent(parent, false);
                }

                TpGrip = m_WeaponBone;
            }

            Vector3 gripPos = pose != null ? pose.TpGripLocalPosition : WeaponBoneLocalPosition;
            Vector3 gripEuler = pose != null ? pose.TpGripLocalEuler : WeaponBoneLocalEuler;
            // Renamed so a later parent.Find("WeaponBone") locates it, and its local transform is
            // reset to the pose or fallback grip.
            m_WeaponBone.name = "WeaponBone";
            m_WeaponBone.localPosition = gripPos;
            m_WeaponBone.localRotation = Quaternion.Euler(gripEuler);
            m_WeaponBone.localScale = Vector3.one;

            // Grips are created last because they parent to the bone made above.
            EnsureLeftHandGrip(pose);
            EnsureRightHandGrip(pose);
        }

        private void EnsureLeftHandGrip(WeaponHoldPose pose)
        {
            if (m_WeaponBone == null)
            {
                return;
            }

            // Ends with the grip under the current WeaponBone at the pose or fallback offset with
            // unit scale, whether it was assigned, found or created.
            if (LeftHandGrip == null)
            {
                var found = m_WeaponBone.Find("LeftHandGrip");
                if (found != null)
                {
                    LeftHandGrip = found;
                }
                else
                {
                    LeftHandGrip = new GameObject("LeftHandGrip").transform;
                    LeftHandGrip.SetParent(m_WeaponBone, false);
                }
            }
            else if (LeftHandGrip.parent != m_WeaponBone)
            {
                LeftHandGrip.SetParent(m_WeaponBone, false);
            }

            Vector3 pos = pose != null ? pose.LeftHandGripLocalPosition : LeftHandGripLocalPosition;
            Vector3 euler = pose != null ? pose.LeftHandGripLocalEuler : LeftHandGripLocalEuler;
            LeftHandGrip.localPosition = pos;
            LeftHandGrip.localRotation = Quaternion.Euler(euler);
            LeftHandGrip.localScale = Vector3.one;
        }

        private void EnsureRightHandGrip(WeaponHoldPose pose)
        {
            if (m_WeaponBone == null)
            {
                return;
            }

            // Same steps as EnsureLeftHandGrip for the right-hand grip.
            if (RightHandGrip == null)
            {
                var found = m_WeaponBone.Find("RightHandGrip");
                if (found != null)
                {
                    RightHandGrip = found;
                }
                else
                {
                    RightHandGrip = new GameObject("RightHandGrip").transform;
                    RightHandGrip.SetParent(m_WeaponBone, false);
                }
            }
            else if (RightHandGrip.parent != m_WeaponBone)
            {
                RightHandGrip.SetParent(m_WeaponBone, false);
            }

            Vector3 pos = pose != null ? pose.RightHandGripLocalPosition : RightHandGripLocalPosition;
            Vector3 euler = pose != null ? pose.RightHandGripLocalEuler : RightHandGripLocalEuler;
            RightHandGrip.localPosition = pos;
            RightHandGrip.localRotation = Quaternion.Euler(euler);
            RightHandGrip.localScale = Vector3.one;
        }

        private void AttachToHand(WeaponController weapon)
        {
            if (weapon == null)
            {
                return;
            }

            // Switching weapons returns the previous one to the first-person socket without hiding
            // it.
            if (m_HandAttached != null && m_HandAttached != weapon)
            {
                DetachFromHand(hide: false);
            }

            // Clearing the cache makes the next lobby frame apply renderer visibility again.
            m_LobbyShownWeapon = null; // TP hand path handles visibility; next lobby pass re-evaluates.

            ResolveActivePose(weapon);
            EnsureWeaponBone(m_ActivePose);
            // Without a bone the weapon is left where it is and m_HandAttached is not changed.
            if (m_WeaponBone == null)
            {
                Debug.LogWarning("PlayerHandWeaponAttach: Hand.R / WeaponBone missing.");
                return;
            }

            m_Weapons?.HideInactiveWeapons(weapon);

            m_HandAttached = weapon;
            weapon.gameObject.SetActive(true);

            Vector3 holdScale = m_ActivePose != null ? m_ActivePose.TpLocalScale : TpWeaponLocalScale;

            // The weapon sits at the bone origin with no extra rotation; all placement comes from
            // the bone.
            var t = weapon.transform;
            t.SetParent(m_WeaponBone, false);
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = holdScale;

            m_Weapons?.ApplyWorldWeaponLayers(weapon);

            weapon.ShowWeapon(true);
            weapon.SetWeaponRenderersEnabled(true);
        }

        private void DetachFromHand(bool hide)
        {
            if (m_HandAttached == null)
            {
                return;
            }

            // The pose is read before the state fields are cleared, and the weapon is returned to
            // the first-person socket with that pose's transform.
            var weapon = m_HandAttached;
            var pose = WeaponHoldPose.GetOrNull(weapon);
            m_HandAttached = null;
            m_WeaponBone = null;
            m_ActivePose = null;

            var socket = ResolveFpSocket();
            if (socket != null)
            {
                weapon.transform.SetParent(socket, false);
                ApplyFpTransform(weapon.transform, pose);
            }

            // Without hide the weapon is moved but stays shown.
            if (hide)
            {
                weapon.ShowWeapon(false);
            }
        }

        private void ApplyFpTransform(Transform t, WeaponHoldPose pose)
        {
            // The pose's first-person values win; the inspector Fps* fields apply only when the
            // pose is null.
            if (pose != null)
            {
                t.localPosition = pose.FpsLocalPosition;
                t.localRotation = Quaternion.Euler(pose.FpsLocalEuler);
                t.localScale = pose.FpsLocalScale;
            }
            else
            {
                t.localPosition = FpsWeaponLocalPosition;
                t.localRotation = Quaternion.Euler(FpsWeaponLocalEuler);
                t.localScale = FpsWeaponLocalScale;
            }
        }

        private Transform ResolveFpSocket()
        {
            // An explicit socket overrides the weapons manager's WeaponParentSocket; either may be
            // null, in which case no reparenting happens.
            if (FpWeaponSocket != null)
            {
                return FpWeaponSocket;
            }

            return m_Weapons != null ? m_Weapons.WeaponParentSocket : null;
        }

        private void SetupFirstPersonWeapon(WeaponController weapon)
        {
            if (m_Weapons == null || weapon == null)
            {
                return;
            }

            // Clearing these stops LateUpdate from posing, but it does not move a previously
            // hand-held weapon; Refresh detaches that one first.
            m_HandAttached = null;
            m_WeaponBone = null;
            m_Weapons.HideInactiveWeapons(weapon);
            ResolveActivePose(weapon);

            var socket = ResolveFpSocket();
            if (socket != null)
            {
                var t = weapon.transform;
                t.SetParent(socket, false);
                ApplyFpTransform(t, m_ActivePose);
            }

            m_Weapons.ApplyFpsWeaponLayers(weapon);
            weapon.ShowWeapon(true);
            weapon.SetWeaponRenderersEnabled(true);
            // Switches on the overlay camera, which every other path in this class switches off.
            m_Weapons.SetWeaponCameraOverlayEnabled(true);
        }

        /// <summary>
        /// Public entry point; with hide it also hides all weapon meshes and turns off the overlay,
        /// like the dead branch of Refresh.
        /// </summary>
        public void Detach(bool hide)
        {
            DetachFromHand(hide);
            if (hide && m_Weapons != null)
            {
                m_Weapons.HideAllWeaponMeshes();
                m_Weapons.SetWeaponCameraOverlayEnabled(false);
            }
        }

        private void OnDrawGizmosSelected()
        {
            // Cyan sphere and forward line mark the third-person anchor, yellow the left grip and
            // magenta the right grip.
            var tpAnchor = ActiveTpGrip;
            if (tpAnchor != null)
            {
                Gizmos.color = Color.cyan;
                Gizmos.DrawWireSphere(tpAnchor.position, 0.04f);
                Gizmos.DrawLine(tpAnchor.position, tpAnchor.position + tpAnchor.forward * 0.25f);
            }

            if (LeftHandGrip != null)
            {
                Gizmos.color = Color.yellow;
                Gizmos.DrawWireSphere(LeftHandGrip.position, 0.035f);
            }

            if (RightHandGrip != null)
            {
                Gizmos.color = Color.magenta;
                Gizmos.DrawWireSphere(RightHandGrip.position, 0.035f);
            }
        }
    }
}

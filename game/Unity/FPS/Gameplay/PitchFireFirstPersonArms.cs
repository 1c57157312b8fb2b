/*
 * Builds a first-person pair of arms for the local owning player. It clones the character's body
 * bone hierarchy and cuts, from each visible skinned mesh, only the triangles weighted to the
 * upper arms and everything below them. Each LateUpdate checks whether the arms should show,
 * rebinds to the active weapon and its WeaponHoldPose, and rebuilds the rig when appearance is
 * marked dirty. It then smooths sway, bob, sprint, jump, landing and aim offsets onto the weapon
 * and the arms anchor before solving hand IK. Replay use bypasses LateUpdate: BuildReplayRig
 * builds once and PoseReplayRig poses on demand.
 */
using Unity.FPS.Game;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>Local first-person arms built from the character's own body mesh.</summary>
    [DefaultExecutionOrder(32150)]
    public class PitchFireFirstPersonArms : MonoBehaviour
    {
        /// <summary>
        /// Set only during PreviewCurrentPose, so UpdatePresentation uses a blend of 1 and every
        /// smoothed value jumps straight to its target.
        /// </summary>
        private bool m_ImmediatePreview;
        /// <summary>
        /// Runs one snapping LateUpdate pass; the replay and ShouldBeActive early returns still
        /// apply, so nothing is posed when the arms would not show.
        /// </summary>
        public void PreviewCurrentPose()
        { m_ImmediatePreview = true; LateUpdate(); m_ImmediatePreview = false; }
        /// <summary>
        /// Parent of the rig; created under the camera root on the first build if unassigned, and
        /// its local position, rotation and scale are rewritten on every posed frame.
        /// </summary>
        public Transform ArmsAnchor;
        /// <summary>
        /// Used instead of the player camera's transform when parenting a newly created anchor;
        /// BuildReplayRig overwrites it.
        /// </summary>
        public Transform CameraFollowRoot;
        [Header("Local first-person arms")]
        public bool EnableHands = true;
        /// <summary>
        /// Reports the rig's own active flag, so it can be true while a parent is inactive.
        /// </summary>
        public bool IsActive => m_Rig != null && m_Rig.activeSelf;
        [Tooltip("Master arm/hand size. Applies even when a weapon overrides the arm pose.")]
        [Range(0.5f, 1.5f)]
        public float HandSize = 1f;
        public Transform ActiveArmsAnchor => ArmsAnchor;
        /// <summary>
        /// Base anchor offsets; when a hold pose exists, ResolveFpArmsPose turns them into the
        /// values actually applied.
        /// </summary>
        [Tooltip("Shoulder center relative to the camera, not the character's feet.")]
        public Vector3 ArmsLocalPosition = new Vector3(0.13f, -0.38f, 0.22f);
        public Vector3 ArmsLocalEuler;
        public Vector3 ArmsLocalScale = Vector3.one;
        public WeaponHoldPose ActivePose => m_Pose;
        public Transform RightHand => m_RightHand;
        public Transform LeftHand => m_LeftHand;

        [Header("Independent motion switches")]
        public bool EnableSway = true, EnableBob = true, EnableSprint = true;
        public bool EnableJump = true;
        public bool EnableLanding = true; public bool EnableRecoil = true; public bool EnableAds = true;
        public float SwayAmount = 0.006f; public float SwaySmooth = 12f; public float SwayReturn = 8f;
        /// <summary>
        /// Multiplies both the bob and recoil follow factors; UpdatePresentation shows how a factor
        /// below 1 subtracts part of the weapon manager's offset.
        /// </summary>
        [Range(0f,1f)] public float MotionFollowWeapon = 1f;
        [Range(0f,1f)] public float BobFollowWeapon = 1f;
        [Range(0f,1f)] public float RecoilFollowWeapon = 1f;
        /// <summary>
        /// Added to the pose's own sprint position offset while sprinting.
        /// </summary>
        public Vector3 SprintLocalOffset = new Vector3(0f,-0.02f,0f);
        public float SprintPoseSharpness = 10f;
        /// <summary>
        /// JumpAmount kicks the arms up on takeoff and LandingAmount kicks them down on touchdown;
        /// both decay toward zero.
        /// </summary>
        public float JumpAmount = 0.02f; public float LandingAmount = 0.035f;
        public float PoseSharpness = 14f;
        public int ArmRendererCount => m_Renderers.Count;
        [Tooltip("Moves the shoulder root slightly to keep grips reachable; never enlarges hands.")]
        public bool AutoFitReach = true;
        /// <summary>
        /// Upper bound, in anchor-local units, on the total shoulder shift summed over all reach
        /// passes.
        /// </summary>
        [Range(0f,0.5f)] public float MaxReachCorrection = 0.18f;

        private PlayerAnimDriver m_Source; private PlayerWeaponsManager m_Weapons;
        private PlayerCharacterController m_Character; private PlayerInputHandler m_Input;
        private NetworkPlayer m_Player; private PlayerHandWeaponAttach m_Attach;
        private GameObject m_Rig; private Animator m_Animator;
        /// <summary>
        /// Maps each source body transform to its clone; filled by CloneBones and used to remap
        /// renderer bones, the root bone and the animator root.
        /// </summary>
        private readonly Dictionary<Transform, Transform> m_Bones = new Dictionary<Transform, Transform>();
        /// <summary>
        /// Cloned bones' local rotations at clone time, keyed by clone; used to reset the pose
        /// without a controller, as the base for finger curls and to measure trigger-finger bend.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> m_RestRotations = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Meshes made by CreateArmMesh, owned here and destroyed in ClearRig.
        /// </summary>
        private readonly List<Mesh> m_OwnedMeshes = new List<Mesh>();
        private readonly List<SkinnedMeshRenderer> m_Renderers = new List<SkinnedMeshRenderer>();
        private Transform m_RightUpper,m_RightLower,m_RightHand,m_LeftUpper,m_LeftLower,m_LeftHand;
        /// <summary>
        /// Right index proximal, intermediate and distal bones in that order.
        /// </summary>
        private readonly Transform[] m_TriggerFinger = new Transform[3];
        private WeaponController m_Weapon; private WeaponHoldPose m_Pose;
        private bool m_Dirty = true,m_LastGrounded,m_WasReloading;
        /// <summary>
        /// m_NextBuild is an unscaled-time gate allowing one rebuild attempt per half second.
        /// </summary>
        private float m_NextBuild, m_AirMotion,m_LastAmmo;
        /// <summary>
        /// m_Center is the shoulder midpoint in anchor space captured at build, used to place the
        /// rig so that midpoint sits at the anchor origin.
        /// </summary>
        private Vector3 m_Sway,m_Sprint,m_SprintEuler,m_Center;

        /// <summary>
        /// Once BuildReplayRig sets it, it stays set and LateUpdate returns at once.
        /// </summary>
        private bool m_ReplayRig;
        private Transform m_BuildSourceRoot;

        /// <summary>
        /// Components are read once from this GameObject; any may be null, and code that reads
        /// m_Weapons, m_Character or m_Source without checks requires them to exist.
        /// </summary>
        private void Awake()
        { m_Source=GetComponent<PlayerAnimDriver>(); m_Weapons=GetComponent<PlayerWeaponsManager>(); m_Character=GetComponent<PlayerCharacterController>(); m_Input=GetComponent<PlayerInputHandler>(); m_Player=GetComponent<NetworkPlayer>(); m_Attach=GetComponent<PlayerHandWeaponAttach>(); }
        /// <summary>
        /// Hides the rig and puts the current weapon back to its plain hold pose so no sway or ADS
        /// offset is left on it.
        /// </summary>
        private void OnDisable() { if (m_Rig!=null) m_Rig.SetActive(false); RestoreWeaponPose(); }
        private void OnDestroy()
        { if (m_Weapon!=null) m_Weapon.OnShootProcessed-=OnFire; ClearRig(); }
        /// <summary>
        /// Hooked to the current weapon's OnShootProcessed; the fire trigger is sent only when an
        /// arms controller is assigned.
        /// </summary>
        private void OnFire() { if (m_Animator!=null && m_Animator.runtimeAnimatorController!=null && m_Pose!=null) Trigger(m_Pose.FireTrigger); }

        /// <summary>
        /// Every condition must hold: hands enabled, a spawned local owner that is not a bot, not
        /// in party lobby, alive, not a replay presentation, no forced third-person preview, a
        /// source driver present and no active ragdoll.
        /// </summary>
        public bool ShouldBeActive()
        { return EnableHands && isActiveAndEnabled && m_Player!=null && m_Player.IsSpawned && m_Player.IsOwner && !m_Player.IsBot && !m_Player.IsPartyLobbyMode && !m_Player.IsDead && !m_Player.IsReplayPresentation && (m_Attach==null || !m_Attach.ForceThirdPersonPreview) && m_Source!=null && !m_Source.IsRagdollActive; }
        /// <summary>
        /// Only ever hides; showing happens in the next LateUpdate that passes ShouldBeActive.
        /// </summary>
        public void Refresh()
        { if (!ShouldBeActive() && m_Rig!=null) m_Rig.SetActive(false); }
        /// <summary>
        /// Resetting m_NextBuild lets the next LateUpdate rebuild without waiting out the
        /// half-second gate.
        /// </summary>
        public void OnAppearanceChanged() { m_Dirty=true; m_NextBuild=0f; }
        public void OnWeaponEquipped(WeaponController weapon)
        {
            // The outgoing weapon is restored and unsubscribed before the fields switch. A null
            // weapon clears the pose, ammo value and animator controller.
            RestoreWeaponPose();
            if (m_Weapon!=null)m_Weapon.OnShootProcessed-=OnFire;
            m_Weapon=weapon;m_Pose=WeaponHoldPose.GetOrNull(weapon);
            if (m_Weapon!=null)m_Weapon.OnShootProcessed+=OnFire;
            m_LastAmmo=weapon!=null?weapon.GetCurrentAmmo():0;
            // Swaps the arms controller so fire and reload triggers are looked up in the new
            // pose's controller.
            if (m_Animator!=null)m_Animator.runtimeAnimatorController=m_Pose!=null?m_Pose.ArmsAnimatorController:null;
        }

        private void RestoreWeaponPose()
        {
            // Acts only for the owning, non-replay player with both a weapon and a pose.
            if (m_Weapon == null || m_Pose == null || m_Player == null || !m_Player.IsOwner || m_Player.IsReplayPresentation)
                return;
            // Leaves alone a weapon that has been reparented away from the first-person socket.
            if (m_Weapon.transform.parent != m_Weapons.WeaponParentSocket)
                return;
            // Writes the pose's base position and rotation with no sway, sprint, bob or ADS
            // offsets; scale is not touched.
            m_Weapon.transform.localPosition = m_Pose.FpsLocalPosition;
            m_Weapon.transform.localRotation = Quaternion.Euler(m_Pose.FpsLocalEuler);
        }

        private void LateUpdate()
        {
            if (m_ReplayRig) return;
            // The weapon pose is restored only on the frame the rig goes from active to hidden.
            if (!ShouldBeActive()) { if (IsActive) { m_Rig.SetActive(false); RestoreWeaponPose(); } return; }
            var w=m_Weapons.GetActiveWeapon();
            // Weapon changes are detected by polling the manager each frame.
            if (w!=m_Weapon) OnWeaponEquipped(w);
            if (w==null) { if (m_Rig!=null) m_Rig.SetActive(false); return; }
            // Rebuilds happen at most once per 0.5 s of unscaled time and only once
            // CharacterSetupJson is non-empty; m_Dirty stays true until a build succeeds.
            if (m_Dirty && Time.unscaledTime>=m_NextBuild) { m_NextBuild=Time.unscaledTime+0.5f; if (!string.IsNullOrEmpty(m_Player.CharacterSetupJson)) BuildRig(); }
            if (m_Rig==null) return;
            m_Rig.SetActive(true);
            // Presentation runs first because it moves the anchor and the weapon transform before
            // the hand solve reads world positions.
            UpdatePresentation(); SolveHands();
        }

        private void BuildRig()
        {
            var body=m_Source.BodyInstance; var animator=m_Source.BodyAnimator;
            if (body==null || animator==null || !animator.isHuman) return;
            var camera=CameraFollowRoot!=null?CameraFollowRoot:m_Character.PlayerCamera.transform;
            if (ArmsAnchor==null) { ArmsAnchor=new GameObject("FpArmsAnchor").transform; ArmsAnchor.SetParent(camera,false); }
            // The layer is the base-2 log of the FpsWeaponLayer mask value; a single-layer mask of
            // 1024 gives layer 10.
            BuildRigFromBody(body,animator,m_Source.BodyScale,Mathf.RoundToInt(Mathf.Log(m_Weapons.FpsWeaponLayer.value,2f)));
        }
        public void BuildReplayRig(GameObject body,Animator animator,float scale,Transform camera,WeaponController weapon)
        {
            // Switches to replay mode for good: LateUpdate stops, and posing happens only through
            // PoseReplayRig.
            m_ReplayRig=true; CameraFollowRoot=camera;
            if (ArmsAnchor==null) { ArmsAnchor=new GameObject("Replay Arms Anchor").transform; ArmsAnchor.SetParent(camera,false); }
            // Equipping before building lets the new rig's Animator receive the pose's controller
            // at creation; renderers here stay on layer 0.
            OnWeaponEquipped(weapon);
            BuildRigFromBody(body,animator,scale,0);
        }
        public void PoseReplayRig(WeaponController weapon)
        {
            if (!m_ReplayRig || m_Rig==null) return;
            if (weapon!=m_Weapon) OnWeaponEquipped(weapon);
            // Uses the base arm offsets with no sway, bob, sprint or jump motion.
            Vector3 position=ArmsLocalPosition,euler=ArmsLocalEuler,scale=ArmsLocalScale;
            if (m_Pose!=null) m_Pose.ResolveFpArmsPose(position,euler,scale,out position,out euler,out scale);
            ArmsAnchor.localPosition=position; ArmsAnchor.localRotation=Quaternion.Euler(euler);
            ArmsAnchor.localScale=scale*HandSize;
            // The rig is hidden without a weapon, and hands are solved only when one is present.
            m_Rig.SetActive(weapon!=null); if (weapon!=null) SolveHands();
        }
        private void BuildRigFromBody(GameObject body,Animator sourceAnimator,float bodyScale,int layer)
        {
            if (body==null || sourceAnimator==null || !sourceAnimator.isHuman) return;
            // Clearing first destroys any previous rig and meshes and empties the bone maps before
            // they are refilled.
            ClearRig(); m_BuildSourceRoot=body.transform;
            m_Rig=new GameObject("Customized First Person Rig"); m_Rig.transform.SetParent(ArmsAnchor,false);
            m_Rig.transform.localScale=Vector3.one*bodyScale; CloneBones(body.transform,m_Rig.transform);
            m_RightUpper=Bone(sourceAnimator,HumanBodyBones.RightUpperArm); m_RightLower=Bone(sourceAnimator,HumanBodyBones.RightLowerArm); m_RightHand=Bone(sourceAnimator,HumanBodyBones.RightHand);
            m_LeftUpper=Bone(sourceAnimator,HumanBodyBones.LeftUpperArm); m_LeftLower=Bone(sourceAnimator,HumanBodyBones.LeftLowerArm); m_LeftHand=Bone(sourceAnimator,HumanBodyBones.LeftHand);
            m_TriggerFinger[0]=Bone(sourceAnimator,HumanBodyBones.RightIndexProximal);m_TriggerFinger[1]=Bone(sourceAnimator,HumanBodyBones.RightIndexIntermediate);m_TriggerFinger[2]=Bone(sourceAnimator,HumanBodyBones.RightIndexDistal);
            // Without both upper arms the rig is discarded; m_Dirty stays true so LateUpdate
            // retries after the gate.
            if (m_RightUpper==null || m_LeftUpper==null) { ClearRig(); return; }
            // Left-to-right shoulder direction in anchor space with height removed; the rig is
            // turned so this points along +X.
            Vector3 lateral=ArmsAnchor.InverseTransformDirection(m_RightUpper.position-m_LeftUpper.position); lateral.y=0f;
            // The turn is skipped when the shoulders are closer than about 0.032 units
            // horizontally (squared length 0.001).
            if (lateral.sqrMagnitude>1e-3f) m_Rig.transform.localRotation=Quaternion.FromToRotation(lateral.normalized,Vector3.right);
            // Computed after the turn, so the midpoint includes rotation and bodyScale; the rig's
            // local position is still zero here, so setting it to -m_Center puts the midpoint at
            // the anchor origin.
            m_Center=(ArmsAnchor.InverseTransformPoint(m_RightUpper.position)+ArmsAnchor.InverseTransformPoint(m_LeftUpper.position))*0.5f;
            m_Rig.transform.localPosition=-m_Center;
            // Source upper arms, not clones, because selection compares against each renderer's
            // original bones.
            Transform right=sourceAnimator.GetBoneTransform(HumanBodyBones.RightUpperArm), left=sourceAnimator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            foreach (var renderer in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Disabled renderers and those under an inactive object within the body are
                // skipped, so hidden outfit parts do not appear on the arms.
                if (renderer.sharedMesh==null || !IsRendererShown(renderer,body.transform)) continue;
                // A bone slot is selected when it is an upper arm or any descendant of one, which
                // covers forearms, hands and fingers.
                var selection=new bool[renderer.bones.Length]; for(int i=0;i<selection.Length;i++) selection[i]=renderer.bones[i]!=null && (renderer.bones[i]==right || renderer.bones[i].IsChildOf(right) || renderer.bones[i]==left || renderer.bones[i].IsChildOf(left));
                var mesh=CreateArmMesh(renderer.sharedMesh,selection); if(mesh==null) continue; m_OwnedMeshes.Add(mesh);
                // The copy goes on the clone of the original renderer's transform and is put on
                // the first-person layer; other cloned objects keep the default layer.
                var copy=m_Bones[renderer.transform].gameObject.AddComponent<SkinnedMeshRenderer>(); copy.gameObject.layer=layer; copy.sharedMesh=mesh; copy.sharedMaterials=renderer.sharedMaterials;
                // Bones are remapped slot by slot; a null or uncloned source bone leaves a null
                // slot.
                var mapped=new Transform[renderer.bones.Length]; for(int i=0;i<mapped.Length;i++) if(renderer.bones[i]!=null) m_Bones.TryGetValue(renderer.bones[i],out mapped[i]); copy.bones=mapped;
                copy.rootBone=renderer.rootBone!=null && m_Bones.TryGetValue(renderer.rootBone,out Transform root)?root:m_Rig.transform;
                copy.updateWhenOffscreen=true;
                copy.localBounds=renderer.localBounds; copy.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; copy.receiveShadows=false; copy.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;
                // Blend shape weights are copied once at build; later body changes reach the arms
                // only through a rebuild.
                for(int blend=0;blend<mesh.blendShapeCount;blend++) copy.SetBlendShapeWeight(blend,renderer.GetBlendShapeWeight(blend));
                m_Renderers.Add(copy);
            }
            // The Animator sits on the clone of the source animator's object and shares its avatar
            // so humanoid bones map the same; a build clears m_Dirty even when no renderer
            // produced a mesh.
            if(m_Bones.TryGetValue(sourceAnimator.transform,out var fpAnimatorRoot)){m_Animator=fpAnimatorRoot.gameObject.AddComponent<Animator>();m_Animator.avatar=sourceAnimator.avatar;m_Animator.applyRootMotion=false;m_Animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;m_Animator.runtimeAnimatorController=m_Pose!=null?m_Pose.ArmsAnimatorController:null;} m_Dirty=false;
        }
        /// <summary>
        /// Checks the enabled flag and activeSelf from the renderer up to, but not including, the
        /// body root.
        /// </summary>
        private static bool IsRendererShown(Renderer renderer, Transform body)
        {
            if (!renderer.enabled) return false;
            for (Transform current = renderer.transform; current != null && current != body; current = current.parent)
            {
                if (!current.gameObject.activeSelf) return false;
            }
            return true;
        }
        /// <summary>
        /// Recursively copies names and local transforms depth first, registering each clone and
        /// its starting rotation. The source root alone gets identity position, rotation and scale
        /// so the body's world placement does not carry over.
        /// </summary>
        private void CloneBones(Transform source,Transform parent)
        { var clone=new GameObject(source.name).transform; clone.SetParent(parent,false); clone.localPosition=source==m_BuildSourceRoot?Vector3.zero:source.localPosition; clone.localRotation=source==m_BuildSourceRoot?Quaternion.identity:source.localRotation; clone.localScale=source==m_BuildSourceRoot?Vector3.one:source.localScale; m_Bones[source]=clone; m_RestRotations[clone]=clone.localRotation; foreach(Transform child in source) CloneBones(child,clone); }
        /// <summary>
        /// Returns the clone of a humanoid bone, or null when the avatar lacks it or it was not
        /// cloned.
        /// </summary>
        private Transform Bone(Animator animator,HumanBodyBones bone) { var s=animator.GetBoneTransform(bone); return s!=null && m_Bones.TryGetValue(s,out var t)?t:null; }
        /// <summary>
        /// Returns a copy of source keeping only arm triangles, or null when the mesh is
        /// unreadable, weight and vertex counts differ, or no triangle survives; Instantiate copies
        /// all vertex data and blend shapes.
        /// </summary>
        public static Mesh CreateArmMesh(Mesh source,bool[] armBones)
        {
            // Bone indices outside the selection array count as non-arm.
            bool Arm(int index) => index>=0 && index<armBones.Length && armBones[index];
            if(!source.isReadable) { Debug.LogWarning("[FP Arms] Mesh needs Read/Write enabled: "+source.name); return null; }
            var weights=source.boneWeights; if(weights.Length!=source.vertexCount) return null;
            // A vertex is an arm vertex when its weights on selected bones sum above 0.45: 0.5
            // forearm plus 0.5 spine gives 0.5 and keeps it; 0.4 and 0.6 gives 0.4 and drops it.
            var inArm=new bool[weights.Length]; for(int i=0;i<inArm.Length;i++) { var w=weights[i]; float total=(Arm(w.boneIndex0)?w.weight0:0f)+(Arm(w.boneIndex1)?w.weight1:0f)+(Arm(w.boneIndex2)?w.weight2:0f)+(Arm(w.boneIndex3)?w.weight3:0f); inArm[i]=total>0.45f; }
            var submeshes=new List<int>[source.subMeshCount]; int keep=0;
            // A triangle survives only if all three vertices are arm vertices, so the shoulder
            // seam follows whole triangles; submesh order is kept so materials still line up.
            for(int sub=0;sub<submeshes.Length;sub++) { submeshes[sub]=new List<int>(); var tris=source.GetTriangles(sub); for(int i=0;i<tris.Length;i+=3) if(inArm[tris[i]] && inArm[tris[i+1]] && inArm[tris[i+2]]) { submeshes[sub].Add(tris[i]); submeshes[sub].Add(tris[i+1]); submeshes[sub].Add(tris[i+2]); keep+=3; } }
            // With calculateBounds false, the copy keeps the source mesh's bounds.
            if(keep==0) return null; var mesh=Object.Instantiate(source); mesh.name=source.name+" (FP Arms)"; for(int sub=0;sub<submeshes.Length;sub++) mesh.SetTriangles(submeshes[sub],sub,false); return mesh;
        }
        /// <summary>
        /// Destroying the rig removes the added renderers and Animator; meshes are separate
        /// objects, so they are destroyed on their own.
        /// </summary>
        private void ClearRig()
        { if(m_Rig!=null) Object.Destroy(m_Rig); foreach(var mesh in m_OwnedMeshes) if(mesh!=null) Object.Destroy(mesh); m_OwnedMeshes.Clear(); m_Renderers.Clear(); m_Bones.Clear(); m_RestRotations.Clear(); m_Rig=null; m_Animator=null; }

        private void UpdatePresentation()
        {
            // Frame-rate independent smoothing: with PoseSharpness 14 at 60 fps, blend = 1 -
            // e^(-14/60) ≈ 0.21 of the remaining gap per frame.
            float blend=m_ImmediatePreview?1f:1f-Mathf.Exp(-PoseSharpness*Time.deltaTime);
            // Look input is negated so the arms lag against the turn; the sway target is clamped
            // to length 0.025.
            Vector3 lookInput=m_Input!=null?new Vector3(-m_Input.GetLookInputsHorizontal(),-m_Input.GetLookInputsVertical(),0f):Vector3.zero;
            m_Sway=Vector3.Lerp(m_Sway,EnableSway?Vector3.ClampMagnitude(lookInput*SwayAmount,0.025f):Vector3.zero,blend);
            bool grounded=m_Character.IsGrounded;
            // Edge-triggered on the grounded flag: touchdown sets a downward kick, takeoff an
            // upward one, and both decay with the same blend.
            if(grounded && !m_LastGrounded && EnableLanding) m_AirMotion=-LandingAmount;
            if(!grounded && m_LastGrounded && EnableJump) m_AirMotion=JumpAmount;
            m_LastGrounded=grounded; m_AirMotion=Mathf.Lerp(m_AirMotion,0f,blend);
            // Sprint offsets need sprint held, grounded, speed above about 0.71 (squared 0.5) and
            // not aiming.
            bool sprinting=EnableSprint && m_Input!=null && m_Input.GetSprintInputHeld() && grounded && m_Character.CharacterVelocity.sqrMagnitude>0.5f && !m_Weapons.IsAiming;
            m_Sprint=Vector3.Lerp(m_Sprint,sprinting?SprintLocalOffset+(m_Pose!=null?m_Pose.SprintPositionOffset:Vector3.zero):Vector3.zero,blend);
            m_SprintEuler=Vector3.Lerp(m_SprintEuler,sprinting && m_Pose!=null?m_Pose.SprintRotationOffset:Vector3.zero,blend);
            Vector3 authored=m_Sway+m_Sprint+Vector3.up*m_AirMotion;
            // Each factor applies as (factor - 1) times the manager's offset: 1 adds nothing, 0
            // subtracts the whole offset, 0.5 subtracts half; a disabled switch acts as 0.
            authored+=m_Weapons.WeaponBobOffset*((EnableBob?BobFollowWeapon*MotionFollowWeapon:0f)-1f);
            authored+=m_Weapons.WeaponRecoilOffset*((EnableRecoil?RecoilFollowWeapon*MotionFollowWeapon:0f)-1f);
            if(m_Pose!=null)
            {
                Vector3 adsOffset=EnableAds && m_Weapons.IsAiming?m_Pose.AdsPositionOffset:Vector3.zero;
                Vector3 adsEuler=EnableAds && m_Weapons.IsAiming?m_Pose.AdsRotationOffset:Vector3.zero;
                // The weapon gets the authored offset plus ADS offset, and sprint plus ADS
                // rotation; the anchor below gets only the authored offset.
                m_Weapon.transform.localPosition=Vector3.Lerp(m_Weapon.transform.localPosition,m_Pose.FpsLocalPosition+authored+adsOffset,blend);
                m_Weapon.transform.localRotation=Quaternion.Slerp(m_Weapon.transform.localRotation,Quaternion.Euler(m_Pose.FpsLocalEuler+m_SprintEuler+adsEuler),blend);
                m_Weapon.transform.localScale=m_Pose.FpsLocalScale;
            }
            Vector3 position=ArmsLocalPosition,euler=ArmsLocalEuler,scale=ArmsLocalScale;
            if(m_Pose!=null) m_Pose.ResolveFpArmsPose(position,euler,scale,out position,out euler,out scale);
            ArmsAnchor.localPosition=position+authored;
            ArmsAnchor.localRotation=Quaternion.Euler(euler);
            ArmsAnchor.localScale=scale*Mathf.Clamp(HandSize,0.5f,1.5f);
            bool reloading=m_Weapon.IsReloading;
            // The reload trigger fires once, on the frame IsReloading turns true, and only with a
            // controller assigned.
            if(m_Animator!=null && m_Animator.runtimeAnimatorController!=null){ if(reloading && !m_WasReloading) Trigger(m_Pose.ReloadTrigger); }
            m_WasReloading=reloading;
            m_LastAmmo=m_Weapon.GetCurrentAmmo();
        }
        private void Trigger(string name)
        {
            // Empty names are ignored, and a name is set only when the controller has a trigger
            // parameter by that name.
            if(string.IsNullOrEmpty(name)) return;
            foreach(var parameter in m_Animator.parameters)
                if(parameter.name==name && parameter.type==AnimatorControllerParameterType.Trigger) { m_Animator.SetTrigger(name); return; }
        }

        private void SolveHands()
        {
            if(m_Pose==null) return;
            // Without a controller every cloned bone returns to rest each frame, so IK starts from
            // the same pose rather than last frame's result.
            if(m_Animator==null || m_Animator.runtimeAnimatorController==null)
                foreach(var pair in m_RestRotations) if(pair.Key!=null) pair.Key.localRotation=pair.Value;
            // The reach correction is rebuilt from zero every frame.
            m_Rig.transform.localPosition=-m_Center;
            if(AutoFitReach)
            {
                Vector3 correction=Vector3.zero;
                // Moving the root moves the shoulders and changes each arm's reach, so four passes
                // let the correction settle; only grips on IK-enabled sides count.
                for(int pass=0;pass<4;pass++)
                {
                    Vector3 reachDelta=ReachDelta(m_RightUpper,m_RightLower,m_RightHand,m_Pose.EnableFpRightHandIk?m_Pose.RightHandGrip:null)
                        + ReachDelta(m_LeftUpper,m_LeftLower,m_LeftHand,m_Pose.EnableFpLeftHandIk?m_Pose.LeftHandGrip:null);
                    correction=Vector3.ClampMagnitude(correction+ArmsAnchor.InverseTransformVector(reachDelta),MaxReachCorrection);
                    m_Rig.transform.localPosition=-m_Center+correction;
                }
            }
            // Fingers are curled before the arm IK, which then carries them along with the hand.
            CurlFingers(m_RightHand,m_Pose.RightFingerCurlEuler);
            CurlFingers(m_LeftHand,m_Pose.LeftFingerCurlEuler);
            Solve(m_RightUpper,m_RightLower,m_RightHand,m_Pose.RightHandGrip,m_Pose.RightElbowHint,m_Pose.EnableFpRightHandIk?m_Pose.RightHandWeight:0f,true);
            float leftWeight=m_Pose.LeftHandWeight;
            // During an animated reload the left-hand IK weight is scaled by ReloadLeftHandWeight.
            if(m_Weapon.IsReloading && m_Animator!=null && m_Animator.runtimeAnimatorController!=null)
                leftWeight*=m_Pose.ReloadLeftHandWeight;
            Solve(m_LeftUpper,m_LeftLower,m_LeftHand,m_Pose.LeftHandGrip,m_Pose.LeftElbowHint,m_Pose.EnableFpLeftHandIk?leftWeight:0f,false);
            // Runs last, after the right hand has reached its final place.
            SolveTriggerFinger();
        }
        private void SolveTriggerFinger()
        {
            if(!m_Pose.EnableFpRightHandIk || m_Pose.TriggerFingerTarget==null || m_Pose.TriggerFingerWeight<=0f || m_TriggerFinger[2]==null) return;
            // Five passes of cyclic coordinate descent from distal to proximal joint, bending each
            // only about its local X axis.
            for(int pass=0;pass<5;pass++)
            {
                for(int bone=2;bone>=0;bone--)
                {
                    var joint=m_TriggerFinger[bone]; if(joint==null || !m_RestRotations.TryGetValue(joint,out var rest)) continue;
                    // The tip lies 0.018 units along the distal bone's local Y and is recomputed
                    // per joint, since earlier joints in the pass moved it.
                    var tip=m_TriggerFinger[2].TransformPoint(0f,0.018f,0f);
                    Vector3 current=joint.InverseTransformDirection(tip-joint.position),target=joint.InverseTransformDirection(m_Pose.TriggerFingerTarget.position-joint.position);
                    // Both directions are projected onto the joint's local YZ plane, so the angle
                    // is the bend about local X alone.
                    float angle=Vector3.SignedAngle(new Vector3(0f,current.y,current.z),new Vector3(0f,target.y,target.z),Vector3.right);
                    // Reads the bend from rest as an X angle in -180..180; the weighted correction
                    // is added, clamped to -35..40 degrees, and twist about Y and Z relative to
                    // rest is reset to zero.
                    float currentBend=Mathf.DeltaAngle(0f,(Quaternion.Inverse(rest)*joint.localRotation).eulerAngles.x);
                    joint.localRotation=rest*Quaternion.Euler(Mathf.Clamp(currentBend+angle*m_Pose.TriggerFingerWeight,-35f,40f),0f,0f);
                }
            }
        }
        /// <summary>
        /// Returns how far the target lies past 94% of full arm length, as a world vector toward
        /// it: segments 0.3 and 0.25 give a limit of 0.517, so a target 0.6 away yields 0.083.
        /// </summary>
        private static Vector3 ReachDelta(Transform upper,Transform lower,Transform hand,Transform target)
        {
            if(upper==null || lower==null || hand==null || target==null) return Vector3.zero;
            float max=Vector3.Distance(upper.position,lower.position)+Vector3.Distance(lower.position,hand.position); Vector3 vector=target.position-upper.position;
            return vector.sqrMagnitude<=max*max*.94f*.94f?Vector3.zero:vector.normalized*(vector.magnitude-max*.94f);
        }
        private void CurlFingers(Transform hand,Vector3 curl)
        {
            // A zero curl leaves the fingers as they are, keeping either the animated pose or the
            // rest reset.
            if(hand==null || curl==Vector3.zero) return;
            foreach(var pair in m_RestRotations)
            {
                Transform bone=pair.Key;
                // Every cloned bone under the hand, except names containing "thumb", gets the full
                // curl on top of its rest rotation.
                if(bone!=null && bone!=hand && bone.IsChildOf(hand) && !bone.name.ToLowerInvariant().Contains("thumb"))
                    bone.localRotation=pair.Value*Quaternion.Euler(curl);
            }
        }
        private void Solve(Transform upper,Transform lower,Transform hand,Transform target,Transform hint,float weight,bool right)
        {
            // Any missing transform or a weight of zero or less skips the arm.
            if(upper==null || lower==null || hand==null || target==null || weight<=0f) return;
            Quaternion upperStart=upper.rotation,lowerStart=lower.rotation,handStart=hand.rotation;
            // Without an elbow hint, the elbow is pulled toward a point 0.5 to the side, 0.3 down
            // and 0.1 back in anchor space.
            Vector3 fallback=ArmsAnchor.TransformPoint(new Vector3(right?.5f:-.5f,-.3f,-.1f));
            // The hand's goal rotation blends from its current rotation toward the grip by
            // HandRotationWeight.
            PlayerAnimDriver.SolveTwoBoneIk(upper,lower,hand,target.position,hint!=null?hint.position:fallback,Quaternion.Slerp(handStart,target.rotation,m_Pose.HandRotationWeight));
            // Each bone is blended back from its start by weight, so 0.5 lands halfway between the
            // incoming pose and the full IK result.
            upper.rotation=Quaternion.Slerp(upperStart,upper.rotation,weight);
            lower.rotation=Quaternion.Slerp(lowerStart,lower.rotation,weight);
            hand.rotation=Quaternion.Slerp(handStart,hand.rotation,weight);
        }
    }
}

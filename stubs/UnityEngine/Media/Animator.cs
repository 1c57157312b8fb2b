// Stand-in for Unity's Animator, RuntimeAnimatorController, Avatar and HumanBodyBones (see README): parameters and state held, no clips played; a controller holds the human bones at their bind pose each frame (the animation pass).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftToes = 19,
        RightToes = 20,
        LeftEye = 21,
        RightEye = 22,
        Jaw = 23,
        LeftThumbProximal = 24,
        LeftThumbIntermediate = 25,
        LeftThumbDistal = 26,
        LeftIndexProximal = 27,
        LeftIndexIntermediate = 28,
        LeftIndexDistal = 29,
        LeftMiddleProximal = 30,
        LeftMiddleIntermediate = 31,
        LeftMiddleDistal = 32,
        LeftRingProximal = 33,
        LeftRingIntermediate = 34,
        LeftRingDistal = 35,
        LeftLittleProximal = 36,
        LeftLittleIntermediate = 37,
        LeftLittleDistal = 38,
        RightThumbProximal = 39,
        RightThumbIntermediate = 40,
        RightThumbDistal = 41,
        RightIndexProximal = 42,
        RightIndexIntermediate = 43,
        RightIndexDistal = 44,
        RightMiddleProximal = 45,
        RightMiddleIntermediate = 46,
        RightMiddleDistal = 47,
        RightRingProximal = 48,
        RightRingIntermediate = 49,
        RightRingDistal = 50,
        RightLittleProximal = 51,
        RightLittleIntermediate = 52,
        RightLittleDistal = 53,
        UpperChest = 54,
        LastBone = 55
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        Fixed = 1,
        AnimatePhysics = 1,
        UnscaledTime = 2
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum AvatarIKGoal
    {
        LeftFoot = 0,
        RightFoot = 1,
        LeftHand = 2,
        RightHand = 3
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>Stand-in controller asset: the parameters and layers it declares (no states or clips).</summary>
    public class RuntimeAnimatorController : Object
    {
        private readonly List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        private readonly List<string> m_Layers = new List<string> { "Base Layer" };

        public AnimationClip[] animationClips => new AnimationClip[0];

        public AnimatorControllerParameter[] parameters => m_Parameters.ToArray();

        public string[] layerNames => m_Layers.ToArray();

        /// <summary>Stub-only (Unity's editor AnimatorController.AddParameter): declares a parameter.</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            AddParameter(new AnimatorControllerParameter { name = name, type = type });
        }

        public void AddParameter(AnimatorControllerParameter parameter)
        {
            m_Parameters.RemoveAll(p => p.name == parameter.name);
            m_Parameters.Add(parameter);
        }

        /// <summary>Stub-only (Unity's editor AnimatorController.AddLayer): declares another layer.</summary>
        public void AddLayer(string name)
        {
            m_Layers.Add(name);
        }
    }

    public sealed class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController;

        public AnimatorOverrideController()
        {
        }

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            runtimeAnimatorController = controller;
        }
    }

    public sealed class AnimationClip : Object
    {
        public float length;
        public float frameRate = 60f;
        public bool legacy;
        public WrapMode wrapMode;
    }

    public struct HumanBone
    {
        public string boneName;
        public string humanName;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist;
        public float lowerArmTwist;
        public float upperLegTwist;
        public float lowerLegTwist;
        public float armStretch;
        public float legStretch;
        public float feetSpacing;
        public bool hasTranslationDoF;
    }

    /// <summary>A humanoid avatar maps each HumanBodyBones to a transform name (by default the enum name).</summary>
    public sealed class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> BoneNames = new Dictionary<HumanBodyBones, string>();

        public bool isHuman { get; internal set; }
        public bool isValid { get; internal set; } = true;
        public HumanDescription humanDescription { get; internal set; }

        internal Avatar()
        {
        }
    }

    public static class AvatarBuilder
    {
        /// <summary>
        /// humanName is Unity's human bone name ("LeftUpperArm" or "Left UpperArm"); boneName is the
        /// transform's name. Bones not listed are looked up by their own enum name.
        /// </summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var avatar = new Avatar { isHuman = true, humanDescription = humanDescription, name = go != null ? go.name + "Avatar" : "Avatar" };
            if (humanDescription.human != null)
            {
                foreach (HumanBone bone in humanDescription.human)
                {
                    string key = (bone.humanName ?? "").Replace(" ", "");
                    if (Enum.TryParse(key, true, out HumanBodyBones id) && id != HumanBodyBones.LastBone)
                    {
                        avatar.BoneNames[id] = bone.boneName;
                    }
                }
            }
            return avatar;
        }

        public static Avatar BuildGenericAvatar(GameObject go, string rootMotionTransformName)
        {
            return new Avatar { isHuman = false, name = go != null ? go.name + "Avatar" : "Avatar" };
        }
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal int m_Name;
        internal float m_NormalizedTime;
        internal float m_Length;
        internal float m_Speed;
        internal bool m_Loop;

        public int fullPathHash => m_FullPath;
        public int shortNameHash => m_Name;
        public int nameHash => m_FullPath;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public float speedMultiplier => 1f;
        public bool loop => m_Loop;
        public int tagHash => 0;

        public bool IsName(string name)
        {
            int h = Animator.StringToHash(name);
            return h == m_Name || h == m_FullPath;
        }

        public bool IsTag(string tag) { return false; }
    }

    public struct AnimatorTransitionInfo
    {
        public int fullPathHash => 0;
        public int nameHash => 0;
        public float normalizedTime => 0f;
        public bool anyState => false;
    }

    /// <summary>
    /// Parameter values are kept per name hash. Values of parameters the controller does not declare
    /// are kept too, so what is set reads back. Play/CrossFade set the current state; its time
    /// advances through Update(dt) and the simulated clock while enabled (states last 1 s).
    /// GetBoneTransform finds the descendant named after the bone (or the avatar's mapping).
    /// </summary>
    public sealed class Animator : Behaviour
    {
        private const float StateLength = 1f;

        [SerializeField] private RuntimeAnimatorController m_Controller;
        private readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        private readonly Dictionary<int, int> m_LayerState = new Dictionary<int, int>();
        private readonly Dictionary<int, float> m_LayerTime = new Dictionary<int, float>();
        private readonly Dictionary<AvatarIKGoal, Vector3> m_IkPositions = new Dictionary<AvatarIKGoal, Vector3>();
        private readonly Dictionary<AvatarIKGoal, Quaternion> m_IkRotations = new Dictionary<AvatarIKGoal, Quaternion>();
        private readonly Dictionary<AvatarIKGoal, float> m_IkPositionWeights = new Dictionary<AvatarIKGoal, float>();
        private readonly Dictionary<AvatarIKGoal, float> m_IkRotationWeights = new Dictionary<AvatarIKGoal, float>();
        private float m_ClockMark = float.NaN;
        private bool m_Initialized;

        public Avatar avatar;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.AlwaysAnimate;
        public AnimatorUpdateMode updateMode = AnimatorUpdateMode.Normal;
        public float speed = 1f;
        public bool keepAnimatorStateOnDisable;
        public bool writeDefaultValuesOnDisable;
        public bool fireEvents = true;
        public bool logWarnings = true;
        public bool stabilizeFeet;
        public float feetPivotActive;
        public bool layersAffectMassCenter;
        public Vector3 bodyPosition;
        public Quaternion bodyRotation = Quaternion.identity;
        public Vector3 lookAtPosition { get; private set; }
        public float lookAtWeight { get; private set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return m_Controller; }
            set
            {
                if (ReferenceEquals(m_Controller, value))
                {
                    return;
                }
                m_Controller = value;
                ResetState();
            }
        }

        public bool isHuman => avatar != null && avatar.isHuman && avatar.isValid;

        public bool hasRootMotion => false;

        public bool isOptimizable => false;

        public bool hasBoundPlayables => m_Controller != null;

        public bool isInitialized => m_Initialized || m_Controller != null;

        public float humanScale => isHuman ? 1f : 1f;

        public bool hasTransformHierarchy => true;

        public Vector3 deltaPosition => Vector3.zero;

        public Quaternion deltaRotation => Quaternion.identity;

        public Vector3 velocity => Vector3.zero;

        public Vector3 angularVelocity => Vector3.zero;

        public Vector3 rootPosition
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rootRotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public float playbackTime => 0f;

        public AnimatorControllerParameter[] parameters => m_Controller != null ? m_Controller.parameters : new AnimatorControllerParameter[0];

        public int parameterCount => parameters.Length;

        public AnimatorControllerParameter GetParameter(int index) { return parameters[index]; }

        public int layerCount => m_Controller != null ? m_Controller.layerNames.Length : 0;

        public string GetLayerName(int layerIndex) { return m_Controller != null ? m_Controller.layerNames[layerIndex] : null; }

        public int GetLayerIndex(string layerName) { return m_Controller != null ? Array.IndexOf(m_Controller.layerNames, layerName) : -1; }

        public float GetLayerWeight(int layerIndex)
        {
            return m_LayerWeights.TryGetValue(layerIndex, out float w) ? w : (layerIndex == 0 ? 1f : 0f);
        }

        public void SetLayerWeight(int layerIndex, float weight)
        {
            m_LayerWeights[layerIndex] = Mathf.Clamp01(weight);
        }

        /// <summary>CRC-32 of the UTF-8 name, as Unity's Animator.StringToHash.</summary>
        public static int StringToHash(string name)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(name ?? "");
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            return unchecked((int)~crc);
        }

        private AnimatorControllerParameter Declared(int id)
        {
            if (m_Controller == null)
            {
                return null;
            }
            foreach (AnimatorControllerParameter p in m_Controller.parameters)
            {
                if (StringToHash(p.name) == id)
                {
                    return p;
                }
            }
            return null;
        }

        public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }
        public void SetFloat(int id, float value) { m_Floats[id] = value; }
        public void SetFloat(string name, float value, float dampTime, float deltaTime) { SetFloat(StringToHash(name), value, dampTime, deltaTime); }

        /// <summary>Moves toward the value with a critically damped step, as Unity's damped SetFloat.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(id);
            if (dampTime <= 0f || deltaTime <= 0f)
            {
                m_Floats[id] = value;
                return;
            }
            float t = 1f - (float)Math.Exp(-deltaTime / dampTime);
            m_Floats[id] = current + (value - current) * t;
        }

        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }

        public float GetFloat(int id)
        {
            if (m_Floats.TryGetValue(id, out float v)) return v;
            AnimatorControllerParameter p = Declared(id);
            return p != null ? p.defaultFloat : 0f;
        }

        public void SetInteger(string name, int value) { SetInteger(StringToHash(name), value); }
        public void SetInteger(int id, int value) { m_Ints[id] = value; }
        public int GetInteger(string name) { return GetInteger(StringToHash(name)); }

        public int GetInteger(int id)
        {
            if (m_Ints.TryGetValue(id, out int v)) return v;
            AnimatorControllerParameter p = Declared(id);
            return p != null ? p.defaultInt : 0;
        }

        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { m_Bools[id] = value; }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }

        public bool GetBool(int id)
        {
            if (m_Bools.TryGetValue(id, out bool v)) return v;
            AnimatorControllerParameter p = Declared(id);
            return p != null && p.defaultBool;
        }

        /// <summary>A trigger stays set until ResetTrigger or Rebind (no state machine consumes it here).</summary>
        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id) { m_Bools[id] = true; }
        public void ResetTrigger(string name) { ResetTrigger(StringToHash(name)); }
        public void ResetTrigger(int id) { m_Bools[id] = false; }

        public bool IsParameterControlledByCurve(string name) { return false; }
        public bool IsParameterControlledByCurve(int id) { return false; }

        public void Play(string stateName) { Play(StringToHash(stateName), -1, float.NegativeInfinity); }
        public void Play(string stateName, int layer) { Play(StringToHash(stateName), layer, float.NegativeInfinity); }
        public void Play(string stateName, int layer, float normalizedTime) { Play(StringToHash(stateName), layer, normalizedTime); }
        public void Play(int stateNameHash) { Play(stateNameHash, -1, float.NegativeInfinity); }
        public void Play(int stateNameHash, int layer) { Play(stateNameHash, layer, float.NegativeInfinity); }

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            AdvanceClock();
            int l = layer < 0 ? 0 : layer;
            m_LayerState[l] = stateNameHash;
            m_LayerTime[l] = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * StateLength;
        }

        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            Play(StringToHash(stateName), layer, float.IsNegativeInfinity(fixedTime) ? fixedTime : fixedTime / StateLength);
        }

        public void PlayInFixedTime(int stateNameHash, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            Play(stateNameHash, layer, float.IsNegativeInfinity(fixedTime) ? fixedTime : fixedTime / StateLength);
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration) { CrossFade(StringToHash(stateName), normalizedTransitionDuration, -1, 0f); }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) { CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer, 0f); }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) { CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer, normalizedTimeOffset); }
        public void CrossFade(int stateHashName, float normalizedTransitionDuration) { CrossFade(stateHashName, normalizedTransitionDuration, -1, 0f); }
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer) { CrossFade(stateHashName, normalizedTransitionDuration, layer, 0f); }

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset)
        {
            Play(stateHashName, layer, normalizedTimeOffset);
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) { CrossFade(StringToHash(stateName), fixedTransitionDuration, -1, 0f); }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) { CrossFade(StringToHash(stateName), fixedTransitionDuration, layer, 0f); }
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) { CrossFade(stateHashName, fixedTransitionDuration, -1, 0f); }
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) { CrossFade(stateHashName, fixedTransitionDuration, layer, 0f); }

        public bool HasState(int layerIndex, int stateID) { return m_LayerState.TryGetValue(layerIndex, out int s) && s == stateID; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            AdvanceClock();
            m_LayerState.TryGetValue(layerIndex, out int state);
            m_LayerTime.TryGetValue(layerIndex, out float t);
            return new AnimatorStateInfo
            {
                m_FullPath = state,
                m_Name = state,
                m_NormalizedTime = t / StateLength,
                m_Length = StateLength,
                m_Speed = speed,
                m_Loop = false
            };
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo(); }

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex) { return new AnimatorTransitionInfo(); }

        public bool IsInTransition(int layerIndex) { return false; }

        /// <summary>Back to the controller's defaults: parameters, layer weights and state times.</summary>
        public void Rebind()
        {
            ResetState();
            m_Initialized = true;
        }

        private void ResetState()
        {
            m_Floats.Clear();
            m_Ints.Clear();
            m_Bools.Clear();
            m_LayerWeights.Clear();
            m_LayerState.Clear();
            m_LayerTime.Clear();
            m_ClockMark = float.NaN;
        }

        /// <summary>Evaluates the animator by deltaTime (state time advances by deltaTime × speed).</summary>
        public void Update(float deltaTime)
        {
            AdvanceClock();
            Advance(deltaTime);
            m_Initialized = true;
            WritePose();
        }

        // ---- The animation pass: a controller's clips write the skeleton every frame ----

        private static readonly List<Animator> s_Live = new List<Animator>();
        private List<(Transform bone, Vector3 position, Quaternion rotation)> m_Pose;

        internal override void OnAttached()
        {
            base.OnAttached();
            s_Live.Add(this);
        }

        internal override void OnDetached()
        {
            s_Live.Remove(this);
            base.OnDetached();
        }

        /// <summary>
        /// Stub-only, run by the frame loop after Update and before LateUpdate (Unity's animation
        /// update): every enabled humanoid Animator with a controller writes its pose to the human
        /// bones. No clips exist here, so the pose is the one the bones had when first animated
        /// (the bind pose); what scripts add in LateUpdate lasts one frame, as in Unity.
        /// </summary>
        internal static void EvaluateAll()
        {
            foreach (Animator animator in s_Live.ToArray())
            {
                if (animator != null && animator.isActiveAndEnabled)
                {
                    animator.WritePose();
                }
            }
        }

        private void WritePose()
        {
            if (m_Controller == null || !isHuman || !isActiveAndEnabled)
            {
                return;
            }
            if (m_Pose == null)
            {
                m_Pose = new List<(Transform, Vector3, Quaternion)>();
                for (HumanBodyBones id = HumanBodyBones.Hips; id < HumanBodyBones.LastBone; id++)
                {
                    Transform bone = GetBoneTransform(id);
                    if (bone != null && bone != transform && !m_Pose.Exists(p => p.bone == bone))
                    {
                        m_Pose.Add((bone, bone.localPosition, bone.localRotation));
                    }
                }
            }
            foreach ((Transform bone, Vector3 position, Quaternion rotation) in m_Pose)
            {
                if (bone != null)
                {
                    bone.localPosition = position;
                    bone.localRotation = rotation;
                }
            }
        }

        public void WriteDefaultValues() { }
        public void StopPlayback() { }
        public void StartPlayback() { }
        public void ApplyBuiltinRootMotion() { }

        private void Advance(float dt)
        {
            var layers = new List<int>(m_LayerTime.Keys);
            foreach (int l in layers)
            {
                m_LayerTime[l] += dt * speed;
            }
        }

        // Simulated time passes for an enabled animator's states even without explicit Update calls.
        private void AdvanceClock()
        {
            float now = Time.time;
            if (!float.IsNaN(m_ClockMark) && now > m_ClockMark && isActiveAndEnabled)
            {
                Advance(now - m_ClockMark);
            }
            m_ClockMark = now;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < HumanBodyBones.Hips || humanBoneId >= HumanBodyBones.LastBone)
            {
                throw new IndexOutOfRangeException("Invalid HumanBodyBones " + humanBoneId);
            }
            if (!isHuman)
            {
                return null;
            }
            string wanted = null;
            if (avatar != null)
            {
                avatar.BoneNames.TryGetValue(humanBoneId, out wanted);
            }
            wanted = Normalise(wanted ?? humanBoneId.ToString());
            var queue = new Queue<Transform>();
            queue.Enqueue(transform);
            while (queue.Count > 0)
            {
                Transform t = queue.Dequeue();
                if (Normalise(t.name) == wanted)
                {
                    return t;
                }
                for (int i = 0; i < t.childCount; i++)
                {
                    queue.Enqueue(t.GetChild(i));
                }
            }
            return null;
        }

        /// <summary>Case, spaces, underscores and a "rig:" style prefix are ignored.</summary>
        private static string Normalise(string boneName)
        {
            if (boneName == null)
            {
                return "";
            }
            int colon = boneName.LastIndexOf(':');
            if (colon >= 0)
            {
                boneName = boneName.Substring(colon + 1);
            }
            return boneName.Replace(" ", "").Replace("_", "").ToLowerInvariant();
        }

        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { m_IkPositions[goal] = goalPosition; }
        public Vector3 GetIKPosition(AvatarIKGoal goal) { return m_IkPositions.TryGetValue(goal, out Vector3 v) ? v : Vector3.zero; }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { m_IkRotations[goal] = goalRotation; }
        public Quaternion GetIKRotation(AvatarIKGoal goal) { return m_IkRotations.TryGetValue(goal, out Quaternion q) ? q : Quaternion.identity; }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { m_IkPositionWeights[goal] = Mathf.Clamp01(value); }
        public float GetIKPositionWeight(AvatarIKGoal goal) { return m_IkPositionWeights.TryGetValue(goal, out float w) ? w : 0f; }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { m_IkRotationWeights[goal] = Mathf.Clamp01(value); }
        public float GetIKRotationWeight(AvatarIKGoal goal) { return m_IkRotationWeights.TryGetValue(goal, out float w) ? w : 0f; }
        public void SetLookAtPosition(Vector3 lookAtPosition) { this.lookAtPosition = lookAtPosition; }
        public void SetLookAtWeight(float weight) { lookAtWeight = Mathf.Clamp01(weight); }
        public void SetLookAtWeight(float weight, float bodyWeight) { lookAtWeight = Mathf.Clamp01(weight); }
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight) { lookAtWeight = Mathf.Clamp01(weight); }
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight) { lookAtWeight = Mathf.Clamp01(weight); }
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight) { lookAtWeight = Mathf.Clamp01(weight); }

        public void SetBoneLocalRotation(HumanBodyBones humanBoneId, Quaternion rotation)
        {
            Transform bone = GetBoneTransform(humanBoneId);
            if (bone != null)
            {
                bone.localRotation = rotation;
            }
        }
    }
}

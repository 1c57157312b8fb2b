// Stand-in for Unity's Animator, RuntimeAnimatorController, Avatar and HumanBodyBones (see README): parameters held, no clips played; a controller holds the human bones at their bind pose each frame (the animation pass).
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
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        RightIndexProximal = 42,
        RightIndexIntermediate = 43,
        RightIndexDistal = 44,
        UpperChest = 54,
        LastBone = 55
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
    }

    /// <summary>Stand-in controller asset: the parameters it declares (no layers, states or clips).</summary>
    public class RuntimeAnimatorController : Object
    {
        private readonly List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();

        public AnimatorControllerParameter[] parameters => m_Parameters.ToArray();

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
    }

    public struct HumanBone
    {
        public string boneName;
        public string humanName;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
    }

    /// <summary>A humanoid avatar maps each HumanBodyBones to a transform name (by default the enum name).</summary>
    public sealed class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> BoneNames = new Dictionary<HumanBodyBones, string>();

        public bool isHuman { get; internal set; }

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
            var avatar = new Avatar { isHuman = true, name = go != null ? go.name + "Avatar" : "Avatar" };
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
    }

    /// <summary>
    /// Parameter values are kept per name hash. Values of parameters the controller does not declare
    /// are kept too, so what is set reads back.
    /// GetBoneTransform finds the descendant named after the bone (or the avatar's mapping).
    /// </summary>
    public sealed class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController m_Controller;
        private readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        private readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();

        public Avatar avatar;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.AlwaysAnimate;
        public AnimatorUpdateMode updateMode = AnimatorUpdateMode.Normal;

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

        public bool isHuman => avatar != null && avatar.isHuman;

        public AnimatorControllerParameter[] parameters => m_Controller != null ? m_Controller.parameters : new AnimatorControllerParameter[0];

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

        public void SetFloat(int id, float value) { m_Floats[id] = value; }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }

        public float GetFloat(int id)
        {
            return m_Floats.TryGetValue(id, out float v) ? v : 0f;
        }

        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { m_Bools[id] = value; }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }

        public bool GetBool(int id)
        {
            return m_Bools.TryGetValue(id, out bool v) && v;
        }

        /// <summary>A trigger stays set until Rebind (no state machine consumes it here).</summary>
        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id) { m_Bools[id] = true; }

        /// <summary>Back to the parameter defaults (0, false).</summary>
        public void Rebind()
        {
            ResetState();
        }

        private void ResetState()
        {
            m_Floats.Clear();
            m_Bools.Clear();
        }

        /// <summary>Evaluates the animator now (writes the pose; no clip time to advance).</summary>
        public void Update(float deltaTime)
        {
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
                animator.WritePose();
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
    }
}

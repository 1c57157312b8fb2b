// Stand-in for Unity's Renderer family (Renderer, MeshRenderer, SkinnedMeshRenderer, TrailRenderer, LineRenderer), MeshFilter, LODGroup and Light (see README): values held, nothing drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum GraphicsDeviceType
    {
        Null = 4
    }
}

namespace UnityEngine
{
    public enum LineAlignment
    {
        View = 0
    }

    public enum LightShadows
    {
        None = 0
    }

    /// <summary>
    /// Material slots live in an array that is replaced, never edited in place, so a shallow copy
    /// made by Instantiate cannot change its source's materials. `material` hands out a
    /// per-renderer instance the first time it is read, like Unity.
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        // Property blocks are per-instance runtime state: Instantiate does not copy them.
        [NonSerialized] private MediaPropertySheet m_Block;
        [SerializeField] private bool m_HasBoundsOverride;
        [SerializeField] private Bounds m_BoundsOverride;
        [SerializeField] private bool m_HasLocalBoundsOverride;
        [SerializeField] private Bounds m_LocalBoundsOverride;

        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public uint renderingLayerMask = 1;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { SetSlot(0, value); }
        }

        public Material material
        {
            get
            {
                if (m_Materials.Length == 0 || m_Materials[0] == null)
                {
                    return null;
                }
                return InstanceAt(0);
            }
            set { SetSlot(0, value); }
        }

        private Material InstanceAt(int index)
        {
            Material current = m_Materials[index];
            if (current.InstanceOwner == this)
            {
                return current;
            }
            var instance = new Material(current) { name = current.name + " (Instance)" };
            instance.InstanceOwner = this;
            SetSlot(index, instance);
            return instance;
        }

        private void SetSlot(int index, Material value)
        {
            int length = Math.Max(m_Materials.Length, index + 1);
            var copy = new Material[length];
            Array.Copy(m_Materials, copy, m_Materials.Length);
            copy[index] = value;
            m_Materials = copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty)
            {
                m_Block = null;
                return;
            }
            var sheet = new MediaPropertySheet();
            sheet.CopyFrom(properties.Values);
            m_Block = sheet;
        }

        /// <summary>Fills the block with this renderer's values (empty when none were set).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException(nameof(properties));
            }
            properties.Values.CopyFrom(m_Block);
        }

        /// <summary>World-space box: the local box carried through the transform, unless set.</summary>
        public Bounds bounds
        {
            get
            {
                if (m_HasBoundsOverride)
                {
                    return m_BoundsOverride;
                }
                return ComputeWorldBounds();
            }
            set
            {
                m_BoundsOverride = value;
                m_HasBoundsOverride = true;
            }
        }

        public Bounds localBounds
        {
            get { return m_HasLocalBoundsOverride ? m_LocalBoundsOverride : DefaultLocalBounds(); }
            set
            {
                m_LocalBoundsOverride = value;
                m_HasLocalBoundsOverride = true;
            }
        }

        internal virtual Bounds DefaultLocalBounds()
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        internal virtual Transform BoundsSpace => transform;

        internal virtual Bounds ComputeWorldBounds()
        {
            Transform space = BoundsSpace;
            if (space == null)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }
            return MediaMath.TransformBounds(space, localBounds);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds DefaultLocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set
            {
                m_Mesh = value;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private float[] m_BlendWeights = new float[0];

        public Transform rootBone;
        public bool updateWhenOffscreen;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; }
        }

        public Transform[] bones
        {
            get { return (Transform[])m_Bones.Clone(); }
            set { m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        }

        public float GetBlendShapeWeight(int index)
        {
            return index >= 0 && index < m_BlendWeights.Length ? m_BlendWeights[index] : 0f;
        }

        /// <summary>
        /// Any non-negative index is stored and grows the array, so the weight is kept even if the
        /// mesh has no blend shape with that index.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0)
            {
                return;
            }
            var weights = new float[Math.Max(m_BlendWeights.Length, index + 1)];
            Array.Copy(m_BlendWeights, weights, m_BlendWeights.Length);
            weights[index] = value;
            m_BlendWeights = weights;
        }

        internal override Bounds DefaultLocalBounds()
        {
            return m_Mesh != null ? m_Mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
    }

    public sealed class TrailRenderer : Renderer
    {
        [SerializeField] private AnimationCurve m_WidthCurve = AnimationCurve.Constant(0f, 1f, 1f);
        [SerializeField] private Gradient m_ColorGradient = new Gradient();

        public float time = 5f;
        public float minVertexDistance = 0.1f;
        public bool autodestruct;
        public bool emitting = true;
        public LineAlignment alignment = LineAlignment.View;
        public float widthMultiplier = 1f;

        // Curve and gradient are copied on set and on get, as Unity does for these properties.
        public AnimationCurve widthCurve { get { return CopyCurve(m_WidthCurve); } set { m_WidthCurve = CopyCurve(value); } }
        public Gradient colorGradient { get { return CopyGradient(m_ColorGradient); } set { m_ColorGradient = CopyGradient(value); } }

        private static AnimationCurve CopyCurve(AnimationCurve c)
        {
            var copy = new AnimationCurve();
            copy.CopyFrom(c);
            return copy;
        }

        private static Gradient CopyGradient(Gradient g)
        {
            var copy = new Gradient();
            copy.SetKeys(g.colorKeys, g.alphaKeys);
            return copy;
        }

        /// <summary>No trail points are recorded, so there is nothing to clear.</summary>
        public void Clear() { }

        /// <summary>
        /// Always a zero-size box at the object's position, whereas Unity's trail bounds enclose
        /// the trail's points.
        /// </summary>
        internal override Bounds ComputeWorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace = true;

        /// <summary>Resizing keeps the existing points; new ones start at the origin.</summary>
        public int positionCount
        {
            get { return m_Positions.Length; }
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                throw new IndexOutOfRangeException("LineRenderer.SetPosition index " + index + " out of bounds (" + m_Positions.Length + ")");
            }
            m_Positions[index] = position;
        }

        internal override Bounds ComputeWorldBounds()
        {
            if (m_Positions.Length == 0)
            {
                return new Bounds(transform.position, Vector3.zero);
            }
            if (useWorldSpace)
            {
                return MediaMath.PointBounds(m_Positions, m_Positions.Length);
            }
            var world = new Vector3[m_Positions.Length];
            for (int i = 0; i < world.Length; i++) world[i] = transform.TransformPoint(m_Positions[i]);
            return MediaMath.PointBounds(world, world.Length);
        }
    }

    /// <summary>
    /// Empty body: no LOD levels are held or switched here, unlike Unity's LODGroup.
    /// </summary>
    public sealed class LODGroup : Component
    {
    }

    /// <summary>
    /// Only the shadow setting is kept here, whereas Unity's Light also has a type, color,
    /// intensity and range.
    /// </summary>
    public sealed class Light : Behaviour
    {
        public LightShadows shadows = LightShadows.None;
    }
}

// Stand-in for Unity's Shader, Material, MaterialPropertyBlock and Sprite (see README): values held in dictionaries, nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        EmissiveIsBlack = 4
    }

    /// <summary>Named property values (floats, colours, vectors) keyed by Shader.PropertyToID.</summary>
    internal sealed class MediaPropertySheet
    {
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();

        public bool IsEmpty => Floats.Count == 0 && Colors.Count == 0 && Vectors.Count == 0;

        public void Clear()
        {
            Floats.Clear();
            Colors.Clear();
            Vectors.Clear();
        }

        public void CopyFrom(MediaPropertySheet other)
        {
            Clear();
            if (other == null)
            {
                return;
            }
            foreach (var p in other.Floats) Floats[p.Key] = p.Value;
            foreach (var p in other.Colors) Colors[p.Key] = p.Value;
            foreach (var p in other.Vectors) Vectors[p.Key] = p.Value;
        }

        public Color GetColor(int id, Color fallback)
        {
            if (Colors.TryGetValue(id, out Color c)) return c;
            if (Vectors.TryGetValue(id, out Vector4 v)) return new Color(v.x, v.y, v.z, v.w);
            return fallback;
        }

        public Vector4 GetVector(int id)
        {
            if (Vectors.TryGetValue(id, out Vector4 v)) return v;
            if (Colors.TryGetValue(id, out Color c)) return new Vector4(c.r, c.g, c.b, c.a);
            return new Vector4(0f, 0f, 0f, 0f);
        }

        public void SetColor(int id, Color c)
        {
            Vectors.Remove(id);
            Colors[id] = c;
        }

        public void SetVector(int id, Vector4 v)
        {
            Colors.Remove(id);
            Vectors[id] = v;
        }
    }

    /// <summary>Any shader name resolves to a named blank shader: missing art is a blank placeholder.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly object s_Lock = new object();

        public int renderQueue = 2000;

        private Shader(string shaderName)
        {
            name = shaderName;
            // The queue is guessed from words in the name in this stub, unlike Unity, which takes
            // it from the shader's own tags.
            if (shaderName.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                shaderName.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                renderQueue = 3000;
            }
        }

        /// <summary>
        /// A name not seen before makes a new blank shader, so a non-null name never gives null in
        /// this stub, unlike Unity, which returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            lock (s_Lock)
            {
                if (s_Found.TryGetValue(name, out Shader shader) && shader != null)
                {
                    return shader;
                }
                shader = new Shader(name);
                s_Found[name] = shader;
                return shader;
            }
        }

        /// <summary>Stable per process: the same name always gives the same id.</summary>
        public static int PropertyToID(string name)
        {
            if (name == null)
            {
                name = "";
            }
            lock (s_Lock)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    id = s_Ids.Count + 1;
                    s_Ids[name] = id;
                }
                return id;
            }
        }

        /// <summary>The main colour property: URP/HDRP shaders use _BaseColor, others _Color.</summary>
        internal int MainColorId => IsPipelineShader ? PropertyToID("_BaseColor") : PropertyToID("_Color");

        private bool IsPipelineShader
        {
            get
            {
                string n = name ?? "";
                return n.StartsWith("Universal Render Pipeline", StringComparison.Ordinal) || n.StartsWith("HDRP", StringComparison.Ordinal);
            }
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private readonly MediaPropertySheet m_Values = new MediaPropertySheet();
        private int m_RenderQueue = -1;

        /// <summary>The renderer whose `material` getter made this copy (Unity's per-renderer instance).</summary>
        internal Renderer InstanceOwner;

        public bool enableInstancing;
        public bool doubleSidedGI;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            name = source.name;
            CopyAll(source);
        }

        private void CopyAll(Material source)
        {
            m_Shader = source.m_Shader;
            m_Values.CopyFrom(source.m_Values);
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000); }
            set { m_RenderQueue = value; }
        }

        private int MainColorId => m_Shader != null ? m_Shader.MainColorId : Shader.PropertyToID("_Color");

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { m_Values.Floats[nameID] = value; }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { m_Values.SetColor(nameID, value); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return m_Values.GetColor(nameID, nameID == MainColorId ? Color.white : new Color(0f, 0f, 0f, 0f)); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly MediaPropertySheet Values = new MediaPropertySheet();

        public bool isEmpty => Values.IsEmpty;

        public void SetColor(string name, Color value) { Values.SetColor(Shader.PropertyToID(name), value); }
        public Color GetColor(string name) { return Values.GetColor(Shader.PropertyToID(name), new Color(0f, 0f, 0f, 0f)); }
        public void SetVector(string name, Vector4 value) { Values.SetVector(Shader.PropertyToID(name), value); }
        public Vector4 GetVector(string name) { return Values.GetVector(Shader.PropertyToID(name)); }
    }

    /// <summary>
    /// Holds nothing in this stub, unlike Unity's Sprite, which carries its texture, rect and
    /// pivot.
    /// </summary>
    public sealed class Sprite : Object
    {
    }
}

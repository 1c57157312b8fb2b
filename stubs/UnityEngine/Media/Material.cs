// Stand-in for Unity's Shader, Material, MaterialPropertyBlock, Texture/Texture2D/RenderTexture and Sprite (see README): values held in dictionaries, nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBAHalf = 17,
        RGBAFloat = 20,
        BC7 = 25,
        R8 = 63
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        ARGBFloat = 11,
        RFloat = 14,
        DefaultHDR = 9
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3
    }

    /// <summary>Named property values (floats, ints, colours, vectors, textures) keyed by Shader.PropertyToID.</summary>
    internal sealed class MediaPropertySheet
    {
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, int> Ints = new Dictionary<int, int>();
        public readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();

        public bool IsEmpty => Floats.Count == 0 && Ints.Count == 0 && Colors.Count == 0 && Vectors.Count == 0 && Textures.Count == 0;

        public void Clear()
        {
            Floats.Clear();
            Ints.Clear();
            Colors.Clear();
            Vectors.Clear();
            Textures.Clear();
        }

        public void CopyFrom(MediaPropertySheet other)
        {
            Clear();
            if (other == null)
            {
                return;
            }
            foreach (var p in other.Floats) Floats[p.Key] = p.Value;
            foreach (var p in other.Ints) Ints[p.Key] = p.Value;
            foreach (var p in other.Colors) Colors[p.Key] = p.Value;
            foreach (var p in other.Vectors) Vectors[p.Key] = p.Value;
            foreach (var p in other.Textures) Textures[p.Key] = p.Value;
        }

        public float GetFloat(int id)
        {
            if (Floats.TryGetValue(id, out float f)) return f;
            if (Ints.TryGetValue(id, out int i)) return i;
            return 0f;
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
        private static readonly List<string> s_Names = new List<string>();
        private static readonly MediaPropertySheet s_Globals = new MediaPropertySheet();
        private static readonly HashSet<string> s_GlobalKeywords = new HashSet<string>();
        private static readonly object s_Lock = new object();

        public int renderQueue = 2000;

        public Shader()
        {
        }

        private Shader(string shaderName)
        {
            name = shaderName;
            if (shaderName.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                shaderName.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                renderQueue = 3000;
            }
        }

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
                    id = s_Names.Count + 1;
                    s_Ids[name] = id;
                    s_Names.Add(name);
                }
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_Lock)
            {
                return id >= 1 && id <= s_Names.Count ? s_Names[id - 1] : null;
            }
        }

        /// <summary>The property Material.color reads: URP/HDRP shaders use _BaseColor, others _Color.</summary>
        internal int MainColorId => IsPipelineShader ? PropertyToID("_BaseColor") : PropertyToID("_Color");

        internal int MainTextureId => IsPipelineShader ? PropertyToID("_BaseMap") : PropertyToID("_MainTex");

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
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();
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
            m_Keywords.Clear();
            foreach (string k in source.m_Keywords) m_Keywords.Add(k);
            m_Tags.Clear();
            foreach (var t in source.m_Tags) m_Tags[t.Key] = t.Value;
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader
        {
            get { return m_Shader; }
            set { m_Shader = value; }
        }

        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000); }
            set { m_RenderQueue = value; }
        }

        public Color color
        {
            get { return m_Values.GetColor(MainColorId, Color.white); }
            set { m_Values.SetColor(MainColorId, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(MainTextureId); }
            set { SetTexture(MainTextureId, value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset(MainTextureId); }
            set { SetTextureOffset(MainTextureId, value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale(MainTextureId); }
            set { SetTextureScale(MainTextureId, value); }
        }

        private int MainColorId => m_Shader != null ? m_Shader.MainColorId : Shader.PropertyToID("_Color");

        private int MainTextureId => m_Shader != null ? m_Shader.MainTextureId : Shader.PropertyToID("_MainTex");

        public string[] shaderKeywords
        {
            get { return new List<string>(m_Keywords).ToArray(); }
            set
            {
                m_Keywords.Clear();
                if (value != null)
                {
                    foreach (string k in value) m_Keywords.Add(k);
                }
            }
        }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { m_Values.Floats[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return m_Values.GetFloat(nameID); }

        // Unity's legacy SetInt stores a float property.
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public int GetInt(int nameID) { return (int)GetFloat(nameID); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { m_Values.SetColor(nameID, value); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return m_Values.GetColor(nameID, nameID == MainColorId ? Color.white : new Color(0f, 0f, 0f, 0f)); }

        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { m_Values.SetVector(nameID, value); }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return m_Values.GetVector(nameID); }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { m_Values.Textures[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return m_Values.Textures.TryGetValue(nameID, out Texture t) ? t : null; }

        public void SetTextureOffset(string name, Vector2 value) { SetTextureOffset(Shader.PropertyToID(name), value); }
        public void SetTextureOffset(int nameID, Vector2 value)
        {
            Vector4 st = GetTextureST(nameID);
            SetTextureST(nameID, new Vector4(st.x, st.y, value.x, value.y));
        }
        public Vector2 GetTextureOffset(string name) { return GetTextureOffset(Shader.PropertyToID(name)); }
        public Vector2 GetTextureOffset(int nameID) { Vector4 st = GetTextureST(nameID); return new Vector2(st.z, st.w); }
        public void SetTextureScale(string name, Vector2 value) { SetTextureScale(Shader.PropertyToID(name), value); }
        public void SetTextureScale(int nameID, Vector2 value)
        {
            Vector4 st = GetTextureST(nameID);
            SetTextureST(nameID, new Vector4(value.x, value.y, st.z, st.w));
        }
        public Vector2 GetTextureScale(string name) { return GetTextureScale(Shader.PropertyToID(name)); }
        public Vector2 GetTextureScale(int nameID) { Vector4 st = GetTextureST(nameID); return new Vector2(st.x, st.y); }

        private Vector4 GetTextureST(int nameID)
        {
            int id = Shader.PropertyToID((Shader.IdToName(nameID) ?? "") + "_ST");
            return m_Values.Vectors.TryGetValue(id, out Vector4 v) ? v : new Vector4(1f, 1f, 0f, 0f);
        }

        private void SetTextureST(int nameID, Vector4 st)
        {
            m_Values.Vectors[Shader.PropertyToID((Shader.IdToName(nameID) ?? "") + "_ST")] = st;
        }

        public void Lerp(Material start, Material end, float t)
        {
            foreach (var p in start.m_Values.Floats)
            {
                if (end.m_Values.Floats.TryGetValue(p.Key, out float e)) m_Values.Floats[p.Key] = Mathf.Lerp(p.Value, e, t);
            }
            foreach (var p in start.m_Values.Colors)
            {
                if (end.m_Values.Colors.TryGetValue(p.Key, out Color e)) m_Values.Colors[p.Key] = Color.Lerp(p.Value, e, t);
            }
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly MediaPropertySheet Values = new MediaPropertySheet();

        public bool isEmpty => Values.IsEmpty;

        public void Clear() { Values.Clear(); }

        public void SetFloat(string name, float value) { Values.Floats[Shader.PropertyToID(name)] = value; }
        public void SetFloat(int nameID, float value) { Values.Floats[nameID] = value; }
        public float GetFloat(string name) { return Values.GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return Values.GetFloat(nameID); }
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public int GetInt(int nameID) { return (int)GetFloat(nameID); }
        public void SetColor(string name, Color value) { Values.SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { Values.SetColor(nameID, value); }
        public Color GetColor(string name) { return Values.GetColor(Shader.PropertyToID(name), new Color(0f, 0f, 0f, 0f)); }
        public Color GetColor(int nameID) { return Values.GetColor(nameID, new Color(0f, 0f, 0f, 0f)); }
        public void SetVector(string name, Vector4 value) { Values.SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { Values.SetVector(nameID, value); }
        public Vector4 GetVector(string name) { return Values.GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return Values.GetVector(nameID); }
        public void SetTexture(string name, Texture value) { Values.Textures[Shader.PropertyToID(name)] = value; }
        public void SetTexture(int nameID, Texture value) { Values.Textures[nameID] = value; }
        public Texture GetTexture(string name) { return Values.Textures.TryGetValue(Shader.PropertyToID(name), out Texture t) ? t : null; }
        public Texture GetTexture(int nameID) { return Values.Textures.TryGetValue(nameID, out Texture t) ? t : null; }
    }

    public class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;

        public virtual int width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }

        public virtual int height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        public virtual bool isReadable => true;
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = Math.Max(0, width);
            m_Height = Math.Max(0, height);
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public int depth;
        public RenderTextureFormat format;
        public int antiAliasing = 1;
        private bool m_Created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public Bounds bounds
        {
            get
            {
                float ppu = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
                Vector3 size = new Vector3(rect.width / ppu, rect.height / ppu, 0f);
                Vector3 center = new Vector3((rect.width * 0.5f - pivot.x) / ppu, (rect.height * 0.5f - pivot.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }

        /// <summary>pivot is given normalised (0..1) like Unity; the sprite's pivot property is in pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = texture != null ? texture.name : ""
            };
        }
    }
}

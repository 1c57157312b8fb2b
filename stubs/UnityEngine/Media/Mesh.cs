// Stand-in for Unity's Mesh and BoneWeight (see README): vertex/index data held in arrays, bounds and normals computed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;

        public bool Equals(BoneWeight o)
        {
            return boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3 &&
                   weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3;
        }

        public override bool Equals(object o) { return o is BoneWeight b && Equals(b); }
        public override int GetHashCode() { return HashCode.Combine(boneIndex0, boneIndex1, weight0, weight1); }
    }

    /// <summary>
    /// Arrays are replaced, never edited in place, so a shallow copy made by Instantiate stays
    /// independent of its source once either side is changed.
    /// </summary>
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_Uv = new Vector2[0];
        private Vector2[] m_Uv2 = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        private int[][] m_SubMeshes = { new int[0] };
        private MeshTopology[] m_Topologies = { MeshTopology.Triangles };
        private string[] m_BlendShapes = new string[0];
        private Bounds m_Bounds;
        private bool m_Readable = true;

        public Mesh()
        {
            name = "";
        }

        public bool isReadable => m_Readable;

        public int vertexCount => m_Vertices.Length;

        public Bounds bounds
        {
            get { return m_Bounds; }
            set { m_Bounds = value; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set
            {
                m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_Normals.Clone(); }
            set { m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])m_Tangents.Clone(); }
            set { m_Tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_Uv.Clone(); }
            set { m_Uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public Vector2[] uv2
        {
            get { return (Vector2[])m_Uv2.Clone(); }
            set { m_Uv2 = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])m_Colors.Clone(); }
            set { m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])m_BoneWeights.Clone(); }
            set { m_BoneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])m_Bindposes.Clone(); }
            set { m_Bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
        }

        /// <summary>All sub-meshes' indices joined, like Unity's triangles getter.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in m_SubMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new[] { value != null ? (int[])value.Clone() : new int[0] };
                m_Topologies = new[] { MeshTopology.Triangles };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return m_SubMeshes.Length; }
            set
            {
                int count = Math.Max(0, value);
                var subs = new int[count][];
                var topo = new MeshTopology[count];
                for (int i = 0; i < count; i++)
                {
                    subs[i] = i < m_SubMeshes.Length ? m_SubMeshes[i] : new int[0];
                    topo[i] = i < m_Topologies.Length ? m_Topologies[i] : MeshTopology.Triangles;
                }
                m_SubMeshes = subs;
                m_Topologies = topo;
            }
        }

        public int blendShapeCount => m_BlendShapes.Length;

        public int[] GetTriangles(int submesh)
        {
            CheckSubMesh(submesh);
            return (int[])m_SubMeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh) { SetTriangles(triangles, submesh, true); }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        }

        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles, submesh, true); }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            SetIndices(triangles != null ? triangles.ToArray() : null, MeshTopology.Triangles, submesh, calculateBounds);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { SetIndices(indices, topology, submesh, true); }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (submesh < 0)
            {
                throw new IndexOutOfRangeException("Invalid submesh index " + submesh);
            }
            if (submesh >= m_SubMeshes.Length)
            {
                subMeshCount = submesh + 1;
            }
            int[] copy = indices != null ? (int[])indices.Clone() : new int[0];
            foreach (int index in copy)
            {
                if (index < 0 || index >= m_Vertices.Length)
                {
                    throw new ArgumentException("Mesh.SetIndices: index " + index + " is out of the vertex range (" + m_Vertices.Length + ").");
                }
            }
            var subs = (int[][])m_SubMeshes.Clone();
            var topo = (MeshTopology[])m_Topologies.Clone();
            subs[submesh] = copy;
            topo[submesh] = topology;
            m_SubMeshes = subs;
            m_Topologies = topo;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }

        public void Clear() { Clear(true); }

        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Uv = new Vector2[0];
            m_Uv2 = new Vector2[0];
            m_Colors = new Color[0];
            m_BoneWeights = new BoneWeight[0];
            m_SubMeshes = new[] { new int[0] };
            m_Topologies = new[] { MeshTopology.Triangles };
            m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            m_Bounds = MediaMath.PointBounds(m_Vertices, m_Vertices.Length);
        }

        internal Mesh Duplicate(string newName)
        {
            var m = new Mesh();
            m.CopyFrom(this);
            m.name = newName;
            return m;
        }

        /// <summary>Shares the arrays: they are replaced, never edited, so both meshes stay independent.</summary>
        internal void CopyFrom(Mesh o)
        {
            m_Vertices = o.m_Vertices;
            m_Normals = o.m_Normals;
            m_Tangents = o.m_Tangents;
            m_Uv = o.m_Uv;
            m_Uv2 = o.m_Uv2;
            m_Colors = o.m_Colors;
            m_BoneWeights = o.m_BoneWeights;
            m_Bindposes = o.m_Bindposes;
            m_SubMeshes = o.m_SubMeshes;
            m_Topologies = o.m_Topologies;
            m_BlendShapes = o.m_BlendShapes;
            m_Bounds = o.m_Bounds;
            m_Readable = o.m_Readable;
        }

        private void CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Length)
            {
                throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            }
        }
    }
}

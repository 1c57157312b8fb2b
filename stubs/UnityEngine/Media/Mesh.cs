// Stand-in for Unity's Mesh and BoneWeight (see README): vertex/index data held in arrays, bounds computed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0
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
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private int[][] m_SubMeshes = { new int[0] };
        private MeshTopology[] m_Topologies = { MeshTopology.Triangles };
        private Bounds m_Bounds;

        public Mesh()
        {
            name = "";
        }

        /// <summary>
        /// Always true in this stub, whereas Unity reports false for meshes whose Read/Write access
        /// is disabled.
        /// </summary>
        public bool isReadable => true;

        public int vertexCount => m_Vertices.Length;

        public Bounds bounds
        {
            get { return m_Bounds; }
            set { m_Bounds = value; }
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])m_BoneWeights.Clone(); }
            set { m_BoneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }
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

        /// <summary>
        /// Always zero in this stub, whereas Unity counts the blend shapes stored in the mesh.
        /// </summary>
        public int blendShapeCount => 0;

        public int[] GetTriangles(int submesh)
        {
            // An out-of-range submesh throws here, whereas Unity's GetTriangles logs an error and
            // returns an empty array.
            CheckSubMesh(submesh);
            return (int[])m_SubMeshes[submesh].Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            SetIndices(triangles != null ? triangles.ToArray() : null, MeshTopology.Triangles, submesh, calculateBounds);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (submesh < 0)
            {
                throw new IndexOutOfRangeException("Invalid submesh index " + submesh);
            }
            // An index past the end grows subMeshCount here, whereas Unity's SetTriangles and
            // SetIndices log an error and leave the mesh unchanged.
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

        public void RecalculateBounds()
        {
            m_Bounds = MediaMath.PointBounds(m_Vertices, m_Vertices.Length);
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

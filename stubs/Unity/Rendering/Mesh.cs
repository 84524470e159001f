// Stand-in for Unity's Mesh, BoneWeight and BoneWeight1: vertex channels, submeshes, bounds, normals and skin weights.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mesh keeps each vertex channel either empty or one entry per vertex. Setting vertices pads
    /// or trims non-empty channels and skin weights to the new count. Channel setters reject a
    /// mismatched length with a logged error and keep the old data. Triangles are stored per
    /// submesh and checked to be a multiple of three and within the vertex range before replacing.
    /// Setting them recomputes bounds as the box around all vertices. Skin weights are kept per
    /// vertex with zero weights dropped, heaviest first, and the four-slot BoneWeight view is
    /// rebuilt from that list. Getters return copies.
    /// </summary>
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct BoneWeight1
    {
        public int boneIndex;
        public float weight;
    }

    public sealed class Mesh : Object
    {
        [SerializeField] internal Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] internal Vector3[] m_Normals = new Vector3[0];
        [SerializeField] internal Vector4[] m_Tangents = new Vector4[0];
        [SerializeField] internal Vector2[] m_UV = new Vector2[0];
        [SerializeField] internal Color[] m_Colors = new Color[0];
        [SerializeField] internal List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        [SerializeField] internal Matrix4x4[] m_BindPoses = new Matrix4x4[0];
        // Per vertex, most significant weight first; empty when the mesh has no skin weights.
        [SerializeField] internal BoneWeight1[][] m_Weights = new BoneWeight1[0][];
        [SerializeField] private Bounds m_Bounds;
        [SerializeField] private IndexFormat m_IndexFormat = IndexFormat.UInt16;

        public Mesh() { }

        public int vertexCount => m_Vertices.Length;
        /// <summary>
        /// Always true in this stub. In Unity a mesh becomes unreadable once its data is uploaded
        /// with the option to mark it no longer readable.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get => m_IndexFormat; set => m_IndexFormat = value; }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                Vector3[] v = value ?? new Vector3[0];
                if (v.Length > 65535 && m_IndexFormat == IndexFormat.UInt16)
                {
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                    return;
                }
                int n = v.Length;
                m_Normals = Fit(m_Normals, n);
                m_Tangents = Fit(m_Tangents, n);
                m_UV = Fit(m_UV, n);
                m_Colors = Fit(m_Colors, n);
                m_Weights = Fit(m_Weights, n);
                for (int i = 0; i < m_Weights.Length; i++) m_Weights[i] ??= new BoneWeight1[0];
                m_Vertices = (Vector3[])v.Clone();
            }
        }

        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Channel(value, "normals") ?? m_Normals; }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = Channel(value, "tangents") ?? m_Tangents; }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = Channel(value, "uv") ?? m_UV; }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = Channel(value, "colors") ?? m_Colors; }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_BindPoses.Clone(); set => m_BindPoses = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }

        private static T[] Fit<T>(T[] a, int n)
        {
            if (a.Length == 0 || a.Length == n) return a;
            var r = new T[n];
            Array.Copy(a, r, Math.Min(n, a.Length));
            return r;
        }

        private T[] Channel<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length == m_Vertices.Length) return (T[])value.Clone();
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return null;
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) { Debug.LogError("Mesh.subMeshCount can't be negative."); return; }
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                if (!ValidTriangles(value)) return;
                m_SubMeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
                return new int[0];
            }
            return (int[])m_SubMeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (!ValidTriangles(triangles)) return;
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        private bool ValidTriangles(int[] tris)
        {
            if (tris == null) throw new ArgumentNullException(nameof(triangles));
            if (tris.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in tris)
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + tris.Length + ", VertexCount: " + m_Vertices.Length);
                    return false;
                }
            return true;
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_UV = new Vector2[0];
            m_Colors = new Color[0];
            m_Weights = new BoneWeight1[0][];
            m_SubMeshes = new List<int[]> { new int[0] };
            m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Tangents are only sized (pointing along +X), not derived from the UVs.
        public void RecalculateTangents()
        {
            m_Tangents = new Vector4[m_Vertices.Length];
            for (int i = 0; i < m_Tangents.Length; i++) m_Tangents[i] = new Vector4(1f, 0f, 0f, 1f);
        }

        public BoneWeight[] boneWeights
        {
            get
            {
                var r = new BoneWeight[m_Weights.Length];
                for (int i = 0; i < r.Length; i++)
                {
                    BoneWeight1[] w = m_Weights[i];
                    if (w.Length > 0) { r[i].boneIndex0 = w[0].boneIndex; r[i].weight0 = w[0].weight; }
                    if (w.Length > 1) { r[i].boneIndex1 = w[1].boneIndex; r[i].weight1 = w[1].weight; }
                    if (w.Length > 2) { r[i].boneIndex2 = w[2].boneIndex; r[i].weight2 = w[2].weight; }
                    if (w.Length > 3) { r[i].boneIndex3 = w[3].boneIndex; r[i].weight3 = w[3].weight; }
                }
                return r;
            }
            set
            {
                if (value == null || value.Length == 0) { m_Weights = new BoneWeight1[0][]; return; }
                if (value.Length != m_Vertices.Length)
                {
                    Debug.LogError("Mesh.boneWeights is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                    return;
                }
                var all = new BoneWeight1[value.Length][];
                for (int i = 0; i < value.Length; i++)
                {
                    BoneWeight b = value[i];
                    var list = new List<BoneWeight1>(4);
                    if (b.weight0 > 0f) list.Add(new BoneWeight1 { boneIndex = b.boneIndex0, weight = b.weight0 });
                    if (b.weight1 > 0f) list.Add(new BoneWeight1 { boneIndex = b.boneIndex1, weight = b.weight1 });
                    if (b.weight2 > 0f) list.Add(new BoneWeight1 { boneIndex = b.boneIndex2, weight = b.weight2 });
                    if (b.weight3 > 0f) list.Add(new BoneWeight1 { boneIndex = b.boneIndex3, weight = b.weight3 });
                    all[i] = SortedWeights(list);
                }
                m_Weights = all;
            }
        }

        private static BoneWeight1[] SortedWeights(List<BoneWeight1> list)
        {
            // Stable sort, heaviest first.
            var arr = list.ToArray();
            for (int i = 1; i < arr.Length; i++)
                for (int j = i; j > 0 && arr[j].weight > arr[j - 1].weight; j--)
                    (arr[j], arr[j - 1]) = (arr[j - 1], arr[j]);
            return arr;
        }

        public void GetBoneWeights(List<BoneWeight> boneWeights)
        {
            if (boneWeights == null) throw new ArgumentNullException(nameof(boneWeights));
            boneWeights.Clear();
            boneWeights.AddRange(this.boneWeights);
        }

        public NativeArray<byte> GetBonesPerVertex()
        {
            var counts = new byte[m_Weights.Length];
            for (int i = 0; i < counts.Length; i++) counts[i] = (byte)m_Weights[i].Length;
            return new NativeArray<byte>(counts, Allocator.None);
        }

        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            var all = new List<BoneWeight1>();
            foreach (BoneWeight1[] w in m_Weights) all.AddRange(w);
            return new NativeArray<BoneWeight1>(all.ToArray(), Allocator.None);
        }
    }
}

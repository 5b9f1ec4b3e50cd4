// Stand-in for UnityEngine.Mesh and MeshTopology (Unity engine).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    /// <summary>Geometry held in memory: vertices, per-vertex data, index lists per submesh and bounds.</summary>
    public sealed partial class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Color[] m_Colors = new Color[0];
        private Vector2[] m_UV = new Vector2[0];
        private List<int[]> m_SubMeshes = new List<int[]>();
        private List<MeshTopology> m_Topologies = new List<MeshTopology>();
        private List<string> m_BlendShapes = new List<string>();
        private Bounds m_Bounds;

        public Mesh() { }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }

        /// <summary>All submeshes' indices in order; setting makes one triangle submesh.</summary>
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
                m_SubMeshes.Clear(); m_Topologies.Clear();
                m_SubMeshes.Add(value != null ? (int[])value.Clone() : new int[0]);
                m_Topologies.Add(MeshTopology.Triangles);
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) { m_SubMeshes.Add(new int[0]); m_Topologies.Add(MeshTopology.Triangles); }
                while (m_SubMeshes.Count > value) { m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); m_Topologies.RemoveAt(m_Topologies.Count - 1); }
            }
        }

        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        /// <summary>
        /// m_BlendShapes is never added to here, so this count is always 0; Unity counts the blend
        /// shapes the mesh actually holds.
        /// </summary>
        public int blendShapeCount => m_BlendShapes.Count;

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }
        /// <summary>
        /// Only channel 0 is kept, and any other channel is dropped without an error, while Unity
        /// stores UVs in several channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_UV = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (submesh < 0) throw new IndexOutOfRangeException(nameof(submesh));
            // A submesh at or past subMeshCount grows the count here, while Unity throws for a
            // submesh index that is out of range.
            if (subMeshCount <= submesh) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = indices != null ? (int[])indices.Clone() : new int[0];
            m_Topologies[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetIndices(indices.ToArray(), topology, submesh, true);

        /// <summary>Where the submesh's indices start in the mesh's one index list.</summary>
        public uint GetIndexStart(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException(nameof(submesh));
            uint start = 0;
            for (int i = 0; i < submesh; i++) start += (uint)m_SubMeshes[i].Length;
            return start;
        }
        public uint GetIndexCount(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException(nameof(submesh));
            return (uint)m_SubMeshes[submesh].Length;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }


        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, and every array and submesh is emptied either way; in Unity
        /// it decides whether the vertex attribute layout is kept.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Colors = new Color[0]; m_UV = new Vector2[0];
            m_SubMeshes.Clear(); m_Topologies.Clear();
            m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>Reorders for the GPU in Unity; the geometry is the same here.</summary>
        public void Optimize() { }
        /// <summary>Sends the data to the GPU; the CPU copy is kept here so readers still see it.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        internal void CopyGeometryFrom(Mesh src)
        {
            m_Vertices = (Vector3[])src.m_Vertices.Clone(); m_Normals = (Vector3[])src.m_Normals.Clone();
            m_Colors = (Color[])src.m_Colors.Clone(); m_UV = (Vector2[])src.m_UV.Clone();
            m_SubMeshes.Clear(); foreach (int[] s in src.m_SubMeshes) m_SubMeshes.Add((int[])s.Clone());
            m_Topologies.Clear(); m_Topologies.AddRange(src.m_Topologies);
            m_Bounds = src.m_Bounds;
        }
    }
}

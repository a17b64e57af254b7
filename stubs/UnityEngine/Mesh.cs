// Stand-in of the Unity engine for the ChurchGlass mod: Mesh data with sub-meshes, bounds and CombineMeshes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] m_vertices = new Vector3[0];
        internal Vector3[] m_normals = new Vector3[0];
        internal Vector2[] m_uv = new Vector2[0];
        internal Color[] m_colors = new Color[0];
        internal List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        private Bounds m_bounds;
        // Bumped whenever vertices or triangles change (colliders cache their hull by it).
        internal int m_version;

        public IndexFormat indexFormat = IndexFormat.UInt16;

        public Mesh()
        {
        }

        /// <summary>Setting fewer vertices than before drops the triangles, as the engine does.</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set
            {
                Vector3[] v = value ?? new Vector3[0];
                if (v.Length < m_vertices.Length)
                {
                    for (int i = 0; i < m_subMeshes.Count; i++)
                    {
                        m_subMeshes[i] = new int[0];
                    }
                }
                m_vertices = (Vector3[])v.Clone();
                m_version++;
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_normals.Clone(); }
            set { m_normals = CheckLength(value); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_uv.Clone(); }
            set { m_uv = CheckLength(value); }
        }

        public Color[] colors
        {
            get { return (Color[])m_colors.Clone(); }
            set { m_colors = CheckLength(value); }
        }

        private T[] CheckLength<T>(T[] value)
        {
            if (value == null || value.Length == 0)
            {
                return new T[0];
            }
            if (value.Length != m_vertices.Length)
            {
                Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                return new T[0];
            }
            return (T[])value.Clone();
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices.ToArray();
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            normals = inNormals.ToArray();
        }

        public void SetColors(List<Color> inColors)
        {
            colors = inColors.ToArray();
        }

        /// <summary>Only channel 0 (uv) is kept.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                uv = uvs.ToArray();
            }
        }

        public int subMeshCount
        {
            get { return m_subMeshes.Count; }
            set
            {
                int n = Math.Max(0, value);
                m_version++;
                while (m_subMeshes.Count > n)
                {
                    m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
                }
                while (m_subMeshes.Count < n)
                {
                    m_subMeshes.Add(new int[0]);
                }
            }
        }

        /// <summary>Triangles of all sub-meshes; setting makes a single sub-mesh.</summary>
        public int[] triangles
        {
            get { return AllTriangles(); }
            set
            {
                m_subMeshes.Clear();
                m_subMeshes.Add(CheckIndices(value ?? new int[0]));
                m_version++;
            }
        }

        internal int[] AllTriangles()
        {
            if (m_subMeshes.Count == 1)
            {
                return (int[])m_subMeshes[0].Clone();
            }
            return m_subMeshes.SelectMany(s => s).ToArray();
        }

        private int[] CheckIndices(IEnumerable<int> indices)
        {
            int[] a = indices.ToArray();
            if (a.Length % 3 != 0)
            {
                throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            }
            if (a.Any(i => i < 0 || i >= m_vertices.Length))
            {
                throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            }
            return a;
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            SetTriangles(triangles, submesh, true);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Count)
            {
                throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            }
            m_subMeshes[submesh] = CheckIndices(triangles ?? new int[0]);
            m_version++;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            SetTriangles(triangles.ToArray(), submesh, true);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        }

        public Bounds bounds
        {
            get { return m_bounds; }
            set { m_bounds = value; }
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices)
            {
                b.Encapsulate(v);
            }
            m_bounds = b;
        }

        /// <summary>Vertex normals as the normalized sum of the face normals around each vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] sub in m_subMeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    Vector3 a = m_vertices[sub[i]];
                    Vector3 face = Vector3.Cross(m_vertices[sub[i + 1]] - a, m_vertices[sub[i + 2]] - a).normalized;
                    n[sub[i]] += face;
                    n[sub[i + 1]] += face;
                    n[sub[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            m_normals = n;
        }

        public void Clear()
        {
            Clear(true);
        }

        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_uv = new Vector2[0];
            m_colors = new Color[0];
            m_subMeshes = new List<int[]> { new int[0] };
            m_bounds = new Bounds(Vector3.zero, Vector3.zero);
            m_version++;
        }

        public void CombineMeshes(CombineInstance[] combine)
        {
            CombineMeshes(combine, true, true);
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes)
        {
            CombineMeshes(combine, mergeSubMeshes, true);
        }

        /// <summary>Joins the given sub-meshes, each moved by its matrix; one sub-mesh or one per instance.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var cols = new List<Color>();
            var subs = new List<int[]>();
            bool hasNormals = combine.All(c => c.mesh == null || c.mesh.m_normals.Length > 0);
            bool hasUv = combine.All(c => c.mesh == null || c.mesh.m_uv.Length > 0);
            bool hasColors = combine.Any(c => c.mesh != null && c.mesh.m_colors.Length > 0);
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null)
                {
                    continue;
                }
                int offset = verts.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                foreach (Vector3 v in m.m_vertices)
                {
                    verts.Add(mat.MultiplyPoint3x4(v));
                }
                if (hasNormals)
                {
                    Matrix4x4 nm = mat.inverse;
                    foreach (Vector3 n in m.m_normals)
                    {
                        // Normals go with the inverse transpose.
                        norms.Add(new Vector3(nm.m00 * n.x + nm.m10 * n.y + nm.m20 * n.z, nm.m01 * n.x + nm.m11 * n.y + nm.m21 * n.z,
                            nm.m02 * n.x + nm.m12 * n.y + nm.m22 * n.z).normalized);
                    }
                }
                if (hasUv)
                {
                    uvs.AddRange(m.m_uv);
                }
                if (hasColors)
                {
                    cols.AddRange(m.m_colors.Length > 0 ? m.m_colors : Enumerable.Repeat(Color.white, m.m_vertices.Length));
                }
                subs.Add(m.m_subMeshes[Math.Min(ci.subMeshIndex, m.m_subMeshes.Count - 1)].Select(i => i + offset).ToArray());
            }
            Clear();
            m_vertices = verts.ToArray();
            m_normals = norms.ToArray();
            m_uv = uvs.ToArray();
            m_colors = cols.ToArray();
            m_subMeshes = mergeSubMeshes ? new List<int[]> { subs.SelectMany(s => s).ToArray() } : subs;
            if (m_subMeshes.Count == 0)
            {
                m_subMeshes.Add(new int[0]);
            }
            RecalculateBounds();
        }

        internal override Object CloneAsset()
        {
            var m = new Mesh
            {
                m_vertices = (Vector3[])m_vertices.Clone(),
                m_normals = (Vector3[])m_normals.Clone(),
                m_uv = (Vector2[])m_uv.Clone(),
                m_colors = (Color[])m_colors.Clone(),
                m_subMeshes = m_subMeshes.Select(s => (int[])s.Clone()).ToList(),
                m_bounds = m_bounds,
                indexFormat = indexFormat,
                hideFlags = hideFlags
            };
            return m;
        }

        private static Mesh s_cube;

        // The unit cube: 24 vertices, each face wound so that Cross(b - a, c - a) points outwards.
        internal static Mesh Cube()
        {
            if (s_cube != null)
            {
                return s_cube;
            }
            var v = new List<Vector3>();
            var t = new List<int>();
            foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 w = Vector3.Cross(n, u);
                int o = v.Count;
                Vector3 c = n * 0.5f;
                v.Add(c - u * 0.5f - w * 0.5f);
                v.Add(c + u * 0.5f - w * 0.5f);
                v.Add(c + u * 0.5f + w * 0.5f);
                v.Add(c - u * 0.5f + w * 0.5f);
                if (Vector3.Dot(Vector3.Cross(v[o + 1] - v[o], v[o + 2] - v[o]), n) > 0f)
                {
                    t.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
                }
                else
                {
                    t.AddRange(new[] { o, o + 2, o + 1, o, o + 3, o + 2 });
                }
            }
            s_cube = new Mesh { name = "Cube" };
            s_cube.vertices = v.ToArray();
            s_cube.triangles = t.ToArray();
            s_cube.RecalculateNormals();
            return s_cube;
        }
    }
}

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

        /// <summary>
        /// Only stored and copied here. Unity refuses more than 65535 vertices on a UInt16 mesh,
        /// while this stub accepts any count.
        /// </summary>
        public IndexFormat indexFormat = IndexFormat.UInt16;

        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set
            {
                m_vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                m_version++;
                RecalculateBounds();
            }
        }

        public Vector2[] uv
        {
            set { m_uv = CheckLength(value); }
        }

        public Color[] colors
        {
            get { return (Color[])m_colors.Clone(); }
            set { m_colors = CheckLength(value); }
        }

        // A vertex channel holds one entry per vertex, or none at all.
        private T[] CheckLength<T>(T[] value)
        {
            if (value == null || value.Length == 0)
            {
                return new T[0];
            }
            if (value.Length != m_vertices.Length)
            {
                // On a length mismatch Unity logs an error instead of throwing. This stub throws
                // ArgumentException, so a call that only logs in Unity fails here.
                throw new ArgumentException("Mesh stand-in: " + value.Length + " entries given for " + m_vertices.Length + " vertices.");
            }
            return (T[])value.Clone();
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices.ToArray();
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            m_normals = CheckLength(inNormals.ToArray());
        }

        public void SetColors(List<Color> inColors)
        {
            colors = inColors.ToArray();
        }

        /// <summary>Only channel 0 (uv) is kept.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity keeps UV channels 0 to 7. Here the data for any other channel is dropped with
            // no error.
            if (channel == 0)
            {
                uv = uvs.ToArray();
            }
        }

        /// <summary>Keeps the first sub-meshes' triangles; new sub-meshes start empty.</summary>
        public int subMeshCount
        {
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

        /// <summary>Makes a single sub-mesh with these triangles.</summary>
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

        // Whole triangles of existing vertices only.
        private int[] CheckIndices(IEnumerable<int> indices)
        {
            int[] a = indices.ToArray();
            if (a.Length % 3 != 0)
            {
                throw new ArgumentException("Mesh stand-in: " + a.Length + " triangle indices, not a multiple of 3.");
            }
            if (a.Any(i => i < 0 || i >= m_vertices.Length))
            {
                // Unity reports out-of-range triangle indices by logging an error, not by throwing
                // as this stub does.
                throw new ArgumentException("Mesh stand-in: a triangle index is not one of the " + m_vertices.Length + " vertices.");
            }
            return a;
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            m_subMeshes[submesh] = CheckIndices(triangles);
            m_version++;
            RecalculateBounds();
        }

        public Bounds bounds
        {
            get { return m_bounds; }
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
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_uv = new Vector2[0];
            m_colors = new Color[0];
            m_subMeshes = new List<int[]> { new int[0] };
            m_bounds = new Bounds(Vector3.zero, Vector3.zero);
            m_version++;
        }

        /// <summary>
        /// Replaces this mesh by the given meshes, each moved by its matrix, as one sub-mesh. Normals turn with the
        /// matrix; a channel (normals, uv, colours) is kept only if every mesh has it.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var cols = new List<Color>();
            var tris = new List<int>();
            bool hasNormals = combine.All(c => c.mesh.m_normals.Length > 0);
            bool hasUv = combine.All(c => c.mesh.m_uv.Length > 0);
            bool hasColors = combine.All(c => c.mesh.m_colors.Length > 0);
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                int offset = verts.Count;
                verts.AddRange(m.m_vertices.Select(v => ci.transform.MultiplyPoint3x4(v)));
                if (hasNormals)
                {
                    norms.AddRange(m.m_normals.Select(n => ci.transform.MultiplyVector(n).normalized));
                }
                if (hasUv)
                {
                    uvs.AddRange(m.m_uv);
                }
                if (hasColors)
                {
                    cols.AddRange(m.m_colors);
                }
                tris.AddRange(m.m_subMeshes.SelectMany(s => s).Select(i => i + offset));
            }
            Clear();
            m_vertices = verts.ToArray();
            m_normals = norms.ToArray();
            m_uv = uvs.ToArray();
            m_colors = cols.ToArray();
            m_subMeshes = new List<int[]> { tris.ToArray() };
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
            foreach (Vector3 n in new[] { Vector3.right, -Vector3.right, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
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

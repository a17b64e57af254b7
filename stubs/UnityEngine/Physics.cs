// Stand-in of the Unity engine for the ChurchGlass mod: layers, colliders and ray casts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Ray casts never hit triggers; the mod asks for exactly that.</summary>
    public enum QueryTriggerInteraction
    {
        Ignore
    }

    /// <summary>The one table of layer names (32 layers, one bit each in a mask).</summary>
    public struct LayerMask
    {
        private static readonly string[] s_names = NewTable();

        // Layer 0, where every new object starts, is "Default"; the game stand-in names the others.
        private static string[] NewTable()
        {
            var names = new string[32];
            names[0] = "Default";
            return names;
        }

        public int value;

        public static implicit operator LayerMask(int mask) { return new LayerMask { value = mask }; }

        public static void SetLayerName(int layer, string layerName)
        {
            s_names[layer] = layerName;
        }

        /// <summary>The layer's number, or -1 for an unknown name.</summary>
        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(s_names, layerName);
        }

        /// <summary>The layer's name, or "" for a layer without one.</summary>
        public static string LayerToName(int layer)
        {
            return s_names[layer] ?? "";
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>Every layer collides with every other here.</summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            // Unity reads the layer collision matrix from the project settings. Here both
            // arguments are ignored.
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            // Unity's overload without a trigger argument follows the global setting, which hits
            // triggers by default. This stub always leaves triggers out.
            return Raycast(origin, direction, out _, maxDistance, layerMask);
        }

        /// <summary>Nearest hit along the ray among the colliders (not triggers) of active objects on the mask.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = Cast(new Ray(origin, direction), maxDistance, layerMask);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        /// <summary>Fills results with the hits, nearest first, as many as fit; returns how many it wrote.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            // Unity leaves the order of RaycastNonAlloc results undefined. This stub sorts them
            // nearest first, an order Unity does not promise.
            List<RaycastHit> hits = Cast(new Ray(origin, direction), maxDistance, layerMask);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        /// <summary>All hits (one per collider, triggers left out) within maxDistance, nearest first.</summary>
        private static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude == 0f)
            {
                return hits;
            }
            foreach (Collider c in Collider.s_all)
            {
                if (c.m_destroyed || c.isTrigger || (layerMask & (1 << c.gameObject.layer)) == 0
                    || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (c.RaycastLocal(ray, out RaycastHit hit) && hit.distance <= maxDistance)
                {
                    hit.collider = c;
                    hits.Add(hit);
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }

    /// <summary>No simulation runs: the body only carries its values.</summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;

        public Vector3 position
        {
            // Setting Rigidbody.position in Unity moves the transform only after the next physics
            // step. This stub moves the transform at once.
            set { transform.position = value; }
        }
    }

    public class Collider : Component
    {
        // Every collider not yet destroyed, for the ray casts.
        internal static readonly List<Collider> s_all = new List<Collider>();

        public bool isTrigger;

        public Collider()
        {
            s_all.Add(this);
        }

        internal override void OnDestroyed()
        {
            s_all.Remove(this);
        }

        /// <summary>World-space axis-aligned box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Vector3 c = local.center;
                Vector3 e = local.extents;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                    b.Encapsulate(transform.TransformPoint(c + corner));
                }
                return b;
            }
        }

        internal virtual Bounds LocalBounds()
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        // Ray in world space; the hit's distance is along the (unit) world ray.
        internal virtual bool RaycastLocal(Ray ray, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            return false;
        }

        // The ray in the collider's local space: the parameter t is the same in both spaces.
        internal void ToLocal(Ray ray, out Vector3 origin, out Vector3 dir)
        {
            Transform t = transform;
            origin = t.InverseTransformPoint(ray.origin);
            dir = t.InverseTransformPoint(ray.origin + ray.direction) - origin;
        }

        internal Vector3 NormalToWorld(Vector3 localNormal)
        {
            Vector3 s = transform.lossyScale;
            var n = new Vector3(s.x != 0f ? localNormal.x / s.x : 0f, s.y != 0f ? localNormal.y / s.y : 0f, s.z != 0f ? localNormal.z / s.z : 0f);
            return (transform.rotation * n).normalized;
        }

        internal bool MakeHit(Ray ray, float t, Vector3 localNormal, out RaycastHit hit)
        {
            hit = new RaycastHit { distance = t, point = ray.GetPoint(t), normal = NormalToWorld(localNormal) };
            return true;
        }

        /// <summary>Slab test of a local ray against an axis-aligned box; the entry parameter and face normal.</summary>
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter, out Vector3 normal)
        {
            tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i];
                float t2 = (max[i] - o[i]) / d[i];
                var n = Vector3.zero;
                n[i] = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    n[i] = 1f;
                }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    normal = n;
                }
                tExit = Math.Min(tExit, t2);
            }
            // A ray that starts inside the box does not hit it.
            return tEnter <= tExit && tEnter >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override Bounds LocalBounds()
        {
            return new Bounds(center, size);
        }

        internal override bool RaycastLocal(Ray ray, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            ToLocal(ray, out Vector3 o, out Vector3 d);
            Vector3 half = size * 0.5f;
            if (!RayBox(o, d, center - half, center + half, out float t, out Vector3 n))
            {
                return false;
            }
            return MakeHit(ray, t, n, out hit);
        }
    }

    /// <summary>Ray casts treat the mesh as its convex hull (a flat mesh as a two-sided polygon).</summary>
    public class MeshCollider : Collider
    {
        private Mesh m_mesh;
        /// <summary>
        /// Never read. For a non-convex MeshCollider, Unity casts against the actual triangles,
        /// while this stub always uses the hull, so rays can hit concave gaps here.
        /// </summary>
        public bool convex;

        public Mesh sharedMesh
        {
            get { return m_mesh; }
            set { m_mesh = value; }
        }

        internal override Bounds LocalBounds()
        {
            return m_mesh != null ? m_mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        // The hull's planes in mesh space (normals pointing out), kept until the mesh changes.
        private Mesh m_hullMesh;
        private int m_hullVersion = -1;
        private List<Vector3> m_planeNormals = new List<Vector3>();
        private List<float> m_planeOffsets = new List<float>();
        private bool m_solid;

        private void BuildHull(Vector3[] v, int[] tris)
        {
            m_planeNormals.Clear();
            m_planeOffsets.Clear();
            m_solid = false;
            Vector3 centroid = Vector3.zero;
            foreach (Vector3 p in v)
            {
                centroid += p;
            }
            centroid /= v.Length;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]];
                Vector3 n = Vector3.Cross(v[tris[i + 1]] - a, v[tris[i + 2]] - a);
                if (n.sqrMagnitude < 1e-16f)
                {
                    continue;
                }
                n = n.normalized;
                float off = Vector3.Dot(n, centroid - a);
                if (off > 0f)
                {
                    n = -n;
                }
                if (Math.Abs(off) > 1e-5f)
                {
                    m_solid = true;
                }
                m_planeNormals.Add(n);
                m_planeOffsets.Add(Vector3.Dot(n, a));
            }
            m_hullMesh = m_mesh;
            m_hullVersion = m_mesh.m_version;
        }

        internal override bool RaycastLocal(Ray ray, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (m_mesh == null || m_mesh.m_destroyed)
            {
                return false;
            }
            Vector3[] v = m_mesh.m_vertices;
            int[] tris = m_mesh.AllTriangles();
            if (v.Length < 3 || tris.Length < 3)
            {
                return false;
            }
            ToLocal(ray, out Vector3 o, out Vector3 d);
            Bounds b = m_mesh.bounds;
            b.Expand(1e-4f);
            if (!b.Contains(o) && !RayBox(o, d, b.min, b.max, out _, out _))
            {
                return false;
            }
            // Unity cooks the mesh when sharedMesh is assigned and ignores later edits until it is
            // assigned again. This stub rebuilds the hull whenever the mesh's version changes.
            if (!ReferenceEquals(m_hullMesh, m_mesh) || m_hullVersion != m_mesh.m_version)
            {
                BuildHull(v, tris);
            }
            if (!m_solid)
            {
                // Unity's mesh ray casts skip back faces by default because
                // Physics.queriesHitBackfaces is false. This stub hits a flat mesh from either
                // side.
                return RayFlat(ray, o, d, v, tris, out hit);
            }

            float tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            Vector3 enterNormal = Vector3.zero;
            for (int i = 0; i < m_planeNormals.Count; i++)
            {
                Vector3 n = m_planeNormals[i];
                float dist = Vector3.Dot(n, o) - m_planeOffsets[i];
                float den = Vector3.Dot(n, d);
                if (Math.Abs(den) < 1e-12f)
                {
                    if (dist > 0f)
                    {
                        return false;
                    }
                    continue;
                }
                float t = -dist / den;
                if (den < 0f)
                {
                    if (t > tEnter)
                    {
                        tEnter = t;
                        enterNormal = n;
                    }
                }
                else
                {
                    tExit = Math.Min(tExit, t);
                }
            }
            // A ray that starts inside the hull does not hit it.
            if (tEnter > tExit + 1e-6f || tEnter < 0f || float.IsInfinity(tEnter))
            {
                return false;
            }
            return MakeHit(ray, tEnter, enterNormal, out hit);
        }

        // A flat mesh: the nearest crossing of any of its triangles, normal against the ray.
        private bool RayFlat(Ray ray, Vector3 o, Vector3 d, Vector3[] v, int[] tris, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            float best = float.PositiveInfinity;
            Vector3 bestN = Vector3.zero;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]];
                Vector3 e1 = v[tris[i + 1]] - a;
                Vector3 e2 = v[tris[i + 2]] - a;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-12f)
                {
                    continue;
                }
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f)
                {
                    continue;
                }
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) * inv;
                if (w < 0f || u + w > 1f)
                {
                    continue;
                }
                float t = Vector3.Dot(e2, q) * inv;
                if (t >= 0f && t < best)
                {
                    best = t;
                    Vector3 n = Vector3.Cross(e1, e2).normalized;
                    bestN = Vector3.Dot(n, d) > 0f ? -n : n;
                }
            }
            if (float.IsPositiveInfinity(best))
            {
                return false;
            }
            return MakeHit(ray, best, bestN, out hit);
        }
    }
}

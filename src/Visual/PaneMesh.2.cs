using System;
using System.Collections.Generic;
using ChurchGlass.Core;
using UnityEngine;

namespace ChurchGlass.Visual
{
    internal static class PaneMesh
    {
        /// <summary>
        /// Half-widths and depths are in mesh units; lead at 0.008 sits outside the glass at
        /// 0.0025, so its faces enclose the glass edge.
        /// </summary>
        public const float LeadHalf = 0.009f;
        public const float LeadDepth = 0.008f;
        public const float GlassHalf = 0.0025f;
        public const float ColliderHalf = 0.02f;

        /// <summary>
        /// Glass is cached per color as well, since tint is baked into vertex colors; the other
        /// meshes do not depend on color.
        /// </summary>
        private static readonly Dictionary<(ShapeKind, PaneSize, int), Mesh> GlassCache =
            new Dictionary<(ShapeKind, PaneSize, int), Mesh>();

        private static readonly Dictionary<(ShapeKind, PaneSize), Mesh> LeadCache =
            new Dictionary<(ShapeKind, PaneSize), Mesh>();

        private static readonly Dictionary<(ShapeKind, PaneSize), Mesh> ShadowCache =
            new Dictionary<(ShapeKind, PaneSize), Mesh>();

        private static readonly Dictionary<(ShapeKind, PaneSize), Mesh[]> ColliderCache =
            new Dictionary<(ShapeKind, PaneSize), Mesh[]>();

        public static Vector3 V(V2 p, float z = 0f) => new Vector3((float)p.X, (float)p.Y, z);

        public static Mesh Glass(ShapeKind k, PaneSize s, int colorId)
        {
            // Entries whose mesh has been destroyed compare equal to null and are rebuilt.
            if (GlassCache.TryGetValue((k, s, colorId), out Mesh cached) && cached != null)
            {
                return cached;
            }

            ShapeGeom g = Shapes.Get(k, s);
            cached = BuildGlass(g.Outline, g.Triangles, Palette.Get(colorId),
                "SG_Glass_" + k + "_" + (int)s + "_" + colorId);
            GlassCache[(k, s, colorId)] = cached;
            return cached;
        }

        /// <summary>
        /// Glass slab geometry with a uniform tint. Submesh 0 holds the front
        /// and back faces, submesh 1 a layer in the middle plane.
        /// </summary>
        public static Mesh BuildGlass(IList<V2> outline, IList<int> tris, GlassColor c, string name)
        {
            // Vertex colors get the palette's linear values with full alpha.
            Color lin = new Color((float)c.LinR, (float)c.LinG, (float)c.LinB, 1f);
            return BuildGlass(outline, tris, _ => lin, name);
        }

        /// <summary>
        /// Glass slab geometry colored per vertex; uv defaults to the outline
        /// position scaled by 1.6.
        /// </summary>
        public static Mesh BuildGlass(IList<V2> outline, IList<int> tris, Func<V2, Color> color, string name,
                                     Func<V2, Vector2> uv = null)
        {
            int n = outline.Count;
            List<Vector3> vert = new List<Vector3>(n * 3);
            List<Color> col = new List<Color>(n * 3);
            List<Vector2> texUv = new List<Vector2>(n * 3);
            List<Vector3> nrm = new List<Vector3>(n * 3);
            // Default UVs scale by 1.6, so one unit of outline repeats the glass texture 1.6
            // times.
            uv = uv ?? (p => new Vector2((float)p.X * 1.6f, (float)p.Y * 1.6f));

            // ring 0: middle plane, ring 1: +z face, ring 2: -z face
            float[] zs = { 0f, GlassHalf, -GlassHalf };
            foreach (float z in zs)
            {
                foreach (V2 p in outline)
                {
                    vert.Add(V(p, z));
                    col.Add(color(p));
                    texUv.Add(uv(p));
                    nrm.Add(z < 0 ? Vector3.back : Vector3.forward);
                }
            }

            List<int> faces = new List<int>();
            List<int> band = new List<int>();
            for (int t = 0; t < tris.Count; t += 3)
            {
                int a = tris[t];
                int b = tris[t + 1];
                int d = tris[t + 2];
                // keep face triangles counter-clockwise seen from +z
                Vector3 cross = Vector3.Cross(V(outline[b]) - V(outline[a]), V(outline[d]) - V(outline[a]));
                // Triangles are read in any winding and turned counter-clockwise in the outline
                // plane so the two face copies below face outward.
                if (Vector3.Dot(cross, Vector3.forward) < 0)
                {
                    int tmp = b;
                    b = d;
                    d = tmp;
                }

                // The middle-plane layer (submesh 1) keeps the same order as the front face.
                band.Add(a);
                band.Add(b);
                band.Add(d);
                faces.Add(n + a);
                faces.Add(n + b);
                faces.Add(n + d);
                // The back face uses reversed order so it winds the other way and faces -z.
                faces.Add(2 * n + a);
                faces.Add(2 * n + d);
                faces.Add(2 * n + b);
            }

            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vert);
            mesh.SetColors(col);
            mesh.SetUVs(0, texUv);
            mesh.SetNormals(nrm);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(faces, 0);
            mesh.SetTriangles(band, 1);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Outer iron channel strip hugging the glass boundary.</summary>
        public static Mesh Lead(ShapeKind k, PaneSize s)
        {
            if (LeadCache.TryGetValue((k, s), out Mesh cached) && cached != null)
            {
                return cached;
            }

            cached = BuildLead(Shapes.Get(k, s).Outline, LeadHalf, LeadDepth, "SG_Lead_" + k + "_" + (int)s);
            LeadCache[(k, s)] = cached;
            return cached;
        }

        public static Mesh BuildLead(IList<V2> o, float width, float depth, string name)
        {
            MeshBuilder m = new MeshBuilder();
            int n = o.Count;
            for (int i = 0; i < n; i++)
            {
                V2 a = o[i];
                V2 b = o[(i + 1) % n];
                // Segments from duplicate neighbouring points normalize to near zero length and
                // are skipped, leaving no degenerate quads.
                V2 dir = (b - a).Normalized;
                if (dir.Length < 0.5)
                {
                    continue;
                }

                // The strip runs along Left of each edge; its outer side faces the opposite way,
                // so that side is assumed to face out of the outline.
                V2 v = dir.Left;
                V2 a2 = a + v * width;
                V2 b2 = b + v * width;
                // outer band spanning the boundary
                m.Quad(V(a, depth), V(b, depth), V(b2, depth), V(a2, depth), Vector3.forward);
                m.Quad(V(a, -depth), V(b, -depth), V(b2, -depth), V(a2, -depth), Vector3.back);
                Vector3 outward = V(v * -1).normalized;
                m.Quad(V(a, depth), V(b, depth), V(b, -depth), V(a, -depth), outward);
                m.Quad(V(a2, depth), V(b2, depth), V(b2, -depth), V(a2, -depth), -outward);

                // mitered cap between this segment's outer edge and the next
                V2 nextDir = (o[(i + 2) % n] - b).Normalized;
                if (nextDir.Length > 0.5)
                {
                    V2 c2 = b + nextDir.Left * width;
                    m.Tri(V(b, depth), V(b2, depth), V(c2, depth), Vector3.forward);
                    m.Tri(V(b, -depth), V(b2, -depth), V(c2, -depth), Vector3.back);
                }
            }

            return m.ToMesh(name);
        }

        /// <summary>Two-sided flat fill of the pane outline.</summary>
        public static Mesh Shadow(ShapeKind k, PaneSize s)
        {
            if (ShadowCache.TryGetValue((k, s), out Mesh cached) && cached != null)
            {
                return cached;
            }

            ShapeGeom g = Shapes.Get(k, s);
            cached = BuildShadow(g.Outline, g.Triangles, "SG_Shadow_" + k + "_" + (int)s);
            ShadowCache[(k, s)] = cached;
            return cached;
        }

        public static Mesh BuildShadow(IList<V2> o, IList<int> tris, string name)
        {
            MeshBuilder m = new MeshBuilder();
            for (int i = 0; i < tris.Count; i += 3)
            {
                Vector3 a = V(o[tris[i]]);
                Vector3 b = V(o[tris[i + 1]]);
                Vector3 c = V(o[tris[i + 2]]);
                m.Tri(a, b, c, Vector3.forward);
                // Because the builder turns triangles to match their normal, these two calls give
                // a front and a back copy.
                m.Tri(a, b, c, Vector3.back); // catch the light on both sides
            }

            return m.ToMesh(name);
        }

        /// <summary>Collider meshes: the convex parts as thin prisms.</summary>
        public static Mesh[] Colliders(ShapeKind k, PaneSize s)
        {
            if (ColliderCache.TryGetValue((k, s), out Mesh[] cached) && cached != null)
            {
                return cached;
            }

            ShapeGeom g = Shapes.Get(k, s);
            // One prism per convex part, since convex colliders cannot take a concave outline.
            cached = new Mesh[g.ConvexParts.Count];
            for (int i = 0; i < cached.Length; i++)
            {
                cached[i] = Prism(g.ConvexParts[i], ColliderHalf, "SG_Col_" + k + "_" + (int)s + "_" + i);
            }

            ColliderCache[(k, s)] = cached;
            return cached;
        }

        public static Mesh Prism(IList<V2> poly, float half, string name)
        {
            MeshBuilder m = new MeshBuilder();
            int n = poly.Count;
            // The fan from point 0 is only right for convex polygons.
            for (int i = 1; i < n - 1; i++)
            {
                m.Tri(V(poly[0], half), V(poly[i], half), V(poly[i + 1], half), Vector3.forward);
                m.Tri(V(poly[0], -half), V(poly[i], -half), V(poly[i + 1], -half), Vector3.back);
            }

            for (int i = 0; i < n; i++)
            {
                V2 a = poly[i];
                V2 b = poly[(i + 1) % n];
                V2 edge = (b - a).Normalized;
                // The side normal is the negated Left of each edge, which faces out only if the
                // polygon runs in the matching direction.
                Vector3 nrm = V(edge.Left * -1);
                m.Quad(V(a, half), V(b, half), V(b, -half), V(a, -half), nrm);
            }

            return m.ToMesh(name);
        }
    }

    internal sealed class MeshBuilder
    {
        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Vector3> _n = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<int> _t = new List<int>();

        public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 normal)
        {
            // Winding is made to follow the given normal, so callers may pass corners in either
            // order.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0)
            {
                Vector3 tmp = b;
                b = c;
                c = tmp;
            }

            int baseIndex = _v.Count;
            foreach (Vector3 p in new[] { a, b, c })
            {
                _v.Add(p);
                _n.Add(normal);
                // Face triangles map UV from x,y; side triangles use x+y along the edge and z
                // across the thickness.
                _uv.Add(Mathf.Abs(normal.z) > 0.5f ? new Vector2(p.x, p.y) : new Vector2(p.x + p.y, p.z));
            }

            _t.Add(baseIndex);
            _t.Add(baseIndex + 1);
            _t.Add(baseIndex + 2);
        }

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
        {
            Tri(a, b, c, normal);
            Tri(a, c, d, normal);
        }

        public Mesh ToMesh(string name)
        {
            Mesh mesh = new Mesh { name = name };
            // Above 65000 vertices 16-bit indices could overflow, so 32-bit indices are used.
            if (_v.Count > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }

            mesh.SetVertices(_v);
            mesh.SetNormals(_n);
            mesh.SetUVs(0, _uv);
            mesh.SetTriangles(_t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}

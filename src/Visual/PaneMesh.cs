using System.Collections.Generic;
using ChurchGlass.Core;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace ChurchGlass.Visual
{
    /// <summary>
    /// Generated meshes for panes: the glass film, the lead came around each pane,
    /// a flat shadow mesh and convex collider prisms, each cached per outline.
    /// </summary>
    internal static class PaneMesh
    {
        /// <summary>Half-width of the lead came strip around each pane.</summary>
        public const float LeadHalf = 0.009f;
        /// <summary>Half-depth of the lead came.</summary>
        public const float LeadDepth = 0.008f;
        /// <summary>Offset of the glass's front and back layers from the lead plane.</summary>
        public const float GlassHalf = 0.0025f;

        /// <summary>Collider half-depth, thicker than the visible glass.</summary>
        public const float ColliderHalf = 0.02f;
        const double ColliderTolerance = 0.01;      // outline simplification tolerance for colliders

        /// <summary>Collider pieces cached by outline key.</summary>
        static readonly Dictionary<string, Mesh[]> ColliderCache = new();
        /// <summary>
        /// Shared by glass and shadow meshes and keyed by outline only, since colour does not
        /// change the triangles.
        /// </summary>
        static readonly Dictionary<string, List<int>> TriCache = new();   // triangulation is pure geometry

        public static Vector3 V(V2 p, float z = 0) => new Vector3((float)p.X, (float)p.Y, z);

        static List<int> Tris(IList<V2> o, string key)
        {
            // The key must be Outline.Key of this same outline, or another outline's triangulation
            // is reused.
            if (!TriCache.TryGetValue(key, out var t)) TriCache[key] = t = Poly.Triangulate(o);
            return t;
        }

        static readonly Dictionary<(string, int), Mesh> GlassCache = new();

        /// <summary>One mesh per shape, size and colour, built once and shared.</summary>
        public static Mesh Glass(ShapeKind k, PaneSize s, int colorId) =>
            Glass(Shapes.Get(k, s).Outline, colorId);

        /// <summary>Keyed off the outline: same outline and colour, one mesh.</summary>
        public static Mesh Glass(IList<V2> o, int colorId)
        {
            var key = Outline.Key(o);
            var ck = (key, colorId);
            // A destroyed cached mesh compares equal to null under Unity's operator, so it is
            // rebuilt and replaced.
            if (GlassCache.TryGetValue(ck, out var m) && m != null) return m;
            m = BuildGlass(o, Tris(o, key), Palette.Get(colorId), "SG_Glass_" + key + "_" + colorId);
            GlassCache[ck] = m;
            return m;
        }

        /// <summary>
        /// The pane's glass in one linear tint, with the default UV tiling
        /// (outline scaled by 1.6).
        /// </summary>
        public static Mesh BuildGlass(IList<V2> outline, IList<int> tris, GlassColor c, string name)
        {
            var lin = new Color((float)c.LinR, (float)c.LinG, (float)c.LinB, 1f);
            return BuildGlass(outline, tris, _ => lin, name, null);
        }

        /// <summary>The pane's glass with a colour per vertex position and optional UVs.</summary>
        public static Mesh BuildGlass(IList<V2> outline, IList<int> tris,
            System.Func<V2, Color> color, string name, System.Func<V2, Vector2> uv = null)
        {
            int n = outline.Count;
            var verts = new List<Vector3>(n * 3);
            var cols = new List<Color>(n * 3);
            var uvs = new List<Vector2>(n * 3);

            // Three copies of the outline: the lead plane (z = 0) for submesh 1,
            // and a front and a back layer for submesh 0.
            float[] sink = { 0, GlassHalf, -GlassHalf };
            // Default tiling: (0.5, 0.25) maps to (0.8, 0.4), so the texture repeats every 0.625
            // units.
            System.Func<V2, Vector2> tileUv = uv ?? (p => new Vector2((float)p.X * 1.6f, (float)p.Y * 1.6f));
            var normals = new List<Vector3>(n * 3);
            // Vertex blocks follow sink order: 0..n-1 at z = 0, n..2n-1 front, 2n..3n-1 back. The
            // index offsets below depend on it.
            foreach (float zOff in sink)
                foreach (var p in outline)
                {
                    verts.Add(V(p, zOff));
                    cols.Add(color(p));
                    uvs.Add(tileUv(p));
                    normals.Add(zOff < 0 ? Vector3.back : Vector3.forward);
                }

            var main = new List<int>();
            var leadPlane = new List<int>();
            for (int t = 0; t < tris.Count; t += 3)                  // triangles made counter-clockwise facing +z
            {
                int a = tris[t], b = tris[t + 1], cIdx = tris[t + 2];
                var cross = Vector3.Cross(V(outline[b]) - V(outline[a]),
                                          V(outline[cIdx]) - V(outline[a]));
                // Each triangle is turned to face +z first, so the triangulation's own winding
                // does not matter.
                if (Vector3.Dot(cross, Vector3.forward) < 0)
                    (b, cIdx) = (cIdx, b);
                leadPlane.Add(a); leadPlane.Add(b); leadPlane.Add(cIdx);
                main.Add(n + a); main.Add(n + b); main.Add(n + cIdx);
                // The back layer takes the reverse order so it faces the other way from the front
                // layer.
                main.Add(2 * n + a); main.Add(2 * n + cIdx); main.Add(2 * n + b);
            }

            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(normals);
            // Submesh 0 holds the glass layers and 1 the lead plane; the renderer's materials must
            // follow that order.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(main, 0);
            mesh.SetTriangles(leadPlane, 1);
            // Normals were set above, so only the bounds are recomputed.
            mesh.RecalculateBounds();
            return mesh;
        }

        static readonly Dictionary<string, Mesh> LeadCache = new();

        /// <summary>The came mesh for a catalog shape and size.</summary>
        public static Mesh Lead(ShapeKind k, PaneSize s) => Lead(Shapes.Get(k, s).Outline);

        /// <summary>The outline-keyed overload: the same outline shares one came mesh.</summary>
        public static Mesh Lead(IList<V2> o) =>
            LeadCache.TryGetValue(Outline.Key(o), out var m) && m != null ? m
                : (LeadCache[Outline.Key(o)] = BuildLead(o, LeadHalf, LeadDepth, "SG_Lead_" + Outline.Key(o)));

        /// <summary>
        /// Builds a closed strip along each edge, offset by width to the edge's Left side, with
        /// faces at ±depth and on both long sides. Which side of the pane it lies on follows the
        /// outline's winding.
        /// </summary>
        public static Mesh BuildLead(IList<V2> o, float width, float depth, string name)
        {
            var b = new MeshBuilder();
            int n = o.Count;
            for (int i = 0; i < n; i++)
            {
                var a = o[i];
                var c = o[(i + 1) % n];
                var e = (c - a).Normalized;
                if (e.Length < 0.5) continue;          // skip degenerate edges
                var left = e.Left;
                var ia = a + left * width;
                var ic = c + left * width;
                b.Quad(V(a, depth), V(c, depth), V(ic, depth), V(ia, depth), Vector3.forward);
                b.Quad(V(a, -depth), V(c, -depth), V(ic, -depth), V(ia, -depth), Vector3.back);
                var side = V(left * -1d).normalized;
                b.Quad(V(a, depth), V(c, depth), V(c, -depth), V(a, -depth), side);
                b.Quad(V(ia, depth), V(ic, depth), V(ic, -depth), V(ia, -depth), -side);

                // Corner fill: a triangle closing the gap between this strip and the next.
                var nextEdge = (o[(i + 2) % n] - c).Normalized;
                // Skipped when the next edge has no direction. The triangle joins c with both
                // strips' offset corners.
                if (nextEdge.Length > 0.5)
                {
                    var ic2 = c + nextEdge.Left * width;
                    b.Tri(V(c, depth), V(ic, depth), V(ic2, depth), Vector3.forward);
                    b.Tri(V(c, -depth), V(ic, -depth), V(ic2, -depth), Vector3.back);
                }
            }
            return b.ToMesh(name);
        }

        static readonly Dictionary<string, Mesh> ShadowCache = new();

        /// <summary>A flat, double-sided mesh of the pane's outline at z = 0,
        /// cached per outline.</summary>
        public static Mesh Shadow(IList<V2> o)
        {
            var k = Outline.Key(o);
            if (ShadowCache.TryGetValue(k, out var m) && m != null) return m;
            m = BuildShadow(o, Tris(o, k), "SG_Shadow_" + k);
            ShadowCache[k] = m;
            return m;
        }

        /// <summary>
        /// Each triangle is added twice with opposite normals. MeshBuilder fixes the winding, so
        /// one vertex order serves both faces, giving twice tris.Count vertices.
        /// </summary>
        public static Mesh BuildShadow(IList<V2> o, IList<int> tris, string name)
        {
            // Both faces, so the pane is seen from either side.
            var b = new MeshBuilder();
            for (int t = 0; t < tris.Count; t += 3)
            {
                var a = V(o[tris[t]]);
                var c = V(o[tris[t + 1]]);
                var d = V(o[tris[t + 2]]);
                b.Tri(a, c, d, Vector3.forward);
                b.Tri(a, c, d, Vector3.back);
            }
            return b.ToMesh(name);
        }

        /// <summary>
        /// One collider mesh per convex piece of the simplified outline.
        /// </summary>
        public static Mesh[] Colliders(IList<V2> o)
        {
            var k = Outline.Key(o);
            if (ColliderCache.TryGetValue(k, out var cached) && cached != null) return cached;
            // Each convex piece of the simplified outline becomes its own prism. All callers
            // receive the same cached array and meshes.
            var parts = Poly.ConvexParts(Poly.Simplify(o, ColliderTolerance));
            var meshes = new Mesh[parts.Count];
            for (int i = 0; i < meshes.Length; i++)
                meshes[i] = Prism(parts[i], ColliderHalf, "SG_Col_" + k + "_" + i);
            ColliderCache[k] = meshes;
            return meshes;
        }

        /// <summary>
        /// Caps are a fan from poly[0], which covers the polygon only when it is convex; fewer than
        /// three points give no caps. A square gives 36 vertices: 2 triangles per cap and 4 side
        /// quads.
        /// </summary>
        public static Mesh Prism(IList<V2> poly, float half, string name)
        {
            var b = new MeshBuilder();
            int n = poly.Count;
            for (int i = 1; i < n - 1; i++)
            {
                b.Tri(V(poly[0], half), V(poly[i], half), V(poly[i + 1], half), Vector3.forward);
                b.Tri(V(poly[0], -half), V(poly[i], -half), V(poly[i + 1], -half), Vector3.back);
            }
            for (int i = 0; i < n; i++)
            {
                var a = poly[i];
                var c = poly[(i + 1) % n];
                var left = (c - a).Normalized.Left;
                var side = V(left * -1d);
                b.Quad(V(a, half), V(c, half), V(c, -half), V(a, -half), side);
            }
            return b.ToMesh(name);
        }
    }

    /// <summary>
    /// Vertices are never shared: every triangle gets three of its own, so each face keeps a flat
    /// normal. A Quad adds six.
    /// </summary>
    internal sealed class MeshBuilder
    {
        readonly List<Vector3> _v = new(), _n = new();
        readonly List<Vector2> _uv = new();
        readonly List<int> _t = new();

        /// <summary>Winding is corrected to the supplied normal. Faces whose normal
        /// points along z take their UVs from x and y; other faces use x + y and z.</summary>
        public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 normal)
        {
            // Swaps b and c when the winding disagrees with the normal, so callers may pass
            // corners in either order.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0)
                (b, c) = (c, b);
            int i = _v.Count;
            foreach (var v in new[] { a, b, c })
            {
                _v.Add(v);
                _n.Add(normal);
                _uv.Add(Mathf.Abs(normal.z) > 0.5f ? new Vector2(v.x, v.y) : new Vector2(v.x + v.y, v.z));
            }
            _t.Add(i);
            _t.Add(i + 1);
            _t.Add(i + 2);
        }

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
        {
            Tri(a, b, c, normal);
            Tri(a, c, d, normal);
        }

        public Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name };
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit.
            if (_v.Count > 65000) m.indexFormat = Rendering.IndexFormat.UInt32;
            m.SetVertices(_v);
            m.SetNormals(_n);
            m.SetUVs(0, _uv);
            m.SetTriangles(_t, 0);
            m.RecalculateBounds();
            return m;
        }
    }
}

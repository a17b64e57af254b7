using System;
using System.Collections.Generic;
using ChurchGlass.Core;
using ChurchGlass.Gameplay;
using UnityEngine;

namespace ChurchGlass.Visual
{
    /// <summary>
    /// The cut overlay that follows the crosshair while a cutter is held. A bright band runs
    /// along each new edge the cut will leave in the panes. A dimmer guide line runs along the
    /// cut path itself. Both lie on the glass in world space, with one batched mesh for each
    /// kind of line. The preview is drawn from the same Plan the cut uses.
    /// </summary>
    public class CutPreview : MonoBehaviour
    {
        /// <summary>
        /// Single live overlay. Ensure creates it once and every later call returns early.
        /// </summary>
        private static CutPreview _instance;

        /// <summary>Half-width of the bright cut band.</summary>
        private const float CutHalf = 0.0055f;
        /// <summary>
        /// Half-width of the dimmer guide line, under half the width of the cut band (0.0025
        /// against 0.0055).
        /// </summary>
        private const float GuideHalf = 0.0025f;
        /// <summary>How far each band is lifted off the glass, on both faces.</summary>
        private const float Lift = 0.010000001f;
        /// <summary>Number of distinct cut segments in the last drawn preview.</summary>
        public static int CutSegments { get; private set; }
        public static void Ensure()
        {
            if (_instance != null) return;
            // A headless game never gets the object, so nothing here runs without graphics.
            if (Jotunn.Managers.GUIManager.IsHeadless()) return;
            var go = new GameObject("SG_CutPreview");
            // Kept across scene loads. Ensure only checks _instance, so a destroyed overlay would
            // not be rebuilt.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<CutPreview>();
        }

        private GameObject _root;
        private Mesh _cutMesh, _guideMesh;
        private Material _cutMat, _guideMat;

        /// <summary>
        /// Returns false while Mats.Glow is still null and creates nothing then, so LateUpdate
        /// tries again on the next frame with a plan.
        /// </summary>
        private bool Build()
        {
            if (Mats.Glow == null) return false;
            _root = new GameObject("SG_CutLines");
            DontDestroyOnLoad(_root);
            _cutMesh = new Mesh { name = "SG_CutPreview" };
            _guideMesh = new Mesh { name = "SG_CutGuide" };
            // Each line gets its own material instance so it can have its own glow colour:
            // warm for the cut, a quiet dark tone for the guide.
            _cutMat = new Material(Mats.Glow)
            { name = "SG_CutLine", mainTexture = Texture2D.whiteTexture };
            _guideMat = new Material(Mats.Glow)
            { name = "SG_CutGuideLine", mainTexture = Texture2D.whiteTexture };
            // In front of the pane slab so the glass can't bury it.
            _cutMat.renderQueue = 3600;
            _guideMat.renderQueue = 3600;
            Mats.SetGlow(_cutMat, new Color(1f, 0.78f, 0.42f, 1f));
            Mats.SetGlow(_guideMat, new Color(0.42f, 0.36f, 0.26f, 1f));
            Add("cut", _cutMesh, _cutMat);
            Add("guide", _guideMesh, _guideMat);
            // Starts hidden. LateUpdate shows it only while a plan exists.
            _root.SetActive(false);
            return true;
        }

        private void Add(string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        private Cutting.Plan _shown;

        private void LateUpdate()
        {
            Cutting.Plan plan = null;
            // Any exception from Cutting.Update is logged and treated as no plan, so the overlay
            // hides instead of drawing stale lines.
            try
            {
                var player = Player.m_localPlayer;
                var cutter = Selection.SelectedCutter;
                if (cutter != null && player != null
                    && !Hud.IsPieceSelectionVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible())
                    plan = Cutting.Update(player, cutter);
            }
            catch (Exception e)
            {
                ChurchGlassPlugin.Log.LogWarning("Cut preview: " + e.Message);
            }

            if (plan == null)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                CutSegments = 0;
                // Forgetting the plan forces a full redraw the next time one appears, even if it
                // is the same object as before.
                _shown = null;
                return;
            }
            if (_root == null && !Build()) return;
            if (!_root.activeSelf) _root.SetActive(true);
            // The check is by identity. Only the very same Plan instance skips the redraw; a new
            // but equal Plan is rebuilt.
            if (ReferenceEquals(plan, _shown)) return; // an unchanged plan — no rework
            _shown = plan;
            Draw(plan);
        }

        private void Draw(Cutting.Plan plan)
        {
            var cut = new LineBatch(plan.Normal);
            var guide = new LineBatch(plan.Normal);
            // The bright line is every new edge the cut leaves. These are the edges of each
            // piece loop that don't lie on the pane's own outline. Each is drawn once, even
            // where two pieces of the same pane share it.
            var drawn = new HashSet<(GlassPane, (long, long, long, long))>();
            foreach (var (pane, loops) in plan.Cuts)
            {
                var tr = pane.transform;
                var shape = pane.Shape;
                foreach (var loop in loops)
                    for (int i = 0; i < loop.Count; i++)
                    {
                        var a = loop[i];
                        var b = loop[(i + 1) % loop.Count];
                        // An edge whose midpoint lies within 0.0001 of the pane outline counts as
                        // the pane's own border. The midpoint is tested because a new edge can
                        // touch the outline at its ends.
                        if (Poly.EdgeDistance(shape, (a + b) * 0.5) < 0.0001) continue;
                        // Key ignores direction, so a shared edge walked a→b in one piece and b→a
                        // in the next is drawn once.
                        if (drawn.Add((pane, Key(a, b))))
                            cut.Segment(tr.TransformPoint(PaneMesh.V(a, 0f)),
                                        tr.TransformPoint(PaneMesh.V(b, 0f)), CutHalf);
                    }
            }
            // Counts only the distinct new edges. The cross segments added below are not included.
            CutSegments = drawn.Count;
            // The guide is the cut path itself. A straight cut runs on past the glass, so it
            // is clipped to the window. The other tools are drawn whole.
            foreach (var cp in plan.Paths)
                foreach (var (a0, b0) in cp.Segments())
                {
                    var (a, b) = (a0, b0);
                    if (plan.Tool != CutTool.Straight || Clip(plan, ref a, ref b))
                        guide.Segment(plan.World(a), plan.World(b), GuideHalf);
                }
            // The cutting POINT: a small marked cross where the tool touches the glass.
            if (plan.Tool != CutTool.Template)
            {
                var pt = plan.World(plan.Point);
                // Each arm reaches 0.045 of U and V either side of the point, so the cross is 0.09
                // across along each axis.
                var ax = plan.U * 0.045f; var ay = plan.V * 0.045f;
                cut.Segment(pt - ax, pt + ax, 0.0044f);
                cut.Segment(pt - ay, pt + ay, 0.0044f);
            }
            cut.Fill(_cutMesh);
            guide.Fill(_guideMesh);
        }

        private static (long, long, long, long) Key(V2 a, V2 b)
        {
            // Endpoints are snapped to a 0.0001 grid, so 0.25 becomes 2500 and points within about
            // 0.00005 of each other share a key.
            long ax = (long)Math.Round(a.X * 10000), ay = (long)Math.Round(a.Y * 10000);
            long bx = (long)Math.Round(b.X * 10000), by = (long)Math.Round(b.Y * 10000);
            // The smaller endpoint comes first, comparing X and then Y, which makes the key the
            // same for both directions.
            return ax < bx || (ax == bx && ay <= by) ? (ax, ay, bx, by) : (bx, by, ax, ay);
        }

        /// <summary>Clips a segment in the plan's flat coordinates to the window's bounds,
        /// padded a little, so a straight guide doesn't run far past the glass.</summary>
        private static bool Clip(Cutting.Plan plan, ref V2 a, ref V2 b)
        {
            // The glass in the plan's flat coordinates.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var pane in plan.Window)
                foreach (var pt in pane.Shape)
                {
                    var w = plan.Flat(pane.transform.TransformPoint(PaneMesh.V(pt, 0)));
                    minX = Math.Min(minX, w.X); maxX = Math.Max(maxX, w.X);
                    minY = Math.Min(minY, w.Y); maxY = Math.Max(maxY, w.Y);
                }
            // Pad the bounds, then clip against them (Liang–Barsky).
            minX -= 0.25; minY -= 0.25; maxX += 0.25; maxY += 0.25;
            double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { a.X - minX, maxX - a.X, a.Y - minY, maxY - a.Y };
            for (int i = 0; i < 4; i++)
            {
                // When the segment is parallel to this boundary, it is rejected if it lies
                // outside, and otherwise this boundary does not limit it.
                if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return false; continue; }
                double r = q[i] / p[i];
                // A negative p enters the box and can only raise t0. A positive p leaves and can
                // only lower t1. Once t0 passes t1, the segment misses the box.
                if (p[i] < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
                else { if (r < t0) return false; if (r < t1) t1 = r; }
            }
            // a is overwritten next, so b must be built from the saved start. For example, x from
            // -1 to 3 against 0..2 gives t0 0.25 and t1 0.75, so the result runs from 0 to 2.
            var o = a;
            a = new V2(o.X + t0 * dx, o.Y + t0 * dy);
            b = new V2(o.X + t1 * dx, o.Y + t1 * dy);
            return true;
        }

        /// <summary>Collects thin rectangles that lie in the glass plane and fills one mesh
        /// with all of them.</summary>
        private sealed class LineBatch
        {
            private readonly Vector3 _n;
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<int> _t = new List<int>();

            /// <summary>
            /// The normal is normalised so the band widths and the lift are in world units whatever
            /// length the plan's normal has.
            /// </summary>
            public LineBatch(Vector3 normal) { _n = normal.normalized; }

            public void Segment(Vector3 a, Vector3 b, float half)
            {
                var d = b - a;
                // A near-zero segment has no direction to build its sides from, so it adds
                // nothing.
                if (d.sqrMagnitude < 1e-10f) return;
                var side = Vector3.Cross(_n, d.normalized) * half;
                // Both ends are extended by the half-width, so joined segments overlap at corners
                // instead of leaving notches.
                var end = d.normalized * half;
                // One panel on each side of the glass, lifted clear of it, so the line shows
                // from either face.
                foreach (float lift in new[] { Lift, -Lift })
                {
                    var up = _n * lift;
                    // Each pass adds a quad of four vertices split into triangles 0-1-2 and 0-2-3.
                    // A segment adds 8 vertices and 12 indices in all.
                    int i = _v.Count;
                    _v.Add(a - end - side + up); _v.Add(a - end + side + up);
                    _v.Add(b + end + side + up); _v.Add(b + end - side + up);
                    _t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
                    _t.Add(i); _t.Add(i + 2); _t.Add(i + 3);
                }
            }

            public void Fill(Mesh m)
            {
                // Clearing first keeps old triangles from indexing past a shorter new vertex list.
                m.Clear();
                // Past the 16-bit index limit the mesh needs 32-bit indices.
                if (_v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(_v);
                var colors = new List<Color>(_v.Count);
                foreach (var _ in _v) colors.Add(Color.white);
                m.SetColors(colors);
                m.SetTriangles(_t, 0);
                m.RecalculateBounds();
            }
        }
    }
}

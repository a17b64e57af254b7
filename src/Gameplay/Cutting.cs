using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ChurchGlass.Core;
using HarmonyLib;
using UnityEngine;
using static ChurchGlass.Core.Poly;
using V2 = ChurchGlass.Core.V2;

namespace ChurchGlass.Gameplay
{
    /// <summary>
    /// The cut that is going to happen, recomputed whenever the tool moves.
    /// Lives here rather than in Selection because the preview and the cutting must agree
    /// exactly on the plane, the script coordinates, and what "the window" is.
    /// </summary>
    public static class Cutting
    {
        /// <summary>
        /// Upper limit on the parts one commit may create.
        /// </summary>
        public const int MaxPieces = 160;

        const float KeepWindow = 3;

        public static int AngleIndex { get; private set; } = 4;
        public static int RadiusSteps { get; private set; } = 4;
        public static WindowTemplate Template { get; private set; } = WindowTemplate.RoundArch;
        public static bool WholeWindow { get; private set; } = true;

        public sealed class Plan
        {
            public CutTool Tool;
            public GlassPane Aimed;
            public List<GlassPane> Window = new List<GlassPane>();
            public Vector3 Origin;                  // plane origin (world)
            public Vector3 U, V, Normal;            // plane axes
            public V2 Point;                        // aim point on the plane
            public List<CutPath> Paths = new List<CutPath>();
            public readonly List<(GlassPane pane, List<List<V2>> parts)> Cuts = new List<(GlassPane, List<List<V2>>)>();
            public bool Failed;

            /// <summary>
            /// Total parts across all panes, the figure checked against MaxPieces.
            /// </summary>
            public int Pieces => Cuts.Sum(c => c.parts.Count);

            public Vector3 World(V2 p) => Origin + U * (float)p.X + V * (float)p.Y;
            public V2 Flat(Vector3 w)
            {
                Vector3 d = w - Origin;
                return new V2(Vector3.Dot(d, U), Vector3.Dot(d, V));
            }
        }

        // ---- tool state --------------------------------------------------

        /// <summary>What the planning cache was built from, so a committed cut can throw it away.</summary>
        static string _planKey;

        public static void SetAngle(int i)
        {
            AngleIndex = Core.Glazing.NextAngle(i, 0);
            Invalidate();
        }
        public static void SetRadius(int steps)
        {
            // Radius steps stay within 1 to 32.
            RadiusSteps = Mathf.Clamp(steps, 1, Core.Glazing.MaxRadiusSteps);
            Invalidate();
        }
        public static void SetTemplate(WindowTemplate t)
        {
            Template = t;
            Invalidate();
        }
        public static void SetWholeWindow(bool on)
        {
            WholeWindow = on;
            Invalidate();
        }
        static int _cacheVersion = -1;

        public static void Invalidate() => _planKey = null;

        /// <summary>Each tool owns its own wheel. A straight cutter has an angle and nothing
        /// else, so scroll moves it round; a compass needs a radius; a template needs its size.
        /// The scope key decides how much of the window is cut at once.</summary>
        public static void HandleInput(GlassCutter cutter, bool shift)
        {
            // Pass-through is on only for this read.
            Selection.WheelPassThrough = true;          // raw: the game's binding would lower the tool
            float step = ZInput.GetMouseScrollWheel();
            Selection.WheelPassThrough = false;
            int dir = step > 0 ? 1 : step < 0 ? -1 : 0;

            if (dir != 0)
            {
                switch (cutter.Tool)
                {
                    case CutTool.Straight:  SetAngle(Core.Glazing.NextAngle(AngleIndex, dir)); break;
                    // Holding Control steps the radius by 4 instead of 1.
                    case CutTool.Compass:   SetRadius(RadiusSteps + dir * (Coarse() ? 4 : 1)); break;
                    case CutTool.Template:  SetTemplate(Core.Glazing.NextTemplate(Template, dir)); break;
                }
            }
            if (ZInput.GetKeyDown(Cfg.KeyScope.Value))
                SetWholeWindow(!WholeWindow);
        }

        public static Plan Update(Player player, GlassCutter cutter)
        {
            Plan plan = Aim(player, cutter.Tool);
            if (plan == null)
            {
                Current = null;
                _planKey = null;
                return null;
            }

            // A drag only has to rebuild when the line changes. The template's shape does not
            // depend on where the aim point was, so it keeps its plan for as long as the window
            // it was built from is still the same window.
            string aim = cutter.Tool == CutTool.Template ? "" : plan.Point.ToString();
            Vector3 at = plan.Aimed.transform.position;
            long idSum = 0;
            foreach (var p in plan.Window) idSum += p.GetInstanceID();
            // The key holds everything a plan depends on. The template leaves the aim out, so
            // moving the cursor over the same window keeps its plan. Summing instance IDs together
            // with the count makes the key change when panes join or leave the window.
            string key = $"{FreeHand()}|{cutter.Tool}|{AngleIndex}|{RadiusSteps}|{Template}|{WholeWindow}|{at.x:0.000},{at.y:0.000},{at.z:0.000}|{aim}|{plan.Window.Count}|{idSum}";
            if (key == _planKey && Current != null) return Current;

            Fill(plan);
            _planKey = key;
            Current = plan;
            return plan;
        }

        /// <summary>What the ray would cut right now.</summary>
        static Plan Aim(Player player, CutTool tool)
        {
            if (player == null || GameCamera.instance == null) return null;
            var cam = GameCamera.instance.transform;
            var ray = new Ray(cam.position, cam.forward);

            // Something the ray actually hits. Nothing else may count, or the outline follows the
            // cursor into the middle of a window after the ray has moved on.
            GlassPane pane = Selection.Aimed(player, out RaycastHit hit);
            // A pane a cut has just replaced keeps its collider until the end of the frame.
            if (pane != null && pane.Gone) pane = null;
            Vector3 at;
            if (pane != null)
            {
                at = hit.point;
                _lastAimed = pane;
            }
            else
            {
                // A drag is a sweep, not a target: once the cursor has passed the frame the pane
                // behind it must go on being cut along the real direction, with the outline drawn
                // where the tool is now rather than snapped back into view.
                pane = _lastAimed;
                // The sweep only continues on a pane still in the scene and not already marked
                // Gone by a cut.
                if (pane == null || !pane.isActiveAndEnabled || pane.Gone) return null;
                var plane = new Plane(pane.transform.forward, pane.transform.position);
                // The aim must meet the plane of the last pane within 50 units along the ray.
                if (!plane.Raycast(ray, out float hitAt) || hitAt > 50f) return null;
                at = ray.GetPoint(hitAt);
                // It must also stay within the player's placing reach plus 3 units, so a sweep
                // cannot carry the cut beyond what could be aimed at directly.
                if (Vector3.Distance(at, player.m_eye.position) >= player.m_maxPlaceDistance + 3f)
                    return null;
            }

            // Holding the alternate place button turns snapping off.
            return Prepare(pane, at, tool, snap: !FreeHand());
        }

        /// <summary>Which pane the last aim looked at, so a sweep that leaves the glass goes on
        /// cutting the same pane.</summary>
        static GlassPane _lastAimed;

        /// <summary>While it is held the aim point is not snapped to the window.</summary>
        public static bool FreeHand() => ZInput.GetButton("AltPlace");

        /// <summary>Which cutting plan is currently on the books, for the numbers and dots on the
        /// overlay.</summary>
        public static Plan Current { get; private set; }

        /// <summary>Either Control key makes the wheel step coarse.</summary>
        static bool Coarse() =>
            ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);

        public static Plan Prepare(GlassPane pane, Vector3 point, CutTool tool, bool snap = true)
        {
            var plan = new Plan { Tool = tool, Aimed = pane };

            plan.Window = CachedWindow(pane);

            // The plane is the pane's own: its normal is the pane's forward, and V is world up
            // laid flat on it.
            var tr = pane.transform;
            plan.Normal = tr.forward;
            Vector3 v = Vector3.ProjectOnPlane(Vector3.up, plan.Normal);
            // On a pane lying nearly flat, world up projects to almost nothing; under 0.01 squared
            // means within about 5.7° of vertical. The pane's own up is used instead so V never
            // becomes a zero vector.
            if (v.sqrMagnitude < 0.01f) v = Vector3.ProjectOnPlane(tr.up, plan.Normal);
            plan.V = v.normalized;
            // U is perpendicular to both V and the normal, so for points on the plane World and
            // Flat undo each other exactly.
            plan.U = Vector3.Cross(plan.V, plan.Normal).normalized;
            plan.Origin = tr.position;

            V2 flat = plan.Flat(point);
            Bounds2(plan, plan.Window, out double x0, out double y0, out double x1, out double y1);
            // Only when the aim is well away from every window can it be about to hit another
            // one; miss by a couple of units and it is a window in the making.
            // With KeepWindow at 3, an aim 2 units past the window's edge still plans; one 4 units
            // past returns null.
            if (flat.X < x0 - KeepWindow || flat.X > x1 + KeepWindow ||
                flat.Y < y0 - KeepWindow || flat.Y > y1 + KeepWindow) return null;

            // Snap to the square of the window being cut, not the one aimed at, otherwise the
            // grids fight each other and the centre never lines up.
            plan.Point = snap ? Core.Glazing.Snap(flat, CachedCorners(plan)) : flat;

            return plan;
        }

        /// <summary>
        /// Same place within 1 mm and same rotation within 0.1°.
        /// </summary>
        public static bool SamePane(GlassPane a, GlassPane b) =>
            (a.transform.position - b.transform.position).sqrMagnitude < 1e-6f &&
            Quaternion.Angle(a.transform.rotation, b.transform.rotation) < 0.1f;

        /// <summary>
        /// The group is the same for the whole sweep - the panes do not move for as long as the
        /// player holds still - so find it once.
        /// </summary>
        static GlassPane _cacheStart;
        static List<GlassPane> _cacheWindow;
        static List<Vector3> _cacheCorners;

        static List<GlassPane> CachedWindow(GlassPane pane)
        {
            // The cached window is reused only if no pane has changed since, the aimed pane is
            // already a member, and it faces the same way as the pane the cache was built from.
            if (_cacheWindow != null && _cacheVersion == GlassPane.Version &&
                _cacheWindow.Contains(pane) &&
                (_cacheStart == pane || SamePlane(_cacheStart, pane)))
                return _cacheWindow;

            _cacheStart = pane;
            _cacheVersion = GlassPane.Version;
            _cacheWindow = WindowOf(pane);
            _cacheCorners = new List<Vector3>();
            foreach (var p in _cacheWindow)
                foreach (var c in Core.Outline.Corners(p.Shape))
                    _cacheCorners.Add(p.transform.TransformPoint(Visual.PaneMesh.V(c, 0)));
            return _cacheWindow;
        }

        /// <summary>
        /// Only orientation is compared; facing either way counts.
        /// </summary>
        static bool SamePlane(GlassPane a, GlassPane b) =>
            a != null && b != null && Mathf.Abs(Vector3.Dot(a.transform.forward, b.transform.forward)) > 0.999f;

        static IEnumerable<V2> CachedCorners(Plan plan)
        {
            // Empty until a window has been cached.
            if (_cacheCorners == null) yield break;
            foreach (var w in _cacheCorners) yield return plan.Flat(w);
        }

        /// <summary>The panes that form one window: every pane in one plane that touches another.</summary>
        public static List<GlassPane> WindowOf(GlassPane start)
        {
            var window = new List<GlassPane> { start };
            var queue = new Queue<GlassPane>();
            queue.Enqueue(start);
            Vector3 normal = start.transform.forward;

            // Candidates lie within 30 units, are parallel within about 2.6° either way round, and
            // are within 0.02 of the start pane's plane.
            var pool = GlassPane.Live
                .Where(p => p != null && p != start && p.isActiveAndEnabled && !p.Gone &&
                            (p.transform.position - start.transform.position).sqrMagnitude < 30 * 30 &&
                            Mathf.Abs(Vector3.Dot(p.transform.forward, normal)) > 0.999f &&
                            Mathf.Abs(Vector3.Dot(p.transform.position - start.transform.position, normal)) < 0.02f)
                .ToList();

            // The flood stops at 400 panes, so a huge wall cannot make one aim walk the whole
            // build.
            while (queue.Count > 0 && window.Count < 400)
            {
                GlassPane cur = queue.Dequeue();
                // Iterating backwards lets RemoveAt drop a matched pane without skipping the next
                // one.
                for (int i = pool.Count - 1; i >= 0; i--)
                {
                    GlassPane p = pool[i];
                    // Two panes touch when their centres are no farther apart than both reaches
                    // plus 0.05 of slack.
                    if ((p.transform.position - cur.transform.position).magnitude >
                        cur.Reach + p.Reach + 0.05f) continue;
                    window.Add(p);
                    queue.Enqueue(p);
                    pool.RemoveAt(i);
                }
            }
            return window;
        }

        static void Bounds2(Plan plan, IEnumerable<GlassPane> panes,
            out double x0, out double y0, out double x1, out double y1)
        {
            // With no panes the bounds stay inverted, min above max. Here callers always pass at
            // least one pane.
            x0 = y0 = double.MaxValue;
            x1 = y1 = double.MinValue;
            foreach (var p in panes)
                foreach (var c in p.Shape)
                {
                    V2 f = plan.Flat(p.transform.TransformPoint(Visual.PaneMesh.V(c, 0)));
                    x0 = Math.Min(x0, f.X); x1 = Math.Max(x1, f.X);
                    y0 = Math.Min(y0, f.Y); y1 = Math.Max(y1, f.Y);
                }
        }

        /// <summary>Runs the cut over the window and records what each piece becomes.</summary>
        public static void Fill(Plan plan)
        {
            var targets = WholeWindow
                ? plan.Window
                : plan.Window.Where(p => SamePane(p, plan.Aimed)).ToList();

            Bounds2(plan, targets, out double x0, out double y0, out double x1, out double y1);
            // The extent gets a margin. For a 4 by 2 window, span is 4 + 6 + 1 = 11.
            double span = Math.Max(x1 - x0, y1 - y0) + 6 + 1;

            switch (plan.Tool)
            {
                case CutTool.Straight:
                    // The point's own offsets are added so the line still crosses the whole window
                    // when the aim sits off its centre.
                    plan.Paths.Add(CutPath.Line(plan.Point,
                        Core.Glazing.Angles[AngleIndex], span + Math.Abs(plan.Point.X) + Math.Abs(plan.Point.Y)));
                    break;

                case CutTool.Compass:
                    plan.Paths.Add(CutPath.Circle(plan.Point, Core.Glazing.Radius(RadiusSteps)));
                    break;

                case CutTool.Template:
                    plan.Paths.AddRange(Core.Glazing.Template(Template, x0, y0, x1, y1));
                    break;
            }

            // Each pane runs its own chains, in its own local space.
            foreach (var pane in targets)
            {
                var tr = pane.transform;
                var local = plan.Paths
                    .Select(c => c.Map(q =>
                    {
                        // Paths go flat plane to world to pane local. Local z is dropped because
                        // every target lies in the plan's plane.
                        Vector3 w = tr.InverseTransformPoint(plan.World(q));
                        return new V2(w.x, w.y);
                    }))
                    .ToList();

                var res = Core.Cutter.Split(pane.Shape, local, out var parts);
                // A failed pane marks the plan but does not stop the others. Only panes that
                // actually split are recorded.
                if (res == Core.Cutter.Outcome.Failed) plan.Failed = true;
                if (res == Core.Cutter.Outcome.Split)
                    plan.Cuts.Add((pane, parts.Select(Core.Outline.AsStored).ToList()));
            }
        }

        // ---- commit ---------------------------------------------------

        /// <summary>The shared guards, in the game's own order: the zone check first, then the
        /// private area, then the piece's own rules, and only then whether any glass will move.</summary>
        public static bool MayChange(Player player, GlassPane pane)
        {
            var piece = pane.GetComponent<Piece>();
            // A piece that cannot be removed at all is refused without a message.
            if (piece == null || !piece.m_canBeRemoved) return false;
            if (Location.IsInsideNoBuildLocation(pane.transform.position))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
                return false;
            }
            if (!PrivateArea.CheckAccess(pane.transform.position, 0, flash: true))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
            if (!player.CheckCanRemovePiece(piece)) return false;
            if (!piece.CanBeRemoved())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
                return false;
            }
            return true;
        }

        /// <summary>Applies the plan and hands back the number of pieces that came out of it.</summary>
        public static int Apply(Plan plan)
        {
            int added = 0;
            foreach (var (pane, parts) in plan.Cuts)
                added += Split(pane, parts);
            // The rebuild runs once, after every pane has been split.
            SunGlass.RebuildNow();
            return added;
        }

        /// <summary>
        /// The split goes over the network: the pane's RPC makes the pieces wherever it is handled.
        /// </summary>
        public static int Split(GlassPane pane, List<List<V2>> parts)
        {
            var z = pane.GetComponent<ZNetView>();
            // A single part is not a split, so nothing is sent.
            if (z == null || !z.IsValid() || pane.Gone || parts.Count < 2) return 0;

            var data = new ZPackage();
            data.Write(parts.Count);
            foreach (var p in parts) data.Write(Core.Outline.Encode(p));
            // Sent through the pane's network view, so the pieces are made where the RPC is
            // handled rather than here.
            z.InvokeRPC(Keys.RpcCut, data);
            return parts.Count;
        }

        /// <summary>
        /// Replaces the pane with one new piece per part, sharing out its units and keeping
        /// its creator.
        /// </summary>
        internal static int SpawnPieces(GlassPane pane, List<List<V2>> parts)
        {
            var z = pane.GetComponent<ZNetView>();
            if (z == null || !z.IsValid()) return 0;
            var prefab = Pieces.PanePrefab(pane.StoredColor);
            if (prefab == null) return 0;

            // The pieces keep the creator of the pane they came from.
            var zdo = z.GetZDO();
            // Creator and cheat flag are read before the pane is destroyed, since its ZDO goes
            // with it.
            long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
            int userIndex = zdo.GetInt(ZDOVars.s_creatorIndex, -1);
            bool cheated = CheatUtils.IsCheated(zdo);

            // Destroyed before the new ones are made.
            pane.Gone = true;
            ZNetScene.instance.Destroy(pane.gameObject);

            // The pane's units are shared out by the parts' signed areas. Parts and shares line up
            // by index.
            var shares = Core.Cutter.ShareUnits(
                pane.Units, parts.Select(p => Core.Poly.SignedArea(p)).ToList());

            var tr = pane.transform;
            int made = 0;
            for (int k = 0; k < parts.Count; k++)
            {
                // The spawn data sits in the static slot only while Instantiate runs. The finally
                // clears it even if Instantiate throws, so a later placement cannot inherit it.
                GlassPane.Pending = new GlassPane.Spawn
                {
                    Outline = parts[k],
                    Units = shares[k],
                    Color = pane.StoredColor
                };
                GameObject go;
                try { go = UnityEngine.Object.Instantiate(prefab, tr.position, tr.rotation); }
                finally { GlassPane.Pending = null; }

                var nz = go.GetComponent<ZNetView>();
                var piece = go.GetComponent<Piece>();
                // A creator of 0 means no creator was recorded, so the new piece keeps its
                // defaults.
                if (nz != null && nz.GetZDO() != null && creator != 0)
                {
                    nz.GetZDO().Set(ZDOVars.s_creator, creator);
                    nz.GetZDO().Set(ZDOVars.s_creatorIndex, userIndex, saveZdo: false);
                    // The component's fields are set too, so the piece reports its creator without
                    // rereading the ZDO.
                    if (piece != null) { piece.m_creator = creator; piece.m_creatorPlatformUserIDIndex = userIndex; }
                }
                if (cheated && nz != null && nz.GetZDO() != null)
                    CheatUtils.SetCheated(nz.GetZDO(), true);

                var wn = go.GetComponent<WearNTear>();
                if (wn != null) wn.OnPlaced();
                made++;
            }
            return made;
        }

        /// <summary>
        /// Using the cutter where the game would repair a piece cuts instead.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Repair")]
        static class CutInsteadOfRepair
        {
            static bool Prefix(Player __instance, ItemDrop.ItemData toolItem, Piece repairPiece)
            {
                var cutter = repairPiece != null ? repairPiece.GetComponent<GlassCutter>() : null;
                if (cutter == null) return true;

                try { Execute(__instance, toolItem, cutter); }
                catch (Exception e) { ChurchGlassPlugin.Log.LogWarning("Cutting failed: " + e); }
                // Returning false skips the game's repair even when the cut threw. The exception
                // is only logged.
                return false;
            }
        }

        /// <summary>A committed cut replaces the panes it was planned over, so the whole plan has
        /// to be worked out again.</summary>
        public static bool Execute(Player player, ItemDrop.ItemData tool, GlassCutter cutter)
        {
            // Any cached plan may be out of date, so it is rebuilt from the current aim before
            // committing.
            Invalidate();
            Plan plan = Update(player, cutter);
            if (plan == null || plan.Cuts.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    Lang.T(plan != null && plan.Failed ? "sg_msg_cutfailed" : "sg_msg_nocut"));
                return false;
            }
            // The piece limit is checked before any permission so an oversized cut never flashes a
            // ward.
            if (plan.Pieces > MaxPieces)
            {
                player.Message(MessageHud.MessageType.Center, Lang.T("sg_msg_toomany", MaxPieces));
                return false;
            }

            // Every pane is checked before any is changed, so one refused pane stops the whole
            // cut.
            foreach (var (pane, _) in plan.Cuts)
                if (!MayChange(player, pane)) return false;

            int n = Apply(plan);
            FaceAndSwing(player, tool);
            var firstPiece = plan.Cuts[0].pane.GetComponent<Piece>();
            if (firstPiece != null)
                firstPiece.m_placeEffect.Create(plan.World(plan.Point),
                    Quaternion.LookRotation(plan.Normal), null, 1f, -1, player.GetZDOID());
            player.Message(MessageHud.MessageType.TopLeft, Lang.T("sg_msg_cut", n, plan.Cuts.Count));

            SunGlass.MarkDirty();
            // The cut panes are gone, so neither the plan nor the last aimed pane may be reused.
            Invalidate();
            _lastAimed = null;
            return true;
        }

        static void FaceAndSwing(Player player, ItemDrop.ItemData tool)
        {
            player.FaceLookDirection();
            if (tool != null)
            {
                player.m_zanim.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
                player.UseStamina(player.GetBuildStamina());
                if (tool.m_shared.m_useDurability)
                    tool.m_durability -= tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
            }
        }
    }
}

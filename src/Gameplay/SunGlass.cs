using System.Collections.Generic;
using System.Linq;
using ChurchGlass.Core;
using ChurchGlass.Visual;
using UnityEngine;

namespace ChurchGlass.Gameplay
{
    /// <summary>
    /// Window lighting. Sunlight through stained glass lands inside the church as soft coloured light
    /// on the floor below each window, driven by the day light.
    ///
    /// Windows that touch edge to edge in one wall merge into a single source: one light, one glow
    /// colour.
    /// </summary>
    public class SunGlass : MonoBehaviour
    {
        /// <summary>
        /// The light sits far away and points along the sun's rays, so every glow texel from one
        /// window leaves along a (nearly) parallel line, which reads as sunlight.
        /// </summary>
        const float LightDistance = 20f;
        const float RangeFactor = 10f;
        const float Gain = 2.2f;
        const int CookieSize = 128;
        const int PictureCookieSize = 256;
        static readonly float FalloffAtWindow = 0.8f;

        /// <summary>
        /// Every window source. Each frame they are sorted nearest first and only the first
        /// LitWindows of them get lights.
        /// </summary>
        readonly List<Window> _windows = new List<Window>();
        readonly List<Window> _order = new List<Window>();

        static SunGlass _instance;
        static bool _dirty = true;
        static int _rayMask;
        float _nextRebuild;
        float _nextResync;

        /// <summary>
        /// One light source: a group of panes on a shared wall, or one picture window. The light,
        /// the cookie and the glow colour are shared.
        /// </summary>
        public sealed class Window
        {
            public readonly List<GlassPane> Panes = new List<GlassPane>();
            public GlassPicture Picture;
            public Vector3 Center, Normal, U, V;
            /// <summary>The shape of the glass, on its own plane.</summary>
            public ChurchGlass.Core.PlaneGrid Grid;
            public Material Glow;
            public Light[] Lights;
            public Texture2D[] Cookies;
            public Vector3 CookieSun;
            /// <summary>Fraction of the glass the sun can reach.</summary>
            public float Sunlit = -1f, SunlitTarget;
            public float NextSunCheck, NextCoverCheck;
            public float Radius;
            public float OpenPlus = -1f, OpenMinus = -1f;
            public float LastIntensity;
            public string Signature;
            public float LastBrightness;

            public bool Valid
            {
                get
                {
                    // A picture window depends only on the picture being active. A pane window
                    // needs at least one pane, and fails as soon as any pane is gone.
                    if (Picture != null) return Picture.isActiveAndEnabled;
                    if (Panes.Count == 0) return false;
                    foreach (var p in Panes) if (p == null || p.Gone) return false;
                    return true;
                }
            }
        }

        public static IReadOnlyList<Window> Windows =>
            _instance != null ? _instance._windows : (IReadOnlyList<Window>)System.Array.Empty<Window>();

        public static void MarkDirty() => _dirty = true;

        public static void RebuildNow()
        {
            _dirty = true;
            // Zeroing the timer skips the 0.5 s throttle on the next Update.
            if (_instance != null) _instance._nextRebuild = 0;
        }

        public static void Ensure()
        {
            // A headless server renders nothing, so no instance is created.
            if (_instance != null || IsHeadless()) return;
            var go = new GameObject("SG_SunGlass");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<SunGlass>();
        }

        static bool IsHeadless() => global::Jotunn.Managers.GUIManager.IsHeadless();

        void Update()
        {
            try
            {
                if (ZNetScene.instance == null || Player.m_localPlayer == null)
                {
                    // With no scene or player the windows are torn down. The dirty flag makes them
                    // rebuild once both are back.
                    if (_windows.Count > 0) Clear();
                    _dirty = true;
                    return;
                }

                bool lost = false;
                foreach (var w in _windows)
                    if (!w.Valid) { lost = true; break; }

                // A dirty flag waits out the 0.5 s throttle. A window that lost a pane rebuilds at
                // once.
                if ((_dirty && Time.time >= _nextRebuild) || lost)
                {
                    _nextRebuild = Time.time + 0.5f;
                    Rebuild();
                    _dirty = false;
                }

                if (Time.time >= _nextResync)
                {
                    _nextResync = Time.time + 2f;
                    Vector3 pp = Player.m_localPlayer.transform.position;
                    foreach (var p in GlassPane.Live)
                        if (p != null && (p.transform.position - pp).sqrMagnitude < 60f * 60f)
                            p.Resync();
                }

                Tick();
            }
            catch (System.Exception e)
            {
                ChurchGlassPlugin.Log.LogWarning($"Window light: {e.Message}");
                // After an error, a dirty rebuild waits 5 s instead of retrying every frame.
                _nextRebuild = Time.time + 5f;
            }
        }

        void OnDestroy() => Clear();

        void Clear()
        {
            foreach (var w in _windows)
            {
                foreach (var p in w.Panes) if (p != null) p.SetGlow(null);
                // Pictures return to their own base glow rather than to none.
                if (w.Picture != null) w.Picture.SetGlow(Pictures.BaseGlow(w.Picture.Key));
                Release(w);
            }
            _windows.Clear();
        }

        static void Release(Window w)
        {
            if (w.Lights != null)
                foreach (var li in w.Lights) if (li != null) Destroy(li.gameObject);
            if (w.Cookies != null)
                foreach (var c in w.Cookies) if (c != null) Destroy(c);
            if (w.Glow != null) Destroy(w.Glow);
            // Nulling the fields lets UpdateLights and CutCookies build fresh ones if the window
            // is used again.
            w.Lights = null;
            w.Cookies = null;
            w.Glow = null;
        }

        public static int RebuildCount;
        public static int WindowBuilds;
        public static float LastRebuildMs;

        void Rebuild()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The time is recorded even when the rebuild throws.
            try { RebuildWindows(); }
            finally { LastRebuildMs = (float)sw.Elapsed.TotalMilliseconds; }
        }

        /// <summary>
        /// Work out which panes are one window.
        ///
        /// Two panes only merge when their glow would overlap on ONE surface: same plane,
        /// overlapping edge to edge, same facing, and not round a corner.
        /// </summary>
        void RebuildWindows()
        {
            RebuildCount++;
            var panes = GlassPane.Live.Where(p =>
                p != null && p.isActiveAndEnabled && !p.Gone).ToList();
            int n = panes.Count;

            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            // Path halving: each step points x at its grandparent, so later lookups on the same
            // chain get shorter. It stops at a root, where parent[x] == x.
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }

            var pos = new Vector3[n];
            var look = new Vector3[n];
            var reach = new float[n];
            for (int i = 0; i < n; i++)
            {
                pos[i] = panes[i].transform.position;
                look[i] = panes[i].transform.forward;
                reach[i] = panes[i].Reach;
            }

            // Spatial hash of 4 m cells. Only panes in the same or a neighbouring cell are ever
            // compared, so a pair whose centres are several cells apart never merges directly,
            // whatever their reach.
            var grid = new Dictionary<(int, int, int), List<int>>();
            const float cell = 4f;
            for (int i = 0; i < n; i++)
            {
                var key = ((int)Mathf.Floor(pos[i].x / cell), (int)Mathf.Floor(pos[i].y / cell),
                    (int)Mathf.Floor(pos[i].z / cell));
                if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<int>();
                list.Add(i);
            }

            for (int i = 0; i < n; i++)
            {
                int cx = (int)Mathf.Floor(pos[i].x / cell);
                int cy = (int)Mathf.Floor(pos[i].y / cell);
                int cz = (int)Mathf.Floor(pos[i].z / cell);
                for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                    if (grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var near))
                        foreach (int j in near)
                        {
                            // Each unordered pair is tested once, and a pane is never tested
                            // against itself.
                            if (j <= i) continue;
                            // Same facing: one wall, one sun direction.
                            if (Mathf.Abs(Vector3.Dot(look[i], look[j])) < 0.999f) continue;
                            var d = pos[j] - pos[i];
                            // Same plane: no depth between them across their facing.
                            if (Mathf.Abs(Vector3.Dot(look[i], d)) > 0.02f) continue;
                            // Edge to edge: close enough that their glow overlaps.
                            if (d.magnitude > reach[i] + reach[j] + 0.05f) continue;
                            int ra = Find(i), rb = Find(j);
                            if (ra != rb) parent[ra] = rb;
                        }
            }

            var merged = new Dictionary<int, Window>();
            for (int i = 0; i < n; i++)
            {
                int r = Find(i);
                if (!merged.TryGetValue(r, out var w)) merged[r] = w = new Window();
                w.Panes.Add(panes[i]);
            }

            // Windows whose panes have not changed keep their glow and light.
            var old = new Dictionary<string, Window>();
            foreach (var w in _windows)
                if (w.Signature != null && !old.ContainsKey(w.Signature)) old[w.Signature] = w;

            var next = new List<Window>();
            var fresh = new List<Window>();
            foreach (var w in merged.Values)
            {
                w.Signature = Signature(w.Panes);
                // A stale match with a destroyed pane is not reused. It stays in old and is
                // dropped below, and a fresh window takes its place.
                if (old.TryGetValue(w.Signature, out var was) && was.Valid)
                {
                    old.Remove(w.Signature);
                    next.Add(was);
                }
                else
                {
                    fresh.Add(w);
                    // next is the complete new window list, so fresh windows are added to it
                    // as well.
                    next.Add(w);
                }
            }

            foreach (var p in GlassPicture.Live)
            {
                if (p == null || !p.isActiveAndEnabled) continue;
                // Pane signatures start with an instance ID, so this prefix keeps picture
                // signatures apart from them.
                string sig = "pic:" + p.GetInstanceID();
                if (old.TryGetValue(sig, out var was) && was.Valid)
                {
                    old.Remove(sig);
                    next.Add(was);
                }
                else
                {
                    var w = new Window { Picture = p, Signature = sig };
                    fresh.Add(w);
                    next.Add(w);
                }
            }

            // Whatever is still in old matched nothing this rebuild, so its lights, cookies and
            // glow are freed here.
            foreach (var w in old.Values) Drop(w);
            // Windows without a signature would otherwise keep holding a light.
            foreach (var w in _windows)
                if (w.Signature == null) Drop(w);

            // A window is built once its pane list is final - its centre, radius and cookie all
            // depend on it.
            foreach (var w in fresh)
            {
                if (w.Picture != null) BuildPictureWindow(w);
                else BuildPaneWindow(w);
                WindowBuilds++;
            }

            _windows.Clear();
            _windows.AddRange(next);
        }

        /// <summary>
        /// Panes are ordered by instance ID, so the same set gives the same string whatever order
        /// the union produced. Positions are rounded to centimetres: x = 12.3456 gives 1235, so
        /// jitter under half a centimetre does not force a rebuild.
        /// </summary>
        static string Signature(List<GlassPane> panes)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var p in panes.OrderBy(p => p.GetInstanceID()))
            {
                var c = p.transform.position;
                sb.Append(p.GetInstanceID()).Append(':').Append(p.Look).Append('@')
                    .Append(Mathf.RoundToInt(c.x * 100)).Append(',')
                    .Append(Mathf.RoundToInt(c.y * 100)).Append(',')
                    .Append(Mathf.RoundToInt(c.z * 100)).Append(';');
            }
            return sb.ToString();
        }

        static void Drop(Window w)
        {
            foreach (var p in w.Panes) if (p != null) p.SetGlow(null);
            if (w.Picture != null) w.Picture.SetGlow(Pictures.BaseGlow(w.Picture.Key));
            Release(w);
        }

        static void BuildPaneWindow(Window w)
        {
            Vector3 normal = w.Panes[0].transform.forward;
            Vector3 center = Vector3.zero;
            foreach (var p in w.Panes) center += p.transform.position;
            center /= w.Panes.Count;

            // A window is a flat sheet - every pane is flat - so its grid lives on that plane and is
            // stored as (u, v) in metres. Each pane's outline is projected onto the plane;
            // overlapping panes add.
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, normal);
            // On a floor or ceiling pane the world up projects to almost nothing (length under
            // 0.1). The pane's own up is used instead.
            if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(w.Panes[0].transform.up, normal);
            up.Normalize();
            // U = V x Normal. Together with V this gives a right-handed in-plane basis.
            Vector3 right = Vector3.Cross(up, normal).normalized;
            w.Center = center;
            w.Normal = normal;
            w.U = right;
            w.V = up;

            var gridPanes = new List<PlaneGrid.Pane>();
            var pts = new List<Vector3>();
            foreach (var p in w.Panes)
            {
                p.WorldOutline(pts);
                var c = Palette.Get(p.ColorId);
                gridPanes.Add(new PlaneGrid.Pane
                {
                    Outline = pts.Select(q =>
                        new V2(Vector3.Dot(q - center, right), Vector3.Dot(q - center, up))).ToList(),
                    R = c.LinR, G = c.LinG, B = c.LinB,
                });
            }

            w.Grid = PlaneGrid.Build(gridPanes, PaneMesh.LeadHalf, 160);
            // Half the diagonal of the grid. For example, 100 x 60 cells of 0.01 m gives 0.5 *
            // sqrt(13600) * 0.01, about 0.58 m.
            w.Radius = 0.5f * Mathf.Sqrt(w.Grid.W * w.Grid.W + w.Grid.H * w.Grid.H) * (float)w.Grid.Cell;
            w.Glow = Mats.NewGlow();
            // Every pane of the window shares this one material, so one SetGlow colours them all.
            foreach (var p in w.Panes) p.SetGlow(w.Glow);
        }

        static void BuildPictureWindow(Window w)
        {
            var g = w.Picture;
            w.Center = g.GlassCenter;
            w.Normal = g.transform.forward;
            w.U = g.transform.right;
            w.V = g.transform.up;
            w.Grid = g.Grid;
            w.Radius = g.Radius;
            w.Glow = g.NewGlow();
            g.SetGlow(w.Glow);
        }

        void Tick()
        {
            var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            var cam = Utils.GetMainCamera();
            if (sun == null || cam == null) return;

            Vector3 eye = cam.transform.position;
            Vector3 sunFwd = sun.transform.forward;
            float sunI = sun.enabled && sun.gameObject.activeInHierarchy ? sun.intensity : 0f;
            Color sunCol = sun.color;
            Color amb = RenderSettings.ambientLight;
            float ambI = Mathf.Max(amb.r, Mathf.Max(amb.g, amb.b));

            // With sun light off, maxLit is 0: every light is switched off but glows still update.
            int maxLit = Cfg.SunLight.Value ? Cfg.LitWindows.Value : 0;

            _order.Clear();
            _order.AddRange(_windows);
            // Sorted by distance to the window's rim rather than its centre. The key is negative
            // when the camera is within the radius.
            _order.Sort((a, b) => (Vector3.Distance(eye, a.Center) - a.Radius)
                .CompareTo(Vector3.Distance(eye, b.Center) - b.Radius));

            int lit = 0;
            foreach (var w in _order)
            {
                float dist = Vector3.Distance(eye, w.Center) - w.Radius;
                UpdateSunlit(w, sunFwd, dist);
                UpdateCover(w, dist);
                // Glow before the light-skip below, so a wall with no light still gets its glow.
                UpdateGlow(w, eye, sunFwd, sunI, sunCol, ambI, amb);

                // A window gets a light only while it is nearest-first among those that qualify.
                // It must be within 60 m and sunlit, and the sun must be more than about 1.7
                // degrees off the wall plane (|dot| > 0.03).
                if (lit < maxLit && dist < 60f && sunI > 0.01f && w.Sunlit > 0.01f
                    && Mathf.Abs(Vector3.Dot(sunFwd, w.Normal)) > 0.03f)
                {
                    lit++;
                    UpdateLights(w, sunFwd, sunI, sunCol);
                }
                else SetLights(w, 0f);
            }

            // The ambient light keeps some glow in the glass after the sun has set.
            float boost = Mathf.Clamp01(ambI * 2f);
            Mats.SetGlow(Mats.Glow, Mats.DefaultGlow * (0.4f + 0.6f * boost) * Cfg.GlowStrength.Value);
        }

        /// <summary>Fraction of the glass the sun can reach, sampled through the wall.</summary>
        static void UpdateSunlit(Window w, Vector3 sunFwd, float dist)
        {
            if (Time.time >= w.NextSunCheck)
            {
                // Near windows (under 40 m) recheck every 0.5 s, far ones every 4 s.
                w.NextSunCheck = Time.time + (dist < 40f ? 0.5f : 4f);
                // A mask of 0 means not built yet. It is resolved once and then kept.
                if (_rayMask == 0)
                    _rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                Vector3 dir = -sunFwd;
                int blocked = 0, total = 0;
                foreach (var off in SamplePoints)
                {
                    // Five rays: the centre and four points at ±0.35 of the radius (0.5 * 0.7).
                    // SunlitTarget therefore moves in steps of 0.2.
                    var p = w.Center + w.U * (off.x * w.Radius * 0.7f) + w.V * (off.y * w.Radius * 0.7f);
                    total++;
                    // Each ray starts 5 cm toward the sun from the glass plane.
                    if (Blocked(p + dir * 0.05f, dir)) blocked++;
                }
                w.SunlitTarget = 1f - (float)blocked / total;
                // A Sunlit of -1 means never measured. The first result is taken as is, so a new
                // window does not fade in from zero.
                if (w.Sunlit < 0f) w.Sunlit = w.SunlitTarget;
            }
            // The sun moves, so the shaft slides instead of snapping.
            w.Sunlit = Mathf.MoveTowards(w.Sunlit, w.SunlitTarget, Time.deltaTime * 0.8f);
        }

        static readonly Vector2[] SamplePoints =
        {
            Vector2.zero, new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f),
            new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f),
        };

        static readonly RaycastHit[] Hits = new RaycastHit[128];

        /// <summary>
        /// Hits come back unordered, but any hit that is not glass or a picture counts as blocked,
        /// so order does not matter. Hits beyond the 128-slot shared buffer are not seen. Triggers
        /// are ignored.
        /// </summary>
        static bool Blocked(Vector3 from, Vector3 dir)
        {
            int n = Physics.RaycastNonAlloc(from, dir, Hits, 400f, _rayMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var col = Hits[i].collider;
                if (col == null) continue;
                // Our own glass and pictures are transparent in this light too - an exterior window
                // must not shadow the one behind it.
                if (col.GetComponentInParent<GlassPane>() != null) continue;
                if (col.GetComponentInParent<GlassPicture>() != null) continue;
                return true;
            }
            return false;
        }

        static void UpdateCover(Window w, float dist)
        {
            // An OpenPlus below zero means never measured, which forces a check now whatever the
            // timer says.
            if (Time.time < w.NextCoverCheck && w.OpenPlus >= 0f) return;
            // Up to 1 s of random jitter keeps windows from all rechecking on the same frame.
            w.NextCoverCheck = Time.time + (dist < 40f ? 8f : 30f) + Random.value;
            // Cover is sampled 0.6 m out on each side of the glass.
            Cover.GetCoverForPoint(w.Center + w.Normal * 0.6f, out float cover, out bool roof, 0.5f);
            w.OpenPlus = Openness(cover, roof);
            Cover.GetCoverForPoint(w.Center - w.Normal * 0.6f, out cover, out roof, 0.5f);
            w.OpenMinus = Openness(cover, roof);
        }

        /// <summary>
        /// For example, cover 0.5 under a roof gives 0.5 * 0.6 * 1.4 = 0.42, and cover 0.2 with no
        /// roof gives 1.12, clamped to 1.
        /// </summary>
        static float Openness(float cover, bool roof) =>
            Mathf.Clamp01((1f - cover) * (roof ? 0.6f : 1f) * 1.4f);

        static void UpdateGlow(Window w, Vector3 eye, Vector3 sunFwd, float sunI, Color sunCol,
            float ambI, Color amb)
        {
            if (w.Glow == null) return;
            // The stored normal comes from whichever pane was visited first; flip it by the side the
            // camera is on or the glow and the light disagree about the inside.
            float side = Vector3.Dot(eye - w.Center, w.Normal) >= 0f ? 1f : -1f;
            Vector3 inward = -side * w.Normal;
            // Openness comes from the side of the glass away from the camera.
            float open = side > 0f ? w.OpenMinus : w.OpenPlus;
            float light = Mathf.Max(0f, Vector3.Dot(-sunFwd, inward)) * sunI * Mathf.Max(0f, w.Sunlit);
            // The small constant keeps a faint glow even with no sun and no ambient. Each channel
            // is capped at 1.2 after the strength scale.
            Color c = sunCol * (light * 0.32f) + amb * (open * 0.9f) + new Color(0.03f, 0.03f, 0.035f);
            c *= Cfg.GlowStrength.Value;
            c.a = 1f;
            Mats.SetGlow(w.Glow, new Color(Mathf.Min(c.r, 1.2f), Mathf.Min(c.g, 1.2f), Mathf.Min(c.b, 1.2f), 1f));
        }

        static void UpdateLights(Window w, Vector3 sunFwd, float sunI, Color sunCol)
        {
            if (w.Lights == null) CreateLights(w);

            Quaternion rot = Quaternion.LookRotation(sunFwd,
                Mathf.Abs(sunFwd.y) > 0.98f ? Vector3.forward : Vector3.up);
            // Back along the rays, before the glass. The light passes through the window on its
            // way in, so the cookie cuts the beam.
            Vector3 pos = w.Center - sunFwd * LightDistance;

            // The cookie depends on sun + geometry, so it is only cut again once the sun has moved.
            if (w.Cookies == null || Vector3.Angle(w.CookieSun, sunFwd) > 0.6f)
            {
                CutCookies(w, pos, rot);
                w.CookieSun = sunFwd;
            }

            bool night = EnvMan.IsNight();
            // Dividing by 0.8 multiplies by 1.25. With sun 1, full sunlit and strength 1 by day,
            // intensity is 2.2 / 0.8 = 2.75. At night it is half that.
            float intensity = sunI * Gain * (night ? 0.5f : 1f)
                * Mathf.Clamp01(w.Sunlit) * Cfg.LightStrength.Value / FalloffAtWindow;

            // One light per colour channel, each with its own cookie.
            for (int i = 0; i < 3; i++)
            {
                var li = w.Lights[i];
                li.transform.SetPositionAndRotation(pos, rot);
                // The cookies are single-channel, so each light carries one channel of the sun
                // colour. The three add up to the glass colours on the floor.
                li.color = i == 0 ? new Color(sunCol.r, 0, 0)
                         : i == 1 ? new Color(0, sunCol.g, 0)
                         : new Color(0, 0, sunCol.b);
                li.intensity = intensity;
                li.cookie = w.Cookies[i];
                if (!li.enabled) li.enabled = true;
            }
            w.LastIntensity = intensity;
            w.LastBrightness = intensity * Mathf.Max(sunCol.r, Mathf.Max(sunCol.g, sunCol.b));
        }

        static void SetLights(Window w, float intensity)
        {
            w.LastIntensity = intensity;
            w.LastBrightness = 0f;
            if (w.Lights == null) return;
            foreach (var li in w.Lights)
                if (li != null && li.enabled) li.enabled = false;
        }

        static void CreateLights(Window w)
        {
            w.Lights = new Light[3];
            for (int i = 0; i < 3; i++)
            {
                var go = new GameObject("SG_WindowLight_" + "RGB"[i]);
                // Lights outlive scene loads. Release is what destroys them.
                DontDestroyOnLoad(go);
                var li = go.AddComponent<Light>();
                li.type = LightType.Spot;
                // The range is far above the 20 m light distance, so the beam reaches past the
                // glass to the floor.
                li.range = 200f;
                li.shadows = LightShadows.None;
                // Forced per-pixel, since Unity applies cookies only on pixel lights.
                li.renderMode = LightRenderMode.ForcePixel;
                li.enabled = false;
                w.Lights[i] = li;
            }
        }

        /// <summary>
        /// Projection of the whole window onto its own plane, as seen through the light: each cookie
        /// texel is traced from the light to the glass plane and takes the glass colour there.
        /// </summary>
        static void CutCookies(Window w, Vector3 pos, Quaternion rot)
        {
            int sz = w.Picture != null ? PictureCookieSize : CookieSize;
            var inv = Quaternion.Inverse(rot);

            // The wall seen from the light is a rectangle; its half-extents by distance are the
            // smallest cone that encloses all of it, +4% margin.
            var lgrid = w.Grid;
            float halfTan = 0.01f;
            for (int i = 0; i < 4; i++)
            {
                double gu = (i & 1) == 0 ? lgrid.MinU : lgrid.MinU + lgrid.W * lgrid.Cell;
                double gv = (i & 2) == 0 ? lgrid.MinV : lgrid.MinV + lgrid.H * lgrid.Cell;
                var wp = w.Center + w.U * (float)gu + w.V * (float)gv;
                var lp = inv * (wp - pos);
                // Corners less than 0.1 m in front of the light are ignored. The result never goes
                // below 0.01.
                if (lp.z > 0.1f) halfTan = Mathf.Max(halfTan, Mathf.Abs(lp.x / lp.z), Mathf.Abs(lp.y / lp.z));
            }
            halfTan *= 1.04f;

            // Full cone angle from the half tangent. For example, 0.05 gives about 5.7 degrees. It
            // is clamped to what a spot light accepts.
            float angle = 2f * Mathf.Atan(halfTan) * Mathf.Rad2Deg;
            foreach (var li in w.Lights) li.spotAngle = Mathf.Clamp(angle, 0.5f, 170f);

            // Textures are only recreated when missing or when the size changes between pane (128)
            // and picture (256).
            if (w.Cookies == null || w.Cookies[0] == null || w.Cookies[0].width != sz)
            {
                w.Cookies = new Texture2D[3];
                // R/G/B are separate lights, so each one needs its own texture.
                for (int c = 0; c < 3; c++)
                    w.Cookies[c] = new Texture2D(sz, sz, TextureFormat.Alpha8, false)
                    { name = $"SG_Cookie_{"RGB"[c]}", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            }

            var pxR = new byte[sz * sz];
            var pxG = new byte[sz * sz];
            var pxB = new byte[sz * sz];

            float planeZ = Vector3.Dot(rot * Vector3.forward, w.Normal);

            // The border texels stay black so the spot does not smear past its cone.
            for (int py = 0; py < sz; py++)
            {
                for (int px = 0; px < sz; px++)
                {
                    if (px == 0 || py == 0 || px == sz - 1 || py == sz - 1) continue;
                    // Maps the texel centre to [-1, 1] and scales it by halfTan, so the cookie's
                    // edge matches the spot cone.
                    Vector3 dir = new Vector3(((px + 0.5f) / sz * 2f - 1f) * halfTan, ((py + 0.5f) / sz * 2f - 1f) * halfTan, 1f);
                    Vector3 worldDir = rot * dir;
                    float ndotd = Vector3.Dot(worldDir, w.Normal);
                    // Skips rays parallel to the glass plane.
                    if (Mathf.Abs(ndotd) < 0.0001f || Mathf.Abs(planeZ) < 0.0001f) continue;
                    float t = Vector3.Dot(w.Center - pos, w.Normal) / ndotd;
                    // The plane lies behind the light along this ray.
                    if (t <= 0f) continue;

                    Vector3 rel = pos + worldDir * t - w.Center;
                    float rr, gg, bb;
                    w.Grid.Sample(Vector3.Dot(rel, w.U), Vector3.Dot(rel, w.V), out rr, out gg, out bb);

                    int i = py * sz + px;
                    // Texels that hit no glass, and the border, stay 0 and let no light through.
                    pxR[i] = (byte)(Mathf.Clamp01(rr) * 255f);
                    pxG[i] = (byte)(Mathf.Clamp01(gg) * 255f);
                    pxB[i] = (byte)(Mathf.Clamp01(bb) * 255f);
                }
            }
            // Alpha8 is one byte per texel, so each array has exactly the sz * sz bytes this call
            // needs.
            w.Cookies[0].LoadRawTextureData(pxR);
            w.Cookies[1].LoadRawTextureData(pxG);
            w.Cookies[2].LoadRawTextureData(pxB);
            // No mipmaps are generated, and the textures stay readable for the next cut.
            foreach (var c in w.Cookies) c.Apply(false, false);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using ChurchGlass.Core;
using ChurchGlass.Visual;
using UnityEngine;

namespace ChurchGlass.Gameplay
{
    /// <summary>
    /// Daylight colored shafts from stained glass. Touching coplanar panes form one window:
    /// one spot light per RGB channel, cookies cut from pane coverage, sunlit fraction from a restricted raycast.
    /// </summary>
    public class SunGlass : MonoBehaviour
    {
        static SunGlass _instance;
        const float LightDistance = 20f;
        const float RangeFactor = 10f;
        const float Gain = 2.2f;
        const float FalloffAtWindow = 0.8f;
        const int CookieSize = 128;
        const int PictureCookieSize = 256;

        static int _rayMask;
        static readonly Vector2[] SamplePoints =
        {
            Vector2.zero, new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f)
        };
        static readonly RaycastHit[] Hits = new RaycastHit[128];

        public sealed class Window
        {
            public readonly List<GlassPane> Panes = new List<GlassPane>();
            public GlassPicture Picture; // set instead of Panes for picture windows
            public Vector3 Center, Normal, U, V;
            public PlaneGrid Grid;
            public Material Glow;
            public Light[] Lights; // R, G, B
            public Texture2D[] Cookies;
            public Vector3 CookieSun;
            public float SunlitTarget;
            public float NextSunCheck;
            public float NextCoverCheck;
            public float Radius;
            public float Sunlit = -1f;
            public float OpenPlus = -1f, OpenMinus = -1f;
            public float LastIntensity, LastBrightness;
            public bool Valid => Picture != null ? Picture.isActiveAndEnabled : Panes.Count > 0 && Panes.All(p => p != null);

        }

        static bool _dirty = true;
        readonly List<Window> _windows = new List<Window>();
        readonly List<Window> _order = new List<Window>();
        float _nextRebuild, _nextResync;

        public static IReadOnlyList<Window> Windows => _instance != null ? _instance._windows : System.Array.Empty<Window>();

        public static void MarkDirty() { _dirty = true; }

        public static void Ensure()
        {
            if (_instance != null || GUIManager_IsHeadless()) return;
            var go = new GameObject("SG_SunGlass");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<SunGlass>();
        }

        static bool GUIManager_IsHeadless() => Jotunn.Managers.GUIManager.IsHeadless();

        void Update()
        {
            try
            {
                if (ZNetScene.instance == null || Player.m_localPlayer == null)
                {
                    // Leaving the world removes lights and glow, and marks the windows for a
                    // rebuild on return.
                    if (_windows.Count > 0) Clear();
                    _dirty = true;
                    return;
                }
                bool broken = false;
                foreach (var w in _windows)
                    if (!w.Valid) { broken = true; break; }
                if ((_dirty && Time.time >= _nextRebuild) || broken)
                {
                    _nextRebuild = Time.time + 0.5f;
                    Rebuild();
                    _dirty = false;
                }
                if (Time.time >= _nextResync)
                {
                    _nextResync = Time.time + 2f;
                    var pp = Player.m_localPlayer.transform.position;
                    foreach (var p in GlassPane.Live)
                        if (p != null && (p.transform.position - pp).sqrMagnitude < 60f * 60f) p.Resync();
                }
                Tick();
            }
            catch (Exception ex)
            {
                ChurchGlassPlugin.Log.LogWarning("Window light: " + ex.Message);
                // After an exception, rebuilding waits 5 s so a persistent fault does not throw
                // every frame.
                _nextRebuild = Time.time + 5f;
            }
        }

        void OnDestroy() { Clear(); }

        void Clear()
        {
            foreach (var w in _windows)
            {
                foreach (var p in w.Panes)
                    if (p != null) p.SetGlow(null);
                // Picture windows go back to their base glow, while panes drop their shared glow.
                if (w.Picture != null) w.Picture.SetGlow(Pictures.BaseGlow(w.Picture.Key));
                Release(w);
            }
            _windows.Clear();
        }

        static void Release(Window w)
        {
            if (w.Lights != null) foreach (var l in w.Lights) if (l != null) Destroy(l.gameObject);
            if (w.Cookies != null) foreach (var t in w.Cookies) if (t != null) Destroy(t);
            if (w.Glow != null) Destroy(w.Glow);
            w.Lights = null; w.Cookies = null; w.Glow = null;
        }

        void Rebuild()
        {
            Clear();
            // Group panes into windows: same big plane (normal parallel, coplanar), touching.
            var live = GlassPane.Live.Where(p => p != null && p.isActiveAndEnabled).ToList();
            int n = live.Count;
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            // Union-find with path halving; each step points a node at its grandparent, so
            // repeated Find calls stay short.
            int Find(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }
            var pos = new Vector3[n]; var fwd = new Vector3[n]; var reach = new float[n];
            for (int i = 0; i < n; i++)
            {
                pos[i] = live[i].transform.position;
                fwd[i] = live[i].transform.forward;
                var g = live[i].Geom;
                // Half the pane diagonal bounds its extent from its center and is used for the
                // touch test.
                reach[i] = 0.5f * Mathf.Sqrt((float)(g.Width * g.Width + g.Height * g.Height));
            }
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    // Normals within about 2.6 degrees of each other, either way round, count as
                    // parallel; opposite-facing panes still join.
                    if (Mathf.Abs(Vector3.Dot(fwd[i], fwd[j])) < 0.999f) continue;
                    var d = pos[j] - pos[i];
                    // Offset along the normal above 2 cm means a different plane, even when the
                    // panes overlap on screen.
                    if (Mathf.Abs(Vector3.Dot(fwd[i], d)) > 0.02f) continue;
                    // Bounding-circle test: centers closer than the sum of half-diagonals plus 5
                    // cm may touch. This is a cheap proxy, so nearby but separate panes can still
                    // merge.
                    if (d.magnitude > (reach[i] + reach[j] + 0.05f)) continue;
                    int ri = Find(i), rj = Find(j);
                    // Linking root to root keeps every earlier union; grouping is read back
                    // through Find afterwards.
                    if (ri != rj) parent[ri] = rj;
                }
            var groups = new Dictionary<int, Window>();
            for (int i = 0; i < n; i++)
            {
                int r = Find(i);
                if (!groups.TryGetValue(r, out var w)) groups[r] = w = new Window();
                w.Panes.Add(live[i]);
            }
            foreach (var w in groups.Values)
            {
                BuildPaneWindow(w);
                _windows.Add(w);
            }
            foreach (var picture in GlassPicture.Live)
            {
                if (picture == null || !picture.isActiveAndEnabled) continue;
                var w = new Window { Picture = picture };
                BuildPictureWindow(w);
                _windows.Add(w);
            }
        }

        static void BuildPaneWindow(Window w)
        {
            var normal = w.Panes[0].transform.forward;
            var center = Vector3.zero;
            foreach (var p in w.Panes) center += p.transform.position;
            center /= w.Panes.Count;
            var v = Vector3.ProjectOnPlane(Vector3.up, normal);
            // Vertical window normals have no projected up, so the pane's own up vector is used
            // instead.
            if (v.sqrMagnitude < 0.01f) v = Vector3.ProjectOnPlane(w.Panes[0].transform.up, normal);
            v.Normalize();
            var u = Vector3.Cross(v, normal).normalized;
            w.Center = center; w.Normal = normal; w.U = u; w.V = v;
            var panes = new List<PlaneGrid.Pane>();
            var out3 = new List<Vector3>();
            foreach (var p in w.Panes)
            {
                p.WorldOutline(out3);
                var pal = Palette.Get(p.ColorId);
                panes.Add(new PlaneGrid.Pane
                {
                    Outline = out3.Select(q => new V2(Vector3.Dot(q - center, u), Vector3.Dot(q - center, v))).ToList(),
                    R = pal.LinR, G = pal.LinG, B = pal.LinB
                });
            }
            w.Grid = PlaneGrid.Build(panes, 0.009f, 160);
            w.Radius = 0.5f * Mathf.Sqrt((float)(w.Grid.W * w.Grid.W + w.Grid.H * w.Grid.H)) * (float)w.Grid.Cell;
            w.Glow = Mats.NewGlow();
            foreach (var p in w.Panes) p.SetGlow(w.Glow);
        }

        static void BuildPictureWindow(Window w)
        {
            var p = w.Picture;
            w.Center = p.GlassCenter;
            w.Normal = p.transform.forward;
            w.U = p.transform.right;
            w.V = p.transform.up;
            w.Grid = p.Grid;
            w.Radius = p.Radius;
            w.Glow = p.NewGlow();
            p.SetGlow(w.Glow);
        }

        void Tick()
        {
            var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            var cam = Utils.GetMainCamera();
            if (sun == null || cam == null) return;

            var eye = cam.transform.position;
            var sunFwd = sun.transform.forward;
            float sunI = sun.enabled && sun.gameObject.activeInHierarchy ? sun.intensity : 0f;
            var amb = RenderSettings.ambientLight;
            float ambI = Mathf.Max(amb.r, Mathf.Max(amb.g, amb.b));
            int budget = Cfg.SunLight.Value ? Cfg.LitWindows.Value : 0;

            _order.Clear();
            _order.AddRange(_windows);
            // Nearest edge first, so the light budget goes to the closest windows. A large window
            // counts as near once its rim is close.
            _order.Sort((a, b) => (Vector3.Distance(eye, a.Center) - a.Radius).CompareTo(Vector3.Distance(eye, b.Center) - b.Radius));

            int active = 0;
            foreach (var w in _order)
            {
                var dist = Vector3.Distance(eye, w.Center) - w.Radius;
                UpdateSunlit(w, sunFwd, dist);
                UpdateCover(w, dist);
                UpdateGlow(w, eye, sunFwd, sunI, sun.color, ambI, amb);

                // A sun nearly edge-on to the glass (dot at most 0.03) gives no light, because the
                // cookie projection degenerates there.
                bool want = sunI > 0.01f && w.Sunlit > 0.01f && Mathf.Abs(Vector3.Dot(sunFwd, w.Normal)) > 0.03f;
                // Only the first budget windows that want light get spotlights; the rest are
                // switched off every frame, so lights move to new windows as the camera moves.
                if (active < budget && dist < 60f && want)
                {
                    active++;
                    UpdateLights(w, sunFwd, sunI, sun.color);
                }
                else SetLights(w, 0f);
            }
            // Shared default glow follows the ambient light.
            Mats.SetGlow(Mats.Glow, Mats.DefaultGlow * (0.4f + 0.6f * Mathf.Clamp01(ambI * 2f)) * Cfg.GlowStrength.Value);
        }

        /// <summary>Restricted occlusion: rays toward the sun from five points across the window.
        /// Any hit that is not glass blocks.</summary>
        static void UpdateSunlit(Window w, Vector3 sunFwd, float distToWindow)
        {
            if (Time.time >= w.NextSunCheck)
            {
                w.NextSunCheck = Time.time + (distToWindow < 40f ? 0.5f : 4f);
                if (_rayMask == 0)
                    _rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                var toSun = -sunFwd;
                int blocked = 0, total = 0;
                foreach (var local in SamplePoints)
                {
                    var pt = w.Center + w.U * (local.x * w.Radius * 0.7f) + w.V * (local.y * w.Radius * 0.7f);
                    total++;
                    // The origin is nudged 5 cm toward the sun so the ray does not start inside
                    // the window's own collider.
                    if (Blocked(pt + toSun * 0.05f, toSun)) blocked++;
                }
                // Five samples give Sunlit steps of 0.2. For example, 2 blocked gives 0.6.
                w.SunlitTarget = 1f - (float)blocked / total;
                // A negative value marks a new window, which snaps to its first target instead of
                // fading in from zero.
                if (w.Sunlit < 0f) w.Sunlit = w.SunlitTarget;
            }
            // Fades at 0.8 per second, so a full swing from lit to dark takes about 1.25 s.
            w.Sunlit = Mathf.MoveTowards(w.Sunlit, w.SunlitTarget, Time.deltaTime * 0.8f);
        }

        static bool Blocked(Vector3 from, Vector3 dir)
        {
            int count = Physics.RaycastNonAlloc(from, dir, Hits, 400f, _rayMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var c = Hits[i].collider;
                // Hits on glass or picture colliders are skipped, so stacked windows do not shadow
                // each other.
                if (c == null || c.GetComponentInParent<GlassPane>() != null || c.GetComponentInParent<GlassPicture>() != null) continue;
                return true;
            }
            return false;
        }

        static void UpdateCover(Window w, float dist)
        {
            // OpenPlus below zero means cover was never measured, which forces the first check
            // right away.
            if (Time.time < w.NextCoverCheck && w.OpenPlus >= 0f) return;
            // Adding random jitter spreads cover queries for many windows over different frames.
            w.NextCoverCheck = Time.time + (dist < 40f ? 8f : 30f) + UnityEngine.Random.value;
            Cover.GetCoverForPoint(w.Center + w.Normal * 0.6f, out float a, out bool ra);
            Cover.GetCoverForPoint(w.Center - w.Normal * 0.6f, out float b, out bool rb);
            w.OpenPlus = Openness(a, ra);
            w.OpenMinus = Openness(b, rb);
        }

        static float Openness(float cover, bool roof)
        {
            // A roof scales openness by 0.6, and the 1.4 boost lets partial cover still reach 1.
            // For example, cover 0.2 with no roof gives 0.8 × 1.4 = 1.12, clamped to 1.
            return Mathf.Clamp01((1f - cover) * (roof ? 0.6f : 1f) * 1.4f);
        }

        static void UpdateGlow(Window w, Vector3 eye, Vector3 sunFwd, float sunI, Color sunCol, float ambI, Color amb)
        {
            if (w.Glow == null) return;
            // Side is +1 when the camera is on the normal's side; the far side's openness and sun
            // then drive the glow.
            float side = Vector3.Dot(eye - w.Center, w.Normal) >= 0f ? 1f : -1f;
            // Looking through the glass from the camera's side: light comes from the far side.
            var view = -side * w.Normal;
            float open = side > 0 ? w.OpenMinus : w.OpenPlus;
            float sun = Mathf.Max(0f, Vector3.Dot(-sunFwd, view)) * sunI * Mathf.Max(0f, w.Sunlit);
            var glow = sunCol * (sun * 0.32f) + amb * (open * 0.9f) + new Color(0.03f, 0.03f, 0.035f);
            glow *= Cfg.GlowStrength.Value;
            glow.a = 1f;
            // Each channel is capped at 1.2 so a bright sun does not blow out the glass material.
            Mats.SetGlow(w.Glow, new Color(Mathf.Min(glow.r, 1.2f), Mathf.Min(glow.g, 1.2f), Mathf.Min(glow.b, 1.2f), 1f));
        }

        static void UpdateLights(Window w, Vector3 sunFwd, float sunI, Color sunCol)
        {
            if (w.Lights == null) CreateLights(w);
            // A near-vertical sun would make Vector3.up parallel to the look direction, so forward
            // is used as the up hint instead.
            var rot = Quaternion.LookRotation(sunFwd, Mathf.Abs(sunFwd.y) > 0.98f ? Vector3.forward : Vector3.up);
            // The light sits 20 units back along the sun ray, so the cone passes through the
            // window toward the interior.
            var pos = w.Center - sunFwd * LightDistance;
            // Cookies are recut only after the sun has moved more than 0.6 degrees, since each cut
            // samples every texel on the CPU.
            if (w.Cookies == null || Vector3.Angle(w.CookieSun, sunFwd) > 0.6f)
            {
                CutCookies(w, pos, rot);
                w.CookieSun = sunFwd;
            }
            // Night still leaves a little moonlight filtering through.
            float night = EnvMan.IsNight() ? 0.5f : 1f;
            // Divides by FalloffAtWindow so the brightness after the spot falloff matches the
            // target. For example, sunI 1 with strength 1 gives 2.2 / 0.8 = 2.75.
            float intensity = sunI * Gain * night * Mathf.Clamp01(w.Sunlit) * Cfg.LightStrength.Value / FalloffAtWindow;
            for (int ch = 0; ch < 3; ch++)
            {
                var l = w.Lights[ch];
                l.transform.SetPositionAndRotation(pos, rot);
                // Each light carries one color channel with its own cookie, so the three additive
                // spots rebuild the pane colors.
                l.color = ch == 0 ? new Color(sunCol.r, 0, 0) : ch == 1 ? new Color(0, sunCol.g, 0) : new Color(0, 0, sunCol.b);
                l.intensity = intensity;
                l.cookie = w.Cookies[ch];
                if (!l.enabled) l.enabled = true;
            }
            w.LastIntensity = intensity;
            w.LastBrightness = intensity * Mathf.Max(sunCol.r, Mathf.Max(sunCol.g, sunCol.b));
        }

        static void SetLights(Window w, float intensity)
        {
            w.LastIntensity = intensity;
            w.LastBrightness = 0f;
            if (w.Lights == null) return;
            foreach (var l in w.Lights) if (l != null && l.enabled) l.enabled = false;
        }

        static void CreateLights(Window w)
        {
            w.Lights = new Light[3];
            for (int ch = 0; ch < 3; ch++)
            {
                var go = new GameObject("SG_WindowLight_" + "RGB"[ch]);
                DontDestroyOnLoad(go);
                var l = go.AddComponent<Light>();
                l.type = LightType.Spot;
                l.range = 200f;
                l.shadows = LightShadows.None;
                // ForcePixel keeps the cookie per pixel; vertex lighting would drop the pattern.
                l.renderMode = LightRenderMode.ForcePixel;
                l.enabled = false;
                w.Lights[ch] = l;
            }
        }

        /// <summary>Per-channel cookie covering exactly the window plane from the light position:
        /// wholly 0 in the frame, pane coverage in the window.</summary>
        static void CutCookies(Window w, Vector3 pos, Quaternion rot)
        {
            int size = w.Picture != null ? PictureCookieSize : CookieSize;
            var invRot = Quaternion.Inverse(rot);
            var grid = w.Grid;
            // Square cookie: spot angle just wide enough to cover all four grid corners.
            float s = 0.01f;
            for (int c = 0; c < 4; c++)
            {
                double pu = (c & 1) == 0 ? grid.MinU : grid.MinU + grid.W * grid.Cell;
                double pv = (c & 2) == 0 ? grid.MinV : grid.MinV + grid.H * grid.Cell;
                var world = w.Center + w.U * (float)pu + w.V * (float)pv;
                var d = invRot * (world - pos);
                if (d.z > 0.1f) s = Mathf.Max(s, Mathf.Abs(d.x / d.z), Mathf.Abs(d.y / d.z));
            }
            // A 4% margin keeps the grid corners inside the cone despite bilinear edge filtering.
            s *= 1.04f;
            float spot = 2f * Mathf.Atan(s) * Mathf.Rad2Deg;
            foreach (var l in w.Lights) l.spotAngle = Mathf.Clamp(spot, 0.5f, 170f);
            // Textures are reused unless the size changes, so recutting does not reallocate them.
            if (w.Cookies == null || w.Cookies[0] == null || w.Cookies[0].width != size)
            {
                w.Cookies = new Texture2D[3];
                for (int c = 0; c < 3; c++)
                {
                    w.Cookies[c] = new Texture2D(size, size, TextureFormat.Alpha8, false)
                    {
                        name = "SG_Cookie_" + "RGB"[c],
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear
                    };
                }
            }
            var r = new byte[size * size]; var g = new byte[size * size]; var bl = new byte[size * size];
            float pn = Vector3.Dot(rot * Vector3.forward, w.Normal);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Border texels stay 0 so the clamped cookie never smears window color outside
                    // the cone; the frame edge is always dark.
                    if (x == 0 || y == 0 || x == size - 1 || y == size - 1) continue;
                    var dir = new Vector3(((x + 0.5f) / size * 2f - 1f) * s, ((y + 0.5f) / size * 2f - 1f) * s, 1f);
                    var dw = rot * dir;
                    float denom = Vector3.Dot(dw, w.Normal);
                    // Rays parallel to the plane, or a light axis lying in the plane, have no
                    // usable intersection; those texels stay 0.
                    if (Mathf.Abs(denom) < 0.0001f || Mathf.Abs(pn) < 0.0001f) continue;
                    float t = Vector3.Dot(w.Center - pos, w.Normal) / denom;
                    // Intersections behind the light are dropped.
                    if (t <= 0f) continue;
                    var hit = pos + dw * t - w.Center;
                    w.Grid.Sample(Vector3.Dot(hit, w.U), Vector3.Dot(hit, w.V), out float cr, out float cg, out float cb);
                    int i = y * size + x;
                    r[i] = (byte)(Mathf.Clamp01(cr) * 255f);
                    g[i] = (byte)(Mathf.Clamp01(cg) * 255f);
                    bl[i] = (byte)(Mathf.Clamp01(cb) * 255f);
                }
            w.Cookies[0].LoadRawTextureData(r); w.Cookies[1].LoadRawTextureData(g); w.Cookies[2].LoadRawTextureData(bl);
            foreach (var tex in w.Cookies) tex.Apply(false, false);
        }
    }
}

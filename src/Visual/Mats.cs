/*
 * Builds the shared window materials once and keeps them in static fields. Init must run before
 * the fields are read. It finds two built-in particle shaders and clones materials from game
 * prefabs looked up through Jotunn's PrefabManager. It also generates a grayscale glass texture,
 * which becomes the main texture of the multiply and glow materials. If a required asset is
 * missing or a step throws, Fallbacks fills only the fields that are still null and leaves Ready
 * false, so a later Init call can try again. NewGlow hands out per-window copies of Glow, and
 * SetGlow sets their tint.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ChurchGlass.Visual
{
    internal static class Mats
    {
        public static Material Multiply;   // SG_GlassMultiply — antique glass panes
        public static Material Glow;       // SG_GlassGlow     — glowing windows
        public static Material Shine;      // SG_GlassShine    — plain pale window panes
        public static Material Lead;       // SG_Lead          — dark matte came strips
        public static Material Frame;      // SG_Frame         — stone frames

        public static Texture2D GlassTex;  // 128x128 antique-glass texture
        /// <summary>
        /// Set only after every material has been built from game assets; it stays false after
        /// fallbacks so Init can be retried.
        /// </summary>
        public static bool Ready { get; private set; }

        /// <summary>
        /// Property IDs are looked up once so later SetFloat and SetColor calls skip the string
        /// lookup.
        /// </summary>
        private static readonly int TintColor    = Shader.PropertyToID("_TintColor");
        private static readonly int InvFade      = Shader.PropertyToID("_InvFade");
        private static readonly int Glossiness   = Shader.PropertyToID("_Glossiness");
        private static readonly int Metallic     = Shader.PropertyToID("_Metallic");
        private static readonly int MainTex      = Shader.PropertyToID("_MainTex");
        private static readonly int BumpScale    = Shader.PropertyToID("_BumpScale");
        private static readonly int ValueNoise   = Shader.PropertyToID("_ValueNoise");
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>The default window glow colour.</summary>
        public static readonly Color DefaultGlow = new Color(0.22f, 0.22f, 0.22f, 1f);

        public static void Init()
        {
            if (Ready) return;
            try
            {
                // Kept across retries: a failed attempt never clears it, so the texture is
                // generated at most once.
                if (GlassTex == null) GlassTex = MakeGlassTexture();

                // Resources.FindObjectsOfTypeAll only returns shaders that are already loaded, so
                // an early call may find neither particle shader.
                var shaders = Resources.FindObjectsOfTypeAll<Shader>();
                var mulShader = shaders.FirstOrDefault(s => s.name == "Legacy Shaders/Particles/Multiply");
                var addShader = shaders.FirstOrDefault(s => s.name == "Legacy Shaders/Particles/Additive");

                var crystal = FindMat("crystal_wall_1x1", "crystal_window");          // clear crystal window glass
                // The second prefab is tried only when the first yields no matching material.
                var ironFrame = FindMat("iron_grate", "metalwall") ?? FindMat("IronNails", "ironnails");
                // Not part of the required check below; when null, Frame later reuses Lead.
                var stoneFrame = FindMat("stone_wall_1x1", "stone_mat");

                if (mulShader == null || addShader == null || crystal == null || ironFrame == null)
                {
                    ChurchGlassPlugin.Log.LogWarning($"Glass materials not found yet (multiply {mulShader != null}, additive {addShader != null}, crystal {crystal != null}, iron {ironFrame != null}).");
                    Fallbacks();
                    return;
                }

                // Antique panes: multiply-blended particle shader with the noise texture.
                Multiply = new Material(mulShader)
                {
                    name = "SG_GlassMultiply",
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                    mainTexture = GlassTex,
                };
                if (Multiply.HasProperty(InvFade)) Multiply.SetFloat(InvFade, 3f);

                // Glowing windows: additive particle shader, tinted.
                Glow = new Material(addShader)
                {
                    name = "SG_GlassGlow",
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                    mainTexture = GlassTex,
                };
                // Per-window copies from NewGlow start at this tint until SetGlow changes it.
                Glow.SetColor(TintColor, DefaultGlow);
                if (Glow.HasProperty(InvFade)) Glow.SetFloat(InvFade, 3f);

                // Plain pale-glass pane: the crystal's glass material with its texture
                // removed, so it keeps the crystal's smooth sheen.
                Shine = new Material(crystal)
                {
                    name = "SG_GlassShine",
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                };
                Shine.SetTexture(MainTex, null);
                Shine.color = new Color(0.92f, 0.95f, 1f, 0.06f);
                SetF(Shine, Glossiness, 0.92f);
                SetF(Shine, Metallic, 0f);
                SetF(Shine, BumpScale, 0.25f);
                // Clears any emission the crystal material carried, so the plain pane does not
                // glow.
                if (Shine.HasProperty(EmissionColor)) Shine.SetColor(EmissionColor, Color.black);

                // Lead came: dark metal.
                Lead = new Material(ironFrame)
                {
                    name = "SG_Lead",
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                };
                Lead.color = new Color(0.30f, 0.30f, 0.32f);
                SetF(Lead, Metallic, 0.6f);
                SetF(Lead, Glossiness, 0.35f);
                if (Lead.HasProperty(ValueNoise)) Lead.SetFloat(ValueNoise, 0f);

                // Framing stone: the stone wall material, plain.
                Frame = stoneFrame != null
                    ? new Material(stoneFrame) { name = "SG_Frame", hideFlags = HideFlags.DontUnloadUnusedAsset }
                    : Lead;

                Ready = true;
            }
            catch (Exception e)
            {
                // Fields built before the exception are kept, because Fallbacks only replaces
                // nulls.
                ChurchGlassPlugin.Log.LogWarning("Building glass materials failed: " + e.Message);
                Fallbacks();
            }
        }

        /// <summary>Extra glow windows get their own instance so each can carry its own colour.</summary>
        public static Material NewGlow()
        {
            // Returns null if no Glow exists yet. Copying lets each window hold its own tint
            // without affecting the others.
            return Glow == null
                ? null
                : new Material(Glow) { name = "SG_GlassGlow_Window", hideFlags = HideFlags.DontUnloadUnusedAsset };
        }

        public static void SetGlow(Material m, Color c)
        {
            // A material without _TintColor is left unchanged.
            if (m != null && m.HasProperty(TintColor)) m.SetColor(TintColor, c);
        }

        private static void Fallbacks()
        {
            var basic = Shader.Find("Sprites/Default") ?? Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (basic == null) return;           // headless / shaderless: stay null, never throw
            // One fallback instance is shared by Multiply, Glow and Shine.
            if (Multiply == null) Multiply = new Material(basic) { name = "SG_Fallback", color = new Color(1f, 1f, 1f, 0.4f) };
            if (Glow == null) Glow = Multiply;
            if (Shine == null) Shine = Multiply;
            if (Lead == null) Lead = new Material(basic) { color = new Color(0.2f, 0.2f, 0.22f) };
            if (Frame == null) Frame = Lead;
        }

        private static Material FindMat(string prefabName, string matName)
        {
            GameObject go = null;
            // A lookup that throws is treated like a missing prefab.
            try { go = PrefabManager.Instance.GetPrefab(prefabName); }
            catch (Exception) { }
            if (go == null) return null;
            // Passing true includes inactive child renderers.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                foreach (var m in r.sharedMaterials)
                    if (m != null && (m.name == matName || m.name.StartsWith(matName + " ", StringComparison.Ordinal))) return m;
            }
            return null;
        }

        private static void SetF(Material m, int id, float v)
        {
            if (m != null && m.HasProperty(id)) m.SetFloat(id, v);
        }

        /// <summary>
        /// Antique cathedral glass, computed once: a 128x128 grayscale wavy field
        /// with 26 baked bubble rings, mip-mapped and trilinear-filtered.
        /// </summary>
        private static Texture2D MakeGlassTexture()
        {
            const int S = 128;
            var rnd = new System.Random(1271);      // deterministic: same window, same glass
            var px = new Color32[S * S];
            // The phases are drawn before the bubble positions, so the whole texture comes from
            // one fixed random sequence.
            var phase = new double[8];
            for (int i = 0; i < phase.Length; i++)
                phase[i] = rnd.NextDouble() * Math.PI * 2;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // u and v run from 0 to 2π across the tile, and every sine uses whole
                    // frequencies, so opposite edges meet and the texture repeats without seams.
                    double u = x * 2 * Math.PI / S, v = y * 2 * Math.PI / S;
                    double waves = 0.50 * Math.Sin(u + 2 * v + phase[0]) + 0.35 * Math.Sin(3 * u - v + phase[1])
                                 + 0.25 * Math.Sin(2 * u + 5 * v + phase[2]);
                    double ripple = 0.18 * Math.Sin(7 * u + 0.5 * Math.Sin(v + phase[3]) * 3 + phase[4])
                                  + 0.10 * Math.Sin(13 * u + phase[5]);
                    // waves stays within ±1.1 and ripple within ±0.28, so g lies between about
                    // 0.884 and 0.976, which gives bytes of roughly 225 to 248.
                    double g = 0.93 + 0.035 * waves + 0.025 * ripple;
                    px[y * S + x] = Gray(g);
                }
            for (int b = 0; b < 26; b++)            // baked bubble rings
            {
                int cx = rnd.Next(S), cy = rnd.Next(S);
                // The ring radius is between 0.8 and 2.4, so rr + 0.6 never exceeds 3, the reach
                // of the 7x7 loop below.
                double rr = 0.8 + rnd.NextDouble() * 1.6;
                for (int dy = -3; dy <= 3; dy++)
                    for (int dx = -3; dx <= 3; dx++)
                    {
                        double d = Math.Sqrt(dx * dx + dy * dy);
                        if (d > rr + 0.6) continue;
                        // Adding S before the modulo keeps the indices positive, so a bubble near
                        // an edge continues on the opposite side, matching Repeat wrapping.
                        int idx = ((cy + dy + S) % S) * S + (cx + dx + S) % S;
                        // Pixels within 0.6 of the ring radius are darkened to 0.82, and pixels
                        // inside it are set to white. With rr = 1.5, the centre (d = 0) becomes
                        // 1.0, d = 1, √2 and 2 become 0.82, and d = √5 ≈ 2.24 is skipped.
                        double shade = Math.Abs(d - rr) < 0.6 ? 0.82 : 1.0;
                        px[idx] = Gray(shade);
                    }
            }
            var t = new Texture2D(S, S, TextureFormat.RGBA32, true) { name = "SG_AntiqueGlass" };
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            t.SetPixels32(px);
            // Rebuilds the mip chain from the new pixels and keeps the texture readable.
            t.Apply(true, false);
            return t;
        }

        private static Color32 Gray(double v)
        {
            // Clamps before the cast so out-of-range values cannot wrap around. For example, 0.82
            // × 255 = 209.1 becomes 209.
            byte b = (byte)Math.Max(0, Math.Min(255, v * 255));
            return new Color32(b, b, b, 255);       // the shader reads rgb as brightness
        }
    }
}

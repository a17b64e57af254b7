using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ChurchGlass.Visual
{
    /// <summary>Game materials resolved at runtime.</summary>
    internal static class Mats
    {
        private static readonly int TintColor = Shader.PropertyToID("_TintColor");
        private static readonly int InvFade = Shader.PropertyToID("_InvFade");
        private static readonly int Glossiness = Shader.PropertyToID("_Glossiness");
        private static readonly int Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int BumpScale = Shader.PropertyToID("_BumpScale");
        private static readonly int ValueNoise = Shader.PropertyToID("_ValueNoise");
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        public static readonly Color DefaultGlow = new Color(0.22f, 0.22f, 0.22f, 1f);

        public static Material Multiply;
        public static Material Glow;
        public static Material Shine;
        public static Material Lead;
        public static Material Frame;
        public static Texture2D GlassTex;

        public static bool Ready { get; private set; }

        public static void Init()
        {
            // Init runs again until every material resolves; once Ready is set it returns at once,
            // so later calls never rebuild or replace the shared materials.
            if (Ready)
            {
                return;
            }

            try
            {
                // The texture is kept across failed attempts, so a retry after a fallback reuses
                // it instead of building a second copy.
                if (GlassTex == null)
                {
                    GlassTex = MakeGlassTexture();
                }

                // Shaders are looked up among loaded objects by name; until the game has loaded
                // them these lookups return null and the fallback path runs.
                Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
                Shader multiply = all.FirstOrDefault(s => s.name == "Legacy Shaders/Particles/Multiply");
                Shader add = all.FirstOrDefault(s => s.name == "Legacy Shaders/Particles/Additive");
                Material crystal = FindMat("crystal_wall_1x1", "crystal_window");
                // If neither the grate nor the metal wall material is found, the nail material is
                // tried before giving up.
                Material iron = FindMat("iron_grate", "metalwall") ?? FindMat("IronNails", "ironnails");
                Material stone = FindMat("stone_wall_1x1", "stone_mat");

                // The stone material is optional: without it Frame shares Lead, so only these four
                // block a full build.
                if (multiply == null || add == null || crystal == null || iron == null)
                {
                    ChurchGlassPlugin.Log.LogWarning(
                        "Glass materials not found yet (multiply " + (multiply != null) + ", additive " +
                        (add != null) + ", crystal " + (crystal != null) + ", iron " + (iron != null) +
                        ").");
                    // Fallbacks fills only fields that are still null, and Ready stays false so
                    // the next Init call tries the real materials again.
                    Fallbacks();
                    return;
                }

                Multiply = new Material(multiply)
                {
                    name = "SG_GlassMultiply",
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                    mainTexture = GlassTex
                };
                // Not every particle shader exposes the soft-particle fade, so it is set only
                // where present.
                if (Multiply.HasProperty(InvFade))
                {
                    Multiply.SetFloat(InvFade, 3f);
                }

                Glow = new Material(add)
                {
                    name = "SG_GlassGlow",
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                    mainTexture = GlassTex
                };
                // Glow starts at a dim grey so additive light stays faint; NewGlow copies this
                // tint into each window's material.
                Glow.SetColor(TintColor, DefaultGlow);
                if (Glow.HasProperty(InvFade))
                {
                    Glow.SetFloat(InvFade, 3f);
                }

                Shine = new Material(crystal)
                {
                    name = "SG_GlassShine",
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                // The crystal's own texture is cleared so only the near-clear tint, gloss and bump
                // remain as a faint sheen.
                Shine.SetTexture(MainTex, null);
                // Alpha 0.06 keeps the sheen almost invisible and lets the colored glass show
                // through.
                Shine.color = new Color(0.92f, 0.95f, 1f, 0.06f);
                SetF(Shine, Glossiness, 0.92f);
                SetF(Shine, Metallic, 0f);
                SetF(Shine, BumpScale, 0.25f);
                if (Shine.HasProperty(EmissionColor))
                {
                    // A black emission stops the crystal base from glowing on its own.
                    Shine.SetColor(EmissionColor, Color.black);
                }

                Lead = new Material(iron)
                {
                    name = "SG_Lead",
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                Lead.color = new Color(0.30f, 0.30f, 0.32f);
                SetF(Lead, Metallic, 0.6f);
                SetF(Lead, Glossiness, 0.35f);
                // ValueNoise is zeroed where present so the grey lead tint is not broken up by the
                // game's noise.
                if (Lead.HasProperty(ValueNoise))
                {
                    Lead.SetFloat(ValueNoise, 0f);
                }

                // Frame and Lead may be the same object, so a change to one of them can reach
                // both.
                Frame = stone != null
                    ? new Material(stone)
                      {
                          name = "SG_Frame",
                          hideFlags = HideFlags.DontUnloadUnusedAsset
                      }
                    : Lead;

                Ready = true;
            }
            catch (Exception e)
            {
                // Any exception falls back to basic materials; Ready stays false, so a later call
                // can retry.
                ChurchGlassPlugin.Log.LogWarning("Building glass materials failed: " + e.Message);
                Fallbacks();
            }
        }

        /// <summary>Fresh glow material with the default tint (per window, so glow is switchable).</summary>
        public static Material NewGlow()
        {
            // Returns null until Glow exists; each call makes a separate copy, so one window's
            // tint never changes another's.
            return Glow == null
                ? null
                : new Material(Glow) { name = "SG_GlassGlow_Window", hideFlags = HideFlags.DontUnloadUnusedAsset };
        }

        public static void SetGlow(Material m, Color c)
        {
            // SetGlow does nothing on a null material or on fallback shaders without a tint
            // property.
            if (m != null && m.HasProperty(TintColor))
            {
                m.SetColor(TintColor, c);
            }
        }

        private static void Fallbacks()
        {
            // If no fallback shader exists either, the fields stay null and callers must allow for
            // that.
            Shader fb = Shader.Find("Sprites/Default") ?? Shader.Find("Standard") ??
                        Shader.Find("Legacy Shaders/Diffuse");
            if (fb == null)
            {
                return;
            }

            if (Multiply == null)
            {
                Multiply = new Material(fb) { name = "SG_Fallback", color = new Color(1f, 1f, 1f, 0.4f) };
            }

            if (Glow == null)
            {
                // In fallback, Glow and Shine share the Multiply object, so writing to one changes
                // all three.
                Glow = Multiply;
            }

            if (Shine == null)
            {
                Shine = Multiply;
            }

            if (Lead == null)
            {
                Lead = new Material(fb) { color = new Color(0.2f, 0.2f, 0.22f) };
            }

            if (Frame == null)
            {
                Frame = Lead;
            }
        }

        private static Material FindMat(string prefabName, string matName)
        {
            GameObject prefab = null;
            try
            {
                // GetPrefab may throw or return null for unknown names; both cases end in a null
                // result.
                prefab = PrefabManager.Instance.GetPrefab(prefabName);
            }
            catch (Exception)
            {
                // not defined
            }

            if (prefab == null)
            {
                return null;
            }

            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                foreach (Material m in r.sharedMaterials)
                {
                    // Instanced materials get a suffix after a space, so "name" and "name
                    // (Instance)" both match, but "name2" does not.
                    if (m != null && (m.name == matName || m.name.StartsWith(matName + " ",
                                                              System.StringComparison.Ordinal)))
                    {
                        return m;
                    }
                }
            }

            return null;
        }

        private static void SetF(Material m, int id, float v)
        {
            if (m != null && m.HasProperty(id))
            {
                m.SetFloat(id, v);
            }
        }

        /// <summary>
        /// Antique glass texture: three overlapping slow wave bands give a
        /// smooth uneven thickness, plus scattered bubbles.
        /// </summary>
        private static Texture2D MakeGlassTexture()
        {
            const int N = 128;
            // A fixed seed makes every session build the same texture, phases and bubble spots
            // included.
            System.Random rnd = new System.Random(1271);
            Color32[] px = new Color32[N * N];

            double[] phase = new double[8];
            for (int i = 0; i < phase.Length; i++)
            {
                phase[i] = rnd.NextDouble() * Math.PI * 2;
            }

            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    // wrap coordinates to whole waves so the texture tiles seamlessly
                    double tx = x * 2 * Math.PI / N;
                    double ty = y * 2 * Math.PI / N;
                    // slow large-scale thickness field: smooth, broad gradients
                    double field = 0.50 * Math.Sin(tx + 2.0 * ty + phase[0]) +
                                   0.35 * Math.Sin(3.0 * tx - ty + phase[1]) +
                                   0.25 * Math.Sin(2.0 * tx + 5.0 * ty + phase[2]);
                    // finer wash with its own frequencies breaks up the big bands
                    double fine = 0.18 * Math.Sin(7.0 * tx + 0.5 * Math.Sin(ty + phase[3]) * 3.0 + phase[4]) +
                                  0.10 * Math.Sin(13.0 * tx + phase[5]);
                    // Brightness stays near 0.93: the field spans at most ±1.1 and the wash ±0.28,
                    // so v ranges about 0.885 to 0.975.
                    double v = 0.93 + 0.035 * field + 0.025 * fine;
                    px[y * N + x] = Gray(v);
                }
            }

            // subtle bubbles: tiny rings scattered across the pane
            for (int i = 0; i < 26; i++)
            {
                int cx = rnd.Next(N);
                int cy = rnd.Next(N);
                // Ring radius is 0.8 to 2.4 pixels, so with the 0.6 margin every ring fits the 7×7
                // loop.
                double r = 0.8 + rnd.NextDouble() * 1.6;
                for (int dy = -3; dy <= 3; dy++)
                {
                    for (int dx = -3; dx <= 3; dx++)
                    {
                        double dist = Math.Sqrt(dx * dx + dy * dy);
                        if (dist > r + 0.6)
                        {
                            continue;
                        }

                        // Adding N before the modulo keeps negative offsets at the left or top
                        // edge wrapping to the far side.
                        int xx = (cx + dx + N) % N;
                        int yy = (cy + dy + N) % N;
                        // Pixels within 0.6 of the radius form a darker 0.82 rim; the centre is
                        // written as plain 1.0.
                        double bump = Math.Abs(dist - r) < 0.6 ? 0.82 : 1.0;
                        px[yy * N + xx] = Gray(bump);
                    }
                }
            }

            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "SG_AntiqueGlass" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            tex.SetPixels32(px);
            // Mipmaps are built for trilinear filtering and the pixels stay readable on the CPU.
            tex.Apply(true, false);
            return tex;
        }

        private static Color32 Gray(double v)
        {
            // Values are clamped to 0..1 before the byte cast so an overshoot cannot wrap around.
            byte b = (byte)Math.Max(0, Math.Min(255, v * 255));
            return new Color32(b, b, b, 255);
        }
    }
}

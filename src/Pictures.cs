/*
 * Registers stained-glass picture windows as buildable hammer pieces. For each spec, Register
 * loads a texture and a lead-line file, makes per-picture copies of the shared materials, builds
 * an inactive model of glass, shadow, lead and frame, and grafts it onto a clone of a vanilla
 * crystal wall. Per-picture data lives in a static dictionary that only Register fills, so the key
 * lookups give fallbacks or null for pictures never registered. ApplyConfig later pushes station,
 * health and recipe settings onto the built prefabs. GridOf lazily builds a colour grid from the
 * texture, with cells under the lead left dark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using ChurchGlass.Core;
using ChurchGlass.Gameplay;
using ChurchGlass.Visual;

namespace ChurchGlass
{
    public static class Pictures
    {
        /// <summary>
        /// The vanilla piece every picture window is cloned from.
        /// </summary>
        private const string BasePrefab = "crystal_wall_1x1";
        /// <summary>
        /// Half the width of a lead came; it also sets how far each lead segment runs past its
        /// ends.
        /// </summary>
        private const float LeadHalf = 0.011f;

        /// <summary>
        /// Keyed by spec key; a second Register with the same key replaces the earlier entry.
        /// </summary>
        private static readonly Dictionary<string, Data> ByKey = new Dictionary<string, Data>();

        /// <summary>
        /// Grid stays null until GridOf first asks for it.
        /// </summary>
        private sealed class Data
        {
            public PictureSpec Spec;
            public Texture2D Texture;
            public Material Multiply;
            public Material Glow;
            public List<List<V2>> Lead;
            public PlaneGrid Grid;
        }

        public static PictureSpec SpecOf(string key)
        {
            Data d;
            // A null key is looked up as the empty string, since Dictionary throws on a null key;
            // an unknown key gets the first spec in PictureSpec.All.
            return ByKey.TryGetValue(key ?? "", out d) ? d.Spec : PictureSpec.All[0];
        }

        public static PlaneGrid GridOf(string key)
        {
            Data d;
            if (!ByKey.TryGetValue(key ?? "", out d)) return null;
            // Built once and cached on the entry, so only the first call pays for sampling the
            // texture.
            if (d.Grid == null) d.Grid = BuildGrid(d);
            return d.Grid;
        }

        /// The pane's glow material, or the shared one for an unknown key.
        public static Material BaseGlow(string key)
        {
            Data d;
            return ByKey.TryGetValue(key ?? "", out d) ? d.Glow : Mats.Glow;
        }

        /// A fresh glow material for a panel to tint for itself.
        public static Material NewGlow(string key)
        {
            Material basis;
            Data d;
            basis = ByKey.TryGetValue(key ?? "", out d) ? d.Glow : Mats.Glow;
            // d.Glow is null when Mats.Glow was null at registration, so this can return null even
            // for a known key.
            if (basis == null) return null;
            // The copy belongs to the caller; DontUnloadUnusedAsset keeps an unused-asset sweep
            // from unloading it.
            return new Material(basis) { name = "SG_PictureGlow_" + key, hideFlags = HideFlags.DontUnloadUnusedAsset };
        }

        public static GameObject Register(PictureSpec spec)
        {
            string textureFile = ChurchGlassPlugin.AssetPath(spec.Texture);
            string leadFile = ChurchGlassPlugin.AssetPath(spec.LeadFile);
            // Without both files nothing is registered and the key stays unknown to every lookup.
            if (!File.Exists(textureFile) || !File.Exists(leadFile))
            {
                ChurchGlassPlugin.Log.LogWarning("Picture '" + spec.Key + "' left out: "
                    + spec.Texture + " or " + spec.LeadFile + " missing.");
                return null;
            }

            Data d = new Data { Spec = spec, Lead = PictureSpec.ReadLead(leadFile) };

            // The 2×2 size is a placeholder that LoadImage replaces with the image's own size; the
            // true flag gives it a mip chain.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = "SG_Picture_" + spec.Key
            };
            // Failing here returns before ByKey is set, so the key stays unknown.
            if (!AssetUtils.LoadImage(tex, File.ReadAllBytes(textureFile)))
            {
                ChurchGlassPlugin.Log.LogWarning("Picture '" + spec.Key + "': texture could not be read.");
                return null;
            }
            // Clamp stops edge UVs from wrapping onto the opposite side; trilinear filtering with
            // anisotropy uses the mips on panes seen at an angle.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            d.Texture = tex;
            // Each copy is made only if its shared material exists; otherwise the field stays null
            // and the glass renderer gets a null slot.
            if (Mats.Multiply != null)
                d.Multiply = new Material(Mats.Multiply)
                {
                    name = "SG_PictureMultiply_" + spec.Key,
                    mainTexture = tex,
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
            if (Mats.Glow != null)
                d.Glow = new Material(Mats.Glow)
                {
                    name = "SG_PictureGlow_" + spec.Key,
                    mainTexture = tex,
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
            // Stored before the clone below, so the key is known even if cloning fails and null is
            // returned.
            ByKey[spec.Key] = d;

            GameObject model = Model(d);
            // On a headless server no icon is painted.
            Sprite icon = GUIManager.IsHeadless() ? null : IconPainter.Picture(spec, tex);

            PieceConfig pc = new PieceConfig
            {
                Name = "$" + spec.Prefab,
                Description = "$" + spec.Prefab + "_desc",
                PieceTable = "Hammer",
                Category = Pieces.PictureCategory,
                CraftingStation = (Cfg.StationPictures.Value ?? "").Trim(),
                Icon = icon
            };
            // Each merged pair is an item name and an amount; recover lets the materials come back
            // when the piece is removed.
            foreach (var r in Palette.Merge(Recipe(spec)))
                pc.AddRequirement(new RequirementConfig(r.Item1, r.Item2, 0, true));

            CustomPiece piece = new CustomPiece(spec.Prefab, BasePrefab, pc);
            if (piece.PiecePrefab == null)
            {
                ChurchGlassPlugin.Log.LogError("Cloning " + BasePrefab + " failed; no " + spec.Prefab + ".");
                // The model was never parented, so it is destroyed here.
                UnityEngine.Object.Destroy(model);
                return null;
            }
            GameObject prefab = piece.PiecePrefab;
            Pieces.Strip(prefab);
            // False keeps the model's local position, rotation and scale relative to the prefab.
            model.transform.SetParent(prefab.transform, false);
            // Model builds the root inactive; it is only switched on once it sits under the
            // prefab.
            model.SetActive(true);
            Pieces.SetLayer(model, prefab.layer);

            // A convex prism around the frame outline, so a click on the window comes back to this piece.
            MeshCollider col = prefab.AddComponent<MeshCollider>();
            col.sharedMesh = PaneMesh.Prism(spec.FrameOutline(), 0.1f, "SG_PictureCol_" + spec.Key);
            col.convex = true;

            Pieces.AddSnapPoints(prefab, SnapPoints(spec), 0f);
            Pieces.SetupWear(prefab, model, Cfg.PictureHealth.Value);
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt != null) wnt.m_materialType = WearNTear.MaterialType.Stone;

            Piece bp = prefab.GetComponent<Piece>();
            bp.m_canRotate = true;
            bp.m_allowRotatedOverlap = false;
            bp.m_groundOnly = false;
            bp.m_allowedInDungeons = false;
            // A blank setting means the piece needs no crafting station.
            if (string.IsNullOrWhiteSpace(Cfg.StationPictures.Value)) bp.m_craftingStation = null;

            // Carries the key so the piece at run time can find its entry in ByKey.
            prefab.AddComponent<GlassPicture>().Key = spec.Key;
            PieceManager.Instance.AddPiece(piece);
            return prefab;
        }

        private static string Recipe(PictureSpec spec)
        {
            ConfigEntry<string> e;
            // The per-key config entry wins only when it is present and not blank; otherwise the
            // spec's default recipe applies.
            return Cfg.PictureRecipes.TryGetValue(spec.Key, out e) && !string.IsNullOrWhiteSpace(e.Value)
                ? e.Value : spec.DefaultRecipe;
        }

        /// <summary>
        /// The dictionary keys are picture keys, because each one is passed to SpecOf;
        /// ObjectDB.instance must exist when this runs.
        /// </summary>
        public static void ApplyConfig(Dictionary<string, GameObject> prefabs)
        {
            // Resolved once and given to every prefab.
            CraftingStation station = Pieces.Station(Cfg.StationPictures.Value, "picture windows");
            foreach (KeyValuePair<string, GameObject> kv in prefabs)
            {
                Piece bp = kv.Value.GetComponent<Piece>();
                bp.m_craftingStation = station;
                WearNTear wnt = kv.Value.GetComponent<WearNTear>();
                if (wnt != null) wnt.m_health = Cfg.PictureHealth.Value;

                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                // SpecOf falls back to the first spec, so a key not in ByKey gets the first
                // picture's recipe.
                foreach (var pair in Palette.Merge(Recipe(SpecOf(kv.Key))))
                {
                    ItemDrop item = ObjectDB.instance.GetItemPrefab(pair.Item1)?.GetComponent<ItemDrop>();
                    if (item == null)
                    {
                        ChurchGlassPlugin.Log.LogWarning(kv.Value.name + " recipe: unknown item '" + pair.Item1 + "'.");
                        continue;
                    }
                    reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = pair.Item2, m_recover = true });
                }
                // If no item resolved, the prefab keeps its old resources rather than becoming
                // free.
                if (reqs.Count > 0) bp.m_resources = reqs.ToArray();
            }
        }

        // Every half unit along the bottom and up both sides, and one at the middle of the top.
        private static IEnumerable<V2> SnapPoints(PictureSpec s)
        {
            // For a 2 by 1.5 picture: half 1, high 0.75, so 5 bottom points, 3 heights on each
            // side (-0.25, 0.25, 0.75), and the top middle, 12 in all; the 1e-6 lets the last step
            // land despite float drift.
            double half = s.Width / 2, high = s.Height / 2;
            List<V2> points = new List<V2>();
            for (double u = -half; u <= half + 1e-6; u += 0.5) points.Add(new V2(u, -high));
            for (double v = -high + 0.5; v <= high + 1e-6; v += 0.5)
            {
                points.Add(new V2(-half, v));
                points.Add(new V2(half, v));
            }
            points.Add(new V2(0, high));
            return points;
        }

        /// The glass, the shadow it projects, the lead along the traced lines, and the frame.
        private static GameObject Model(Data d)
        {
            PictureSpec s = d.Spec;
            GameObject root = new GameObject("visual");
            // Kept inactive until Register has parented it.
            root.SetActive(false);

            List<V2> outline = s.GlassOutline();
            List<int> tris = Poly.Triangulate(outline);
            // Maps glass coordinates onto 0..1 across the glass, so the centre (0,0) reads texture
            // (0.5,0.5).
            Func<V2, Vector2> uv = p => new Vector2((float)(p.X / s.GlassWidth + 0.5),
                (float)(p.Y / s.GlassHeight + 0.5));

            // Full white, so the texture's own colour comes through unaltered.
            Mesh glass = PaneMesh.BuildGlass(outline, tris, _ => Color.white, "SG_PictureGlass_" + s.Key, uv);
            MeshRenderer r = Pieces.AddMesh(root, "glass", glass, new[] { Mats.Shine, d.Glow, d.Multiply })
                .GetComponent<MeshRenderer>();
            // The glass neither casts nor receives shadows; the separate shadow mesh below casts
            // them, as ShadowsOnly.
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            Pieces.AddMesh(root, "shadow", PaneMesh.BuildShadow(outline, tris, "SG_PictureShadow_" + s.Key),
                new[] { Mats.Lead }).GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.ShadowsOnly;

            Pieces.AddMesh(root, "lead", LeadLines(d.Lead, outline, "SG_PictureLead_" + s.Key), new[] { Mats.Lead });
            Pieces.AddMesh(root, "frame", Ring(s.FrameOutline(), outline, 0.1f, "SG_PictureFrame_" + s.Key), new[] { Mats.Frame });
            return root;
        }

        private static Mesh LeadLines(List<List<V2>> lines, List<V2> outline, string name)
        {
            MeshBuilder b = new MeshBuilder();
            // 0.011 − 0.003 gives faces at ±0.008, set in from LeadHalf.
            float depth = (float)(LeadHalf - 0.003);
            foreach (List<V2> line in lines)
                for (int i = 0; i + 1 < line.Count; i++)
                {
                    V2 a = line[i], c = line[i + 1];
                    V2 side = (c - a).Normalized;
                    // A segment whose normalized direction is shorter than 0.5, as happens for two
                    // equal points, is skipped.
                    if (side.Length < 0.5) continue;
                    // Stretching each end by LeadHalf makes neighbouring segments overlap at
                    // joints, so bends show no gap.
                    a -= side * LeadHalf;
                    c += side * LeadHalf;
                    V2 nm = side.Left * LeadHalf;
                    // p and q sit on either side of the start, r and s on either side of the end;
                    // the four quads are front, back and both long sides, with no end caps.
                    V2 p = a - nm, q = a + nm, r = c - nm, s = c + nm;
                    b.Quad(PaneMesh.V(p, depth), PaneMesh.V(r, depth), PaneMesh.V(s, depth), PaneMesh.V(q, depth), Vector3.forward);
                    b.Quad(PaneMesh.V(p, -depth), PaneMesh.V(r, -depth), PaneMesh.V(s, -depth), PaneMesh.V(q, -depth), Vector3.back);
                    Vector3 edge = PaneMesh.V(side.Left, 0);
                    b.Quad(PaneMesh.V(q, depth), PaneMesh.V(s, depth), PaneMesh.V(s, -depth), PaneMesh.V(q, -depth), edge);
                    b.Quad(PaneMesh.V(p, depth), PaneMesh.V(r, depth), PaneMesh.V(r, -depth), PaneMesh.V(p, -depth), -edge);
                }
            Mesh lattice = b.ToMesh(name);
            // The rim is 0.022 wide, twice LeadHalf, at the same depth as the lattice.
            Mesh rim = PaneMesh.BuildLead(outline, 0.022f, depth, name + "_rim");
            CombineInstance[] both =
            {
                new CombineInstance { mesh = lattice, transform = Matrix4x4.identity },
                new CombineInstance { mesh = rim,     transform = Matrix4x4.identity }
            };
            // UInt32 indices because the combined lead can pass the 65535 vertices a 16-bit index
            // allows.
            Mesh all = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            all.CombineMeshes(both);
            // CombineMeshes copies the data into the new mesh, so the two sources can go.
            UnityEngine.Object.Destroy(lattice);
            UnityEngine.Object.Destroy(rim);
            return all;
        }

        // The frame: a band between the outer and inner outlines.
        private static Mesh Ring(List<V2> outer, List<V2> inner, float depth, string name)
        {
            MeshBuilder m = new MeshBuilder();
            // The outlines are paired index by index, so they must list matching corners in the
            // same order; surplus points of the longer list are dropped.
            int n = Math.Min(outer.Count, inner.Count);
            for (int i = 0; i < n; i++)
            {
                // Wrapping to 0 closes the band.
                int j = (i + 1) % n;
                Vector3 o0 = PaneMesh.V(outer[i], 0), o1 = PaneMesh.V(outer[j], 0);
                Vector3 q0 = PaneMesh.V(inner[i], 0), q1 = PaneMesh.V(inner[j], 0);
                Vector3 f = Vector3.forward * depth;
                m.Quad(o0 + f, o1 + f, q1 + f, q0 + f, Vector3.forward);
                m.Quad(o0 - f, o1 - f, q1 - f, q0 - f, Vector3.back);
                Vector3 outward;
                V2 dir = outer[j] - outer[i];
                dir = dir.Normalized;
                // The outer edge takes the opposite of Left and the inner edge takes Left itself,
                // so the two side walls face opposite ways.
                outward = PaneMesh.V(dir.Left * -1, 0);
                m.Quad(o0 + f, o1 + f, o1 - f, o0 - f, outward);
                dir = inner[j] - inner[i];
                dir = dir.Normalized;
                outward = PaneMesh.V(dir.Left, 0);
                m.Quad(q0 + f, q1 + f, q1 - f, q0 - f, outward);
            }
            return m.ToMesh(name);
        }

        // The pane's own cross-section, over the same area the mesh is given, 200 to the larger
        // side, and the picture's own colour in it where the pane is clear of the lead.
        private static PlaneGrid BuildGrid(Data d)
        {
            PictureSpec s = d.Spec;
            List<V2> outline = s.GlassOutline();
            // For glass 1.8 by 1.2: cell 0.009, W 200, H = ceil(133.3) = 134.
            double cell = Math.Max(s.GlassWidth, s.GlassHeight) / 200;
            PlaneGrid g = new PlaneGrid
            {
                Cell = cell,
                MinU = -s.GlassWidth / 2, MinV = -s.GlassHeight / 2,
                W = (int)Math.Ceiling(s.GlassWidth / cell),
                H = (int)Math.Ceiling(s.GlassHeight / cell)
            };
            g.R = new float[g.W * g.H];
            g.G = new float[g.W * g.H];
            g.B = new float[g.W * g.H];

            Color[] px = null;
            // GetPixels throws on a texture without CPU-readable data; px then stays null and
            // every clear cell gets a flat 0.5 grey.
            try { px = d.Texture.GetPixels(); }
            catch (Exception ex) { ChurchGlassPlugin.Log.LogWarning("Picture '" + s.Key + "': texture not readable for light (" + ex.Message + ")."); }
            int tw = d.Texture.width, th = d.Texture.height;

            // Every cell the lead crosses comes out first, so the light does not spill under it.
            bool[] underLead = new bool[g.W * g.H];
            foreach (List<V2> line in d.Lead)
                for (int i = 0; i + 1 < line.Count; i++)
                {
                    V2 a = line[i], b = line[i + 1];
                    double len = (b - a).Length;
                    // Sampling every half cell means no cell along the segment is stepped over; a
                    // 0.1 segment with 0.009 cells takes 23 steps, 24 samples.
                    int steps = Math.Max(1, (int)Math.Ceiling(len / (cell * 0.5)));
                    for (int sample = 0; sample <= steps; sample++)
                    {
                        V2 at = a + (b - a) * ((double)sample / steps);
                        int cu = (int)((at.X - g.MinU) / cell), cv = (int)((at.Y - g.MinV) / cell);
                        // Samples outside the grid are dropped, not clamped.
                        if (cu < 0 || cv < 0 || cu >= g.W || cv >= g.H) continue;
                        underLead[cv * g.W + cu] = true;
                    }
                }

            for (int v = 0; v < g.H; v++)
                for (int u = 0; u < g.W; u++)
                {
                    V2 c = new V2(g.MinU + (u + 0.5) * cell, g.MinV + (v + 0.5) * cell);
                    int k = v * g.W + u;
                    // Cells under lead or outside the outline keep 0, so no light passes there.
                    if (underLead[k] || !Poly.Contains(outline, c)) continue;
                    if (px == null) { g.R[k] = g.G[k] = g.B[k] = 0.5f; continue; }
                    // The same mapping as the mesh UVs; the clamp keeps edge cells inside the
                    // texture.
                    int x = Mathf.Clamp((int)((c.X / s.GlassWidth + 0.5) * tw), 0, tw - 1);
                    int y = Mathf.Clamp((int)((c.Y / s.GlassHeight + 0.5) * th), 0, th - 1);
                    Color p = px[y * tw + x];
                    // Texture colours are converted to linear before they are stored.
                    g.R[k] = (float)Palette.ToLinear(p.r);
                    g.G[k] = (float)Palette.ToLinear(p.g);
                    g.B[k] = (float)Palette.ToLinear(p.b);
                }
            return g;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BepInEx.Configuration;
using ChurchGlass.Core;
using ChurchGlass.Gameplay;
using ChurchGlass.UI;
using ChurchGlass.Visual;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ChurchGlass
{
    /// <summary>
    /// Registers the cutters, colour panes, legacy shaped panes and picture panes once, then
    /// re-applies the station, health and cost settings to them whenever the config changes.
    /// </summary>
    public static class Pieces
    {
        // The base prefab every pane is cloned from; its own prefab name, not a display name.
        private const string BasePrefab = "crystal_wall_1x1";
        public const string PaneCategory = "ChurchGlass";
        public const string PictureCategory = "ChurchGlassPictures";

        // ---- Prefab names ---------------------------------------------------------
        // The colored panes are the live build style: one canonical 1 m pane per glass colour.

        public static string PanePrefabName(GlassColor c) => $"sg_pane_{c.Key}";
        public static string CutterPrefabName(CutTool t) => $"sg_cutter_{t.ToString().ToLowerInvariant()}";

        /// <summary>
        /// Filled once by Add; ApplyConfig and the lookups read them, and they stay empty until the
        /// vanilla prefabs are available or if cloning fails.
        /// </summary>
        private static readonly Dictionary<int, GameObject> ColorPrefabs = new();
        private static readonly Dictionary<(ShapeKind, PaneSize), GameObject> LegacyPrefabs = new();
        private static readonly Dictionary<CutTool, GameObject> CutterPrefabs = new();
        private static readonly Dictionary<string, GameObject> PicturePrefabs = new();

        /// The pane prefab for a palette colour id, or null.
        public static GameObject PanePrefab(int colorId) =>
            ColorPrefabs.TryGetValue(Palette.Get(colorId).Id, out var o) ? o : null;

        /// <summary>
        /// Null for a tool whose clone failed.
        /// </summary>
        public static GameObject CutterPrefab(CutTool t) => CutterPrefabs.TryGetValue(t, out var o) ? o : null;

        /// The colour panes plus the legacy shaped panes.
        public static IEnumerable<GameObject> AllPanes => ColorPrefabs.Values.Concat(LegacyPrefabs.Values);

        // ---- Wiring ---------------------------------------------------------------

        public static void Init()
        {
            // The pieces are cloned once the vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += Add;

            // Rebuild the live prefabs when the server syncs the config or a setting changes.
            SynchronizationManager.OnConfigurationSynchronized += (_, _) => ApplyConfig();
            // Each setting that touches a station, cost or health rebuilds everything, not just
            // the part it affects.
            Cfg.StationGlass.SettingChanged += (_, _) => ApplyConfig();
            Cfg.StationPanes.SettingChanged += (_, _) => ApplyConfig();
            Cfg.StationPictures.SettingChanged += (_, _) => ApplyConfig();
            Cfg.MeltBase.SettingChanged += (_, _) => ApplyConfig();
            Cfg.MeltYield.SettingChanged += (_, _) => ApplyConfig();
            Cfg.PaneHealth.SettingChanged += (_, _) => ApplyConfig();
            Cfg.PictureHealth.SettingChanged += (_, _) => ApplyConfig();
            foreach (var e in Cfg.Dyes.Values) e.SettingChanged += (_, _) => ApplyConfig();
            foreach (var e in Cfg.PictureRecipes.Values) e.SettingChanged += (_, _) => ApplyConfig();
        }

        // ---- Config-driven rebuild ------------------------------------------------
        // Items.ApplyConfig runs first, so the items are up to date before the pane costs are set.

        public static void ApplyConfig()
        {
            // Calls that return here are not queued; the Game.Start patch below applies the config
            // again.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
                return;                                               // nothing to edit till the world loads

            // A failure is only logged, and the build menu refresh below still runs.
            try
            {
                Items.ApplyConfig();
                var stationPanes = Station(Cfg.StationPanes.Value, "glass panes");
                // Cutters take the pane station too; they have no WearNTear, so the null check
                // skips their health.
                foreach (var pane in AllPanes.Concat(CutterPrefabs.Values))
                {
                    // Every clone keeps the Piece component of the base prefab, so this is not
                    // null-checked.
                    var piece = pane.GetComponent<Piece>();
                    piece.m_craftingStation = stationPanes;
                    var wear = pane.GetComponent<WearNTear>();
                    if (wear != null) wear.m_health = Cfg.PaneHealth.Value;
                }

                // Runs after Items.ApplyConfig, so Items.Drop returns the current glass items.
                ApplyPaneCosts();
                Pictures.ApplyConfig(PicturePrefabs);
            }
            catch (Exception ex)
            {
                ChurchGlassPlugin.Log.LogWarning("Could not apply the building config: " + ex.Message);
            }

            // refresh the build menu with the new stations and costs
            if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateAvailablePiecesList();
        }

        /// Each colour pane costs the current ghost's units of its own glass item.
        public static void ApplyPaneCosts()
        {
            // Every colour costs the same amount, taken from the current selection at call time; a
            // change of selection only shows after another call.
            int units = Selection.GhostUnits();
            foreach (var entry in ColorPrefabs)
            {
                var drop = Items.Drop(entry.Key);
                // A colour without a drop item keeps whatever requirement it had before.
                if (drop != null)
                    entry.Value.GetComponent<Piece>().m_resources = new[]
                    {
                        new Piece.Requirement { m_resItem = drop, m_amount = units, m_recover = true }
                    };
            }
        }

        // a blank name means no station; an unknown one is logged and also yields none
        public static CraftingStation Station(string name, string what)
        {
            // A null setting is treated like a blank one, meaning no station.
            name = (name ?? "").Trim();
            if (name.Length == 0) return null;
            // The scene is asked first, then Jotunn's prefab registry, so a name still resolves
            // before ZNetScene exists.
            var s = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name)?.GetComponent<CraftingStation>() : null;
            if (s == null && PrefabManager.Instance != null) s = PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
            if (s == null) ChurchGlassPlugin.Log.LogWarning($"Unknown crafting station '{name}' for {what}.");
            return s;
        }

        /// <summary>
        /// Runs once: the finally block unsubscribes even after an error, so a failed registration
        /// is not retried.
        /// </summary>
        private static void Add()
        {
            try
            {
                // Materials must exist before PaneModel builds any visual.
                Mats.Init();
                foreach (var t in new[] { CutTool.Straight, CutTool.Compass, CutTool.Template }) AddCutter(t);

                // The build palette: one pane per glass colour, all 1 m, rectangular.
                foreach (var c in Palette.All) AddColorPane(c);

                // The rest of the shape matrix stays registered for pane entries already placed in the
                // world; they are no longer offered on the build menu.
                foreach (var size in Shapes.Sizes)
                    foreach (var kind in Shapes.All) AddLegacy(kind, size);

                // Picture panes: their recipes come from the config, applied in Pictures.ApplyConfig.
                foreach (var spec in PictureSpec.All) AddPicture(spec);
            }
            catch (Exception ex)
            {
                ChurchGlassPlugin.Log.LogError($"Could not register the glass pieces: {ex}");
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        private static void AddCutter(CutTool t)
        {
            var prefabName = CutterPrefabName(t);
            // The localisation key shares the lowercased tool name with the prefab name; the
            // description key appends "_desc".
            var key = "$sg_cutter_" + t.ToString().ToLowerInvariant();

            var cfg = new PieceConfig
            {
                Name = key,
                Description = key + "_desc",
                PieceTable = "Hammer",
                Category = PaneCategory,
                CraftingStation = (Cfg.StationPanes.Value ?? "").Trim(),
                Icon = GUIManager.IsHeadless() ? null : IconPainter.Cutter(t)
            };

            var cp = new CustomPiece(prefabName, BasePrefab, cfg);
            if (cp.PiecePrefab == null) { ChurchGlassPlugin.Log.LogError($"Cloning {BasePrefab} failed; no {prefabName}."); return; }
            var go = cp.PiecePrefab;
            Strip(go);
            var wnt = go.GetComponent<WearNTear>();
            // With WearNTear gone the cutter cannot be damaged and has no health to set.
            if (wnt != null) UnityEngine.Object.DestroyImmediate(wnt);
            var piece = go.GetComponent<Piece>();
            piece.m_repairPiece = true;
            piece.m_canRotate = false;
            // Cutters cost nothing.
            piece.m_resources = new Piece.Requirement[0];
            if (string.IsNullOrWhiteSpace(Cfg.StationPanes.Value))
                piece.m_craftingStation = null;
            go.AddComponent<GlassCutter>().Tool = t;
            PieceManager.Instance.AddPiece(cp);
            CutterPrefabs[t] = go;
        }

        /// A real 1 m x 1 m pane in one glass colour, cloned from crystal_wall_1x1 and stripped like the cutters.
        private static void AddColorPane(GlassColor c)
        {
            var prefabName = PanePrefabName(c);
            // The visual exists before cloning, so it is destroyed if the clone fails.
            var visual = PaneModel(Outline.Rect(1, 1), c.Id);
            var cfg = new PieceConfig
            {
                Name = "$" + c.ItemPrefab,    // the item's name, not the colour
                Description = "$sg_pane_desc",
                PieceTable = "Hammer",
                Category = PaneCategory,
                CraftingStation = (Cfg.StationPanes.Value ?? "").Trim(),
                Icon = GUIManager.IsHeadless() ? null : IconPainter.Pane(new Color((float)c.R, (float)c.G, (float)c.B))
            };
            // The cost at registration uses the first format's units; ApplyPaneCosts replaces it
            // with the selection's units once a world is loaded.
            cfg.AddRequirement(new RequirementConfig(c.ItemPrefab, Formats.Get(0).Units, 0, true));

            var cp = new CustomPiece(prefabName, BasePrefab, cfg);
            if (cp.PiecePrefab == null)
            {
                ChurchGlassPlugin.Log.LogError($"Cloning {BasePrefab} failed; no {prefabName}.");
                UnityEngine.Object.Destroy(visual);
                return;
            }
            var prefab = cp.PiecePrefab;

            SetupPane(prefab, visual, Outline.Rect(1, 1), Outline.RectSnapPoints(1, 1));
            var pane = prefab.AddComponent<GlassPane>();
            pane.PrefabColor = c.Id;
            PieceManager.Instance.AddPiece(cp);
            ColorPrefabs[c.Id] = prefab;
        }

        /// <summary>
        /// Legacy panes go through PrefabManager rather than PieceManager: they resolve by name for
        /// saved pieces but sit on no piece table.
        /// </summary>
        private static void AddLegacy(ShapeKind k, PaneSize s)
        {
            var name = Shapes.PrefabName(k, s);
            var prefab = PrefabManager.Instance.CreateClonedPrefab(name, BasePrefab);
            if (prefab == null) { ChurchGlassPlugin.Log.LogError($"Cloning {BasePrefab} failed; no {name}."); return; }

            var g = Shapes.Get(k, s);
            // No colour id is passed, so the glass takes the default palette colour.
            SetupPane(prefab, PaneModel(g.Outline), g.Outline, Outline.SnapPoints(g.Outline));

            prefab.GetComponent<Piece>().m_name = "$sg_shape_" + k.ToString().ToLowerInvariant();
            prefab.GetComponent<Piece>().m_description = "$sg_pane_desc";

            var pane = prefab.AddComponent<GlassPane>();
            pane.Legacy = true;
            pane.Kind = k;
            pane.Size = s;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
            LegacyPrefabs[(k, s)] = prefab;
        }

        /// Strips the clone, then wires the pane machinery: visual, colliders, snap points,
        /// wear and build permissions (ApplyConfig re-applies health and station).
        private static void SetupPane(GameObject prefab, GameObject visual, List<V2> outline,
                                      IEnumerable<SnapPoint> snaps)
        {
            // Stripping first keeps the base prefab's children and colliders from doubling up with
            // the pane's own.
            Strip(prefab);
            visual.transform.SetParent(prefab.transform, false);
            visual.SetActive(true);
            SetLayer(visual, prefab.layer);

            // One collider per mesh; with convex set, Unity collides against each mesh's convex
            // hull.
            foreach (var m in PaneMesh.Colliders(outline))
            {
                var mc = prefab.AddComponent<MeshCollider>();
                mc.sharedMesh = m;
                mc.convex = true;
            }
            AddSnapPoints(prefab, snaps);
            // The current setting applies straight away; ApplyConfig overwrites it when settings
            // change.
            SetupWear(prefab, visual, Cfg.PaneHealth.Value);

            var piece = prefab.GetComponent<Piece>();
            piece.m_canRotate = true;
            piece.m_allowRotatedOverlap = true;
            piece.m_groundOnly = false;
            piece.m_groundPiece = false;
            piece.m_allowedInDungeons = false;
            piece.m_noClipping = false;
            if (string.IsNullOrWhiteSpace(Cfg.StationPanes.Value))
                piece.m_craftingStation = null;
        }

        /// One pane's model: the glass face, the lead and a shadow-only caster.
        /// colorId selects the glass vertex colour (Core.Palette); legacy prefabs pass the default.
        private static GameObject PaneModel(List<V2> outline, int colorId = 0)
        {
            var root = new GameObject("visual");
            root.SetActive(false);                      // prefabs stay inactive; clones switch on

            // the glass itself neither casts nor receives shadows
            var glass = AddMesh(root, "glass", PaneMesh.Glass(outline, colorId), Mats.Shine, Mats.Glow, Mats.Multiply);
            var glassRenderer = glass.GetComponent<MeshRenderer>();
            glassRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            glassRenderer.receiveShadows = false;
            AddMesh(root, "lead", PaneMesh.Lead(outline), Mats.Lead);
            var shadow = AddMesh(root, "shadow", PaneMesh.Shadow(outline), Mats.Lead);
            var shadowRenderer = shadow.GetComponent<MeshRenderer>();
            // The shadow mesh uses the lead material but only casts shadows and is never drawn.
            shadowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            return root;
        }

        internal static GameObject AddMesh(GameObject parent, string name, Mesh mesh, params Material[] mats)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            return go;
        }

        /// Removes every child and collider the clone brought along.
        internal static void Strip(GameObject prefab)
        {
            var t = prefab.transform;
            // Walks backwards because DestroyImmediate removes the child at once and shifts later
            // indices.
            for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);
            // Only the root's colliders; colliders on children went with them above.
            foreach (var c in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
        }

        internal static void AddSnapPoints(GameObject prefab, IEnumerable<SnapPoint> points)
        {
            foreach (var s in points)
            {
                // The "snappoint" tag marks the object as a snap point; its name is the point's
                // token.
                var sp = new GameObject(s.Token) { tag = "snappoint" };
                sp.transform.SetParent(prefab.transform, false);
                sp.transform.localPosition = PaneMesh.V(s.P);
                sp.SetActive(false);                     // snap points live in inactive objects
            }
        }

        /// For bare points: each becomes an edge snap point.
        internal static void AddSnapPoints(GameObject prefab, IEnumerable<V2> points, float z = 0f)
        {
            foreach (var p in points)
            {
                var sp = new GameObject("$hud_snappoint_edge") { tag = "snappoint" };
                sp.transform.SetParent(prefab.transform, false);
                sp.transform.localPosition = PaneMesh.V(p, z);
                sp.SetActive(false);
            }
        }

        /// Points the clone's WearNTear at the visual for every wear state, sets its health,
        /// and clears support and fragment roots.
        internal static void SetupWear(GameObject prefab, GameObject visual, float health)
        {
            var wear = prefab.GetComponent<WearNTear>();
            // Prefabs without WearNTear are left untouched.
            if (wear == null) return;
            // All three wear states show the same visual, so the pane looks the same at any
            // damage.
            wear.m_new = visual;
            wear.m_worn = visual;
            wear.m_broken = visual;
            wear.m_health = health;
            wear.m_noRoofWear = false;
            wear.m_noSupportWear = false;
            wear.m_supports = false;
            // Cleared because the fragment objects the clone brought along were stripped.
            wear.m_fragmentRoots = null;
        }

        internal static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform t in go.transform) SetLayer(t.gameObject, layer);
        }

        // ---- Pictures -------------------------------------------------------------

        private static void AddPicture(PictureSpec spec)
        {
            var prefab = Pictures.Register(spec);
            // Failed registrations are not stored, so Pictures.ApplyConfig never sees them.
            if (prefab != null) PicturePrefabs[spec.Key] = prefab;
        }

        /// <summary>
        /// Applies the config again when a world starts, after any earlier call returned before
        /// ObjectDB was filled.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            private static void Postfix() => ApplyConfig();
        }
    }
}

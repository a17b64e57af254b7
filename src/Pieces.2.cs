using System;
using System.Collections.Generic;
using ChurchGlass.Core;
using ChurchGlass.Gameplay;
using ChurchGlass.Visual;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ChurchGlass
{
    /// <summary>Builds and registers the pane and picture pieces.</summary>
    public static class Pieces
    {
        private const string BasePrefab = "crystal_wall_1x1";
        public const string PaneCategory = "ChurchGlass";
        public const string PictureCategory = "ChurchGlassPictures";

        private static readonly Dictionary<(ShapeKind, PaneSize), GameObject> PanePrefabs = new();
        private static readonly Dictionary<string, GameObject> PicturePrefabs = new();

        /// <summary>Same lookup <see cref="ApplyPaneCosts"/> uses, so what the UI shows is what spending takes.</summary>
        private static readonly Dictionary<(ShapeKind, PaneSize, int), Piece.Requirement[]> CostCache = new();

        private static readonly int[] IconColors =
        {
            16,
            4,
            9,
            12,
            18,
            8,
            14,
            6,
            15,
            7,
            19,
            13,
            17,
            5,
            10,
        };

        /// <summary>Every pane prefab that was built.</summary>
        public static IEnumerable<GameObject> AllPanes { get { return PanePrefabs.Values; } }

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            SynchronizationManager.OnConfigurationSynchronized += delegate { ApplyConfig(); };
            Cfg.StationGlass.SettingChanged += delegate { ApplyConfig(); };
            Cfg.StationPanes.SettingChanged += delegate { ApplyConfig(); };
            Cfg.StationPictures.SettingChanged += delegate { ApplyConfig(); };
            Cfg.MeltBase.SettingChanged += delegate { ApplyConfig(); };
            Cfg.MeltYield.SettingChanged += delegate { ApplyConfig(); };
            Cfg.PaneHealth.SettingChanged += delegate { ApplyConfig(); };
            Cfg.PictureHealth.SettingChanged += delegate { ApplyConfig(); };
            foreach (var cfg in Cfg.Dyes.Values)
                cfg.SettingChanged += delegate { ApplyConfig(); };
            foreach (var cfg in Cfg.PictureRecipes.Values)
                cfg.SettingChanged += delegate { ApplyConfig(); };
        }

        /// <summary>Applies everything that comes from the config file: the items, the build stations and the pattern recipes. Runs for the local player and for a connecting server.</summary>
        public static void ApplyConfig()
        {
            // Config sync and setting changes can fire before the object database is filled;
            // applying then would find no items and no stations, so it waits for a later call such
            // as the world start.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
                return; // nothing is registered yet

            // A failure here is only logged, so the available-pieces list below is still refreshed
            // with whatever was applied.
            try
            {
                Items.ApplyConfig();

                // One lookup for all panes; a null station means panes need no station.
                var station = Station(Cfg.StationPanes.Value, "glass panes");
                foreach (var prefab in PanePrefabs.Values)
                {
                    prefab.GetComponent<Piece>().m_craftingStation = station;
                    var wear = prefab.GetComponent<WearNTear>();
                    if (wear != null)
                        wear.m_health = Cfg.PaneHealth.Value;
                }

                // Costs depend on the selected color as well as on the config, so they are
                // reapplied after the items are.
                ApplyPaneCosts();
                Pictures.ApplyConfig(PicturePrefabs);
            }
            catch (Exception e)
            {
                ChurchGlassPlugin.Log.LogWarning("Could not apply the building config: " + e.Message);
            }

            if (Player.m_localPlayer != null)
                Player.m_localPlayer.UpdateAvailablePiecesList();
        }

        /// <summary>Points every pane's cost at the item of the selected color.</summary>
        public static void ApplyPaneCosts()
        {
            foreach (var entry in PanePrefabs)
            {
                var costs = PaneCost(entry.Key.Item1, entry.Key.Item2, Selection.Color);
                if (costs != null)
                    entry.Value.GetComponent<Piece>().m_resources = costs;
            }
        }

        /// <summary>Costs of one pane of this color, computed once and then kept.</summary>
        public static Piece.Requirement[] PaneCost(ShapeKind k, PaneSize s, int colorId)
        {
            // The key includes the color, so switching colors reuses the earlier arrays instead of
            // building new ones.
            if (CostCache.TryGetValue((k, s, colorId), out var cached))
                return cached;
            var item = Items.Drop(colorId);
            // An unknown color gives null and is not cached, so a later call can still succeed
            // once the item exists; callers keep the old cost.
            if (item == null)
                return null;
            // Shapes.Cost gives the amount; m_recover returns the material when the piece is
            // removed.
            var reqs = new[] { new Piece.Requirement { m_resItem = item, m_amount = Shapes.Cost(k, s), m_recover = true } };
            CostCache[(k, s, colorId)] = reqs;
            return reqs;
        }

        /// <summary>The crafting station given by its prefab name; null means that there is no requirement.</summary>
        public static CraftingStation Station(string name, string what)
        {
            // A null or blank name means no station, not an unknown one.
            name = (name ?? "").Trim();
            if (name.Length == 0)
                return null;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            // The game's scene is tried first; the manager's prefab list is the fallback, for when
            // the scene is not ready or lacks the prefab.
            if (station == null && PrefabManager.Instance != null)
                station = PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
            if (station == null)
                ChurchGlassPlugin.Log.LogWarning($"Unknown crafting station '{name}' for {what}.");
            return station;
        }

        /// <summary>
        /// Runs when the vanilla prefabs are available, because the base piece is cloned from one
        /// of them.
        /// </summary>
        private static void Add()
        {
            try
            {
                // Materials must exist before any pane model is built.
                Mats.Init();
                // Panes of every size first, then the pictures.
                foreach (var size in Shapes.Sizes)
                    foreach (var k in Shapes.All)
                        AddPane(k, size);
                foreach (var spec in PictureSpec.All)
                    AddPicture(spec);
            }
            catch (Exception e)
            {
                ChurchGlassPlugin.Log.LogError("Could not register the glass pieces: " + e);
            }
            finally
            {
                // Runs only once, also when registration throws.
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        private static void AddPane(ShapeKind k, PaneSize s)
        {
            var def = Shapes.Get(k, s);
            var prefabName = Shapes.PrefabName(k, s);

            var visual = PaneModel(k, s);

            // Each shape's icon is drawn in its own palette color.
            var palette = Palette.Get(IconColors[(int)k % IconColors.Length]);
            // A headless server draws no icons, so the pixel work is skipped there.
            var icon = GUIManager.IsHeadless() ? null : IconPainter.Pane(Shapes.Get(k, s), new Color((float)palette.R, (float)palette.G, (float)palette.B));
            var cfg = new PieceConfig
            {
                Name = $"$sg_shape_{k.ToString().ToLowerInvariant()} $sg_size_{(int)s}",
                Description = $"$sg_shape_{k.ToString().ToLowerInvariant()}_desc",
                PieceTable = "Hammer",
                Category = PaneCategory,
                CraftingStation = (Cfg.StationPanes.Value ?? "").Trim(),
                Icon = icon,
            };
            // A placeholder cost; ApplyPaneCosts replaces it with the item of the selected color.
            cfg.AddRequirement(new RequirementConfig(Palette.Get(0).ItemPrefab, Shapes.Cost(k, s), 0, true));

            // Cloning the crystal wall keeps its Piece and WearNTear components; only its children
            // and colliders are replaced.
            var custom = new CustomPiece(prefabName, BasePrefab, cfg);
            if (custom.PiecePrefab == null)
            {
                ChurchGlassPlugin.Log.LogError($"Cloning {BasePrefab} failed; no {prefabName}.");
                // The model was built before the clone and has no parent, so it would be left
                // behind.
                UnityEngine.Object.Destroy(visual);
                return;
            }
            var go = custom.PiecePrefab;
            // Removes the crystal wall's own model and colliders, which would otherwise overlap
            // the pane.
            Strip(go);

            visual.transform.SetParent(go.transform, false);
            visual.SetActive(true);
            // The children get the piece's layer too, so they are handled like the rest of the
            // piece.
            SetLayer(visual, go.layer);

            // One convex collider per mesh; a concave shape is split into several convex parts.
            foreach (var col in PaneMesh.Colliders(k, s))
            {
                var mc = go.AddComponent<MeshCollider>();
                mc.sharedMesh = col;
                mc.convex = true;
            }

            AddSnapPoints(go, def.SnapPoints);
            SetupWear(go, visual, Cfg.PaneHealth.Value);

            var piece = go.GetComponent<Piece>();
            piece.m_canRotate = true;
            piece.m_allowRotatedOverlap = true;
            piece.m_groundOnly = false;
            piece.m_groundPiece = false;
            piece.m_allowedInDungeons = false;
            piece.m_noClipping = false;
            // An empty station setting means no station is needed.
            if (string.IsNullOrWhiteSpace(Cfg.StationPanes.Value))
                piece.m_craftingStation = null;

            var pane = go.AddComponent<GlassPane>();
            pane.Kind = k;
            pane.Size = s;

            PieceManager.Instance.AddPiece(custom);
            // Registered only after AddPiece, so ApplyConfig and AllPanes only see panes that were
            // added.
            PanePrefabs[(k, s)] = go;
        }

        /// <summary>The pane's model: the glass, the lead came on top and a shadow-only copy.</summary>
        private static GameObject PaneModel(ShapeKind k, PaneSize s)
        {
            var visual = new GameObject("visual");
            // Kept inactive until it is parented to the prefab, so it does not show in the scene
            // on its own.
            visual.SetActive(false);
            var glass = AddMesh(visual, "glass", PaneMesh.Glass(k, s), Mats.Shine, Mats.Glow, Mats.Multiply);
            glass.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            glass.GetComponent<MeshRenderer>().receiveShadows = false;
            var lead = AddMesh(visual, "lead", PaneMesh.Lead(k, s), Mats.Lead);
            // Only casts the pane's shadow; it is not drawn itself.
            var shadow = AddMesh(visual, "shadow", PaneMesh.Shadow(k, s), Mats.Lead);
            shadow.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            return visual;
        }

        /// <summary>A child object with only a mesh and its renderer.</summary>
        internal static GameObject AddMesh(GameObject parent, string name, Mesh mesh, params Material[] mats)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            return go;
        }

        /// <summary>Removes the cloned prefab's child objects and colliders.</summary>
        internal static void Strip(GameObject prefab)
        {
            var t = prefab.transform;
            // Counts down, since destroying a child shifts the indices of the ones after it.
            for (int i = t.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);
            foreach (var c in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
        }

        /// <summary>Adds an inactive snap point for each 2D point, at depth z.</summary>
        internal static void AddSnapPoints(GameObject prefab, IEnumerable<V2> points, float z = 0f)
        {
            foreach (var p in points)
            {
                var point = new GameObject("$hud_snappoint_edge") { tag = "snappoint" };
                point.transform.SetParent(prefab.transform, false);
                point.transform.localPosition = PaneMesh.V(p, z);
                // Inactive snap points are kept out of view until placement needs them.
                point.SetActive(false);
            }
        }

        /// <summary>WearNTear has to point at the new visual.</summary>
        internal static void SetupWear(GameObject prefab, GameObject visual, float health)
        {
            var wear = prefab.GetComponent<WearNTear>();
            if (wear == null)
                return;
            // All three states use the same model, since the pane has no worn or broken variants.
            wear.m_new = visual;
            wear.m_worn = visual;
            wear.m_broken = visual;
            wear.m_health = health;
            wear.m_noRoofWear = true;
            wear.m_noSupportWear = false;
            wear.m_supports = false;
            // Without fragment roots, breaking the piece does not spawn pieces of the cloned
            // wall's model.
            wear.m_fragmentRoots = null;
        }

        internal static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
                SetLayer(child.gameObject, layer);
        }

        private static void AddPicture(PictureSpec spec)
        {
            var go = Pictures.Register(spec);
            if (go != null)
                PicturePrefabs[spec.Key] = go;
        }

        /// <summary>
        /// The world start is a point where the object database and the scene are filled, so the
        /// config is applied again there.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            private static void Postfix()
            {
                Pieces.ApplyConfig(); // again once the world has started
            }
        }
    }
}

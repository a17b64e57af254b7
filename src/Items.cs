/*
 * Registers one coloured glass item per palette colour once vanilla prefabs exist, and lets the
 * melt recipes be reapplied from config later. Init hooks Add to Jotunn's
 * OnVanillaPrefabsAvailable. Add prepares the materials, then AddOne builds a three-pane model,
 * clones the base nails item through a CustomItem, reskins it and records it in Registered by
 * colour id. ApplyConfig walks Registered to rewrite each recipe's resources, yield and station.
 * Drop looks an item up in ObjectDB and caches its ItemDrop, and MeltRecipe supplies both the
 * first requirements and the reapplied ones.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ChurchGlass.Core;
using ChurchGlass.Visual;
using UnityEngine;

namespace ChurchGlass
{
    /// <summary>
    /// The coloured glass items: clones of bronze nails with a stack of glass panes as their world model
    /// and a painted icon. They are materials, teleportable and have no value.
    /// </summary>
    public static class Items
    {
        /// <summary>
        /// Vanilla item cloned for every colour; Reskin then strips its children, colliders and
        /// mesh components.
        /// </summary>
        private const string BasePrefab = "BronzeNails";

        /// <summary>
        /// Items added by AddOne, keyed by colour id; ApplyConfig only walks these, so a colour
        /// whose clone failed is never reapplied.
        /// </summary>
        private static readonly Dictionary<int, CustomItem> Registered = new Dictionary<int, CustomItem>();
        /// <summary>
        /// Cache for Drop; a cached ItemDrop whose Unity object was destroyed compares equal to
        /// null and is looked up again.
        /// </summary>
        private static readonly Dictionary<int, ItemDrop> Drops = new Dictionary<int, ItemDrop>();

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
        }

        /// <summary>The ItemDrop of a registered colour, cached once found.</summary>
        public static ItemDrop Drop(int colorId)
        {
            ItemDrop drop;
            if (Drops.TryGetValue(colorId, out drop) && drop != null) return drop;
            // Without an ObjectDB instance, or when the prefab is not found, the result is null
            // and nothing is cached, so a later call tries again.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Palette.Get(colorId).ItemPrefab) : null;
            drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) Drops[colorId] = drop;
            return drop;
        }

        private static void Add()
        {
            try
            {
                // Mats.Init comes first because GlassStack hands Mats materials to every pane
                // mesh.
                Mats.Init();
                // An exception ends the loop, so colours after the failing one stay unregistered;
                // it is logged and not rethrown.
                foreach (GlassColor color in Palette.All) AddOne(color);
            }
            catch (Exception e)
            {
                ChurchGlassPlugin.Log.LogError("Could not register the glass items: " + e);
            }
            finally
            {
                // Unsubscribing in finally makes registration run only once, even after an
                // exception, however often the event fires.
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        private static void AddOne(GlassColor c)
        {
            GameObject model = GlassStack(c);
            // Headless servers get no icon; a null icon also leaves m_icons unchanged further
            // down.
            Sprite icon = GUIManager.IsHeadless() ? null
                : IconPainter.Glass(new Color((float)c.R, (float)c.G, (float)c.B));

            // The station name is trimmed and null becomes empty; with MeltYield 5 one craft gives
            // 5 pieces, and 0 would still give 1.
            ItemConfig ic = new ItemConfig
            {
                Name = "$" + c.ItemPrefab,
                Description = "$sg_glass_desc",
                // One recipe per colour: each needs its own dye.
                CraftingStation = (Cfg.StationGlass.Value ?? "").Trim(),
                Amount = Math.Max(1, Cfg.MeltYield.Value),
                Weight = 0.1f,
                StackSize = 100,
                Icon = icon
            };
            // Each (name, amount) pair becomes a requirement with 0 as the third argument and
            // recovery on, the same recover flag ApplyConfig sets later.
            foreach (var ingredient in MeltRecipe(c.Id))
                ic.AddRequirement(new RequirementConfig(ingredient.Item1, ingredient.Item2, 0, true));

            CustomItem custom = new CustomItem(c.ItemPrefab, BasePrefab, ic);
            // The model built above would otherwise be left loose in the scene, so it is
            // destroyed, and the colour is not registered.
            if (custom.ItemPrefab == null)
            {
                UnityEngine.Object.Destroy(model);
                ChurchGlassPlugin.Log.LogError("Cloning " + BasePrefab + " for " + c.ItemPrefab + " failed.");
                return;
            }

            Reskin(custom.ItemPrefab, model);
            // Shared data is changed after Reskin and before AddItem; m_maxQuality 1 leaves the
            // item a single quality level.
            ItemDrop.ItemData.SharedData s = custom.ItemDrop.m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            s.m_maxQuality = 1;
            s.m_teleportable = true;
            s.m_value = 0;
            if (icon != null) s.m_icons = new[] { icon };

            ItemManager.Instance.AddItem(custom);
            Registered[c.Id] = custom;
        }

        /// <summary>The materials of one melt of colour id: the base plus the dye.</summary>
        public static List<(string, int)> MeltRecipe(int colorId)
        {
            ConfigEntry<string> dye;
            // The configured dye is used when Bind made an entry for this id; otherwise the
            // palette's default dye for the colour is used.
            string dyeRecipe = Cfg.Dyes.TryGetValue(colorId, out dye) ? dye.Value : Palette.Get(colorId).Dye;
            // Palette.Merge receives the two recipe strings, base first, and returns the
            // item/amount pairs used as requirements.
            return Palette.Merge(new[] { Cfg.MeltBase.Value, dyeRecipe });
        }

        /// <summary>Re-applies the melt recipes from the config.</summary>
        public static void ApplyConfig()
        {
            // Ingredient names are resolved through ObjectDB, so nothing is changed while it is
            // missing or still has no items.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            // The station is resolved once and shared by every colour's recipe.
            CraftingStation station = Pieces.Station(Cfg.StationGlass.Value, "coloured glass");
            foreach (KeyValuePair<int, CustomItem> e in Registered)
            {
                try
                {
                    Recipe recipe = e.Value.Recipe?.Recipe;
                    // A CustomItem without a recipe is skipped.
                    if (recipe == null) continue;
                    List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                    foreach (var ingredient in MeltRecipe(e.Key))
                    {
                        ItemDrop drop = ObjectDB.instance.GetItemPrefab(ingredient.Item1)?.GetComponent<ItemDrop>();
                        // Unknown names are logged and left out, so a typo in the config drops
                        // that one ingredient instead of failing the recipe.
                        if (drop == null)
                        {
                            ChurchGlassPlugin.Log.LogWarning(e.Value.ItemPrefab.name + " melt: unknown item '" + ingredient.Item1 + "'.");
                            continue;
                        }
                        reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = ingredient.Item2, m_recover = true });
                    }
                    // If no ingredient resolved, the previous resources stay rather than making
                    // the melt free; yield and station are still updated.
                    if (reqs.Count > 0) recipe.m_resources = reqs.ToArray();
                    recipe.m_amount = Math.Max(1, Cfg.MeltYield.Value);
                    recipe.m_craftingStation = station;
                }
                catch (Exception ex)
                {
                    // Each colour has its own try, so one failing recipe still leaves the others
                    // updated.
                    ChurchGlassPlugin.Log.LogWarning("Could not apply a melt recipe: " + ex.Message);
                }
            }
        }

        /// <summary>Three stacked panes of the colour, the item's world model.</summary>
        internal static GameObject GlassStack(GlassColor c)
        {
            // Built inactive so the loose object stays hidden until Reskin parents it under the
            // prefab and activates it.
            GameObject go = new GameObject("sg_glass_model");
            go.SetActive(false);
            for (int i = 0; i < 3; i++)
            {
                GameObject pane = new GameObject("pane" + i);
                pane.transform.SetParent(go.transform, false);
                // Each pane steps up by 0.022 and sideways; pane 2 sits at (0.024, 0.056, -0.02).
                // The X angle of 90 lays every pane flat, while the yaw fans them out at -10, 2
                // and 14 degrees.
                pane.transform.localPosition = new Vector3(0.012f * i, 0.012f + 0.022f * i, -0.01f * i);
                pane.transform.localRotation = Quaternion.Euler(90, 12f * i - 10f, 0);
                pane.transform.localScale = Vector3.one * 0.9f;
                var g = Pieces.AddMesh(pane, "glass", PaneMesh.Glass(ShapeKind.Square, PaneSize.Small, c.Id),
                    new[] { Mats.Shine, Mats.Glow, Mats.Multiply });
                // Shadows are turned off only for the glass mesh; the lead mesh keeps its
                // renderer's default.
                g.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Pieces.AddMesh(pane, "lead", PaneMesh.Lead(ShapeKind.Square, PaneSize.Small), new[] { Mats.Lead });
            }
            return go;
        }

        /// <summary>
        /// Removes the cloned nails' children, colliders, renderer and mesh filter, puts the glass stack
        /// in their place as "model" and gives the item a box collider around it.
        /// </summary>
        private static void Reskin(GameObject prefab, GameObject visual)
        {
            Transform t = prefab.transform;
            // Children are destroyed from the last index down so each removal leaves the lower
            // indices valid; DestroyImmediate removes them at once instead of at the end of the
            // frame.
            for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);
            foreach (Collider col in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(col);
            MeshRenderer mr = prefab.GetComponent<MeshRenderer>();
            if (mr != null) UnityEngine.Object.DestroyImmediate(mr);
            MeshFilter mf = prefab.GetComponent<MeshFilter>();
            if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
            visual.name = "model";
            visual.transform.SetParent(t, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.SetActive(true);
            // The box fits the stack. Its centre x 0.012 and z -0.01 lie midway between pane 0 and
            // pane 2, and its 0.09 height spans y -0.005 to 0.085 around pane heights 0.012 to
            // 0.056.
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            box.center = new Vector3(0.012f, 0.04f, -0.01f);
            box.size = new Vector3(0.30f, 0.09f, 0.30f);
            // The model is moved to the prefab's layer so it shares the item's layer.
            Pieces.SetLayer(visual, prefab.layer);
        }
    }
}

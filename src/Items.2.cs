using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ChurchGlass.Core;
using ChurchGlass.Visual;

namespace ChurchGlass
{
    // One item of melted glass per colour.
    public static class Items
    {
        /// <summary>
        /// Every glass item is cloned from this vanilla prefab; its model and colliders are
        /// replaced in Reskin.
        /// </summary>
        const string BasePrefab = "BronzeNails";
        static readonly Dictionary<int, CustomItem> Registered = new Dictionary<int, CustomItem>();
        static readonly Dictionary<int, ItemDrop> Drops = new Dictionary<int, ItemDrop>();

        public static void Init()
        {
            // The items are added once the vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
        }

        // The item of a colour, looked up by its prefab name and cached.
        public static ItemDrop Drop(int colorId)
        {
            // A cached entry can be a destroyed Unity object, which compares equal to null, so it
            // is looked up again instead of being returned.
            if (Drops.TryGetValue(colorId, out ItemDrop cached) && cached != null) return cached;
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(Palette.Get(colorId).ItemPrefab) : null;
            cached = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Misses are not cached, so a lookup made before ObjectDB is filled is retried on the
            // next call.
            if (cached != null) Drops[colorId] = cached;
            return cached;
        }

        static void Add()
        {
            try
            {
                Mats.Init();
                foreach (GlassColor c in Palette.All) AddOne(c);
            }
            catch (System.Exception ex) { ChurchGlassPlugin.Log.LogError("Could not register the glass items: " + ex); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= Add; }
        }

        static void AddOne(GlassColor c)
        {
            GameObject visual = GlassStack(c);
            // A headless server has no renderer to paint icons with, so items there get none.
            var icon = GUIManager.IsHeadless() ? null
                : IconPainter.Glass(new Color((float)c.R, (float)c.G, (float)c.B));

            ItemConfig cfg = new ItemConfig
            {
                Name = "$" + c.ItemPrefab,
                Description = "$sg_glass_desc",
                CraftingStation = (Cfg.StationGlass.Value ?? "").Trim(),
                Amount = System.Math.Max(1, Cfg.MeltYield.Value),
                Weight = 0.1f,
                StackSize = 100,
                Icon = icon
            };
            // Requirements come from the current config; ApplyConfig rewrites them later when
            // settings change.
            foreach (var part in MeltRecipe(c.Id)) cfg.AddRequirement(new RequirementConfig(part.Item1, part.Item2, 0, true));

            CustomItem item = new CustomItem(c.ItemPrefab, BasePrefab, cfg);
            // The prebuilt visual is not yet owned by any prefab, so it has to be destroyed here
            // or it would remain in the scene.
            if (item.ItemPrefab == null)
            {
                Object.Destroy(visual);
                ChurchGlassPlugin.Log.LogError("Cloning " + BasePrefab + " for " + c.ItemPrefab + " failed.");
                return;
            }

            Reskin(item.ItemPrefab, visual);
            ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            s.m_maxQuality = 1;
            s.m_teleportable = true;
            // A value of zero keeps the glass from being sold to traders.
            s.m_value = 0;
            if (icon != null) s.m_icons = new[] { icon };

            ItemManager.Instance.AddItem(item);
            Registered[c.Id] = item;
        }

        // Every melt takes the base recipe and the colour's dye.
        public static List<(string, int)> MeltRecipe(int colorId)
        {
            return Palette.Merge(Cfg.MeltBase.Value,
                Cfg.Dyes.TryGetValue(colorId, out ConfigEntry<string> dye) ? dye.Value : Palette.Get(colorId).Dye);
        }

        // Applies the configured recipe, yield and station; does nothing while ObjectDB holds no items.
        public static void ApplyConfig()
        {
            // Recipes are resolved against ObjectDB items, which are empty in the main menu;
            // applying then would drop every requirement.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            CraftingStation station = Pieces.Station(Cfg.StationGlass.Value, "coloured glass");
            foreach (KeyValuePair<int, CustomItem> e in Registered)
            {
                try
                {
                    Recipe recipe = e.Value.Recipe?.Recipe;
                    if (recipe == null) continue;
                    List<Piece.Requirement> resources = new List<Piece.Requirement>();
                    foreach (var part in MeltRecipe(e.Key))
                    {
                        string item = part.Item1; int amount = part.Item2;
                        ItemDrop drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                        if (drop == null) ChurchGlassPlugin.Log.LogWarning(e.Value.ItemPrefab.name + " melt: unknown item '" + item + "'.");
                        else resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
                    }
                    // When no item name resolves, the old requirements are kept rather than
                    // leaving the recipe free.
                    if (resources.Count > 0) recipe.m_resources = resources.ToArray();
                    recipe.m_amount = System.Math.Max(1, Cfg.MeltYield.Value);
                    recipe.m_craftingStation = station;
                }
                catch (System.Exception ex) { ChurchGlassPlugin.Log.LogWarning("Could not apply a melt recipe: " + ex.Message); }
            }
        }

        // What the dropped glass looks like: three leaded plates in the glass material.
        internal static GameObject GlassStack(GlassColor c)
        {
            GameObject root = new GameObject("sg_glass_model");
            // Built inactive so the template never appears or updates in the scene until Reskin
            // attaches it to the prefab.
            root.SetActive(false);
            for (int i = 0; i < 3; i++)
            {
                GameObject p = new GameObject("pane" + i);
                p.transform.SetParent(root.transform, false);
                // Each plate sits slightly higher and offset from the one below, and is rotated
                // 12° more, so the three read as a loose pile; the collider in Reskin is centred
                // on this pile.
                p.transform.localPosition = new Vector3(0.012f * i, 0.012f + 0.022f * i, -0.01f * i);
                p.transform.localRotation = Quaternion.Euler(90, 12 * i - 10, 0);
                p.transform.localScale = Vector3.one * 0.9f;
                Pieces.AddMesh(p, "glass", PaneMesh.Glass(ShapeKind.Square, PaneSize.Small, c.Id),
                    Mats.Shine, Mats.Glow, Mats.Multiply).GetComponent<MeshRenderer>().shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                Pieces.AddMesh(p, "lead", PaneMesh.Lead(ShapeKind.Square, PaneSize.Small), Mats.Lead);
            }
            return root;
        }

        // Replaces the model of the cloned item with the glass stack.
        static void Reskin(GameObject prefab, GameObject visual)
        {
            Transform t = prefab.transform;
            // Children are removed in reverse because DestroyImmediate shrinks the child list
            // while iterating.
            for (int i = t.childCount - 1; i >= 0; i--) Object.DestroyImmediate(t.GetChild(i).gameObject);
            foreach (Collider col in prefab.GetComponents<Collider>()) Object.DestroyImmediate(col);
            MeshRenderer r = prefab.GetComponent<MeshRenderer>();
            if (r != null) Object.DestroyImmediate(r);
            MeshFilter f = prefab.GetComponent<MeshFilter>();
            if (f != null) Object.DestroyImmediate(f);
            visual.name = "model";
            visual.transform.SetParent(t, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.SetActive(true);
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            box.center = new Vector3(0.012f, 0.04f, -0.01f);
            box.size = new Vector3(0.3f, 0.09f, 0.3f);
            // The model takes the prefab's layer so it is rendered and hit like the rest of the
            // item.
            Pieces.SetLayer(visual, prefab.layer);
        }
    }
}

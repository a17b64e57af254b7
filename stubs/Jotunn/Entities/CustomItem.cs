// Small working replacement of the Jotunn library for the ChurchGlass mod: a new item cloned
// from a game item, with its recipe.
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>The clone; null when the base prefab does not exist.</summary>
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        /// <summary>Null when the config names no ingredients.</summary>
        public CustomRecipe Recipe { get; }

        /// <summary>
        /// Clones the item prefab named basePrefabName as an inactive prefab called name and
        /// applies the config to it. Ingredients and station are looked up by name now; unknown
        /// ones are left out with a warning.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (prefab == null) return;
            ItemPrefab = prefab;
            ItemDrop = prefab.GetComponent<ItemDrop>();
            // A dropped item is re-created from this prefab.
            ItemDrop.m_itemData.m_dropPrefab = prefab;

            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(itemConfig.Name)) shared.m_name = itemConfig.Name;
            if (itemConfig.Weight.HasValue) shared.m_weight = itemConfig.Weight.Value;
            if (itemConfig.StackSize.HasValue) shared.m_maxStackSize = itemConfig.StackSize.Value;
            if (itemConfig.Icon != null) shared.m_icons = new[] { itemConfig.Icon };

            if (itemConfig.Requirements.Count == 0) return;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = ItemDrop;
            recipe.m_amount = itemConfig.Amount;
            recipe.m_enabled = true;
            recipe.m_craftingStation = Station(itemConfig.CraftingStation, name);
            recipe.m_resources = itemConfig.Requirements.Select(r => r.GetRequirement()).Where(r => r != null).ToArray();
            Recipe = new CustomRecipe(recipe);
        }

        // Empty means none; an unknown name is reported and also gives none.
        internal static CraftingStation Station(string stationName, string owner)
        {
            if (string.IsNullOrWhiteSpace(stationName)) return null;
            CraftingStation station = Lookup.Station(stationName);
            if (station == null) Main.Log.LogWarning(owner + ": no crafting station named '" + stationName + "'.");
            return station;
        }
    }
}

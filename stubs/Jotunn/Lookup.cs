// Small working replacement of the Jotunn library for the ChurchGlass mod: finding the game's
// items and crafting stations by prefab name.
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    internal static class Lookup
    {
        /// <summary>The ItemDrop of the prefab with this name, or null.</summary>
        public static ItemDrop Item(string name)
        {
            GameObject go = PrefabManager.Instance.GetPrefab(name.Trim());
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        /// <summary>The CraftingStation of the prefab with this name, or null.</summary>
        public static CraftingStation Station(string name)
        {
            GameObject go = PrefabManager.Instance.GetPrefab(name.Trim());
            return go != null ? go.GetComponent<CraftingStation>() : null;
        }
    }
}

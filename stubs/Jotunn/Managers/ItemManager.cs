// Small working replacement of the Jotunn library for the ChurchGlass mod: adding custom items
// and their recipes to the game's ObjectDB.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomItem> _items = new List<CustomItem>();

        /// <summary>
        /// Adds the item prefab to ObjectDB (and ZNetScene, so dropped items can be re-created)
        /// and its recipe to ObjectDB.m_recipes; done again for each new ObjectDB by
        /// PrefabManager.RaiseVanillaPrefabsAvailable.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            PrefabManager.Instance.Add(customItem.ItemPrefab);
            _items.Add(customItem);
            AddToObjectDB(customItem);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomItem item in _items) AddToObjectDB(item);
        }

        private static void AddToObjectDB(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            Recipe recipe = item.Recipe?.Recipe;
            if (recipe != null && !db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        }
    }
}

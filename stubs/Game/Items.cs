// Stand-in of the game's items for the ChurchGlass mod: ItemDrop and its data, Inventory, ObjectDB, Recipe.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>An item: as a prefab in ObjectDB, or lying in the world as a stack.</summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        /// <summary>The kind of item; the mod's are materials.</summary>
        public enum ItemType
        {
            Material
        }

        [Serializable]
        public class SharedData
        {
            /// <summary>What the inventory counts the item by.</summary>
            public string m_name = "";
            public int m_maxStackSize = 1;
            /// <summary>The pieces a tool builds (the hammer's table), or null.</summary>
            public PieceTable m_buildPieces;
            public Sprite[] m_icons;

            // Set or read by the mod (some through the Jotunn stand-in); nothing here weighs, trades, wears or swings an item.
            public ItemType m_itemType;
            public int m_maxQuality;
            public float m_weight;
            public int m_value;
            public bool m_teleportable;
            public bool m_useDurability;
            public float m_useDurabilityDrain;
            public Attack m_attack = new Attack();
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        /// <summary>Worn down by the mod's cutting; nothing here reads it.</summary>
        public float m_durability;

        /// <summary>A copy with its own stack; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }
    }

    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A copy in the world drops as its ObjectDB prefab.
        GameObject prefab = ObjectDB.instance != null && m_nview != null ? ObjectDB.instance.GetItemPrefab(m_nview.GetPrefabName()) : null;
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            int stack = m_nview.GetZDO().GetInt(ZDOVars.s_stack, -1);
            if (stack > 0)
            {
                m_itemData.m_stack = stack;
            }
        }
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
        }
    }

    /// <summary>Puts a stack of the item into the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null)
        {
            return null;
        }
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.SetStack(amount);
        return drop;
    }
}

/// <summary>How a tool swings: the animation the mod triggers.</summary>
[Serializable]
public class Attack
{
    public string m_attackAnimation;
}

/// <summary>A grid of stacks (width × height slots); stacks of one item fill up to its stack size.</summary>
public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;

    /// <summary>Raised after any change.</summary>
    public Action m_onChanged;

    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    private int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    /// <summary>Room for stack more of the prefab's item: free space in its stacks plus empty slots.</summary>
    public bool CanAddItem(GameObject prefab, int stack)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && FreeRoom(drop.m_itemData.m_shared) >= stack;
    }

    private int FreeRoom(ItemDrop.ItemData.SharedData shared)
    {
        int max = Math.Max(1, shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (i.m_shared.m_name == shared.m_name)
            {
                room += Math.Max(0, max - i.m_stack);
            }
        }
        return room;
    }

    /// <summary>Adds amount of the prefab's item as far as there is room; true when all of it went in.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>
    /// Adds a stack of the named item; the item added, or null when it is unknown or there is no
    /// room. Quality, variant, crafter and the flags play no part here.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp, bool worldLevelBased)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null || !CanAddItem(prefab, stack))
        {
            return null;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        AddItem(item);
        return item;
    }

    /// <summary>Tops up stacks of the same item first, then fills empty slots; true when all of it went in.</summary>
    private bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left <= 0)
            {
                break;
            }
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_stack < max)
            {
                int n = Math.Min(left, max - i.m_stack);
                i.m_stack += n;
                left -= n;
            }
        }
        bool first = true;
        while (left > 0 && GetEmptySlots() > 0)
        {
            ItemDrop.ItemData stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Math.Min(left, max);
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        Changed();
        return left <= 0;
    }

    /// <summary>How many of the named item there are; every quality and world level counts.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    }

    /// <summary>Takes up to amount of the named item, from the smallest stacks first; quality and world level play no part.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.Where(x => x.m_shared.m_name == name).OrderBy(x => x.m_stack).ToList())
        {
            if (amount <= 0)
            {
                break;
            }
            int n = Math.Min(amount, i.m_stack);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0)
            {
                m_inventory.Remove(i);
            }
        }
        Changed();
    }

    private void Changed()
    {
        m_onChanged?.Invoke();
    }
}

/// <summary>The item prefabs and recipes of the game.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return name == null ? null : GetItemPrefab(name.GetStableHashCode());
    }

    /// <summary>The item prefab of that name hash; items appended to m_items later are found too.</summary>
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject go) && go != null && m_items.Contains(go))
        {
            return go;
        }
        go = m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
        if (go != null)
        {
            m_itemByHash[hash] = go;
        }
        return go;
    }
}

/// <summary>How an item is crafted: what it takes, how many it makes and where.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

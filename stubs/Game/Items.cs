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
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Tool = 19
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            /// <summary>The pieces a tool builds (the hammer's table), or null.</summary>
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        [NonSerialized]
        public bool m_equipped;

        /// <summary>A copy with its own stack and state; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_equipped = false;
            return copy;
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

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina;
}

/// <summary>A grid of stacks (width × height slots); stacks of one item fill up to its stack size.</summary>
public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;

    /// <summary>Raised after any change.</summary>
    public Action m_onChanged;

    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public bool HaveEmptySlot()
    {
        return GetEmptySlots() > 0;
    }

    /// <summary>Room for the stack: free space in stacks of the same item plus empty slots.</summary>
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        return FreeRoom(item.m_shared, item.m_quality) >= stack;
    }

    private int FreeRoom(ItemDrop.ItemData.SharedData shared, int quality)
    {
        int max = Math.Max(1, shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (i.m_shared.m_name == shared.m_name && i.m_quality == quality)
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

    /// <summary>Adds a stack of the named item; the item added, or null when it is unknown or there is no room.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp, bool worldLevelBased)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        if (!CanAddItem(item, stack))
        {
            return null;
        }
        AddItem(item);
        return item;
    }

    /// <summary>Tops up stacks of the same item first, then fills empty slots; true when all of it went in.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left <= 0)
            {
                break;
            }
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < max)
            {
                int n = Math.Min(left, max - i.m_stack);
                i.m_stack += n;
                left -= n;
            }
        }
        bool first = true;
        while (left > 0 && HaveEmptySlot())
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

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality))
            {
                n += i.m_stack;
            }
        }
        return n;
    }

    /// <summary>Takes up to amount of the named item, from the smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.Where(x => x.m_shared.m_name == name
            && (itemQuality < 0 || x.m_quality == itemQuality)).OrderBy(x => x.m_stack).ToList())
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

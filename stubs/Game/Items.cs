// Stand-in for the game's items: item drops and their data, the player's inventory, the item database with its recipes, and piece tables.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    ZNetView m_nview;

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_equipDuration;
            public UnityEngine.Object m_equipStatusEffect;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public HitData.DamageTypes m_damages;
            public int m_toolTier;
        }

        // A copy for another stack: shared data stays shared, custom data is the copy's own.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType switch
        {
            ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest
                or ItemType.Legs or ItemType.Shoulder or ItemType.Utility or ItemType.Tool or ItemType.Torch => true,
            _ => false
        };

        public override string ToString() => (m_dropPrefab != null ? m_dropPrefab.name : m_shared.m_name) + " x" + m_stack;
    }

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        m_itemData.m_customData = new Dictionary<string, string>(m_itemData.m_customData ?? new Dictionary<string, string>());
        Load();
    }

    // Reads the stack and custom data kept in this drop's world record.
    void Load()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        int n = zdo.GetInt("dataCount", 0);
        for (int i = 0; i < n; i++)
            m_itemData.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }

    /// <summary>
    /// Writes only the stack size and the custom data into the record, and Load reads back only
    /// those. The game's own drop also stores durability, quality, variant and crafter, so those
    /// values are lost here when a drop is saved and loaded.
    /// </summary>
    void Save()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("dataCount", m_itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in m_itemData.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
    }

    /// <summary>A drop just spawned into the world: its item data goes into its record.</summary>
    public static void OnCreateNew(ItemDrop item, bool autoPickup)
    {
        if (item == null) return;
        item.m_autoPickup = autoPickup;
        item.Save();
    }
}

public partial class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int SlotCount() => m_width * m_height;

    public static bool Named(ItemDrop.ItemData item, string name) =>
        item != null && (item.m_dropPrefab != null && Utils.GetPrefabName(item.m_dropPrefab) == name || item.m_shared.m_name == name);

    static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_dropPrefab != null ? a.m_dropPrefab == b.m_dropPrefab : a.m_shared == b.m_shared;

    // How many of this kind fit in the free room of existing stacks and the empty slots.
    int Room(ItemDrop.ItemData kind)
    {
        // Items have no grid position in this stub. Room is the number of free slots times the
        // stack size, plus the top-up room in matching stacks that carry no custom data. The game
        // instead places each stack in a cell of the width-by-height grid.
        int max = Mathf.Max(1, kind.m_shared.m_maxStackSize);
        int room = (SlotCount() - m_inventory.Count) * max;
        foreach (var it in m_inventory) if (SameKind(it, kind) && it.m_customData.Count == 0 && kind.m_customData.Count == 0) room += Mathf.Max(0, max - it.m_stack);
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => item != null && Room(item) >= (stack < 0 ? item.m_stack : stack);

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(Template(prefab, drop), stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    static ItemDrop.ItemData Template(GameObject prefab, ItemDrop drop)
    {
        var data = drop.m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_equipped = false;
        return data;
    }

    /// <summary>Puts the item in, topping up stacks of its kind first; false (and nothing added) when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || !CanAddItem(item)) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        if (item.m_customData.Count == 0)
            foreach (var it in m_inventory)
            {
                if (left == 0) break;
                if (!SameKind(it, item) || it.m_customData.Count > 0 || it.m_stack >= max) continue;
                int put = Mathf.Min(left, max - it.m_stack);
                it.m_stack += put;
                left -= put;
            }
        bool first = true;
        while (left > 0)
        {
            var stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Mathf.Min(left, max);
            stack.m_equipped = false;
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        var data = Template(prefab, drop);
        data.m_stack = amount;
        return AddItem(data);
    }

    public bool AddItem(string name, int amount)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        return AddItem(prefab, amount);
    }

    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(it => Named(it, name));

    public int CountItems(string name)
    {
        int n = 0;
        foreach (var it in m_inventory) if (Named(it, name)) n += it.m_stack;
        return n;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>Takes that many of the named kind, last stacks first; false (and nothing taken) when there are fewer.</summary>
    public bool RemoveItem(string name, int amount)
    {
        if (CountItems(name) < amount) return false;
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            var it = m_inventory[i];
            if (!Named(it, name)) continue;
            int take = Mathf.Min(amount, it.m_stack);
            it.m_stack -= take;
            amount -= take;
            if (it.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        return true;
    }
}

// How an item is made: at which station, from what.
public partial class Recipe
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject go in m_items) if (go != null && go.name == name) return go;
        return null;
    }
}

// The build pieces a tool offers, e.g. the hammer's "_HammerPieceTable".
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    public Piece GetPiece(string name)
    {
        foreach (GameObject go in m_pieces)
            if (go != null && (go.name == name || Utils.GetPrefabName(go) == name)) return go.GetComponent<Piece>();
        return null;
    }
}

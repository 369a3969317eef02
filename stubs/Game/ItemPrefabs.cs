// Stand-in for the game's item, player and ship prefabs, in their plainest form, and the tools' build tables.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static partial class VanillaPrefabs
{
    static GameObject s_itemHold;

    /// <summary>Adds the item prefabs (with the hammer, cultivator and hoe tables filled from the pieces already in the list),
    /// the "Player" prefab and the "Karve" ship. They are made under an inactive holder, so none of them wakes.</summary>
    public static void AddItems(List<GameObject> into)
    {
        foreach (var (name, shown) in new[] { ("Wood", "Wood"), ("Stone", "Stone"), ("Chitin", "Chitin"), ("Resin", "Resin"), ("Coal", "Coal"),
                     ("CopperOre", "Copper ore"), ("Copper", "Copper"), ("IronScrap", "Scrap iron"), ("Iron", "Iron"), ("Flax", "Flax"),
                     ("LinenThread", "Linen thread"), ("Sap", "Sap"), ("Eitr", "Eitr"), ("Softtissue", "Soft tissue"), ("Barley", "Barley"),
                     ("BarleyFlour", "Barley flour"), ("CarrotSeeds", "Carrot seeds") })
            into.Add(Item(name, shown, ItemType.Material, 50));
        into.Add(Item("Carrot", "Carrot", ItemType.Consumable, 50));
        into.Add(Item("Wishbone", "Wishbone", ItemType.Utility, 1, "wishbone"));
        into.Add(Item("CelebrationHorn", "Horn of Celebration", ItemType.Utility, 1, "horn_celebration"));
        GameObject axe = Item("AxeStone", "Stone axe", ItemType.OneHandedWeapon, 1);
        axe.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_slash = 10f, m_chop = 20f };
        into.Add(axe);
        into.Add(Tool("Hammer", "Hammer", "_HammerPieceTable"));
        into.Add(Tool("Cultivator", "Cultivator", "_CultivatorPieceTable"));
        into.Add(Tool("Hoe", "Hoe", "_HoePieceTable"));
        into.Add(PlayerPrefab());
        into.Add(Karve());
        FillPieceTables(into);
    }

    /// <summary>Puts every piece prefab of the list into its tool's table: plants and cultivating ops on the cultivator,
    /// other terrain ops on the hoe, the rest on the hammer. Safe to call again once more pieces exist.</summary>
    public static void FillPieceTables(IEnumerable<GameObject> prefabs)
    {
        var tables = new Dictionary<string, PieceTable>();
        foreach (GameObject go in prefabs)
        {
            PieceTable t = go != null && go.GetComponent<ItemDrop>() != null ? go.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (t != null) tables[t.name] = t;
        }
        foreach (GameObject go in prefabs)
        {
            if (go == null || go.GetComponent<Piece>() == null) continue;
            TerrainOp op = go.GetComponent<TerrainOp>();
            TerrainModifier mod = go.GetComponent<TerrainModifier>();
            bool cultivates = op != null && op.m_settings != null && op.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate
                || mod != null && mod.m_paintType == TerrainModifier.PaintType.Cultivate;
            string table = go.GetComponent<Plant>() != null || cultivates ? "_CultivatorPieceTable"
                : op != null || mod != null ? "_HoePieceTable" : "_HammerPieceTable";
            if (tables.TryGetValue(table, out PieceTable t) && !t.m_pieces.Contains(go)) t.m_pieces.Add(go);
        }
    }

    static GameObject Held(string name)
    {
        if (s_itemHold == null)
        {
            s_itemHold = new GameObject("_VanillaItems");
            s_itemHold.SetActive(false);
        }
        var go = new GameObject(name);
        go.transform.SetParent(s_itemHold.transform, false);
        return go;
    }

    static GameObject Item(string prefab, string displayName, ItemType type, int maxStack, string icon = null)
    {
        GameObject go = Held(prefab);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = go;
        data.m_shared.m_name = displayName;
        data.m_shared.m_itemType = type;
        data.m_shared.m_maxStackSize = maxStack;
        // The icon is a bare Sprite that carries only a name and no image, whereas the game's
        // items have drawn icons.
        if (icon != null) data.m_shared.m_icons = new[] { new Sprite { name = icon } };
        return go;
    }

    static GameObject Tool(string prefab, string displayName, string tableName)
    {
        GameObject go = Item(prefab, displayName, ItemType.Tool, 1);
        var table = new GameObject(tableName);
        table.transform.SetParent(go.transform, false);
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
        return go;
    }

    static GameObject PlayerPrefab()
    {
        GameObject go = Held("Player");
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>().isKinematic = true;
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 1f, 0f);
        body.radius = 0.4f;
        body.height = 2f;
        // This Player prefab has only a net view, transform sync, a kinematic body, a capsule and
        // the Player component. The game's player prefab also carries a model, an animator and
        // many more parts.
        go.AddComponent<Player>().m_name = "Human";
        return go;
    }

    static GameObject Karve()
    {
        GameObject go = Held("Karve");
        go.layer = LayerMask.NameToLayer("vehicle");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>();
        BoxCollider hull = go.AddComponent<BoxCollider>();
        hull.center = new Vector3(0f, 0.5f, 0f);
        hull.size = new Vector3(2.5f, 1.5f, 8f);
        var floating = new GameObject("FloatCollider");
        floating.transform.SetParent(go.transform, false);
        BoxCollider floatBox = floating.AddComponent<BoxCollider>();
        floatBox.isTrigger = true;
        floatBox.size = new Vector3(2.5f, 0.5f, 8f);
        // The ship gets only a hull box and its float collider. The game's Karve also has its
        // sail, steering, storage and wear parts.
        go.AddComponent<Ship>().m_floatCollider = floatBox;
        return go;
    }
}

// Stand-in for the game's piece, station, crop, creature, terrain-op and effect prefabs, in their plainest form.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaPrefabs
{
    static GameObject s_pieceHold;

    /// <summary>Adds the piece, station, crop, leviathan, tree, terrain-op and effect prefabs. Their costs and conversions name
    /// items found in the list itself, else through <paramref name="items"/>, else in ObjectDB; then the tools' tables are
    /// filled again. They are made under an inactive, kept holder, so none of them wakes; a second call replaces the first set.</summary>
    public static void AddPieces(List<GameObject> into, Func<string, GameObject> items = null)
    {
        ItemDrop Item(string name)
        {
            GameObject go = into.Find(g => g != null && g.name == name && g.GetComponent<ItemDrop>() != null);
            if (go == null && items != null) go = items(name);
            if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }
        Piece.Requirement[] Cost(params (string item, int amount)[] cost)
        {
            var list = new List<Piece.Requirement>();
            foreach (var c in cost)
            {
                ItemDrop drop = Item(c.item);
                if (drop != null) list.Add(new Piece.Requirement { m_resItem = drop, m_amount = c.amount, m_recover = true });
            }
            return list.ToArray();
        }

        if (s_pieceHold != null) UnityEngine.Object.DestroyImmediate(s_pieceHold);
        GameObject waterImpact = Effect("fx_WaterImpact_Big");
        GameObject reaction = Effect("fx_leviathan_reaction");
        GameObject leave = Effect("fx_leviathan_leave");
        GameObject produce = Effect("fx_smelter_produce");
        into.AddRange(new[] { waterImpact, reaction, leave, produce });
        foreach (GameObject go in into)
            if (go != null && go.GetComponent<Ship>() != null) go.GetComponent<Ship>().m_waterImpactEffect = Effects(waterImpact);

        Color stone = new Color(0.55f, 0.55f, 0.55f), wood = new Color(0.45f, 0.3f, 0.15f);
        into.Add(Building("stone_floor_2x2", "Stone floor 2x2", WearNTear.MaterialType.Stone, new Vector3(2f, 0.5f, 2f), new Vector3(0f, 0.25f, 0f), stone, Cost(("Stone", 6))));
        into.Add(Building("wood_floor", "Wood floor 2x2", WearNTear.MaterialType.Wood, new Vector3(2f, 0.2f, 2f), new Vector3(0f, 0.1f, 0f), wood, Cost(("Wood", 2))));
        into.Add(Building("wood_pole2", "Wood pole 2m", WearNTear.MaterialType.Wood, new Vector3(0.2f, 2f, 0.2f), Vector3.zero, wood, Cost(("Wood", 1))));
        into.Add(Building("wood_roof", "Wood roof", WearNTear.MaterialType.Wood, new Vector3(2f, 0.2f, 2f), Vector3.zero, wood, Cost(("Wood", 2))));
        GameObject torch = Building("piece_groundtorch_wood", "Standing wood torch", WearNTear.MaterialType.Wood, new Vector3(0.2f, 1.5f, 0.2f), new Vector3(0f, 0.75f, 0f), wood, Cost(("Wood", 2), ("Resin", 2)));
        GameObject fire = Child(torch, "fire", new Vector3(0f, 1.6f, 0f));
        BoxCollider heat = fire.AddComponent<BoxCollider>();
        heat.isTrigger = true;
        heat.size = new Vector3(0.6f, 0.6f, 0.6f);
        fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning | EffectArea.Type.Heat | EffectArea.Type.Fire;
        into.Add(torch);
        GameObject bench = Building("piece_workbench", "Workbench", WearNTear.MaterialType.Wood, new Vector3(2f, 1f, 1f), new Vector3(0f, 0.5f, 0f), wood, Cost(("Wood", 10)));
        bench.AddComponent<CraftingStation>();
        into.Add(bench);

        GameObject Station(string name, string title, WearNTear.MaterialType material, Piece.Requirement[] cost, (string from, string to)[] conversions,
            string fuel, int maxOre, int maxFuel, int fuelPerProduct, float secPerProduct, bool spawnStack)
        {
            GameObject go = Building(name, title, material, new Vector3(2f, 2.5f, 2f), new Vector3(0f, 1.25f, 0f), material == WearNTear.MaterialType.Stone ? stone : wood, cost);
            Smelter s = go.AddComponent<Smelter>();
            s.m_name = title;
            foreach (var c in conversions)
            {
                ItemDrop from = Item(c.from), to = Item(c.to);
                if (from != null && to != null) s.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
            }
            s.m_fuelItem = fuel != null ? Item(fuel) : null;
            s.m_maxOre = maxOre;
            s.m_maxFuel = maxFuel;
            s.m_fuelPerProduct = fuelPerProduct;
            s.m_secPerProduct = secPerProduct;
            s.m_spawnStack = spawnStack;
            s.m_produceEffects = Effects(produce);
            s.m_outputPoint = Child(go, "output", new Vector3(0f, 0.5f, 1.6f)).transform;
            return go;
        }
        var ores = new[] { ("CopperOre", "Copper"), ("IronScrap", "Iron") };
        into.Add(Station("smelter", "Smelter", WearNTear.MaterialType.Stone, Cost(("Stone", 20), ("Wood", 5)), ores, "Coal", 10, 20, 2, 30f, false));
        into.Add(Station("blastfurnace", "Blast furnace", WearNTear.MaterialType.Stone, Cost(("Stone", 20), ("Copper", 5)), ores, "Coal", 10, 20, 2, 30f, false));
        into.Add(Station("charcoal_kiln", "Charcoal kiln", WearNTear.MaterialType.Stone, Cost(("Stone", 20)), new[] { ("Wood", "Coal") }, null, 25, 0, 0, 15f, false));
        into.Add(Station("windmill", "Windmill", WearNTear.MaterialType.Wood, Cost(("Wood", 20), ("Stone", 10)), new[] { ("Barley", "BarleyFlour") }, null, 50, 0, 0, 10f, true));
        into.Add(Station("piece_spinningwheel", "Spinning wheel", WearNTear.MaterialType.Wood, Cost(("Wood", 10)), new[] { ("Flax", "LinenThread") }, null, 40, 0, 0, 15f, true));
        into.Add(Station("eitrrefinery", "Eitr refinery", WearNTear.MaterialType.Stone, Cost(("Stone", 20), ("Copper", 5)), new[] { ("Softtissue", "Eitr") }, "Sap", 20, 20, 1, 40f, false));

        foreach (var crop in new[] { ("Barley", "Barley", "Barley"), ("Carrot", "Carrot", "CarrotSeeds") })
        {
            GameObject ripe = Held("Pickable_" + crop.Item1, "piece_nonsolid");
            ripe.AddComponent<ZNetView>();
            Solid(ripe, new Vector3(0.4f, 0.8f, 0.4f), new Vector3(0f, 0.4f, 0f), new Color(0.8f, 0.7f, 0.2f));
            ripe.AddComponent<Pickable>();
            into.Add(ripe);

            GameObject sapling = Held("sapling_" + crop.Item1.ToLowerInvariant(), "piece_nonsolid");
            sapling.AddComponent<ZNetView>();
            Solid(sapling, new Vector3(0.3f, 0.4f, 0.3f), new Vector3(0f, 0.2f, 0f), new Color(0.3f, 0.6f, 0.2f));
            Piece piece = sapling.AddComponent<Piece>();
            piece.m_name = crop.Item2 + " sapling";
            piece.m_groundOnly = true;
            piece.m_cultivatedGroundOnly = true;
            piece.m_resources = Cost((crop.Item3, 1));
            Plant plant = sapling.AddComponent<Plant>();
            plant.m_name = crop.Item2;
            plant.m_grownPrefabs = new[] { ripe };
            plant.m_destroyIfCantGrow = true;
            into.Add(sapling);
        }

        foreach (var op in new[] { ("cultivate_v2", "Cultivate", TerrainModifier.PaintType.Cultivate), ("path_v2", "Path", TerrainModifier.PaintType.Dirt),
                     ("paved_road_v2", "Paved road", TerrainModifier.PaintType.Paved), ("replant_v2", "Replant", TerrainModifier.PaintType.Reset) })
        {
            GameObject go = Held(op.Item1, "piece");
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = op.Item2;
            TerrainOp t = go.AddComponent<TerrainOp>();
            t.m_settings.m_paintRadius = 1.5f;
            t.m_settings.m_paintType = op.Item3;
            into.Add(go);
        }

        into.Add(LeviathanPrefab(reaction, leave));
        FillPieceTables(into);
    }

    static GameObject Held(string name, string layer)
    {
        if (s_pieceHold == null)
        {
            s_pieceHold = new GameObject("_VanillaPieces");
            s_pieceHold.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_pieceHold);
        }
        var go = new GameObject(name) { layer = Math.Max(0, LayerMask.NameToLayer(layer)) };
        go.transform.SetParent(s_pieceHold.transform, false);
        return go;
    }

    static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    static MeshRenderer Look(GameObject go, Vector3 size, Vector3 center, Color colour)
    {
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        Transform root = go.transform;
        while (root.parent != null && root.parent.gameObject != s_pieceHold) root = root.parent;
        var mat = new Material(Shader.Find("Standard")) { name = root.name + "_mat" };
        mat.color = colour;
        r.sharedMaterials = new[] { mat };
        r.localBounds = new Bounds(center, size);
        return r;
    }

    static BoxCollider Solid(GameObject go, Vector3 size, Vector3 center, Color colour)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        Look(go, size, center, colour);
        return box;
    }

    static EffectList Effects(params GameObject[] prefabs)
    {
        var list = new EffectList { m_effectPrefabs = new EffectList.EffectData[prefabs.Length] };
        for (int i = 0; i < prefabs.Length; i++) list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = prefabs[i], m_attach = true };
        return list;
    }

    /// <summary>
    /// Effect prefabs here are bare, with a ParticleSystem and an AudioSource that have nothing
    /// set. The game's effects carry their own particle settings and sounds.
    /// </summary>
    static GameObject Effect(string name)
    {
        GameObject go = Held(name, "effect");
        go.AddComponent<ParticleSystem>();
        go.AddComponent<AudioSource>();
        return go;
    }

    static Color Shade(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a);

    // A built piece: a box of the piece's size, with new, worn and broken looks.
    static GameObject Building(string name, string title, WearNTear.MaterialType material, Vector3 size, Vector3 center, Color colour, Piece.Requirement[] cost)
    {
        // Each piece here is a box collider plus plain-coloured renderers on its new, worn and
        // broken children, with no mesh. The game's pieces carry modelled meshes.
        GameObject go = Held(name, "piece");
        go.AddComponent<ZNetView>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = title;
        piece.m_resources = cost;
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_materialType = material;
        wear.m_health = material == WearNTear.MaterialType.Wood ? 400f : 1500f;
        wear.m_new = Child(go, "new", Vector3.zero);
        wear.m_worn = Child(go, "worn", Vector3.zero);
        wear.m_broken = Child(go, "broken", Vector3.zero);
        Look(wear.m_new, size, center, colour);
        Look(wear.m_worn, size, center, Shade(colour, 0.8f));
        Look(wear.m_broken, size, center, Shade(colour, 0.6f));
        wear.m_worn.SetActive(false);
        wear.m_broken.SetActive(false);
        return go;
    }

    // The leviathan: a long back standing 6.5 m out of the water, mineable, with growth and a rock on it.
    static GameObject LeviathanPrefab(GameObject reaction, GameObject leave)
    {
        GameObject go = Held("Leviathan", "Default");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.mass = 5000f;
        Solid(go, new Vector3(10f, 10f, 30f), new Vector3(0f, 1.5f, 0f), new Color(0.3f, 0.3f, 0.35f));
        Leviathan lev = go.AddComponent<Leviathan>();
        lev.m_reactionEffects = Effects(reaction);
        lev.m_leaveEffects = Effects(leave);
        go.AddComponent<MineRock>().m_name = "Leviathan";
        var green = new Color(0.2f, 0.4f, 0.15f);
        Solid(Child(go, "Pine_Small", new Vector3(3f, 6.5f, 6f)), new Vector3(0.5f, 4f, 0.5f), new Vector3(0f, 2f, 0f), green);
        Solid(Child(go, "Pine_Small (1)", new Vector3(-3f, 6.5f, -4f)), new Vector3(0.5f, 4f, 0.5f), new Vector3(0f, 2f, 0f), green);
        Solid(Child(go, "Bush_a", new Vector3(1.5f, 6.5f, -9f)), new Vector3(1.5f, 1f, 1.5f), new Vector3(0f, 0.5f, 0f), green);
        Solid(Child(go, "tree_stub", new Vector3(-2f, 6.5f, 10f)), new Vector3(0.6f, 0.5f, 0.6f), new Vector3(0f, 0.25f, 0f), green);
        Solid(Child(go, "rock_back", new Vector3(0f, 6.5f, 0f)), new Vector3(3f, 0.6f, 4f), new Vector3(0f, 0.3f, 0f), new Color(0.4f, 0.4f, 0.4f));
        return go;
    }
}

// Stand-in for the game's world: networked objects (ZNetView, ZNetScene, ZSyncTransform), zones, the world generator, terrain and Game.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO s_handedIn;
    internal ZDO m_zdo;
    internal uint m_poseSeen;
    bool m_madeHere;

    void Awake()
    {
        if (m_forceDisableInit) return;
        ZDO zdo = s_handedIn;
        s_handedIn = null;
        if (zdo == null)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            zdo.SetRotation(transform.rotation);
            m_madeHere = true;
        }
        m_zdo = zdo;
        m_poseSeen = zdo.m_poseRevision;
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[zdo] = this;
    }

    // An object placed after it was made takes its record along to where it stands.
    void Start()
    {
        if (!m_madeHere || !IsValid() || m_poseSeen != m_zdo.m_poseRevision) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
        m_poseSeen = m_zdo.m_poseRevision;
    }

    void OnDestroy()
    {
        ZNetScene scene = ZNetScene.instance;
        if (m_zdo != null && scene != null && scene.m_instances.TryGetValue(m_zdo, out ZNetView v) && ReferenceEquals(v, this))
            scene.m_instances.Remove(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.GetOwner() != 0;
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}

// The owner's transform goes into its record each frame, unless the record was moved and the scene has yet to apply it.
public partial class ZSyncTransform : MonoBehaviour
{
    ZNetView m_view;

    void Awake() { m_view = GetComponent<ZNetView>(); }

    void LateUpdate()
    {
        // Only the owner's side runs here; the game's ZSyncTransform also moves objects owned
        // elsewhere toward their record's pose, which in this stub is left to ZNetScene.Update
        // snapping them there.
        if (m_view == null || !m_view.IsOwner()) return;
        ZDO zdo = m_view.GetZDO();
        if (m_view.m_poseSeen != zdo.m_poseRevision) return;
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
        m_view.m_poseSeen = zdo.m_poseRevision;
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    const int LoadSectors = 2;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    readonly HashSet<ZDO> m_unbuildable = new HashSet<ZDO>();
    int m_prefabsSeen;

    /// <summary>Starts a fresh world: every networked object and record of the last one goes, then a new
    /// ZDOMan, WorldGenerator, ZNet, ZoneSystem, ZNetScene (with these prefabs), Game and ZRoutedRpc(true).</summary>
    public static GameObject ResetWorld(IEnumerable<GameObject> prefabs)
    {
        foreach (ZNetView view in FindObjectsByType<ZNetView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (view != null && view.m_zdo != null) DestroyImmediate(view.gameObject);
        if (instance != null) DestroyImmediate(instance.gameObject);
        instance = null;
        ZNet.instance = null;
        ZoneSystem.instance = null;
        Game.instance = null;
        ZRoutedRpc.instance = null;

        new ZDOMan();
        new WorldGenerator();
        var root = new GameObject("_NetScene");
        root.AddComponent<ZNet>();
        root.AddComponent<ZoneSystem>();
        ZNetScene scene = root.AddComponent<ZNetScene>();
        if (prefabs != null) foreach (GameObject p in prefabs) scene.AddPrefab(p);
        root.AddComponent<Game>();
        new ZRoutedRpc(true);
        return root;
    }

    void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs.ToArray()) AddPrefab(p);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        int hash = prefab.name.GetStableHashCode();
        m_namedPrefabs[hash] = prefab;
        if (Game.instance != null && prefab.GetComponent<TeleportWorld>() != null) Game.instance.PortalPrefabHash.Add(hash);
    }

    public GameObject GetPrefab(string name) => GetPrefab((name ?? "").GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject p) && p != null) return p;
        foreach (GameObject q in m_prefabs)
            if (q != null && q.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = q; return q; }
        return null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;

    /// <summary>Makes the object for a record, at the record's place; its ZNetView takes that record.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return null;
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || prefab.GetComponent<ZNetView>() == null) return null;
        ZNetView.s_handedIn = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_handedIn = null; }
    }

    /// <summary>Destroys a networked object together with its record.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null)
        {
            ZDO zdo = view.m_zdo;
            m_instances.Remove(zdo);
            view.m_zdo = null;
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view == null) return;
        view.m_zdo = null;
        Object.Destroy(view.gameObject);
    }

    // Each frame: drop lost instances, put objects whose record moved where the record says, and
    // build the records near the local player that have no object.
    void Update()
    {
        List<ZDO> gone = null;
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            ZDO zdo = kv.Key;
            ZNetView view = kv.Value;
            if (view == null || !zdo.IsValid()) { (gone ?? (gone = new List<ZDO>())).Add(zdo); continue; }
            if (view.m_poseSeen == zdo.m_poseRevision) continue;
            view.m_poseSeen = zdo.m_poseRevision;
            view.transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
        }
        if (gone != null)
            foreach (ZDO zdo in gone)
            {
                ZNetView view = m_instances[zdo];
                m_instances.Remove(zdo);
                if (view != null) Object.Destroy(view.gameObject);
            }
        CreateNearby();
    }

    void CreateNearby()
    {
        // Loading centres on the local player and covers a fixed square of five by five sectors,
        // and objects are never unloaded when the player moves away; the game centres on the
        // network reference position and destroys objects that fall outside the active area.
        Player local = Player.m_localPlayer;
        if (local == null || ZDOMan.instance == null) return;
        if (m_prefabs.Count != m_prefabsSeen) { m_prefabsSeen = m_prefabs.Count; m_unbuildable.Clear(); }
        ZoneSystem.SectorIndex centre = ZoneSystem.GetSectorIndex(local.transform.position);
        List<ZDO> todo = null;
        for (int dx = -LoadSectors; dx <= LoadSectors; dx++)
            for (int dz = -LoadSectors; dz <= LoadSectors; dz++)
            {
                List<ZDO> list = ZDOMan.instance.GetSector(new ZoneSystem.SectorIndex(centre.Sector.x + dx, centre.Sector.z + dz));
                if (list == null) continue;
                foreach (ZDO zdo in list)
                    if (!m_instances.ContainsKey(zdo) && !m_unbuildable.Contains(zdo)) (todo ?? (todo = new List<ZDO>())).Add(zdo);
            }
        if (todo == null) return;
        foreach (ZDO zdo in todo)
        {
            if (m_instances.ContainsKey(zdo)) continue;
            CreateObject(zdo);
            if (!m_instances.ContainsKey(zdo)) m_unbuildable.Add(zdo);
        }
    }
}

public partial class ZoneSystem : MonoBehaviour
{
    const float ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    public partial struct SectorIndex : System.IEquatable<SectorIndex>
    {
        public readonly (int x, int z) Sector;
        public SectorIndex(int x, int z) { Sector = (x, z); }
        public bool Equals(SectorIndex other) => Sector == other.Sector;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => Sector.GetHashCode();
        public override string ToString() => Sector.ToString();
    }

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static SectorIndex GetSectorIndex(Vector3 point) =>
        new SectorIndex(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
}

// One round island at the origin and open sea around it.
public partial class WorldGenerator
{
    public static WorldGenerator instance;
    internal const float Plateau = 90f, Shore = 150f, Shelf = 250f;
    internal const float TopHeight = 40f, ShoreHeight = 24f, SeaFloor = -10f;

    public WorldGenerator() { instance = this; }

    internal static float Ground(float x, float z)
    {
        float r = Mathf.Sqrt(x * x + z * z);
        if (r <= Plateau) return TopHeight;
        if (r <= Shore) return Mathf.Lerp(TopHeight, ShoreHeight, (r - Plateau) / (Shore - Plateau));
        if (r <= Shelf) return Mathf.Lerp(ShoreHeight, SeaFloor, (r - Shore) / (Shelf - Shore));
        return SeaFloor;
    }

    static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

    public float GetHeight(float wx, float wy) => Ground(wx, wy);

    /// <summary>
    /// Only Ocean or Meadows come back, and waterAlwaysOcean has no effect, while the game's
    /// generator chooses among all its biomes.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        Ground(wx, wy) < WaterLevel - oceanLevel ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    // Every biome here shares the island's one ground shape.
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shapeOnly = false)
    {
        // The biome, preGeneration and shapeOnly arguments have no effect and the mask is always
        // all zero; the game's generator shapes the height by biome and fills the mask from it.
        mask = new Color(0f, 0f, 0f, 0f);
        return Ground(wx, wy);
    }
}

// The island's terrain: tiles of box colliders up to the ground height, and the paint laid on the ground.
public partial class Heightmap : MonoBehaviour
{
    const float Tile = 10f, Lowest = 20f;
    static GameObject s_island;
    static readonly List<Heightmap> s_all = new List<Heightmap>();
    readonly List<(Vector3 at, float radius, TerrainModifier.PaintType type)> m_paint = new List<(Vector3, float, TerrainModifier.PaintType)>();
    Bounds m_area;

    /// <summary>Builds the island's terrain object (replacing one built before) and returns it.</summary>
    public static GameObject CreateIsland()
    {
        if (s_island != null) DestroyImmediate(s_island);
        int layer = LayerMask.NameToLayer("terrain");
        var root = new GameObject("Island") { layer = layer };
        Heightmap map = root.AddComponent<Heightmap>();
        float reach = WorldGenerator.Shelf;
        map.m_area = new Bounds(Vector3.zero, new Vector3(reach * 2f, 200f, reach * 2f));
        for (float x = -reach + Tile / 2f; x < reach; x += Tile)
            for (float z = -reach + Tile / 2f; z < reach; z += Tile)
            {
                float top = WorldGenerator.Ground(x, z);
                if (top < Lowest) continue;
                var tile = new GameObject("ground") { layer = layer };
                tile.transform.SetParent(root.transform, false);
                tile.transform.position = new Vector3(x, 0f, z);
                BoxCollider box = tile.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, (top + WorldGenerator.SeaFloor) / 2f, 0f);
                box.size = new Vector3(Tile, top - WorldGenerator.SeaFloor, Tile);
            }
        s_island = root;
        return root;
    }

    void Awake() { s_all.Add(this); }
    void OnDestroy() { s_all.Remove(this); }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_all)
        {
            if (map == null) continue;
            Bounds b = map.m_area;
            if (point.x >= b.min.x && point.x <= b.max.x && point.z >= b.min.z && point.z <= b.max.z) return map;
        }
        return null;
    }

    public void Paint(Vector3 point, float radius, TerrainModifier.PaintType type)
    {
        if (type != TerrainModifier.PaintType.ClearVegetation) m_paint.Add((point, radius, type));
    }

    public bool IsCultivated(Vector3 point)
    {
        // The most recent stroke covering the point decides, so later paint of another type undoes
        // cultivation; the game reads cultivation from the terrain's paint mask.
        for (int i = m_paint.Count - 1; i >= 0; i--)
        {
            var p = m_paint[i];
            float dx = point.x - p.at.x, dz = point.z - p.at.z;
            if (dx * dx + dz * dz <= p.radius * p.radius) return p.type == TerrainModifier.PaintType.Cultivate;
        }
        return false;
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public readonly HashSet<int> PortalPrefabHash = new HashSet<int>();

    void Awake()
    {
        instance = this;
        if (ZNetScene.instance == null) return;
        foreach (GameObject p in ZNetScene.instance.m_prefabs)
            if (p != null && p.GetComponent<TeleportWorld>() != null) PortalPrefabHash.Add(p.name.GetStableHashCode());
    }

    void OnDestroy() { if (instance == this) instance = null; }
}

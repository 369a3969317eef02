// Stand-in for the game's crops: Plant (health, room, growing into its ripe prefab).
using System;
using UnityEngine;

public partial class Plant
{
    public string m_name = "";
    public float m_growTime = 30f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 0.5f;
    public bool m_needCultivatedGround = true;
    public bool m_destroyIfCantGrow;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
    public float m_attachDistance;
    public EffectList m_growEffect = new EffectList();
    [NonSerialized] public Vector3 m_attachPos, m_attachNormal;
    [NonSerialized] public Quaternion m_attachRot = Quaternion.identity;
    [NonSerialized] public Status m_status = Status.Healthy;
    [NonSerialized] public ZNetView m_nview;

    const string PlantTimeKey = "plantTime";

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        // The planting time is taken from Time.time. The game's Plant stores ticks from the
        // network clock instead, so its age carries across sessions and peers.
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(PlantTimeKey, -1f) < 0f) m_nview.GetZDO().Set(PlantTimeKey, Time.time);
        InvokeRepeating(nameof(SUpdate), 1f, 1f);
    }

    double TimeSincePlanted() => m_nview != null && m_nview.IsValid() ? Time.time - m_nview.GetZDO().GetFloat(PlantTimeKey, Time.time) : 0.0;

    void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        double age = TimeSincePlanted();
        UpdateHealth(age);
        // Here a plant is due at exactly m_growTime. The game's Plant picks its grow time between
        // m_growTime and m_growTimeMax.
        if (age < m_growTime) return;
        if (GetStatus() == Status.Healthy || m_destroyIfCantGrow) Grow();
    }

    public Status GetStatus() => m_status;

    public void UpdateHealth(double timeSincePlanted)
    {
        Vector3 p = transform.position;
        WorldGenerator world = WorldGenerator.instance;
        ZoneSystem zone = ZoneSystem.instance;
        if (!HaveGrowSpace()) m_status = Status.NotEnoughSpace;
        else if (world != null && (world.GetBiome(p.x, p.z, 0.02f, false) & m_biome) == 0) m_status = Status.WrongBiome;
        else if (zone != null && p.y < zone.m_waterLevel) m_status = Status.TooWet;
        else if (m_needCultivatedGround && !Cultivated(p)) m_status = Status.NotCultivated;
        else if (m_attachDistance > 0f && !GetClosestAttachPosRot(out m_attachPos, out m_attachRot, out m_attachNormal)) m_status = Status.NoAttachPiece;
        else m_status = Status.Healthy;
    }

    static bool Cultivated(Vector3 p)
    {
        Heightmap map = Heightmap.FindHeightmap(p);
        return map != null && map.IsCultivated(p);
    }

    // Room to grow: nothing but the ground, characters and loose items within the grow radius.
    public bool HaveGrowSpace()
    {
        foreach (Collider c in Physics.OverlapSphere(transform.position, m_growRadius, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (c == null || c.transform.IsChildOf(transform)) continue;
            if (c.GetComponentInParent<Heightmap>() != null || c.GetComponentInParent<Character>() != null
                || c.GetComponentInParent<ItemDrop>() != null) continue;
            return false;
        }
        return true;
    }

    // The nearest point of a piece within the attach distance, with the way it faces.
    public bool GetClosestAttachPosRot(out Vector3 pos, out Quaternion rot, out Vector3 normal)
    {
        Vector3 me = transform.position;
        pos = me; rot = transform.rotation; normal = Vector3.up;
        float best = float.MaxValue;
        bool found = false;
        foreach (Collider c in Physics.OverlapSphere(me, m_attachDistance, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (c == null || c.transform.IsChildOf(transform) || c.GetComponentInParent<Piece>() == null) continue;
            Vector3 at = c.ClosestPoint(me);
            float d = (at - me).sqrMagnitude;
            if (d >= best) continue;
            best = d;
            pos = at;
            found = true;
        }
        if (!found) return false;
        Vector3 away = me - pos;
        normal = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.up;
        rot = Quaternion.LookRotation(Mathf.Abs(normal.y) > 0.99f ? transform.forward : normal);
        return true;
    }

    // The ripe plant takes this one's place; an unhealthy one grows nothing and may die.
    public GameObject Grow()
    {
        if (m_status != Status.Healthy)
        {
            if (m_destroyIfCantGrow) Remove();
            return null;
        }
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0) return null;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (prefab == null) return null;
        Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        GameObject grown = UnityEngine.Object.Instantiate(prefab, transform.position, rot);
        m_growEffect?.Create(transform.position, rot);
        Remove();
        return grown;
    }

    void Remove()
    {
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

// Stand-in for the game's building pieces: Piece, WearNTear (support, wear, removal), hittable things and terrain ops.
using System;
using UnityEngine;

public partial interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

public partial class Piece
{
    public string m_name = "";
    public string m_description = "";
    // The build menu's tab the piece is listed under.
    public string m_category = "Misc";
    public CraftingStation m_craftingStation;
    public bool m_groundOnly, m_groundPiece, m_cultivatedGroundOnly, m_noInWater, m_waterPiece;
    public Requirement[] m_resources = new Requirement[0];
    [NonSerialized] public ZNetView m_nview;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
    }

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void SetCreator(long uid)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;

    // What the piece cost goes back on the ground where it stood.
    public void DropResources()
    {
        foreach (Requirement r in m_resources)
        {
            if (r == null || r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
            Vector3 at = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
            GameObject go = UnityEngine.Object.Instantiate(r.m_resItem.gameObject, at, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null) continue;
            drop.m_itemData.m_stack = r.m_amount;
            ItemDrop.OnCreateNew(drop, true);
        }
    }
}

public partial class WearNTear : IDestructible
{
    public enum MaterialType { Wood, Stone, Iron }

    const float UpdateInterval = 0.5f;
    public MaterialType m_materialType = MaterialType.Wood;
    public float m_health = 100f;
    public bool m_supports = true, m_noSupportWear, m_noRoofWear;
    public GameObject m_new, m_worn, m_broken;
    public EffectList m_destroyedEffect = new EffectList();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public float m_support;
    [NonSerialized] public int m_shieldChangeID;
    [NonSerialized] public Action m_onDestroyed;
    [NonSerialized] Piece m_piece;
    [NonSerialized] float m_nextUpdate;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_support = GetMaxSupport();
        m_nextUpdate = Time.time + UnityEngine.Random.Range(0f, UpdateInterval);
    }

    void Start() { UpdateVisual(false); }

    void Update()
    {
        if (Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + UpdateInterval;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateSupport();
        if (!m_noSupportWear && m_support <= 0f) Destroy();
    }

    public float GetMaxSupport()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: return 1000f;
            case MaterialType.Iron: return 1500f;
            default: return 100f;
        }
    }

    // Support lost per neighbour in between: little straight down, more sideways.
    float SupportLoss(bool fromBelow) => GetMaxSupport() * (fromBelow ? 0.05f : 0.125f);

    Bounds GetBounds()
    {
        bool any = false;
        Bounds b = new Bounds(transform.position, Vector3.zero);
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            if (c.isTrigger) continue;
            if (!any) { b = c.bounds; any = true; }
            else b.Encapsulate(c.bounds);
        }
        return b;
    }

    // Full support on the ground; otherwise the best of the supporting neighbours touching it, less the loss.
    public void UpdateSupport()
    {
        Bounds b = GetBounds();
        WorldGenerator world = WorldGenerator.instance;
        if (world != null && b.min.y <= world.GetHeight(b.center.x, b.center.z) + 0.25f) { m_support = GetMaxSupport(); return; }

        float best = 0f;
        Vector3 half = b.extents + new Vector3(0.05f, 0.1f, 0.05f);
        foreach (Collider c in Physics.OverlapBox(b.center, half, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (c == null || c.transform.IsChildOf(transform)) continue;
            if (c.GetComponentInParent<Heightmap>() != null) { m_support = GetMaxSupport(); return; }
            WearNTear other = c.GetComponentInParent<WearNTear>();
            if (other == null || other == this || !other.m_supports) continue;
            bool below = c.bounds.center.y < b.min.y + 0.05f;
            best = Mathf.Max(best, Mathf.Min(other.m_support, GetMaxSupport()) - SupportLoss(below));
        }
        m_support = Mathf.Max(0f, best);
    }

    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid() || m_health <= 0f) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }

    // The look that goes with the health left: new, worn or broken.
    public void UpdateVisual(bool triggerEffects)
    {
        float h = GetHealthPercentage();
        GameObject show = h > 0.75f ? m_new : h > 0.25f ? First(m_worn, m_new) : First(m_broken, First(m_worn, m_new));
        foreach (GameObject look in new[] { m_new, m_worn, m_broken })
            if (look != null) look.SetActive(look == show);
    }

    static GameObject First(GameObject a, GameObject b) => a != null ? a : b;

    /// <summary>
    /// In this stub the whole damage total comes off health at once, on whichever peer calls it.
    /// The game's WearNTear also checks the hit's tool tier against the piece's minimum, applies
    /// its damage modifiers and sends the hit to the owner.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, health);
        UpdateVisual(true);
        if (health <= 0f) Destroy();
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    // The hammer's removal.
    public bool Remove()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        RPC_Remove(ZNet.GetUID());
        return true;
    }

    public void RPC_Remove(long sender)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_piece != null) m_piece.DropResources();
        Destroy();
    }

    public void Destroy()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_onDestroyed?.Invoke();
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

// A cultivator or hoe stroke: placed at a point, it lays a terrain modifier there and goes.
public partial class TerrainOp
{
    [Serializable]
    public class Settings
    {
        public float m_paintRadius = 2f;
        public TerrainModifier.PaintType m_paintType = TerrainModifier.PaintType.Cultivate;
    }

    public Settings m_settings = new Settings();
    [NonSerialized] bool m_placed;

    // Laid by whoever placed it, or else on its first frame; then it goes.
    void Start()
    {
        if (!m_placed) OnPlaced();
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void OnPlaced()
    {
        m_placed = true;
        var go = new GameObject("TerrainModifier");
        go.SetActive(false);
        go.transform.position = transform.position;
        TerrainModifier mod = go.AddComponent<TerrainModifier>();
        mod.m_paintRadius = m_settings.m_paintRadius;
        mod.m_paintType = m_settings.m_paintType;
        go.SetActive(true);
        mod.OnPlaced();
    }
}

public partial class TerrainModifier
{
    public float m_paintRadius = 2f;
    public PaintType m_paintType = PaintType.Cultivate;
    [NonSerialized] bool m_placed;

    void Start() { if (!m_placed) OnPlaced(); }

    // Paints the ground under it.
    public void OnPlaced()
    {
        m_placed = true;
        if (m_paintRadius <= 0f) return;
        Heightmap map = Heightmap.FindHeightmap(transform.position);
        if (map != null) map.Paint(transform.position, m_paintRadius, m_paintType);
    }
}

// Stand-in for the game's effects and areas: EffectList, fire/ward areas, shield generators, clutter, instanced renderers, LOD fade-in.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    const float Lifetime = 10f;
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Plays every enabled effect at the place given; attached ones follow the parent. Each copy is gone after a while.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale *= scale;
            UnityEngine.Object.Destroy(go, Lifetime);
            made.Add(go);
        }
        return made.ToArray();
    }
}

// An area that burns, warms or wards, registered by the box of its collider when it wakes.
public partial class EffectArea
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, Burning = 4, NoMonsters = 8 }

    public static readonly List<KeyValuePair<Bounds, EffectArea>> s_BurningAreas = new List<KeyValuePair<Bounds, EffectArea>>();
    public static readonly List<KeyValuePair<Bounds, EffectArea>> s_noMonsterAreas = new List<KeyValuePair<Bounds, EffectArea>>();
    public static readonly List<KeyValuePair<Bounds, EffectArea>> s_noMonsterCloseToAreas = new List<KeyValuePair<Bounds, EffectArea>>();

    public Type m_type = Type.None;
    [NonSerialized] public Collider m_collider;
    [NonSerialized] public KeyValuePair<Bounds, EffectArea> burnCloseToArea, noMonsterArea, noMonsterCloseToArea;

    void Awake()
    {
        m_collider = GetComponent<Collider>();
        if (m_collider == null) return;
        if ((m_type & Type.Burning) != 0)
        {
            Bounds b = m_collider.bounds;
            b.Expand(new Vector3(0.25f, 0.25f, 0.25f));
            burnCloseToArea = new KeyValuePair<Bounds, EffectArea>(b, this);
            s_BurningAreas.Add(burnCloseToArea);
        }
        if ((m_type & Type.NoMonsters) != 0)
        {
            noMonsterArea = new KeyValuePair<Bounds, EffectArea>(m_collider.bounds, this);
            s_noMonsterAreas.Add(noMonsterArea);
            Bounds close = m_collider.bounds;
            close.Expand(new Vector3(15f, 15f, 15f));
            noMonsterCloseToArea = new KeyValuePair<Bounds, EffectArea>(close, this);
            s_noMonsterCloseToAreas.Add(noMonsterCloseToArea);
        }
    }

    void OnDestroy()
    {
        s_BurningAreas.RemoveAll(kv => ReferenceEquals(kv.Value, this));
        s_noMonsterAreas.RemoveAll(kv => ReferenceEquals(kv.Value, this));
        s_noMonsterCloseToAreas.RemoveAll(kv => ReferenceEquals(kv.Value, this));
    }
}

// A fuelled generator whose dome keeps out what comes within its radius.
public partial class ShieldGenerator
{
    static readonly List<ShieldGenerator> s_all = new List<ShieldGenerator>();
    public GameObject m_shieldDome;
    public float m_radius = 10f;
    public int m_maxFuel = 10;
    [NonSerialized] ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); s_all.Add(this); }
    void OnDestroy() { s_all.Remove(this); }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", 0f) : 0f;

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (ShieldGenerator g in s_all)
        {
            if (g == null || g.GetFuel() <= 0f) continue;
            Vector3 centre = g.m_shieldDome != null ? g.m_shieldDome.transform.position : g.transform.position;
            if (Vector3.Distance(centre, point) < g.m_radius) return true;
        }
        return false;
    }
}

// Ground clutter (grass and the like) laid around the player.
public partial class ClutterSystem
{
    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public bool m_instanced;
        public Heightmap.Biome m_biome;
    }

    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

// Draws many copies of one mesh with one material.
public partial class InstanceRenderer
{
    public Mesh m_mesh;
    public Material m_material;
}

// Remembers its LOD group's reference point when it wakes and puts it back once faded in.
public partial class LodFadeInOut
{
    public float m_fadeTime = 1f;
    [NonSerialized] public Vector3 m_originalLocalRef;
    [NonSerialized] LODGroup m_lodGroup;

    void Awake()
    {
        m_lodGroup = GetComponent<LODGroup>();
        if (m_lodGroup == null) return;
        m_originalLocalRef = m_lodGroup.localReferencePoint;
        Invoke(nameof(FadeIn), m_fadeTime);
    }

    void FadeIn()
    {
        if (m_lodGroup != null) m_lodGroup.localReferencePoint = m_originalLocalRef;
    }
}

// Stand-in for the game's leviathan (a floating creature that rides the waves and dives away when mined) and its mineable hide.
using System;
using System.Collections;
using UnityEngine;

public partial class Leviathan
{
    public float m_waveScale = 0.5f;
    public float m_waveSpeed = 0.6f;
    public bool m_alignToWaterLevel = true;
    public float m_diveSpeed = 3f;
    public float m_leaveDelay = 5f;
    public EffectList m_reactionEffects = new EffectList();
    public EffectList m_leaveEffects = new EffectList();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] bool m_left;
    [NonSerialized] float m_phase;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_phase = UnityEngine.Random.Range(0f, 6.28f);
        MineRock rock = GetComponent<MineRock>();
        if (rock != null) rock.m_onHit = OnHit;
    }

    // Rides the swell at the water line.
    void FixedUpdate()
    {
        if (m_left || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!m_alignToWaterLevel || ZoneSystem.instance == null) return;
        Vector3 p = transform.position;
        float y = ZoneSystem.instance.m_waterLevel + Mathf.Sin(Time.time * m_waveSpeed + m_phase) * m_waveScale;
        Vector3 to = new Vector3(p.x, y, p.z);
        if (m_body != null) m_body.MovePosition(to);
        else transform.position = to;
    }

    void OnHit()
    {
        if (m_left) return;
        m_reactionEffects?.Create(transform.position, transform.rotation, transform);
        Leave();
    }

    // Dives and is gone a few seconds later.
    public void Leave()
    {
        if (m_left || m_nview == null || !m_nview.IsValid()) return;
        m_left = true;
        m_leaveEffects?.Create(transform.position, transform.rotation, transform);
        StartCoroutine(Dive());
    }

    IEnumerator Dive()
    {
        float end = Time.time + m_leaveDelay;
        while (Time.time < end)
        {
            transform.position += Vector3.down * (m_diveSpeed * Time.deltaTime);
            yield return null;
        }
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else if (m_nview == null || !m_nview.IsValid()) Destroy(gameObject);
    }
}

// Rock or hide that can be mined: each hit is reported to its owner creature.
public partial class MineRock : MonoBehaviour, IDestructible
{
    public string m_name = "";
    [NonSerialized] public Action m_onHit;

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (hit == null) return;
        m_onHit?.Invoke();
    }
}

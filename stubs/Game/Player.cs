// Stand-in for the game's characters and what they act on: the player (standing, aim, hover, building, removing,
// hitting, equipment), humanoids, hits, hover and damage interfaces, tamed creatures, carts and ships.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial class HitData
{
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public int m_toolTier;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public partial class Character : MonoBehaviour
{
    public string m_name = "";
    public ZNetView m_nview;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public partial class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    readonly Dictionary<string, ItemDrop.ItemData> m_slots = new Dictionary<string, ItemDrop.ItemData>();

    public Inventory GetInventory() => m_inventory;

    static string SlotOf(ItemDrop.ItemData item) => item.m_shared.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.Shield => "left",
        ItemDrop.ItemData.ItemType.Helmet => "helmet",
        ItemDrop.ItemData.ItemType.Chest => "chest",
        ItemDrop.ItemData.ItemType.Legs => "legs",
        ItemDrop.ItemData.ItemType.Shoulder => "shoulder",
        ItemDrop.ItemData.ItemType.Utility => "utility",
        _ => "right"
    };

    /// <summary>Puts a carried item in its slot, taking off what was there; false when it cannot be worn or is already on.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_equipped || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        string slot = SlotOf(item);
        if (m_slots.TryGetValue(slot, out ItemDrop.ItemData old) && old != null) UnequipItem(old, triggerEquipEffects);
        m_slots[slot] = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.m_equipped) return;
        foreach (string slot in new List<string>(m_slots.Keys))
            if (m_slots[slot] == item) m_slots.Remove(slot);
        item.m_equipped = false;
    }

    public ItemDrop.ItemData GetRightItem() => m_slots.TryGetValue("right", out ItemDrop.ItemData it) ? it : null;

    public List<ItemDrop.ItemData> GetEquippedItems() => new List<ItemDrop.ItemData>(m_slots.Values);
}

public partial class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NoRayHits, NeedCultivated, MissingResources }

    public static Player m_localPlayer;
    static readonly System.Random s_ids = new System.Random();
    static GameObject s_ghostHold;

    public long m_playerID;
    public string m_playerName = "Player";
    public float m_eyeHeight = 1.6f;
    public float m_maxPlaceDistance = 8f;
    public float m_maxInteractDistance = 5f;
    public float m_attackRange = 4f;
    public float m_swimDepth = 1.4f;
    public HitData.DamageTypes m_unarmedDamage = new HitData.DamageTypes { m_blunt = 10f };
    public bool m_noPlacementCost;

    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public Piece m_selectedPiece;
    public int m_placeRotation;
    public GameObject m_hovering;
    bool m_placementGhostValid;
    GameObject m_ghostSource;
    Vector3 m_lookDir = Vector3.forward;
    Transform m_ground;
    Vector3 m_groundLocal;

    protected override void Awake()
    {
        base.Awake();
        if (m_playerID == 0) m_playerID = 1 + s_ids.NextInt64(long.MaxValue - 1);
        m_lookDir = transform.forward;
    }

    void OnDestroy()
    {
        DestroyGhost();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public void SetLocalPlayer() => m_localPlayer = this;

    /// <summary>Makes the local player from the scene's "Player" prefab, loads it and stands it on the top surface at (x, z).</summary>
    public static Player SpawnLocal(Vector3 position, float heading = 0f, string playerName = "Player")
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        if (prefab == null) throw new InvalidOperationException("No Player prefab in the scene.");
        Quaternion rot = Quaternion.Euler(0f, heading, 0f);
        Player player = UnityEngine.Object.Instantiate(prefab, position, rot).GetComponent<Player>();
        player.m_playerName = playerName;
        player.SetLocalPlayer();
        player.Load();
        player.TeleportTo(new Vector3(position.x, 1000f, position.z), rot, false);
        player.OnSpawned();
        return player;
    }

    public void OnSpawned()
    {
        if (this == m_localPlayer && GameCamera.instance != null) GameCamera.instance.Follow(this);
        UpdateHover();
    }

    // ------------------------------------------------------------------ loading
    // The load the game runs on spawn; no loadout is saved here, so the pack starts empty.
    public void Load()
    {
        foreach (ItemDrop.ItemData it in GetEquippedItems()) UnequipItem(it, false);
        m_inventory.GetAllItems().Clear();
        EquipInventoryItems();
    }

    // Items saved as worn are put back on.
    void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData it in m_inventory.GetAllItems().ToArray())
        {
            if (!it.m_equipped) continue;
            it.m_equipped = false;
            EquipItem(it, false);
        }
    }

    // ------------------------------------------------------------------ standing and looking
    void Update()
    {
        FollowGround();
        if (this != m_localPlayer) return;
        if (GameCamera.instance != null) GameCamera.instance.Follow(this);
        UpdateHover();
        UpdatePlacement();
    }

    bool Own(Collider c) => c != null && c.transform.IsChildOf(transform);

    // The first surface along a ray, skipping this player and rays that start inside a collider.
    bool FirstHit(Vector3 origin, Vector3 dir, float range, out RaycastHit hit)
    {
        foreach (RaycastHit h in Physics.RaycastAll(origin, dir, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || Own(h.collider) || h.distance < 0.01f) continue;
            hit = h;
            return true;
        }
        hit = default;
        return false;
    }

    // Feet on the first surface below p (searched from `above` higher up), swimming at the water when that is deep.
    void Stand(Vector3 p, float above)
    {
        m_ground = null;
        float y = p.y;
        if (FirstHit(p + Vector3.up * above, Vector3.down, above + 2000f, out RaycastHit h))
        {
            y = h.point.y;
            m_ground = h.collider.transform;
        }
        if (ZoneSystem.instance != null && (m_ground == null || y < ZoneSystem.instance.m_waterLevel - m_swimDepth))
        {
            y = ZoneSystem.instance.m_waterLevel - m_swimDepth;
            m_ground = null;
        }
        transform.position = new Vector3(p.x, y, p.z);
        if (m_ground != null) m_groundLocal = m_ground.InverseTransformPoint(transform.position);
    }

    // Rides what it stands on, then settles on whatever is under its feet now.
    void FollowGround()
    {
        Vector3 p = m_ground != null ? m_ground.TransformPoint(m_groundLocal) : transform.position;
        Stand(p, 1f);
    }

    /// <summary>Moves the player to the spot, standing on the first surface below pos.y + 1 (pass a high y for the top surface).</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.rotation = rot;
        m_lookDir = rot * Vector3.forward;
        Stand(pos, 1f);
        if (this == m_localPlayer && GameCamera.instance != null) GameCamera.instance.Follow(this);
        UpdateHover();
        return true;
    }

    /// <summary>Goes to (x, z), standing on the top surface there, facing the heading in degrees.</summary>
    public void Goto(float x, float z, float heading = 0f) => TeleportTo(new Vector3(x, 1000f, z), Quaternion.Euler(0f, heading, 0f), true);

    public Vector3 GetEyePoint() => transform.position + Vector3.up * m_eyeHeight;
    public Vector3 GetLookDir() => m_lookDir;

    /// <summary>Turns the view (and the body's heading) towards a point.</summary>
    public void LookAt(Vector3 point)
    {
        Vector3 d = point - GetEyePoint();
        if (d.sqrMagnitude < 1e-8f) return;
        m_lookDir = d.normalized;
        Vector3 flat = new Vector3(d.x, 0f, d.z);
        if (flat.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(flat);
        if (this == m_localPlayer && GameCamera.instance != null) GameCamera.instance.Follow(this);
        UpdateHover();
    }

    // ------------------------------------------------------------------ hover
    void UpdateHover()
    {
        m_hovering = FirstHit(GetEyePoint(), m_lookDir, m_maxInteractDistance, out RaycastHit h) ? h.collider.gameObject : null;
    }

    public GameObject GetHoverObject() => m_hovering;

    Hoverable GetHoverable() => m_hovering != null ? m_hovering.GetComponentInParent<Hoverable>() : null;

    /// <summary>What the crosshair shows for the aimed object; empty when it has nothing to say.</summary>
    public string GetHoverText()
    {
        Hoverable h = GetHoverable();
        return h != null ? h.GetHoverText() ?? "" : "";
    }

    public string GetHoverName()
    {
        Hoverable h = GetHoverable();
        return h != null ? h.GetHoverName() ?? "" : "";
    }

    // ------------------------------------------------------------------ hitting
    /// <summary>Strikes the aimed object with the right-hand item (or fists); true when something that takes damage was hit.</summary>
    public bool Hit()
    {
        if (!FirstHit(GetEyePoint(), m_lookDir, m_attackRange, out RaycastHit h)) return false;
        IDestructible target = h.collider.GetComponentInParent<IDestructible>();
        if (target == null) return false;
        ItemDrop.ItemData weapon = GetRightItem();
        var hit = new HitData
        {
            m_damage = weapon != null && weapon.m_shared.m_damages.GetTotalDamage() > 0f ? weapon.m_shared.m_damages : m_unarmedDamage,
            m_toolTier = weapon != null ? weapon.m_shared.m_toolTier : 0,
            m_point = h.point,
            m_dir = m_lookDir,
            m_attacker = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None
        };
        target.Damage(hit);
        return true;
    }

    // ------------------------------------------------------------------ building
    void Message(string text)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }

    // The carried item whose build table holds the piece prefab, the one in hand first.
    ItemDrop.ItemData ToolFor(GameObject piecePrefab)
    {
        ItemDrop.ItemData right = GetRightItem();
        if (right != null && right.m_shared.m_buildPieces != null && right.m_shared.m_buildPieces.m_pieces.Contains(piecePrefab)) return right;
        foreach (ItemDrop.ItemData it in m_inventory.GetAllItems())
            if (it.m_shared.m_buildPieces != null && it.m_shared.m_buildPieces.m_pieces.Contains(piecePrefab)) return it;
        return null;
    }

    /// <summary>A piece one of the carried tools builds, by prefab name; null when none does.</summary>
    public Piece FindBuildPiece(string name)
    {
        ItemDrop.ItemData right = GetRightItem();
        Piece p = right != null && right.m_shared.m_buildPieces != null ? right.m_shared.m_buildPieces.GetPiece(name) : null;
        if (p != null) return p;
        foreach (ItemDrop.ItemData it in m_inventory.GetAllItems())
            if (it.m_shared.m_buildPieces != null && (p = it.m_shared.m_buildPieces.GetPiece(name)) != null) return p;
        return null;
    }

    /// <summary>Takes out the tool that builds the piece and chooses it, as from the build menu.</summary>
    public bool SetSelectedPiece(Piece piece)
    {
        ItemDrop.ItemData tool = piece != null ? ToolFor(piece.gameObject) : null;
        if (tool == null) return false;
        if (!tool.m_equipped) EquipItem(tool);
        m_selectedPiece = piece;
        return true;
    }

    /// <summary>Builds the named piece where the view meets the point: choose it, aim, update the ghost, click.</summary>
    public bool PlacePiece(string pieceName, Vector3 point)
    {
        Piece piece = FindBuildPiece(pieceName);
        if (piece == null) { Message("No tool you carry builds " + pieceName); return false; }
        return PlacePiece(piece, point);
    }

    public bool PlacePiece(Piece piece, Vector3 point)
    {
        if (!SetSelectedPiece(piece)) return false;
        LookAt(point);
        UpdatePlacementGhost(false);
        return TryPlacePiece(piece);
    }

    /// <summary>Lays the carried tools' terrain op that paints this kind of ground at the point (cultivator, hoe).</summary>
    public bool Paint(TerrainModifier.PaintType type, Vector3 point)
    {
        foreach (ItemDrop.ItemData it in m_inventory.GetAllItems())
        {
            if (it.m_shared.m_buildPieces == null) continue;
            foreach (GameObject go in it.m_shared.m_buildPieces.m_pieces)
            {
                if (go == null || go.GetComponent<Piece>() == null) continue;
                TerrainOp op = go.GetComponent<TerrainOp>();
                TerrainModifier mod = go.GetComponent<TerrainModifier>();
                bool paints = op != null && op.m_settings != null && op.m_settings.m_paintRadius > 0f && op.m_settings.m_paintType == type
                    || mod != null && mod.m_paintRadius > 0f && mod.m_paintType == type;
                if (paints) return PlacePiece(go.GetComponent<Piece>(), point);
            }
        }
        Message("No tool you carry paints " + type);
        return false;
    }

    void UpdatePlacement()
    {
        ItemDrop.ItemData right = GetRightItem();
        PieceTable table = right != null ? right.m_shared.m_buildPieces : null;
        if (table == null || m_selectedPiece == null || !table.m_pieces.Contains(m_selectedPiece.gameObject))
        {
            DestroyGhost();
            return;
        }
        UpdatePlacementGhost(false);
    }

    void SetupPlacementGhost()
    {
        DestroyGhost();
        if (m_selectedPiece == null) return;
        if (s_ghostHold == null)
        {
            s_ghostHold = new GameObject("_PlacementGhosts");
            s_ghostHold.SetActive(false);
        }
        m_ghostSource = m_selectedPiece.gameObject;
        m_placementGhost = UnityEngine.Object.Instantiate(m_ghostSource, s_ghostHold.transform);
        m_placementGhost.name = m_ghostSource.name;
    }

    void DestroyGhost()
    {
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        m_ghostSource = null;
    }

    /// <summary>
    /// The flag is only stored here. The game's version also marks the ghost so the player can see
    /// a bad spot.
    /// </summary>
    public void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    /// <summary>Moves the ghost of the chosen piece to where the view meets a surface and judges the spot.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = m_selectedPiece;
        if (piece == null) { DestroyGhost(); return; }
        if (m_placementGhost == null || m_ghostSource != piece.gameObject) SetupPlacementGhost();
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece onPiece, out Heightmap heightmap, out Collider waterSurface, piece.m_waterPiece))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            SetPlacementGhostValid(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, m_placeRotation * 22.5f, 0f));
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;
        if ((piece.m_groundOnly || piece.m_groundPiece) && heightmap == null) m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_cultivatedGroundOnly && (heightmap == null || !heightmap.IsCultivated(point))) m_placementStatus = PlacementStatus.NeedCultivated;
        else if (piece.m_noInWater && point.y < water) m_placementStatus = PlacementStatus.Invalid;
        else m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>Where the view meets a surface within placing range: the piece or terrain hit, or the sea's surface when water counts.</summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        Vector3 eye = GetEyePoint();
        float reach = m_maxPlaceDistance;
        bool found = FirstHit(eye, m_lookDir, m_maxPlaceDistance, out RaycastHit h);
        if (found)
        {
            point = h.point;
            normal = h.normal;
            reach = h.distance;
            piece = h.collider.GetComponentInParent<Piece>();
            heightmap = h.collider.GetComponentInParent<Heightmap>();
        }
        if (water && ZoneSystem.instance != null && m_lookDir.y < 0f)
        {
            float t = (ZoneSystem.instance.m_waterLevel - eye.y) / m_lookDir.y;
            if (t >= 0f && t < reach)
            {
                point = eye + m_lookDir * t;
                normal = Vector3.up;
                piece = null;
                heightmap = null;
                found = true;
            }
        }
        return found;
    }

    bool HaveResources(Piece piece, out string missing)
    {
        missing = null;
        if (m_noPlacementCost || piece.m_resources == null) return true;
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
            string name = Utils.GetPrefabName(r.m_resItem.gameObject);
            if (m_inventory.CountItems(name) < r.m_amount) { missing = name; return false; }
        }
        return true;
    }

    void ConsumeResources(Piece piece)
    {
        if (m_noPlacementCost || piece.m_resources == null) return;
        foreach (Piece.Requirement r in piece.m_resources)
            if (r != null && r.m_resItem != null && r.m_amount > 0) m_inventory.RemoveItem(Utils.GetPrefabName(r.m_resItem.gameObject), r.m_amount);
    }

    /// <summary>The build click: when the ghost's spot is valid and the cost is carried, the piece is made there.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || !m_placementGhost.activeSelf) return false;
        if (m_placementStatus != PlacementStatus.Valid) { Message("Invalid placement"); return false; }
        if (!HaveResources(piece, out string missing))
        {
            m_placementStatus = PlacementStatus.MissingResources;
            Message("Missing " + missing);
            return false;
        }
        ConsumeResources(piece);
        Transform g = m_placementGhost.transform;
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, g.position, g.rotation);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null && placed.m_nview != null && placed.m_nview.IsValid()) placed.m_nview.GetZDO().Set(ZDOVars.s_creatorName, GetPlayerName());
        if (placed != null) placed.SetCreator(GetPlayerID());
        TerrainOp op = go.GetComponent<TerrainOp>();
        if (op != null) op.OnPlaced();
        TerrainModifier mod = go.GetComponent<TerrainModifier>();
        if (mod != null) mod.OnPlaced();
        return true;
    }

    /// <summary>The hammer's remove: the aimed piece is taken down (through WearNTear when it has one).</summary>
    public bool RemovePiece()
    {
        ItemDrop.ItemData right = GetRightItem();
        if (right == null || right.m_shared.m_buildPieces == null)
        {
            ItemDrop.ItemData tool = m_inventory.GetAllItems().Find(it => it.m_shared.m_buildPieces != null && it.m_shared.m_buildPieces.name == "_HammerPieceTable");
            if (tool == null) { Message("You need a hammer"); return false; }
            EquipItem(tool);
        }
        if (!FirstHit(GetEyePoint(), m_lookDir, m_maxPlaceDistance, out RaycastHit h)) return false;
        Piece piece = h.collider.GetComponentInParent<Piece>();
        if (piece == null) return false;
        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove();
        else
        {
            ZNetView view = piece.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null) { view.ClaimOwnership(); ZNetScene.instance.Destroy(piece.gameObject); }
            else UnityEngine.Object.Destroy(piece.gameObject);
        }
        return true;
    }
}

public partial class Ship : MonoBehaviour
{
    public BoxCollider m_floatCollider;
    public EffectList m_waterImpactEffect = new EffectList();
    public Rigidbody m_body;

    void Awake() { m_body = GetComponent<Rigidbody>(); }
}

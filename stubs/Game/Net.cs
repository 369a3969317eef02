// Stand-in for the game's network layer: world records (ZDO, ZDOID, ZDOMan), the server (ZNet, ZNetPeer) and routed calls (ZRoutedRpc).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public partial class ZDO
{
    public ZDOID m_uid;
    public uint DataRevision { get; set; }
    internal uint m_poseRevision;
    internal bool m_valid = true;
    readonly int m_prefab;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    internal ZoneSystem.SectorIndex m_sector;

    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();
    readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();

    internal ZDO(ZDOID id, Vector3 position, int prefab, long owner)
    {
        m_uid = id;
        m_position = position;
        m_prefab = prefab;
        m_owner = owner;
        m_sector = ZoneSystem.GetSectorIndex(position);
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public ZoneSystem.SectorIndex GetSectorIndex() => m_sector;

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        m_poseRevision++;
        ZoneSystem.SectorIndex now = ZoneSystem.GetSectorIndex(pos);
        if (now.Equals(m_sector)) return;
        ZoneSystem.SectorIndex was = m_sector;
        m_sector = now;
        if (m_valid && ZDOMan.instance != null) ZDOMan.instance.Refile(this, was);
    }

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot) return;
        m_rotation = rot;
        m_poseRevision++;
    }

    static void Put<T>(Dictionary<int, T> map, int key, T value, ZDO zdo)
    {
        if (map.TryGetValue(key, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[key] = value;
        zdo.DataRevision++;
    }

    static T Read<T>(Dictionary<int, T> map, int key, T fallback) => map.TryGetValue(key, out T v) ? v : fallback;

    public void Set(int hash, float value) => Put(m_floats, hash, value, this);
    public void Set(int hash, int value) => Put(m_ints, hash, value, this);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0, this);
    public void Set(int hash, long value) => Put(m_longs, hash, value, this);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "", this);
    public void Set(int hash, Vector3 value) => Put(m_vecs, hash, value, this);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value, this);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float fallback = 0f) => Read(m_floats, hash, fallback);
    public int GetInt(int hash, int fallback = 0) => Read(m_ints, hash, fallback);
    public bool GetBool(int hash, bool fallback = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : fallback;
    public long GetLong(int hash, long fallback = 0L) => Read(m_longs, hash, fallback);
    public string GetString(int hash, string fallback = "") => Read(m_strings, hash, fallback);
    public Vector3 GetVec3(int hash, Vector3 fallback) => Read(m_vecs, hash, fallback);
    public Quaternion GetQuaternion(int hash, Quaternion fallback) => Read(m_quats, hash, fallback);
    public float GetFloat(string name, float fallback = 0f) => GetFloat(name.GetStableHashCode(), fallback);
    public int GetInt(string name, int fallback = 0) => GetInt(name.GetStableHashCode(), fallback);
    public bool GetBool(string name, bool fallback = false) => GetBool(name.GetStableHashCode(), fallback);
    public long GetLong(string name, long fallback = 0L) => GetLong(name.GetStableHashCode(), fallback);
    public string GetString(string name, string fallback = "") => GetString(name.GetStableHashCode(), fallback);
    public Vector3 GetVec3(string name, Vector3 fallback) => GetVec3(name.GetStableHashCode(), fallback);
    public Quaternion GetQuaternion(string name, Quaternion fallback) => GetQuaternion(name.GetStableHashCode(), fallback);

    public override string ToString() => "ZDO " + m_uid;
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>
    /// Fixed at 1 in this stub, where the game draws a random session ID for each run. Every record
    /// created here is therefore owned by user 1, and IsOwner is true for it.
    /// </summary>
    static long s_sessionID = 1L;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_objectsBySector = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    public readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    public readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public Action<ZDO> m_onZDODestroyed;
    uint m_nextID;
    bool m_portalsDirty;

    // What this server knows a connected peer holds, and what it must push to it next.
    public partial class ZDOPeer
    {
        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, uint> m_zdos = new Dictionary<ZDOID, uint>();
        public readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();

        public bool ShouldSend(ZDO zdo) => !m_zdos.TryGetValue(zdo.m_uid, out uint had) || zdo.DataRevision > had;
        public void ForceSendZDO(ZDOID id) => m_forceSend.Add(id);
    }

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, ++m_nextID);
        var zdo = new ZDO(id, position, prefabHash, s_sessionID);
        m_objectsByID[id] = zdo;
        File(zdo, zdo.m_sector);
        if (IsPortal(zdo)) m_portalsDirty = true;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid) return;
        m_onZDODestroyed?.Invoke(zdo);
        m_objectsByID.Remove(zdo.m_uid);
        RemoveFromSector(zdo, zdo.m_sector);
        foreach (List<ZDO> list in m_portalObjects.Values) list.Remove(zdo);
        foreach (ZDOPeer peer in m_peers) { peer.m_zdos.Remove(zdo.m_uid); peer.m_forceSend.Remove(zdo.m_uid); }
        zdo.m_valid = false;
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers) peer.ForceSendZDO(id);
    }

    public void AddToSector(ZDO zdo, ZoneSystem.SectorIndex sector) => File(zdo, sector);

    public void RemoveFromSector(ZDO zdo, ZoneSystem.SectorIndex sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list) && list.Remove(zdo) && list.Count == 0)
            m_objectsBySector.Remove(sector);
    }

    // The record's sector changed under it: file it where it now is and let every peer be sent it anew.
    public void ZDOSectorInvalidated(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid) return;
        File(zdo, zdo.GetSectorIndex());
        foreach (ZDOPeer peer in m_peers) { peer.m_zdos.Remove(zdo.m_uid); peer.m_forceSend.Add(zdo.m_uid); }
    }

    public void SetDirtySector(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid) return;
        File(zdo, zdo.GetSectorIndex());
        foreach (ZDOPeer peer in m_peers) peer.m_forceSend.Add(zdo.m_uid);
    }

    public void SetDirtyPortals() => m_portalsDirty = true;

    internal List<ZDO> GetSector(ZoneSystem.SectorIndex sector) => m_objectsBySector.TryGetValue(sector, out List<ZDO> list) ? list : null;

    internal void Refile(ZDO zdo, ZoneSystem.SectorIndex was)
    {
        RemoveFromSector(zdo, was);
        File(zdo, zdo.m_sector);
        if (IsPortal(zdo)) m_portalsDirty = true;
    }

    void File(ZDO zdo, ZoneSystem.SectorIndex sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) m_objectsBySector[sector] = list = new List<ZDO>();
        if (!list.Contains(zdo)) list.Add(zdo);
    }

    static bool IsPortal(ZDO zdo) => Game.instance != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab());

    // Once a frame, from ZNet: a portal index marked stale is rebuilt from the records.
    internal void Update()
    {
        if (!m_portalsDirty) return;
        m_portalsDirty = false;
        m_portalObjects.Clear();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!IsPortal(zdo)) continue;
            if (!m_portalObjects.TryGetValue(zdo.m_sector, out List<ZDO> list)) m_portalObjects[zdo.m_sector] = list = new List<ZDO>();
            list.Add(zdo);
        }
    }
}

public interface ISocket
{
    string GetHostName();
}

public partial class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public string m_playerName = "";
    public ISocket m_socket;
    public Vector3 m_refPos;

    public Vector3 GetRefPos() => m_refPos;
}

// The server of a world with one local player and no remote peers.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<string> m_adminList = new List<string>();

    public struct PlayerInfo
    {
        public ZDOID m_characterID;
    }

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() { ZDOMan.instance?.Update(); ZRoutedRpc.instance?.Deliver(); }

    /// <summary>
    /// Always true and always false here. In the game these answers depend on whether this instance
    /// hosts the world and whether it runs headless.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    /// <summary>
    /// Lists at most the local player's character. The game's list holds every connected player.
    /// </summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        Player local = Player.m_localPlayer;
        ZNetView view = local != null ? local.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid()) list.Add(new PlayerInfo { m_characterID = view.GetZDO().m_uid });
        return list;
    }
}

// Routed calls: with the server as the only peer, a call to it or to everybody goes out with the network's next update.
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    readonly bool m_server;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    readonly Queue<(string, object[])> m_pending = new Queue<(string, object[])>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public long GetServerPeerID() => ZNet.GetUID();

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => m_functions[name] = f;

    /// <summary>
    /// Calls aimed at any other peer are silently dropped here, where the game sends them over the
    /// network. Calls to this peer or to everybody are queued and run later by Deliver from
    /// ZNet.Update.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID()) m_pending.Enqueue((methodName, parameters));
    }

    /// <summary>Hands the calls sent since the last update to their handlers, in order.</summary>
    internal void Deliver()
    {
        for (int n = m_pending.Count; n > 0; n--)
        {
            (string name, object[] parameters) = m_pending.Dequeue();
            Handle(name, parameters);
        }
    }

    /// <summary>
    /// Arguments reach the handler as the same objects that were passed, converted only where
    /// Convert.ChangeType applies. The game serialises them into a package and reads them back
    /// instead.
    /// </summary>
    void Handle(string methodName, object[] parameters)
    {
        long self = ZNet.GetUID();
        if (!m_functions.TryGetValue(methodName, out Delegate f)) return;
        parameters = parameters ?? new object[0];
        var args = new object[parameters.Length + 1];
        args[0] = self;
        Type[] wanted = f.GetType().GetGenericArguments();
        if (wanted.Length != args.Length)
        {
            Debug.LogError("RPC " + methodName + " expects " + (wanted.Length - 1) + " argument(s), got " + parameters.Length);
            return;
        }
        for (int i = 0; i < parameters.Length; i++)
        {
            object v = parameters[i];
            Type t = wanted[i + 1];
            if (v != null && !t.IsInstanceOfType(v) && v is IConvertible) v = Convert.ChangeType(v, t);
            args[i + 1] = v;
        }
        try { f.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }
}

public static partial class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
}

public static class StringExtensionMethods
{
    // A hash of the text that is the same on every run and machine (32-bit FNV-1a).
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint h = 2166136261u;
            foreach (char c in text ?? "") { h ^= c; h *= 16777619u; }
            return (int)h;
        }
    }
}

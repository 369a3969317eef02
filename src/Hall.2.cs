using System.Collections.Generic;
using UnityEngine;

namespace LeviathanHall;

internal static class Hall
{
    // ZDO keys on the host.
    internal const string IdKey = "LH_id";
    internal const string HostKey = "LH_host";

    // Whether the hall is stowed, and the water level it left.
    internal const string StowedKey = "LH_stowed";
    internal const string SurfaceYKey = "LH_surfaceY";

    // Where each member sits ON the host, host space — position and rotation.
    internal const string LocalPosKey = "LH_lpos";
    internal const string LocalRotKey = "LH_lrot";

    // ---------------------------------------------------------------- identity

    internal static string EnsureId(ZDO zdo)
    {
        if (zdo == null) return null;
        var id = zdo.GetString(IdKey, "");
        // The id is created once and then kept. "N" gives 32 hex digits, so the 8-character log
        // prefixes below always fit.
        if (!string.IsNullOrEmpty(id)) return id;
        id = System.Guid.NewGuid().ToString("N");
        zdo.Set(IdKey, id);
        return id;
    }

    /// <summary>
    /// A missing key yields "" rather than null. Null comes only from a null ZDO.
    /// </summary>
    internal static string GetId(ZDO zdo) => zdo == null ? null : zdo.GetString(IdKey, "");

    // Find the Leviathan ZDO carrying this hall id, searching every loaded object.
    internal static ZDO FindHostZdo(string hallId)
    {
        if (string.IsNullOrEmpty(hallId) || ZDOMan.instance == null) return null;
        // This is a linear scan of every loaded ZDO. An unloaded host is not found, and the first
        // match wins.
        foreach (var kv in ZDOMan.instance.m_objectsByID)
        {
            var zdo = kv.Value;
            if (zdo == null) continue;
            if (zdo.GetString(IdKey, "") == hallId) return zdo;
        }
        return null;
    }

    // --------------------------------------------------------------- enumerate

    // Everything carried with the host: world objects tagged with this hall's
    // id, EXCLUDING the host itself and excluding players and leviathans.
    //
    // Returns ZDOs, not GameObjects: some members are unloaded when we need to
    // move them, and a ZDO can be moved regardless of whether its view exists.
    internal static List<ZDO> Members(string hallId, ZDOID hostUid)
    {
        var result = new List<ZDO>();
        if (ZDOMan.instance == null || string.IsNullOrEmpty(hallId)) return result;
        foreach (var kv in ZDOMan.instance.m_objectsByID)
        {
            var zdo = kv.Value;
            if (zdo == null || !zdo.IsValid()) continue;
            if (zdo.m_uid == hostUid) continue;
            var h = zdo.GetString(HostKey, "");
            if (string.IsNullOrEmpty(h) || h != hallId) continue;
            if (IsExcluded(zdo)) continue;
            result.Add(zdo);
        }
        return result;
    }

    // Objects we do NOT carry even if tagged: players, and the leviathan
    // creature prefab itself.
    private static bool IsExcluded(ZDO zdo)
    {
        var scene = ZNetScene.instance;
        // With no scene or an unknown prefab, the object is carried rather than excluded.
        if (scene == null) return false;
        var prefab = scene.GetPrefab(zdo.GetPrefab());
        if (prefab == null) return false;
        if (prefab.GetComponent<Player>() != null) return true;
        if (prefab.GetComponent<Leviathan>() != null) return true;
        return false;
    }

    // ---------------------------------------------------------------- relocate

    // Move the host and every member of the hall to `newPos`, RELATIVE — every
    // object keeps its offset from the host, so the ground, the settlement and
    // the objects on it all travel as one.
    //
    // Returns how many ZDOs were touched, or -1 for no such hall.
    internal static int Relocate(string hallId, Vector3 newPos)
    {
        var host = FindHostZdo(hallId);
        if (host == null)
        {
            Plugin.Log.LogWarning($"Relocate: no leviathan with id {hallId}.");
            return -1;
        }
        var members = Members(hallId, host.m_uid);
        // The host is repaired before oldPos is read, so every offset is measured from the
        // corrected position.
        RepairHost(host, members);
        var oldPos = host.GetPosition();
        var oldRot = host.GetRotation();

        // Passengers are picked while the members are still at the old spot, because Aboard
        // compares against members' current positions.
        var passengers = Passengers(hallId, members, oldPos);
        var offsets = new List<Vector3>(passengers.Count);
        // Offsets are taken before anything moves. A host at (100,30,100) with an object at
        // (110,32,95), sent to (200,30,300), puts the object at (210,32,295).
        foreach (var z in passengers) offsets.Add(z.GetPosition() - oldPos);

        foreach (var zdo in members)
        {
            var offset = zdo.GetPosition() - oldPos;
            // Members keep their world rotation. Only their position follows the host.
            MoveZdo(zdo, newPos + offset, zdo.GetRotation());
            RecordOffset(zdo, newPos, oldRot);
        }

        // The passengers are set down once, after the host has finished rising.
        float riseWait = (Plugin.RiseSeconds != null ? Plugin.RiseSeconds.Value : 9f) + 0.3f;
        // The closure works on its own copies of the lists.
        var carried = new List<ZDO>(passengers);
        var offs = new List<Vector3>(offsets);
        Scheduler.After(riseWait, () =>
        {
            for (int i = 0; i < carried.Count; i++)
            {
                var z = carried[i];
                // A passenger removed during the wait is skipped.
                if (z == null || !z.IsValid()) continue;
                MoveZdo(z, newPos + offs[i], z.GetRotation());
            }
            if (carried.Count > 0)
                Plugin.Log.LogInfo($"Set down {carried.Count} passenger(s) on the hall.");
            EffectAreas.RefreshHall(hallId);
        });

        MoveZdo(host, newPos, oldRot);
        Plugin.Log.LogInfo($"Relocated hall {hallId}: host + {members.Count} object(s) " +
                           $"and {passengers.Count} passenger(s) from {oldPos} to {newPos}.");
        // The count covers members only, not the host or passengers. 0 is a hall with no members,
        // and -1 means no host.
        return members.Count;
    }

    // Record where `member` sits on a host that is actually at `hostPos` /
    // `hostRot`.
    internal static void RecordOffset(ZDO member, Vector3 hostPos, Quaternion hostRot)
    {
        if (member == null) return;
        // Stores the offset in host space. A member 10 m world-east of a host yawed 90° is stored
        // as (0, 0, 10).
        var inv = Quaternion.Inverse(hostRot);
        member.Set(LocalPosKey, inv * (member.GetPosition() - hostPos));
        member.Set(LocalRotKey, inv * member.GetRotation());
    }

    internal static void RecordOffset(ZDO member, ZDO host)
    {
        if (member == null || host == null) return;
        RecordOffset(member, host.GetPosition(), host.GetRotation());
    }

    // --------------------------------------------------------------- submerge

    // Whether the hull is at the bottom of the sea, as recorded on the host.
    internal static bool IsStowed(ZDO host)
        => host != null && host.GetBool(StowedKey, false);

    // Sink the hull by StowDepth. The water level is recorded alongside so
    // surfacing returns it to where it was.
    internal static int Submerge(string hallId)
    {
        var host = FindHostZdo(hallId);
        if (host == null) return -1;
        // A stowed hall returns 0 without moving, so repeated calls never sink it deeper.
        if (IsStowed(host)) return 0;
        var pos = host.GetPosition();
        float depth = Plugin.StowDepth != null ? Plugin.StowDepth.Value : 60f;
        // Written before Relocate moves the host, so it holds the pre-dive height. With y 30 and
        // depth 60, the hull goes to -30.
        host.Set(SurfaceYKey, pos.y);
        var moved = Relocate(hallId, new Vector3(pos.x, pos.y - depth, pos.z));
        if (moved < 0) return -1;
        // The flag is set only after a successful move.
        host.Set(StowedKey, true);
        Plugin.Log.LogInfo($"Hall {hallId.Substring(0, 8)} submerged.");
        return moved;
    }

    // Bring it back up to the recorded water level, recentred over `bringTo`
    // when given.
    internal static int Surface(string hallId, Vector3? bringTo)
    {
        var host = FindHostZdo(hallId);
        if (host == null) return -1;
        var zones = ZoneSystem.instance;
        // With no recorded height, this falls back to the zone water level, or 30 with no zone
        // system.
        float water = host.GetFloat(SurfaceYKey, zones != null ? zones.m_waterLevel : 30f);
        var pos = bringTo.HasValue ? bringTo.Value : host.GetPosition();
        // The height is always the water level, even when bringTo carries its own y.
        pos.y = water;
        var moved = Relocate(hallId, pos);
        if (moved < 0) return -1;
        host.Set(StowedKey, false);
        Plugin.Log.LogInfo($"Hall {hallId.Substring(0, 8)} surfaced at {pos}.");
        return moved;
    }

    // ---------------------------------------------------------------- boarding

    // Loose, untagged objects standing on the hall — a dropped item, a cart,
    // a tame creature — returned so they travel with it.
    //
    // NOT a radius around the host alone: an object is carried only if it is
    // judged to be standing on the deck or on the back (see `Aboard`).
    internal static List<ZDO> Passengers(string hallId, List<ZDO> members, Vector3 hostPos)
    {
        var result = new List<ZDO>();
        int overReach = 0;
        if (ZDOMan.instance == null) return result;
        if (!(Plugin.CarryPassengers != null && Plugin.CarryPassengers.Value)) return result;

        var scene = ZNetScene.instance;
        const float reach = 2.5f;
        const float head = 4.0f;
        float radius = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;
        float r2 = radius * radius;
        foreach (var kv in ZDOMan.instance.m_objectsByID)
        {
            var zdo = kv.Value;
            if (zdo == null || !zdo.IsValid()) continue;
            // Anything tagged to any hall is skipped. This hall's members move as members, and
            // another hall's objects stay put.
            if (!string.IsNullOrEmpty(zdo.GetString(HostKey, ""))) continue;

            var p = zdo.GetPosition();
            float dx = p.x - hostPos.x;
            float dz = p.z - hostPos.z;
            // The cheap horizontal test runs before any prefab lookup. The default radius of 48
            // gives r2 = 2304.
            if (dx * dx + dz * dz > r2) continue;
            if (!CanRide(zdo, scene)) continue;

            if (!Aboard(p, members, hostPos, reach, head))
            {
                overReach++;
                if (Plugin.Verbose != null && Plugin.Verbose.Value)
                    Plugin.Log.LogInfo($"Not carried: '{Utils.GetPrefabName(scene.GetPrefab(zdo.GetPrefab()))}' " +
                                       $"at {zdo.GetPosition()} — not standing on the hall.");
                continue;
            }
            result.Add(zdo);
        }
        if (overReach > 0)
            Plugin.Log.LogWarning($"{overReach} loose object(s) near the hall were NOT carried — " +
                                  $"they were not judged to be standing on it.");
        return result;
    }

    // Is anyone ABOARD the hall — a player standing on it, or a tamed creature
    // standing on it?
    internal static bool AnyoneAboard(List<ZDO> members, Vector3 hostPos,
                                      out int players, out int creatures)
    {
        players = 0;
        creatures = 0;
        if (ZDOMan.instance == null) return false;
        var scene = ZNetScene.instance;
        if (scene == null) return false;

        float radius = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;
        float r2 = radius * radius;
        foreach (var kv in ZDOMan.instance.m_objectsByID)
        {
            var zdo = kv.Value;
            if (zdo == null || !zdo.IsValid()) continue;

            var p = zdo.GetPosition();
            float dx = p.x - hostPos.x;
            float dz = p.z - hostPos.z;
            if (dx * dx + dz * dz > r2) continue;

            var prefab = scene.GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            bool isPlayer = prefab.GetComponent<Player>() != null;
            // Only tamed creatures count. Wild ones in range are ignored.
            bool isTame = !isPlayer && prefab.GetComponent<Character>() != null
                                    && zdo.GetBool(ZDOVars.s_tamed, false);
            if (!isPlayer && !isTame) continue;

            // Only the deck test is used here. Unlike Aboard, standing on the back alone does not
            // count.
            if (!StandingOnDeck(p, members, 2.5f, 4.0f)) continue;

            if (isPlayer) players++; else creatures++;
        }
        return players > 0 || creatures > 0;
    }

    // Carried if standing on the deck, or on the back: within BackReach of the
    // host horizontally and between 6 m and 32 m above it.
    private static bool Aboard(Vector3 p, List<ZDO> members, Vector3 hostPos,
                               float reach, float head)
    {
        if (StandingOnDeck(p, members, reach, head)) return true;
        float back = Plugin.BackReach != null ? Plugin.BackReach.Value : 30f;
        float dx = p.x - hostPos.x;
        float dz = p.z - hostPos.z;
        // The default back reach is 30 m. With the host at y 30, something at y 40 within 30 m
        // counts as aboard, but something at y 33 does not.
        if (dx * dx + dz * dz > back * back) return false;
        float dy = p.y - hostPos.y;
        return dy >= 6f && dy <= 32f;
    }

    private static bool StandingOnDeck(Vector3 p, List<ZDO> members,
                                       float reach, float head)
    {
        float r2 = reach * reach;
        foreach (var zdo in members)
        {
            var m = zdo.GetPosition();
            float dy = p.y - m.y;
            // This is a band from 0.5 m below a member to head metres above it. With no members,
            // nothing stands on the deck.
            if (dy < -0.5f || dy > head) continue;
            float dx = p.x - m.x;
            float dz = p.z - m.z;
            if (dx * dx + dz * dz <= r2) return true;
        }
        return false;
    }

    // Whether this is something that can ride along: items, carts, pickables
    // and tamed creatures.
    private static bool CanRide(ZDO zdo, ZNetScene scene)
    {
        if (scene == null) return false;
        var prefab = scene.GetPrefab(zdo.GetPrefab());
        if (prefab == null) return false;
        // A player is measured by AnyoneAboard, never carried.
        if (prefab.GetComponent<Player>() != null) return false;
        // Another leviathan is never carried.
        if (prefab.GetComponent<Leviathan>() != null) return false;
        if (prefab.GetComponent<ItemDrop>() != null) return true;
        if (prefab.GetComponent<Vagon>() != null) return true;
        if (prefab.GetComponent<Pickable>() != null) return true;
        var ch = prefab.GetComponent<Character>();
        // A character rides only when tamed.
        if (ch != null) return zdo.GetBool(ZDOVars.s_tamed, false);
        return false;
    }

    // ------------------------------------------------------------ expectations

    // The recorded position of a member, host space.
    //
    // No record — placed before any host had risen — is "no expectation",
    // not (0, 0, 0).
    internal static bool OffsetLooksSane(ZDO member)
    {
        if (member == null) return false;
        // MaxValue marks a missing record, so a real offset of (0,0,0) is still an expectation.
        var none = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var off = member.GetVec3(LocalPosKey, none);
        if (off == none) return false;
        // Offsets beyond four hall radii are rejected, 192 m at the default of 48.
        float bound = (Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f) * 4f;
        return off.magnitude <= bound;
    }

    internal static bool TryExpected(ZDO member, ZDO host,
                                     out Vector3 pos, out Quaternion rot)
    {
        pos = Vector3.zero;
        rot = Quaternion.identity;
        if (member == null || host == null) return false;
        var none = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var off = member.GetVec3(LocalPosKey, none);
        if (off == none) return false;
        var hostRot = host.GetRotation();
        // This reverses RecordOffset, placing the member by the host's current position and
        // rotation.
        pos = host.GetPosition() + hostRot * off;
        // A missing rotation record falls back to identity.
        rot = hostRot * member.GetQuaternion(LocalRotKey, Quaternion.identity);
        return true;
    }

    // -------------------------------------------------------------- portals

    // True if this ZDO is a portal.
    private static bool IsPortal(ZDO zdo)
    {
        var game = Game.instance;
        if (game != null && game.PortalPrefabHash != null)
            return game.PortalPrefabHash.Contains(zdo.GetPrefab());

        // Fallback for when Game is not up.
        var scene = ZNetScene.instance;
        if (scene == null) return false;
        var prefab = scene.GetPrefab(zdo.GetPrefab());
        return prefab != null && prefab.GetComponent<TeleportWorld>() != null;
    }

    // File a moved portal under its new sector, in the sector buckets and the
    // portal table, and mark the portal list dirty.
    private static void RefilePortal(ZDO zdo, ZoneSystem.SectorIndex wasFiledUnder,
                                     Vector3 pos)
    {
        var man = ZDOMan.instance;
        if (man == null) return;
        var newSector = ZoneSystem.GetSectorIndex(pos);

        man.RemoveFromSector(zdo, wasFiledUnder);
        man.AddToSector(zdo, newSector);

        // The portal table too — `RemoveFromSector` never touches it, so a
        // relocated portal would otherwise still be listed under its old sector.
        var table = man.m_portalObjects;
        if (table != null)
        {
            List<ZoneSystem.SectorIndex> empty = null;
            foreach (var kv in table)
            {
                if (kv.Value == null) continue;
                if (!kv.Value.Remove(zdo)) continue;
                // Emptied buckets are collected and removed after the loop, because removing keys
                // while enumerating a Dictionary throws.
                if (kv.Value.Count == 0)
                    (empty ?? (empty = new List<ZoneSystem.SectorIndex>())).Add(kv.Key);
            }
            if (empty != null)
                foreach (var k in empty) table.Remove(k);

            if (!table.TryGetValue(newSector, out var list) || list == null)
            {
                list = new List<ZDO>();
                table[newSector] = list;
            }
            // The check keeps a portal listed at most once per sector.
            if (!list.Contains(zdo)) list.Add(zdo);
        }

        man.SetDirtyPortals();

        // The sector invalidation runs only on the server.
        if (ZNet.instance != null && ZNet.instance.IsServer())
            man.ZDOSectorInvalidated(zdo);

        Plugin.Log.LogInfo($"Re-filed portal {zdo.m_uid} -> sector {newSector.Sector}, portal file marked stale.");
    }

    // --------------------------------------------------------------- creation

    // Make the scene objects of members near `near` that have none yet.
    internal static int EnsureBuilt(string hallId, Vector3 near, float radius)
    {
        var scene = ZNetScene.instance;
        var man = ZDOMan.instance;
        if (scene == null || man == null) return 0;
        var host = FindHostZdo(hallId);
        if (host == null) return 0;

        int made = 0;
        float r2 = radius * radius;
        foreach (var zdo in Members(hallId, host.m_uid))
        {
            if ((zdo.GetPosition() - near).sqrMagnitude > r2) continue;
            // Objects that already have a view are skipped, so none is built twice.
            if (scene.FindInstance(zdo) != null) continue;
            scene.CreateObject(zdo);
            made++;
        }
        if (made > 0)
            Plugin.Log.LogInfo($"Built {made} arrived object(s) the zone system did not.");
        return made;
    }

    // Whether the water at `pos` is free of pieces that do not belong to this
    // hall, within the hall's radius and 60 m vertically.
    internal static bool DestinationClear(string hallId, Vector3 pos, out int blockers)
    {
        blockers = 0;
        var man = ZDOMan.instance;
        // With no manager, the destination reports as clear.
        if (man == null) return true;
        var scene = ZNetScene.instance;

        float radius = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;
        float r2 = radius * radius;
        const float vertical = 60f;
        foreach (var kv in man.m_objectsByID)
        {
            var zdo = kv.Value;
            if (zdo == null || !zdo.IsValid()) continue;

            // This hall's own members never block it.
            if (zdo.GetString(HostKey, "") == hallId) continue;

            var p = zdo.GetPosition();
            if (Mathf.Abs(p.y - pos.y) > vertical) continue;
            float dx = p.x - pos.x;
            float dz = p.z - pos.z;
            if (dx * dx + dz * dz > r2) continue;

            // Only pieces are in the way.
            if (scene != null)
            {
                var prefab = scene.GetPrefab(zdo.GetPrefab());
                if (prefab == null || prefab.GetComponent<Piece>() == null) continue;
            }
            blockers++;
        }
        return blockers == 0;
    }

    // A host more than 200 m from the water level cannot be right: put it back
    // at the centre of its members, at the water level.
    private static void RepairHost(ZDO host, List<ZDO> members)
    {
        var zones = ZoneSystem.instance;
        float water = zones != null ? zones.m_waterLevel : 30f;
        var pos = host.GetPosition();
        // Stowing at the default 60 m depth stays inside this 200 m band. A host at y -500 with
        // water at 30 is out by 530 and gets repaired.
        if (Mathf.Abs(pos.y - water) <= 200f) return;
        // With no members there is nothing to average, so the host is left where it is.
        if (members.Count == 0) return;
        var centre = Vector3.zero;
        foreach (var zdo in members) centre += zdo.GetPosition();
        centre /= members.Count;
        centre.y = water;
        Plugin.Log.LogWarning($"Host position {pos} is impossible — repairing to {centre} " +
                              $"from {members.Count} member(s).");
        host.SetPosition(centre);
    }

    // Move one ZDO, and its scene object if it has one.
    internal static void MoveZdo(ZDO zdo, Vector3 pos, Quaternion rot)
    {
        if (zdo == null) return;
        bool portal = IsPortal(zdo);
        // The sector is read before SetPosition changes it, so the portal can be removed from
        // where it was filed.
        var wasSector = portal ? zdo.GetSectorIndex() : default;

        // The ZDO is claimed for this session before its position and rotation change.
        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.SetPosition(pos);
        zdo.SetRotation(rot);

        // A portal is re-filed under the new sector; everything else just has
        // its sector marked dirty.
        if (portal) RefilePortal(zdo, wasSector, pos);
        else if (ZDOMan.instance != null)
            ZDOMan.instance.SetDirtySector(zdo);

        // The view's transform is moved too, and a Rigidbody is reset so it
        // does not snap back.
        var scene = ZNetScene.instance;
        if (scene != null)
        {
            var view = scene.FindInstance(zdo);
            if (view != null)
            {
                view.transform.position = pos;
                view.transform.rotation = rot;
                // Only the first Rigidbody found in the children is reset.
                var rb = view.GetComponentInChildren<Rigidbody>();
                if (rb != null)
                {
                    rb.position = pos;
                    rb.linearVelocity = Vector3.zero;
                }
            }
        }
        if (ZDOMan.instance != null)
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
    }
}

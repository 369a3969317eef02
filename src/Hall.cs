/*
 * Moves a hall (a set of world records tagged with a leviathan's id) by writing new positions into
 * those records, and keeps loaded objects, remote peers and the portal index consistent with them.
 * Relocate does most of the work. It finds the host by id and collects members through Members,
 * which on the server also releases wrongly tagged vehicles and strays. It then moves every member
 * by its recorded offset, schedules passengers and moored boats to be set down once the rise has
 * finished, and moves the host last. Submerge and Surface wrap Relocate and keep the stowed flag
 * and the surface height on the host record. Reseat and Resend bring local copies and peers back
 * in line, and MoveZdo is the one path through which positions are written, so that portals are
 * re-filed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// All hall state lives on the shared records under the keys below; the only static state is
    /// Notice, which Relocate clears and GatherBoats fills.
    /// </summary>
    internal static class Hall
    {
        /// <summary>
        /// Holds the hall id on the host leviathan's record. EnsureId creates it, and FindHostZdo
        /// and Reseat search for it.
        /// </summary>
        internal const string IdKey = "LH_id";
        /// <summary>
        /// Holds, on a member record, the id of the hall it belongs to. An empty string means it
        /// belongs to none, and the release paths write exactly that.
        /// </summary>
        internal const string HostKey = "LH_host";
        /// <summary>
        /// A bool on the host record. Submerge sets it after a successful move and Surface clears
        /// it. GatherBoats reads it to measure the quay at its risen height.
        /// </summary>
        internal const string StowedKey = "LH_stowed";
        /// <summary>
        /// The host's height just before it was sunk. Surface raises the hall back to it, and
        /// GatherBoats uses it to lift a stowed quay.
        /// </summary>
        internal const string SurfaceYKey = "LH_surfaceY";
        /// <summary>
        /// A member's position relative to the host, in the host's rotation frame. A vector with
        /// float.MaxValue in all three components is the unset marker that TryLocal, TryExpected
        /// and OffsetLooksSane all test for.
        /// </summary>
        internal const string LocalPosKey = "LH_lpos";
        /// <summary>
        /// A member's rotation relative to the host's rotation. TryExpected applies it, reading
        /// identity when it is missing.
        /// </summary>
        internal const string LocalRotKey = "LH_lrot";

        /// <summary>
        /// A player-facing line from the last relocation about the boats moored alongside, or null.
        /// </summary>
        internal static string Notice;

        /// <summary>
        /// Returns the existing id, or creates one and stores it on the record, so repeated calls
        /// give the same id. Format "N" gives 32 hex digits without dashes. A null record gives
        /// null.
        /// </summary>
        internal static string EnsureId(ZDO zdo)
        {
            if (zdo == null) return null;
            string id = zdo.GetString(IdKey, "");
            if (!string.IsNullOrEmpty(id)) return id;
            id = Guid.NewGuid().ToString("N");
            zdo.Set(IdKey, id);
            return id;
        }

        /// <summary>
        /// Unlike EnsureId this never writes. A record without an id gives an empty string, not
        /// null.
        /// </summary>
        internal static string GetId(ZDO zdo) => zdo == null ? null : zdo.GetString(IdKey, "");

        /// <summary>The leviathan whose record carries this hall id.</summary>
        internal static ZDO FindHostZdo(string hallId)
        {
            if (string.IsNullOrEmpty(hallId) || ZDOMan.instance == null) return null;
            // Scans every record this machine knows. The first match in enumeration order is
            // returned, so the cost grows with the size of the world.
            foreach (KeyValuePair<ZDOID, ZDO> kv in ZDOMan.instance.m_objectsByID)
            {
                ZDO zdo = kv.Value;
                if (zdo != null && zdo.GetString(IdKey, "") == hallId) return zdo;
            }
            return null;
        }

        /// <summary>
        /// Every object claiming this hall as its host, without the host itself. Players and other
        /// leviathans never count.
        /// </summary>
        internal static List<ZDO> Members(string hallId, ZDOID hostUid)
        {
            // Always returns a fresh list, which is empty when there is no manager or no id, so
            // callers never have to check for null.
            List<ZDO> result = new List<ZDO>();
            if (ZDOMan.instance == null || string.IsNullOrEmpty(hallId)) return result;

            // These lists are created only when a bad record turns up, so the usual scan allocates
            // nothing extra.
            List<ZDO> vehicles = null;
            List<ZDO> strays = null;
            foreach (KeyValuePair<ZDOID, ZDO> kv in ZDOMan.instance.m_objectsByID)
            {
                ZDO zdo = kv.Value;
                if (zdo == null || !zdo.IsValid()) continue;
                // The host is skipped by uid. Callers handle it themselves, and Relocate moves it
                // last.
                if (zdo.m_uid == hostUid) continue;

                string host = zdo.GetString(HostKey, "");
                if (string.IsNullOrEmpty(host) || host != hallId) continue;
                // Players and leviathans are dropped silently, not released, so their tag stays on
                // the record and they are filtered again on every call.
                if (IsExcluded(zdo)) continue;

                // A vehicle tagged as a member is released rather than carried; so is a piece whose
                // recorded home lies far outside the hall.
                if (IsVehicleRecord(zdo)) (vehicles ?? (vehicles = new List<ZDO>())).Add(zdo);
                else if (HomeIsImpossible(zdo)) (strays ?? (strays = new List<ZDO>())).Add(zdo);
                else result.Add(zdo);
            }

            // Only the server releases them.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // On a client these records are only left out of the result, with their tags
                // unchanged, so they are filtered again on each call until a server releases them.
                if (vehicles != null)
                    foreach (ZDO z in vehicles) Disown(z);
                if (strays != null)
                    foreach (ZDO z in strays) Estrange(z);
            }
            // The result holds only carried pieces: no host, players, leviathans, vehicles or
            // strays.
            return result;
        }

        /// <summary>
        /// A member whose recorded offset puts it more than four hall radii from its host.
        /// </summary>
        internal static bool HomeIsImpossible(ZDO member)
        {
            // A member without a recorded offset never counts as impossible, because its offset
            // will be measured from where it stands.
            Vector3 local;
            if (!TryLocal(member, out local)) return false;
            float max = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;
            // With a radius of 48 the limit is 192m, compared in squares (36864) to avoid a square
            // root. A member exactly on the limit passes, which matches the inclusive test in
            // OffsetLooksSane.
            return local.sqrMagnitude > (max * 4f) * (max * 4f);
        }

        /// <summary>
        /// Hand a member with an impossible home back to the ordinary world: its tag is cleared, its
        /// offset is marked as unset, and it stays where it is.
        /// </summary>
        private static void Estrange(ZDO zdo)
        {
            // Any exception is logged and swallowed, so one bad record cannot stop Members from
            // returning its list.
            try
            {
                Vector3 local;
                // The result is ignored on purpose: with no offset, local stays zero and the log
                // reports 0m.
                TryLocal(zdo, out local);
                Vector3 stranded = zdo.GetPosition();

                // Ownership is taken by this session before the writes, so the changes are made as
                // owner.
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(HostKey, "");

                // The unset marker, so nothing places it from its old offset again.
                zdo.Set(LocalPosKey, new Vector3(float.MaxValue, float.MaxValue, float.MaxValue));
                // The data revision is raised by a wide margin so peers holding this record see a
                // newer version. The record is then pushed out at once instead of waiting for the
                // usual sync.
                zdo.DataRevision += 100;
                ZDOMan.instance.ForceSendZDO(zdo.m_uid);

                string name = "something";
                // Names the prefab in the log when the scene can resolve it, and otherwise falls
                // back to the generic word.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                if (prefab != null) name = prefab.name;

                Plugin.Log.LogWarning($"'{name}' claimed a home {local.magnitude:0}m from its hall. " +
                                      $"Released where it is, at {stranded}.");
                Blackbox.Line($"DISOWNED stray '{name}' home {local.ToString("F1")} ({local.magnitude:0}m out), left at {stranded.ToString("F1")}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Releasing a stray record failed: {ex}");
            }
        }

        /// <summary>Does this prefab drive — or carry — anything that moves?</summary>
        internal static bool IsVehicle(GameObject go)
        {
            // A null prefab is never a vehicle.
            if (go == null) return false;
            if (go.GetComponent<Ship>() != null) return true;
            if (go.GetComponent<Vagon>() != null) return true;
            // Children are searched including inactive ones (the true argument), so a Ship or
            // Vagon on a disabled child still counts.
            return go.GetComponentInChildren<Ship>(true) != null || go.GetComponentInChildren<Vagon>(true) != null;
        }

        /// <summary>Is the prefab behind this record a vehicle?</summary>
        internal static bool IsVehicleRecord(ZDO zdo)
        {
            // Without a scene nothing counts as a vehicle, so early calls let Members keep such
            // records as ordinary members.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || zdo == null) return false;
            return IsVehicle(scene.GetPrefab(zdo.GetPrefab()));
        }

        /// <summary>
        /// Release a vehicle that was tagged as part of a hall. One left well under water is lifted
        /// back to the surface.
        /// </summary>
        private static void Disown(ZDO zdo)
        {
            try
            {
                // The position is read before any change, so the log reports where the vehicle was
                // found.
                Vector3 p = zdo.GetPosition();
                // Uses 30 as the water level when there is no zone system.
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                // "Under" means more than 3m below the water. With water at 30, a vehicle at y 26
                // is lifted to 30.5, while one at y 28 stays where it is.
                bool under = p.y < water - 3f;

                zdo.SetOwner(ZDOMan.GetSessionID());
                if (under)
                    zdo.SetPosition(new Vector3(p.x, water + 0.5f, p.z));
                zdo.Set(HostKey, "");
                zdo.DataRevision += 100;
                ZDOMan.instance.ForceSendZDO(zdo.m_uid);

                string name = "a vehicle";
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                if (prefab != null) name = prefab.name;
                Plugin.Log.LogWarning($"'{name}' had been made part of a hall by mistake. Released at {p}"
                    + (under ? " and returned to the surface." : "."));
                Blackbox.Line($"DISOWNED vehicle '{name}' at {p.ToString("F1")}" + (under ? " — was under water, refloated" : ""));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Releasing a wrongly tagged vehicle failed: {ex}");
            }
        }

        /// <summary>
        /// A Player can never belong to a hall, and another Leviathan must not fuse its hall with this
        /// one, whatever tag its record carries.
        /// </summary>
        private static bool IsExcluded(ZDO zdo)
        {
            // With no scene or no prefab nothing is excluded, so the record is treated like any
            // other.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return false;
            GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
            if (prefab == null) return false;
            if (prefab.GetComponent<Player>() != null) return true;
            if (prefab.GetComponent<Leviathan>() != null) return true;
            return false;
        }

        /// <summary>Move all members of a hall (including the host) by a world-space shift.</summary>
        internal static int Relocate(string hallId, Vector3 newPos)
        {
            // Returns -1 when there is no host, and otherwise the number of members moved, which
            // leaves out the host, passengers and boats. Submerge and Surface treat a negative
            // result as failure.
            ZDO host = FindHostZdo(hallId);
            if (host == null) { Plugin.Log.LogWarning($"Relocate: no leviathan with id {hallId}."); return -1; }

            // On the server this call may already release strays and vehicles before anything
            // moves.
            List<ZDO> members = Members(hallId, host.m_uid);

            // Guard against an impossible host position getting baked into every passenger offset.
            RepairHost(host, members);

            // These are read after RepairHost, so a repaired host position becomes the origin for
            // every offset below.
            Vector3 oldPos = host.GetPosition();
            Quaternion oldRot = host.GetRotation();

            // Passenger offsets stay in world space, not the host frame. The host keeps oldRot, so
            // no rotation is needed to set them down again.
            List<ZDO> carried = Passengers(hallId, members, oldPos);
            List<Vector3> carriedOffsets = new List<Vector3>(carried.Count);
            foreach (ZDO p in carried) carriedOffsets.Add(p.GetPosition() - oldPos);

            // Boats moored alongside the quay come too — but only after everything else has landed,
            // and only if there is room to set them down (see GatherBoats).
            Notice = null;
            float shiftX = newPos.x - oldPos.x;
            float shiftZ = newPos.z - oldPos.z;
            // Only the horizontal shift decides whether boats come along. A sink or rise in place,
            // as Submerge does, shifts by well under 1m (for example (0.6, 0.6) gives 0.72), so no
            // boats are gathered.
            bool actuallyMoving = shiftX * shiftX + shiftZ * shiftZ > 1f;
            List<ZDO> boats = new List<ZDO>();
            List<Vector3> boatsTo = new List<Vector3>();
            List<Vector3> boatsAt = new List<Vector3>();
            // If GatherBoats throws, the failure is logged and the hall still moves, just without
            // boats.
            if (actuallyMoving)
                try { GatherBoats(hallId, members, host, oldPos, shiftX, shiftZ, boats, boatsAt, boatsTo); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Looking for moored boats failed: {ex}"); }

            // Compute each member's new world pose using either its remembered offset or, failing
            // that, the offset it has from the host right now.
            int misplaced = 0;
            // Every member is placed now. Only passengers and boats wait for the scheduled step.
            foreach (ZDO m in members)
            {
                Vector3 local;
                bool recorded = TryLocal(m, out local);
                // With no record, the offset is measured from where the member stands now, rotated
                // into the host frame.
                if (!recorded) local = Quaternion.Inverse(oldRot) * (m.GetPosition() - oldPos);
                else
                {
                    // Count members that were not where their record places them.
                    float gone = Vector3.Distance(m.GetPosition(), oldPos + oldRot * local);
                    if (gone > 2f) misplaced++;
                }

                // Uses oldRot because the host keeps its rotation. The member's own rotation is
                // kept as it is.
                MoveZdo(m, newPos + oldRot * local, m.GetRotation());
                // A member without a recorded offset gets one now, measured where it actually is.
                if (!recorded) RecordOffset(m, newPos, oldRot);
            }

            if (misplaced > 0)
                Plugin.Log.LogInfo($"Hall {hallId.Substring(0, 8)}: {misplaced} piece(s) were away from home " +
                                   $"and were carried to where the record says, not to where they were.");

            Blackbox.Line($"relocate {hallId.Substring(0, Mathf.Min(8, hallId.Length))}: {members.Count} member(s) " +
                          $"from {oldPos} to {newPos}, {misplaced} carried home rather than along");

            // Passengers are set down once the Leviathan has finished rising.
            float settle = Surfacing.RiseSpan + 0.3f;
            // Copies are taken so the delayed step works on a snapshot that later changes to the
            // original lists cannot touch.
            List<ZDO> carriedNow = new List<ZDO>(carried);
            List<Vector3> offsetsNow = new List<Vector3>(carriedOffsets);
            // The closure also captures newPos and the three boat lists. By the time it runs a
            // record may be gone, so each one is checked with IsValid.
            Scheduler.After(settle, () =>
            {
                for (int i = 0; i < carriedNow.Count; i++)
                {
                    ZDO p = carriedNow[i];
                    if (p == null || !p.IsValid()) continue;
                    // Each passenger goes to newPos plus its saved world offset, whatever the
                    // host's position is when this runs.
                    MoveZdo(p, newPos + offsetsNow[i], p.GetRotation());
                }
                if (carriedNow.Count > 0)
                    Plugin.Log.LogInfo($"Set down {carriedNow.Count} passenger(s) on the hall.");

                int movedBoats = 0;
                for (int i = 0; i < boats.Count; i++)
                {
                    ZDO z = boats[i];
                    if (z == null || !z.IsValid()) continue;
                    // A boat sailed off since it was counted stays where it is now.
                    Vector3 now = z.GetPosition();
                    float dx = now.x - boatsAt[i].x;
                    float dz = now.z - boatsAt[i].z;
                    // 16 is 4m squared: a boat that has moved more than 4m horizontally since it
                    // was counted is left where it is.
                    if (dx * dx + dz * dz > 16f) continue;
                    MoveZdo(z, boatsTo[i], z.GetRotation());
                    movedBoats++;
                }
                if (boats.Count > 0)
                {
                    Plugin.Log.LogInfo($"Brought {movedBoats} of {boats.Count} moored boat(s) along with hall {hallId.Substring(0, 8)}.");
                    Blackbox.Line($"boats {hallId.Substring(0, Mathf.Min(8, hallId.Length))}: {movedBoats} of {boats.Count} moored boat(s) set down at the new mooring");
                }

                // Runs once everything has been set down, so the refresh sees the final positions.
                EffectAreas.RefreshHall(hallId);
            });

            // Host moves last so the camera/teleport follows after the objects are already in place
            MoveZdo(host, newPos, oldRot);
            Plugin.Log.LogInfo($"Relocated hall {hallId}: host + {members.Count} object(s) " +
                               $"and {carried.Count} passenger(s) from {oldPos} to {newPos}.");
            return members.Count;
        }

        /// <summary>
        /// Remember that <paramref name="member"/> should sit at this offset and yaw from the host.
        /// </summary>
        internal static void RecordOffset(ZDO member, Vector3 hostPos, Quaternion hostRot)
        {
            if (member == null) return;
            Quaternion inv = Quaternion.Inverse(hostRot);
            // Multiplying by the inverse host rotation turns the world offset into the host frame,
            // and TryExpected applies the rotation back. For example, an unrotated host at
            // (100,30,100) and a member at (110,32,100) give (10,2,0).
            member.Set(LocalPosKey, inv * (member.GetPosition() - hostPos));
            // The relative rotation is stored the same way, so the member's turn follows the
            // host's turn.
            member.Set(LocalRotKey, inv * member.GetRotation());
        }
        /// <summary>
        /// Reads the host's current pose, so it must be called while the host sits where the offset
        /// should be measured from.
        /// </summary>
        internal static void RecordOffset(ZDO member, ZDO host)
        {
            if (member == null || host == null) return;
            RecordOffset(member, host.GetPosition(), host.GetRotation());
        }

        /// <summary>
        /// A host without the flag, or a null host, reads as not stowed.
        /// </summary>
        internal static bool IsStowed(ZDO host) => host != null && host.GetBool(StowedKey, false);

        /// <summary>
        /// Put the local copies of a hall's parts where the shared records say they belong. Rigid
        /// pieces follow their offset from the loaded host; a count of those that disagree with it is
        /// sent as a resync request.
        /// </summary>
        internal static int Reseat(string hallId)
        {
            // Returns how many loaded objects were moved. It gives 0, without touching anything,
            // while Surfacing animates this hall, so the animation is not fought.
            if (string.IsNullOrEmpty(hallId)) return 0;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return 0;
            if (Surfacing.Animating(hallId)) return 0;

            ZDO host = null;
            // The host is searched only among loaded instances. When it is not loaded, every piece
            // snaps to the position in its own record instead of its host-relative place.
            foreach (KeyValuePair<ZDO, ZNetView> kv in scene.m_instances)
            {
                ZDO zdo = kv.Key;
                if (zdo != null && zdo.GetString(IdKey, "") == hallId) { host = zdo; break; }
            }

            int moved = 0;
            int diverged = 0;
            foreach (KeyValuePair<ZDO, ZNetView> kv in scene.m_instances)
            {
                ZDO zdo = kv.Key;
                bool isHost = zdo != null && zdo.GetString(IdKey, "") == hallId;
                // Matches the host through its id key and members through the host key. Every
                // other record is skipped.
                if (zdo == null || (!isHost && zdo.GetString(HostKey, "") != hallId)) continue;

                ZNetView view = kv.Value;
                if (view == null || !view.IsValid()) continue;

                // Vessels move under their own power and are never pulled back.
                if (!isHost && IsVehicle(view.gameObject)) continue;

                // By default the target is the position stored in the object's own record.
                Vector3 place = zdo.GetPosition();
                Vector3 target; Quaternion targetRot;
                // Rigid pieces with an offset use the host-derived place instead, and a gap of
                // more than 1m from their own record counts as diverged.
                if (!isHost && host != null && Rigid(view) && TryExpected(zdo, host, out target, out targetRot))
                {
                    if ((target - place).sqrMagnitude > 1f) diverged++;
                    place = target;
                }

                // 0.0001 is 1cm squared. Anything closer is left alone and not counted as moved.
                if ((view.transform.position - place).sqrMagnitude < 0.0001f) continue;

                view.transform.position = place;
                view.transform.rotation = zdo.GetRotation();
                moved++;
            }

            if (moved > 0 || diverged > 0)
            {
                Plugin.Debug($"Reseated {moved} piece(s) of hall {hallId}.");
                Blackbox.Line($"reseat {hallId.Substring(0, Mathf.Min(8, hallId.Length))}: moved {moved} object(s); " +
                              $"{diverged} record(s) on this machine disagree with the host; hostLoaded={host != null}");
            }
            // Asks for a resync with the number of records that disagree. The request goes out
            // even when no object moved.
            if (diverged > 0) HallRpc.RequestResync(hallId, diverged);
            return moved;
        }

        /// <summary>
        /// How deep to stow a hall: the configured depth, or deeper if its highest part would
        /// otherwise stay less than 12m under the sea.
        /// </summary>
        private static float StowDepthFor(string hallId, ZDO host)
        {
            // Starts from 60m when the depth setting is not bound. Without a host, that is the
            // answer.
            float depth = Plugin.StowDepth != null ? Plugin.StowDepth.Value : 60f;
            if (host == null) return depth;

            ZoneSystem zs = ZoneSystem.instance;
            // Uses 0 for the water level here when there is no zone system, whereas the other
            // methods use 30.
            float water = zs != null ? zs.m_waterLevel : 0f;
            float top = host.GetPosition().y;
            foreach (ZDO m in Members(hallId, host.m_uid))
            {
                if (m == null) continue;
                float y = m.GetPosition().y;
                if (y > top) top = y;
            }

            // For example, with water at 30, the highest part at 85 and a depth setting of 60,
            // needed is 85 - 30 + 12 = 67, so the hall sinks 67m.
            float needed = top - water + 12f;
            float chosen = Mathf.Max(depth, needed);
            if (chosen > depth)
                Plugin.Log.LogInfo($"Hall {hallId.Substring(0, 8)} reaches {top - water:0.0}m above the sea; " +
                                   $"stowing it {chosen:0.0}m down rather than {depth:0.0}m.");
            return chosen;
        }

        /// <summary>A built piece that does not sync its own transform.</summary>
        internal static bool Rigid(ZNetView view)
        {
            // A rigid piece needs WearNTear on the view and no ZSyncTransform anywhere below it.
            // Anything that syncs its own transform is left to that sync.
            if (view == null) return false;
            if (view.GetComponent<WearNTear>() == null) return false;
            return view.GetComponentInChildren<ZSyncTransform>() == null;
        }

        /// <summary>
        /// Push this hall again for the peer that asked. Members not where their record places them
        /// are put right first; then only what that peer still lacks is sent, and if it lacks nothing
        /// every record is reissued to all.
        /// </summary>
        internal static void Resend(string hallId, long asker, out int repaired, out int reissued, out int onTheWay)
        {
            // All three counts stay zero when there is no host or no manager.
            repaired = reissued = onTheWay = 0;
            ZDO host = FindHostZdo(hallId);
            ZDOMan man = ZDOMan.instance;
            if (host == null || man == null) return;

            List<ZDO> members = Members(hallId, host.m_uid);

            // A member not where its record places it is put right before it is sent.
            foreach (ZDO m in members)
            {
                if (m == null) continue;
                Vector3 expected; Quaternion rot;
                // Members without an offset, with an offset beyond four radii, or within 0.5m of
                // their expected place are left untouched.
                if (!TryExpected(m, host, out expected, out rot)) continue;
                if (!OffsetLooksSane(m)) continue;
                if (Vector3.Distance(m.GetPosition(), expected) <= 0.5f) continue;
                // The member keeps its current rotation. Only the position is corrected.
                MoveZdo(m, expected, m.GetRotation());
                repaired++;
            }

            // Only what the asker's own peer still lacks is pushed.
            ZDOMan.ZDOPeer peer = null;
            // Finds the asker's peer by the uid of its connection. If none is found, the code
            // falls through to reissuing to everyone.
            foreach (ZDOMan.ZDOPeer p in man.m_peers)
            {
                if (p != null && p.m_peer != null && p.m_peer.m_uid == asker) { peer = p; break; }
            }
            if (peer != null)
            {
                foreach (ZDO m in members)
                {
                    if (m == null) continue;
                    // ShouldSend tells whether the peer's copy of the record is behind. Only those
                    // records are pushed, and onTheWay counts them, the host included.
                    if (!peer.ShouldSend(m)) continue;
                    peer.ForceSendZDO(m.m_uid);
                    onTheWay++;
                }
                if (peer.ShouldSend(host)) { peer.ForceSendZDO(host.m_uid); onTheWay++; }
                // If anything was pushed, the job is done. Reissuing to all peers happens only
                // when the asker lacks nothing or cannot be found.
                if (onTheWay > 0) return;
            }

            // Everything already arrived: reissue every record.
            foreach (ZDO m in members)
            {
                if (m == null) continue;
                m.DataRevision += 100;
                man.ForceSendZDO(m.m_uid);
                reissued++;
            }
            host.DataRevision += 100;
            man.ForceSendZDO(host.m_uid);
        }

        /// <summary>Sink a hall under the sea, remembering the height it sat at.</summary>
        internal static int Submerge(string hallId)
        {
            ZDO host = FindHostZdo(hallId);
            if (host == null) return -1;
            // A hall that is already stowed returns 0 without moving.
            if (IsStowed(host)) return 0;

            Vector3 pos = host.GetPosition();
            float depth = StowDepthFor(hallId, host);
            // The surface height is written before the move, and the stowed flag only after it
            // succeeds. If Relocate fails, the height is already overwritten but the hall stays
            // unstowed.
            host.Set(SurfaceYKey, pos.y);
            // The hall moves straight down. With y 30 and a depth of 67 it lands at -37. The
            // horizontal shift is zero, so no boats are gathered.
            int moved = Relocate(hallId, new Vector3(pos.x, pos.y - depth, pos.z));
            if (moved < 0) return -1;

            host.Set(StowedKey, true);
            Plugin.Log.LogInfo($"Hall {hallId.Substring(0, 8)} submerged.");
            return moved;
        }

        /// <summary>Raise a hall to its remembered height, here or at <paramref name="bringTo"/>.</summary>
        internal static int Surface(string hallId, Vector3? bringTo)
        {
            ZDO host = FindHostZdo(hallId);
            if (host == null) return -1;

            ZoneSystem zs = ZoneSystem.instance;
            // A hall that was never sunk has no stored height and rises to the water level (or
            // 30). Surface runs whether or not the hall is stowed.
            float surfaceY = host.GetFloat(SurfaceYKey, zs != null ? zs.m_waterLevel : 30f);
            // Without bringTo the hall rises in place. With it, the hall also moves sideways, and
            // because the host is still flagged stowed during Relocate, GatherBoats measures the
            // quay at its risen height.
            Vector3 to = bringTo ?? host.GetPosition();
            to.y = surfaceY;
            int moved = Relocate(hallId, to);
            if (moved < 0) return -1;

            // The flag is cleared only after a successful move, so a failed surfacing leaves the
            // hall stowed.
            host.Set(StowedKey, false);
            Plugin.Log.LogInfo($"Hall {hallId.Substring(0, 8)} surfaced at {to}.");
            return moved;
        }

        /// <summary>Loose objects and tamed creatures standing on the hall, to be carried along.</summary>
        internal static List<ZDO> Passengers(string hallId, List<ZDO> members, Vector3 hostPos)
        {
            List<ZDO> result = new List<ZDO>();
            int left = 0;
            if (ZDOMan.instance == null) return result;
            // The result is empty when the passenger setting is off or not bound.
            if (Plugin.CarryPassengers == null || !Plugin.CarryPassengers.Value) return result;

            ZNetScene scene = ZNetScene.instance;
            // A deck test uses 2.5m horizontally and up to 4m above a piece. The same figures are
            // used in AnyoneAboard.
            float reach = 2.5f;
            float head = 4f;
            float r = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;
            float r2 = r * r;
            foreach (KeyValuePair<ZDOID, ZDO> kv in ZDOMan.instance.m_objectsByID)
            {
                ZDO z = kv.Value;
                if (z == null || !z.IsValid()) continue;
                // Anything already tagged to some hall is never a passenger, which keeps members
                // from being moved twice.
                if (!string.IsNullOrEmpty(z.GetString(HostKey, ""))) continue;

                Vector3 p = z.GetPosition();
                float dx = p.x - hostPos.x, dz = p.z - hostPos.z;
                // Only a horizontal radius is checked here. Height is judged later by Aboard.
                if (dx * dx + dz * dz > r2) continue;
                if (!CanRide(z, scene)) continue;

                // left counts rideable objects within the radius that are not aboard. They are
                // logged per object only in verbose mode.
                if (!Aboard(p, members, hostPos, reach, head))
                {
                    left++;
                    if (Plugin.Verbose != null && Plugin.Verbose.Value)
                        Plugin.Log.LogInfo($"Not carried: '{Utils.GetPrefabName(scene.GetPrefab(z.GetPrefab()))}' " +
                                           $"at {z.GetPosition()} — not standing on the hall.");
                }
                else result.Add(z);
            }
            if (left > 0)
                Plugin.Log.LogWarning($"{left} loose object(s) near the hall were NOT carried — " +
                                      "they were not judged to be standing on it.");
            return result;
        }

        /// <summary>Count players and tamed creatures standing on the hall's deck.</summary>
        internal static bool AnyoneAboard(List<ZDO> members, Vector3 hostPos, out int players, out int creatures)
        {
            players = 0;
            creatures = 0;
            // Both counts stay zero when there is no manager or scene.
            if (ZDOMan.instance == null) return false;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return false;

            float r = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;
            float r2 = r * r;
            foreach (KeyValuePair<ZDOID, ZDO> kv in ZDOMan.instance.m_objectsByID)
            {
                ZDO z = kv.Value;
                if (z == null || !z.IsValid()) continue;

                Vector3 p = z.GetPosition();
                float dx = p.x - hostPos.x, dz = p.z - hostPos.z;
                if (dx * dx + dz * dz > r2) continue;

                GameObject prefab = scene.GetPrefab(z.GetPrefab());
                if (prefab == null) continue;
                bool isPlayer = prefab.GetComponent<Player>() != null;
                // A pet is a non-player Character whose record carries the tamed flag.
                bool isPet = !isPlayer && prefab.GetComponent<Character>() != null && z.GetBool(ZDOVars.s_tamed, false);
                if (!isPlayer && !isPet) continue;
                // Only the deck counts here. Unlike Aboard, a spot on the creature's back does
                // not.
                if (!StandingOnDeck(p, members, 2.5f, 4f)) continue;

                if (isPlayer) players++; else creatures++;
            }
            return players > 0 || creatures > 0;
        }

        /// <summary>On the deck, or up on the creature's back within reach of the host.</summary>
        private static bool Aboard(Vector3 p, List<ZDO> members, Vector3 hostPos, float reach, float head)
        {
            // Otherwise the object must be horizontally within BackReach of the host (30 by
            // default) and between 6 and 32m above it. For example, with the host at y 25, an
            // object at y 40 rises 15 and counts.
            if (StandingOnDeck(p, members, reach, head)) return true;

            float back = Plugin.BackReach != null ? Plugin.BackReach.Value : 30f;
            float dx = p.x - hostPos.x, dz = p.z - hostPos.z;
            if (dx * dx + dz * dz > back * back) return false;
            float rise = p.y - hostPos.y;
            return rise >= 6f && rise <= 32f;
        }

        private static bool StandingOnDeck(Vector3 p, List<ZDO> members, float reach, float head)
        {
            // A point counts when some member lies within reach horizontally, with the point from
            // 0.5m below it up to head above it. Every member is checked for each point.
            float reach2 = reach * reach;
            foreach (ZDO m in members)
            {
                Vector3 q = m.GetPosition();
                float dy = p.y - q.y;
                if (dy < -0.5f || dy > head) continue;
                float dx = p.x - q.x, dz = p.z - q.z;
                if (dx * dx + dz * dz <= reach2) return true;
            }
            return false;
        }

        /// <summary>
        /// Boats moored against the hall's quay, with where each is now and where it will be set down.
        /// A boat with someone aboard, or one whose new mooring is too shallow, stays behind.
        /// </summary>
        private static void GatherBoats(string hallId, List<ZDO> members, ZDO host, Vector3 hostPos, float shiftX, float shiftZ,
                                        List<ZDO> boats, List<Vector3> starts, List<Vector3> ends)
        {
            if (ZDOMan.instance == null) return;
            // An unbound boat setting allows boats. Only a setting that is explicitly off stops
            // them.
            if (Plugin.CarryBoats != null && !Plugin.CarryBoats.Value) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;

            ZoneSystem zs = ZoneSystem.instance;
            float water = zs != null ? zs.m_waterLevel : 30f;
            float gap = Plugin.MoorGap != null ? Plugin.MoorGap.Value : 3f;
            // A stowed hall's quay is measured where it will be once it has risen.
            float lift = IsStowed(host) ? host.GetFloat(SurfaceYKey, water) - hostPos.y : 0f;

            // The hall's pieces at the waterline: the quay a boat can be moored to.
            List<Vector3> quay = new List<Vector3>();
            foreach (ZDO m in members)
            {
                Vector3 mp = m.GetPosition();
                float y = mp.y + lift;
                // The quay is every piece between 4m below and 8m above the water. A hall with no
                // such piece brings no boats.
                if (y < water - 4f || y > water + 8f) continue;
                quay.Add(new Vector3(mp.x, y, mp.z));
            }
            if (quay.Count == 0) return;

            // Boats are searched for up to 30m beyond the hall radius, 78m by default.
            float reach = (Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f) + 30f;
            float reach2 = reach * reach;
            List<ZDO> afloat = new List<ZDO>();
            List<Vector3> players = new List<Vector3>();
            foreach (KeyValuePair<ZDOID, ZDO> kv in ZDOMan.instance.m_objectsByID)
            {
                ZDO z = kv.Value;
                if (z == null || !z.IsValid()) continue;

                Vector3 p = z.GetPosition();
                float dx = p.x - hostPos.x, dz = p.z - hostPos.z;
                if (dx * dx + dz * dz > reach2) continue;

                GameObject prefab = scene.GetPrefab(z.GetPrefab());
                if (prefab == null) continue;
                // Player positions are kept for the crew check. Boats must be Ships that belong to
                // no hall and sit within 6m of the water level.
                if (prefab.GetComponent<Player>() != null) { players.Add(p); continue; }
                if (prefab.GetComponent<Ship>() == null) continue;
                if (!string.IsNullOrEmpty(z.GetString(HostKey, ""))) continue;
                if (Mathf.Abs(p.y - water) > 6f) continue;
                afloat.Add(z);
            }

            int crewed = 0;
            int shallow = 0;
            WorldGenerator world = WorldGenerator.instance;
            foreach (ZDO boat in afloat)
            {
                Vector3 at = boat.GetPosition();
                GameObject prefab = scene.GetPrefab(boat.GetPrefab());
                // These defaults of 8m long and 3m wide apply when the ship has no float collider.
                float halfLength = 4f;
                float halfBeam = 1.5f;
                Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
                if (ship != null && ship.m_floatCollider != null)
                {
                    Vector3 size = ship.m_floatCollider.size;
                    Vector3 scale = ship.m_floatCollider.transform.lossyScale;
                    // The collider size is multiplied by its world scale, with z as the length and
                    // x as the beam. The floors of 1m and 0.5m keep a tiny collider usable.
                    halfLength = Mathf.Max(1f, Mathf.Abs(size.z * scale.z) * 0.5f);
                    halfBeam = Mathf.Max(0.5f, Mathf.Abs(size.x * scale.x) * 0.5f);
                }

                Vector3 fwd = boat.GetRotation() * Vector3.forward;
                fwd.y = 0f;
                // The heading is flattened onto the water. If it points almost straight up or
                // down, the world's forward is used instead.
                fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;

                // Moored: some quay piece lies within a beam and a gap of the keel line.
                float touch = halfBeam + gap + 1f;
                bool moored = false;
                foreach (Vector3 q in quay)
                {
                    float qx = q.x - at.x, qz = q.z - at.z;
                    // Projecting onto the heading and clamping to the half-length finds the
                    // nearest point on the keel segment. ox and oz are the distance from that
                    // point to the piece.
                    float along = Mathf.Clamp(qx * fwd.x + qz * fwd.z, -halfLength, halfLength);
                    float ox = qx - fwd.x * along, oz = qz - fwd.z * along;
                    if (ox * ox + oz * oz <= touch * touch) { moored = true; break; }
                }
                if (!moored) continue;

                bool aboard = false;
                // Someone counts as aboard when within half the length plus 2m horizontally and 8m
                // vertically of the boat's centre.
                float near = halfLength + 2f;
                foreach (Vector3 pl in players)
                {
                    float px = pl.x - at.x, pz = pl.z - at.z;
                    if (px * px + pz * pz <= near * near && Mathf.Abs(pl.y - at.y) < 8f) { aboard = true; break; }
                }
                if (aboard) { crewed++; continue; }

                // A boat within 1.5m of the water keeps its height. Any other is set down 0.2m
                // above the water.
                float y = Mathf.Abs(at.y - water) <= 1.5f ? at.y : water + 0.2f;
                Vector3 to = new Vector3(at.x + shiftX, y, at.z + shiftZ);

                // Bow, middle and stern must all have water under them at the new mooring.
                bool deep = true;
                // Checks the stern, middle and bow (i = -1, 0, 1). The ground must lie more than
                // 1.5m below the water at each point. Without a world generator every mooring
                // passes.
                if (world != null)
                {
                    for (int i = -1; i <= 1 && deep; i++)
                    {
                        float sx = to.x + fwd.x * halfLength * i;
                        float sz = to.z + fwd.z * halfLength * i;
                        if (world.GetHeight(sx, sz) > water - 1.5f) deep = false;
                    }
                }
                if (!deep) { shallow++; continue; }

                // The three lists stay index-aligned, which the delayed step in Relocate relies
                // on.
                boats.Add(boat);
                starts.Add(at);
                ends.Add(to);
            }

            // The summary is written even when nothing qualified, which helps explain why boats
            // stayed.
            Blackbox.Line($"boats {hallId.Substring(0, Mathf.Min(8, hallId.Length))}: {afloat.Count} afloat nearby, " +
                          $"{boats.Count} moored and coming, {crewed} left because someone is aboard, " +
                          $"{shallow} left because the water is too shallow at the other end; quay pieces {quay.Count}");

            List<string> lines = new List<string>();
            if (boats.Count > 0)
                lines.Add(boats.Count == 1 ? "Your boat comes with it." : $"{boats.Count} boats come with it.");
            if (shallow > 0)
                lines.Add(shallow == 1 ? "One boat stays behind: the water is too shallow for it there."
                                       : $"{shallow} boats stay behind: the water is too shallow for them there.");
            if (crewed > 0)
                lines.Add(crewed == 1 ? "One boat stays behind: someone is aboard."
                                      : $"{crewed} boats stay behind: someone is aboard.");
            // Notice is set only when there is something to say. Otherwise it stays null, as
            // Relocate left it.
            if (lines.Count > 0) Notice = string.Join(" ", lines.ToArray());
        }

        /// <summary>Items, carts, pickables and tamed creatures may ride along; players and leviathans never.</summary>
        private static bool CanRide(ZDO zdo, ZNetScene scene)
        {
            // With no scene or no prefab, nothing rides.
            if (scene == null) return false;
            GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
            if (prefab == null) return false;
            if (prefab.GetComponent<Player>() != null) return false;
            if (prefab.GetComponent<Leviathan>() != null) return false;
            if (prefab.GetComponent<ItemDrop>() != null) return true;
            if (prefab.GetComponent<Vagon>() != null) return true;
            if (prefab.GetComponent<Pickable>() != null) return true;
            Character character = prefab.GetComponent<Character>();
            // Characters ride only when tamed. Any other prefab without the listed components
            // stays put.
            if (character != null) return zdo.GetBool(ZDOVars.s_tamed, false);
            return false;
        }

        /// <summary>A recorded offset that lies within four hall radii of the host.</summary>
        internal static bool OffsetLooksSane(ZDO member)
        {
            if (member == null) return false;
            Vector3 none = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 v = member.GetVec3(LocalPosKey, none);
            // An unset offset is never sane, so Resend does not repair such a member.
            if (v == none) return false;
            float max = (Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f) * 4f;
            // The check is inclusive: with a radius of 48, an offset of exactly 192m still passes.
            return v.magnitude <= max;
        }

        /// <summary>A member's recorded offset from its host, if it has one.</summary>
        internal static bool TryLocal(ZDO member, out Vector3 local)
        {
            // local is zero when the result is false, so callers may read it either way.
            local = Vector3.zero;
            if (member == null) return false;
            Vector3 none = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 v = member.GetVec3(LocalPosKey, none);
            if (v == none) return false;
            local = v;
            return true;
        }
        /// <summary>Where a member's record says it belongs, given where its host is.</summary>
        internal static bool TryExpected(ZDO member, ZDO host, out Vector3 pos, out Quaternion rot)
        {
            // Returns false with a zero position and identity rotation when either record is
            // missing or the offset is unset.
            pos = Vector3.zero; rot = Quaternion.identity;
            if (member == null || host == null) return false;
            Vector3 none = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 v = member.GetVec3(LocalPosKey, none);
            if (v == none) return false;
            Quaternion hr = host.GetRotation();
            // The stored offset is rotated by the host's current rotation and added to its
            // position, which inverts RecordOffset.
            pos = host.GetPosition() + hr * v;
            rot = hr * member.GetQuaternion(LocalRotKey, Quaternion.identity);
            return true;
        }

        private static bool IsPortal(ZDO zdo)
        {
            // Uses the game's set of portal prefab hashes when it exists.
            Game game = Game.instance;
            if (game != null && game.PortalPrefabHash != null)
                return game.PortalPrefabHash.Contains(zdo.GetPrefab());

            // Game may not exist yet; fall back to the scene.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return false;
            GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
            // Otherwise a portal is any prefab carrying TeleportWorld.
            return prefab != null && prefab.GetComponent<TeleportWorld>() != null;
        }

        private static void RefilePortal(ZDO zdo, ZoneSystem.SectorIndex wasFiledUnder, Vector3 pos)
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;

            // The new sector is worked out from the target position. wasFiledUnder is the sector
            // read before the move; the portal leaves that bucket and is filed under the new one.
            ZoneSystem.SectorIndex now = ZoneSystem.GetSectorIndex(pos);
            man.RemoveFromSector(zdo, wasFiledUnder);
            man.AddToSector(zdo, now);

            // m_portalObjects is the per-sector portal index; the portal is filed under its new sector.
            var files = man.m_portalObjects;
            if (files != null)
            {
                // Drop the record from wherever it was.
                List<ZoneSystem.SectorIndex> emptied = new List<ZoneSystem.SectorIndex>();
                // The portal is removed from every sector list, not just the old one, and lists
                // left empty are noted. They are removed after the loop because a dictionary
                // cannot change while it is being enumerated.
                foreach (var kv in files)
                {
                    if (kv.Value == null) continue;
                    if (kv.Value.Remove(zdo) && kv.Value.Count == 0) emptied.Add(kv.Key);
                }
                // Tidy up files that only ever held this one.
                foreach (var sector in emptied) files.Remove(sector);

                List<ZDO> list;
                // A list is created for the new sector when it has none, and the portal is added
                // only if it is not already there.
                if (!files.TryGetValue(now, out list) || list == null)
                {
                    list = new List<ZDO>();
                    files[now] = list;
                }
                if (!list.Contains(zdo)) list.Add(zdo);
            }

            // Marks the portal index as changed.
            man.SetDirtyPortals();
            // ZDOSectorInvalidated must only run on the server.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                man.ZDOSectorInvalidated(zdo);
            Plugin.Log.LogInfo($"Re-filed portal {zdo.m_uid} -> sector {now.Sector}, portal file marked stale.");
        }

        /// <summary>
        /// Count the built pieces that do not belong to this hall within its radius of
        /// <paramref name="pos"/>. The destination is used only if there are none.
        /// </summary>
        internal static bool DestinationClear(string hallId, Vector3 pos, out int blockers)
        {
            // Returns true when there is no manager. A piece blocks when it is within the hall
            // radius horizontally and within 60m vertically of the destination.
            blockers = 0;
            ZDOMan man = ZDOMan.instance;
            if (man == null) return true;
            ZNetScene scene = ZNetScene.instance;
            float r = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;
            float r2 = r * r;
            float vertical = 60f;
            foreach (KeyValuePair<ZDOID, ZDO> kv in man.m_objectsByID)
            {
                ZDO z = kv.Value;
                if (z == null || !z.IsValid()) continue;
                // Pieces tagged to this hall never block, so a hall moved a short way does not
                // block itself.
                if (z.GetString(HostKey, "") == hallId) continue;             // our own pieces
                Vector3 p = z.GetPosition();
                if (Mathf.Abs(p.y - pos.y) > vertical) continue;
                float dx = p.x - pos.x, dz = p.z - pos.z;
                if (dx * dx + dz * dz > r2) continue;
                // Only what is actually built on this spot counts.
                if (scene != null)
                {
                    GameObject pf = scene.GetPrefab(z.GetPrefab());
                    if (pf == null || pf.GetComponent<Piece>() == null) continue;
                }
                blockers++;
            }
            return blockers == 0;
        }

        /// <summary>
        /// Instantiate, on this machine, any member of the hall within <paramref name="radius"/> of
        /// <paramref name="near"/> that has a record but no game object yet.
        /// </summary>
        internal static int EnsureBuilt(string hallId, Vector3 near, float radius)
        {
            // Returns how many objects were created, 0 when there is no scene, manager or host.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || ZDOMan.instance == null) return 0;

            ZDO host = FindHostZdo(hallId);
            if (host == null) return 0;

            int created = 0;
            float r2 = radius * radius;
            foreach (ZDO member in Members(hallId, host.m_uid))
            {
                if ((member.GetPosition() - near).sqrMagnitude > r2) continue;
                // Members that already have an instance are skipped, so a repeated call creates
                // nothing twice.
                if (scene.FindInstance(member) != null) continue;
                // Creates the game object for the record on this machine only.
                scene.CreateObject(member);
                created++;
            }
            if (created > 0) Plugin.Log.LogInfo($"Built {created} arrived object(s) the zone system did not.");
            if (created > 0) Blackbox.Line($"ensure-built {hallId.Substring(0, Mathf.Min(8, hallId.Length))}: created {created} object(s) the zone system had not");
            return created;
        }

        /// <summary>
        /// Put a host whose height is more than 200m off the water back at the water, above the mean
        /// position of its members.
        /// </summary>
        private static void RepairHost(ZDO host, List<ZDO> members)
        {
            ZoneSystem zs = ZoneSystem.instance;
            float waterY = zs != null ? zs.m_waterLevel : 30f;
            Vector3 hp = host.GetPosition();
            // For example, with water at 30, a host at y 500 is 470m off and is repaired, while
            // one at y 200 is left alone.
            if (Mathf.Abs(hp.y - waterY) <= 200f) return;      // only an impossible height is an error
            if (members.Count == 0) return;                    // nothing to follow — leave it alone

            // The mean of the members, not member 0.
            Vector3 centre = Vector3.zero;
            foreach (ZDO m in members) centre += m.GetPosition();
            // Averaging all members keeps one far-off piece from deciding the host's spot.
            centre /= members.Count;

            Vector3 repaired = centre;
            repaired.y = waterY;
            Plugin.Log.LogWarning($"Host position {hp} is impossible — repairing to {repaired} from {members.Count} member(s).");
            // Only the record is changed here. Relocate's later MoveZdo pushes it out.
            host.SetPosition(repaired);
        }

        /// <summary>
        /// Move a ZDO — correctly for portals, which are also indexed by sector, so they are re-filed
        /// under the sector they move to.
        /// </summary>
        internal static void MoveZdo(ZDO zdo, Vector3 pos, Quaternion rot)
        {
            // Every position write in this code goes through here.
            if (zdo == null) return;

            bool portal = IsPortal(zdo);
            // The sector is read before the position changes, so RefilePortal knows where the
            // portal was filed.
            ZoneSystem.SectorIndex filedUnder = portal ? zdo.GetSectorIndex() : default(ZoneSystem.SectorIndex);

            // Ownership is taken first, so the writes that follow are made as owner.
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.SetPosition(pos);
            zdo.SetRotation(rot);
            // The raised revision makes peers treat this as a newer record.
            zdo.DataRevision += 100;

            // Before ForceSendZDO, deliberately.
            if (portal) RefilePortal(zdo, filedUnder, pos);

            // Mark the sector dirty — only for ordinary objects.
            if (ZDOMan.instance != null && !portal) ZDOMan.instance.SetDirtySector(zdo);

            // Snap the visual instance too, if one is already loaded
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                // An object that is not loaded is only moved in its record and will appear in the
                // new place when it loads.
                ZNetView view = scene.FindInstance(zdo);
                if (view != null)
                {
                    view.transform.position = pos;
                    view.transform.rotation = rot;

                    // Rigidbodies do not re-sync from the transform on their own.
                    Rigidbody rb = view.GetComponentInChildren<Rigidbody>();
                    if (rb != null)
                    {
                        rb.position = pos;
                        rb.linearVelocity = Vector3.zero;
                    }
                }
            }

            // Push immediately to remote clients
            if (ZDOMan.instance != null) ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        }
    }
}

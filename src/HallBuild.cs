/*
 * Decides which Leviathan hall a placed piece joins, and can also rebuild a hall's membership in
 * one pass. The Harmony postfix on Piece.SetCreator calls Join. Join first rules out pieces tied
 * to land, either by touching terrain or by reaching it through a chain of touching pieces. It
 * then asks HallFor for a hall id: from a tagged neighbour, then from a touched anchored
 * Leviathan, then, for a sea foundation only, from the anchored host it stands over. Contact is
 * found with an oriented probe box built by Reach and overlapped by Touching. Tag writes the id
 * into the object's ZDO under "LH_host" and records its offset to the host, and Forget clears that
 * id again. AdoptLoaded starts from the pieces touching the creature, spreads through contact,
 * removes the part attached to land, tags the rest, and leaves its counts in Left and Counted.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Joins a placed structure to the Leviathan whose body it is built over, by touch.
    ///
    /// A piece whose collider overlaps one that already belongs to a hall joins that hall,
    /// read from the ZDO the neighbour carries. A piece that touches the Leviathan itself
    /// joins its hall directly. A sea foundation may also join by standing over the
    /// creature. Anything that reaches the ground, directly or through what it rests on,
    /// stays land.
    /// </summary>
    internal static class HallBuild
    {
        /// <summary>
        /// Widening applied to probe boxes and to the standing-over test, so a neighbour that
        /// is merely rotated does not slip through.
        /// </summary>
        private const float Slop = 0.35f;

        /// <summary>How many pieces the last adoption left attached to land.</summary>
        internal static int Left;

        /// <summary>How many pieces the last adoption found that were not attached to land.</summary>
        internal static int Counted;

        /// <summary>Called when a piece is placed.</summary>
        ///
        /// <returns>True if it was tagged as belonging to a hall.</returns>
        internal static bool Join(Piece piece)
        {
            // Null, unnetworked and vehicle pieces return false silently, without the refusal log
            // below.
            if (piece == null)
            {
                return false;
            }

            // Without a valid network view there is no ZDO to carry the hall tag.
            ZNetView znv = piece.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid())
            {
                return false;
            }

            if (Hall.IsVehicle(piece.gameObject))
            {
                return false;
            }

            // Collider edits and moves won't be seen by the touch test until a physics sync.
            Physics.SyncTransforms();

            // A piece that reaches the ground, directly or through what it rests on, is land
            // and is not looked up in any hall.
            bool grounded = TouchesGround(piece.gameObject) || ReachesGround(piece.gameObject);

            // Grounded pieces skip the lookup, so hall stays null and control falls into the
            // refusal branch below.
            string hall = grounded ? null : HallFor(piece.gameObject);
            if (string.IsNullOrEmpty(hall))
            {
                // The radius falls back to 48 when the config entry is not bound. A refusal is
                // only logged when an anchored host is nearby, so pieces placed far from any hall
                // are rejected silently.
                Leviathan underfoot = LeviathanAnchor.FindNearest(
                    piece.transform.position,
                    Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f);

                if (underfoot != null && LeviathanAnchor.IsAnchored(underfoot))
                {
                    // Near an anchored host but not in its hall: say why.
                    Plugin.Log.LogWarning(
                        "'" + Utils.GetPrefabName(piece.gameObject) + "' did NOT join the hall "
                        + (grounded ? "— it is touching the ground." : "— it touches nothing that belongs to one."));
                    // The same refusal line, including the probe-box evidence, goes to both
                    // Blackbox and Ledger.
                    string why = "NOT JOINED '" + Utils.GetPrefabName(piece.gameObject) + "' "
                                 + (grounded ? "(grounded) " : "(no hall neighbour) ")
                                 + Evidence(piece.gameObject);
                    Blackbox.Line(why);
                    Ledger.Report(why, true);
                }
                return false;
            }

            if (!Tag(znv, hall)) return false;

            Plugin.Debug("Piece '" + Utils.GetPrefabName(piece.gameObject)
                + "' joined hall " + hall + ".");

            return true;
        }

        /// <summary>
        /// The hall a piece belongs to, derived from what it touches: a tagged neighbour first,
        /// then an anchored Leviathan, and for a sea foundation, the anchored host it stands over.
        /// </summary>
        private static string HallFor(GameObject go)
        {
            // The first pass takes the first tagged neighbour in overlap order. If neighbours
            // carry different hall ids, whichever the physics query returned first wins.
            foreach (ZNetView neighbour in Touching(go))
            {
                ZDO neighbourZdo = neighbour.GetZDO();
                if (neighbourZdo == null)
                {
                    continue;
                }

                string tagged = neighbourZdo.GetString("LH_host", "");
                if (!string.IsNullOrEmpty(tagged))
                {
                    return tagged;
                }
            }

            // The second pass runs a fresh overlap and is only reached when no neighbour carried a
            // tag. It lets a piece laid directly on an anchored creature start the hall.
            foreach (ZNetView neighbour in Touching(go))
            {
                Leviathan lev = neighbour.GetComponent<Leviathan>();
                if (lev == null || !LeviathanAnchor.IsAnchored(lev))
                {
                    continue;
                }

                ZDO levZdo = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
                if (levZdo != null)
                {
                    // The id is whatever Hall.EnsureId returns for the creature's ZDO, the same
                    // call AdoptLoaded uses, so both paths agree on the id.
                    return Hall.EnsureId(levZdo);
                }
            }

            // Only sea foundations may join without touching anything. All other prefabs stop
            // here.
            if (Utils.GetPrefabName(go) != "LH_sea_foundation")
            {
                return null;
            }

            // Only the nearest Leviathan in range is considered. If it is not anchored, a farther
            // anchored one is not tried.
            Leviathan near = LeviathanAnchor.FindNearest(go.transform.position,
                    Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f);

            if (near == null || !LeviathanAnchor.IsAnchored(near))
            {
                return null;
            }

            // A foundation belongs to a host by standing over it.
            if (!OverCreature(go, near))
            {
                return null;
            }

            ZDO hostZdo = near.m_nview != null ? near.m_nview.GetZDO() : null;
            return hostZdo != null ? Hall.EnsureId(hostZdo) : null;
        }

        /// <summary>Every network object whose collider overlaps this piece, itself excluded.</summary>
        private static List<ZNetView> Touching(GameObject go)
        {
            // The result holds each network object once, in order of first hit.
            var found = new List<ZNetView>();

            Vector3 probe;
            Vector3 extents;
            Quaternion aim;
            Reach(go, out probe, out extents, out aim);

            var hits = Physics.OverlapBox(
                probe,
                extents,
                aim,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);

            foreach (var col in hits)
            {
                if (col == null)
                {
                    continue;
                }

                // A child collider resolves to the nearest ZNetView above it. A multi-collider
                // neighbour therefore appears once, and the piece's own colliders are dropped.
                // Terrain has no ZNetView, so it never appears here, which is why TouchesGround
                // runs its own query.
                ZNetView znv = col.GetComponentInParent<ZNetView>();
                if (znv == null || znv.gameObject == go || !znv.IsValid())
                {
                    continue;
                }

                if (!found.Contains(znv))
                {
                    found.Add(znv);
                }
            }

            return found;
        }

        /// <summary>
        /// True if this piece stands horizontally within the bounds of <paramref name="lev"/>'s
        /// colliders, widened by the slop. Height is ignored.
        /// </summary>
        internal static bool OverCreature(GameObject go, Leviathan lev)
        {
            if (go == null || lev == null)
            {
                return false;
            }

            // Syncs transforms so that bounds read from freshly moved colliders are current.
            Physics.SyncTransforms();

            Bounds body = BoundsOf(lev.gameObject);
            if (body.size.sqrMagnitude < 0.01f)
            {
                // No collider to measure, so nothing to be over.
                return false;
            }

            // Horizontal only.
            body.Expand(new Vector3(Slop * 2f, 10000f, Slop * 2f));

            Vector3 p = go.transform.position;

            // The test point is moved to the body's centre height, so only x and z decide. Expand
            // adds 0.7 to the size, which is 0.35 per side. For example, a body spanning x −10 to
            // 10 accepts a piece at x 10.3 but not at x 10.4.
            return body.Contains(new Vector3(p.x, body.center.y, p.z));
        }

        /// <summary>True if this piece's collider lies on the Leviathan's hull.</summary>
        internal static bool TouchesLeviathan(GameObject go, Leviathan lev)
        {
            foreach (ZNetView neighbour in Touching(go))
            {
                // A hull collider resolves to the Leviathan's own ZNetView, so comparing its
                // Leviathan component identifies this creature.
                if (neighbour.GetComponent<Leviathan>() == lev)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True if this piece's collider lies on terrain.</summary>
        internal static bool TouchesGround(GameObject go)
        {
            Vector3 probe;
            Vector3 extents;
            Quaternion aim;
            Reach(go, out probe, out extents, out aim);

            // Uses the same probe box as Touching, but any collider with a Heightmap above it
            // counts, whether or not it is networked.
            var hits = Physics.OverlapBox(
                probe,
                extents,
                aim,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);

            foreach (var col in hits)
            {
                if (col == null)
                {
                    continue;
                }

                if (col.GetComponentInParent<Heightmap>() != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True if, walking through the pieces it touches, this piece reaches one that touches
        /// the ground. Bridges and sea foundations are not walked through.
        /// </summary>
        private static bool ReachesGround(GameObject start)
        {
            // This is a depth-first walk: the last entry is taken each time. Start is marked as
            // walked up front, so it is never re-entered through a neighbour. At most 400 pieces
            // are expanded. If the cap is reached, the result is false and the piece is treated as
            // not grounded.
            var walked = new HashSet<GameObject> { start };
            var following = new List<GameObject> { start };

            int visited = 0;
            while (following.Count > 0 && visited < 400)
            {
                GameObject current = following[following.Count - 1];
                following.RemoveAt(following.Count - 1);
                visited++;

                foreach (ZNetView neighbour in Touching(current))
                {
                    GameObject other = neighbour.gameObject;
                    if (!walked.Add(other))
                    {
                        continue;
                    }

                    // Non-piece objects such as the Leviathan itself are not walked through, so
                    // contact via the creature's body never carries ground to a piece.
                    if (other.GetComponent<Piece>() == null)
                    {
                        continue;
                    }

                    // Bridges and sea foundations end the chain. A structure linked to shore only
                    // through one of them still counts as floating.
                    if (Bridge.IsOurs(other))
                    {
                        continue;
                    }

                    if (Utils.GetPrefabName(other) == "LH_sea_foundation")
                    {
                        continue;
                    }

                    // Ground is tested when a neighbour is first found, not when it is taken off
                    // the list. The start piece itself is tested by the caller's TouchesGround.
                    if (TouchesGround(other))
                    {
                        return true;
                    }

                    following.Add(other);
                }
            }

            return false;
        }

        /// <summary>
        /// The probe box for a piece: its non-trigger colliders measured in the piece's own frame,
        /// widened by the slop. A piece with no collider gets a small default box.
        /// </summary>
        private static void Reach(GameObject go, out Vector3 centre, out Vector3 half, out Quaternion facing)
        {
            // The box is built in the piece's own frame, so the OverlapBox can be rotated with the
            // piece and stays tight on turned pieces.
            Transform root = go.transform;
            facing = root.rotation;
            Quaternion toLocal = Quaternion.Inverse(facing);

            bool any = false;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;

            foreach (Collider col in go.GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger)
                {
                    continue;
                }

                Bounds shape;
                bool colliderSpace = true;
                BoxCollider box = col as BoxCollider;
                if (box != null)
                {
                    // BoxCollider center and size are in the collider's local space. They are
                    // converted by TransformPoint below, which also applies scale.
                    shape = new Bounds(box.center, box.size);
                }
                else
                {
                    MeshCollider mesh = col as MeshCollider;
                    if (mesh != null && mesh.sharedMesh != null)
                    {
                        // Mesh bounds are in the mesh's local space and take the same
                        // TransformPoint path.
                        shape = mesh.sharedMesh.bounds;
                    }
                    else
                    {
                        // Already in world space.
                        shape = col.bounds;
                        // col.bounds is a world axis-aligned box, so its corners are used as they
                        // are. For a rotated shape this is larger than the shape itself.
                        colliderSpace = false;
                    }
                }

                Vector3 ext = shape.extents;
                // Bits 0, 1 and 2 of corner pick the sign on x, y and z. For example, corner 5
                // (binary 101) gives (+x, −y, +z).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = shape.center + new Vector3(
                        (corner & 1) == 0 ? -ext.x : ext.x,
                        (corner & 2) == 0 ? -ext.y : ext.y,
                        (corner & 4) == 0 ? -ext.z : ext.z);
                    Vector3 world = colliderSpace ? col.transform.TransformPoint(point) : point;
                    // Each corner is moved into the root's rotation frame before min and max are
                    // updated.
                    Vector3 local = toLocal * (world - root.position);

                    if (!any)
                    {
                        min = local;
                        max = local;
                        any = true;
                    }
                    else
                    {
                        min = Vector3.Min(min, local);
                        max = Vector3.Max(max, local);
                    }
                }
            }

            if (!any)
            {
                // With no solid collider, the piece gets a 1.2 m cube around its position.
                centre = root.position;
                half = Vector3.one * 0.6f;
            }
            else
            {
                // Example: local min (−1,0,−2) and max (1,2,2) give a local centre of (0,1,0),
                // rotated back to world. The half-extents become (1,1,2) plus 0.35, which is
                // (1.35,1.35,2.35).
                centre = root.position + facing * ((min + max) * 0.5f);
                half = (max - min) * 0.5f + Vector3.one * Slop;
            }
        }

        /// <summary>Describes a piece's probe box and what it touches, for the refusal log.</summary>
        private static string Evidence(GameObject go)
        {
            // Any exception becomes text, so building the description cannot throw out of Join's
            // refusal path.
            try
            {
                Vector3 probe;
                Vector3 extents;
                Quaternion aim;
                Reach(go, out probe, out extents, out aim);

                var names = new List<string>();
                foreach (ZNetView neighbour in Touching(go))
                {
                    ZDO nz = neighbour.GetZDO();
                    bool inHall = nz != null && !string.IsNullOrEmpty(nz.GetString("LH_host", ""));
                    names.Add(Utils.GetPrefabName(neighbour.gameObject) + (inHall ? "[hall]" : ""));
                }

                return "at " + go.transform.position.ToString("F2")
                    + " yaw " + aim.eulerAngles.y.ToString("0.0")
                    + " box half-extents " + extents.ToString("F2")
                    + "; touching " + names.Count + ": "
                    + (names.Count == 0 ? "nothing" : string.Join(", ", names.ToArray()));
            }
            catch (Exception e)
            {
                return "evidence failed: " + e.Message;
            }
        }

        /// <summary>Every collider on the object, folded into one world-space extent box.</summary>
        private static Bounds BoundsOf(GameObject go)
        {
            // The starting box is kept only when there is no non-trigger collider. The first
            // collider replaces it rather than being added to it, so the default box never widens
            // a real result.
            Bounds combined = new Bounds(go.transform.position, Vector3.one * 0.5f);
            bool any = false;
            Collider[] colliders = go.GetComponentsInChildren<Collider>();
            foreach (Collider col in colliders)
            {
                if (col == null || col.isTrigger)
                {
                    continue;
                }

                if (!any)
                {
                    combined = col.bounds;
                    any = true;
                }
                else
                {
                    combined.Encapsulate(col.bounds);
                }
            }

            return combined;
        }

        /// <summary>
        /// True if this network object may be tagged into a hall: a piece, plant or pickable
        /// that is not a bridge, a Leviathan, a character or a vehicle.
        /// </summary>
        internal static bool CanBelong(ZNetView view)
        {
            if (view == null || !view.IsValid())
            {
                return false;
            }

            ZDO z = view.GetZDO();
            // Anything whose ZDO carries a non-empty LH_bridge value is kept out, even if it is a
            // piece.
            if (z != null && !string.IsNullOrEmpty(z.GetString("LH_bridge", "")))
            {
                return false;
            }

            GameObject go = view.gameObject;

            if (go.GetComponent<Leviathan>() != null || go.GetComponent<Character>() != null)
            {
                return false;
            }

            if (Hall.IsVehicle(go))
            {
                return false;
            }

            // Only pieces, plants and pickables qualify. Other networked objects, such as dropped
            // items, are refused.
            return go.GetComponent<Piece>() != null || go.GetComponent<Plant>() != null
                || go.GetComponent<Pickable>() != null;
        }

        /// <summary>
        /// Clears the hall tag from every object that carries this hall's id, and returns how many.
        /// </summary>
        /// <remarks>
        /// Takes ownership of each object as it clears the tag, and forces the change out.
        /// </remarks>
        internal static int Forget(string hall)
        {
            int cleared = 0;

            // When ZDOMan exists, every known ZDO is scanned, loaded or not, and the method
            // returns here. The scene fallback runs only when ZDOMan.instance is null.
            if (ZDOMan.instance != null)
            {
                foreach (KeyValuePair<ZDOID, ZDO> item in ZDOMan.instance.m_objectsByID)
                {
                    ZDO zdo = item.Value;
                    if (zdo == null || !zdo.IsValid())
                    {
                        continue;
                    }

                    if (zdo.GetString("LH_host", "") != hall)
                    {
                        continue;
                    }

                    // This path takes ownership for this session before writing, then forces the
                    // change out at once.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set("LH_host", "");

                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                    cleared++;
                }

                return cleared;
            }

            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return 0;
            }

            foreach (KeyValuePair<ZDO, ZNetView> item in scene.m_instances)
            {
                ZDO zdo = item.Key;
                if (zdo == null || zdo.GetString("LH_host", "") != hall)
                {
                    continue;
                }

                ZNetView view = item.Value;
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                // The scene path claims ownership through the view and does not force a send.
                view.ClaimOwnership();
                zdo.Set("LH_host", "");
                cleared++;
            }

            return cleared;
        }

        /// <summary>Tags a network view into a hall and records its offset. Returns false if nothing was done.</summary>
        internal static bool Tag(ZNetView view, string hall)
        {
            if (!CanBelong(view))
            {
                return false;
            }

            // Already in this hall with a recorded offset: nothing to do.
            ZDO before = view.GetZDO();
            // An existing member with a recorded offset makes Tag return false. Callers counting
            // true results therefore count only new tags or re-recorded offsets.
            if (before != null && before.GetString("LH_host", "") == hall &&
                Hall.TryLocal(before, out _))
            {
                return false;
            }

            // Ownership is claimed before the ZDO is read and written.
            view.ClaimOwnership();

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            zdo.Set("LH_host", hall);

            // Record where it stands against the host, from the loaded Leviathan if there is
            // one, else from the host's ZDO.
            Leviathan loadedHost = BindingHorn.FindLoaded(hall);
            // The loaded creature's ZDO is preferred. Hall.FindHostZdo is the fallback when the
            // host is not loaded.
            ZDO hostZdo = loadedHost != null && loadedHost.m_nview != null
                ? loadedHost.m_nview.GetZDO()
                : null;
            if (hostZdo == null)
            {
                hostZdo = Hall.FindHostZdo(hall);
            }
            if (hostZdo != null)
            {
                Hall.RecordOffset(zdo, hostZdo);
            }
            else
            {
                // The tag stays set and Tag still returns true even when no offset could be
                // recorded.
                Plugin.Log.LogWarning(
                    "Tagged '" + Utils.GetPrefabName(view.gameObject) + "' into hall " + hall +
                    " but could not record where it belongs — it will not be position-checked.");
            }

            return true;
        }

        /// <summary>
        /// Tags the loaded pieces around a Leviathan into its hall.
        ///
        /// Starts from pieces within the hall radius that touch the Leviathan (or, for a sea
        /// foundation, stand over it), spreads by contact, and leaves out everything that is
        /// connected to land. With <paramref name="reset"/> the hall's existing members are
        /// cleared first, unless the search found nothing. With <paramref name="ownersOnly"/>
        /// only pieces whose creator may join are taken.
        /// </summary>
        /// <returns>How many were tagged, or -1 if a reset was refused.</returns>
        internal static int AdoptLoaded(Leviathan lev, bool reset = false, bool ownersOnly = false)
        {
            // Returns 0, not −1, when there is no creature ZDO to work from.
            if (lev == null || lev.m_nview == null)
            {
                return 0;
            }

            ZDO hostZdo = lev.m_nview.GetZDO();
            if (hostZdo == null)
            {
                return 0;
            }

            string hall = Hall.EnsureId(hostZdo);

            // Squared distances avoid a square root. For example, the default 48 gives 2304.
            float reach = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;
            float reachSq = reach * reach;

            // Find what touches this Leviathan, then follow contact from there.
            var touching = new List<ZNetView>();
            var queuedTouch = new HashSet<ZNetView>();
            // Only pieces loaded in the scene are seeds. Unloaded parts of the hall are neither
            // found nor changed.
            foreach (Piece p in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (p == null)
                {
                    continue;
                }

                if ((p.transform.position - lev.transform.position).sqrMagnitude > reachSq)
                {
                    continue;
                }

                ZNetView pnv = p.GetComponent<ZNetView>();
                if (pnv == null || !pnv.IsValid())
                {
                    continue;
                }

                // Seeds resting on terrain are skipped. Unlike Join, this check does not walk
                // through neighbours.
                if (TouchesGround(p.gameObject))
                {
                    continue;
                }

                if (ownersOnly && !HallKeys.MayJoin(hostZdo, p.GetCreator()))
                {
                    continue;
                }

                // A sea foundation over the hull counts; anything else has to touch it.
                if (!(Utils.GetPrefabName(p.gameObject) == "LH_sea_foundation" && OverCreature(p.gameObject, lev))
                    && !TouchesLeviathan(p.gameObject, lev))
                {
                    continue;
                }

                // queuedTouch removes duplicates across both the seeds and every neighbour found
                // later, so each object enters the cluster search at most once.
                if (queuedTouch.Add(pnv))
                {
                    touching.Add(pnv);
                }
            }

            // Expand by contact only.
            var cluster = new List<ZNetView>();
            // The search is breadth-first, one wave per loop. The current wave is copied out, and
            // the next wave collects newly found neighbours. The radius limit applies only to
            // seeds, not to this spread.
            while (touching.Count > 0)
            {
                var next = new List<ZNetView>(touching);
                touching = new List<ZNetView>();

                foreach (ZNetView item in next)
                {
                    // Seeds were not checked with CanBelong when they were gathered, so they are
                    // checked here.
                    if (!CanBelong(item))
                    {
                        continue;
                    }

                    // A piece touching terrain is neither added nor expanded, so contact does not
                    // pass through it.
                    if (TouchesGround(item.gameObject))
                    {
                        continue;
                    }

                    if (ownersOnly)
                    {
                        // A plant has no creator, so it is never taken here.
                        Piece piece = item.GetComponent<Piece>();
                        if (piece == null || !HallKeys.MayJoin(hostZdo, piece.GetCreator()))
                        {
                            continue;
                        }
                    }

                    cluster.Add(item);

                    foreach (ZNetView neighbour in Touching(item.gameObject))
                    {
                        if (!CanBelong(neighbour))
                        {
                            continue;
                        }

                        if (queuedTouch.Add(neighbour))
                        {
                            touching.Add(neighbour);
                        }
                    }
                }
            }

            // Members of the cluster that touch something resting on the ground.
            var attached = new HashSet<ZNetView>();
            var queue = new List<ZNetView>();
            foreach (ZNetView item in cluster)
            {
                // Land roots are cluster members touching an eligible object that rests on
                // terrain. Those grounded objects never entered the cluster themselves.
                if (!Touching(item.gameObject).Exists(n => CanBelong(n) && TouchesGround(n.gameObject)))
                {
                    continue;
                }

                if (attached.Add(item))
                {
                    queue.Add(item);
                }
            }

            // Everything in the cluster connected to those is attached to land too.
            while (queue.Count > 0)
            {
                // Land attachment spreads wave by wave, but only to objects already in the
                // cluster.
                List<ZNetView> wave = queue;
                queue = new List<ZNetView>();
                foreach (ZNetView member in wave)
                {
                    foreach (ZNetView neighbour in Touching(member.gameObject))
                    {
                        if (!CanBelong(neighbour))
                        {
                            continue;
                        }

                        // Sea foundations are not spread into. One that touches a grounded object
                        // directly is still a root from the pass above.
                        if (Utils.GetPrefabName(neighbour.gameObject) == "LH_sea_foundation")
                        {
                            continue;
                        }

                        // The membership check is a linear search of the cluster list.
                        if (!cluster.Contains(neighbour))
                        {
                            continue;
                        }

                        if (attached.Add(neighbour))
                        {
                            queue.Add(neighbour);
                        }
                    }
                }
            }

            // Candidates are cluster members not attached to land, which are exactly the objects
            // the tagging loop will offer to Tag.
            int candidates = 0;
            foreach (ZNetView item in cluster)
            {
                if (!attached.Contains(item))
                {
                    candidates++;
                }
            }

            if (reset)
            {
                // A reset with no candidates returns −1 without clearing anything. Left is updated
                // but Counted keeps its previous value.
                if (candidates == 0)
                {
                    Plugin.Log.LogWarning("Reset refused: re-derivation found nothing, so existing members were left alone.");
                    Left = attached.Count;
                    return -1;
                }

                // After Forget, members no longer carry this id. Tag's already-tagged shortcut
                // then does not apply, so every candidate is re-tagged with a freshly recorded
                // offset.
                Plugin.Log.LogInfo("Cleared " + Forget(hall) + " existing member(s) before re-deriving.");
            }

            int adopted = 0;
            var adoptedIds = new List<string>();
            foreach (ZNetView item in cluster)
            {
                if (attached.Contains(item))
                {
                    continue;
                }

                if (!Tag(item, hall))
                {
                    continue;
                }

                adopted++;
                // Only the first 12 adopted objects are named in the report line. The count covers
                // all of them.
                if (adoptedIds.Count < 12)
                {
                    adoptedIds.Add(Utils.GetPrefabName(item.gameObject) + " at "
                        + item.transform.position.ToString("F1"));
                }

                ZDO adoptedZdo = item.GetZDO();
                if (adoptedZdo != null && ZDOMan.instance != null)
                {
                    // Each newly tagged ZDO is pushed out immediately, in addition to Tag's own
                    // write.
                    ZDOMan.instance.ForceSendZDO(adoptedZdo.m_uid);
                }
            }

            // Left and Counted reflect this run only. Callers read them after the return.
            Left = attached.Count;
            Counted = candidates;

            Plugin.Log.LogInfo(
                "Adopted " + adopted + " new object(s) into hall " + hall +
                " (" + candidates + " in all); left " + attached.Count + " attached to land.");

            if (adopted > 0)
            {
                var line = "adopt " + hall + ": " + adopted + " piece(s) joined late — "
                           + string.Join("; ", adoptedIds.ToArray());
                Blackbox.Line(line);
                Ledger.Report(line, true);
            }

            return adopted;
        }

        /// <summary>
        /// The postfix runs after Piece.SetCreator. Any exception from Join is logged here rather
        /// than escaping into SetCreator's caller.
        /// </summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        internal static class PlacedPatch
        {
            private static void Postfix(Piece __instance)
            {
                try
                {
                    HallBuild.Join(__instance);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Tagging placed piece failed: " + e);
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Belongs-to-hall detection. Once a piece touches (or is touched by)
    /// something with a hall id, it acquires that id and moves with the hall
    /// from then on.
    /// </summary>
    internal static class HallBuild
    {
        /// <summary>
        /// Pieces always sit on the foundation or on each other, never exactly,
        /// and a door or portal can hang a tenth of a metre off. This has to be
        /// generous enough to cover that and still reject the next plot along.
        /// </summary>
        private const float Slop = 0.35f;

        /// <summary>
        /// How many objects the last adoption pass left attached to land.
        /// </summary>
        internal static int Left;

        /// <summary>
        /// Runs after the game stamps a creator on a placed piece, so a piece a player builds is
        /// tested as soon as it is placed.
        /// </summary>
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        internal static class PlacedPatch
        {
            private static void Postfix(Piece __instance)
            {
                // Errors are caught and logged here so a failed tagging never propagates out of
                // the placement call.
                try { Join(__instance); }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Tagging placed piece failed: {ex}");
                }
            }
        }

        /// <summary>
        /// Tags a freshly placed piece into the hall it touches, unless it or
        /// anything connected to it touches the ground.
        /// </summary>
        internal static bool Join(Piece piece)
        {
            if (piece == null) return false;
            var view = piece.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;

            // Ground wins over any hall. A piece that touches terrain, or connects through other
            // pieces to one that does, is never tagged, even if it also touches a hall member.
            bool grounded = TouchesGround(piece.gameObject) || ReachesGround(piece.gameObject);
            var hall = grounded ? null : HallFor(piece.gameObject);
            if (string.IsNullOrEmpty(hall))
            {
                // The warning is only raised near an anchored creature, so building far from any
                // hall logs nothing. The radius falls back to 48 m when the setting is unbound.
                var near = LeviathanAnchor.FindNearest(piece.transform.position,
                    Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f);
                if (near != null && LeviathanAnchor.IsAnchored(near))
                    Plugin.Log.LogWarning($"'{Utils.GetPrefabName(piece.gameObject)}' did NOT join the hall " +
                        (grounded ? "— it is touching the ground." : "— it touches nothing that belongs to one."));
                return false;
            }

            Tag(view, hall);
            Plugin.Debug($"Piece '{Utils.GetPrefabName(piece.gameObject)}' joined hall {hall}.");
            return true;
        }

        /// <summary>
        /// The hall a piece belongs to: that of anything tagged it touches,
        /// else that of an anchored creature it touches, else — for a sea
        /// foundation only — that of the nearest anchored creature.
        /// </summary>
        private static string HallFor(GameObject go)
        {
            // An existing tag is looked for before any creature, so a piece touching both joins
            // the hall already there. If it touches members of two halls, the first overlap found
            // decides.
            foreach (var near in Touching(go))
            {
                var zdo = near.GetZDO();
                if (zdo == null) continue;
                var hall = zdo.GetString("LH_host", "");
                if (!string.IsNullOrEmpty(hall)) return hall;
            }

            // Nothing tagged is touched, so an anchored creature it touches
            // starts the hall.
            foreach (var near in Touching(go))
            {
                var lev = near.GetComponent<Leviathan>();
                if (lev != null && LeviathanAnchor.IsAnchored(lev))
                {
                    var zdo = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
                    if (zdo != null) return Hall.EnsureId(zdo);
                }
            }

            // Only the sea foundation may join by distance alone; every other piece needs contact.
            if (Utils.GetPrefabName(go) != "LH_sea_foundation") return null;
            var sea = LeviathanAnchor.FindNearest(go.transform.position,
                Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f);
            if (sea == null || !LeviathanAnchor.IsAnchored(sea)) return null;
            var sz = sea.m_nview != null ? sea.m_nview.GetZDO() : null;
            return sz == null ? null : Hall.EnsureId(sz);
        }

        /// <summary>
        /// Every valid network object, other than <paramref name="go"/> itself,
        /// whose colliders overlap its bounds widened by the slop.
        /// </summary>
        private static List<ZNetView> Touching(GameObject go)
        {
            var list = new List<ZNetView>();
            var b = BoundsOf(go);
            // Expand grows the total size, so Slop * 2 widens each side by Slop: 0.35 m beyond
            // every face.
            b.Expand(Slop * 2f);
            // OverlapBox takes half-extents. The bounds are already world-aligned, so the box is not
            // turned again. All layers are tested, and triggers are ignored so trigger volumes
            // never count as touching.
            foreach (var col in Physics.OverlapBox(b.center, b.extents, Quaternion.identity,
                         ~0, QueryTriggerInteraction.Ignore))
            {
                if (col == null) continue;
                // A collider on a child resolves to its parent's view, and a view with several
                // colliders is listed once.
                var view = col.GetComponentInParent<ZNetView>();
                if (view == null || view.gameObject == go || !view.IsValid()) continue;
                if (!list.Contains(view)) list.Add(view);
            }
            return list;
        }

        /// <summary>
        /// Whether something touches a specific sea creature.
        /// </summary>
        internal static bool TouchesLeviathan(GameObject go, Leviathan lev)
        {
            foreach (var near in Touching(go))
                if (near.GetComponent<Leviathan>() == lev) return true;

            return false;
        }

        /// <summary>
        /// A piece that rests on any solid land belongs to that land. Checked
        /// against the terrain heightmap.
        /// </summary>
        internal static bool TouchesGround(GameObject go)
        {
            var b = BoundsOf(go);
            b.Expand(Slop * 2f);
            foreach (var col in Physics.OverlapBox(b.center, b.extents, Quaternion.identity,
                         ~0, QueryTriggerInteraction.Ignore))
            {
                if (col == null) continue;
                // Only a collider under a Heightmap counts as ground. Other pieces and any other
                // static collider do not.
                if (col.GetComponentInParent<Heightmap>() != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Walks outward through the pieces touching <paramref name="go"/> and
        /// their neighbours until it either runs out, or meets something that
        /// touches the ground. The sea foundation is not walked through.
        /// </summary>
        private static bool ReachesGround(GameObject start)
        {
            // The start is marked seen so the walk never comes back to it.
            var seen = new HashSet<GameObject> { start };
            var queue = new List<GameObject> { start };
            int guard = 0;
            // After 400 objects are taken off the list without meeting ground, the answer is false
            // and the start is treated as not grounded.
            while (queue.Count > 0 && guard++ < 400)
            {
                // Taking from the end makes this depth-first.
                var go = queue[queue.Count - 1];
                queue.RemoveAt(queue.Count - 1);

                foreach (var near in Touching(go))
                {
                    var nbr = near.gameObject;
                    if (!seen.Add(nbr)) continue;

                    // Non-pieces, such as the creature or plants, are marked seen but are neither
                    // tested nor walked through.
                    if (nbr.GetComponent<Piece>() == null) continue;
                    // Land reached only by passing through a sea foundation does not ground the
                    // start.
                    if (Utils.GetPrefabName(nbr) == "LH_sea_foundation") continue;

                    if (TouchesGround(nbr)) return true;
                    queue.Add(nbr);
                }
            }
            return false;
        }

        private static Bounds BoundsOf(GameObject go)
        {
            // With no solid collider, a 0.5 m box around the pivot stands in.
            var b = new Bounds(go.transform.position, Vector3.one * 0.5f);
            // Set on the first solid collider, so its bounds replace the default box rather than
            // being added to it.
            bool first = false;
            foreach (var col in go.GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger) continue;
                if (!first) { b = col.bounds; first = true; }
                else b.Encapsulate(col.bounds);
            }
            return b;
        }

        /// <summary>
        /// What can be given a home: pieces, plants and pickables. Never the
        /// creature itself and never a character.
        /// </summary>
        internal static bool CanBelong(ZNetView view)
        {
            if (view == null || !view.IsValid()) return false;
            var go = view.gameObject;
            // These are tested before the allowed components, so a creature or character is
            // refused even if it also carries one of them.
            if (go.GetComponent<Leviathan>() != null) return false;
            if (go.GetComponent<Character>() != null) return false;
            return go.GetComponent<Piece>() != null
                || go.GetComponent<Plant>() != null
                || go.GetComponent<Pickable>() != null;
        }

        /// <summary>
        /// Forgets everything written for one hall: clears the tag off every
        /// member. Returns how many members were cleared.
        /// </summary>
        internal static int Forget(string hall)
        {
            int cleared = 0;

            // The ZDO manager reaches every known object, loaded or not.
            if (ZDOMan.instance != null)
            {
                foreach (var kv in ZDOMan.instance.m_objectsByID)
                {
                    var zdo = kv.Value;
                    if (zdo == null || !zdo.IsValid()) continue;
                    if (zdo.GetString("LH_host", "") != hall) continue;

                    // Ownership is taken before the write, and the change is pushed to peers at
                    // once.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set("LH_host", "");
                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);

                    cleared++;
                }
                return cleared;
            }

            // Without the ZDO manager, only the loaded instances are reached.
            var sceneActive = ZNetScene.instance;
            if (sceneActive == null) return 0;

            foreach (var kv in sceneActive.m_instances)
            {
                var zdo = kv.Key;
                if (zdo == null || zdo.GetString("LH_host", "") != hall) continue;

                var view = kv.Value;
                if (view == null || !view.IsValid()) continue;

                view.ClaimOwnership();
                zdo.Set("LH_host", "");
                cleared++;
            }
            return cleared;
        }

        /// <summary>
        /// Tags an object into a hall and records where it sits relative to
        /// the hall's host.
        /// </summary>
        internal static void Tag(ZNetView view, string hall)
        {
            // Anything CanBelong refuses is skipped without a log.
            if (!CanBelong(view)) return;
            // The tag has to be written by the owner to reach the other peers.
            view.ClaimOwnership();

            var zdo = view.GetZDO();
            if (zdo == null) return;
            zdo.Set("LH_host", hall);

            // Remember where this object sits inside the hull, so a check can
            // always put it back.
            var lev = BindingHorn.FindLoaded(hall);
            var host = lev != null && lev.m_nview != null ? lev.m_nview.GetZDO() : null;
            if (host == null) host = Hall.FindHostZdo(hall);
            if (host != null) Hall.RecordOffset(zdo, host);
            else
            {
                // Without it the object is tagged but never compared, so the
                // position check will wave it through forever. Say so rather
                // than failing quietly.
                Plugin.Log.LogWarning(
                    $"Tagged '{Utils.GetPrefabName(view.gameObject)}' into hall {hall} " +
                    $"but could not record where it belongs — it will not be " +
                    $"position-checked.");
            }
        }

        /// <summary>
        /// Finds and tags everything already built on this creature: pieces
        /// near it that touch it (or are sea foundations), and everything
        /// connected to them that does not touch the ground. Whatever is
        /// connected to a grounded object is left attached to land.
        /// <paramref name="reset"/> clears the hall's existing members first.
        /// </summary>
        internal static int AdoptLoaded(Leviathan lev, bool reset = false)
        {
            if (lev == null || lev.m_nview == null) return 0;
            var zdo = lev.m_nview.GetZDO();
            if (zdo == null) return 0;

            var hall = Hall.EnsureId(zdo);
            var radius = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;

            var candidates = new List<ZNetView>();
            var seen = new HashSet<ZNetView>();

            // Only loaded pieces are scanned. Squared distances avoid a root: at 48 m the limit is
            // 2304.
            foreach (var p in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (p == null) continue;
                if ((p.transform.position - lev.transform.position).sqrMagnitude > radius * radius) continue;
                var pv = p.GetComponent<ZNetView>();
                if (pv == null || !pv.IsValid()) continue;
                if (TouchesGround(p.gameObject)) continue;
                // Seeds are sea foundations and pieces touching this creature. Grounded ones are
                // left out.
                if (Utils.GetPrefabName(p.gameObject) != "LH_sea_foundation"
                    && !TouchesLeviathan(p.gameObject, lev)) continue;
                if (seen.Add(pv)) candidates.Add(pv);
            }

            var interior = new List<ZNetView>();
            // One ring per pass. The seen set is shared with the seeding, so each view is queued
            // at most once.
            while (candidates.Count > 0)
            {
                var frontier = candidates;
                candidates = new List<ZNetView>();

                foreach (var v in frontier)
                {
                    // Neighbours come from raw overlaps, so each one is filtered again.
                    if (!CanBelong(v)) continue;
                    // A grounded object is neither adopted nor expanded through.
                    if (TouchesGround(v.gameObject)) continue;

                    interior.Add(v);

                    foreach (var near in Touching(v.gameObject))
                    {
                        if (!CanBelong(near)) continue;
                        if (seen.Add(near)) candidates.Add(near);
                    }
                }
            }

            // Anything in the interior that touches a grounded object stands
            // on land, and so does everything connected to it through the
            // interior, the sea foundation excepted.
            var standing = new HashSet<ZNetView>();
            var start = new List<ZNetView>();
            foreach (var v in interior)
            {
                // An interior object is held when it touches something that could belong and
                // touches terrain.
                bool held = Touching(v.gameObject).Exists(z =>
                    CanBelong(z) && TouchesGround(z.gameObject));
                if (held && standing.Add(v)) start.Add(v);
            }

            while (start.Count > 0)
            {
                var frontier = start;
                start = new List<ZNetView>();
                foreach (var r in frontier)
                {
                    foreach (var near in Touching(r.gameObject))
                    {
                        if (!CanBelong(near)) continue;
                        // The sea foundation neither becomes standing nor passes standing on, so
                        // land does not spread across it.
                        if (Utils.GetPrefabName(near.gameObject) == "LH_sea_foundation") continue;
                        if (!interior.Contains(near)) continue;
                        if (standing.Add(near)) start.Add(near);
                    }
                }
            }

            // Counted before anything is cleared, so a reset can be refused without loss.
            int toAdopt = 0;
            foreach (var v in interior) if (!standing.Contains(v)) toAdopt++;

            if (reset)
            {
                // Refuse to clear what it cannot put back.
                if (toAdopt == 0)
                {
                    Plugin.Log.LogWarning(
                        "Reset refused: re-derivation found nothing, so existing members were left alone.");
                    Left = standing.Count;
                    return -1;
                }

                // Cleared only after the new membership is known. Old members not found again stay
                // untagged.
                int released = Forget(hall);
                Plugin.Log.LogInfo($"Cleared {released} existing member(s) before re-deriving.");
            }

            int adopted = 0;
            foreach (var v in interior)
            {
                if (standing.Contains(v)) continue;
                Tag(v, hall);
                adopted++;
            }
            Left = standing.Count;
            Plugin.Log.LogInfo($"Adopted {adopted} object(s) into hall {hall}; left {standing.Count} attached to land.");
            return adopted;
        }
    }
}

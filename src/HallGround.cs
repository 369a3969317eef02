/*
 * Answers whether a piece counts as standing on a hall, cheapest test first. The checks are: its
 * own ZDO carries a hall tag, the networked object a short downward ray hits carries one, or the
 * nearest Leviathan within the hall radius is anchored. Belongs is the entry point, and
 * OnALeviathan uses the cached nearest-creature lookup.
 */
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Whether a piece counts as standing on a hall: it carries a hall tag itself, what is
    /// directly beneath it carries one, or an anchored Leviathan is within the hall radius.
    /// </summary>
    internal static class HallGround
    {
        /// <summary>How far below a piece to look for what it stands on.</summary>
        private const float Look = 4f;

        /// <summary>True if what is underneath this piece answers for it.</summary>
        internal static bool Belongs(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            // Already tagged into a hall.
            ZNetView ownView = go.GetComponentInParent<ZNetView>();
            if (ownView != null && ownView.IsValid())
            {
                ZDO ownZdo = ownView.GetZDO();
                if (ownZdo != null && !string.IsNullOrEmpty(ownZdo.GetString("LH_host", "")))
                {
                    return true;
                }
            }

            RaycastHit hit;
            // The ray starts 0.5 above the pivot and runs 4, so it reaches 3.5 below it.
            bool struckGround = Physics.Raycast(
                go.transform.position + Vector3.up * 0.5f,
                Vector3.down,
                out hit,
                Look,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);

            ZNetView view = struckGround && hit.collider != null
                ? hit.collider.GetComponentInParent<ZNetView>()
                : null;

            // Resting directly on something that is in a hall.
            if (view != null && view.IsValid())
            {
                ZDO directZdo = view.GetZDO();
                if (directZdo != null && !string.IsNullOrEmpty(directZdo.GetString("LH_host", "")))
                {
                    return true;
                }
            }

            // Proximity alone suffices here: any piece within radius of an anchored creature
            // counts, touching or not.
            return OnALeviathan(go);
        }

        /// <summary>True if the nearest Leviathan within the hall radius is anchored as a host.</summary>
        private static bool OnALeviathan(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            float radius = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;
            Leviathan lev = LeviathanAnchor.FindNearestCached(go.transform.position, radius);
            if (lev == null)
            {
                return false;
            }

            return LeviathanAnchor.IsAnchored(lev);
        }
    }
}

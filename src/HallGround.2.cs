using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Identifies whether an object, or what it stands on, belongs to a hall.
    /// </summary>
    internal static class HallGround
    {
        /// <summary>
        /// How far below the feet the check looks for ground. Past this,
        /// nothing is found and the answer is no.
        /// </summary>
        private const float Look = 4f;

        /// <summary>
        /// Whether the object itself is tagged into a hall, or the first thing
        /// found beneath it is.
        /// </summary>
        internal static bool Belongs(GameObject go)
        {
            if (go == null) return false;

            // The object's own tag is checked first, taken from its parent view so a child object
            // counts too.
            var local = go.GetComponentInParent<ZNetView>();
            if (local != null && local.IsValid())
            {
                var z = local.GetZDO();
                if (z != null && !string.IsNullOrEmpty(z.GetString("LH_host", ""))) return true;
            }

            // The ray starts 0.5 m above the pivot and runs 4 m, so it reaches 3.5 m below. Only
            // the first hit decides; anything under it is never seen.
            if (!Physics.Raycast(go.transform.position + Vector3.up * 0.5f, Vector3.down,
                    out var hit, Look, ~0, QueryTriggerInteraction.Ignore))
                return false;

            var view = hit.collider != null
                ? hit.collider.GetComponentInParent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return false;

            var zdo = view.GetZDO();
            return zdo != null && !string.IsNullOrEmpty(zdo.GetString("LH_host", ""));
        }
    }
}

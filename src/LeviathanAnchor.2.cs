using HarmonyLib;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Holds one leviathan at a place the game does not take away. The anchor
    /// is a flag on the leviathan's ZDO; the patches below read it to keep the
    /// body still and to stop the game sending it away.
    /// </summary>
    internal static class LeviathanAnchor
    {
        /// <summary>
        /// The flag is stored on the ZDO, so every peer reading that ZDO sees the same anchored
        /// state.
        /// </summary>
        internal const string AnchoredKey = "LH_anchored";

        // Set while this mod itself makes a leviathan go away, so the Harmony
        // guard below lets it out rather than anchoring it back into place.
        internal static bool Dismissing;

        internal static bool IsAnchored(Leviathan lev)
        {
            if (lev == null) return false;
            ZDO z = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
            return z != null && z.GetBool(AnchoredKey, false);
        }

        /// <summary>
        /// Marks one leviathan as anchored or released, and as decided either
        /// way. Takes ownership first so the change is made on the copy that counts.
        /// </summary>
        internal static bool SetAnchored(Leviathan lev, bool anchored)
        {
            if (lev == null || lev.m_nview == null || !lev.m_nview.IsValid())
                return false;

            // Authority first: ZDO.Set on a copy we do not own does not stick.
            lev.m_nview.ClaimOwnership();
            ZDO z = lev.m_nview.GetZDO();
            if (z == null) return false;
            z.Set(AnchoredKey, anchored);
            // LH_decided is set on both anchor and release. Only anchoring gives the ZDO an id and
            // settles the body.
            z.Set("LH_decided", true);

            if (anchored)
            {
                Hall.EnsureId(z);
                Settle(lev);
            }

            Plugin.Log.LogInfo($"Leviathan {z.m_uid} {(anchored ? "anchored" : "released")}.");
            return true;
        }

        /// <summary>
        /// Makes the game's own Leave run, letting it past the Harmony
        /// prefix below for this one call.
        /// </summary>
        internal static void ForceLeave(Leviathan lev)
        {
            if (lev == null) return;
            // The flag is cleared in finally, so an exception inside Leave cannot leave later
            // leaves unguarded.
            Dismissing = true;
            try
            {
                lev.Leave();
            }
            finally
            {
                Dismissing = false;
            }
        }

        /// <summary>
        /// Stop the leviathan riding the waves and drifting.
        /// </summary>
        internal static void Settle(Leviathan lev)
        {
            if (lev == null) return;
            lev.m_alignToWaterLevel = false;
            lev.m_waveScale = 0f;
            // Velocities are cleared while the body is still dynamic, so it stops where it is. A
            // body that is already kinematic is left alone.
            if (lev.m_body != null && !lev.m_body.isKinematic)
            {
                lev.m_body.linearVelocity = Vector3.zero;
                lev.m_body.angularVelocity = Vector3.zero;
                lev.m_body.isKinematic = true;
            }
        }

        /// <summary>
        /// Nearest leviathan to a point, from a list refreshed every 2s.
        /// </summary>
        private static Leviathan[] _cache = System.Array.Empty<Leviathan>();
        private static float _cachedAt = -99f;

        internal static Leviathan FindNearestCached(Vector3 pos, float radius)
        {
            if (Time.time - _cachedAt > 2f)
            {
                _cache = Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None);
                _cachedAt = Time.time;
            }

            Leviathan best = null;
            float bestSqr = radius * radius;
            foreach (var l in _cache)
            {
                // Cached entries can be destroyed leviathans between refreshes, so Unity-null
                // entries are skipped.
                if (l == null) continue;
                float d = (l.transform.position - pos).sqrMagnitude;
                // The radius check is exclusive. With radius 30, only squared distances under 900
                // count. Returns null when none is that close.
                if (d < bestSqr) { bestSqr = d; best = l; }
            }
            return best;
        }

        /// <summary>Uncached: only for the move, where being a few seconds out is not an option.</summary>
        internal static Leviathan FindNearest(Vector3 pos, float radius)
        {
            Leviathan best = null;
            float bestSqr = radius * radius;
            foreach (var l in Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None))
            {
                float d = (l.transform.position - pos).sqrMagnitude;
                if (d < bestSqr) { bestSqr = d; best = l; }
            }
            return best;
        }
    }

    /// <summary>
    /// Replaces Leviathan.FixedUpdate for an anchored leviathan - the whole of it,
    /// and deliberately nothing else.
    ///
    /// Skipping the original keeps the body where it is; once a second the
    /// growth step still gets its turn.
    /// </summary>
    [HarmonyPatch(typeof(Leviathan), nameof(Leviathan.FixedUpdate))]
    internal static class LeviathanStillPatch
    {
        /// <summary>
        /// This timer is shared by all anchored leviathans, so Growth.Prepare runs at most once a
        /// second in total.
        /// </summary>
        private static float _nextGrowth;

        private static bool Prefix(Leviathan __instance)
        {
            if (!LeviathanAnchor.IsAnchored(__instance)) return true;

            LeviathanAnchor.Settle(__instance);

            if (Time.time >= _nextGrowth)
            {
                _nextGrowth = Time.time + 1f;
                Growth.Prepare(__instance);
            }
            // Returning false skips the original FixedUpdate for anchored leviathans only.
            return false;
        }
    }

    /// <summary>
    /// The game decides on its own when a leviathan should go back under, and
    /// every leave path comes through here. It is let through only when this
    /// mod dismisses it, held by the dev switch, and otherwise held while the
    /// leviathan is willing.
    /// </summary>
    [HarmonyPatch(typeof(Leviathan), nameof(Leviathan.Leave))]
    internal static class LeviathanLeavePatch
    {
        private static bool Prefix(Leviathan __instance)
        {
            // This is checked first, so the mod's own dismissal goes through even with the dev
            // switch on.
            if (LeviathanAnchor.Dismissing) return true;

            if (Plugin.AnchorAll != null && Plugin.AnchorAll.Value)
            {
                Plugin.Debug("Leviathan held by the dev switch.");
                return false;
            }

            bool willing = Discovery.ResolveWilling(__instance);
            if (willing) Plugin.Debug("Leviathan tried to leave but does not mind you.");
            // A willing leviathan is held. Any other leviathan runs the game's Leave.
            return !willing;
        }
    }
}

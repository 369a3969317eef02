/*
 * Keeps hall-carrying whales in place by storing an anchored flag on each whale's networked record
 * and patching its FixedUpdate and Leave. An anchored whale skips its own physics step, is made
 * kinematic with wave alignment off, and gets Growth.Prepare about once a second. Leave goes
 * through while ForceLeave sets Dismissing. Otherwise the dev switch or Discovery.ResolveWilling
 * can hold it back, for anchored and unanchored whales alike.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Anchors the whales that carry halls: an anchored whale is held
    /// still in the water and only leaves when it is dismissed.
    /// </summary>
    internal static class LeviathanAnchor
    {
        internal const string AnchoredKey = "LH_anchored";

        /// <summary>
        /// True only inside ForceLeave, and reset in finally even if Leave throws, so the Leave
        /// prefix cannot stay open.
        /// </summary>
        internal static bool Dismissing;

        /// <summary>
        /// Whale list reused by FindNearestCached; the start time of -99 makes the first call look
        /// the list up.
        /// </summary>
        private static Leviathan[] _cache = new Leviathan[0];
        private static float _cachedAt = -99f;

        internal static bool IsAnchored(Leviathan lev)
        {
            if (lev == null) return false;
            ZDO zdo = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
            return zdo != null && zdo.GetBool(AnchoredKey, false);
        }

        internal static bool SetAnchored(Leviathan lev, bool anchored)
        {
            if (lev == null || lev.m_nview == null || !lev.m_nview.IsValid()) return false;
            // Ownership is claimed before writing so that this machine's values go onto the
            // record. LH_decided is set for either outcome.
            lev.m_nview.ClaimOwnership();
            ZDO zdo = lev.m_nview.GetZDO();
            if (zdo == null) return false;
            zdo.Set(AnchoredKey, anchored);
            zdo.Set("LH_decided", true);
            // Anchoring also makes sure the hall has an id and stops the body at once, without
            // waiting for the next FixedUpdate.
            if (anchored)
            {
                Hall.EnsureId(zdo);
                Settle(lev);
            }
            Plugin.Log.LogInfo($"Leviathan {zdo.m_uid} {(anchored ? "anchored" : "released")}.");
            return true;
        }

        internal static void ForceLeave(Leviathan lev)
        {
            if (lev == null) return;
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
        /// Stops the body: kinematic + zero velocity + no wave alignment.
        /// </summary>
        internal static void Settle(Leviathan lev)
        {
            if (lev == null) return;
            lev.m_alignToWaterLevel = false;
            lev.m_waveScale = 0f;
            if (lev.m_body != null && !lev.m_body.isKinematic)
            {
                lev.m_body.linearVelocity = Vector3.zero;
                lev.m_body.angularVelocity = Vector3.zero;
                lev.m_body.isKinematic = true;
            }
        }

        /// <summary>
        /// The nearest whale within the radius, from a list that is looked
        /// up again at most every two seconds.
        /// </summary>
        internal static Leviathan FindNearestCached(Vector3 pos, float radius)
        {
            if (Time.time - _cachedAt > 2f)
            {
                // Entries may be up to two seconds old, so destroyed whales are skipped below.
                _cache = UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None);
                _cachedAt = Time.time;
            }
            Leviathan best = null;
            // Compares squared distances, so no square roots are needed. Strictly less keeps the
            // first of equal distances and excludes a whale exactly at the radius.
            float bestSqr = radius * radius;
            foreach (Leviathan l in _cache)
            {
                if (l == null) continue;
                float d = (l.transform.position - pos).sqrMagnitude;
                if (d < bestSqr) { best = l; bestSqr = d; }
            }
            return best;
        }

        internal static Leviathan FindNearest(Vector3 pos, float radius)
        {
            // Looks up every whale on each call, with no caching.
            Leviathan[] all = UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None);
            Leviathan best = null;
            float bestSqr = radius * radius;
            foreach (Leviathan l in all)
            {
                float d = (l.transform.position - pos).sqrMagnitude;
                if (d < bestSqr) { best = l; bestSqr = d; }
            }
            return best;
        }
    }

    /// <summary>
    /// Motionless while anchored.
    /// </summary>
    [HarmonyPatch(typeof(Leviathan), "FixedUpdate")]
    internal static class LeviathanStillPatch
    {
        private static readonly Dictionary<Leviathan, float> _nextGrowth = new Dictionary<Leviathan, float>();

        private static bool Prefix(Leviathan __instance)
        {
            // Unanchored whales run the game's FixedUpdate as usual; returning false skips it for
            // anchored ones.
            if (!LeviathanAnchor.IsAnchored(__instance)) return true;
            LeviathanAnchor.Settle(__instance);
            // Each anchored whale keeps its own timer pacing Growth.Prepare.
            if (!_nextGrowth.TryGetValue(__instance, out float next) || Time.time >= next)
            {
                _nextGrowth[__instance] = Time.time + 1f;
                Growth.Prepare(__instance);
            }
            return false;
        }
    }

    /// <summary>
    /// Leaving is held back while the dev switch is on or while the whale
    /// is willing to stay; a dismissal always goes through.
    /// </summary>
    [HarmonyPatch(typeof(Leviathan), "Leave")]
    internal static class LeviathanLeavePatch
    {
        private static bool Prefix(Leviathan __instance)
        {
            // Checked in order: a dismissal always passes, then the dev switch holds every whale,
            // then ResolveWilling decides.
            if (LeviathanAnchor.Dismissing) return true;
            if (Plugin.AnchorAll != null && Plugin.AnchorAll.Value)
            {
                Plugin.Debug("Leviathan held by the dev switch.");
                return false;
            }
            bool hold = Discovery.ResolveWilling(__instance);
            if (hold) Plugin.Debug("Leviathan tried to leave but does not mind you.");
            return !hold;
        }
    }
}

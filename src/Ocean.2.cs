using System;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace LeviathanHall
{
    /// <summary>
    /// Finds somewhere a leviathan can go, and says no where it cannot.
    ///
    /// A summon is refused rather than redirected. Walking a leviathan to the
    /// nearest acceptable water anyway would sometimes bring you a different one
    /// to the one you asked for; saying no keeps it honest.
    /// </summary>
    internal static class Ocean
    {
        /// <summary>Negative over land.</summary>
        internal static float DepthAt(Vector3 pos)
        {
            ZoneSystem z = ZoneSystem.instance;
            // With no ZoneSystem the depth is -1, the same as over land, so every caller treats it
            // as no water.
            if (z == null) return -1f;
            // Example: water level 30 over ground at 22 gives a depth of 8.
            return z.m_waterLevel - z.GetSolidHeight(pos);
        }

        /// <summary>
        /// Distance from origin to the nearest water, searched in a few rings.
        /// 0 if the player is standing in water. -1 if there is none in range
        /// (you are inland).
        /// </summary>
        internal static float DistanceToWater(Vector3 origin, float maxRange)
        {
            if (DepthAt(origin) > 0f) return 0f;

            // The search uses 5 m rings and 24 probes each. With maxRange 100 that is at most 20 ×
            // 24 = 480 probes.
            for (float r = 5f; r <= maxRange; r += 5f)
            {
                for (int angle = 0; angle < 360; angle += 15)
                {
                    Vector3 probe = origin + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * r;
                    if (DepthAt(probe) > 0f)
                        return r;
                }
            }
            return -1f;
        }

        /// <summary>
        /// Finds a summon spot. After checking that there is coast in range,
        /// walks outward in 10 m rings and takes, on the first ring with water
        /// deep enough, the point closest to the facing direction.
        /// </summary>
        internal static bool TryFindSpot(Vector3 origin, Vector3 forward, out Vector3 spot, out string why)
        {
            return TryFindSpot(origin, forward, null, out spot, out why);
        }

        /// <summary>
        /// Same search, skipping spots that are already built on. Pieces of
        /// the given hall do not count against it.
        /// </summary>
        internal static bool TryFindSpot(Vector3 origin, Vector3 forward, string hallId, out Vector3 spot, out string why)
        {
            spot = origin;
            why = null;

            ZoneSystem z = ZoneSystem.instance;
            if (z == null) { why = "World not ready."; return false; }

            float coast = Ocean.DistanceToWater(origin, Plugin.CoastRange.Value);

            if (coast < 0f)
            {
                why = $"No water within {Plugin.CoastRange.Value:0}m — " +
                             $"you are too far inland to call a leviathan.";
                return false;
            }

            forward.y = 0f;
            // A facing shorter than 0.1 m after flattening falls back to world forward, so
            // normalizing never divides by almost zero.
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;

            float startR  = Plugin.MinDistance.Value;
            float maxR    = Plugin.MaxSearch.Value;
            float minDepth = Plugin.MinDepth.Value;

            float deepestFound = -999f;

            // Set when a deep enough spot was found but already built on.
            bool wedgeBlocked = false;

            // Example: MinDistance 20 and MaxSearch 100 give rings at 20, 30 … 100, which is 9
            // rings of 36 probes.
            for (float r = startR; r <= maxR; r += 10f)
            {
                Vector3 best = Vector3.zero;
                float bestDot = float.NegativeInfinity;

                for (int angle = 0; angle < 360; angle += 10)
                {
                    Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                    Vector3 probe = origin + dir * r;
                    probe.y = z.m_waterLevel;

                    float depth = Ocean.DepthAt(probe);          // > 0 is water here
                    if (depth > deepestFound) deepestFound = depth;

                    if (depth < minDepth) continue;                       // not deep enough

                    float d = Vector3.Dot(dir, forward);
                    // The comparison is strict, so on a tie the lowest angle found first is kept.
                    if (d > bestDot) { bestDot = d; best = probe; }
                }

                if (bestDot > float.NegativeInfinity)
                {
                    if (!IsClear(best, hallId))
                    {
                        wedgeBlocked = true;
                        // Built on: try the next ring out.
                        continue;
                    }
                    spot = best;
                    return true;
                }
            }

            why = wedgeBlocked
                ? "The water deep enough nearby is already built on. Moving a leviathan " +
                  "into someone's structure would tear it apart — try calling it from " +
                  "a clearer stretch of coast."
                : $"No water at least {minDepth:0.#}m deep within {maxR:0}m " +
                  $"(deepest found was {deepestFound:0.#}m). The shelf here is too shallow " +
                  $"— try a different stretch of coast.";

            return false;
        }

        /// <summary>
        /// No structures within the hall's radius of a candidate spot, except
        /// the hall's own pieces. Uncached: a move either happens or is refused,
        /// and being out of date on the answer is what this exists to prevent.
        /// </summary>
        internal static bool IsClear(Vector3 spot, string hallId)
        {
            float radius = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;
            float r2 = radius * radius;

            foreach (var piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (piece == null) continue;
                Vector3 d = piece.transform.position - spot;
                // Only horizontal distance counts, so pieces above or below the spot still block
                // it.
                d.y = 0f;
                if (d.sqrMagnitude > r2) continue;

                ZNetView nv = piece.GetComponent<ZNetView>();
                ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // With a null or empty hallId, every piece in range blocks. Pieces without a valid
                // ZDO always block.
                if (zdo != null && !string.IsNullOrEmpty(hallId) &&
                    zdo.GetString("LH_host", "") == hallId)
                    continue; // our own pieces don't count against us

                return false;
            }
            return true;
        }
    }
}

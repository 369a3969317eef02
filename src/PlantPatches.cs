/*
 * Keeps crops alive and growing on a hall's deck by adjusting Plant's results through Harmony. A
 * plant counts as on hall soil when its ZDO carries a non-empty LH_host tag, or when
 * Planter.Supports accepts its position. The GetStatus, UpdateHealth and HaveGrowSpace postfixes
 * turn biome and cultivation failures into Healthy, and they stop non-plant colliders from
 * blocking growth. The Grow prefix holds growth back while the plant's hall is surfacing or its
 * attach point has drifted, and it spares plants the game would destroy. The Grow postfix copies
 * the hall tag onto the grown object.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace LeviathanHall
{
    internal static class PlantPatches
    {
        /// <summary>
        /// ZDO ids of plants Announce has already reported, so each crop logs once; the set is
        /// never cleared, and a plant with no valid ZDO skips it and logs on every call.
        /// </summary>
        static readonly HashSet<ZDOID> _announced = new HashSet<ZDOID>();

        /// <summary>
        /// The hall tag is tested first, so a tagged plant never reaches the position test.
        /// </summary>
        static bool OnSoil(Plant plant)
        {
            if (plant == null) return false;
            if (!string.IsNullOrEmpty(HallOf(plant))) return true;
            return Planter.Supports(plant.transform.position);
        }

        /// <summary>
        /// HashSet.Add returns false for an id already present, which ends the call before the log
        /// line.
        /// </summary>
        static void Announce(Plant plant)
        {
            ZNetView znv = plant.GetComponent<ZNetView>();
            ZDO zdo = znv != null && znv.IsValid() ? znv.GetZDO() : null;
            if (zdo != null && !_announced.Add(zdo.m_uid)) return;

            // One line, once.
            Plugin.Log.LogInfo($"Crop '{plant.m_name}' is {plant.m_status} on hall soil — " +
                "waiting rather than dying. It will ripen once the objection clears.");
        }

        /// <summary>
        /// Returns null when the plant, its ZNetView or its ZDO is missing or the tag is empty, so
        /// callers need only one null-or-empty test.
        /// </summary>
        static string HallOf(Plant plant)
        {
            if (plant == null) return null;
            ZNetView znv = plant.GetComponent<ZNetView>();
            ZDO zdo = znv != null && znv.IsValid() ? znv.GetZDO() : null;
            if (zdo == null) return null;
            string host = zdo.GetString("LH_host", "");
            return string.IsNullOrEmpty(host) ? null : host;
        }

        /// <summary>
        /// Only NotCultivated, WrongBiome, TooWet and NoAttachPiece become Healthy, on hall soil or while
        /// PlacementPatch.PlanterInPlay is set; every other status passes through unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Plant), nameof(Plant.GetStatus))]
        internal static class StatusPatch
        {
            static void Postfix(Plant __instance, ref Plant.Status __result)
            {
                if (__result == Plant.Status.Healthy) return;
                if (__result != Plant.Status.NotCultivated && __result != Plant.Status.WrongBiome
                    && __result != Plant.Status.TooWet && __result != Plant.Status.NoAttachPiece) return;
                if (!OnSoil(__instance) && !PlacementPatch.PlanterInPlay) return;
                __result = Plant.Status.Healthy;
            }
        }

        // On hall soil only other plants count against a crop's room; the hull and deck
        // around it do not.
        [HarmonyPatch(typeof(Plant), nameof(Plant.HaveGrowSpace))]
        internal static class GrowSpacePatch
        {
            static void Postfix(Plant __instance, ref bool __result)
            {
                // Only a refusal is revisited; a true from the original is kept.
                if (__result) return;
                var world = __instance.transform.position;
                if (!OnSoil(__instance) && !PlacementPatch.PlanterInPlay) return;

                // Flooring the radius at 0.1 keeps the sphere query meaningful for a plant whose
                // grow radius is zero.
                float radius = Mathf.Max(__instance.m_growRadius, 0.1f);
                // All layers are searched and triggers ignored, and a collider blocks only if it
                // or a parent holds a Plant other than this one. For example, a hull plank and the
                // plant's own collider leave the result true, but a neighbouring crop keeps it
                // false.
                var cols = Physics.OverlapSphere(world, radius, ~0, QueryTriggerInteraction.Ignore);
                foreach (Collider col in cols)
                {
                    if (col == null) continue;
                    Plant other = col.GetComponentInParent<Plant>();
                    if (other != null && other != __instance) return;
                }
                __result = true;
            }
        }

        // A crop on hall soil that only fails on biome, cultivation, wetness or its attach piece is healthy, unless it
        // needs something to attach to and finds nothing.
        [HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
        internal static class HealthPatch
        {
            static void Postfix(Plant __instance)
            {
                // Unlike the other postfixes, this one ignores PlacementPatch.PlanterInPlay, so
                // the plant must be on soil itself.
                if (__instance.m_status == Plant.Status.Healthy) return;
                if (__instance.m_status != Plant.Status.NotCultivated && __instance.m_status != Plant.Status.WrongBiome
                    && __instance.m_status != Plant.Status.TooWet && __instance.m_status != Plant.Status.NoAttachPiece) return;
                if (!OnSoil(__instance)) return;

                // GetClosestAttachPosRot writes position, rotation and normal straight into the
                // plant's fields, so a success also refreshes the attach point that Grow later
                // checks for drift.
                if (__instance.m_attachDistance > 0f &&
                    !__instance.GetClosestAttachPosRot(out __instance.m_attachPos, out __instance.m_attachRot, out __instance.m_attachNormal))
                {
                    __instance.m_status = Plant.Status.NoAttachPosition;
                    return;
                }
                __instance.m_status = Plant.Status.Healthy;
            }
        }

        [HarmonyPatch(typeof(Plant), nameof(Plant.Grow))]
        internal static class GrowPatch
        {
            static bool Prefix(Plant __instance, ref GameObject __result, out string __state)
            {
                // Assigned before the null check because an out parameter must be set on every
                // path; HallOf gives null for a null plant.
                __state = HallOf(__instance);
                if (__instance == null) return true;

                // Only while something genuinely rises or sinks. Standing still is not a veto on
                // growth.
                if (Surfacing.AnyAnimating &&
                    (string.IsNullOrEmpty(__state) ? OnSoil(__instance) : Surfacing.Animating(__state)))
                {
                    // A tagged plant waits only while its own hall animates; an untagged plant on
                    // soil waits whenever any hall does. A null result with false skips the
                    // original Grow.
                    __result = null;
                    return false;
                }

                if (__instance.m_attachDistance > 0f)
                {
                    // An attach point far from where the plant stands is not grown on.
                    float drift = __instance.m_attachDistance + 5f;
                    // Squared lengths avoid a square root. With an attach distance of 2, the limit
                    // is 7 and its square is 49, so an attach point 8 away (64) is held back.
                    if ((__instance.m_attachPos - __instance.transform.position).sqrMagnitude > drift * drift)
                    {
                        Blackbox.Line("a '" + Utils.GetPrefabName(__instance.gameObject) + "' was about to grow at " +
                            __instance.m_attachPos.ToString("F1") + ", which is not where it stands (" +
                            __instance.transform.position.ToString("F1") + "); held back");
                        __result = null;
                        return false;
                    }
                }

                // A healthy plant grows normally, and one the game would not destroy keeps the
                // game's own handling; only an unhealthy plant on soil that would be removed is
                // held and announced.
                if (__instance.m_status == Plant.Status.Healthy) return true;
                if (!__instance.m_destroyIfCantGrow) return true;
                if (!OnSoil(__instance)) return true;
                Announce(__instance);
                __result = null;
                return false;
            }

            // The grown plant inherits the hall of the one it replaces.
            static void Postfix(GameObject __result, string __state)
            {
                // Harmony runs this even after the prefix skipped Grow, so the null result is what
                // stops skipped calls; an untagged parent passes nothing on.
                if (__result == null || string.IsNullOrEmpty(__state)) return;
                ZNetView znv = __result.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid()) return;
                HallBuild.Tag(znv, __state);
                Plugin.Debug("Ripe '" + Utils.GetPrefabName(__result) + "' inherited hall " + __state + ".");
            }
        }
    }
}

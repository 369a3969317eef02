/*
 * Recolours planters when a cultivator, hoe or pickaxe op lands near them. Harmony postfixes on
 * TerrainOp.OnPlaced and TerrainModifier.OnPlaced pass any op that paints into Apply. Apply asks
 * Planter.Paint to change the soil of planters around the op. If no planter changed, it falls back
 * to the planter the local player is aiming at. A one-time flag logs the first op seen.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanHall
{
    // ---------------------------------------------------------------------
    // Cultivator, hoe and pickaxe paint reach the planter's soil.
    // ---------------------------------------------------------------------
    internal static class CultivatorPatches
    {
        /// <summary>
        /// Shared by both patches, so only the very first op of the session is logged, whichever
        /// kind it was.
        /// </summary>
        private static bool _sawOne;

        // Paint every planter near the op; failing that, the planter the player aims at.
        private static void Apply(Vector3 opPos, float radius, TerrainModifier.PaintType type)
        {
            if (!_sawOne)
            {
                _sawOne = true;
                Plugin.Log.LogInfo($"Cultivator op seen: {type} at y={opPos.y:0.0}.");
            }
            // Paint counts only planters whose soil actually changed, so this is also 0 when
            // nearby planters already have that soil; the aimed fallback then runs.
            if (Planter.Paint(opPos, radius, type) > 0) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (!PlacementPatch.AimedPlanter(player, out Vector3 aimed)) return;
            // Paint widens any radius below 3 to 3, so this fallback effectively sweeps 3 units
            // around the aimed point.
            Planter.Paint(aimed, 2f, type);
        }

        [HarmonyPatch(typeof(TerrainOp), nameof(TerrainOp.OnPlaced))]
        internal static class OpPatch
        {
            private static void Postfix(TerrainOp __instance)
            {
                if (__instance == null || __instance.m_settings == null) return;
                // Ops with no paint radius only reshape terrain and have nothing to pass on to a
                // planter.
                if (__instance.m_settings.m_paintRadius <= 0f) return;
                CultivatorPatches.Apply(__instance.transform.position,
                    __instance.m_settings.m_paintRadius, __instance.m_settings.m_paintType);
            }
        }

        [HarmonyPatch(typeof(TerrainModifier), nameof(TerrainModifier.OnPlaced))]
        internal static class ModifierPatch
        {
            private static void Postfix(TerrainModifier __instance)
            {
                if (__instance == null) return;
                if (__instance.m_paintRadius <= 0f) return;
                CultivatorPatches.Apply(__instance.transform.position,
                    __instance.m_paintRadius, __instance.m_paintType);
            }
        }
    }
}

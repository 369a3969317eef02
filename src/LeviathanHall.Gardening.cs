using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanHall
{
    // ---------------------------------------------------------------------
    // PLANTING — crops on the planter, pieces on an anchored Leviathan
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    internal static class PlacementPatch
    {
        // how close a hall-tagged piece must be for an ordinary piece to count as aboard
        private const float DeckReach = 4f;
        /// <summary>
        /// How close a laid sea foundation must be for a new foundation to count as beside the
        /// deck. It is compared squared, so 3 becomes 9.
        /// </summary>
        private const float DeckSpan = 3f;
        /// <summary>
        /// Shared log throttle: the ghost-pass line and Explain together write at most one warning
        /// per second.
        /// </summary>
        private static float _nextMoan;

        private static void Postfix(Player __instance)
        {
            // Only the local player's ghost is adjusted. Other players' placement is left to
            // vanilla.
            if (__instance != Player.m_localPlayer) return;
            GameObject ghost = __instance.m_placementGhost;
            if (ghost == null) return;

            if (IsPlant(ghost))
            {
                // A crop aimed at or standing over our planter is always valid, and the
                // ghost is moved onto the planter's surface where the crop will grow.
                Player.PlacementStatus before = __instance.m_placementStatus;
                bool aimed = TryAimedPlanter(__instance, out Vector3 surface);
                bool over = Planter.Supports(ghost.transform.position);
                // Marks the moment a planter was in play. PlanterInPlay stays true for 0.1 s, and
                // this postfix runs every frame, so it holds while the player keeps aiming at a
                // planter.
                if (aimed || over) _planterAt = Time.time;

                if (aimed || over)
                {
                    // The ghost may have been deactivated, and a hidden ghost is neither shown nor
                    // placed, so it is switched back on.
                    if (!ghost.activeSelf) ghost.SetActive(true);
                    // Only an aimed hit moves the ghost. A ghost merely standing over a planter
                    // keeps its position.
                    if (aimed) ghost.transform.position = surface;
                    // Both the status and the ghost's tint are set; setting only one would leave
                    // them disagreeing.
                    __instance.m_placementStatus = Player.PlacementStatus.Valid;
                    __instance.SetPlacementGhostValid(true);
                }

                if (Time.time >= _nextMoan)
                {
                    _nextMoan = Time.time + 1f;
                    Plugin.Log.LogWarning(
                        $"Ghost pass: before={before} aimed={aimed} over={over} " +
                        $"after={__instance.m_placementStatus} y={ghost.transform.position.y:0.00}");
                }
            }
            else
            {
                // Pieces vanilla already accepts are left alone. Only refused ones are examined.
                if (__instance.m_placementStatus == Player.PlacementStatus.Valid) return;
                if (!Allowed(ghost)) Explain(__instance, ghost);
                else
                {
                    __instance.m_placementStatus = Player.PlacementStatus.Valid;
                    __instance.SetPlacementGhostValid(true);
                }
            }
        }

        // Camera aim: the nearest planter along the view ray, within placing range.
        internal static bool AimedPlanter(Player player, out Vector3 point) => TryAimedPlanter(player, out point);

        private static bool TryAimedPlanter(Player player, out Vector3 point)
        {
            point = Vector3.zero;
            GameCamera cam = GameCamera.instance;
            if (cam == null) return false;

            // Two units beyond the vanilla placing distance, so a planter at the edge of range
            // still counts.
            float range = player.m_maxPlaceDistance + 2f;
            float best = float.MaxValue;
            bool hit = false;

            // The whole stack along the ray, so a stone sitting on a
            // planter can't block the click for it.
            foreach (RaycastHit h in UnityEngine.Physics.RaycastAll(
                cam.transform.position, cam.transform.forward, range,
                ~0, QueryTriggerInteraction.Ignore))
            {
                // Colliders usually sit on child objects, so the Piece is looked up on the
                // parents.
                Piece piece = h.collider != null ? h.collider.GetComponentInParent<Piece>() : null;
                if (piece == null || !Planter.IsOurs(piece.gameObject)) continue;
                // RaycastAll returns hits in no guaranteed order, so the nearest planter hit is
                // kept explicitly.
                if (h.distance < best) { best = h.distance; point = h.point; hit = true; }
            }
            return hit;
        }

        /// <summary>
        /// True for 0.1 s after the last frame a crop ghost aimed at or stood over a planter.
        /// </summary>
        internal static bool PlanterInPlay => Time.time - _planterAt < 0.1f;

        // ---------------------------------------------------------------
        // Diagnosis: when a piece can't be placed we see WHY, instead of
        // guessing. Prefab-name based, so it names what was tried.
        // ---------------------------------------------------------------
        private static float _planterAt = -99f;

        private static void Explain(Player player, GameObject ghost)
        {
            // The throttle is shared with the ghost-pass log in Postfix.
            if (Time.time < _nextMoan) return;   // UpdatePlacementGhost runs every frame
            string name = Utils.GetPrefabName(ghost);

            ZNetScene scene = ZNetScene.instance;
            GameObject source = scene != null ? scene.GetPrefab(name) : null;

            bool isPlant = source != null && source.GetComponent<Plant>() != null;
            bool onPlanter = Planter.Supports(ghost.transform.position);

            // only plants and prefabs that can't be found are reported
            if (!isPlant && source != null) return;

            // The throttle is set only when a line is written, so skipped pieces don't delay the
            // next report.
            _nextMoan = Time.time + 1f;
            Plugin.Log.LogWarning(
                $"Placement refused: prefab='{name}' sourceFound={source != null} " +
                $"isPlant={isPlant} onPlanter={onPlanter} status={player.m_placementStatus}");
        }

        // a plant on our planter is always fine, and so is a hall foundation
        // beside a deck already laid
        private static bool Allowed(GameObject ghost)
        {
            Vector3 pos = ghost.transform.position;
            // GetPrefabName drops the clone suffix, so a ghost compares equal to the prefab name.
            bool foundation = Utils.GetPrefabName(ghost) == "LH_sea_foundation";
            if (IsPlant(ghost) && Planter.Supports(pos)) return true;
            // A foundation beside an existing deck needs no Leviathan check. This lets a deck be
            // extended piece by piece.
            if (foundation && NearDeck(pos, ghost)) return true;

            // anything else must be at an anchored Leviathan, and a foundation must also
            // sit at sea level — it is the keel, not a pillar
            Leviathan leviathan = LeviathanAnchor.FindNearest(pos, Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f);
            // Without an anchored Leviathan nearby, nothing else is allowed. The search radius
            // falls back to 48 when HallRadius is not bound.
            if (leviathan == null || !LeviathanAnchor.IsAnchored(leviathan)) return false;
            if (foundation)
            {
                ZoneSystem zone = ZoneSystem.instance;
                // The foundation must be within 6 units of the water level. For water at 30, y may
                // range from 24 to 36.
                return zone != null && Mathf.Abs(pos.y - zone.m_waterLevel) <= 6f;
            }

            // other pieces need a hall-tagged piece within reach
            foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (piece == null) continue;
                // Squared distance: 4 × 4 = 16.
                if ((piece.transform.position - pos).sqrMagnitude > DeckReach * DeckReach) continue;
                ZNetView view = piece.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // A non-empty LH_host value marks a piece as belonging to a hall.
                if (zdo != null && !string.IsNullOrEmpty(zdo.GetString("LH_host", ""))) return true;
            }
            return false;
        }

        // within reach of a deck presently laid, whoever owns it; the ghost itself is no deck
        private static bool NearDeck(Vector3 pos, GameObject ghost)
        {
            foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (piece == null || piece.gameObject == ghost) continue;
                if (Utils.GetPrefabName(piece.gameObject) != "LH_sea_foundation") continue;
                // Squared distance: 3 × 3 = 9.
                if ((piece.transform.position - pos).sqrMagnitude <= DeckSpan * DeckSpan) return true;
            }
            return false;
        }

        /// <summary>
        /// Exposed so the click and cultivator patches use the same plant test.
        /// </summary>
        internal static bool LooksLikePlant(GameObject ghost) => IsPlant(ghost);

        /// <summary>
        /// Checks the registered prefab found by the ghost's name, not the ghost itself. Returns
        /// false while ZNetScene does not exist yet.
        /// </summary>
        private static bool IsPlant(GameObject ghost)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return false;
            GameObject source = scene.GetPrefab(Utils.GetPrefabName(ghost));
            return source != null && source.GetComponent<Plant>() != null;
        }
    }

    // When vanilla's piece ray finds nothing, a hit on an anchored Leviathan counts.
    [HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
    internal static class LeviathanRayPatch
    {
        private static void Postfix(Player __instance, ref bool __result,
            ref Vector3 point, ref Vector3 normal, ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface)
        {
            if (__result) return;                                    // a real hit stands as-is
            if (__instance != Player.m_localPlayer) return;

            GameCamera cam = GameCamera.instance;
            if (cam == null) return;

            float range = __instance.m_maxPlaceDistance + 2f;
            // RaycastAll returns hits in no guaranteed order, so they are sorted nearest first.
            RaycastHit[] hits = UnityEngine.Physics.RaycastAll(cam.transform.position, cam.transform.forward, range);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                Leviathan lev = h.collider != null ? h.collider.GetComponentInParent<Leviathan>() : null;
                if (lev == null || !LeviathanAnchor.IsAnchored(lev)) continue;   // not a hall — leave it to vanilla

                // The out values are set so that vanilla sees a plain surface hit, not a piece,
                // terrain or water.
                point = h.point;
                normal = h.normal;
                piece = null;             // neither a piece, a heightmap hit, nor on water
                heightmap = null;
                waterSurface = null;
                __result = true;
                break;
            }
        }
    }

    // The click itself: a crop aimed at a planter is put on its surface and made valid.
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class PlantPlacePatch
    {
        /// <summary>
        /// Runs before vanilla checks the click. The ghost is moved onto the planter surface and
        /// marked valid, so the crop is placed where it was previewed.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            GameObject ghost = __instance.m_placementGhost;
            if (ghost == null) return;
            if (!PlacementPatch.LooksLikePlant(ghost)) return;
            if (!PlacementPatch.AimedPlanter(__instance, out Vector3 surface)) return;
            ghost.transform.position = surface;
            __instance.m_placementStatus = Player.PlacementStatus.Valid;
        }

        /// <summary>
        /// Diagnostics only: logs plant clicks that still failed.
        /// </summary>
        private static void Postfix(Player __instance, bool __result)
        {
            if (__instance != Player.m_localPlayer || __result) return;
            GameObject ghost = __instance.m_placementGhost;
            if (ghost == null || !PlacementPatch.LooksLikePlant(ghost)) return;
            Plugin.Log.LogWarning(
                $"Planting refused at the click: status={__instance.m_placementStatus} " +
                $"ghostY={ghost.transform.position.y:0.00} " +
                $"onPlanter={Planter.Supports(ghost.transform.position)}");
        }
    }

    // Plant Easily: its own ghost status and grid placement respect the planter too.
    [HarmonyPatch(typeof(Advize_PlantEasily.GhostStatus), "EvaluateStatus")]
    internal static class PlantEasilyCompat
    {
        private static void Postfix(GameObject ghost, ref Advize_PlantEasily.Status __result)
        {
            // Only a non-healthy ghost over a planter is overridden. Every other Plant Easily
            // verdict stands.
            if (__result == Advize_PlantEasily.Status.Healthy || ghost == null) return;
            if (!Planter.Supports(ghost.transform.position)) return;
            __result = Advize_PlantEasily.Status.Healthy;
        }
    }

    [HarmonyPatch(typeof(Advize_PlantEasily.GhostGrid), "UpdateGhostTransform")]
    internal static class PlantEasilyGridCompat
    {
        private static void Postfix(GameObject ghost, Vector3 position)
        {
            if (ghost == null) return;
            // Snaps each grid ghost to the top of the planter in its column. Ghosts with no
            // planter below keep their grid position.
            if (!Planter.TryTopAt(position, out Vector3 top)) return;
            ghost.transform.position = top;
        }
    }
}

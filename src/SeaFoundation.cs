/*
 * Registers a sea foundation cloned from a vanilla stone floor and reflagged so it may be placed
 * and stand in water. It also patches WearNTear support so that hall pieces do not lose support.
 * Create waits for the vanilla prefab event, clones once, then sets the Piece and WearNTear flags.
 * The UpdateSupport prefix gives full support to the foundation, to planters, to pieces whose ZDO
 * carries a hall tag, and to anything within the hall radius of an anchored Leviathan; every other
 * piece goes through the vanilla calculation.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    ///  A footing with its own player name and a name for the hover text: a clone of
    ///  stone_floor_2x2 reconfigured as a water piece, so it holds itself up over open
    ///  water instead of needing anything under it.
    /// </summary>
    internal static class SeaFoundation
    {
        /// <summary>Prefab name, as the game itself knows it.</summary>
        internal const string PrefabName = "LH_sea_foundation";

        private const string CloneFrom = "stone_floor_2x2";

        /// <summary>
        ///  Register the build piece once Jötunn tells us the world exists.
        ///
        ///  Earlier the item database has nothing to clone from.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribe first: clone exactly once.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            try
            {
                var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, CloneFrom);
                // A null clone is logged as an error and nothing is registered.
                if (prefab == null)
                {
                    Plugin.Log.LogError("Could not clone '" + CloneFrom + "' — piece not registered.");
                    return;
                }

                var piece = new CustomPiece(prefab, false, new PieceConfig
                {
                    Name = "Sea foundation",
                    Description = "A footing that holds itself up, for building where there is no ground.",
                    PieceTable = PieceTables.Hammer,
                    Category = "Leviathan Hall",
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "Wood", Amount = 1, Recover = true },
                    },
                });
                // The flags are set on the same prefab object the CustomPiece holds, after it is
                // built and before it is added.
                Configure(prefab);
                PieceManager.Instance.AddPiece(piece);

                Plugin.Log.LogInfo("Registered build piece '" + PrefabName + "' (cloned from " + CloneFrom + ").");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("Failed registering {0}: {1}", PrefabName, e));
            }
        }

        private static void Configure(GameObject prefab)
        {
            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_waterPiece = true;    // may be placed, and stand, in water
                piece.m_noInWater = false;
                piece.m_groundOnly = false;

                // Free-standing, and buildable without a crafting station nearby.
                piece.m_groundPiece = false;
                piece.m_craftingStation = null;
            }

            var wnt = prefab.GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_supports = true;       // pieces can rest on it
                wnt.m_noSupportWear = true;  // no wear from lacking support
                wnt.m_noRoofWear = true;     // no wear from standing uncovered
            }

            // The two booleans show whether each component was found and changed. A clone lacking
            // one of them still registers.
            Plugin.Debug(string.Format("Configured {0}: waterPiece={1}, wearNTear={2}", PrefabName, piece != null, wnt != null));
        }

        internal static bool IsOurs(GameObject go)
        {
            // Compares prefab names, so every placed copy of the foundation matches, not only the
            // prefab itself.
            return go != null && Utils.GetPrefabName(go) == PrefabName;
        }
    }

    /// <summary>
    ///  Hall pieces keep full support: the sea foundation, planters, pieces tied to
    ///  the hall, and anything near an anchored Leviathan.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    internal static class SelfSupportPatch
    {
        private static bool Prefix(WearNTear __instance)
        {
            // Only pieces failing every test return true here and get the vanilla support
            // calculation.
            if (!SeaFoundation.IsOurs(__instance.gameObject) && !Planter.IsOurs(__instance.gameObject)
                && !BelongsToHall(__instance) && !StandingOnALeviathan(__instance))
            {
                return true;
            }

            // Support is set to the piece's maximum on every call. Returning false skips the
            // vanilla calculation, so it cannot lower the value.
            __instance.m_support = __instance.GetMaxSupport();
            return false;
        }

        /// <summary>
        ///  Anything within the hall radius of an anchored Leviathan keeps its support,
        ///  since the ground search that decides support does not see the hull.
        /// </summary>
        private static bool StandingOnALeviathan(WearNTear w)
        {
            if (w == null)
            {
                return false;
            }

            // 48 is used when the radius setting is absent.
            var radius = Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f;
            var host = LeviathanAnchor.FindNearestCached(w.transform.position, radius);
            // Needs both a Leviathan within the radius and that Leviathan being anchored. A free
            // one nearby gives no support.
            return host != null && LeviathanAnchor.IsAnchored(host);
        }

        private static bool BelongsToHall(WearNTear w)
        {
            var nv = w != null ? w.m_nview : null;
            if (nv == null || !nv.IsValid())
            {
                return false;
            }

            var zdo = nv.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            // A non-empty LH_bridge or LH_host string on the ZDO ties a piece to the hall, and
            // either one is enough.
            return !string.IsNullOrEmpty(zdo.GetString("LH_bridge", ""))
                || !string.IsNullOrEmpty(zdo.GetString("LH_host", ""));
        }
    }
}

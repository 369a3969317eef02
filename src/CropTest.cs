/*
 * Finds which hall a test command means, gathers that hall's loaded crops and forces them to
 * ripen, and backs three console commands. HallFor runs first in each command and hands back both
 * the hall id and its host ZDO; the other helpers key crops and members off that id and measure
 * heights from that host. lh_ripen ripens crops near the player. lh_racetest moves the hall 70m
 * and schedules two ripen passes timed from the configured sink and rise. lh_rescue lifts pickable
 * members lying no more than 5m above the host onto the planter above them.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace LeviathanHall
{
    // Shared helpers for the crop test commands: finding the hall a command
    // was aimed at, listing its crops and forcing them to ripen.
    internal static class CropTest
    {
        // Resolve a hall by this order:
        //   1. the nearest hall within 200m of the player,
        //   2. otherwise (when mustBeNear is false) the hall bound to an
        //      equipped horn, so a test works at any range.
        internal static string HallFor(bool mustBeNear, out ZDO host)
        {
            // Reset before any return so every failure path hands back a null host along with the
            // null id; callers check only the id.
            host = null;
            Player player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return null; }

            // The nearest leviathan within 200m is tried first even when mustBeNear is false, so
            // standing near a hall overrides the equipped horn.
            Leviathan lev = LeviathanAnchor.FindNearest(player.transform.position, 200f);
            if (lev != null && lev.m_nview != null)
            {
                host = lev.m_nview.GetZDO();
                string near = host != null ? Hall.GetId(host) : null;
                // A leviathan without a hall id does not end the search: control falls through
                // with host still set to its ZDO until the horn path replaces it or a null id is
                // returned.
                if (!string.IsNullOrEmpty(near)) return near;
            }

            if (mustBeNear)
            {
                Console.instance.Print("No hall within 200m. This command works on loaded crops, so stand near it.");
                return null;
            }

            string bound = BoundHall();
            if (string.IsNullOrEmpty(bound))
            {
                Console.instance.Print("No hall within 200m and no bound horn — equip the horn for the hall you mean.");
                return null;
            }

            // The horn's id is returned only after its host ZDO is found, so a non-null result
            // comes with a non-null host on both paths.
            host = Hall.FindHostZdo(bound);
            if (host == null)
            {
                Console.instance.Print("The horn's hall could not be found in this world.");
                return null;
            }
            return bound;
        }

        // The hall bound to the first equipped horn in the player's inventory.
        private static string BoundHall()
        {
            Player player = Player.m_localPlayer;
            Inventory inv = player != null ? player.GetInventory() : null;
            if (inv == null) return null;
            // Items are checked in inventory order; an equipped horn with no binding is skipped,
            // so a later bound horn can still win.
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it == null || !it.m_equipped) continue;
                if (!BindingHorn.IsHorn(it)) continue;
                string id = BindingHorn.GetBoundId(it);
                if (!string.IsNullOrEmpty(id)) return id;
            }
            return null;
        }

        // Loaded crops belonging to a hall.
        internal static List<Plant> Crops(string hall)
        {
            var list = new List<Plant>();
            // Sees only Plant objects loaded in the scene, in no set order; crops in unloaded
            // areas are not counted.
            foreach (Plant p in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                if (p == null) continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                // Membership is an exact match on the crop ZDO's LH_host string; a crop without
                // that key reads as empty and never matches a non-empty hall id.
                if (z == null || z.GetString("LH_host", "") != hall) continue;
                list.Add(p);
            }
            return list;
        }

        // Force every loaded crop on a hall that this client owns to try to
        // ripen now. Returns how many were asked; grew counts those that did.
        internal static int Ripen(string hall, out int grew)
        {
            grew = 0;
            List<Plant> crops = Crops(hall);
            int ours = 0;
            foreach (Plant plant in crops)
            {
                ZNetView nv = plant.GetComponent<ZNetView>();
                // Crops owned by another client are neither counted nor grown. Example: 6 loaded
                // crops, 4 owned here, 3 of whose Grow calls return an object, gives a return of 4
                // with grew = 3.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                ours++;
                if (plant.Grow() != null) grew++;
            }
            return ours;
        }

        // Where the ripe crops on a hall ended up, relative to its host.
        internal static void ReportRipe(string hall, ZDO host)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || host == null) return;
            Vector3 origin = host.GetPosition();
            int ripe = 0;
            foreach (ZDO z in Hall.Members(hall, host.m_uid))
            {
                GameObject prefab = scene.GetPrefab(z.GetPrefab());
                if (prefab == null || prefab.GetComponent<Pickable>() == null) continue;
                float dy = z.GetPosition().y - origin.y;
                ripe++;
                // Anything more than 5m above the host passes: dy 6.2 prints ok, dy 3.0 is flagged
                // as below the deck. lh_rescue uses the same 5m line.
                string verdict = dy > 5f ? "ok" : "BELOW THE DECK — born mid-animation";
                Console.instance.Print(string.Format("  {0} at {1:0.0}m above the leviathan — {2}",
                    Utils.GetPrefabName(prefab), dy, verdict));
                Plugin.Log.LogInfo(string.Format("racetest: ripe crop {0:0.0}m above the leviathan — {1}", dy, verdict));
            }
            if (ripe == 0) Console.instance.Print("  no ripe crops on the hall.");
        }
    }

    /// <summary>
    /// Force the crops on the nearby hall to try to ripen, now.
    /// </summary>
    internal class RipenCommand : ConsoleCommand
    {
        public override string Name => "lh_ripen";
        public override string Help =>
            "lh_ripen — DEV: make every crop on the nearby hall try to ripen now. " +
            "Beats skiptime, which drags the whole world clock along.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            ZDO host;
            // Passing true rejects the horn fallback, since Ripen can only reach crops loaded
            // around the player.
            string hall = CropTest.HallFor(true, out host);
            if (hall == null) return;
            int grew;
            int ours = CropTest.Ripen(hall, out grew);
            Console.instance.Print(ours + " crop(s) asked to ripen, " + grew + " did.");
            if (ours > grew)
                Console.instance.Print("The rest are not ready or not happy — check the log for why.");
        }
    }

    /// <summary>
    /// Move the hall and force its crops to ripen in the middle of the rise,
    /// then report where the ripe crops landed.
    /// </summary>
    internal class RaceTestCommand : ConsoleCommand
    {
        public override string Name => "lh_racetest";
        public override string Help =>
            "lh_racetest — DEV: call the hall and force a crop to ripen in the middle " +
            "of the rise, the one window that used to destroy it. Reports pass or fail " +
            "itself. Stand off the hall; works at any range with a bound horn equipped.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }

            ZDO host;
            // false lets a bound horn pick the hall from any range; on success host is non-null,
            // which the GetPosition call below relies on.
            string hall = CropTest.HallFor(false, out host);
            if (hall == null) return;
            // Counted before the move and used only for the message: 0 means none are loaded yet,
            // not that the hall has none.
            int crops = CropTest.Crops(hall).Count;

            Vector3 origin = host.GetPosition();

            // Find a clear spot 70m away in one of eight directions.
            Vector3 destination = origin;
            bool found = false;
            // Tries eight headings 45 degrees apart, starting on +x (i = 2 is +z), and keeps the
            // first clear one; for i = 1 the offset is about (49.5, 0, 49.5). The blocking count
            // from DestinationClear is not used here.
            for (int i = 0; i < 8 && !found; i++)
            {
                float ang = i * Mathf.PI / 4f;
                Vector3 cand = origin + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 70f;
                int blocking;
                if (!Hall.DestinationClear(hall, cand, out blocking)) continue;
                destination = cand;
                found = true;
            }
            if (!found) { Console.instance.Print("Nowhere clear within 70m to move it to — every direction is built up."); return; }

            // Falls back to a 4s sink and a 9s rise when the config entries are null.
            float sink = Plugin.SinkSeconds != null ? Plugin.SinkSeconds.Value : 4f;
            float rise = Plugin.RiseSeconds != null ? Plugin.RiseSeconds.Value : 9f;

            Console.instance.Print(crops > 0
                ? "Moving the hall 70m; " + crops + " crop(s) will be forced to ripen mid-rise."
                : "Moving the hall 70m; its crops will be forced to ripen mid-rise once it arrives.");
            HallRpc.RequestRelocate(hall, destination);

            // Fires halfway through the rise: with the fallback values, 4 + 9 * 0.5 = 8.5s after
            // the relocate request. Ripen only touches crops this client owns and has loaded at
            // that moment.
            Scheduler.After(sink + rise * 0.5f, () =>
            {
                int grewMid;
                int forced = CropTest.Ripen(hall, out grewMid);
                Console.instance.Print(forced == 0
                    ? "mid-rise: no crops loaded yet — nothing to force. Try again from closer."
                    : "mid-rise: " + forced + " forced, " + grewMid + " ripened — expected 0.");
                Plugin.Log.LogInfo("racetest: mid-rise " + forced + " forced, " + grewMid + " ripened (expected 0).");
            });

            // Runs 4s after the rise should end (4 + 9 + 4 = 17s with the fallback values), ripens
            // whatever is still unripe and then reports where the pickables ended up.
            Scheduler.After(sink + rise + 4f, () =>
            {
                int grew;
                CropTest.Ripen(hall, out grew);
                // Read the destination from the moved host ZDO itself.
                ZDO moved = Hall.FindHostZdo(hall);
                Console.instance.Print("after the rise: " + grew + " ripened. Where they landed:");
                // If the hall's host can no longer be found, the host ZDO obtained before the move
                // is used and heights are measured from its position.
                CropTest.ReportRipe(hall, moved != null ? moved : host);
            });
        }
    }

    /// <summary>
    /// Recover crops that are stranded below the deck of the nearby hall by
    /// moving each back onto the planter above it.
    /// </summary>
    internal class RescueCommand : ConsoleCommand
    {
        public override string Name => "lh_rescue";
        public override string Help => "lh_rescue — put crops back that are stuck below the deck. Stand near the hall.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            ZDO host;
            string hall = CropTest.HallFor(true, out host);
            if (hall == null) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { Console.instance.Print("No scene."); return; }

            // Members are judged against the host's height: more than 5m above counts as in place
            // (low), anything lower is moved up.
            Vector3 origin = host.GetPosition();
            int moved = 0;
            int lost = 0;
            int low = 0;

            foreach (ZDO z in Hall.Members(hall, host.m_uid))
            {
                GameObject prefab = scene.GetPrefab(z.GetPrefab());
                if (prefab == null || prefab.GetComponent<Pickable>() == null) continue;

                Vector3 at = z.GetPosition();
                // Example: a pickable 6.5m above the host is counted in low and left alone; one
                // 1.0m above is treated as stranded.
                if (at.y - origin.y > 5f) { low++; continue; }

                Vector3 top;
                // A stranded crop with no planter found above it is only logged and counted as
                // lost; it stays where it is.
                if (!Planter.TryTopAt(at, out top))
                {
                    lost++;
                    Plugin.Log.LogWarning("lh_rescue: '" + Utils.GetPrefabName(prefab) + "' at " + at +
                        " has no planter above it.");
                    continue;
                }
                // Set 0.05m above the planter top with its rotation kept; RecordOffset runs after
                // the move, so it is given the crop at its new place relative to host.
                Hall.MoveZdo(z, top + Vector3.up * 0.05f, z.GetRotation());
                Hall.RecordOffset(z, host);
                moved++;
            }

            Console.instance.Print(moved + " crop(s) put back, " + low + " already in place" +
                (lost > 0 ? ", " + lost + " with no planter above them." : "."));
            if (lost > 0)
                Console.instance.Print("The stranded ones are logged with their positions — their planter is gone.");
        }
    }
}

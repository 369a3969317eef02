/*
 * Registers a set of admin and testing console commands for a leviathan that carries a hall:
 * summoning, anchoring, settling, adopting buildings, checking records, recovering halls, raising
 * gangways, and forcing, testing or rescuing crops. Each command first finds its target, in most
 * cases the nearest leviathan to the local player with a hall id read from its ZDO. It then either
 * changes state locally or hands the hall id to HallRpc for the server to act on. Commands that
 * change other players' state first pass through Commands.AdminOnly. The crop commands share the
 * CropTest helpers, which resolve the hall, list its loaded plants and force growth.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Console commands for testing and for the server owner.
    /// Most of these are admin-only.
    /// </summary>
    internal static class Commands
    {
        /// <summary>
        /// Adds every command to Jotunn's CommandManager; a command's Run only ever executes once
        /// it has been added here.
        /// </summary>
        internal static void Register()
        {
            // All commands report IsCheat as false, so access depends only on the AdminOnly check
            // inside each Run; lh_bridge, lh_adopt, lh_check and lh_rescue skip that check and are
            // open to everyone.
            CommandManager.Instance.AddConsoleCommand(new SummonCommand());
            CommandManager.Instance.AddConsoleCommand(new AnchorCommand());
            CommandManager.Instance.AddConsoleCommand(new AdoptCommand());
            CommandManager.Instance.AddConsoleCommand(new TameCommand());
            CommandManager.Instance.AddConsoleCommand(new CheckCommand());
            CommandManager.Instance.AddConsoleCommand(new RipenCommand());
            CommandManager.Instance.AddConsoleCommand(new RaceTestCommand());
            CommandManager.Instance.AddConsoleCommand(new RescueCommand());
            CommandManager.Instance.AddConsoleCommand(new DumpCommand());
            CommandManager.Instance.AddConsoleCommand(new CatalogueCommand());
            CommandManager.Instance.AddConsoleCommand(new RecoverCommand());
            CommandManager.Instance.AddConsoleCommand(new BridgeCommand());
            CommandManager.Instance.AddConsoleCommand(new SurveyCommand());
            CommandManager.Instance.AddConsoleCommand(new HolesCommand());
            CommandManager.Instance.AddConsoleCommand(new ProbeCommand());
        }

        /// <summary>Stops a command on anyone without admin rights.</summary>
        internal static bool AdminOnly(string name)
        {
            // The server: dedicated server, or the host of a single-player world.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return true;

            // Anyone on the server's admin list.
            var sync = SynchronizationManager.Instance;
            // A client that is not the server passes only when Jotunn's synchronization has marked
            // it as an admin; with no SynchronizationManager instance the check fails.
            if (sync != null && sync.PlayerIsAdmin) return true;

            // Console.instance may be null here, so the refusal is printed only when a console
            // exists; either way the caller receives false and must return.
            Console.instance?.Print(name + ": admin only. Ask the server owner to add you to " +
                                    "adminlist.txt.");
            // Callers use the pattern "if (!Commands.AdminOnly(Name)) return;", so the refusal
            // message carries the command's own name.
            return false;
        }
    }

    /// <summary>
    /// Finds the nearest leviathan within 200m that carries a hall and asks the server, through
    /// HallRpc.RequestRecover, to release and raise that hall; only the id travels, and the work is
    /// done on the server.
    /// </summary>
    internal class RecoverCommand : ConsoleCommand
    {
        public override string Name => "lh_recover";
        public override string Help =>
            "lh_recover — admin: release the nearest leviathan's hall from its lost owners and " +
            "raise it, so it can be claimed and bound again.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            // The admin check comes first, so a refused player gets no hint about nearby
            // leviathans.
            if (!Commands.AdminOnly(Name)) return;

            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }
            // A leviathan without a network view, or without a hall id on its ZDO, gives a null id
            // and is reported as having no hall.
            var lev = LeviathanAnchor.FindNearest(player.transform.position, 200f);
            if (lev == null) { Console.instance.Print("No leviathan within 200m."); return; }
            var zdo = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
            var id = zdo != null ? Hall.GetId(zdo) : null;
            if (string.IsNullOrEmpty(id)) { Console.instance.Print("That leviathan has no hall — nothing to recover."); return; }

            // Only the first eight characters of the id are shown, enough to tell halls apart in
            // the console.
            Console.instance.Print("Releasing hall " + id.Substring(0, 8) + " and raising it...");
            // The request is sent and the command returns at once; the closing instruction prints
            // whether or not the server succeeds.
            HallRpc.RequestRecover(id);
            Console.instance.Print("Stand on its back and equip a Binding Horn to take it over.");
        }
    }

    /// <summary>
    /// Raises a gangway from the hall to the nearest shore, or takes it down.
    /// </summary>
    internal class BridgeCommand : ConsoleCommand
    {
        public override string Name => "lh_bridge";
        public override string Help =>
            "lh_bridge — raise a gangway from the hall to the nearest shore, or take it down again.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }
            // Uses a 300m reach, wider than the 200m of the other commands, so a gangway can be
            // toggled from farther off.
            var lev = LeviathanAnchor.FindNearest(player.transform.position, 300f);
            if (lev == null) { Console.instance.Print("No leviathan within 300m."); return; }
            var zdo = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
            var id = zdo != null ? Hall.GetId(zdo) : null;
            if (string.IsNullOrEmpty(id)) { Console.instance.Print("That leviathan has no hall."); return; }

            // Sends the hall id with the player's position; whether a gangway is raised or taken
            // down is decided by HallRpc.RequestBridge and the server, not here.
            HallRpc.RequestBridge(id, player.transform.position);
        }
    }

    internal class SummonCommand : ConsoleCommand
    {
        public override string Name => "lh_summon";
        public override string Help =>
            "lh_summon [willing] — admin: surface a leviathan in deep water nearby. Plain spawns " +
            "an ordinary one that still rolls for willingness; 'willing' forces one that stays.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            if (!Commands.AdminOnly(Name)) return;

            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }

            // Ahead of the player, then searched outwards.
            Vector3 spawn;
            string why;
            // On failure TryFindSpot gives a reason in why, which is shown in orange; on success
            // spawn holds the position used for the new leviathan.
            if (!Ocean.TryFindSpot(player.transform.position, player.transform.forward,
                                   out spawn, out why))
            {
                Console.instance.Print("<color=orange>" + why + "</color>");
                return;
            }

            var prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("Leviathan") : null;
            if (prefab == null) { Console.instance.Print("Leviathan prefab not found."); return; }

            // Any first argument other than "willing" (in any letter case) counts as a plain
            // spawn, and extra arguments are ignored.
            bool willing = args.Length > 0 &&
                           args[0].Equals("willing", StringComparison.OrdinalIgnoreCase);

            var go = UnityEngine.Object.Instantiate(prefab, spawn, Quaternion.identity);

            var lev = go.GetComponent<Leviathan>();
            // Anchoring right after Instantiate is what makes a "willing" leviathan stay; the
            // result of SetAnchored is not checked, so the message claims it will stay even if
            // anchoring failed.
            if (lev != null && willing) LeviathanAnchor.SetAnchored(lev, true);

            float depth = Ocean.DepthAt(spawn);
            float dist = Vector3.Distance(player.transform.position, spawn);
            // Distance prints as whole metres and depth with at most one decimal; for example,
            // 37.6m away in 12.0m of water prints "38m away in 12m of water".
            Console.instance.Print(string.Format("Leviathan surfaced {0:0}m away in {1:0.#}m of water",
                                                 dist, depth) +
                                   (willing ? ", forced willing — it will stay."
                                            : ". Mine it and see whether it minds."));
        }
    }

    internal class AnchorCommand : ConsoleCommand
    {
        public override string Name => "lh_anchor";
        public override string Help => "lh_anchor [on|off] — admin: anchor or release the nearest leviathan.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            if (!Commands.AdminOnly(Name)) return;

            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }

            // Anchoring is the default: no argument, or any argument other than "off", anchors;
            // only "off" (in any letter case) releases.
            bool on = args.Length == 0 || !args[0].Equals("off", StringComparison.OrdinalIgnoreCase);

            var lev = LeviathanAnchor.FindNearest(player.transform.position, 200f);
            if (lev == null) { Console.instance.Print("No leviathan within 200m."); return; }

            // SetAnchored returns false when the leviathan's data cannot be reached, so that case
            // is reported separately from success.
            if (LeviathanAnchor.SetAnchored(lev, on))
                Console.instance.Print(on ? "Leviathan anchored — it will not leave."
                                          : "Leviathan released.");
            else
                Console.instance.Print("Could not reach that leviathan's data.");
        }
    }

    internal class AdoptCommand : ConsoleCommand
    {
        public override string Name => "lh_adopt";
        public override string Help =>
            "lh_adopt [reset] — register everything built on the nearest leviathan so it travels " +
            "with it. 'reset' forgets the current members first and works it out again. " +
            "Run while standing on the hall.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }

            var lev = LeviathanAnchor.FindNearest(player.transform.position, 200f);
            if (lev == null) { Console.instance.Print("No leviathan within 200m."); return; }
            // Adopting only works on a settled leviathan; an unsettled one is refused before
            // anything is registered.
            if (!LeviathanAnchor.IsAnchored(lev))
            {
                Console.instance.Print("That leviathan has not settled.");
                return;
            }

            bool reset = args.Length > 0 &&
                         args[0].Equals("reset", StringComparison.OrdinalIgnoreCase);
            // AdoptLoaded returns how many pieces joined just now and leaves HallBuild.Counted and
            // HallBuild.Left set from this run, so those two must be read after the call and not
            // before.
            int adopted = HallBuild.AdoptLoaded(lev, reset, false);

            // A negative result means the reset was refused and the membership list was left
            // unchanged; in that case Counted and Left are not consulted.
            if (adopted < 0)
            {
                Console.instance.Print("<color=orange>Reset refused — nothing could be traced back " +
                    "to the leviathan, so the current members were left exactly as they were.</color>");
            }
            else if (HallBuild.Counted == 0)
            {
                // Counted being zero means no piece is attached to the creature at all, which is
                // why the message points to a sea foundation as the first piece.
                Console.instance.Print("Nothing attached — a hall starts with a sea foundation laid " +
                    "on the creature's back.");
            }
            else
            {
                // For example, adopted 3 with Counted 40 prints "3 piece(s) joined just now; 40 in
                // all", while adopted 0 with Counted 40 prints "Nothing new. All 40 piece(s)…".
                Console.instance.Print(adopted == 0
                    ? string.Format("Nothing new. All {0} piece(s) here already travel with this " +
                                    "leviathan.", HallBuild.Counted)
                    : string.Format("<color=yellow>{0} piece(s) joined just now</color>; " +
                                    "{1} in all travel with this leviathan. ",
                                    adopted, HallBuild.Counted) +
                      "What joined is listed in trace.log.");

                // Left counts pieces fixed to land; the warning prints in addition to the summary
                // above it, never in place of it.
                if (HallBuild.Left > 0)
                    Console.instance.Print(string.Format(
                        "<color=orange>{0} piece(s) are attached to land and will stay behind. ",
                        HallBuild.Left) +
                        "Anything bridging the hall to the shore will break where it parts — " +
                        "take it down before calling.</color>");
            }
        }
    }

    /// <summary>
    /// Instant anchoring, for testing.
    /// </summary>
    internal class TameCommand : ConsoleCommand
    {
        public override string Name => "lh_tame";
        public override string Help => "lh_tame — admin: settle the leviathan you are standing on immediately, no mining and no roll.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            if (!Commands.AdminOnly(Name)) return;

            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }

            // The 60m reach is much tighter than the 200m used elsewhere, so in practice only the
            // leviathan the player is standing on or beside is chosen.
            var lev = LeviathanAnchor.FindNearest(player.transform.position, 60f);
            if (lev == null)
            {
                Console.instance.Print("<color=orange>No leviathan within 60m — stand on its back first. " +
                    "Use lh_summon willing if there is none nearby.</color>");
                return;
            }
            // An already settled leviathan is left untouched, and SetAnchored is not called again.
            if (LeviathanAnchor.IsAnchored(lev))
            {
                Console.instance.Print("That one has already settled. Equip a Binding Horn on its back to bind it.");
                return;
            }

            // A false return means the leviathan's data could not be written, and the success
            // message is skipped.
            if (!LeviathanAnchor.SetAnchored(lev, true))
            {
                Console.instance.Print("Could not reach that leviathan's data.");
                return;
            }
            Console.instance.Print("It settles, and stops riding the swell. Equip a Binding Horn on its back to bind it.");
        }
    }

    internal class CheckCommand : ConsoleCommand
    {
        public override string Name => "lh_check";
        public override string Help =>
            "lh_check — what this machine knows about the hall, then what the SERVER actually holds. " +
            "Where they differ, the picture is stale, not the records.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }

            var lev = LeviathanAnchor.FindNearest(player.transform.position, 200f);
            if (lev == null) { Console.instance.Print("No leviathan within 200m."); return; }

            var zdo = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
            if (zdo == null) { Console.instance.Print("Could not read that leviathan."); return; }

            var id = Hall.GetId(zdo);
            if (string.IsNullOrEmpty(id)) { Console.instance.Print("That leviathan has no hall."); return; }
            var origin = zdo.GetPosition();

            // ---- What this machine believes -------------------------------------------------
            var all = Hall.Members(id, zdo.m_uid);
            var built = 0;
            var strays = 0;        // recorded for this hall but outside its reach
            var adrift = 0;        // recorded for this hall but drawn somewhere else
            var zs = ZNetScene.instance;
            // Reach is the configured hall radius plus 20m of slack; with the 48m fallback, a
            // record more than 68m from the leviathan counts as a stray.
            var reach = (Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f) + 20f;

            foreach (var m in all)
            {
                var p = m.GetPosition();
                var from = p - origin;
                from.y = 0f;
                // Distance is measured flat, with y zeroed, so a piece high on the hall is not
                // miscounted as a stray because of its height.
                if (from.magnitude > reach) strays++;

                var nv = zs != null ? zs.FindInstance(m) : null;
                if (nv == null) continue;

                built++;
                // Only records with a loaded instance count as built; adrift means the instance
                // sits more than 1m from its record (squared distance above 1).
                if ((nv.transform.position - p).sqrMagnitude > 1f) adrift++;
            }

            Plugin.Log.LogInfo(string.Format(
                "lh_check: hall {0} origin {1}, {2} members known locally, {3} built.",
                id, origin, all.Count, built));

            // Farthest first
            all.Sort((a, b) =>
            {
                // b's distance is compared against a's, so the comparer sorts by falling
                // distance and the farthest records come first.
                float db = (b.GetPosition() - origin).sqrMagnitude;
                float da = (a.GetPosition() - origin).sqrMagnitude;
                return db.CompareTo(da);
            });

            int i = 0;
            foreach (var m in all)
            {
                var p = m.GetPosition();
                var from = p - origin;
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(m.GetPrefab()) : null;
                var name = prefab != null
                    ? Utils.GetPrefabName(prefab)
                    : m.GetPrefab().ToString();

                // Where the record says it SHOULD be. This is the number that exposes drift —
                // or the lack of it.
                var isWear = prefab != null && prefab.GetComponent<WearNTear>() != null;
                string expected = "";
                // Only pieces with a WearNTear component are checked against the position their
                // record should have; other prefabs never get an expected-position note.
                if (isWear && Hall.TryExpected(m, zdo, out var goesTo, out _))
                {
                    float drift = Vector3.Distance(m.GetPosition(), goesTo);
                    // Differences of up to half a metre are treated as agreement; beyond that the
                    // gap is shown in orange, rounded to whole metres.
                    if (drift > 0.5f)
                        expected = string.Format("  <color=orange>record says {0:0}m away</color>", drift);
                }

                Plugin.Log.LogInfo(string.Format("lh_check: {0} offset {1} dist {2:0.0}{3}", name, from, from.magnitude, expected));
                // The console shows the 12 farthest records plus any later record that has a drift
                // note; every record is still written to the log.
                if (i++ < 12 || expected.Length > 0)
                    Console.instance.Print(string.Format("  {0,6:0.0}m  {1}{2}", from.magnitude, name, expected));
            }
            // The "nearer" count is all records minus 12; drifting records already printed beyond
            // the first 12 are still included in that count.
            if (all.Count > 12)
                Console.instance.Print(string.Format("  ...and {0} nearer. Full list is in the log.", all.Count - 12));

            // Kept for the server's reply, which prints after this — see HallRpc.
            HallRpc.LocalSummary = string.Format(
                "LOCAL:  {0} known, {1} built, {2} stray record(s), {3} drawn adrift.",
                all.Count, built, strays, adrift);

            // ---- What the server believes ---------------------------------------------------
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                Console.instance.Print("Asking the server...");

            // LocalSummary is set just above, before the report request is sent, so it is already
            // in place whenever the server's reply is printed.
            HallRpc.RequestReport(id);
        }
    }

    /// <summary>
    /// Helpers for the crop-testing commands.
    /// </summary>
    internal static class CropTest
    {
        /// <summary>Near the hall, or failing that the bound horn's.</summary>
        internal static string HallFor(bool mustBeNear, out ZDO host)
        {
            // host is reset up front, but the leviathan lookup below can leave it set even when
            // null is returned; callers should use host only when an id comes back.
            host = null;
            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return null; }

            // A nearby leviathan with a hall wins over the equipped horn, even when the horn is
            // bound to a different hall.
            var lev = LeviathanAnchor.FindNearest(player.transform.position, 200f);
            if (lev != null && lev.m_nview != null)
            {
                host = lev.m_nview.GetZDO();
                var id = host != null ? Hall.GetId(host) : null;
                if (!string.IsNullOrEmpty(id)) return id;
            }

            // Commands that act on loaded crops pass mustBeNear, because a distant hall's plants
            // are not in the scene for them to touch.
            if (mustBeNear)
            {
                Console.instance.Print("No hall within 200m. This command works on loaded crops, " +
                                       "so stand near it.");
                return null;
            }

            // The horn fallback returns the hall id only when Hall.FindHostZdo can find that
            // hall's leviathan, so callers always get a host with a non-null id.
            var bound = BoundHall();
            if (string.IsNullOrEmpty(bound))
            {
                Console.instance.Print("No hall within 200m and no bound horn — equip the horn " +
                                       "for the hall you mean.");
                return null;
            }
            host = Hall.FindHostZdo(bound);
            if (host == null) { Console.instance.Print("The horn's hall could not be found in this world."); return null; }
            return bound;
        }

        private static string BoundHall()
        {
            var player = Player.m_localPlayer;
            var inv = player != null ? player.GetInventory() : null;
            if (inv == null) return null;
            // Only equipped horns count, and the first one with a bound id wins; an equipped but
            // unbound horn is passed over.
            foreach (var it in inv.GetAllItems())
            {
                if (it == null || !it.m_equipped || !BindingHorn.IsHorn(it)) continue;
                var id = BindingHorn.GetBoundId(it);
                if (!string.IsNullOrEmpty(id)) return id;
            }
            return null;
        }

        /// <summary>
        /// Every LOADED crop registered to this hall, in whatever state it is in — ripe, half
        /// grown, or finished.
        /// </summary>
        internal static List<Plant> Crops(string hall)
        {
            var list = new List<Plant>();
            // The scan covers every Plant loaded in the scene, so crops of a hall outside the
            // loaded area are never found.
            foreach (var plant in UnityEngine.Object.FindObjectsByType<Plant>(
                         FindObjectsSortMode.None))
            {
                if (plant == null) continue;
                var nv = plant.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                var zdo = nv.GetZDO();
                // A plant belongs to the hall only when its ZDO's LH_host string equals the hall
                // id exactly; plants without a valid network view are skipped before that.
                if (zdo == null || zdo.GetString("LH_host", "") != hall) continue;
                list.Add(plant);
            }
            return list;
        }

        internal static int Ripen(string hall, out int grew)
        {
            grew = 0;
            var crops = Crops(hall);
            var tried = 0;
            foreach (var plant in crops)
            {
                var nv = plant.GetComponent<ZNetView>();
                // Only plants whose network view this machine owns are asked to grow; the rest are
                // skipped, not counted, so tried can be smaller than the crop list.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                tried++;
                // A non-null result from Grow() counts as having ripened; a null result leaves the
                // plant as it was.
                if (plant.Grow() != null) grew++;
            }
            // Returns the number tried, with the number that grew in the out parameter; for
            // example, 5 owned plants of which 2 grow give 5 and 2.
            return tried;
        }

        internal static void ReportRipe(string hall, ZDO host)
        {
            var zs = ZNetScene.instance;
            if (zs == null || host == null) return;
            var origin = host.GetPosition();
            int n = 0;
            foreach (var m in Hall.Members(hall, host.m_uid))
            {
                // Only members whose prefab has a Pickable component are reported, which limits
                // the list to ripe crops.
                var prefab = zs.GetPrefab(m.GetPrefab());
                if (prefab == null ||
                    prefab.GetComponent<Pickable>() == null) continue; // crops only
                var dy = m.GetPosition().y - origin.y;
                n++;
                // A crop more than 5m above the leviathan's position counts as on the deck; for
                // example, a crop 3.2m above it is flagged as below the deck.
                var where = dy > 5f ? "ok" : "BELOW THE DECK — born mid-animation";
                Console.instance.Print(string.Format("  {0} at {1:0.0}m above the leviathan — {2}",
                                       Utils.GetPrefabName(prefab), dy, where));
                Plugin.Log.LogInfo(string.Format(
                    "racetest: ripe crop {0:0.0}m above the leviathan — {1}", dy, where));
            }
            if (n == 0) Console.instance.Print("  no ripe crops on the hall.");
        }
    }

    internal class RipenCommand : ConsoleCommand
    {
        public override string Name => "lh_ripen";
        public override string Help =>
            "lh_ripen — admin: make every crop on the nearby hall try to ripen now. " +
            "Beats skiptime, which drags the whole world clock along.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            if (!Commands.AdminOnly(Name)) return;

            // mustBeNear is true because Ripen can only act on loaded plants; the host output is
            // not needed here.
            string hall = CropTest.HallFor(true, out _);
            if (hall == null) return;
            int grew;
            int tried = CropTest.Ripen(hall, out grew);
            Console.instance.Print(string.Format("{0} crop(s) asked to ripen, {1} did.", tried, grew));
            // Any gap between tried and grew is reported once, as a single line, with no detail on
            // each plant.
            if (tried > grew)
                Console.instance.Print("The rest are not ready or not happy — check the log for why.");
        }
    }

    internal class RaceTestCommand : ConsoleCommand
    {
        public override string Name => "lh_racetest";
        public override string Help =>
            "lh_racetest — admin: call the hall and force a crop to ripen in the middle of the " +
            "rise, the one window that used to destroy it. Reports pass or fail itself. " +
            "Stand off the hall; works at any range with a bound horn equipped.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            if (!Commands.AdminOnly(Name)) return;

            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }

            // mustBeNear is false so the test can run from any distance with a bound horn; host is
            // the leviathan whose position the move is measured from.
            string hall = CropTest.HallFor(false, out var host);
            if (hall == null) return;

            // The count covers only crops loaded right now and chooses the wording of the opening
            // message; both scheduled checks find the crops again later.
            int crops = CropTest.Crops(hall).Count;

            // 70m away, in the first direction that is clear.
            var origin = host.GetPosition();
            var dest = origin;
            bool found = false;
            // Tries eight directions a quarter of π radians (45°) apart, starting at +x; i = 2
            // gives +z. The first clear spot 70m out becomes the destination.
            for (int i = 0; i < 8 && !found; i++)
            {
                float a = i * Mathf.PI * 0.25f;
                var candidate = origin + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 70f;
                int overlapping;
                if (!Hall.DestinationClear(hall, candidate, out overlapping)) continue;
                dest = candidate;
                found = true;
            }
            if (!found)
            {
                Console.instance.Print("Nowhere clear within 70m to move it to — every direction " +
                                       "is built up.");
                return;
            }

            // Each callback is timed from the move request; with the 4s sink fallback and, for
            // example, a 6s RiseSpan, the first runs at 7s (mid-climb) and the second at 14s.
            float sink = Plugin.SinkSeconds != null ? Plugin.SinkSeconds.Value : 4f;
            float rise = Surfacing.RiseSpan;

            Console.instance.Print(crops > 0
                ? string.Format("Moving the hall 70m; {0} crop(s) will be forced to ripen " +
                                "mid-rise.", crops)
                : "Moving the hall 70m; its crops will be forced to ripen mid-rise once it " +
                  "arrives.");

            // The move is only requested here; the checks that follow depend on the timers below,
            // not on any reply.
            HallRpc.RequestRelocate(hall, dest);

            // The window we care about: after the broadcast, in the middle of the climb.
            Scheduler.After(sink + rise * 0.5f, delegate
            {
                // Runs halfway through the rise; the test passes when nothing ripens here, which
                // is why the message expects 0.
                int grew;
                int tried = CropTest.Ripen(hall, out grew);
                Console.instance.Print(tried == 0
                    ? "mid-rise: no crops loaded yet — nothing to force. Try again from closer."
                    : string.Format("mid-rise: {0} forced, {1} ripened — expected 0.",
                                    tried, grew));
                Plugin.Log.LogInfo(string.Format(
                    "racetest: mid-rise {0} forced, {1} ripened (expected 0).", tried, grew));
            });

            // The second check comes 4s after the rise should have finished, forcing the crops
            // again and then reporting where any ripe ones ended up.
            Scheduler.After(sink + rise + 4f, delegate
            {
                int grew;
                CropTest.Ripen(hall, out grew);

                // Looks the host up again because the leviathan has moved; if it cannot be found,
                // the host captured before the move is used instead.
                var now = Hall.FindHostZdo(hall) ?? host;
                Console.instance.Print(string.Format("after the rise: {0} ripened. Where they landed:", grew));
                CropTest.ReportRipe(hall, now);
            });
        }
    }

    internal class RescueCommand : ConsoleCommand
    {
        public override string Name => "lh_rescue";
        public override string Help => "lh_rescue — put crops back that are stuck below the deck. Stand near the hall.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            // mustBeNear is true because the fix moves records relative to a host that has to be
            // found near the player.
            string hall = CropTest.HallFor(true, out var host);
            if (hall == null) return;
            var zs = ZNetScene.instance;
            if (zs == null) { Console.instance.Print("No scene."); return; }
            var origin = host.GetPosition();

            // Every crop member lands in exactly one count: ok when it already sits on the deck,
            // fixedUp when moved, noSpot when no planter top is found.
            int fixedUp = 0, noSpot = 0, ok = 0;
            foreach (var m in Hall.Members(hall, host.m_uid))
            {
                var prefab = zs.GetPrefab(m.GetPrefab());
                if (prefab == null || prefab.GetComponent<Pickable>() == null) continue; // crops only
                var pos = m.GetPosition();
                // Uses the same 5m-above-the-leviathan test as ReportRipe, so crops reported there
                // as below the deck are the ones moved here.
                if (pos.y - origin.y > 5f) { ok++; continue; }

                Vector3 top;
                // When no planter is found above the crop, its record is left where it is and its
                // name and position go to the log.
                if (!Planter.TryTopAt(pos, out top)) { noSpot++;
                    Plugin.Log.LogWarning(string.Format("lh_rescue: '{0}' at {1} has no planter above it.", Utils.GetPrefabName(prefab), pos));
                    continue; }

                // Sets the crop 5cm above the planter top it was found under, with its rotation
                // kept.
                Hall.MoveZdo(m, top + Vector3.up * 0.05f, m.GetRotation());
                // RecordOffset is called only after MoveZdo, so the offset it records against the
                // host uses the crop's corrected position.
                Hall.RecordOffset(m, host);
                fixedUp++;
            }
            Console.instance.Print(string.Format("{0} crop(s) put back, {1} already in place", fixedUp, ok)
                + (noSpot > 0 ? string.Format(", {0} with no planter above them.", noSpot) : "."));
            // This second line is printed only when at least one crop had no planter above it.
            if (noSpot > 0)
                Console.instance.Print("The stranded ones are logged with their positions — their planter is gone.");
        }
    }
}

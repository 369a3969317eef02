using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanHall
{
    internal static class Commands
    {
        internal static void Register()
        {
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
        }
    }

    /// <summary>
    /// DEV: put a leviathan in the water near the player, for testing.
    /// </summary>
    internal class SummonCommand : ConsoleCommand
    {
        public override string Name { get { return "lh_summon"; } }
        public override string Help { get { return "lh_summon [willing] — DEV: surface a leviathan in deep water nearby. Plain spawns an ordinary one that still rolls for willingness; 'willing' forces one that stays."; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("No player.");
                return;
            }
            Vector3 spot;
            string why;
            // On failure, why holds the reason shown to the player.
            if (!Ocean.TryFindSpot(player.transform.position, player.transform.forward, out spot, out why))
            {
                Console.instance.Print("<color=orange>" + why + "</color>");
                return;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Leviathan") : null;
            if (prefab == null)
            {
                Console.instance.Print("Leviathan prefab not found.");
                return;
            }
            // Forcing willingness is a TEST tool — real encounters must still
            // roll. Only set when asked.
            bool forceWilling = args.Length > 0 && args[0].Equals("willing", StringComparison.OrdinalIgnoreCase);
            GameObject lev = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
            Leviathan levComp = lev.GetComponent<Leviathan>();
            if (levComp != null && forceWilling)
            {
                // The success result is not checked; the message below claims "forced willing"
                // either way.
                LeviathanAnchor.SetAnchored(levComp, true);
            }
            float depth = Ocean.DepthAt(spot);
            float away = Vector3.Distance(player.transform.position, spot);
            // Distance is rounded to whole metres and depth to one decimal: 12.34 prints as "12.3"
            // and 12.0 as "12".
            Console.instance.Print(string.Format(
                "Leviathan surfaced {0:0}m away in {1:0.#}m of water", away, depth) +
                (forceWilling ? ", forced willing — it will stay." : ". Mine it and see whether it minds."));
        }
    }

    /// <summary>
    /// DEV: anchor or release the nearest leviathan — lets me test against a
    /// willing one.
    /// </summary>
    internal class AnchorCommand : ConsoleCommand
    {
        public override string Name { get { return "lh_anchor"; } }
        public override string Help { get { return "lh_anchor [on|off] — anchor or release the nearest leviathan."; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("No player.");
                return;
            }
            // Anything but "off" anchors. A typo such as "of" anchors rather than releases.
            bool on = args.Length == 0 || !args[0].Equals("off", StringComparison.OrdinalIgnoreCase);
            Leviathan lev = LeviathanAnchor.FindNearest(player.transform.position, 200f);
            if (lev == null)
            {
                Console.instance.Print("No leviathan within 200m.");
                return;
            }
            if (LeviathanAnchor.SetAnchored(lev, on))
            {
                Console.instance.Print(on ? "Leviathan anchored — it will not leave." : "Leviathan released.");
            }
            else
            {
                Console.instance.Print("Could not reach that leviathan's data.");
            }
        }
    }

    /// <summary>
    /// Register everything built on the nearest leviathan as its hall NOW,
    /// rather than waiting for anyone to trample a piece.
    ///
    /// 'reset' forgets the existing members first, so the rule can be
    /// re-applied to a hall that was built under the old one.
    /// </summary>
    internal class AdoptCommand : ConsoleCommand
    {
        public override string Name { get { return "lh_adopt"; } }
        public override string Help { get { return "lh_adopt [reset] — register everything built on the nearest leviathan so it travels with it. 'reset' forgets the current members first and works it out again. Run while standing on the hall."; } }
        public override bool IsCheat { get { return false; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("No player.");
                return;
            }
            Leviathan lev = LeviathanAnchor.FindNearest(player.transform.position, 200f);
            if (lev == null)
            {
                Console.instance.Print("No leviathan within 200m.");
                return;
            }
            // Adopting is only allowed on a settled leviathan.
            if (!LeviathanAnchor.IsAnchored(lev))
            {
                Console.instance.Print("That leviathan has not settled.");
                return;
            }
            bool reset = args.Length > 0 && args[0].Equals("reset", StringComparison.OrdinalIgnoreCase);
            // A negative result means a refused reset, zero means nothing attached, and a positive
            // result is the count.
            int n = HallBuild.AdoptLoaded(lev, reset);
            if (n < 0)
            {
                // Refused: a reset was asked for and nothing could be traced
                // back to the leviathan, so the member list was left alone.
                Console.instance.Print("<color=orange>Reset refused — nothing could be traced back to the leviathan, " +
                                       "so the current members were left exactly as they were.</color>");
                return;
            }
            if (n == 0)
            {
                Console.instance.Print("Nothing attached — a hall starts with a sea foundation laid on the creature's back.");
            }
            else
            {
                Console.instance.Print(n + " object(s) now travel with this leviathan.");
                // Left is only consulted when something was adopted.
                if (HallBuild.Left > 0)
                {
                    Console.instance.Print("<color=orange>" + HallBuild.Left + " piece(s) are attached to land and will stay behind. " +
                                           "Anything bridging the hall to the shore will break where it parts — take it down before calling.</color>");
                }
            }
        }
    }

    /// <summary>
    /// DEV: settle the leviathan underfoot immediately. The controlled way to
    /// get a horn-bindable leviathan — waiting for it to surface in range and
    /// then timing the horn is needless luck.
    /// </summary>
    internal class TameCommand : ConsoleCommand
    {
        public override string Name { get { return "lh_tame"; } }
        public override string Help { get { return "lh_tame — DEV: settle the leviathan you are standing on immediately, no mining and no roll."; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("No player.");
                return;
            }
            // The same 60m radius the horn uses, so a leviathan this finds is one the horn would
            // test too.
            Leviathan lev = LeviathanAnchor.FindNearest(player.transform.position, 60f);
            if (lev == null)
            {
                Console.instance.Print("<color=orange>No leviathan within 60m — stand on its back first. Use lh_summon willing if there is none nearby.</color>");
                return;
            }
            // Already settled: nothing is changed.
            if (LeviathanAnchor.IsAnchored(lev))
            {
                Console.instance.Print("That one has already settled. Equip a Binding Horn on its back to bind it.");
                return;
            }
            if (!LeviathanAnchor.SetAnchored(lev, true))
            {
                Console.instance.Print("Could not reach that leviathan's data.");
                return;
            }
            Console.instance.Print("It settles, and stops riding the swell. Equip a Binding Horn on its back to bind it.");
        }
    }

    /// <summary>
    /// Where every piece of a hall sits relative to the leviathan it claims to
    /// belong to. The point is comparison across a reload: stand by the
    /// creature, run this, reload, run it again, and see whether ground-only
    /// kit has been dragged off — which is what the game does to anything not
    /// standing on terrain.
    /// </summary>
    internal class CheckCommand : ConsoleCommand
    {
        public override string Name { get { return "lh_check"; } }
        public override string Help { get { return "lh_check — list every hall member's offset from the leviathan, furthest first. Run before and after a reload to compare."; } }
        public override bool IsCheat { get { return false; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("No player.");
                return;
            }
            Leviathan lev = LeviathanAnchor.FindNearest(player.transform.position, 200f);
            if (lev == null)
            {
                Console.instance.Print("No leviathan within 200m.");
                return;
            }
            ZNetView nv = lev.m_nview;
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            if (zdo == null)
            {
                Console.instance.Print("Could not read that leviathan.");
                return;
            }
            string id = Hall.GetId(zdo);
            if (string.IsNullOrEmpty(id))
            {
                Console.instance.Print("That leviathan has no hall.");
                return;
            }
            Vector3 origin = zdo.GetPosition();
            List<ZDO> members = Hall.Members(id, zdo.m_uid);
            Console.instance.Print("Hall " + id.Substring(0, 8) + " at " + origin + " — " + members.Count + " member(s).");

            // Worst drift first.
            Plugin.Log.LogInfo("lh_check: hall " + id + " origin " + origin + ", " + members.Count + " members.");
            // Comparing b's squared distance against a's gives descending order. Members at 9m, 2m
            // and 5m list as 9, 5, 2. Squared lengths keep the same order without a square root.
            members.Sort(delegate(ZDO a, ZDO b)
            {
                Vector3 db = b.GetPosition() - origin, da = a.GetPosition() - origin;
                return (db.sqrMagnitude).CompareTo(da.sqrMagnitude);
            });
            int shown = 0;
            foreach (ZDO member in members)
            {
                Vector3 off = member.GetPosition() - origin;
                GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(member.GetPrefab()) : null;
                // Without ZNetScene or a known prefab, the prefab hash is printed in place of a name.
                string prefab = g != null ? Utils.GetPrefabName(g) : member.GetPrefab().ToString();
                // Only pieces carry an expected point — plants and loot stay put.
                // A member counts as a piece only if its prefab root has a WearNTear.
                bool isPiece = g != null && g.GetComponent<WearNTear>() != null;
                string note = "";
                Vector3 expP;
                Quaternion expR;
                if (isPiece && Hall.TryExpected(member, zdo, out expP, out expR))
                {
                    float diverges = Vector3.Distance(member.GetPosition(), expP);
                    // Up to 0.5m of drift is ignored. The note rounds to whole metres, so 0.6m
                    // shows as "1m".
                    if (diverges > 0.5f)
                    {
                        // The game has disturbed this one. Shown here rather
                        // than left to be discovered later.
                        note = "  <color=orange>record says " + diverges.ToString("0") + "m away</color>";
                    }
                }
                Plugin.Log.LogInfo("lh_check: " + prefab + " offset " + off + " dist " + off.magnitude.ToString("0.0") + note);
                // 12 lines keeps the console readable; the rest go to the log.
                if (shown++ < 12 || note.Length > 0)
                {
                    Console.instance.Print("  " + off.magnitude.ToString("0.0").PadLeft(6) + "m  " + prefab + note);
                }
            }
            if (members.Count > 12)
            {
                Console.instance.Print("  ...and " + (members.Count - 12) + " nearer. Full list is in the log.");
            }
        }
    }
}

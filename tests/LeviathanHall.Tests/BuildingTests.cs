using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LeviathanHall.Tests
{
    /// <summary>
    /// Set-ups shared by hall tests: a willing leviathan with the player on its back, and a sea-foundation hall on it.
    /// Positions are taken from where the leviathan actually lies, so they hold wherever the summon puts it.
    /// </summary>
    internal static class HallSetup
    {
        /// <summary>The leviathan of the world (the first found), or null.</summary>
        internal static Leviathan Leviathan() => Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None).FirstOrDefault();

        /// <summary>A point on the top of the leviathan's back, dx to starboard and dz ahead of its middle (the stand-in's back is 10 m wide, 30 m long).</summary>
        internal static Vector3 Back(Leviathan lev, float dx, float dz) => lev.transform.position + new Vector3(dx, 6.5f, dz);

        /// <summary>"x y z" for host lines.</summary>
        internal static string At(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###}", p.x, p.y, p.z);

        /// <summary>A fresh world; `lh_summon willing` (anchored, with a hall id); the player stands on its back
        /// (2 m to port, 8 m aft of the middle, clear of the growth on it) carrying a hammer, an axe, 50 wood and 50 stone.
        /// <paramref name="output"/> holds what the summon printed.</summary>
        internal static Leviathan Willing(out string output)
        {
            World.Fresh();
            output = World.Run("lh_summon willing");
            Leviathan lev = Leviathan();
            World.Run(Goto(Back(lev, -2f, -8f)), "give Hammer", "give AxeStone", "give Wood 50", "give Stone 50");
            return lev;
        }

        /// <summary>The host line that walks the player to (x, z) of the point, standing on whatever is there.</summary>
        internal static string Goto(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "goto {0:0.###} {1:0.###}", p.x, p.z);

        /// <summary><see cref="Willing"/>, then a sea foundation placed with the hammer on the back, 2 m to port and 12 m aft
        /// (centre at <see cref="Back"/>(lev, -2, -12)); it joins the hall. Returns the foundation's view.</summary>
        internal static ZNetView WithFoundation(out Leviathan lev)
        {
            lev = Willing(out _);
            World.Run("place LH_sea_foundation " + At(Back(lev, -2f, -12f)));
            return Members(lev).Single();
        }

        /// <summary>The hall id on the leviathan's record (LH_id); empty when it has none.</summary>
        internal static string HallId(Leviathan lev) => lev.m_nview.GetZDO().GetString("LH_id", "");

        /// <summary>The loaded objects tagged into the leviathan's hall (LH_host = its id).</summary>
        internal static List<ZNetView> Members(Leviathan lev)
        {
            string id = HallId(lev);
            return Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v.IsValid() && id.Length > 0 && v.GetZDO().GetString("LH_host", "") == id).ToList();
        }

        /// <summary>The loaded piece of this prefab nearest the point (within 1.5 m), or null.</summary>
        internal static Piece PieceAt(string prefab, Vector3 near) =>
            Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(p => Utils.GetPrefabName(p.gameObject) == prefab && Vector3.Distance(p.transform.position, near) < 1.5f)
                .OrderBy(p => Vector3.Distance(p.transform.position, near)).FirstOrDefault();

        /// <summary>The trace.log lines that mention this hall (its id's first 8 characters); other runs may share the file.</summary>
        internal static string[] Trace(Leviathan lev)
        {
            string id = HallId(lev);
            return id.Length < 8 ? new string[0] : TraceSince(0).Where(l => l.Contains(id.Substring(0, 8))).ToArray();
        }

        /// <summary>How long trace.log is now: a mark for <see cref="TraceSince"/>.</summary>
        internal static long TraceMark() => File.Exists(Blackbox.CurrentPath) ? new FileInfo(Blackbox.CurrentPath).Length : 0;

        /// <summary>The trace.log lines written after the mark.</summary>
        internal static string[] TraceSince(long mark)
        {
            string path = Blackbox.CurrentPath;
            if (path == null || !File.Exists(path)) return new string[0];
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            s.Position = System.Math.Min(mark, s.Length);
            return new StreamReader(s).ReadToEnd().Split('\n');
        }
    }

    public class BuildingTests
    {
        static string At(Vector3 p) => HallSetup.At(p);

        [Fact]
        public void SeaFoundationFromTheHammerPlacedInWaterOverTheLeviathanJoinsItsHall()
        {
            Leviathan lev = HallSetup.Willing(out string summon);
            Assert.Contains("forced willing", summon);
            // Swimming beside the hull, the foundation goes onto the water at its edge.
            Vector3 p = lev.transform.position;
            World.Run(HallSetup.Goto(p + new Vector3(6.5f, 0f, 0f)));
            Vector3 spot = new Vector3(p.x + 5.2f, 30f, p.z);
            Assert.Contains("Placed LH_sea_foundation.", World.Run("place LH_sea_foundation " + At(spot)));

            string id = HallSetup.HallId(lev);
            Assert.Equal(32, id.Length);
            ZDO zdo = HallSetup.PieceAt("LH_sea_foundation", spot).m_nview.GetZDO();
            Assert.Equal(id, zdo.GetString("LH_host", ""));
            Assert.True(Vector3.Distance(spot - p, zdo.GetVec3("LH_lpos", Vector3.zero)) < 0.01f);
            Assert.Equal(Quaternion.identity, zdo.GetQuaternion("LH_lrot", new Quaternion(0f, 0f, 0f, 0f)));
        }

        [Fact]
        public void PieceTouchingAHallPieceOrTheLeviathanJoins()
        {
            ZNetView foundation = HallSetup.WithFoundation(out Leviathan lev);
            string id = HallSetup.HallId(lev);
            // Beside the foundation, on the hull; then a second floor on top of the first.
            Vector3 beside = HallSetup.Back(lev, 0f, -12f);
            World.Run("place wood_floor " + At(beside));
            World.Run("place wood_floor " + At(beside + new Vector3(0f, 0.2f, 0f)));
            Assert.Equal(3, HallSetup.Members(lev).Count);
            Assert.Equal(id, foundation.GetZDO().GetString("LH_host", ""));
            Assert.Equal(id, HallSetup.PieceAt("wood_floor", beside + new Vector3(0f, 0.2f, 0f)).m_nview.GetZDO().GetString("LH_host", ""));
        }

        [Fact]
        public void PieceOnTheGroundOrTiedToItStaysLandAndIsTracedNearAHall()
        {
            // An anchored leviathan lying against the island's beach; the player on the beach.
            World.Fresh();
            World.Run("spawn Leviathan 0 30 140", "lh_anchor", "give Hammer", "give Wood 50", "goto 0 118");
            Leviathan lev = HallSetup.Leviathan();
            long mark = HallSetup.TraceMark();
            // A floor on the ground against the hull, then two floors stacked on it: the top one touches the
            // hull and, through the one below, the ground.
            string out1 = World.Run("place wood_floor 0 30.64 124", "place wood_floor 0 30.84 124", "place wood_floor 0 31.04 124");
            Assert.Equal(3, Lines(out1, "'wood_floor' did NOT join the hall — it is touching the ground."));
            Assert.Empty(HallSetup.Members(lev));
            Assert.Contains(HallSetup.TraceSince(mark), l => l.Contains("NOT JOINED 'wood_floor' (grounded) at (0.00, 31.04, 124.00)") && l.Contains("Leviathan"));
            // A floor on the beach far from any hall is refused without a word.
            string far = World.Run("goto 60 95", "place wood_floor 60 33 99");
            Assert.Contains("Placed wood_floor.", far);
            Assert.DoesNotContain("did NOT join", far);
        }

        static int Lines(string text, string what) => text.Split('\n').Count(l => l.Contains(what));

        [Fact]
        public void HallPiecesFoundationsAndPlantersKeepSupportOthersFallWithout()
        {
            World.Fresh();
            // High over the island, away from any leviathan: only what keeps its own support stays up.
            // One floor carries a hall's tag from the start (as one loaded from a hall's records would).
            Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), new Vector3(4f, 60f, 100f), Quaternion.identity)
                .GetComponent<ZNetView>().GetZDO().Set("LH_host", "some hall");
            World.Run("spawn wood_floor 0 60 100", "spawn LH_sea_foundation 8 60 100", "spawn LH_planter 12 60 100", "wait 1");
            Assert.Null(HallSetup.PieceAt("wood_floor", new Vector3(0f, 60f, 100f)));
            Assert.NotNull(HallSetup.PieceAt("wood_floor", new Vector3(4f, 60f, 100f)));
            Assert.NotNull(HallSetup.PieceAt("LH_sea_foundation", new Vector3(8f, 60f, 100f)));
            Assert.NotNull(HallSetup.PieceAt("LH_planter", new Vector3(12f, 60f, 100f)));
        }

        [Fact]
        public void FloorsOnAndBesideTheAnchoredLeviathanKeepTheirSupport()
        {
            Leviathan lev = HallSetup.Willing(out _);
            // The hull is no building piece, so the game's own calculation would leave both floors unsupported:
            // one built on the back (it joins the hall), one spawned in the air beside the hull (it joins nothing).
            Vector3 on = HallSetup.Back(lev, -2f, -12f), beside = lev.transform.position + new Vector3(9f, 3f, 0f);
            World.Run("place wood_floor " + At(on), "spawn wood_floor " + At(beside), "wait 1.5");
            Piece floor = HallSetup.PieceAt("wood_floor", on);
            Assert.Single(HallSetup.Members(lev));
            Assert.Equal(floor.GetComponent<WearNTear>().GetMaxSupport(), floor.GetComponent<WearNTear>().m_support);
            Assert.NotNull(HallSetup.PieceAt("wood_floor", beside));
        }

        [Fact]
        public void AdoptTagsWhatTouchesTheSettledLeviathanAndResetRederives()
        {
            World.Fresh();
            World.Run("lh_summon");
            Leviathan lev = HallSetup.Leviathan();
            World.Run(HallSetup.Goto(HallSetup.Back(lev, -2f, -8f)));
            Assert.Contains("That leviathan has not settled.", World.Run("lh_adopt"));
            World.Run("lh_anchor");
            // Built before the hall knew of them: a foundation on the back and a floor against it.
            Vector3 f = HallSetup.Back(lev, -2f, -12f), w = HallSetup.Back(lev, 0f, -12f);
            World.Run("spawn LH_sea_foundation " + At(f), "spawn wood_floor " + At(w));
            string adopt = World.Run("lh_adopt");
            Assert.Contains("2 piece(s) joined just now</color>; 2 in all travel with this leviathan.", adopt);
            Assert.Equal(2, HallSetup.Members(lev).Count);
            Assert.Contains(HallSetup.Trace(lev), l => l.Contains("piece(s) joined late") && l.Contains("wood_floor at") && l.Contains("LH_sea_foundation at"));
            Assert.Contains("Nothing new. All 2 piece(s) here already travel with this leviathan.", World.Run("lh_adopt"));
            string reset = World.Run("lh_adopt reset");
            Assert.Contains("Cleared 2 existing member(s) before re-deriving.", reset);
            Assert.Contains("2 piece(s) joined just now", reset);
        }

        [Fact]
        public void AdoptWithNothingAttachedSaysHowAHallStartsAndRefusesAReset()
        {
            HallSetup.Willing(out _);
            Assert.Contains("Nothing attached — a hall starts with a sea foundation", World.Run("lh_adopt"));
            Assert.Contains("Reset refused", World.Run("lh_adopt reset"));
        }

        [Fact]
        public void CheckGivesTheServersAndTheLocalViewOrRefusesAHalllessLeviathan()
        {
            World.Fresh();
            World.Run("lh_summon");
            Leviathan lev = HallSetup.Leviathan();
            Assert.Contains("That leviathan has no hall.", World.Run("lh_check"));
            World.Run("lh_anchor", HallSetup.Goto(HallSetup.Back(lev, -2f, -8f)), "give Hammer", "give Wood 5");
            World.Run("place LH_sea_foundation " + At(HallSetup.Back(lev, -2f, -12f)));
            string check = World.Run("lh_check");
            Assert.Matches(@"SERVER: hall at \(.*\) — 1 member\(s\)", check);
            Assert.Contains("LOCAL:  1 known, 1 built, 0 stray record(s), 0 drawn adrift.", check);
            Assert.True(check.IndexOf("SERVER:") < check.IndexOf("LOCAL:"));
        }

        [Fact]
        public void MemberMovedOutOfPlaceIsPutBackAndLogged()
        {
            ZNetView foundation = HallSetup.WithFoundation(out Leviathan lev);
            ZDO zdo = foundation.GetZDO();
            Vector3 home = zdo.GetPosition();
            zdo.SetPosition(home + new Vector3(3f, 0f, 0f));
            string log = World.Run("wait 6");
            Assert.Contains("'LH_sea_foundation' was 3.0m from where it belongs — putting it back.", log);
            Assert.True(Vector3.Distance(home, zdo.GetPosition()) < 0.01f);
            Assert.True(Vector3.Distance(home, foundation.transform.position) < 0.01f);
        }

        [Fact]
        public void BuildingLogWritesHammerBrokeAndLedgerLines()
        {
            HallSetup.WithFoundation(out Leviathan lev);
            Vector3 a = HallSetup.Back(lev, 0f, -12f), b = HallSetup.Back(lev, -2f, -10f);
            World.Run("place wood_floor " + At(a), "place wood_floor " + At(b));
            World.Run("aim " + At(a + new Vector3(0f, 0.2f, 0f)), "remove");
            World.Run("equip AxeStone", "aim " + At(b + new Vector3(0f, 0.2f, 0f)));
            for (int i = 0; i < 14 && HallSetup.PieceAt("wood_floor", b) != null; i++) World.Run("hit");
            // The first sweep comes 45 s after the world started.
            for (int i = 0; i < 12 && !HallSetup.Trace(lev).Any(l => l.Contains("LEDGER ")); i++) World.Run("wait 5");
            string[] trace = HallSetup.Trace(lev);
            Assert.Contains(trace, l => l.Contains("HAMMER ") && l.Contains(": took down 'wood_floor' home (0.0, 6.5, -12.0), built by Player"));
            Assert.Contains(trace, l => l.Contains("BROKE ") && l.Contains("'wood_floor' home (-2.0, 6.5, -10.0)") && l.Contains("was destroyed without a hammer"));
            Assert.Equal(2, trace.Count(l => l.Contains("GONE ") && l.Contains("- 'wood_floor'")));
            Assert.Contains(trace, l => l.Contains("LEDGER ") && l.Contains(": 1 piece(s) on the register"));
        }
    }
}

/*
 * Tests the diagnostic console commands by running them through World.Run and matching their
 * printed text and the report files they write. Hall builds the three-foundation hall shared by
 * the lh_holes and lh_probe tests, and Aft picks the member furthest aft from it. FileNamed pulls
 * a report's path out of the printed output and returns the file's text; Count counts pattern
 * matches line by line. The catalogue test sets the static ZNetScene.instance to null and restores
 * it in a finally block so that later tests still find the scene.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LeviathanHall.Tests
{
    /// <summary>lh_dump, lh_catalogue, lh_holes and lh_probe.</summary>
    public class DiagnosticsTests
    {
        /// <summary>A willing leviathan off the shore with three foundations on its back, 2 m to either side 5 m aft of its middle
        /// and one 9 m aft (homes 8.4, 8.4 and 11.1 m out), the player on it; the leviathan.</summary>
        static Leviathan Hall()
        {
            World.Fresh();
            // The willing summon gives the leviathan a hall id, so the foundations placed below
            // join it.
            World.Run("lh_summon willing");
            Leviathan lev = HallSetup.Leviathan();
            // The player stands on the back 5 m aft, holding the hammer, before the three
            // foundations are placed around that spot.
            World.Run(HallSetup.Goto(HallSetup.Back(lev, 0f, -5f)), "give Stone 50", "give Wood 50", "give Hammer", "equip Hammer",
                "place LH_sea_foundation " + HallSetup.At(HallSetup.Back(lev, 2f, -5f)), "place LH_sea_foundation " + HallSetup.At(HallSetup.Back(lev, -2f, -5f)),
                "place LH_sea_foundation " + HallSetup.At(HallSetup.Back(lev, 0f, -9f)));
            return lev;
        }

        /// <summary>The aft-most member: the one 9 m aft.</summary>
        static WearNTear Aft() => Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).OrderBy(w => w.transform.position.z).First();

        static string FileNamed(string output, string kind)
        {
            // Matches the non-space run ending in the kind, a dash, eight digits, a dash, six
            // digits and ".txt", such as a census file's name.
            Match m = Regex.Match(output, @"(\S*" + kind + @"-\d{8}-\d{6}\.txt)");
            Assert.True(m.Success, "no " + kind + " file named in:\n" + output);
            // The named file must exist before it is read; the assertion message is the path.
            Assert.True(File.Exists(m.Value), m.Value);
            return File.ReadAllText(m.Value);
        }

        /// <summary>
        /// Two decimals in the invariant culture, as the reports print positions: (1.5, 2, 3) gives
        /// "(1.50, 2.00, 3.00)".
        /// </summary>
        static string V(Vector3 v) => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        /// <summary>
        /// Multiline makes ^ match at the start of each line, so "^prefab '" counts the lines that
        /// begin with it.
        /// </summary>
        static int Count(string output, string pattern) => Regex.Matches(output, pattern, RegexOptions.Multiline).Count;

        [Fact]
        public void DumpShowsAScreenfulAndLogsTheRest()
        {
            World.Fresh();
            // The number of prefabs is taken before the dump so the logged lines can be checked
            // against it.
            int prefabs = ZNetScene.instance.m_prefabs.Count;
            string out1 = World.Run("lh_dump prefab");
            // The screen lists 25 prefabs at most, followed by a note that the rest are in the
            // log.
            Assert.Equal(25, Count(out1, "^prefab '"));
            Assert.Contains("… more in the log.", out1);
            // Each prefab, including the ones shown on screen, is also logged as an Info line, and
            // those log lines appear in the same output.
            Assert.Equal(prefabs, Count(out1, @"^\[Info.*lh_dump: prefab '"));
            // Each run starts its own screenful.
            Assert.Equal(25, Count(World.Run("lh_dump prefab"), "^prefab '"));

            // Without a filter, the material dump refuses rather than listing every material.
            Assert.Contains("Give a filter — there are thousands.", World.Run("lh_dump material"));
            Assert.Contains("clutter 'grass' instanced=True InstanceRenderer mesh=grass mat=grass", World.Run("lh_dump clutter"));
            Assert.Contains("lh_dump clutter | shader | piece | prefab | item | material | effectarea | growth | shield", World.Run("lh_dump"));
        }

        [Fact]
        public void DumpFiltersOnPrefabOrDisplayName()
        {
            World.Fresh();
            // "dirt" is only in the planter's display name, "carrot" in both kinds of name.
            string pieces = World.Run("lh_dump piece DIRT");
            // The filter ignores case: "DIRT" matches only the planter, and only through its
            // display name "Dirt block".
            Assert.Equal(1, Count(pieces, "^piece '"));
            Assert.Contains("piece 'LH_planter' — \"Dirt block\"", pieces);
            string items = World.Run("lh_dump item carrot");
            // Both carrot items are listed, seeds first; TrimEnd removes a trailing carriage
            // return so CRLF output still matches.
            Assert.Equal(new[] { "item 'CarrotSeeds' — \"Carrot seeds\" (Material)", "item 'Carrot' — \"Carrot\" (Consumable)" },
                items.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("item '")).ToArray());
            Assert.Contains("material 'grass' shader 'Standard'", World.Run("lh_dump material GRASS"));
        }

        [Fact]
        public void DumpDescribesWhatStandsAroundThePlayer()
        {
            World.Fresh();
            // Nothing has been spawned yet, so both dumps report what they lack.
            Assert.Contains("No dirt block loaded nearby — stand next to one.", World.Run("lh_dump shader"));
            Assert.Contains("No leviathan within 200m.", World.Run("lh_dump growth"));

            // The planter's shader: colours and textures only, not the gloss range.
            string shader = World.Run("spawn LH_planter 0 33.3 124", "lh_dump shader");
            Assert.Contains("'new' material 'stone_floor_2x2_mat (Instance)' shader 'Standard'", shader);
            Assert.Contains("    Color _Color", shader);
            Assert.Contains("    Texture _MainTex", shader);
            // The planter's gloss range is not listed, though its colour and texture are.
            Assert.DoesNotContain("_Glossiness", shader);

            // A torch whose fire sits where the player stands.
            string areas = World.Run("spawn piece_groundtorch_wood 0 31.7 120", "lh_dump effectarea");
            // The torch stands at 31.7 while the player is at 33.3, and its burning area still
            // contains the player.
            Assert.Contains("1 burning area(s) registered; you are at (0.00, 33.30, 120.00).", areas);
            Assert.Contains("contains you: True", areas);

            // A generator whose dome has drifted 3 m off it, with no fuel.
            var gen = new GameObject("shield_test");
            gen.transform.position = new Vector3(5f, 33.3f, 120f);
            var dome = new GameObject("dome");
            dome.transform.position = new Vector3(5f, 33.3f, 123f);
            gen.AddComponent<ShieldGenerator>().m_shieldDome = dome;
            string shields = World.Run("lh_dump shield");
            Assert.Contains("1 shield generator(s) loaded.", shields);
            Assert.Contains("drift 3.0m (THE BUBBLE IS NOT ON ITS GENERATOR)", shields);
            Assert.Contains("parent='NONE — it is a root object'", shields);
            Assert.Contains("The game says you are NOT inside a shield.", shields);

            // The walk to 0 180 brings the leviathan within the 200 m reach of the growth dump.
            World.Run("lh_summon willing", "goto 0 180");
            string growth = World.Run("lh_dump growth");
            Assert.Contains("4 piece(s) of growth matched; 0 already cleared.", growth);
            Assert.Contains("  child 'rock_back'", growth);
        }

        [Fact]
        public void CatalogueWritesTheGameToAFile()
        {
            World.Fresh();
            string output = World.Run("lh_catalogue");
            // The pattern is anchored per line and allows a trailing carriage return, so the path
            // is captured on either line ending.
            Match m = Regex.Match(output, @"^Catalogue written to (.*LeviathanHall-catalogue\.txt)\r?$", RegexOptions.Multiline);
            Assert.True(m.Success, output);
            // The catalogue is written into BepInEx's config folder.
            Assert.Equal(Path.Combine(BepInEx.Paths.ConfigPath, "LeviathanHall-catalogue.txt"), m.Groups[1].Value);
            string text = File.ReadAllText(m.Groups[1].Value);
            foreach (string section in new[] { "PREFABS", "BY COMPONENT", "ITEMS", "PIECES", "CLUTTER", "SHADERS" })
                Assert.Contains("================ " + section + " ================", text);
            // Carriage returns are removed so the block's newline check holds on either line
            // ending.
            Assert.Contains("-- EffectArea (1) --\n  piece_groundtorch_wood\n", text.Replace("\r", ""));
            Assert.Contains("LH_planter  \"Dirt block\"", text);
            Assert.Contains("grass  instanced=True  biome=Meadows  InstanceRenderer mesh=grass material=grass", text);
            Assert.Contains("  Texture _MainTex", text);

            ZNetScene scene = ZNetScene.instance;
            try
            {
                // With no scene, writing fails and the command reports why.
                ZNetScene.instance = null;
                Assert.Contains("Could not write the catalogue: No ZNetScene — load a world first.", World.Run("lh_catalogue"));
            }
            finally { ZNetScene.instance = scene; }
        }

        [Fact]
        public void HolesAndProbeSayWhenThereIsNothingToLookAt()
        {
            World.Fresh();
            // The holes census finds no leviathan in a fresh world.
            Assert.Contains("No leviathan within 300m.", World.Run("lh_holes"));
            Assert.Contains("The ray hit nothing within 600m.", World.Run("aim 0 200 120", "lh_probe"));
            // The island's ground has no record: its hit is listed, and nothing is described.
            string ground = World.Run("aim 0 30 125", "lh_probe");
            // The terrain hit is listed with its distance, but the ground has no record, so
            // nothing networked is described.
            Assert.Contains("m  ground  collider 'ground' layer terrain", ground);
            Assert.Contains("Nothing networked along that ray.", ground);
            // The summoned leviathan has no members yet, so the census has nothing to examine.
            Assert.Contains("That hall is not here, or none of it is loaded.", World.Run("lh_summon willing", "lh_holes"));
        }

        [Fact]
        public void HolesCensusCountsAndWritesUpTheHall()
        {
            Hall();
            // One member with no look switched on.
            WearNTear blank = Aft();
            // Switching off the member's new look leaves it drawn with no look, which the census
            // counts as blank.
            blank.m_new.SetActive(false);
            string output = World.Run("lh_holes");
            Assert.Contains("3 examined: 0 STALE RECORD(S) on this machine, 0 object(s) off the record they have.", output);
            Assert.Contains("3 in view: 0 undrawn, 0 displaced, 1 blank, 0 with no object.", output);
            Assert.Contains("'lh_holes fix' tries each remedy in turn and says which one worked.", output);
            string census = FileNamed(output, "census");
            Assert.Contains("members examined      3", census);
            Assert.Contains("--- LH_sea_foundation  [BLANK] ---", census);
            // The other two foundations are listed as ok.
            Assert.Equal(2, Count(census, @"^\s+\d+ ok\s+LH_sea_foundation"));
        }

        [Fact]
        public void HolesFixClimbsTheLadderUntilTheMemberIsDrawn()
        {
            Hall();
            WearNTear blank = Aft();
            blank.m_new.SetActive(false);
            // The fix output is read together with a 1.5 s wait, after which the look must be
            // active again.
            string output = World.Run("lh_holes fix", "wait 1.5");
            Assert.Contains("1 piece(s) to treat.", output);
            Assert.Contains("  1. look re-applied (new / worn / broken): closed 1 of 1", output);
            Assert.Contains("All closed.", output);
            Assert.True(blank.m_new.activeSelf);
            Assert.Contains("1. look re-applied (new / worn / broken): closed 1 of 1", FileNamed(output, "ladder"));
            // A second fix finds nothing undrawn among the three members.
            Assert.Contains("Nothing in view is undrawn (3 examined).", World.Run("lh_holes fix"));
        }

        [Fact]
        public void HolesPruneListsMembersPastTheLineAndDestroysThemWhenTold()
        {
            Hall();
            // Without a number the line is ten metres past the 95th percentile, but never under 30.
            string plain = World.Run("lh_holes prune");
            // The furthest home is at 11.1 m, so the line would be 11.1 + 10 = 21.1 m; that is
            // below 30, so 30 is used.
            Assert.Contains("3 member(s) with a recorded home. 95% of them sit within 11.1m; the furthest is 11.1m.", plain);
            Assert.Contains("Treating anything beyond 30.0m as broken — pass a distance", plain);
            Assert.Contains("Nothing is beyond that.", plain);

            // A 10 m line puts only the foundation 9 m aft past it, since its home is 11.1 m out.
            string listed = World.Run("lh_holes prune 10");
            Assert.Contains("Treating anything beyond 10.0m as broken (your number).", listed);
            Assert.Contains("1 member(s) are past it — unrecoverable.", listed);
            Assert.Contains("  LH_sea_foundation believes home is 11.1m away", listed);
            Assert.Contains("'lh_holes prune 10 yes' would use a tighter line instead.", listed);
            // Listing alone destroys nothing; all three members are still loaded.
            Assert.Equal(3, Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Length);

            // Adding "yes" destroys the one member past the line, leaving two for the census.
            Assert.Contains("Destroyed 1.", World.Run("lh_holes prune 10 yes"));
            Assert.Equal(2, Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Length);
            Assert.Contains("2 examined:", World.Run("lh_holes"));
        }

        [Fact]
        public void ProbeDescribesTheAimedMemberAndTestLiftsIt()
        {
            // The aimed member is the starboard foundation 5 m aft, where the player stands.
            Vector3 at = HallSetup.Back(Hall(), 2f, -5f);
            // Aiming 0.2 m above the foundation's point makes it the first thing the ray hits.
            string output = World.Run("aim " + HallSetup.At(at + new Vector3(0f, 0.2f, 0f)), "lh_probe");
            // The ray starts inside the player, who is not reported.
            Assert.DoesNotContain("Player", output);
            Assert.Matches(@"1\.9m  LH_sea_foundation \[hall member\]  collider 'LH_sea_foundation\(Clone\)' layer piece", output);
            Assert.Contains("[the leviathan]", output);
            Assert.Contains("FIRST THING HIT: LH_sea_foundation — ok. live renderers 1, actually drawn 1", output);
            // The probe file records where the member stands, which is the same point it was
            // placed at.
            Assert.Contains("stands " + V(at), FileNamed(output, "probe"));

            // The experiment's outcome is read from a run that includes a 7 s wait after the test
            // starts.
            string test = World.Run("lh_probe test", "wait 7");
            Assert.Contains("EXPERIMENT: lifting this LH_sea_foundation three metres by its transform only.", test);
            string experiment = FileNamed(test, "experiment");
            Assert.Contains("EXPERIMENT on LH_sea_foundation at " + V(at), experiment);
            Assert.Contains("  VERDICT: The picture followed the object at once.", experiment);
        }
    }
}

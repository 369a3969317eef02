/*
 * Tests that drive a scripted host with typed command lines through World.Run, then inspect the
 * Leviathan objects in the scene and the ZDO records behind them. Every test starts with
 * World.Fresh, so it begins from a new world while the mod stays loaded across tests. Only() finds
 * the one leviathan. At and Aim build the goto and aim lines that place and point the player. With
 * changes a shared config entry for a single run and always restores it. Assertions read both the
 * printed output and stored keys such as LH_anchored, LH_decided and Growth.ClearedKey.
 */
using System;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace LeviathanHall.Tests
{
    /// <summary>Summoning, anchoring and taming leviathans, the willing roll, holding them still, growth on the back.</summary>
    public class LeviathanTests
    {
        /// <summary>
        /// Single throws on zero or on more than one match, so this helper works only while exactly
        /// one leviathan exists; the growth test picks its second one by excluding the first.
        /// </summary>
        static Leviathan Only() => UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None).Single();
        static ZDO Zdo(Leviathan lev) => lev.m_nview.GetZDO();
        /// <summary>
        /// Invariant formatting keeps a '.' decimal separator whatever the machine's culture;
        /// "0.##" keeps at most two decimals and the heading rounds to a whole number, so
        /// At(3.456f, -2f) gives "goto 3.46 -2 0".
        /// </summary>
        static string At(float x, float z, float heading = 0f) => FormattableString.Invariant($"goto {x:0.##} {z:0.##} {heading:0}");
        static string Aim(Vector3 p) => FormattableString.Invariant($"aim {p.x:0.##} {p.y:0.##} {p.z:0.##}");
        /// <summary>Stands on the leviathan's back, two metres short of its middle, and aims at the hide before it.</summary>
        static string[] StandAndAimAtHide(Leviathan lev)
        {
            Vector3 p = lev.transform.position;
            // For a leviathan at (10, 5, 50) this yields "goto 10 48 0" and "aim 10 5 46"; goto
            // takes only x and z, while the aim point keeps the leviathan's own height.
            return new[] { At(p.x, p.z - 2f), Aim(new Vector3(p.x, p.y, p.z - 4f)) };
        }
        /// <summary>
        /// The value is swapped in, and the finally block puts the old one back even when run
        /// throws or an assertion fails, so the setting never carries into later tests that share
        /// the loaded plugin; nested calls restore in reverse order.
        /// </summary>
        static T With<T, V>(BepInEx.Configuration.ConfigEntry<V> entry, V value, Func<T> run)
        {
            V old = entry.Value;
            entry.Value = value;
            try { return run(); } finally { entry.Value = old; }
        }

        [Fact]
        public void SummonWillingSurfacesAnAnchoredLeviathanInDeepWaterAhead()
        {
            World.Fresh();
            string output = World.Run("lh_summon willing");
            // The distance and depth are matched as any numbers, because where the leviathan
            // surfaces is not fixed by the test.
            Assert.Matches(@"Leviathan surfaced \d+m away in [\d.]+m of water, forced willing — it will stay\.", output);
            Leviathan lev = Only();
            Vector3 p = lev.transform.position;
            // One metre of slack below the configured minimum distance allows for where along the
            // axis the leviathan actually lands.
            Assert.True(p.z > Host.Shore.z + Plugin.MinDistance.Value - 1f, "ahead of the player, who faces the sea");
            Assert.True(Ocean.DepthAt(p) >= Plugin.MinDepth.Value);
            ZDO zdo = Zdo(lev);
            Assert.True(zdo.GetBool("LH_anchored"));
            Assert.True(zdo.GetBool("LH_decided"));
            // A willing summon stores an anchor flag, a decided flag and a non-empty id on the
            // record.
            Assert.False(string.IsNullOrEmpty(zdo.GetString("LH_id")));
        }

        [Fact]
        public void SummonPlainLeavesTheRollOpenAndRefusesInland()
        {
            World.Fresh();
            Assert.Contains(". Mine it and see whether it minds.", World.Run("lh_summon"));
            Assert.False(Zdo(Only()).GetBool("LH_decided"));

            // Moving to 0,0 puts the player inland, so this second summon must be refused; the
            // Single check then shows the first leviathan is still the only one.
            string inland = World.Run("goto 0 0", "lh_summon");
            Assert.Contains("<color=orange>Too far inland — call it from the coast.</color>", inland);
            Assert.Single(UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None));
        }

        [Fact]
        public void AnchorReleaseAndTameTheNearestLeviathan()
        {
            World.Fresh();
            World.Run("lh_summon");
            Leviathan lev = Only();
            Assert.Contains("Leviathan anchored — it will not leave.", World.Run("lh_anchor"));
            Assert.True(LeviathanAnchor.IsAnchored(lev));
            Assert.Contains("Leviathan released.", World.Run("lh_anchor off"));
            Assert.False(LeviathanAnchor.IsAnchored(lev));

            Vector3 p = lev.transform.position;
            // lh_tame needs the player close, so the goto first puts them at the leviathan's
            // middle; taming then leaves it anchored again after the release.
            Assert.Contains("It settles, and stops riding the swell.", World.Run(At(p.x, p.z), "lh_tame"));
            Assert.True(LeviathanAnchor.IsAnchored(lev));
        }

        [Fact]
        public void AnchorAndTameRefuseWithNoneNearOrAlreadySettled()
        {
            World.Fresh();
            // Runs before any summon, so the search finds nothing within its 200m range.
            Assert.Contains("No leviathan within 200m.", World.Run("lh_anchor"));
            World.Run("lh_summon willing");
            // From the shore it is beyond lh_tame's 60m reach, though within lh_anchor's 200m.
            Assert.Contains("<color=orange>No leviathan within 60m — stand on its back first.", World.Run("lh_tame"));
            Vector3 p = Only().transform.position;
            Assert.Contains("That one has already settled.", World.Run(At(p.x, p.z), "lh_tame"));
        }

        [Fact]
        public void MiningAWillingLeviathanSettlesItAndItKeepsItsMind()
        {
            World.Fresh();
            World.Run("lh_summon");
            Leviathan lev = Only();
            string[] mine = StandAndAimAtHide(lev).Append("hit").ToArray();
            // A 100 chance forces the roll to come out willing.
            string output = With(Plugin.WillingChance, 100, () => World.Run(mine));
            Assert.Contains("decided: WILLING — it stays.", output);
            Assert.Contains("[HUD] The leviathan shudders beneath you... and settles.", output);
            Assert.True(LeviathanAnchor.IsAnchored(lev));

            // Mined again where no roll would keep it: the stored answer stands and it does not dive.
            float y = lev.transform.position.y;
            // With the chance at 0, a fresh roll would come out unwilling; no "decided" line shows
            // that the stored answer was reused, and the unchanged height after a one-second wait
            // shows it did not dive.
            output = With(Plugin.WillingChance, 0, () => World.Run(mine.Append("wait 1").ToArray()));
            Assert.DoesNotContain("decided", output);
            Assert.Equal(y, lev.transform.position.y);
        }

        [Fact]
        public void MiningAnUnwillingLeviathanSendsItAwayUnlessTheDevSwitchHoldsIt()
        {
            World.Fresh();
            World.Run("lh_summon");
            Leviathan lev = Only();
            string[] mine = StandAndAimAtHide(lev).Append("hit").ToArray();

            // The dev switch holds it whatever the roll would say, and leaves the roll undecided.
            float y = lev.transform.position.y;
            // The outer With sets AnchorAll and the inner one sets the chance, so both are
            // restored on the way out, the chance first.
            With(Plugin.AnchorAll, true, () => With(Plugin.WillingChance, 0, () => World.Run(mine.Append("wait 1").ToArray())));
            Assert.True(lev.transform.position.y > y - 1f, "it did not dive");
            Assert.False(Zdo(lev).GetBool("LH_decided"));

            // Five seconds gives the unwilling leviathan time to dive and be removed.
            string output = With(Plugin.WillingChance, 0, () => World.Run(mine.Append("wait 5").ToArray()));
            Assert.Contains("decided: unwilling — it leaves.", output);
            Assert.DoesNotContain("[HUD] The leviathan shudders", output);
            // Unity's overloaded == reports a destroyed object as null, which is how its removal
            // is checked here.
            Assert.True(lev == null, "an unwilling one dives and is gone");
        }

        [Fact]
        public void AnAnchoredLeviathanIsHeldStill()
        {
            World.Fresh();
            World.Run("lh_summon");
            Leviathan lev = Only();
            float before = lev.transform.position.y;
            World.Run("wait 0.5");
            // Half a second of swell is enough to change the height of an unanchored leviathan.
            Assert.NotEqual(before, lev.transform.position.y); // an unanchored one rides the swell

            World.Run("lh_anchor");
            Vector3 held = lev.transform.position;
            World.Run("wait 1");
            Assert.Equal(held, lev.transform.position);
            Assert.True(lev.m_body.isKinematic);
            Assert.False(lev.m_alignToWaterLevel);
            // Anchoring makes the body kinematic, turns off alignment to the water level and sets
            // the wave scale to zero, so nothing moves it.
            Assert.Equal(0f, lev.m_waveScale);
        }

        [Fact]
        public void GrowthOnAnAnchoredBackIsChoppedDownForGood()
        {
            World.Fresh();
            World.Run("lh_summon willing");
            Leviathan lev = Only();
            // The expected names are compared in list order, so Growth.Trees is expected to return
            // them in this sequence.
            Assert.Equal(new[] { "Bush_a", "Pine_Small", "Pine_Small (1)", "tree_stub" }, Growth.Trees(lev).Select(t => t.name));
            Assert.All(Growth.Trees(lev), t => Assert.NotNull(t.GetComponent<ClearableTree>()));

            // The second willing leviathan is summoned from 120m east, facing east.
            World.Run("goto 120 0 90", "lh_summon willing");
            Leviathan second = UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None).Single(l => l != lev);
            foreach (Leviathan each in new[] { lev, second }) // each settled leviathan's growth, not only the first's
            {
                GameObject pine = Growth.Trees(each)[1];
                Vector3 p = pine.transform.position;
                // Stands two metres west of the pine, facing east, and aims 1.5 metres above its
                // base, so the hover and the hits land on that tree.
                string hover = World.Run(At(p.x - 2f, p.z, 90f), Aim(p + Vector3.up * 1.5f), "hover");
                Assert.Contains("Growth on the leviathan's back", hover);
                World.Run(Enumerable.Repeat("hit", 8).ToArray()); // 80 health; bare fists strike for 10
                // The cleared record stores the pine's index in Growth.Trees, which is 1.
                Assert.Equal("1", Zdo(each).GetString(Growth.ClearedKey));
                Assert.False(pine.activeSelf);
            }
        }

        [Fact]
        public void GrowthKeepsClearedIndicesHiddenAndCountsOnlyTheOutermostMatch()
        {
            World.Fresh();
            World.Run("lh_summon willing");
            Leviathan lev = Only();
            GameObject pine = Growth.Trees(lev)[1];
            new GameObject("fir_twig").transform.SetParent(pine.transform, false); // inside a match: part of it
            // Writes a cleared list with a repeated 3 and a non-number x; after a second's wait,
            // indices 0 and 3 are hidden, and the twig inside the pine adds no fifth tree.
            Zdo(lev).Set(Growth.ClearedKey, "3,x,0,3");
            World.Run("wait 1");

            Assert.Equal(4, Growth.Trees(lev).Count);
            Assert.Equal(new[] { false, true, true, false }, Growth.Trees(lev).Select(t => t.activeSelf));

            Vector3 p = pine.transform.position;
            World.Run(new[] { At(p.x - 2f, p.z, 90f), Aim(p + Vector3.up * 1.5f) }.Concat(Enumerable.Repeat("hit", 8)).ToArray());
            // Chopping the pine (index 1) rewrites the list as "0,1,3": x is dropped, the repeat
            // is merged and the indices are in order.
            Assert.Equal("0,1,3", Zdo(lev).GetString(Growth.ClearedKey));
        }
    }
}

/*
 * Tests the gangway that lh_bridge and the horn menu lay from a hall on an anchored leviathan to
 * the island's shore, and take down again. Each test builds a fresh world with one foundation on
 * the leviathan, runs host lines through World.Run, and checks the printed replies. It then reads
 * the gangway back from ZDOMan's records by their LH_bridge tag to check how many pieces there are
 * and where they lie. Tests that change Plugin settings put the old values back in finally blocks,
 * because those settings outlast a single test.
 */
using System.Collections.Generic;
using System.Linq;
using LeviathanHall;
using UnityEngine;
using Xunit;

namespace LeviathanHall.Tests
{
    /// <summary>The gangway from a hall on an anchored leviathan to the island's shore.</summary>
    public class BridgeTests
    {
        /// <summary>A fresh world with an anchored leviathan off the shore and one sea foundation on its back; its hall id.</summary>
        static string MakeHall()
        {
            World.Fresh();
            // The willing summon leaves the leviathan anchored with a hall id, which Build reads
            // back after laying the foundation.
            World.Run("lh_summon willing");
            return Build();
        }

        /// <summary>Lays one sea foundation on the summoned leviathan's back; its hall id.</summary>
        static string Build()
        {
            // Single throws unless exactly one leviathan is loaded, so Build only works in a world
            // with one summon.
            Leviathan lev = UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None).Single();
            // The player is walked onto the middle of the back before the foundation is placed 4 m
            // aft of it.
            World.Run("give Hammer", "give Stone 10", "give Wood 10", HallSetup.Goto(HallSetup.Back(lev, 0f, 0f)),
                "place LH_sea_foundation " + HallSetup.At(HallSetup.Back(lev, 0f, -4f)));
            return Hall.GetId(lev.m_nview.GetZDO());
        }

        /// <summary>The gangway's records, by prefab name.</summary>
        static Dictionary<string, List<ZDO>> Gangway(string hallId)
        {
            var names = new[] { "wood_floor", "wood_pole2", "piece_groundtorch_wood", "wood_roof" };
            // Only records carrying a non-empty LH_bridge tag count as gangway pieces, whatever
            // their prefab.
            var all = ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetString("LH_bridge", "") != "").ToList();
            // Every tagged record must name this hall, so a gangway left by another hall fails the
            // test here.
            Assert.All(all, z => Assert.Equal(hallId, z.GetString("LH_bridge", "")));
            // Each listed name maps to a list, possibly empty, matched by the name's stable hash,
            // so g["wood_roof"] never throws; prefabs outside the four names are dropped.
            return names.ToDictionary(n => n, n => all.Where(z => z.GetPrefab() == n.GetStableHashCode()).ToList());
        }

        /// <summary>
        /// Zero means the gangway has been taken down completely.
        /// </summary>
        static int Pieces(string hallId) => Gangway(hallId).Values.Sum(l => l.Count);

        [Fact]
        public void BridgeLaysAGangwayToTheShoreAndTakesItDown()
        {
            string id = MakeHall();
            Assert.Contains("A gangway reaches to the shore.", World.Run("lh_bridge"));
            var g = Gangway(id);
            // The hall lies at higher z than the shore, so after sorting by descending z, deck[0]
            // is the tile at the hall's edge and the last tile is ashore.
            List<Vector3> deck = g["wood_floor"].Select(z => z.GetPosition()).OrderByDescending(p => p.z).ToList();
            int n = deck.Count;
            Assert.True(n > 1);
            Assert.True(deck[0].z < 181f && deck[0].z > 177f, "the first tile joins the hall's edge");
            // The test treats ground higher than 30 as land, so the last tile must be on land and
            // the one before it must not.
            Assert.True(Ocean.GroundAt(deck[n - 1].x, deck[n - 1].z) > 30f, "the last tile is on land");
            Assert.True(Ocean.GroundAt(deck[n - 2].x, deck[n - 2].z) < 30f, "no further than the shore");
            // Defaults: a station (two uprights, two torches) every 2 tiles; 3 open tiles at each end.
            int stations = (n + 1) / 2;
            // For example, 7 tiles give (7 + 1) / 2 = 4 stations at tiles 0, 2, 4 and 6, so 8
            // uprights and 8 torches.
            Assert.Equal(2 * stations, g["wood_pole2"].Count);
            Assert.Equal(2 * stations, g["piece_groundtorch_wood"].Count);
            // With 3 open tiles at each end, 7 tiles leave 7 - 6 = 1 roofed tile, deck[3], which
            // is also deck[n - 4].
            Assert.Equal(n - 6, g["wood_roof"].Count);
            float roofFrom = g["wood_roof"].Max(z => z.GetPosition().z), roofTo = g["wood_roof"].Min(z => z.GetPosition().z);
            Assert.Equal(deck[3].z, roofFrom, 0.1f);
            Assert.Equal(deck[n - 4].z, roofTo, 0.1f);
            // Gangway pieces never carry LH_host, so they do not join the hall and do not travel
            // with it.
            Assert.All(g.Values.SelectMany(l => l), z => Assert.Equal("", z.GetString("LH_host", "")));

            // Running the same command again takes the gangway down.
            Assert.Contains("The gangway sinks away.", World.Run("lh_bridge"));
            Assert.Equal(0, Pieces(id));
        }

        [Fact]
        public void HornMenuGangwayOptionLaysAndTakesItDown()
        {
            string id = MakeHall();
            string open = World.Run("give LH_binding_horn", "key H", "key H");
            Assert.Contains("[Gangway to shore]", open);
            Assert.Contains("A gangway reaches to the shore.", World.Run("click Gangway to shore"));
            Assert.True(Pieces(id) > 0);
            // Once the gangway is laid, the menu offers to take it down instead of laying it.
            Assert.Contains("[Take the gangway down]", World.Run("key H"));
            Assert.Contains("The gangway sinks away.", World.Run("click Take the gangway down"));
            Assert.Equal(0, Pieces(id));
        }

        [Fact]
        public void NoStationsAndNoOpenEndsWhenSetToZero()
        {
            string id = MakeHall();
            int every = Plugin.BridgeStationEvery.Value, open = Plugin.BridgeOpenEnd.Value;
            // A zero spacing means no stations, and zero open tiles means the roof runs the full
            // length.
            Plugin.BridgeStationEvery.Value = 0; Plugin.BridgeOpenEnd.Value = 0;
            try { World.Run("lh_bridge"); }
            finally { Plugin.BridgeStationEvery.Value = every; Plugin.BridgeOpenEnd.Value = open; }
            var g = Gangway(id);
            Assert.Empty(g["wood_pole2"]);
            Assert.Empty(g["piece_groundtorch_wood"]);
            // With no open ends, every deck tile has a roof over it.
            Assert.Equal(g["wood_floor"].Count, g["wood_roof"].Count);
        }

        [Fact]
        public void RefusesWithItsReasonWhenTheEdgeIsUnseenOrNoShoreIsInReach()
        {
            World.Fresh();
            // lh_bridge is run right after the summon, before the player has been near the hall's
            // edge, so it gives the first refusal.
            Assert.Contains("The hall's edge has not been seen — stand near it and try again.", World.Run("lh_summon willing", "lh_bridge"));
            string id = Build();
            float old = Plugin.BridgeMaxLength.Value;
            // A 20 m limit puts the shore out of reach, so the second refusal names that distance.
            Plugin.BridgeMaxLength.Value = 20f;
            try { Assert.Contains("No shore within 20m of the hall's edge.", World.Run("lh_bridge")); }
            finally { Plugin.BridgeMaxLength.Value = old; }
            // Neither refusal leaves any gangway pieces behind.
            Assert.Equal(0, Pieces(id));
        }
    }
}

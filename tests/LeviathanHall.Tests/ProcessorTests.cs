/*
 * Tests hall processing stations placed next to the game's own. The player is given materials,
 * places stations at fixed spots and aims at one, and World.Run feeds in ore and fuel and waits.
 * Station() finds the one HallProcessor and Store() reads its ZDO entry, written as "Item:count"
 * such as "Copper:1", with "" when empty. OnGround sums the stack sizes of dropped items, not how
 * many drops there are. KilnHolding gives a fresh world a hall kiln already holding coal, for the
 * take and spill tests.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LeviathanHall.Tests
{
    /// <summary>Hall processing stations: registered on the hammer, keeping what they make, shown, taken, sped up, spilled.</summary>
    public class ProcessorTests
    {
        // The hall station stands to the right of the shore, the game's own to the left, both within reach.
        const string Hall = "1.5 31 124", Vanilla = "-1.5 31 124", AimHall = "aim 1.5 32 124", AimVanilla = "aim -1.5 32 124";

        /// <summary>
        /// Single requires exactly one hall station, so each test places only one.
        /// </summary>
        static HallProcessor Station() => Object.FindObjectsByType<HallProcessor>(FindObjectsSortMode.None).Single();

        static string Store() => Station().GetComponent<ZNetView>().GetZDO().GetString(HallProcessor.Key, "");

        /// <summary>How many of the item lie on the ground.</summary>
        static int OnGround(string prefab) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => Utils.GetPrefabName(d.gameObject) == prefab).Sum(d => d.m_itemData.m_stack);

        /// <summary>A fresh world with a hall charcoal kiln in reach, looked at, holding this much coal.</summary>
        static void KilnHolding(int coal)
        {
            World.Fresh();
            World.Run("give Hammer", "give Stone 20", "place LH_kiln " + Hall, AimHall);
            // Add returns true when the store accepts the items.
            Assert.True(Station().Add("Coal", coal));
        }

        [Fact]
        public void SixHallStationsJoinTheHammerAtVanillaCosts()
        {
            Assert.Contains("Registered 6 of 6 hall processing structure(s).", World.LoadLog);
            World.Fresh();
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            // Each kind pairs the hall prefab name (first) with the game's own prefab (second).
            foreach (string[] kind in Processors.Kinds)
            {
                GameObject hall = hammer.Single(p => p.name == kind[0]), vanilla = ZNetScene.instance.GetPrefab(kind[1]);
                Assert.NotNull(hall.GetComponent<HallProcessor>());
                Assert.NotNull(hall.GetComponent<Smelter>());
                Assert.Null(vanilla.GetComponent<HallProcessor>());
                Assert.Equal(Plugin.BuildCategory, hall.GetComponent<Piece>().m_category);
                // The (item, amount, recover) tuples must match in the same order as the game's
                // own piece.
                Assert.Equal(vanilla.GetComponent<Piece>().m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_recover)),
                    hall.GetComponent<Piece>().m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_recover)));
            }
            string placed = World.Run("give Hammer", "give Stone 20", "give Wood 5", "place LH_smelter " + Hall);
            Assert.Contains("Placed LH_smelter.", placed);
            // Both counts at zero show that placing used up all 20 stone and 5 wood given.
            Assert.Equal(0, Player.m_localPlayer.GetInventory().CountItems("Stone") + Player.m_localPlayer.GetInventory().CountItems("Wood"));
        }

        [Fact]
        public void HallSmelterKeepsItsOutputWhileTheGamesOwnDropsIt()
        {
            World.Fresh();
            World.Run("give Hammer", "give Stone 40", "give Wood 10", "give CopperOre 2", "give Coal 4",
                "place LH_smelter " + Hall, "place smelter " + Vanilla,
                AimHall, "addore CopperOre", "addfuel Coal", "addfuel Coal",
                AimVanilla, "addore CopperOre", "addfuel Coal", "addfuel Coal", "wait 30");
            Assert.Equal("Copper:1", Store());
            Assert.Equal(1, OnGround("Copper"));
            // The single copper drop lies at negative x, the game's smelter side, so the hall
            // smelter kept its own.
            Assert.True(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => Utils.GetPrefabName(d.gameObject) == "Copper").transform.position.x < 0f);
        }

        [Fact]
        public void FullStoreLetsTheOutputDropInstead()
        {
            World.Fresh();
            World.Run("give Hammer", "give Stone 20", "give Wood 1", "place LH_kiln " + Hall);
            string[] ten = { "Wood", "Stone", "Chitin", "Resin", "CopperOre", "Copper", "IronScrap", "Iron", "Flax", "Sap" };
            // Each of ten different items is accepted, filling the store so it has no room for
            // Coal.
            foreach (string item in ten) Assert.True(Station().Add(item, 1));
            // Sixteen seconds lets one wood become coal, which then has to drop instead.
            World.Run(AimHall, "addore Wood", "wait 16");
            Assert.Equal(1, OnGround("Coal"));
            Assert.DoesNotContain("Coal", Store());
        }

        [Fact]
        public void HoverShowsTheStoreOnEveryPanel()
        {
            World.Fresh();
            World.Run("give Hammer", "give Stone 40", "give Wood 10", "give CopperOre 1", "give Coal 2",
                "place LH_smelter " + Hall, "place smelter " + Vanilla, AimHall);
            Assert.Contains("[Add Coal]\nInside: nothing yet", World.Run("hover"));
            Station().Add("Copper", 3);
            // The store lines follow the panel's existing text, with G shown as the take key.
            string inside = "\nInside: Copper x3\n[<color=yellow><b>G</b></color>] Take all";
            Assert.Contains("[Add Coal]" + inside, World.Run("hover"));
            Assert.Contains("Empty\n[Add ore]" + inside, World.Run("addfuel Coal", "addfuel Coal", "hover"));
            Assert.Contains("Working CopperOre\n[Add ore]" + inside, World.Run("addore CopperOre", "hover"));
            // The game's own smelter shows no store lines.
            Assert.DoesNotContain("Inside", World.Run(AimVanilla, "hover"));
        }

        [Fact]
        public void TakeKeyMovesTheStoreIntoThePack()
        {
            KilnHolding(1);
            Assert.Contains("[HUD] Took 1 Coal.", World.Run("key G"));
            Assert.Equal(1, Player.m_localPlayer.GetInventory().CountItems("Coal"));
            Assert.Equal("", Store());
            Assert.Contains("[HUD] Nothing inside yet.", World.Run("key G"));
        }

        [Fact]
        public void TakeKeyStopsAtAFullPack()
        {
            KilnHolding(60);
            // The hammer and 30 stacks of stone leave one slot: one stack of coal goes in, the rest stays.
            Assert.Contains("[HUD] Took 50 Coal. Your pack is full — 10 still inside.", World.Run("give Stone 1500", "key G"));
            // The ten coal that did not fit stay in the store, and a second try takes none.
            Assert.Equal("Coal:10", Store());
            Assert.Contains("[HUD] Your pack is full.", World.Run("key G"));
            Assert.Equal("Coal:10", Store());
        }

        [Fact]
        public void SpeedTwoFinishesTwiceAsMany()
        {
            // Sets the speed before the fresh world, feeds five wood and counts what the store
            // holds after 31 seconds: 2 at speed 1, 4 at speed 2.
            int Made(float speed)
            {
                Plugin.ProcessSpeeds["LH_kiln"].Value = speed;
                World.Fresh();
                World.Run("give Hammer", "give Stone 20", "give Wood 5", "place LH_kiln " + Hall, AimHall,
                    "addore Wood", "addore Wood", "addore Wood", "addore Wood", "addore Wood", "wait 31");
                return Station().Read().Sum(e => e.Value);
            }
            // Reading LoadLog runs World's static constructor, so the plugin's settings exist
            // before ProcessSpeeds is read.
            _ = World.LoadLog;  // the mod loaded, its settings bound
            float was = Plugin.ProcessSpeeds["LH_kiln"].Value;
            // The finally puts the kiln speed back so later tests see the old value.
            try
            {
                Assert.Equal(2, Made(1f));
                Assert.Equal(4, Made(2f));
            }
            finally { Plugin.ProcessSpeeds["LH_kiln"].Value = was; }
        }

        [Fact]
        public void DestroyedHallStationSpillsItsStore()
        {
            KilnHolding(1);
            // A kind that never stacks spills one drop at a time, up to forty, then the rest as one.
            Station().Add("Wishbone", 45);
            Assert.Contains("Removed.", World.Run(AimHall, "remove"));
            Assert.Equal(1, OnGround("Coal"));
            Assert.Equal(45, OnGround("Wishbone"));
            // 45 wishbones fall as 40 single drops plus one stack of 5, making 41 drops.
            Assert.Equal(41, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => Utils.GetPrefabName(d.gameObject) == "Wishbone"));
        }
    }
}

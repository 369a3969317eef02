/*
 * Tests planter pieces, their painted soil and grass cover, and crops grown on a leviathan's back,
 * by feeding console-style commands through World.Run and then inspecting scene objects and ZDO
 * fields. HallWithPlanter builds the shared crop setup of a summoned leviathan with a sea
 * foundation and a planter on it. Hall membership is checked by comparing a crop ZDO's LH_host
 * string with the leviathan ZDO's LH_id. Tests that change global or prefab state (the
 * ClutterSystem instance, the grass mesh, the sapling grow time) put it back in finally blocks so
 * later tests start from the original values.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LeviathanHall.Tests
{
    /// <summary>Planters, their soil, crops on the hall, and the crop commands.</summary>
    public class GardenTests
    {
        /// <summary>
        /// Formats a position as three space-separated numbers with at most three decimals, using
        /// the invariant culture so commands parse the same under any locale; (3, 30.5, -7.25)
        /// becomes "3 30.5 -7.25".
        /// </summary>
        static string At(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###}", p.x, p.y, p.z);

        /// <summary>
        /// Uses only x and z, giving a two-coordinate goto such as "goto 3 -7.25".
        /// </summary>
        static string Goto(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "goto {0:0.###} {1:0.###}", p.x, p.z);

        /// <summary>A fresh world; a willing leviathan; the player on its back with hammer, cultivator, stone, wood and barley;
        /// a sea foundation and a planter on it, 3 m to starboard and 7 m aft of its middle. Returns the planter's top centre.</summary>
        static Vector3 HallWithPlanter(out Leviathan lev)
        {
            World.Fresh();
            World.Run("lh_summon willing");
            // Single fails the test unless the summon left exactly one leviathan in the scene.
            lev = Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None).Single();
            Vector3 back = HallSetup.Back(lev, 3f, -7f);
            // The player is moved to the build spot before placing; the planter goes 0.5 m above
            // the foundation point.
            World.Run(Goto(back), "give Hammer", "give Stone 50", "give Wood 50", "give Cultivator", "give Barley 10",
                "place LH_sea_foundation " + At(back), "place LH_planter " + At(back + new Vector3(0f, 0.5f, 0f)));
            // 1 m above the foundation point, or 0.5 m above the planter's placement point; later
            // tests place crops here and expect ripe crops at this height.
            return back + new Vector3(0f, 1f, 0f);
        }

        /// <summary>
        /// Finds the planter through its PlanterSoil component; Single makes each caller assume
        /// exactly one planter exists.
        /// </summary>
        static GameObject Planter() => Object.FindObjectsByType<PlanterSoil>(FindObjectsSortMode.None).Single().gameObject;

        /// <summary>
        /// Reads sharedMaterial, which in Unity does not create a per-renderer material copy.
        /// Inactive children are included, and only the first renderer is checked.
        /// </summary>
        static Color Tint(GameObject go) => go.GetComponentsInChildren<Renderer>(true).First().sharedMaterial.color;

        /// <summary>
        /// Reads the crop's LH_host field; tests compare it with HallId to prove a crop belongs to
        /// the hall.
        /// </summary>
        static string HostOf(Component c) => c.GetComponent<ZNetView>().GetZDO().GetString("LH_host", "");

        static string HallId(Leviathan lev) => lev.m_nview.GetZDO().GetString("LH_id", "");

        [Fact]
        public void PlanterIsBuiltWithTheHammerAsBareSoil()
        {
            World.Fresh();
            // The player starts with 10 stone and 10 wood. Two of each remain, so placing the
            // planter consumed 8 stone and 8 wood.
            string output = World.Run("give Hammer", "give Stone 10", "give Wood 10", "place LH_planter 0 0 124");
            Assert.Contains("Placed LH_planter.", output);
            Inventory pack = Player.m_localPlayer.GetInventory();
            Assert.Equal(2, pack.CountItems("Stone"));
            Assert.Equal(2, pack.CountItems("Wood"));
            GameObject planter = Planter();
            Assert.Equal(new Color(0.62f, 0.52f, 0.38f, 1f), Tint(planter));
            // The stone floor it was cloned from keeps its own colour.
            Assert.Equal(new Color(0.55f, 0.55f, 0.55f), Tint(ZNetScene.instance.GetPrefab("stone_floor_2x2")));
        }

        [Fact]
        public void PaintingAPlanterSetsItsSoilTintAndGrassCover()
        {
            World.Fresh();
            World.Run("give Hammer", "give Stone 10", "give Wood 10", "give Cultivator", "give Hoe", "place LH_planter 0 0 124");
            GameObject planter = Planter();
            ZDO zdo = planter.GetComponent<ZNetView>().GetZDO();

            // Painting at y 0.5 and z 124 hits the planter top; the soil change is announced once,
            // in the output.
            Assert.Contains("Planter soil is now Cultivated.", World.Run("paint Cultivate 0 0.5 124"));
            // The soil is stored on the planter's ZDO as the integer value of the Soil enum under
            // LH_soil.
            Assert.Equal((int)Soil.Cultivated, zdo.GetInt("LH_soil", 0));
            Assert.Equal(new Color(0.16f, 0.1f, 0.05f, 1f), Tint(planter));
            // Cultivated soil has no LH_turf child; only Grass gets one.
            Assert.Null(planter.transform.Find("LH_turf"));
            // The same soil again changes nothing and says nothing.
            Assert.DoesNotContain("Planter soil", World.Run("paint Cultivate 0 0.5 124"));

            // The Reset paint mode gives Grass, which adds the turf child.
            Assert.Contains("Planter soil is now Grass.", World.Run("paint Reset 0 0.5 124"));
            Transform turf = planter.transform.Find("LH_turf");
            Assert.NotNull(turf);
            MeshFilter[] tufts = turf.GetComponentsInChildren<MeshFilter>();
            // The turf holds 9 tufts, and all of them use the mesh named "grass".
            Assert.Equal(9, tufts.Length);
            Assert.All(tufts, t => Assert.Equal("grass", t.sharedMesh.name));
            // No turf child carries a collider, so the turf is only visual.
            Assert.Empty(turf.GetComponentsInChildren<Collider>());
            Assert.Equal(new Color(0.3f, 0.52f, 0.18f, 1f), Tint(planter));

            // Dirt paint gives Path, and leaving Grass removes the turf child again.
            Assert.Contains("Planter soil is now Path.", World.Run("paint Dirt 0 0.5 124"));
            Assert.Null(planter.transform.Find("LH_turf"));
            Assert.Contains("Planter soil is now Paved.", World.Run("paint Paved 0 0.5 124"));
            Assert.Equal((int)Soil.Paved, zdo.GetInt("LH_soil", 0));
        }

        [Fact]
        public void GrassCoverWaitsUntilThereIsGrassToCopy()
        {
            World.Fresh();
            World.Run("give Hammer", "give Stone 10", "give Wood 10", "give Hoe", "place LH_planter 0 0 124");
            GameObject planter = Planter();
            ClutterSystem clutter = ClutterSystem.instance;
            // The mesh of the first clutter prefab's InstanceRenderer is the grass that the turf
            // copies. It is kept here so it can be removed and later replaced.
            InstanceRenderer grass = clutter.m_clutter[0].m_prefab.GetComponent<InstanceRenderer>();
            try
            {
                // No ground cover loaded (and none copied before): the planter turns to grass, bare of tufts.
                ClutterSystem.instance = null;
                Object.DestroyImmediate(grass.m_mesh);
                // Dress reports false when there is nothing to copy; the soil still changes to
                // Grass, only without tufts.
                Assert.False(Turf.Dress(planter, true));
                Assert.Contains("Planter soil is now Grass.", World.Run("paint Reset 0 0.5 124"));
                Assert.Null(planter.transform.Find("LH_turf"));
                // Once there is grass, the planter's next check dresses it.
                ClutterSystem.instance = clutter;
                grass.m_mesh = new Mesh { name = "grass" };
                // The planter re-checks for grass on its own. Waiting 1.5 s is enough for that
                // check to run and add the turf.
                World.Run("wait 1.5");
                Assert.NotNull(planter.transform.Find("LH_turf"));
            }
            finally
            {
                ClutterSystem.instance = clutter;
                // The destroyed mesh cannot be brought back, so a new one named "grass" is made if
                // the test stopped before creating it.
                if (grass.m_mesh == null) grass.m_mesh = new Mesh { name = "grass" };
            }
        }

        [Fact]
        public void CropPlacedOnAPlanterOnTheDeckJoinsTheHall()
        {
            Vector3 top = HallWithPlanter(out Leviathan lev);
            // Off the planter, on the leviathan's back, the game's refusal stands.
            string bare = World.Run("place sapling_barley " + At(top + new Vector3(-6f, -1f, 0f)));
            Assert.Contains("Not placed.", bare);
            Assert.Contains("Planting refused at the click", bare);

            Assert.Contains("Placed sapling_barley.", World.Run("place sapling_barley " + At(top)));
            Plant crop = Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Single();
            // The crop sits at the planter's top, within two decimals.
            Assert.Equal(top.y, crop.transform.position.y, 2);
            Assert.Equal(HallId(lev), HostOf(crop));
        }

        [Fact]
        public void CropsOnPlantersGrowWhereTheGameWouldRefuse()
        {
            Vector3 top = HallWithPlanter(out Leviathan lev);
            Plant seed = ZNetScene.instance.GetPrefab("sapling_barley").GetComponent<Plant>();
            float growTime = seed.m_growTime;
            try
            {
                // The prefab's grow time is shortened to 3 s so growth finishes inside a 4 s wait.
                // The prefab is shared by every test, so finally restores the old value.
                seed.m_growTime = 3f;
                // At sea the game says wrong biome; ashore, on an uncultivated planter, it says not cultivated.
                World.Run("place sapling_barley " + At(top), "goto 0 120", "place LH_planter 0 0 124", "place sapling_barley 0 0.5 124",
                    "spawn sapling_barley 4 31.8 121");
                // All three saplings exist before any growth runs.
                Assert.Equal(3, Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Length);
                // 4 s is longer than the 3 s grow time, so every sapling has reached its grow
                // check.
                World.Run("wait 4");
            }
            finally { seed.m_growTime = growTime; }
            // The crop on bare ground dies as the game makes it; the two on planters ripen, the hall's into the hall.
            Assert.Empty(Object.FindObjectsByType<Plant>(FindObjectsSortMode.None));
            Pickable[] ripe = Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None);
            Assert.Equal(2, ripe.Length);
            // Exactly one ripe crop carries the hall's id and sits within 1 cm of the planter top;
            // the other is the one on the shore planter.
            Assert.Single(ripe, p => HostOf(p) == HallId(lev) && Mathf.Abs(p.transform.position.y - top.y) < 0.01f);
        }

        [Fact]
        public void RipenGrowsTheHallsCropsButSparesCrowdedOnes()
        {
            Vector3 top = HallWithPlanter(out Leviathan lev);
            // The saplings sit at x offsets -0.6, 0.5 and 0.8. The first is 1.1 m from its nearest
            // neighbour, while the other two are only 0.3 m apart.
            World.Run("place sapling_barley " + At(top + new Vector3(-0.6f, 0f, 0f)), "place sapling_barley " + At(top + new Vector3(0.5f, 0f, 0f)),
                "place sapling_barley " + At(top + new Vector3(0.8f, 0f, 0f)), "wait 1");
            string output = World.Run("lh_ripen");
            // Only one of the three ripens.
            Assert.Contains("3 crop(s) asked to ripen, 1 did.", output);
            Assert.Contains("The rest are not ready or not happy", output);
            Assert.Contains("Crop 'Barley' is NotEnoughSpace on hall soil — waiting rather than dying.", output);
            // Two Plants remain: the crowded crops are kept rather than destroyed.
            Assert.Equal(2, Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Length);
            Assert.Equal(HallId(lev), HostOf(Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Single()));
        }

        [Fact]
        public void RescuePutsKnockedOffCropsBackOnTheirPlanter()
        {
            Vector3 top = HallWithPlanter(out Leviathan lev);
            // Placing, ripening and rescuing in one run shows that a ripe crop already on its
            // planter counts as in place and is not moved.
            Assert.Contains("0 crop(s) put back, 1 already in place.", World.Run("place sapling_barley " + At(top), "lh_ripen", "lh_rescue"));
            ZDO crop = Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Single().GetComponent<ZNetView>().GetZDO();

            // Writing the ZDO position drops the crop to the leviathan's height, under the planter
            // top, so the crop looks knocked off.
            crop.SetPosition(new Vector3(top.x, lev.transform.position.y, top.z));
            Assert.Contains("1 crop(s) put back, 0 already in place.", World.Run("lh_rescue"));
            // Rescue puts the crop back 0.05 m above the planter top.
            Assert.Equal(top.y + 0.05f, crop.GetPosition().y, 2);

            // Knocked off where no planter stands above it: left there, and said so.
            Vector3 stray = new Vector3(top.x - 5f, lev.transform.position.y, top.z);
            crop.SetPosition(stray);
            string output = World.Run("lh_rescue");
            Assert.Contains("0 crop(s) put back, 0 already in place, 1 with no planter above them.", output);
            Assert.Contains("The stranded ones are logged", output);
            // The stranded crop's position is left exactly as it was.
            Assert.Equal(stray, crop.GetPosition());
        }

        [Fact]
        public void RaceTestHoldsCropsWhileTheHallRises()
        {
            Vector3 top = HallWithPlanter(out Leviathan lev);
            World.Run("place sapling_barley " + At(top), "unequip Cultivator", "goto 0 140");
            // The three movement timings are saved here so finally can restore them after the test
            // shortens them.
            float sink = Plugin.SinkSeconds.Value, delay = Plugin.RiseDelay.Value, rise = Plugin.RiseSeconds.Value;
            string output;
            try
            {
                Plugin.SinkSeconds.Value = 1f;
                Plugin.RiseDelay.Value = 0f;
                Plugin.RiseSeconds.Value = 2f;
                // With a 1 s sink, no delay and a 2 s rise, the whole move finishes well within
                // the 7.5 s wait.
                output = World.Run("lh_racetest", "wait 7.5");
            }
            finally { Plugin.SinkSeconds.Value = sink; Plugin.RiseDelay.Value = delay; Plugin.RiseSeconds.Value = rise; }
            // The move covers 70 m, which matches the x shift checked at the end.
            Assert.Contains("Moving the hall 70m; 1 crop(s) will be forced to ripen mid-rise.", output);
            // Forcing the crop to ripen mid-rise ripens none of them, which the command reports as
            // the expected count.
            Assert.Contains("mid-rise: 1 forced, 0 ripened — expected 0.", output);
            Assert.Contains("after the rise: 1 ripened. Where they landed:", output);
            Assert.Contains("Pickable_Barley at 7.5m above the leviathan — ok", output);
            Pickable ripe = Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Single();
            Assert.Equal(HallId(lev), HostOf(ripe));
            // The ripe crop ends up 70 m along x from where it was planted, within one decimal.
            Assert.Equal(top.x + 70f, ripe.transform.position.x, 1);
        }

        [Fact]
        public void CropCommandsNeedAHallNearby()
        {
            World.Fresh();
            string output = World.Run("lh_ripen", "lh_rescue");
            // Splitting on the message gives one more piece than the number of times it occurs, so
            // 2 means both commands printed it.
            Assert.Equal(2, output.Split("No hall within 200m. This command works on loaded crops, so stand near it.").Length - 1);
            // The race test also accepts a bound horn when no hall is nearby, so its message
            // differs from the other two commands.
            Assert.Contains("No hall within 200m and no bound horn — equip the horn for the hall you mean.", World.Run("lh_racetest"));
        }

        [Fact]
        public void PlantEasilyGhostsKeepToThePlanter()
        {
            Vector3 top = HallWithPlanter(out _);
            // An empty GameObject carrying the sapling prefab's name is evaluated as a PlantEasily
            // ghost.
            var ghost = new GameObject("sapling_barley");
            try
            {
                ghost.transform.position = top;
                // Over the planter top the ghost is Healthy. 6 m along z it is off the planter and
                // reports NotOnGround.
                Assert.Equal(Advize_PlantEasily.Status.Healthy, Advize_PlantEasily.GhostStatus.EvaluateStatus(ghost));
                ghost.transform.position = top + new Vector3(0f, 0f, 6f);
                Assert.Equal(Advize_PlantEasily.Status.NotOnGround, Advize_PlantEasily.GhostStatus.EvaluateStatus(ghost));

                // Asked to move to 3 m above the planter, the ghost snaps down to the planter's
                // top.
                Advize_PlantEasily.GhostGrid.UpdateGhostTransform(ghost, top + new Vector3(0.5f, 3f, 0.5f));
                Assert.Equal(top.y, ghost.transform.position.y, 2);
                Advize_PlantEasily.GhostGrid.UpdateGhostTransform(ghost, top + new Vector3(0f, 0f, 6f));
                // Off the planter the ghost is not held at planter height and falls below 30.
                Assert.True(ghost.transform.position.y < 30f);
            }
            finally { Object.DestroyImmediate(ghost); }
        }
    }
}

using System.Linq;
using LeviathanHall;
using UnityEngine;
using Xunit;

namespace LeviathanHall.Tests
{
    /// <summary>lh_survey, a read-only look at whether and where a hall could be called.</summary>
    public class SurveyTests
    {
        /// <summary>Every record in the world with its revision and place.</summary>
        static string Records() => string.Join("\n", ZDOMan.instance.m_objectsByID.Values.OrderBy(z => z.m_uid.ID)
            .Select(z => z.m_uid + " " + z.DataRevision + " " + z.GetPosition()));

        /// <summary>Runs lh_survey and checks that no record changed.</summary>
        static string Survey()
        {
            string before = Records();
            string output = World.Run("lh_survey");
            Assert.Equal(before, Records());
            return output;
        }

        [Fact]
        public void SurveyShowsWaterOutlineAndSpotOnTheShoreAndTheReasonInland()
        {
            World.Fresh();
            World.Run("lh_summon willing");
            string shore = Survey();
            Assert.Contains("Dry ground here; water 10m away.", shore);
            Assert.Matches(@"Hall [0-9a-f]{8} reaches 20–20m from its middle \(N 20, E 20, S 20, W 20\)\.", shore);
            Assert.Matches(@"A hall called here would come up \d+m away in [\d.]+m of water, at \(-?\d+, -?\d+\)\.", shore);

            World.Run("goto 0 0");
            string inland = Survey();
            Assert.Contains("Dry ground here; no water within 50m.", inland);
            Assert.Contains("<color=orange>Too far inland — call it from the coast.</color>", inland);
        }

        [Fact]
        public void SurveyOnTheWaterGivesTheDepthAndCountsRecordsTooFarOut()
        {
            World.Fresh();
            // A hall that arrived in an earlier test keeps the presence sweep reseating for a while.
            while (HallPresence.Watching) World.Run("wait 10");
            World.Run("lh_summon willing", "give Hammer", "give Stone 10", "give Wood 10", "goto 0 185",
                      "place LH_sea_foundation 0 31 181", "place LH_sea_foundation 0 31 185");
            ZDO[] members = ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetString("LH_host", "") != "").ToArray();
            Assert.Equal(2, members.Length);
            // The integrity check would put the moved homes back while the survey runs.
            Plugin.Verify.Value = false;
            try
            {
                members[0].Set("LH_lpos", new Vector3(100f, 0f, 0f));   // a recorded home beyond the hall's reach
                members[1].Set("LH_lpos", new Vector3(0f, 0f, -30f));   // thirty metres south
                string output = Survey();
                Assert.Matches(@"Water here: [\d.]+m deep\.", output);
                Assert.Contains("(N 20, E 20, S 30, W 20)", output);
                Assert.Contains("  1 record(s) too far out to believe were left out.", output);
            }
            finally { Plugin.Verify.Value = true; }
        }
    }
}

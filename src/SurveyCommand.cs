/*
 * lh_survey: a look, from where the player stands, at whether and where a hall could be called
 * here. It prints the water at the player's feet or how far off it is, the reach of the nearest
 * hall from its outline, and the spot Ocean.TryFindSpot would choose, or its reason. It only reads:
 * nothing in the world changes.
 */
using UnityEngine;
using Jotunn.Entities;

namespace LeviathanHall
{
    internal class SurveyCommand : ConsoleCommand
    {
        public override string Name => "lh_survey";
        public override string Help =>
            "lh_survey — look at the water here: how deep it is or how far off, how far the nearest " +
            "hall reaches, and where a hall called from here would come up. Changes nothing.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }
            var pos = player.transform.position;

            // The water: its depth underfoot, or else the distance to it within the coast range.
            float range = Plugin.CoastRange != null ? Plugin.CoastRange.Value : 50f;
            float depth = Ocean.DepthAt(pos);
            if (depth > 0f)
                Console.instance.Print(string.Format("Water here: {0:0.#}m deep.", depth));
            else
            {
                float coast = Ocean.DistanceToWater(pos, range);
                Console.instance.Print(coast >= 0f
                    ? string.Format("Dry ground here; water {0:0}m away.", coast)
                    : string.Format("Dry ground here; no water within {0:0}m.", range));
            }

            // The nearest hall's reach by heading, where there is a hall near.
            string id = null;
            var lev = LeviathanAnchor.FindNearest(pos, 200f);
            var zdo = lev != null && lev.m_nview != null ? lev.m_nview.GetZDO() : null;
            if (zdo != null) id = Hall.GetId(zdo);
            if (!string.IsNullOrEmpty(id))
            {
                float[] outline = Ocean.Outline(id);
                float least = float.MaxValue, most = 0f;
                foreach (float r in outline) { least = Mathf.Min(least, r); most = Mathf.Max(most, r); }
                // The outline starts north and goes clockwise in even steps, so a quarter of it
                // apart gives east, south and west.
                int q = outline.Length / 4;
                Console.instance.Print(string.Format(
                    "Hall {0} reaches {1:0}–{2:0}m from its middle (N {3:0}, E {4:0}, S {5:0}, W {6:0}).",
                    id.Substring(0, Mathf.Min(8, id.Length)), least, most,
                    outline[0], outline[q], outline[2 * q], outline[3 * q]));
                if (Ocean.Disbelieved > 0)
                    Console.instance.Print(string.Format("  {0} record(s) too far out to believe were left out.",
                                                         Ocean.Disbelieved));
            }
            else Console.instance.Print("No hall within 200m.");

            // Where a call from here would bring it up, for the nearest hall's footprint when
            // there is one.
            Vector3 spot;
            string why;
            if (!Ocean.TryFindSpot(pos, player.transform.forward, id, out spot, out why))
            {
                Console.instance.Print("<color=orange>" + why + "</color>");
                return;
            }
            Console.instance.Print(string.Format("A hall called here would come up {0:0}m away in {1:0.#}m of water, at ({2:0}, {3:0}).",
                                                 Vector3.Distance(pos, spot), Ocean.DepthAt(spot), spot.x, spot.z));
        }
    }
}

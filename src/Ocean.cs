/*
 * Estimates water depth from the world generator's biome heights rather than from loaded terrain.
 * TryFindSpot walks rings outward from the caller and keeps candidates that are deep enough. It
 * tests the hall's footprint from Outline against the seabed with StandsClear, then checks for
 * other halls with IsClear. Outline turns the hall's member records into a reach profile over 24
 * headings, and Disbelieved counts the records it rejected so that the log lines can report them.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Reads the seabed from the world generator and finds open water deep
    /// and wide enough for a hall to be called to.
    /// </summary>
    internal static class Ocean
    {
        /// <summary>
        /// How many members the last outline found too far from the hall's
        /// middle to believe.
        /// </summary>
        internal static int Disbelieved;

        /// <summary>
        /// How deep the water is over a spot; -1 with no world loaded.
        /// </summary>
        internal static float DepthAt(Vector3 pos)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return -1f;
            // Positive means water over the spot: a water level of 30 and ground at 10 give 20. A
            // NaN ground height gives NaN, which fails every depth comparison.
            return zones.m_waterLevel - GroundAt(pos.x, pos.z);
        }

        /// <summary>
        /// The ground's height at a point, from the generator's own biome
        /// heights. A cell whose four corners share a biome is read
        /// directly; any other is blended between its corners' heights.
        /// </summary>
        internal static float GroundAt(float x, float z)
        {
            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null) return float.NaN;

            // Cells are 64 wide with corners at odd multiples of 32. For x = 100, floor(132 / 64)
            // = 2, so cx = 96 and the cell spans 96 to 160.
            float cx = Mathf.Floor((x + 32f) / 64f) * 64f - 32f;
            float cz = Mathf.Floor((z + 32f) / 64f) * 64f - 32f;

            Heightmap.Biome b00 = CornerBiome(gen, cx, cz);
            Heightmap.Biome b10 = CornerBiome(gen, cx + 64f, cz);
            Heightmap.Biome b01 = CornerBiome(gen, cx, cz + 64f);
            Heightmap.Biome b11 = CornerBiome(gen, cx + 64f, cz + 64f);

            Color _;
            if (b10 == b00 && b01 == b00 && b11 == b00)
                return gen.GetBiomeHeight(b00, x, z, out _, false, true); // all four corners agree

            // With mixed corners, each corner biome's height is taken at the point itself and
            // blended bilinearly, weighted by smoothstep of the position within the cell. At x =
            // 100, fx = Smooth(4 / 64) ≈ 0.011, so the west corners dominate.
            float fx = Smooth((x - cx) / 64f);
            float fz = Smooth((z - cz) / 64f);
            float h00 = gen.GetBiomeHeight(b00, x, z, out _, false, true);
            float h10 = gen.GetBiomeHeight(b10, x, z, out _, false, true);
            float h01 = gen.GetBiomeHeight(b01, x, z, out _, false, true);
            float h11 = gen.GetBiomeHeight(b11, x, z, out _, false, true);
            float a = h00 + (h10 - h00) * fx;
            float b = h01 + (h11 - h01) * fx;
            return a + (b - a) * fz;
        }

        private static readonly Dictionary<long, Heightmap.Biome> Corners =
            new Dictionary<long, Heightmap.Biome>();
        private static WorldGenerator _cornersOf;

        /// <summary>The biome at a cell corner, cached for the current
        /// world.</summary>
        private static Heightmap.Biome CornerBiome(WorldGenerator gen, float x, float z)
        {
            // The cache is emptied when the generator changes or when it passes 20000 entries,
            // which bounds its size.
            if (!ReferenceEquals(gen, _cornersOf) || Corners.Count > 20000)
            {
                Corners.Clear();
                _cornersOf = gen;
            }
            // Corner coordinates are whole numbers, so rounding gives exact keys, with x in the
            // upper 32 bits and z, as unsigned, in the lower.
            long key = ((long)Mathf.RoundToInt(x) << 32) ^ (uint)Mathf.RoundToInt(z);
            if (!Corners.TryGetValue(key, out Heightmap.Biome biome))
            {
                biome = gen.GetBiome(x, z, 0.02f, false);
                Corners[key] = biome;
            }
            return biome;
        }

        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep maps 0, 0.5 and 1 to themselves and is flat at both ends, so the blend
            // has no kinks at cell edges.
            return t * t * (3f - 2f * t);
        }

        private static string Describe(float[] outline)
        {
            StringBuilder sb = new StringBuilder();
            // Space-separated whole metres, one per heading, starting north.
            for (int i = 0; i < outline.Length; i++) sb.Append(i == 0 ? "" : " ").Append(outline[i].ToString("0"));
            return sb.ToString();
        }

        /// <summary>
        /// The directions the outline is counted in, fifteen degrees apart.
        /// </summary>
        private const int Headings = 24;

        /// <summary>
        /// The whale's own reach from the hall's middle; nothing within it
        /// widens the outline.
        /// </summary>
        private const float Body = 20f;

        /// <summary>
        /// Water kept under the hall's edges.
        /// </summary>
        private const float UnderKeel = 3f;

        /// <summary>Distance to the nearest water from a spot, 0 when the
        /// spot is in water, or <c>-1</c> when there is none within
        /// range.</summary>
        internal static float DistanceToWater(Vector3 origin, float maxRange)
        {
            // Searches rings 5 m apart in 24 directions and returns the radius of the first ring
            // with any water, always a multiple of 5.
            if (DepthAt(origin) > 0f) return 0f;
            for (float r = 5f; r <= maxRange; r += 5f)
                for (int deg = 0; deg < 360; deg += 15)
                {
                    Vector3 p = origin + Quaternion.Euler(0f, deg, 0f) * Vector3.forward * r;
                    if (DepthAt(p) > 0f) return r;
                }
            return -1f;
        }

        /// <summary>
        /// The step between search rings and between samples along a heading.
        /// </summary>
        private const float Stride = 10f;

        /// <summary>
        /// How far the hall reaches from its middle in each heading, never
        /// less than the body; each heading takes the widest of itself and
        /// its two neighbours.
        /// </summary>
        internal static float[] Outline(string hallId)
        {
            // Every heading starts at Body, which is also the whole result when the hall or its
            // host record cannot be found.
            float[] outline = new float[Headings];
            for (int d = 0; d < Headings; d++) outline[d] = Body;
            Disbelieved = 0;

            ZDO host = string.IsNullOrEmpty(hallId) ? null : Hall.FindHostZdo(hallId);
            if (host == null) return outline;
            // Members farther out than the hall radius plus Body, 48 + 20 = 68 m with no config
            // entry, are counted as disbelieved and ignored.
            float limit = (Plugin.HallRadius != null ? Plugin.HallRadius.Value : 48f) + Body;

            Quaternion turn = host.GetRotation();
            foreach (ZDO zdo in Hall.Members(hallId, host.m_uid))
            {
                if (zdo == null || !Hall.TryLocal(zdo, out Vector3 local)) continue;
                if (!string.IsNullOrEmpty(zdo.GetString("LH_bridge", ""))) continue; // bridges do not count toward the outline
                // Turned by the hall's heading, so the count below is in
                // the world's directions.
                Vector3 b = turn * local;
                float reach = Mathf.Sqrt(b.x * b.x + b.z * b.z);
                if (reach <= Body) continue; // the keel's own footprint is the middle
                if (reach > limit)
                {
                    // Further out than a hall reaches: not believed.
                    Disbelieved++;
                    continue;
                }
                // Atan2(x, z) measures clockwise from north (+z), matching the sin/cos sampling in
                // StandsClear. For example, b = (30, 0, 0) is 90 degrees, slot 6, and b = (-30, 0,
                // 0) is -90 degrees, slot -6, which wraps to 18.
                int slot = Mathf.RoundToInt(Mathf.Atan2(b.x, b.z) * Mathf.Rad2Deg / 15f);
                slot = ((slot % Headings) + Headings) % Headings;
                if (reach > outline[slot]) outline[slot] = reach;
            }

            float[] smooth = new float[Headings];
            // A single slot of 30 m among slots of 20 m becomes three slots of 30 m, which covers
            // members lying between two 15-degree samples.
            for (int d = 0; d < Headings; d++) smooth[d] = Mathf.Max(outline[d],
                Mathf.Max(outline[(d + 1) % Headings], outline[(d + Headings - 1) % Headings]));
            return smooth;
        }

        /// <summary>
        /// Whether laying this outline, plus the gap, over a spot has
        /// water under all of it.
        /// </summary>
        internal static bool StandsClear(Vector3 spot, float[] outline, float gap)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // With no zone system or no outline there is nothing to test, and the spot is
            // accepted.
            if (zones == null || outline == null) return true;
            // Ground must lie at least UnderKeel below the water level at every point sampled.
            float limit = zones.m_waterLevel - UnderKeel;
            for (int d = 0; d < outline.Length; d++)
            {
                float heading = d * (360f / outline.Length) * Mathf.Deg2Rad;
                float sx = Mathf.Sin(heading), sz = Mathf.Cos(heading);
                // Samples run inward from the reach plus the gap in Stride steps while above 5 m;
                // a reach of 30 with a gap of 4 samples 34, 24 and 14 m.
                for (float r = outline[d] + gap; r > 5f; r -= Stride)
                {
                    float ground = GroundAt(spot.x + sx * r, spot.z + sz * r);
                    // Written as !(ground < limit) so that a NaN height counts as not clear.
                    if (!(ground < limit)) return false;
                }
            }
            return true;
        }

        internal static bool CanMeasure
        {
            get { return ZoneSystem.instance != null && WorldGenerator.instance != null; }
        }

        /// <summary>
        /// Where to call a hall: deep water in expanding rings around the
        /// caller, with water under the hall's whole outline and no other
        /// hall in the way, preferring the direction the caller faces. A
        /// refusal always comes with a reason.
        /// </summary>
        internal static bool TryFindSpot(Vector3 origin, Vector3 forward, out Vector3 spot, out string why)
        { return TryFindSpot(origin, forward, null, out spot, out why); }

        internal static bool TryFindSpot(Vector3 origin, Vector3 forward, string hallId, out Vector3 spot, out string why)
        {
            spot = origin;
            why = null;

            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) { why = "World not ready."; return false; }
            if (!CanMeasure) { why = "The seabed cannot be read — try again shortly."; return false; }

            // Only the sign is used: a negative result means no water within CoastRange, and the
            // call is refused.
            float coast = DistanceToWater(origin, Plugin.CoastRange.Value);
            if (coast < 0f) { why = "Too far inland — call it from the coast."; return false; }

            forward.y = 0f;
            // A caller looking nearly straight up or down gets north as the preferred direction.
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;

            float near = Plugin.MinDistance.Value;
            float far = Plugin.MaxSearch.Value;
            float wanted = Plugin.MinDepth.Value;
            // Raised to the greatest depth sampled, which the shallow-water refusal reports as the
            // deepest.
            float deepest = -999f;

            bool seenOthers = false;
            // The hall's footprint from its middle, held against the seabed
            // at every candidate spot.
            float[] outline = Outline(hallId);

            {
                float gap = Plugin.ShoreGap != null ? Mathf.Max(0f, Plugin.ShoreGap.Value) : 4f;
                int shoreHit = 0;

                // Rings go outward, so the nearest ring with any good spot wins. Within a ring,
                // the candidate most in line with forward wins.
                for (float dist = near; dist <= far; dist += Stride)
                {
                    Vector3 best = Vector3.zero;
                    float bestAlong = float.NegativeInfinity;

                    // A full ring, so the whole shore around is searched and
                    // not only the half the caller happens to face.
                    for (int deg = 0; deg < 360; deg += 10)
                    {
                        Vector3 dir = Quaternion.Euler(0f, deg, 0f) * Vector3.forward;
                        Vector3 candidate = origin + dir * dist;
                        candidate.y = zones.m_waterLevel;

                        float depth = DepthAt(candidate);
                        if (depth > deepest) deepest = depth;
                        if (depth < wanted) continue;

                        // Forward-biased: where the player is looking first.
                        float along = Vector3.Dot(dir, forward);
                        // Candidates that cannot beat the ring's current best are skipped before
                        // the costly footprint test, so shoreHit counts only candidates that were
                        // actually tested.
                        if (along <= bestAlong) continue;
                        if (!StandsClear(candidate, outline, gap)) { shoreHit++; continue; }

                        bestAlong = along;
                        best = candidate;
                    }

                    if (bestAlong > float.NegativeInfinity)
                    {
                        // Kept away from every other hall.
                        if (!IsClear(best, hallId)) { seenOthers = true; continue; }
                        spot = best;
                        float widest = 0f; foreach (float v in outline) if (v > widest) widest = v;
                        Blackbox.Line($"spot: {dist:0}m from the caller in {DepthAt(best):0.#}m"
                            + $" of water; the hall reaches up to {widest:0.#}m "
                            + $"from its middle and {gap:0.#}m of open water is kept beyond that; "
                            + $"{shoreHit} nearer place(s) were deep enough in the middle but had "
                            + $"shore under the edges; {Disbelieved} record(s) too far out to "
                            + $"believe; reach by heading (N, then every 15 degrees clockwise): {Describe(outline)}");
                        return true;
                    }
                }


                // Refusal reasons in order of priority: another hall in the way, then shore under
                // the footprint, then water too shallow.
                if (seenOthers)
                {
                    why = "Deep water here is already built on.";
                    Plugin.Log.LogInfo($"Call refused: every deep spot within {far:0}m is built on.");
                }
                else if (shoreHit > 0)
                {
                    why = "No open water here wide enough for the hall — try a more open stretch.";
                    Plugin.Log.LogInfo($"Call refused: {shoreHit} spot(s) within {far:0}m were deep enough in the middle, none with water under the whole hall.");
                    Blackbox.Line($"spot REFUSED: {shoreHit} place(s) within {far:0}m of {origin:F0} were deep enough in the middle, none had water "
                        + $"under the whole hall with {gap:0.#}m to spare; {Disbelieved} record(s) too far out to believe; "
                        + $"reach by heading (N, then every 15 degrees clockwise): {Describe(outline)}");
                }
                else
                {
                    why = "The sea here is too shallow — try another stretch.";
                    Plugin.Log.LogInfo($"Call refused: nothing {wanted:0.#}m deep within {far:0}m; deepest was {deepest:0.#}m.");
                    Blackbox.Line($"spot REFUSED: nothing {wanted:0.#}m deep within {far:0}m of {origin:F0}; deepest was {deepest:0.#}m");
                }
                return false;
            }
        }

        /// <summary>
        /// Whether no other hall stands in the way of a position.
        /// </summary>
        internal static bool IsClear(Vector3 spot, string hallId)
        {
            // The record id reported by DestinationClear is not used here.
            int record;
            return Hall.DestinationClear(hallId, spot, out record);
        }

    }

}

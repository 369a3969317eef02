/*
 * Animates a hall sinking or rising by moving the local transforms of its objects each frame,
 * while their records stay as the network holds them. Begin queues one Rising per hall, replacing
 * any existing one. Tick then does the work each frame: it rescans the scene for the hall's
 * objects, computes an eased offset from elapsed time, moves everything through Sink and passes
 * the frame to Spectacle.Step. When the move is over, Finish puts each object at its record and
 * re-enables the transform syncs that Rescan switched off. A sinking hall may stay past its time
 * until its records show it has gone down.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// A hall that has risen or sunk, done as movement over time rather than
    /// as one jump to the new place.
    ///
    /// Everything the hall holds is found again from the records each tick
    /// and moved a little way at a time; once the move is over, every piece is
    /// put exactly where its record says it should be.
    /// </summary>
    internal static class Surfacing
    {
        /// <summary>
        /// State of one move, kept in Active until Finish. HostY is the host record's height at
        /// Begin, or at the first Rescan that finds a host Begin could not, and is the reference
        /// for Stale. Rigid runs parallel to Objects index for index, and Rescan refills both
        /// every tick. Top is the highest object placed by the last Sink.
        /// </summary>
        private class Rising
        {
            internal string HallId;
            internal bool Sinking;
            internal float Started;
            internal float HostY;
            internal float Depth;
            internal bool Waiting;
            internal float NextNote;
            internal ZDO Host;
            internal Vector3 Top;
            internal readonly Spectacle.Show Show = new Spectacle.Show();
            internal readonly List<bool> Rigid = new List<bool>();
            internal readonly List<ZNetView> Objects = new List<ZNetView>();
            internal readonly HashSet<ZSyncTransform> Suspended = new HashSet<ZSyncTransform>();
        }

        /// <summary>How long they wait on the sea floor before rising.</summary>
        internal static float Hold
        {
            // A negative setting counts as no wait. Without a setting, the wait is 2 seconds.
            get { return Plugin.RiseDelay != null ? Mathf.Max(0f, Plugin.RiseDelay.Value) : 2f; }
        }

        /// <summary>How long the whole rise takes, the waiting on the floor included.</summary>
        internal static float RiseSpan
        {
            // For example, a Hold of 2 and a RiseSeconds of 9 make 11 seconds.
            get { return Hold + (Plugin.RiseSeconds != null ? Plugin.RiseSeconds.Value : 9f); }
        }

        /// <summary>Starts the motion. Returns immediately; the main thread carries it on.</summary>
        internal static void Begin(string hallId, bool sinking = false)
        {
            // No move starts for an empty id, or when RiseSeconds is unset or not positive; this
            // holds for a sink too, even though a sink takes its length from SinkSeconds.
            if (string.IsNullOrEmpty(hallId)) return;
            if (Plugin.RiseSeconds == null || Plugin.RiseSeconds.Value <= 0f) return;
            ZDO host = Hall.FindHostZdo(hallId);

            /// One journey per structure. A second request while one is already
            /// under way replaces it rather than competing with it, and takes over
            /// the syncs the replaced one switched off, to switch them back on at its end.
            List<ZSyncTransform> carried = new List<ZSyncTransform>();
            Active.RemoveAll(delegate(Rising r)
            {
                if (r.HallId != hallId) return false;
                carried.AddRange(r.Suspended);
                return true;
            });

            // The host may be null here. Rescan can still find it later and then takes HostY from
            // it, but Depth keeps the value taken now.
            Active.Add(new Rising
            {
                HallId = hallId,
                Sinking = sinking,
                Started = Time.time,
                HostY = host != null ? host.GetPosition().y : float.MaxValue,
                Depth = DepthFor(host, sinking),
                Host = host
            });
            Plugin.Debug((sinking ? "Submerging" : "Surfacing") + " " + hallId + ".");
            // The entry just added is the last one in Active; it is read back for the syncs it
            // takes over and for the log line.
            Rising rising = Active[Active.Count - 1];
            rising.Suspended.UnionWith(carried);
            Blackbox.Line(string.Format("{0} begins {1}: host record y={2:0.0}, ",
                sinking ? "SINK" : "RISE", Tag(hallId), rising.HostY)
                + string.Format("animation depth {0:0.0}, delay {1:0.0}s, ", rising.Depth, sinking ? 0f : Hold)
                + string.Format("hostFound={0}", host != null));
        }

        /// <summary>True while any hall is being animated.</summary>
        internal static bool AnyAnimating { get { return Active.Count > 0; } }

        internal static bool Animating(string hallId)
        {
            if (string.IsNullOrEmpty(hallId)) return false;
            foreach (Rising r in Active) if (r.HallId == hallId) return true;
            return false;
        }

        internal static void Tick()
        {
            if (Active.Count == 0) return;
            // Walks backwards so that finished entries can be removed during the loop.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Rising r = Active[i];
                float depth = r.Depth;
                float span = r.Sinking
                    ? (Plugin.SinkSeconds != null ? Plugin.SinkSeconds.Value : 4f)
                    : (Plugin.RiseSeconds != null ? Plugin.RiseSeconds.Value : 9f);
                float elapsed = Time.time - r.Started;
                // During a rise's first Hold seconds, elapsed is negative, so t stays 0 and the
                // hall sits at full depth.
                if (!r.Sinking) elapsed -= Hold;
                float t = span <= 0f ? 1f : Mathf.Clamp01(elapsed / span);
                // Smoothstep: t = 0.5 gives 0.5, and t = 0.25 gives 0.15625.
                float ease = t * t * (3f - 2f * t);
                // A sink's offset grows from 0 to depth, and a rise's shrinks from depth to 0.
                // With depth 28 and t 0.25 while rising, the offset is 23.6.
                float offset = r.Sinking ? depth * ease : depth * (1f - ease);
                /// Whatever the hall holds now, found again every tick.
                Rescan(r);
                // Runs after Rescan, so this tick's object list is the one moved.
                Sink(r, offset, depth);

                // Effect errors are caught so they cannot stop the move. The waiting flag is true
                // only during a rise's hold.
                try { Spectacle.Step(r.Show, r.Sinking, !r.Sinking && elapsed < 0f,
                    t, r.Host, r.Objects, r.Top); }
                catch (Exception ex) { Plugin.Debug("Effects skipped a frame: " + ex.Message); }

                // At most one progress line a second per move.
                if (Time.time >= r.NextNote)
                {
                    r.NextNote = Time.time + 1f;
                    bool hostValid = r.Host != null && r.Host.IsValid();
                    Blackbox.Line(string.Format("{0} {1} t={2:0.00} offset={3:0.0} ",
                        r.Sinking ? "sink" : "rise", Tag(r.HallId), t, offset)
                        + string.Format("objects={0} hostRecordY={1}",
                        r.Objects.Count, hostValid ? r.Host.GetPosition().y.ToString("0.0") : "none"));
                }

                if (t < 1f) continue;

                // A finished sink waits until Caught says its records have gone down, but for no
                // more than SinkPatience seconds beyond its span. A rise finishes as soon as t
                // reaches 1.
                r.Waiting = r.Sinking && !Caught(r, depth);
                if (r.Waiting && elapsed < span + SinkPatience) continue;

                // The overrun is only logged; Finish runs either way.
                if (Time.time - r.Started > TimeoutAfter)
                    Plugin.Log.LogWarning("Surfacing " + r.HallId
                        + " ran long; restoring it where the records say.");
                Finish(r);
                Active.RemoveAt(i);
            }
        }

        /// <summary>
        /// How far the structure is taken during the animation.
        ///
        /// At least the configured depth, and deeper when the hall stands tall:
        /// the tallest piece is read from its records relative to the host, and
        /// six metres of margin are added on top.
        /// </summary>
        private static float DepthFor(ZDO host, bool sinking)
        {
            float configured = Plugin.RiseDepth != null ? Plugin.RiseDepth.Value : 28f;
            if (host == null || ZoneSystem.instance == null) return configured;
            float water = ZoneSystem.instance.m_waterLevel;
            // home is the height the move is measured from. When sinking it is the host's current
            // height; when rising it is the host's recorded LH_surfaceY, or water level if that is
            // not set.
            float home = sinking ? host.GetPosition().y : host.GetFloat("LH_surfaceY", water);
            float tallest = 0f;
            // Only members whose local offset can be read are counted, and tallest never drops
            // below 0.
            foreach (ZDO member in Hall.Members(host.GetString("LH_id", ""), host.m_uid))
            {
                if (member == null) continue;
                Vector3 offset;
                if (Hall.TryLocal(member, out offset) && offset.y > tallest) tallest = offset.y;
            }
            // For example, with water at 30, home at 30 and the tallest piece 20 above the host,
            // needed is 26 and a base of 28 stays. A piece 25 above the host gives 31 instead.
            float needed = home - water + tallest + 6f;
            float depth = Mathf.Max(configured, needed);
            if (depth > configured)
                Plugin.Debug(string.Format("Hall stands {0:0.0}m tall; animating it through {1:0.0}m rather than {2:0.0}m.",
                    tallest, depth, configured));
            return depth;
        }

        /// <summary>
        /// Moves every piece the hall owns by the current offset. Rigid pieces
        /// are placed from the host's record; everything else from its own.
        /// </summary>
        private static void Sink(Rising r, float offset, float depth)
        {
            // An invalid host record is treated as absent, and then every object is placed from
            // its own record.
            ZDO host = r.Host != null && r.Host.IsValid() ? r.Host : null;
            /// True while the host's own record still places it near the surface.
            bool hostStale = host != null && Stale(r, host.GetPosition(), depth);
            // Starts at float.MinValue so Spectacle can tell when nothing was placed.
            Vector3 top = new Vector3(0f, float.MinValue, 0f);
            for (int i = 0; i < r.Objects.Count; i++)
            {
                ZNetView view = r.Objects[i];
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                if (zdo == null) continue;
                Vector3 at;
                bool shift;
                // Rigid pieces follow the host's record through Hall.TryExpected. Index i lines up
                // with Rigid because Rescan fills both lists together.
                if (host != null && zdo != host && i < r.Rigid.Count && r.Rigid[i]
                    && Hall.TryExpected(zdo, host, out at, out Quaternion turned))
                {
                    // When rising, every piece is lowered by the offset. When sinking, a piece is
                    // lowered only while its reference record is still up near the start.
                    shift = !r.Sinking || hostStale;
                    /// Sinking, with the host's record already at the bottom:
                    /// lift the piece back by what the animation has not yet covered.
                    if (r.Sinking && !hostStale)
                    {
                        // For example, with HostY 30 and the host record now at 2, the lag is 28.
                        // With an offset of 10, the piece is lifted 18 above its bottom place, so
                        // it shows 10 below where it started.
                        float lag = r.HostY - host.GetPosition().y;
                        at.y = at.y + Mathf.Max(0f, lag - offset);
                    }
                }
                else
                {
                    at = zdo.GetPosition();
                    // Pieces other than rigid ones use their own record and the same staleness
                    // rule, judged by that record.
                    shift = !r.Sinking || Stale(r, at, depth);
                }
                if (shift) at.y = at.y - offset;
                view.transform.position = at;
                // Keeps the highest placed position, which feeds the breach test.
                if (at.y > top.y) top = at;
            }
            r.Top = top;
        }

        /// <summary>How long a sinking hall waits for its records before finishing anyway.</summary>
        internal static float SinkPatience
        {
            // A negative setting counts as zero. Without a setting, the wait is 5 seconds.
            get { return Plugin.SinkPatience != null ? Mathf.Max(0f, Plugin.SinkPatience.Value) : 5f; }
        }

        /// <summary>
        /// True when the record still places the thing above the hall's
        /// starting height less half the animation depth: the move has not
        /// reached its record yet.
        /// </summary>
        private static bool Stale(Rising r, Vector3 recorded, float depth)
        {
            // For example, with HostY 30 and depth 28 the cut is 16: a record at 20 is stale, and
            // one at 2 is not.
            return recorded.y > r.HostY - depth * 0.5f;
        }

        /// <summary>
        /// True when the records have caught up: the host's, when it is known,
        /// otherwise every object's the hall holds.
        /// </summary>
        private static bool Caught(Rising r, float depth)
        {
            // While the host is valid, only its record counts. Otherwise every valid object's
            // record must be down, and an empty list counts as caught.
            if (r.Host != null && r.Host.IsValid())
                return !Stale(r, r.Host.GetPosition(), depth);
            foreach (ZNetView view in r.Objects)
            {
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                if (zdo != null && Stale(r, zdo.GetPosition(), depth)) return false;
            }
            return true;
        }

        private static string Tag(string hallId)
        {
            // The first eight characters of the id, used in log lines; "?" when there is no id.
            return string.IsNullOrEmpty(hallId) ? "?" : hallId.Substring(0, Mathf.Min(8, hallId.Length));
        }

        /// <summary>
        /// Puts everything exactly where its record says, and gives back
        /// what it borrowed. Run at the end of every move.
        /// </summary>
        private static void Finish(Rising r)
        {
            // Rigid pieces go to the place derived from the host record when that succeeds.
            // Everything else, and any rigid piece whose derivation fails, goes to its own record.
            // Only position is set here.
            ZDO host = r.Host != null && r.Host.IsValid() ? r.Host : null;

            int placed = 0, derived = 0;
            for (int i = 0; i < r.Objects.Count; i++)
            {
                ZNetView view = r.Objects[i];
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                if (zdo == null) continue;
                Vector3 at = zdo.GetPosition();
                Vector3 derivedAt; Quaternion derivedTurn;
                if (host != null && zdo != host && i < r.Rigid.Count && r.Rigid[i]
                    && Hall.TryExpected(zdo, host, out derivedAt, out derivedTurn))
                { at = derivedAt; derived++; }
                view.transform.position = at;
                placed++;
            }
            Blackbox.Line(string.Format("{0} ends {1} after {2:0.0}s: ",
                r.Sinking ? "SINK" : "RISE", Tag(r.HallId), Time.time - r.Started)
                + string.Format("{0} object(s) placed, {1} of them from the host's record; ", placed, derived)
                + "hostRecordY=" + (host == null ? "none" : host.GetPosition().y.ToString("0.0")));

            // Re-enables only the syncs that Rescan switched off, then refreshes the hall's effect
            // areas.
            foreach (ZSyncTransform t in r.Suspended) if (t != null) t.enabled = true;
            r.Suspended.Clear();
            EffectAreas.RefreshHall(r.HallId);
        }

        /// <summary>
        /// Finds this hall's objects again: those hosted by it and the host
        /// itself. Their transform sync is suspended while they move.
        /// </summary>
        private static void Rescan(Rising r)
        {
            // Both lists are cleared first, so a missing scene leaves the move with no objects
            // this tick.
            r.Objects.Clear();
            r.Rigid.Clear();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (var pair in scene.m_instances)
            {
                ZDO zdo = pair.Key;
                ZNetView view = pair.Value;
                if (zdo == null || view == null) continue;
                // An object belongs to the hall when its LH_host names the hall or when it is the
                // host itself.
                bool mine = zdo.GetString("LH_host", "") == r.HallId
                         || Hall.GetId(zdo) == r.HallId;
                if (!mine) continue;
                /// A vehicle that is not the host itself is left alone.
                if (Hall.GetId(zdo) != r.HallId && Hall.IsVehicle(view.gameObject)) continue;
                var sync = view.GetComponentInChildren<ZSyncTransform>();
                // A sync that is already disabled, including one suspended on an earlier tick, is
                // not added again.
                if (sync != null && sync.enabled)
                {
                    sync.enabled = false;
                    r.Suspended.Add(sync);
                }
                // A host found here replaces the record taken at Begin. One that Begin could not
                // find also gives the height the move is measured from.
                if (Hall.GetId(zdo) == r.HallId)
                {
                    if (r.HostY == float.MaxValue) r.HostY = zdo.GetPosition().y;
                    r.Host = zdo;
                }
                r.Objects.Add(view);
                /// Building pieces without a sync of their own are placed from
                /// the host's record.
                r.Rigid.Add(sync == null && view.GetComponent<WearNTear>() != null);
            }
        }

        /// <summary>A move still running this long is reported in the log.</summary>
        private const float TimeoutAfter = 60f;

        /// <summary>
        /// Moves in progress, at most one per hall id. Begin adds to it and Tick removes finished
        /// moves.
        /// </summary>
        private static readonly List<Rising> Active = new List<Rising>();
    }
}

/*
 * Keeps the hall nearest the local player built and seated, but only during a watch window that
 * callers open with WatchFor. A Harmony postfix on Hud.Update calls Sweep at most every two
 * seconds. Sweep finds the nearest leviathan, reads its hall ID from the host ZDO, and skips it
 * while a raise animates. Otherwise it asks Hall to build and then reseat it.
 */
using HarmonyLib;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// While watching, makes sure the hall nearest the local player is built and seated.
    /// </summary>
    internal static class HallPresence
    {
        /// <summary>How far from the local player to look for a hall's leviathan.</summary>
        private const float LookRange = 250f;

        /// <summary>
        /// The range passed to the build check around the local player's position.
        /// </summary>
        private const float BuildRange = 150f;

        /// <summary>
        /// Game time at which watching stops; it starts at zero, so nothing is watched until
        /// WatchFor is first called.
        /// </summary>
        private static float _until;

        /// <summary>
        /// Only ever extends the window: at time 100, WatchFor(10) sets 110, and a later
        /// WatchFor(3) at time 105 leaves it at 110.
        /// </summary>
        internal static void WatchFor(float seconds)
        {
            float t = Time.time + seconds;
            if (t > _until) _until = t;
        }

        internal static bool Watching => Time.time < _until;

        /// <summary>
        /// While watching, find the nearest hall and make sure it is built and seated.
        /// </summary>
        internal static void Sweep()
        {
            if (!Watching) return;
            Player local = Player.m_localPlayer;
            if (local == null) return;
            if (ZNetScene.instance == null || ZDOMan.instance == null) return;

            Leviathan leviathan = LeviathanAnchor.FindNearest(local.transform.position, LookRange);
            if (leviathan == null) return;
            ZDO host = leviathan.m_nview != null ? leviathan.m_nview.GetZDO() : null;
            string hallId = host != null ? Hall.GetId(host) : null;
            if (string.IsNullOrEmpty(hallId)) return;

            // A raise in progress is not a hall in trouble; leave it alone while it animates.
            if (Surfacing.Animating(hallId)) return;

            // The build check is centred on the player with the narrower BuildRange, not on the
            // hall that LookRange found.
            Hall.EnsureBuilt(hallId, local.transform.position, BuildRange);

            // Runs even when EnsureBuilt did nothing.
            Hall.Reseat(hallId);
        }
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class HallPresenceTick
    {
        private const float Every = 2f;
        private static float _next;

        private static void Postfix()
        {
            if (Time.time < _next) return;
            // The next slot is booked before sweeping, so a sweep that throws is retried two
            // seconds later rather than every frame.
            _next = Time.time + Every;
            try
            {
                HallPresence.Sweep();
            }
            catch (System.Exception e)
            {
                // Caught and logged so a failing sweep does not throw out of the Hud.Update
                // postfix.
                Plugin.Log.LogError($"Hall presence sweep failed: {e}");
            }
        }
    }
}

/*
 * Keeps at most one minimap pin on this client, marking the latest call. Show removes the earlier
 * pin before adding a new one. When the configured lifetime is positive, it also schedules Clear
 * to remove that pin once that time runs out, unless a newer pin has replaced it.
 */
using System;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Drops ONE map pin where you've called from, so you can find your way
    /// back — without cluttering your map out on the sea.
    ///
    /// Calling again replaces the pin rather than stacking pins, and it is
    /// cleared after a while so a pin nobody's looking at doesn't linger.
    /// </summary>
    internal static class MapPing
    {
        /// <summary>The one pin placed. Minimap pins are per-client state,
        /// so only the caller's own map gets it.</summary>
        private static Minimap.PinData _pin;

        /// <summary>
        /// One pin, replacing any earlier one, cleared after the configured
        /// number of seconds.
        /// </summary>
        internal static void Show(Vector3 pos, string label)
        {
            // Only an explicit off setting stops the pin; with no config entry it is shown.
            if (Plugin.PingOnArrival != null && !Plugin.PingOnArrival.Value) return;

            Minimap map = Minimap.instance;
            if (map == null) return;

            Clear();

            try
            {
                _pin = map.AddPin(pos, Minimap.PinType.Icon3, label, false, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not place the map pin: " + e.Message);
                return;
            }

            // Defaults to 45 seconds with no config entry; zero or less keeps the pin until the
            // next call replaces it.
            float lifetime = Plugin.PingSeconds != null ? Plugin.PingSeconds.Value : 45f;
            Minimap.PinData pin = _pin;
            if (lifetime > 0f) Scheduler.After(lifetime, () => { if (_pin == pin) Clear(); });
        }

        internal static void Clear()
        {
            // The field is emptied first, so a failed removal is not retried and a repeated call
            // does nothing.
            Minimap.PinData pin = _pin;
            _pin = null;
            if (pin == null) return;

            try
            {
                Minimap map = Minimap.instance;
                if (map != null) map.RemovePin(pin);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not remove the map pin: " + e.Message);
            }
        }
    }
}

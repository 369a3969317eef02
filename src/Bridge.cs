/*
 * The gangway: a walk of the game's own wooden pieces from the hall's edge to the nearest shore.
 * Measure reads the hall's outer edges from its loaded pieces on the asking machine, in the host's
 * own frame, and Remember keeps the latest of them on the server. Raise lays the deck from the edge
 * on the player's side toward the nearest ground above the water, with stations of uprights and
 * torches and a roof over all but the open ends. Every piece carries LH_bridge = hall id on its
 * record, which is all that Exists and Remove look at, so they work with nothing loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Lays, finds and takes down the gangway of a hall.
    /// </summary>
    internal static class Bridge
    {
        /// <summary>The hall id on every gangway piece's record.</summary>
        internal const string Key = "LH_bridge";

        private const string Deck = "wood_floor";
        private const string Upright = "wood_pole2";
        private const string Torch = "piece_groundtorch_wood";
        private const string Roof = "wood_roof";

        /// <summary>Length and width of one deck tile.</summary>
        private const float Tile = 2f;

        /// <summary>The directions measured around the hall, fifteen degrees apart.</summary>
        private const int Headings = 24;

        /// <summary>The latest edges each hall was measured with, as Measure writes them.</summary>
        private static readonly Dictionary<string, string> Remembered = new Dictionary<string, string>();

        internal static bool IsOurs(GameObject go)
        {
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            return zdo != null && !string.IsNullOrEmpty(zdo.GetString(Key, ""));
        }

        /// <summary>
        /// The outermost loaded piece of the hall in each heading, in the host's frame, written
        /// "x,y,z;x,y,z;...". Null when no piece of the hall is loaded here.
        /// </summary>
        internal static string Measure(string hallId)
        {
            ZNetScene scene = ZNetScene.instance;
            ZDO host = Hall.FindHostZdo(hallId);
            if (scene == null || host == null) return null;

            Vector3 origin = host.GetPosition();
            Quaternion inverse = Quaternion.Inverse(host.GetRotation());
            List<Vector3> seen = new List<Vector3>();
            foreach (ZDO member in Hall.Members(hallId, host.m_uid))
            {
                ZNetView view = scene.FindInstance(member);
                if (view == null || view.GetComponent<Piece>() == null || IsOurs(view.gameObject)) continue;
                seen.Add(inverse * (view.transform.position - origin));
            }
            if (seen.Count == 0) return null;

            // The farthest reach in each heading first, then the lowest piece within a tile of it,
            // so a roof's overhang does not lift the edge off the floor.
            float[] reach = new float[Headings];
            foreach (Vector3 p in seen)
            {
                int slot = Slot(p);
                reach[slot] = Mathf.Max(reach[slot], Flat(p));
            }
            Vector3?[] edge = new Vector3?[Headings];
            foreach (Vector3 p in seen)
            {
                int slot = Slot(p);
                if (Flat(p) < reach[slot] - Tile) continue;
                if (edge[slot] == null || p.y < edge[slot].Value.y)
                    edge[slot] = p;
            }

            StringBuilder sb = new StringBuilder();
            foreach (Vector3? e in edge)
            {
                if (e == null) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Number(e.Value.x)).Append(',').Append(Number(e.Value.y)).Append(',').Append(Number(e.Value.z));
            }
            return sb.ToString();
        }

        /// <summary>The server keeps only the latest edges of each hall.</summary>
        internal static void Remember(string hallId, string edges)
        {
            if (string.IsNullOrEmpty(hallId) || string.IsNullOrEmpty(edges)) return;
            Remembered[hallId] = edges;
        }

        /// <summary>
        /// Lays the gangway from the edge nearest the player to the nearest shore in reach. A
        /// refusal always comes with a reason.
        /// </summary>
        internal static bool Raise(string hallId, Vector3 playerPos, out string why)
        {
            why = null;
            ZoneSystem zones = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;
            if (zones == null || scene == null || !Ocean.CanMeasure) { why = "World not ready."; return false; }
            ZDO host = Hall.FindHostZdo(hallId);
            if (host == null) { why = "No such hall."; return false; }
            if (Hall.IsStowed(host)) { why = "The hall is beneath the sea."; return false; }

            // The server measures for itself when no edges came with the request.
            string edges;
            if (!Remembered.TryGetValue(hallId, out edges)) edges = Measure(hallId);
            List<Vector3> local = Parse(edges);
            if (local.Count == 0) { why = "The hall's edge has not been seen — stand near it and try again."; return false; }

            // The edge on the player's side: the one nearest them on the flat.
            Vector3 origin = host.GetPosition();
            Quaternion turn = host.GetRotation();
            Vector3 start = origin;
            float nearest = float.MaxValue;
            foreach (Vector3 l in local)
            {
                Vector3 w = origin + turn * l;
                float d = Flat(w - playerPos);
                if (d < nearest) { nearest = d; start = w; }
            }

            // The nearest shore in any heading that leads away from the hall.
            float max = Plugin.BridgeMaxLength != null ? Plugin.BridgeMaxLength.Value : 250f;
            int most = Mathf.FloorToInt(max / Tile);
            Vector3 outward = start - origin; outward.y = 0f;
            outward = outward.sqrMagnitude < 0.01f ? Vector3.zero : outward.normalized;
            Vector3 dir = Vector3.zero;
            int tiles = int.MaxValue;
            for (int deg = 0; deg < 360; deg += 5)
            {
                Vector3 d = Quaternion.Euler(0f, deg, 0f) * Vector3.forward;
                if (outward != Vector3.zero && Vector3.Dot(d, outward) < 0.25f) continue;
                for (int i = 0; i < most && i + 1 < tiles; i++)
                {
                    Vector3 p = Along(start, d, i);
                    if (!(Ocean.GroundAt(p.x, p.z) > zones.m_waterLevel)) continue;
                    tiles = i + 1;
                    dir = d;
                    break;
                }
            }
            if (tiles == int.MaxValue) { why = string.Format("No shore within {0:0}m of the hall's edge.", max); return false; }

            int every = Plugin.BridgeStationEvery != null ? Mathf.Max(0, Plugin.BridgeStationEvery.Value) : 2;
            int open = Plugin.BridgeOpenEnd != null ? Mathf.Max(0, Plugin.BridgeOpenEnd.Value) : 3;
            if (scene.GetPrefab(Deck) == null || (every > 0 && (scene.GetPrefab(Upright) == null || scene.GetPrefab(Torch) == null))
                || (tiles > 2 * open && scene.GetPrefab(Roof) == null))
            {
                why = "The game's wooden pieces could not be found.";
                return false;
            }

            // The deck runs straight from the hall's edge down (or up) to the ground at the shore.
            Vector3 last = Along(start, dir, tiles - 1);
            float fromY = start.y;
            float toY = Ocean.GroundAt(last.x, last.z) + 0.05f;
            float step = tiles > 1 ? (toY - fromY) / (tiles - 1) : 0f;
            Quaternion slope = Quaternion.LookRotation(dir * Tile + Vector3.up * step);
            Quaternion level = Quaternion.LookRotation(dir);
            Vector3 right = Vector3.Cross(Vector3.up, dir);

            int laid = 0;
            for (int i = 0; i < tiles; i++)
            {
                Vector3 at = Along(start, dir, i);
                at.y = tiles > 1 ? fromY + step * i : toY;
                if (Place(scene, Deck, at, slope, hallId)) laid++;
                if (every > 0 && i % every == 0)
                    foreach (float side in new[] { -1f, 1f })
                    {
                        if (Place(scene, Upright, at + right * (side * Tile * 0.5f) + Vector3.up * 1f, level, hallId)) laid++;
                        if (Place(scene, Torch, at + right * (side * Tile * 0.3f), level, hallId)) laid++;
                    }
                if (i >= open && i < tiles - open && Place(scene, Roof, at + Vector3.up * Tile, slope, hallId)) laid++;
            }

            Plugin.Log.LogInfo($"Gangway for hall {Short(hallId)}: {tiles} deck tile(s), {tiles * Tile:0}m to the shore, {laid} piece(s).");
            Blackbox.Line($"bridge {Short(hallId)}: from {start:F1} heading {dir:F2}, {tiles} tile(s), {laid} piece(s)");
            return true;
        }

        /// <summary>Whether any record carries this hall's gangway tag.</summary>
        internal static bool Exists(string hallId)
        {
            if (string.IsNullOrEmpty(hallId) || ZDOMan.instance == null) return false;
            foreach (KeyValuePair<ZDOID, ZDO> kv in ZDOMan.instance.m_objectsByID)
                if (kv.Value != null && kv.Value.GetString(Key, "") == hallId) return true;
            return false;
        }

        /// <summary>
        /// Destroys every gangway piece of the hall, loaded or not, and forgets its edges; returns
        /// how many went.
        /// </summary>
        internal static int Remove(string hallId)
        {
            if (string.IsNullOrEmpty(hallId)) return 0;
            Remembered.Remove(hallId);
            if (ZDOMan.instance == null) return 0;

            // Gathered first: destroying changes the table being read.
            List<ZDO> pieces = new List<ZDO>();
            foreach (KeyValuePair<ZDOID, ZDO> kv in ZDOMan.instance.m_objectsByID)
                if (kv.Value != null && kv.Value.GetString(Key, "") == hallId) pieces.Add(kv.Value);

            ZNetScene scene = ZNetScene.instance;
            int n = 0;
            foreach (ZDO z in pieces)
            {
                try
                {
                    // A loaded piece goes through the scene, a record alone through ZDOMan.
                    ZNetView v = scene != null ? scene.FindInstance(z) : null;
                    if (v != null && v.IsValid())
                    {
                        v.ClaimOwnership();
                        scene.Destroy(v.gameObject);
                    }
                    else
                    {
                        z.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(z);
                    }
                    n++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Taking down the gangway of hall " + Short(hallId) + ": " + e.Message);
                }
            }
            if (n > 0) Plugin.Log.LogInfo($"Gangway for hall {Short(hallId)}: {n} piece(s) taken down.");
            return n;
        }

        private static bool Place(ZNetScene scene, string name, Vector3 pos, Quaternion rot, string hallId)
        {
            GameObject prefab = scene.GetPrefab(name);
            if (prefab == null) return false;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
            {
                // Untagged it could never be taken down again.
                if (go != null) UnityEngine.Object.Destroy(go);
                return false;
            }
            zdo.Set(Key, hallId);
            return true;
        }

        // The middle of deck tile i; the first one starts a tile's half beyond the edge piece's
        // middle, where a floor of the hall ends.
        private static Vector3 Along(Vector3 start, Vector3 dir, int i) => start + dir * (Tile * (i + 1));

        private static List<Vector3> Parse(string edges)
        {
            List<Vector3> list = new List<Vector3>();
            if (string.IsNullOrEmpty(edges)) return list;
            foreach (string part in edges.Split(';'))
            {
                string[] coords = part.Split(',');
                float x, y, z;
                if (coords.Length == 3 && float.TryParse(coords[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(coords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    && float.TryParse(coords[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    list.Add(new Vector3(x, y, z));
            }
            return list;
        }

        private static int Slot(Vector3 p)
        {
            int slot = Mathf.RoundToInt(Mathf.Atan2(p.x, p.z) * Mathf.Rad2Deg / (360f / Headings));
            return ((slot % Headings) + Headings) % Headings;
        }

        private static float Flat(Vector3 p) => Mathf.Sqrt(p.x * p.x + p.z * p.z);

        private static string Number(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        private static string Short(string id) => id.Substring(0, Mathf.Min(8, id.Length));
    }
}

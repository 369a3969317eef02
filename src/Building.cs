/*
 * Keeps a server-side log of changes to hall pieces, which are recognised by a non-empty LH_host
 * string on their records. Harmony prefixes on WearNTear report hammer removals and other
 * destructions as they happen, and clients pass those reports to the server through routed RPCs.
 * The server also hooks the record manager's destroy event and, every SweepEvery seconds, compares
 * all hall records against the previous sweep held in Known. Tick must be called every frame for
 * the sweeps and the client's one-time join request to run. Admin clients that announce themselves
 * receive a backlog of the log file and then every new line, which they store in a local rotating
 * file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Keeps the building log. A piece taken down by the hammer, or
    /// destroyed any other way, is written down the moment it happens, and
    /// every record the game destroys is noted with whoever held it. Every
    /// couple of minutes the register is also compared against the last
    /// look, using the hall key the pieces carry, so that pieces which left
    /// the register without being destroyed show up as well.
    /// </summary>
    internal static class Ledger
    {
        /// <summary>
        /// A hall record's description, taken from the record when it is seen so that it can still
        /// be described after the record is gone.
        /// </summary>
        private struct Entry
        {
            /// <summary>
            /// Prefab hash; What turns it into a prefab name when the scene knows it, and otherwise
            /// prints the number.
            /// </summary>
            internal int Prefab;
            /// <summary>
            /// Position relative to the hall from Hall.TryLocal, meaningful only when HasHome is
            /// true.
            /// </summary>
            internal Vector3 Home;
            internal bool HasHome;
            /// <summary>
            /// Creator name from the record, empty when none was stored; What prints that as
            /// unknown.
            /// </summary>
            internal string By;
        }

        /// <summary>
        /// Hall key to record id to entry, as of the last sweep. It is replaced wholesale at the
        /// end of each sweep and trimmed by OnGone, so a destroyed record is not later reported as
        /// having left without being destroyed.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<ZDOID, Entry>> Known =
            new Dictionary<string, Dictionary<ZDOID, Entry>>();
        /// <summary>
        /// Peer ids of admin clients that receive forwarded lines; Forward drops any whose peer is
        /// no longer connected.
        /// </summary>
        private static readonly HashSet<long> Watchers = new HashSet<long>();

        /// <summary>
        /// The record manager whose destroy event is subscribed. A different instance triggers a
        /// fresh subscription and resets all server state.
        /// </summary>
        private static ZDOMan _hooked;
        private static float _nextSweep;
        private const float SweepEvery = 120f;
        /// <summary>
        /// At most this many additions and this many departures are listed per hall per sweep; the
        /// rest are only counted.
        /// </summary>
        private const int Detail = 40;

        /// <summary>
        /// The frame in which the hammer last asked for a removal. A
        /// destruction in that same frame is the hammer's and is not
        /// written down a second time.
        /// </summary>
        internal static int HammerFrame = -1;

        /// <summary>
        /// Routed RPC names: Note carries a client's report to the server, Watch is a client's
        /// announcement, and Watched carries log text from the server to an admin.
        /// </summary>
        private const string Note = "LH_Note";
        private const string Watch = "LH_Watch";
        private const string Watched = "LH_Watched";

        /// <summary>
        /// Sorted, comma-joined player names last written by Roll; null until the first roll, so
        /// the first roll always writes a line.
        /// </summary>
        private static string _online;
        /// <summary>
        /// The ZNet the Watch request was sent for, so it is sent once per connection; cleared
        /// whenever there is no ZNet.
        /// </summary>
        private static ZNet _asked;
        /// <summary>
        /// Set while Forward is sending, so a line written during sending is not forwarded again
        /// recursively.
        /// </summary>
        private static bool _forwarding;
        /// <summary>
        /// Once the first failure has been logged, later failures in Tick are swallowed silently
        /// while Tick keeps running every frame.
        /// </summary>
        private static bool _complained;

        /// <summary>
        /// Installs the server's listeners at start.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            // All three handlers are registered on every machine. OnNote and OnWatch return unless
            // this machine is the server, and OnWatched ignores anything not sent by the server
            // peer.
            rpc.Register<string>(Note, OnNote);
            rpc.Register<string>(Watch, OnWatch);
            rpc.Register<string>(Watched, OnWatched);
        }

        /// <summary>
        /// One pass per frame, from Plugin.Update.
        /// </summary>
        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            if (net == null) { _asked = null; return; }

            try
            {
                if (net.IsServer()) ServerTick(net);
                else ClientTick(net);
            }
            catch (System.Exception e)
            {
                if (_complained) return;
                _complained = true;
                Plugin.Log.LogWarning($"The building log stopped: {e}");
            }
        }

        private static void ServerTick(ZNet net)
        {
            ZDOMan records = ZDOMan.instance;
            if (records == null) return;

            // Clearing Known here means the first sweep after a hook reports only a total per hall
            // instead of listing every piece as added.
            if (!ReferenceEquals(_hooked, records))
            {
                _hooked = records;
                records.m_onZDODestroyed += OnGone;
                Known.Clear();
                Watchers.Clear();
                _online = null;
                _nextSweep = Time.time + 45f; // let the load finish first
            }

            // After the initial wait, sweeps run every SweepEvery seconds. The roster is rolled
            // first, so a sweep's lines follow a current ONLINE line.
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + SweepEvery;

            Roll(net);
            Sweep(records);
        }

        /// <summary>
        /// Writes who is logged in whenever that changes, so that anything
        /// lost can be set beside who was there at the time.
        /// </summary>
        private static void Roll(ZNet net)
        {
            // Peers without a name are left out. Sorting makes the string independent of peer
            // order, so only a real change in who is online writes a line: peers B and A give "A,
            // B" in either order.
            List<string> now = new List<string>();
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer != null && !string.IsNullOrEmpty(peer.m_playerName)) now.Add(peer.m_playerName);
            now.Sort();
            string rolled = string.Join(", ", now.ToArray());
            if (rolled == _online) return;
            _online = rolled;
            Blackbox.Line("ONLINE: " + (rolled.Length == 0 ? "nobody" : rolled));
        }

        /// <summary>
        /// Compares the pieces on the register with the last look: what was
        /// added, and what left without being destroyed.
        /// </summary>
        private static void Sweep(ZDOMan records)
        {
            // Gathers only valid records with a non-empty LH_host, grouped by that hall key.
            Dictionary<string, Dictionary<ZDOID, Entry>> now = new Dictionary<string, Dictionary<ZDOID, Entry>>();
            foreach (KeyValuePair<ZDOID, ZDO> pair in records.m_objectsByID)
            {
                ZDO zdo = pair.Value;
                if (zdo == null || !zdo.IsValid()) continue;
                string hall = zdo.GetString("LH_host", "");
                if (string.IsNullOrEmpty(hall)) continue;

                if (!now.TryGetValue(hall, out Dictionary<ZDOID, Entry> set))
                {
                    set = new Dictionary<ZDOID, Entry>();
                    now[hall] = set;
                }
                set[zdo.m_uid] = Describe(zdo);
            }

            foreach (KeyValuePair<string, Dictionary<ZDOID, Entry>> pair in now)
            {
                string shortKey = Short(pair.Key);
                // A hall not seen at the last look, which includes every hall on the first sweep,
                // gets a single count line instead of a listing.
                if (!Known.TryGetValue(pair.Key, out Dictionary<ZDOID, Entry> before))
                {
                    Blackbox.Line($"LEDGER {shortKey}: {pair.Value.Count} piece(s) on the register");
                    continue;
                }

                // added counts records present now but absent at the last look, that is, additions.
                // With 45 new records, 40 are listed and the summary notes that 5 more were not.
                int added = 0;
                foreach (KeyValuePair<ZDOID, Entry> entry in pair.Value)
                    if (!before.ContainsKey(entry.Key))
                    {
                        added++;
                        if (added <= Detail) Blackbox.Line("LEDGER " + shortKey + ": + " + What(entry.Value));
                    }
                // away counts records known last time that are missing now and that OnGone did not
                // remove, meaning they left without a destroy event.
                int away = 0;
                foreach (KeyValuePair<ZDOID, Entry> entry in before)
                    if (!pair.Value.ContainsKey(entry.Key))
                    {
                        away++;
                        if (away <= Detail) Blackbox.Line("LEDGER " + shortKey + ": left the register without being destroyed: " + What(entry.Value));
                    }
                // The summary appears only when something changed, and its overflow note covers
                // additions only.
                if (added > 0 || away > 0)
                    Blackbox.Line($"LEDGER {shortKey}: +{added} since the last look, {pair.Value.Count} on the register"
                        + (added > Detail ? $" ({added - Detail} more additions not listed)" : ""));
            }

            // Halls with no records left are absent from now, so they drop out of Known without a
            // line.
            Known.Clear();
            foreach (KeyValuePair<string, Dictionary<ZDOID, Entry>> pair in now) Known[pair.Key] = pair.Value;
        }

        /// <summary>
        /// A record is about to go out of existence. Only records carrying a
        /// hall key are written down, with who held them and who was online.
        /// </summary>
        private static void OnGone(ZDO zdo)
        {
            try
            {
                if (zdo == null) return;
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer()) return;

                string hall = zdo.GetString("LH_host", "");
                if (string.IsNullOrEmpty(hall)) return; // not one of ours

                // An owner of 0 means nobody held it, and the server's own session id means the
                // server did. Otherwise the peer's name is used, or a fallback when that peer has
                // left.
                long held = zdo.GetOwner();
                string by;
                if (held == 0) by = "nobody";
                else if (held == ZDOMan.GetSessionID()) by = "the server";
                else
                {
                    ZNetPeer peer = net.GetPeer(held);
                    by = peer != null && !string.IsNullOrEmpty(peer.m_playerName)
                        ? peer.m_playerName
                        : "someone no longer connected";
                }

                Blackbox.Line($"GONE {Short(hall)}: - {What(Describe(zdo))}, last at {zdo.GetPosition():F1}; held by {by}; online: {(string.IsNullOrEmpty(_online) ? "not yet counted" : _online)}");

                // Dropping the record from Known keeps the next sweep from also reporting it as
                // having left without being destroyed.
                if (Known.TryGetValue(hall, out Dictionary<ZDOID, Entry> set)) set.Remove(zdo.m_uid);
            }
            catch
            {
                // whoever is taking the record away is not allowed to be
                // stopped by this
            }
        }

        /// <summary>
        /// A note sent by a client, written into the server's log under the
        /// sender's name.
        /// </summary>
        private static void OnNote(long sender, string text)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || string.IsNullOrEmpty(text)) return;
            // Notes are cut to 700 characters before they are written.
            if (text.Length > 700) text = text.Substring(0, 700);
            Blackbox.Line("[" + NameOf(net, sender) + "] " + text);
        }

        /// <summary>
        /// A client says it runs the mod. Only an admin is sent the log's
        /// recent lines and, from then on, every new one.
        /// </summary>
        private static void OnWatch(long sender, string version)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;

            bool admin = HallKeys.IsServerAdmin(sender);
            Blackbox.Line("JOINED: " + NameOf(net, sender) + " runs Leviathan Hall " + version
                + (admin ? " (admin, sent this log)" : ""));

            // NameOf treats sender 0 as the host, and neither the host nor a non-admin gets the
            // backlog or a place in Watchers. The backlog is sent before the sender joins
            // Watchers, so its live marker comes before every forwarded line. A repeated Watch
            // resends the backlog while the set keeps a single entry.
            if (!admin || sender == 0) return;
            SendBacklog(sender);
            Watchers.Add(sender);
        }

        private static void SendBacklog(long who)
        {
            try
            {
                if (ZRoutedRpc.instance == null) return;
                string path = Blackbox.CurrentPath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

                // At most the last 300 lines are sent. A message goes out once the buffer reaches
                // 6000 characters after a whole line is appended. For example, 300 lines of 51
                // characters each (newline included) make two messages of just over 6000
                // characters and a third holding the remaining 65 lines and the live marker.
                string[] all = File.ReadAllLines(path);
                const int last = 300;
                int from = Mathf.Max(0, all.Length - last);
                StringBuilder sb = new StringBuilder();
                sb.Append($"----- the server's last {all.Length - from} line(s), sent {System.DateTime.Now:yyyy-MM-dd HH:mm:ss} server time -----\n");
                for (int i = from; i < all.Length; i++)
                {
                    sb.Append(all[i]).Append('\n');
                    if (sb.Length < 6000) continue; // keep each message small
                    ZRoutedRpc.instance.InvokeRoutedRPC(who, Watched, sb.ToString());
                    sb.Length = 0;
                }
                sb.Append("----- live from here -----\n");
                ZRoutedRpc.instance.InvokeRoutedRPC(who, Watched, sb.ToString());
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not send the log to an admin: " + e.Message);
            }
        }

        /// <summary>
        /// Called from Blackbox after a line is written: anyone listening
        /// gets the same thing.
        /// </summary>
        internal static void Forward(string stamped)
        {
            // Returns at once when nobody is listening, when already forwarding, or when this is
            // not a running server.
            if (Watchers.Count == 0 || _forwarding) return;
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZRoutedRpc.instance == null) return;

            _forwarding = true;
            try
            {
                // Disconnected watchers are collected and removed after the loop, because a
                // HashSet cannot change while it is being enumerated.
                List<long> gone = null;
                foreach (long who in Watchers)
                {
                    if (net.GetPeer(who) == null)
                    {
                        (gone ?? (gone = new List<long>())).Add(who);
                        continue;
                    }
                    ZRoutedRpc.instance.InvokeRoutedRPC(who, Watched, stamped);
                }
                if (gone != null) foreach (long who in gone) Watchers.Remove(who);
            }
            catch
            {
            }
            finally
            {
                _forwarding = false;
            }
        }

        private static void ClientTick(ZNet net)
        {
            // Asks once per ZNet instance, and only after the local player exists, announcing the
            // mod's version to the server.
            if (ReferenceEquals(_asked, net)) return;
            if (Player.m_localPlayer == null || ZRoutedRpc.instance == null) return;
            _asked = net;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Watch, Plugin.VERSION);
        }

        private static void OnWatched(long sender, string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text) || ZRoutedRpc.instance == null) return;
                // Only text from the server peer is stored, in a separate file beside this
                // machine's own log.
                if (sender != ZRoutedRpc.instance.GetServerPeerID()) return;
                string folder = Blackbox.Folder;
                string path = Path.Combine(folder, "server-trace.log");
                FileInfo info = new FileInfo(path);
                // Past 2,000,000 bytes the file is moved to the .prev name, replacing any older
                // one, so at most two files are kept.
                if (info.Exists && info.Length > 2000000)
                {
                    string old = Path.Combine(folder, "server-trace.prev.log");
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
                // Backlog chunks already end in a newline; anything else gets one so that entries
                // stay on their own lines.
                File.AppendAllText(path, text.EndsWith("\n") ? text : text + "\n");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Something that matters, written to this machine's log. On a
        /// client it is also sent to the server, whose log is the one that
        /// is kept.
        /// </summary>
        internal static void Report(string text, bool alreadyWritten = false)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                // alreadyWritten lets a caller that has written the line itself skip the local
                // write and only forward it. On the server nothing is forwarded, since the local
                // log is the one that is kept.
                if (!alreadyWritten) Blackbox.Line(text);

                ZNet net = ZNet.instance;
                if (net != null && !net.IsServer() && ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Note, text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The hammer taking a piece of a hall down.
        /// </summary>
        internal static void Hammered(WearNTear piece)
        {
            ZDO zdo = RecordOf(piece, out string hall);
            if (zdo == null) return;
            // Reported by whichever machine runs the removal, with no ownership check.
            Report("HAMMER " + Short(hall) + ": took down " + What(Describe(zdo)), false);
        }

        /// <summary>
        /// A piece of a hall destroyed without the hammer: damage, decay or
        /// lost support. Skipped in the frame of a hammer removal, and
        /// written only by the piece's owner.
        /// </summary>
        internal static void Broke(WearNTear piece)
        {
            // A destroy in the same frame as a removal RPC counts as the hammer's.
            if (HammerFrame == Time.frameCount) return;
            ZDO zdo = RecordOf(piece, out string hall);
            if (zdo == null) return;
            ZNetView view = piece.GetComponent<ZNetView>();
            // Only the owning machine reports, so a piece seen by several players is written once.
            if (view == null || !view.IsOwner()) return;
            // Health prints as -1 when the record holds none.
            Report("BROKE " + Short(hall) + ": " + What(Describe(zdo))
                + $" was destroyed without a hammer (damage, decay or lost support);"
                + $" health on record {zdo.GetFloat(ZDOVars.s_health, -1f):0}",
                false);
        }

        /// <summary>
        /// Returns the piece's record and its hall key, or null when the piece, its view or its
        /// record is missing or it carries no hall key.
        /// </summary>
        private static ZDO RecordOf(WearNTear piece, out string hall)
        {
            hall = null;
            if (piece == null) return null;
            ZNetView view = piece.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return null;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return null;
            hall = zdo.GetString("LH_host", "");
            return string.IsNullOrEmpty(hall) ? null : zdo;
        }

        private static Entry Describe(ZDO zdo)
        {
            return new Entry
            {
                Prefab = zdo.GetPrefab(),
                By = zdo.GetString(ZDOVars.s_creatorName, ""),
                HasHome = Hall.TryLocal(zdo, out Vector3 home),
                Home = home
            };
        }

        /// <summary>
        /// Produces text like 'name' home (x, y, z), built by someone, with the prefab hash
        /// standing in for the name when no scene prefab matches.
        /// </summary>
        private static string What(Entry e)
        {
            string name = e.Prefab.ToString();
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(e.Prefab) : null;
            if (prefab != null) name = prefab.name;
            return "'" + name + "' " + (e.HasHome ? "home " + e.Home.ToString("F1") : "no home recorded")
                + ", built by " + (string.IsNullOrEmpty(e.By) ? "unknown" : e.By);
        }

        /// <summary>
        /// Falls back to the numeric peer id when the peer is gone or has no name.
        /// </summary>
        private static string NameOf(ZNet net, long sender)
        {
            if (sender == 0) return "the host";
            ZNetPeer peer = net.GetPeer(sender);
            return peer != null && !string.IsNullOrEmpty(peer.m_playerName) ? peer.m_playerName : sender.ToString();
        }

        private static string Short(string hallId)
        {
            // First eight characters, or the whole key when it is shorter, and ? for an empty key.
            return string.IsNullOrEmpty(hallId) ? "?" : hallId.Substring(0, Mathf.Min(8, hallId.Length));
        }
    }

    /// <summary>
    /// The hammer's removal of a piece, written down before it goes.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Remove")]
    internal static class LedgerHammerPatch
    {
        /// <summary>
        /// Runs before the game removes the piece, while its record can still be read. The empty
        /// catch lets the removal go ahead whatever happens here.
        /// </summary>
        private static void Prefix(WearNTear __instance)
        {
            try { Ledger.Hammered(__instance); } catch { }
        }
    }

    /// <summary>
    /// Marks the frame in which a removal was asked for.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
    internal static class LedgerRemovingPatch
    {
        private static void Prefix()
        {
            // Only the frame number is stored, and Broke compares against it.
            Ledger.HammerFrame = Time.frameCount;
        }
    }

    /// <summary>
    /// Destruction of hall pieces, reported by Broke before the game's own destroy runs. Errors are
    /// swallowed so that the destroy always proceeds.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    internal static class LedgerBrokePatch
    {
        private static void Prefix(WearNTear __instance)
        {
            try { Ledger.Broke(__instance); } catch { }
        }
    }
}

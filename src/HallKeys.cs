/*
 * Stores and checks who holds keys to a hall, as a set of player IDs kept in one string on the
 * hall's host ZDO. Keys parses that string, Grant rewrites it sorted, and Release clears it.
 * PlayerOf and PositionOf turn an RPC sender into a player ID and a position, with the server
 * itself standing for the local player. MayCommand and Claim combine these: they look up the host
 * ZDO by hall ID, measure the sender's distance to it, and grant a key only within ClaimRange.
 * MayJoin and IsServerAdmin answer narrower yes/no questions from the same data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Key holders decide who may enter and command a hall. They are kept as a list of player IDs
    /// on the hall's host ZDO.
    ///
    /// The list is stored as one comma-separated ZDO string. It is sorted on every write, so equal
    /// lists serialize identically.
    ///
    /// Key holders are keyed by PLAYER ID, so groups sharing a host stay distinct.
    /// </summary>
    internal static class HallKeys
    {
        /// <summary>
        /// ZDO string field that holds the comma-separated key list; Keys, Grant and Release all
        /// read or write it under this name.
        /// </summary>
        internal const string KeysKey = "LH_keys";

        /// <summary>
        /// How close to the hall a player must stand to claim a key.
        /// </summary>
        internal const float ClaimRange = 80f;

        /// <summary>
        /// Parses the stored string into a set, skipping pieces that are not numbers or are zero
        /// and collapsing repeats, so "5,,0,x,5" yields just {5}. A null host or an empty string
        /// gives an empty set, which callers treat as a hall with no holders. The set is a fresh
        /// copy, so changing it never touches the ZDO.
        /// </summary>
        internal static HashSet<long> Keys(ZDO host)
        {
            HashSet<long> list = new HashSet<long>();
            if (host == null) return list;
            string raw = host.GetString(KeysKey, "");
            if (string.IsNullOrEmpty(raw)) return list;
            foreach (string part in raw.Split(','))
            {
                if (long.TryParse(part, out long id) && id != 0) list.Add(id);
            }

            return list;
        }

        /// <summary>
        /// Adds one holder and writes the list back only when the ID is new, so a repeat grant
        /// costs no ZDO write and logs nothing. The zero ID is refused here, matching Keys, which
        /// would drop it on read anyway.
        /// </summary>
        internal static void Grant(ZDO host, long playerId)
        {
            if (host == null || playerId == 0) return;
            HashSet<long> list = Keys(host);
            if (!list.Add(playerId)) return;

            // Sorted, so the ZDO holds one canonical spelling of the list.
            List<long> sorted = new List<long>(list);
            // For example, holders {42, 7} plus 19 are written as "7,19,42", whatever order they
            // were added in.
            sorted.Sort();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < sorted.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(sorted[i]);
            }

            host.Set(KeysKey, sb.ToString());
            Plugin.Log.LogInfo($"Granted a hall key to player {playerId} ({sorted.Count} holder(s)).");
        }

        /// <summary>
        /// The player ID behind an RPC sender: the local player for the server itself, otherwise
        /// the peer's player. Zero when unknown.
        /// </summary>
        internal static long PlayerOf(long sender)
        {
            // Sender zero or the server's own UID means the call came from this machine, so the
            // local player answers; with no local player this yields zero.
            if (sender == 0 || (ZNet.instance != null && sender == ZNet.GetUID()))
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;

            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            return peer != null ? peer.m_playerID : 0;
        }

        /// <summary>
        /// Is this sender the server itself or a peer on the server's admin list?
        /// </summary>
        internal static bool IsServerAdmin(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            // The server itself counts as admin without any list check, and so does sender zero.
            if (sender == 0 || sender == ZNet.GetUID()) return true;

            ZNetPeer peer = net.GetPeer(sender);
            // A peer with no socket has no host name to check, so it is refused.
            if (peer == null || peer.m_socket == null) return false;
            string hostName = peer.m_socket.GetHostName();
            return !string.IsNullOrEmpty(hostName) && net.IsAdmin(hostName);
        }

        /// <summary>
        /// Drop every key off a hall's ZDO and give back how many there were.
        /// </summary>
        internal static int Release(ZDO host)
        {
            if (host == null) return 0;
            // Counted before clearing so the caller can report how many keys were dropped; the
            // empty string written next reads back as an empty set.
            int count = Keys(host).Count;
            host.Set(KeysKey, "");
            return count;
        }

        /// <summary>
        /// Where an RPC's sender is standing: the local player's position for the server itself,
        /// otherwise the peer's REF position. False when there's nothing to measure, so a caller
        /// can refuse rather than guess.
        /// </summary>
        internal static bool PositionOf(long sender, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (sender == 0 || (ZNet.instance != null && sender == ZNet.GetUID()))
            {
                if (Player.m_localPlayer == null) return false;
                pos = Player.m_localPlayer.transform.position;
                return true;
            }

            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null) return false;
            // Any peer that is found yields true, so only a missing peer or a missing local player
            // makes this fail.
            pos = peer.GetRefPos();
            return true;
        }

        // ---------- receiving end ----------

        /// <summary>
        /// May this player join the hall? A hall with no key holders admits anyone; otherwise only
        /// key holders.
        /// </summary>
        internal static bool MayJoin(ZDO host, long playerId)
        {
            // An unknown hall or player is refused outright, before the open-hall rule below is
            // considered.
            if (host == null) return false;
            if (playerId == 0) return false;
            HashSet<long> list = Keys(host);
            return list.Count == 0 || list.Contains(playerId);
        }

        /// <summary>
        /// Is this sender allowed to command this hall? An unknown hall refuses. When the key list
        /// is EMPTY the command is allowed and the sender's player, if known and standing within
        /// <see cref="ClaimRange"/> of the hall, is granted the first key; otherwise only key
        /// holders may command.
        /// </summary>
        internal static bool MayCommand(string hallId, long sender)
        {
            ZDO host = Hall.FindHostZdo(hallId);
            if (host == null) return false;
            long playerId = PlayerOf(sender);
            HashSet<long> keys = Keys(host);
            // An unclaimed hall accepts the command in every case; the range check only decides
            // whether the sender also becomes the first holder. A sender 90 m away is obeyed but
            // gets no key, so the hall stays open to the next sender.
            if (keys.Count == 0)
            {
                if (playerId != 0
                    && PositionOf(sender, out Vector3 pos)
                    && Vector3.Distance(pos, host.GetPosition()) <= ClaimRange)
                {
                    Grant(host, playerId);
                }

                return true;
            }

            // Player ID zero can never match here, because Keys drops zeros on read.
            if (playerId != 0 && keys.Contains(playerId)) return true;

            Plugin.Log.LogWarning($"Refused a command for hall {hallId.Substring(0, 8)} from player {playerId} — not a key holder.");
            return false;
        }

        /// <summary>
        /// Grant the sender a key, measured from where THEY are standing rather than from a stored
        /// position. Refused when the sender's position is unknown or farther than
        /// <see cref="ClaimRange"/> from the hall.
        /// </summary>
        internal static void Claim(string hallId, long sender)
        {
            ZDO host = Hall.FindHostZdo(hallId);
            if (host == null) return;

            long playerId = PlayerOf(sender);
            if (playerId == 0) return;
            // An existing holder returns early, so no position is needed and nothing is logged.
            if (Keys(host).Contains(playerId)) return;

            if (!PositionOf(sender, out Vector3 pos))
            {
                Plugin.Log.LogWarning($"Cannot place player {playerId} — no key granted.");
                return;
            }

            // Honest use is already close; this only stops a key being granted from across the world.
            float d = Vector3.Distance(pos, host.GetPosition());
            // With ClaimRange at 80, a sender measured at exactly 80 m still gets a key, while one
            // at 81 m is refused and logged.
            if (d > ClaimRange)
            {
                Plugin.Log.LogWarning(
                    $"Player {playerId} asked for a key to hall {hallId.Substring(0, 8)} " +
                    $"from {d:0}m away — refused.");
                return;
            }

            // Grant re-reads the list, so a key added between the check above and this call is not
            // written twice.
            Grant(host, playerId);
        }
    }
}

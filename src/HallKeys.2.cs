using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Access to a hall is a relationship a player has with the hall — keys
    /// held on its host ZDO. An empty set means nobody holds a key yet, and
    /// the first player to command the hall is given one.
    /// </summary>
    internal static class HallKeys
    {
        internal const string KeysKey = "LH_keys";

        /// <summary>
        /// How far a player may be from the hall's host when they ask for a
        /// key. Within this: they get one. Beyond it: the request is refused.
        /// </summary>
        internal const float ClaimRange = 80f;

        /// <summary>The ids currently holding a key.</summary>
        internal static HashSet<long> Keys(ZDO host)
        {
            var s = new HashSet<long>();
            if (host == null) return s;
            // Entries that fail to parse, or that are 0, are dropped. If none remain, the set is
            // empty.
            var raw = host.GetString(KeysKey, "");
            if (string.IsNullOrEmpty(raw)) return s;
            foreach (var p in raw.Split(','))
            {
                if (long.TryParse(p, out var id) && id != 0) s.Add(id);
            }
            return s;
        }

        /// <summary>
        /// Adds a player to the host's key set, stored sorted and
        /// comma-separated.
        /// </summary>
        internal static void Grant(ZDO host, long playerId)
        {
            if (host == null || playerId == 0) return;
            var s = Keys(host);
            // An existing holder causes no write. Sorting gives one string per set: {7,3} is
            // stored as "3,7".
            if (!s.Add(playerId)) return;
            var ids = new List<long>(s);
            ids.Sort();
            var sb = new StringBuilder();
            for (int i = 0; i < ids.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(ids[i]);
            }
            host.Set(KeysKey, sb.ToString());
            Plugin.Log.LogInfo($"Granted a hall key to player {playerId} ({ids.Count} holder(s)).");
        }

        /// <summary>
        /// The player id a peer stands for; the local player's for this peer.
        /// 0 when the sender is gone.
        /// </summary>
        internal static long PlayerOf(long sender)
        {
            var zn = ZNet.instance;
            // A sender of 0, or this peer's own id, stands for the local player.
            if (sender == 0 || (zn != null && sender == ZNet.GetUID()))
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            var peer = zn != null ? zn.GetPeer(sender) : null;
            return peer != null ? peer.m_playerID : 0L;
        }

        /// <summary>
        /// A peer's position, or false when there is none.
        /// </summary>
        internal static bool PositionOf(long sender, out Vector3 pos)
        {
            pos = Vector3.zero;
            var zn = ZNet.instance;
            if (sender == 0 || (zn != null && sender == ZNet.GetUID()))
            {
                if (Player.m_localPlayer == null) return false;
                pos = Player.m_localPlayer.transform.position;
                return true;
            }
            var peer = zn != null ? zn.GetPeer(sender) : null;
            if (peer == null) return false;
            // A remote peer's position is its reference position.
            pos = peer.GetRefPos();
            return true;
        }

        /// <summary>
        /// The one gate every command that acts on a hall goes through: the
        /// first command to a hall whose key set is empty gets a key. Once any
        /// key exists only a holder may command; everyone else is refused and
        /// logged.
        /// </summary>
        internal static bool MayCommand(string hallId, long sender)
        {
            var hostZdo = Hall.FindHostZdo(hallId);
            if (hostZdo == null) return false;

            var playerId = PlayerOf(sender);
            var keys = Keys(hostZdo);
            // With no keys, the command is always allowed. A key is written only when the player
            // id resolves.
            if (keys.Count == 0)
            {
                if (playerId != 0) Grant(hostZdo, playerId);
                return true;
            }
            // A sender whose player id cannot be resolved is refused once any key exists.
            if (playerId != 0 && keys.Contains(playerId)) return true;

            Plugin.Log.LogWarning(
                $"Refused a command for hall {hallId.Substring(0, 8)} from player {playerId} — not a key holder.");
            return false;
        }

        /// <summary>
        /// A player asking for a key: granted only when they stand within
        /// <see cref="ClaimRange"/> of the hall's host. The refusal is logged.
        /// </summary>
        internal static void Claim(string hallId, long sender)
        {
            var hostZdo = Hall.FindHostZdo(hallId);
            if (hostZdo == null) return;
            var playerId = PlayerOf(sender);
            if (playerId == 0) return;

            // An existing holder returns quietly, with no range check and no log.
            if (Keys(hostZdo).Contains(playerId)) return; // already holds one

            if (!PositionOf(sender, out var pos))
            {
                Plugin.Log.LogWarning(
                    $"Cannot place player {playerId} — no key granted.");
                return;
            }
            // Measured to the host ZDO's stored position: 80.0 m is granted, 80.1 m is refused.
            var far = Vector3.Distance(pos, hostZdo.GetPosition());
            if (far > ClaimRange)
            {
                Plugin.Log.LogWarning(
                    $"Player {playerId} asked for a key to hall {hallId.Substring(0, 8)} " +
                    $"from {far:0}m away — refused.");
                return;
            }
            Grant(hostZdo, playerId);
        }
    }
}

/*
 * Decides once per leviathan whether it stays, storing the answer on its ZDO under LH_decided and
 * LH_anchored. The answer is a hash of the ZDO id compared with the WillingChance percentage, so
 * every client computes the same result; only an owner, or a client that can claim an unowned
 * leviathan, writes it, and later calls read the stored value.
 */
using UnityEngine;

namespace LeviathanHall
{
    internal static class Discovery
    {
        internal const string DecidedKey = "LH_decided";

        // One roll per leviathan per world. Only the owner (or whoever can
        // claim an unowned leviathan) records the decision; once recorded,
        // everyone reads the stored answer.
        internal static bool ResolveWilling(Leviathan lev)
        {
            ZNetView nv = lev != null ? lev.m_nview : null;
            ZDO zdo = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
            if (zdo == null) return false;

            if (zdo.GetBool(DecidedKey, false))
                return zdo.GetBool("LH_anchored", false);

            bool willing = IsWilling(zdo.m_uid);
            if (nv.IsOwner() || !nv.HasOwner())
            {
                nv.ClaimOwnership();
                zdo.Set(DecidedKey, true);
                zdo.Set("LH_anchored", willing);
            }
            Plugin.Log.LogInfo("Leviathan " + zdo.m_uid + " decided: " +
                (willing ? "WILLING — it stays" : "unwilling — it leaves") + ".");

            if (willing) Announce();
            return willing;
        }

        private static bool IsWilling(ZDOID uid)
        {
            string s = uid.ToString();
            uint h = 2166136261u; // FNV-1a, deterministic across machines
            foreach (char c in s) { h ^= c; h *= 16777619u; }
            int pct = Mathf.Clamp(Plugin.WillingChance.Value, 0, 100);
            // h % 100 lies in 0..99, so a chance of 0 is never willing and 100 always is; at 30, a
            // remainder of 29 stays and 30 leaves.
            return (h % 100u) < (uint)pct;
        }

        private static void Announce()
        {
            MessageHud hud = MessageHud.instance;
            if (hud == null) return;
            hud.ShowMessage(MessageHud.MessageType.Center,
                "The leviathan shudders beneath you... and settles.");
        }
    }
}

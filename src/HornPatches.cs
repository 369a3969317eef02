using HarmonyLib;
using UnityEngine;

namespace LeviathanHall
{
    internal static class HornPatches
    {
        // Set while the game puts equipped gear back. That restore goes through
        // the same EquipItem/UnequipItem the keybind uses, and must not count
        // as the player lifting the horn.
        internal static bool Restoring;

        // Loading a character restores its gear too.
        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        internal static class LoadGuard
        {
            /// <summary>
            /// The Finalizer clears the flag even when Load throws, so the flag cannot stay stuck
            /// on true.
            /// </summary>
            private static void Prefix() => Restoring = true;
            private static void Finalizer() => Restoring = false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.EquipInventoryItems))]
        internal static class RestoreGuard
        {
            private static void Prefix() => Restoring = true;
            private static void Finalizer() => Restoring = false;
        }

        // Time this client's own character last spawned. An equip within a few
        // seconds of it is the old loadout coming back, not the player's choice.
        private static float _spawnedAt = -999f;

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        internal static class SpawnStamp
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                    _spawnedAt = Time.time;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        internal static class EquipPatch
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                // A failed equip, or any item that is not a horn, does nothing.
                if (!__result || !BindingHorn.IsHorn(item)) return;
                // Equips by other characters seen on this client never send anything.
                if (__instance is not Player p || p != Player.m_localPlayer) return;
                if (Restoring) return;
                // The start value of -999 lets the first equip through before any spawn. An equip
                // 2.5 s after spawning is ignored; one 3 s after counts.
                if (Time.time - _spawnedAt < 3f) return;

                // Settled first: over a settled leviathan the horn binds to it
                // rather than calling one. Otherwise lift from where we are.
                var nearHall = BindingHorn.SettledLeviathanUnderfoot(p);
                // Standing on a settled leviathan always binds and then returns, so pressing the
                // horn to its back never calls a hall.
                if (nearHall != null)
                {
                    if (!BindingHorn.IsBoundTo(item, nearHall))
                        BindingHorn.BindTo(p, item, nearHall);
                    return;
                }

                string bound = BindingHorn.GetBoundId(item);
                if (string.IsNullOrEmpty(bound))
                {
                    BindingHorn.Say("Press the horn to a settled leviathan's back to bind it.");
                    return;
                }
                HallRpc.HornLifted(bound, p.transform.position);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        internal static class UnequipPatch
        {
            /// <summary>
            /// This is a Prefix, so the horn is still equipped here and its bound id can still be
            /// read.
            /// </summary>
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (!BindingHorn.IsHorn(item)) return;
                if (__instance is not Player p || p != Player.m_localPlayer) return;
                // When the DismissOnUnequip setting is missing, it counts as off.
                if (Plugin.DismissOnUnequip == null || !Plugin.DismissOnUnequip.Value) return;

                string bound = BindingHorn.GetBoundId(item);
                if (string.IsNullOrEmpty(bound)) return;

                HallRpc.HornLowered(bound);
                BindingHorn.Say("The leviathan slips beneath the waves.");
            }
        }
    }
}

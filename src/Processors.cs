/*
 * Clones the game's smelter-type stations into hall pieces and patches Smelter so that, on pieces
 * carrying a HallProcessor, finished output goes into that component's store instead of being
 * spawned. Registration waits for the vanilla prefab event, then clones each entry of Kinds and
 * attaches HallProcessor. The prefixes on QueueProcessed and Spawn send output through TryStore
 * and fall back to the vanilla drop whenever it returns false or throws. Other patches spill the
 * store on DropAllItems, add accumulator time in UpdateSmelter for the owner, claim ownership
 * before ore or fuel is added, and append the store summary to hover text. Tick moves the store
 * into the local player's pack when the take key is pressed.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    ///  The processing stations of the hall: furnaces and the other stations, cloned
    ///  from the vanilla ones.
    ///
    ///  What they make goes into the structure's own store instead of onto the ground,
    ///  so you take it when it suits you, and it never rolls away down a slope.
    ///
    ///  Each kind has its own speed setting, which adds extra time to the structure's
    ///  running accumulator while its owner runs it.
    /// </summary>
    internal static class Processors
    {
        /// <summary>
        ///  Registered one at a time, so one name clashing with an existing prefab
        ///  costs that structure rather than all of them.
        /// </summary>
        internal static readonly string[][] Kinds = new[]
        {
            new[] { "LH_smelter", "smelter", "Hall smelter", "SmelterSpeed" },
            new[] { "LH_blastfurnace", "blastfurnace", "Hall blast furnace", "BlastFurnaceSpeed" },
            new[] { "LH_kiln", "charcoal_kiln", "Hall charcoal kiln", "KilnSpeed" },
            new[] { "LH_windmill", "windmill", "Hall windmill", "WindmillSpeed" },
            new[] { "LH_spinningwheel", "piece_spinningwheel", "Hall spinning wheel", "SpinningWheelSpeed" },
            new[] { "LH_eitrrefinery", "eitrrefinery", "Hall eitr refinery", "EitrRefinerySpeed" },
        };

        /// <param name="prefabName">Prefab name, as in <see cref="Kinds"/>.</param>
        internal static float SpeedOf(string prefabName)
        {
            ConfigEntry<float> setting;
            // Falls back to 1 when the speed table, the name or its entry is missing. RunFaster
            // treats 1 as leaving the vanilla timing alone, so a kind with no setting runs as
            // vanilla.
            return Plugin.ProcessSpeeds != null && prefabName != null
                && Plugin.ProcessSpeeds.TryGetValue(prefabName, out setting) && setting != null
                    ? setting.Value
                    : 1f;
        }

        /// <summary>Register the build pieces once Jötunn tells us the world exists.</summary>
        internal static void Register()
        {
            // Only subscribes here. The cloning happens in Create, once the vanilla prefabs can be
            // cloned.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribed on the first call, so if the event fires again later the same prefabs
            // are not cloned a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            // Counts successes only, for the summary line. A false return has already logged its
            // own warning, and an exception is logged below while the loop goes on to the next
            // kind.
            var made = 0;
            foreach (var kind in Kinds)
            {
                try
                {
                    // kind[0] is the new prefab name, kind[1] the vanilla prefab to clone, and
                    // kind[2] the build-menu title.
                    if (CreateOne(kind[0], kind[1], kind[2]))
                    {
                        made++;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError(string.Format("Failed registering {0}: {1}", kind[0], e));
                }
            }

            // With all six cloned this logs "Registered 6 of 6". If one vanilla prefab is missing
            // it logs 5 of 6.
            Plugin.Log.LogInfo(string.Format("Registered {0} of {1} hall processing structure(s).", made, Kinds.Length));
        }

        /// <returns>True when it was registered.</returns>
        private static bool CreateOne(string name, string from, string title)
        {
            // A null clone means there is nothing to configure, so this kind is skipped with a
            // warning.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(name, from);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Could not clone '" + from + "' — '" + name + "' not registered.");
                return false;
            }

            var original = prefab.GetComponent<Piece>();
            // Both components are required. The Piece supplies the costs copied below, and the
            // Smelter is what every patch in this class hooks.
            if (original == null || prefab.GetComponent<Smelter>() == null)
            {
                Plugin.Log.LogWarning("'" + from + "' is not a processing structure in this game version — '" + name + "' not registered.");
                return false;
            }

            // The clone costs the same as the vanilla station. Each requirement with an item is
            // copied by the item's prefab name, keeping its amount and whether it is returned on
            // removal. Entries without an item are dropped.
            var requirements = new List<RequirementConfig>();
            if (original.m_resources != null)
            {
                foreach (var r in original.m_resources)
                {
                    if (r == null || r.m_resItem == null)
                    {
                        continue;
                    }

                    requirements.Add(new RequirementConfig { Item = r.m_resItem.name, Amount = r.m_amount, Recover = r.m_recover });
                }
            }

            // HallProcessor is what marks a structure as a hall one: TryStore, the hover
            // postfixes, RunFaster, TakeCharge and the spill patch all do nothing on a Smelter
            // without it. The check avoids adding a second copy.
            if (prefab.GetComponent<HallProcessor>() == null)
            {
                prefab.AddComponent<HallProcessor>();
            }

            var piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = title,
                Description = "Works like the ordinary one, but keeps what it makes inside until you take it. Nothing rolls off the deck.",
                PieceTable = PieceTables.Hammer,
                Category = "Leviathan Hall",
                Requirements = requirements.ToArray(),
            });
            // Returns true only after the piece has been handed to the piece manager. Every
            // earlier exit returns false, or throws to Create's catch.
            PieceManager.Instance.AddPiece(piece);
            return true;
        }

        // -- storing instead of dropping ---------------------------------------------------------

        /// <summary>
        ///  Put one finished item in the structure's store instead of spawning it.
        ///
        ///  Returns true when the store took it; false leaves the vanilla drop alone.
        /// </summary>
        /// <param name="smelter">The structure that finished something.</param>
        /// <param name="ore">The input that was being worked.</param>
        /// <param name="count">How many finished now.</param>
        internal static bool TryStore(Smelter smelter, string ore, int count)
        {
            // Any false return lets the vanilla method run and spawn the item as usual. Only hall
            // structures with a known conversion ever keep their output.
            if (smelter == null || count <= 0)
            {
                return false;
            }

            var hall = smelter.GetComponent<HallProcessor>();
            if (hall == null)
            {
                return false;
            }

            // What it produces has a name on the structure. No entry means this smelter
            // cannot make that from that, so nothing is lost by looking.
            var conversion = smelter.GetItemConversion(ore);
            if (conversion == null || conversion.m_to == null)
            {
                return false;
            }

            // The stored name is the output prefab's GameObject name. Take and Spill later look up
            // that same name in ObjectDB.
            if (!hall.Add(conversion.m_to.gameObject.name, count))
            {
                // Full: keep the drop so nothing is destroyed without warning.
                return false;
            }

            // The ordinary effect - the pop when something comes out - is still worth
            // having.
            if (!smelter.m_spawnStack && smelter.m_produceEffects != null)
            {
                // Played only when m_spawnStack is off, at the structure's own position and
                // rotation, since no item is spawned here to mark the spot.
                smelter.m_produceEffects.Create(smelter.transform.position, smelter.transform.rotation);
            }

            return true;
        }

        /// <summary>
        ///  Taking charge before the vanilla handler writes the ZDO.
        ///
        ///  Adding an input is a client action, but the structure may be owned by a
        ///  peer that is no longer in the game. Then this client claims it first.
        ///
        ///  Only when the owner has left the game: an owner who is still there keeps it.
        /// </summary>
        internal static void TakeCharge(Smelter smelter)
        {
            try
            {
                // Non-hall structures, an invalid view, or a client that already owns the
                // structure need no claim.
                if (smelter == null || smelter.GetComponent<HallProcessor>() == null)
                {
                    return;
                }

                var view = smelter.m_nview;
                if (view == null || !view.IsValid() || view.IsOwner())
                {
                    return;
                }

                // Claiming is only the right thing when the current owner has left.
                var znet = ZNet.instance;
                var zdo = view.GetZDO();
                if (znet == null || zdo == null)
                {
                    return;
                }

                // An owner of 0 counts as no owner and is claimed straight away. Otherwise the
                // owner id is compared with the UserID of every listed player, and any match
                // leaves ownership where it is.
                var owner = zdo.GetOwner();
                if (owner != 0L)
                {
                    foreach (var peer in znet.GetPlayerList())
                    {
                        if (peer.m_characterID.UserID == owner)
                        {
                            return;
                        }
                    }
                }

                // Reached only when the owner id is 0 or matches no player in the list.
                view.ClaimOwnership();
            }
            catch (Exception e)
            {
                // Failure is only logged. The prefix returns void, so the vanilla handler still
                // runs after it.
                Plugin.Log.LogWarning("Could not take charge of a hall structure before filling it: " + e.Message);
            }
        }

        // -- showing what is inside --------------------------------------------------------------

        /// <summary>
        ///  Adds what is stored inside a hall structure to its hover text.
        /// </summary>
        /// <param name="smelter">The structure being hovered.</param>
        /// <param name="text">The hover text so far.</param>
        private static string WithStore(Smelter smelter, string text)
        {
            try
            {
                // A non-hall structure gets its text back untouched. Any exception also returns
                // the vanilla text, so the panel never loses its own lines.
                var hall = smelter != null ? smelter.GetComponent<HallProcessor>() : null;
                return hall == null ? text : text + "\n" + hall.Summary();
            }
            catch
            {
                return text;
            }
        }

        // -- taking what is stored ---------------------------------------------------------------

        /// <summary>The take key: empties the store of the structure under the crosshair.</summary>
        internal static void Tick()
        {
            // GetKeyDown is true only on the frame the key goes down, so holding the key takes
            // once.
            if (Plugin.TakeKey == null || !Input.GetKeyDown(Plugin.TakeKey.Value))
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Typing or a menu open: the key belongs to that.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return;
            }

            // Any one of these screens being open makes the press belong to it, and nothing is
            // taken.
            if (global::Console.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible()
                || Menu.IsVisible() || Minimap.IsOpen() || HornChoice.IsOpen)
            {
                return;
            }

            var hover = player.GetHoverObject();
            if (hover == null)
            {
                return;
            }

            // GetComponentInParent also finds the store when the crosshair is on a child collider
            // rather than the structure's root.
            var hall = hover.GetComponentInParent<HallProcessor>();
            if (hall == null)
            {
                return;
            }

            try
            {
                // Null as the second argument takes every kind in the store, not one item.
                hall.Take(player, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("Taking from a structure's store failed: {0}", e));
            }
        }

        /// <summary>The item's localized display name, or the prefab name when there is none.</summary>
        internal static string Nice(string prefabName)
        {
            // Looks up the item prefab's ItemDrop and localizes its shared name token. With no
            // ObjectDB, no such prefab, no ItemDrop or no Localization, or if anything throws, the
            // raw prefab name is returned instead.
            try
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && Localization.instance != null)
                {
                    return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
                }
            }
            catch
            {
            }

            return prefabName;
        }

        /// <summary>A single item coming out: keep it, or let the vanilla drop appear.</summary>
        [HarmonyPatch(typeof(Smelter), "QueueProcessed")]
        internal static class KeepOne
        {
            /// <summary>
            /// A Harmony prefix returning false skips the original. So "stored" skips
            /// QueueProcessed, while "not stored" or an exception returns true and the single item
            /// drops as vanilla.
            /// </summary>
            private static bool Prefix(Smelter __instance, string ore) { try { return !Processors.TryStore(__instance, ore, 1); } catch (Exception e) { Plugin.Log.LogError(string.Format("Storing output failed, dropping it instead: {0}", e)); return true; } }
        }

        /// <summary>A batch coming out: keep it, or let the vanilla stack appear.</summary>
        /// <param name="__instance">The structure that finished.</param>
        /// <param name="ore">The input being worked.</param>
        /// <param name="stack">How many came out.</param>
        /// <returns>False when the item was kept instead of spawned.</returns>
        [HarmonyPatch(typeof(Smelter), "Spawn")]
        internal static class KeepMany
        {
            /// <summary>
            /// Same as KeepOne, with the batch size as the count: a stack of 5 is added to the
            /// store in one Add call, or the whole stack drops.
            /// </summary>
            private static bool Prefix(Smelter __instance, string ore, int stack) { try { return !Processors.TryStore(__instance, ore, stack); } catch (Exception e) { Plugin.Log.LogError(string.Format("Storing output failed, dropping it instead: {0}", e)); return true; } }
        }

        /// <summary>
        ///  Whatever is stored in a structure is spilled when the structure goes.
        ///
        ///  Otherwise destroying one makes what it was keeping vanish with no warning at
        ///  all.
        /// </summary>
        /// <param name="__instance">The structure being removed.</param>
        [HarmonyPatch(typeof(Smelter), "DropAllItems")]
        internal static class SpillOnDestroy
        {
            /// <summary>
            /// Runs before the vanilla DropAllItems, so the store is spilled alongside whatever the
            /// vanilla method drops. An error is logged and the vanilla method still runs.
            /// </summary>
            private static void Prefix(Smelter __instance) { try { var h = __instance != null ? __instance.GetComponent<HallProcessor>() : null; if (h != null) h.Spill(); } catch (Exception e) { Plugin.Log.LogError(string.Format("Spilling a destroyed structure's store failed: {0}", e)); } }
        }

        /// <summary>
        ///  The speed setting: before the vanilla update runs, the structure's
        ///  accumulator gets this frame's time again, scaled by the rate.
        /// </summary>
        /// <param name="__instance">The structure running.</param>
        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        internal static class RunFaster
        {
            /// <summary>
            /// Static, so it is shared by every hall structure: after the first failure, later
            /// failures are silent for the life of the process instead of logging every frame.
            /// </summary>
            private static bool _complained;
            private static void Prefix(Smelter __instance)
            {
                try
                {
                    if (__instance == null)
                    {
                        return;
                    }

                    // Not ours: untouched.
                    var hall = __instance.GetComponent<HallProcessor>();
                    if (hall == null)
                    {
                        return;
                    }

                    // Only the owner runs it.
                    var view = __instance.m_nview;
                    // Non-owners return here, so extra time is added only on the client that owns
                    // the structure, not once per viewer.
                    if (view == null || !view.IsValid() || !view.IsOwner())
                    {
                        return;
                    }

                    // Clamped so an implausible config value cannot do something the
                    // setting was not meant to.
                    var rate = Mathf.Clamp(Processors.SpeedOf(hall.Kind), 0.1f, 500f);
                    // At a rate of 1 nothing is changed, which leaves the vanilla timing as it is.
                    if (Mathf.Approximately(rate, 1f))
                    {
                        return;
                    }

                    var tick = (float)__instance.GetDeltaTime();
                    // The elapsed time as GetDeltaTime reports it, times the rate, is added to the
                    // accumulator. At rate 3 a 0.5 s delta adds 1.5 s.
                    __instance.SetAccumulator(__instance.GetAccumulator() + tick * rate);
                }
                catch (Exception e)
                {
                    if (_complained)
                    {
                        return;
                    }

                    _complained = true;
                    Plugin.Log.LogError(string.Format("Speeding up a hall structure failed; it will run at normal speed: {0}", e));
                }
            }
        }

        /// <summary>
        ///  A player adding ore takes charge of the structure first when its owner has
        ///  left, so the write is not rejected as coming from a non-owner.
        /// </summary>
        /// <param name="__instance">The structure being fed.</param>
        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        internal static class OwnBeforeOre
        {
            /// <summary>
            /// TakeCharge does its own checks and catches its own errors, so this prefix never
            /// stops OnAddOre from running.
            /// </summary>
            private static void Prefix(Smelter __instance) { Processors.TakeCharge(__instance); }
        }

        /// <summary>
        ///  The same charge as <see cref="OwnBeforeOre"/>, for the fuel panel:
        ///  <c>OnAddFuel</c> is a client handler just like <c>OnAddOre</c>.
        /// </summary>
        /// <param name="__instance">The structure being fed.</param>
        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        internal static class OwnBeforeFuel
        {
            /// <summary>
            /// Also a void prefix, so OnAddFuel always runs after the claim attempt.
            /// </summary>
            private static void Prefix(Smelter __instance) { Processors.TakeCharge(__instance); }
        }

        /// <summary>
        ///  Extends the hover panel with what the Hall keeps inside.
        ///
        ///  Three entry points: adding ore, adding fuel, and the empty case.
        /// </summary>
        /// <param name="__instance">The structure the crosshair is on.</param>
        /// <param name="__result">What will be shown.</param>
        [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
        internal static class HoverOre
        {
            /// <summary>
            /// A postfix, so the vanilla string is built first and only has the store lines
            /// appended.
            /// </summary>
            private static void Postfix(Smelter __instance, ref string __result) { __result = Processors.WithStore(__instance, __result); }
        }

        /// <summary>Fuel variant of the store-display postfix.</summary>
        /// <param name="__instance">The structure the crosshair is on.</param>
        /// <param name="__result">What will be shown.</param>
        [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
        internal static class HoverFuel
        {
            /// <summary>
            /// Same append for the fuel panel's text.
            /// </summary>
            private static void Postfix(Smelter __instance, ref string __result) { __result = Processors.WithStore(__instance, __result); }
        }

        /// <summary>Empty-structure variant of the store-display postfix (no ore/fuel yet).</summary>
        /// <param name="__instance">The structure the crosshair is on.</param>
        /// <param name="__result">What will be shown.</param>
        [HarmonyPatch(typeof(Smelter), "OnHoverEmptyOre")]
        internal static class HoverEmpty
        {
            /// <summary>
            /// Same append for the text shown before any ore is in.
            /// </summary>
            private static void Postfix(Smelter __instance, ref string __result) { __result = Processors.WithStore(__instance, __result); }
        }
    }
}

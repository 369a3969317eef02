/*
 * Creates and drives the Binding Horn item. Register hooks Create onto Jotunn's vanilla-prefab
 * event. Create clones a prefab, reshapes its shared item data, tries to copy a celebration horn's
 * icons and adds a workbench recipe. At play time a caller can find a settled leviathan with
 * SettledLeviathanUnderfoot, check IsBoundTo and call BindTo, which stores that leviathan's hall
 * id in the horn's own custom data and asks HallRpc to claim the hall. FindLoaded turns a stored
 * id back into a loaded leviathan, while Say and Confirm provide a centre-screen message and a
 * yes/no popup.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// The tool that binds a player to one creature. You must be standing on
    /// a leviathan to bind, and the horn answers to that leviathan alone
    /// afterwards — nothing else is bound no matter where it is.
    /// </summary>
    internal static class BindingHorn
    {
        /// <summary>
        /// IsHorn recognises a horn only by this prefab name, so items made under any other name
        /// would not count as horns.
        /// </summary>
        internal const string PrefabName = "LH_binding_horn";
        // A borrowed placeholder; Binding Horn stands in for it.
        private const string CloneFrom = "Wishbone";
        /// <summary>
        /// Key in each item instance's m_customData, so every horn carries its own binding rather
        /// than sharing one through the prefab.
        /// </summary>
        private const string BoundKey = "LH_leviathan";
        /// <summary>
        /// Search radius in metres handed to LeviathanAnchor.FindNearest; the nearest leviathan
        /// inside it is the one treated as underfoot.
        /// </summary>
        private const float BindRange = 60f;

        internal static void Register()
        {
            // Create waits for this event because cloning needs its source prefab to be loaded
            // already.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing first means any later firing of the event cannot clone and register
            // the item a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            try
            {
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, CloneFrom);
                if (prefab == null)
                {
                    Plugin.Log.LogError("Could not clone '" + CloneFrom + "' — binding horn not registered.");
                    return;
                }
                // If the clone has no ItemDrop, these edits are skipped, but the item is still
                // registered with the source's unchanged data.
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
                    // The clone becomes a utility item that stacks to one and equips in half a
                    // second, and clearing m_equipStatusEffect drops whatever effect the source
                    // granted while equipped.
                    sh.m_itemType = ItemDrop.ItemData.ItemType.Utility;
                    sh.m_maxStackSize = 1;
                    sh.m_equipDuration = 0.5f;
                    sh.m_equipStatusEffect = null;
                    AdoptCelebrationHornArt(sh);
                }

                // The recipe costs 10 Chitin at a workbench, and AmountPerLevel adds 5 more for
                // each upgrade level.
                CustomItem item = new CustomItem(prefab, false, new ItemConfig
                {
                    Name = "Binding Horn",
                    Description = "Carved from leviathan chitin. Press it to a willing beast's back and it will answer you.",
                    CraftingStation = CraftingStations.Workbench,
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "Chitin", Amount = 10, AmountPerLevel = 5 }
                    }
                });
                ItemManager.Instance.AddItem(item);
                Plugin.Log.LogInfo("Registered item '" + PrefabName + "'.");
            }
            catch (Exception e)
            {
                // Any failure in cloning, editing or registering is only logged, so the game
                // carries on loading without the horn.
                Plugin.Log.LogError("Failed registering " + PrefabName + ": " + e);
            }
        }

        /// <summary>
        /// Always logs the horn-like candidates first, then copies the icon array from the first
        /// celebration-horn match; with no match, or a match that has no icons, the clone keeps the
        /// icons it inherited.
        /// </summary>
        private static void AdoptCelebrationHornArt(ItemDrop.ItemData.SharedData sh)
        {
            // Diagnostic first, because the name we need is not where I expected.
            // Any prefab of type "Horn" — vanilla and modded alike — so the real
            // one shows up whatever it is called.
            LogHornLikePrefabs();

            ItemDrop src = FindHornOfCelebration();
            if (src == null || src.m_itemData.m_shared.m_icons == null || src.m_itemData.m_shared.m_icons.Length == 0)
            {
                Plugin.Log.LogWarning("Horn art: Horn of Celebration not found — keeping the Wishbone icon.");
                return;
            }
            // Reusing the array is safe: it is read-only, and the clone's own
            // SharedData is already a fresh copy.
            sh.m_icons = src.m_itemData.m_shared.m_icons;
            Plugin.Log.LogInfo("Horn art: using the icon from '" + src.name + "'.");
        }

        private static ItemDrop FindHornOfCelebration()
        {
            // FindObjectsOfTypeAll also returns loaded assets and inactive objects, not only scene
            // instances, which is how item prefabs that were never spawned are reached.
            ItemDrop[] all = Resources.FindObjectsOfTypeAll<ItemDrop>();
            foreach (ItemDrop drop in all)
            {
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    continue;
                }
                // Each candidate is compared case-insensitively in three forms: prefab name, raw
                // localisation token and localised text, which falls back to the token while
                // Localization is not yet available.
                string prefab = (drop.name ?? "").ToLowerInvariant();
                string token = drop.m_itemData.m_shared.m_name ?? "";
                string loc = Localization.instance != null ? Localization.instance.Localize(token) : token;
                string locLower = (loc ?? "").ToLowerInvariant();
                string tokenLower = token.ToLowerInvariant();

                // The two words may come from different fields: a drop whose token contains "horn"
                // and whose prefab name contains "celebr" still matches.
                bool isHorn = prefab.Contains("horn") || tokenLower.Contains("horn") || locLower.Contains("horn");
                bool isCelebration = prefab.Contains("celebr") || tokenLower.Contains("celebr")
                                     || locLower.Contains("celebr");
                // Only helmets are ruled out, so a helmet whose names contain both words is
                // skipped, while every other item type passes.
                bool carryable = drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet;
                if (isHorn && isCelebration && carryable)
                {
                    Plugin.Log.LogInfo("Horn art: matched '" + drop.name + "' ('" + locLower + "').");
                    // The first match in the array's unspecified order wins, and later matches are
                    // never looked at.
                    return drop;
                }
            }
            return null;
        }

        /// <summary>
        /// Logs every ItemDrop whose prefab name or localised name contains "horn", along with its
        /// item type; unlike the matcher it ignores the raw token and the "celebr" test, so it
        /// lists a wider set.
        /// </summary>
        private static void LogHornLikePrefabs()
        {
            ItemDrop[] all = Resources.FindObjectsOfTypeAll<ItemDrop>();
            foreach (ItemDrop drop in all)
            {
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    continue;
                }
                string prefab = drop.name ?? "";
                string token = drop.m_itemData.m_shared.m_name ?? "";
                string loc = Localization.instance != null ? Localization.instance.Localize(token) : token;
                if (prefab.ToLowerInvariant().Contains("horn") || (loc ?? "").ToLowerInvariant().Contains("horn"))
                {
                    Plugin.Log.LogInfo("Horn art: candidate -> prefab '" + prefab + "' type=" + drop.m_itemData.m_shared.m_itemType + " name '" + loc + "'");
                }
            }
        }

        // ---------- tool logic -------------------------------------------

        internal static bool IsHorn(ItemDrop.ItemData item)
        {
            // Identity is the drop prefab's name, so an item with no m_dropPrefab is never a horn.
            return item != null && item.m_dropPrefab != null && Utils.GetPrefabName(item.m_dropPrefab) == PrefabName;
        }

        /// <summary>
        /// An empty stored string counts as unbound and comes back as null, so callers only ever
        /// see null or a real id.
        /// </summary>
        internal static string GetBoundId(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null)
            {
                return null;
            }
            string id;
            return item.m_customData.TryGetValue(BoundKey, out id) && !string.IsNullOrEmpty(id) ? id : null;
        }

        internal static void SetBoundId(ItemDrop.ItemData item, string id)
        {
            if (item == null)
            {
                return;
            }
            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }
            // Null is stored as an empty string, which GetBoundId then reports as null, so passing
            // null clears the binding.
            item.m_customData[BoundKey] = id ?? "";
        }

        /// <summary>
        /// The leviathan with this hall, wherever it currently is.
        /// </summary>
        internal static Leviathan FindLoaded(string hallId)
        {
            // An empty id could otherwise match a leviathan whose Hall.GetId also comes back
            // empty.
            if (string.IsNullOrEmpty(hallId))
            {
                return null;
            }
            // Only Leviathan components currently instantiated are scanned, so a leviathan in an
            // unloaded area is not found; the first whose hall id equals hallId is returned.
            Leviathan[] all = UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None);
            foreach (Leviathan lev in all)
            {
                ZNetView nv = lev.m_nview;
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                if (zdo != null && Hall.GetId(zdo) == hallId)
                {
                    return lev;
                }
            }
            return null;
        }

        /// <summary>
        /// The leviathan underfoot that has already settled, or null. Settled
        /// is the condition for binding — a leviathan still riding the swell
        /// has no hall at all.
        /// </summary>
        internal static Leviathan SettledLeviathanUnderfoot(Player player)
        {
            if (player == null)
            {
                return null;
            }
            // Takes the nearest leviathan within BindRange rather than one strictly beneath the
            // player, and rejects it if it is unanchored even when it is the closest.
            Leviathan lev = LeviathanAnchor.FindNearest(player.transform.position, BindRange);
            if (lev == null || !LeviathanAnchor.IsAnchored(lev))
            {
                return null;
            }
            return lev;
        }

        /// <summary>
        /// Does this horn currently answer to this leviathan?
        /// </summary>
        internal static bool IsBoundTo(ItemDrop.ItemData horn, Leviathan lev)
        {
            if (horn == null || lev == null)
            {
                return false;
            }
            ZNetView nv = lev.m_nview;
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            if (zdo == null)
            {
                return false;
            }
            string bound = GetBoundId(horn);
            string here = Hall.GetId(zdo);
            // Requiring a non-empty binding stops an unbound horn from matching a leviathan whose
            // hall id is also missing, since null equals null.
            return !string.IsNullOrEmpty(bound) && bound == here;
        }

        /// <summary>
        /// Binds the horn to the leviathan underfoot — its hall id, which
        /// exists even if the creature has roamed since.
        /// </summary>
        internal static void BindTo(Player player, ItemDrop.ItemData horn, Leviathan lev)
        {
            if (player == null || horn == null || lev == null)
            {
                return;
            }
            ZNetView nv = lev.m_nview;
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            if (zdo == null)
            {
                Say("That leviathan is not settled enough to bind.");
                return;
            }
            // The id is taken before any comparison, so the same value is both checked against the
            // horn and stored in it.
            string newId = Hall.EnsureId(zdo);

            string already = GetBoundId(horn);
            // Binding again to the same hall returns early and sends no second claim request.
            if (already == newId)
            {
                Plugin.Debug("Horn re-bound to the same leviathan; nothing to do.");
                return;
            }
            // Ids from the old scheme were creature UIDs, which are globally
            // unique, so a horn could hold one that matches the wrong leviathan
            // after a reload. Discard those silently — nothing the player did
            // was bound to anything real.
            if (!string.IsNullOrEmpty(already) && !IsHallId(already))
            {
                Plugin.Log.LogInfo("Discarding legacy binding '" + already + "'.");
                already = null;
            }

            // A genuine earlier binding needs consent: the write and the claim run later inside
            // the delegate, only when Yes is pressed, while No or an unavailable popup leaves the
            // old id in place.
            if (!string.IsNullOrEmpty(already))
            {
                Confirm("Rebind the horn?",
                    "This horn already answers to another leviathan. Binding it here will forget the old one.",
                    delegate
                    {
                        SetBoundId(horn, newId);
                        HallRpc.RequestClaim(newId);
                        Say("The horn answers to this leviathan now.");
                    });
            }
            else
            {
                // A fresh horn, or one whose legacy id was just discarded, binds at once without
                // asking.
                SetBoundId(horn, newId);
                HallRpc.RequestClaim(newId);
                Say("The horn is bound. This leviathan will answer it.");
            }
        }

        /// <summary>
        /// Accepts exactly 32 characters, each a hex digit in either case, so a 31-character string
        /// or one containing 'g' is rejected; BindTo uses this to tell current ids from older ones.
        /// </summary>
        private static bool IsHallId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length != 32)
            {
                return false;
            }
            foreach (char c in id)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex)
                {
                    return false;
                }
            }
            return true;
        }

        // ---------- UI ----------------------------------------------------

        internal static void Say(string msg)
        {
            // When there is no MessageHud the message is dropped silently.
            MessageHud hud = MessageHud.instance;
            if (hud != null)
            {
                hud.ShowMessage(MessageHud.MessageType.Center, msg, 0, null, false, true);
            }
        }

        /// <summary>
        /// Each button pops the popup before its action runs, so the action executes with the
        /// dialog already closed; onNo may be left out.
        /// </summary>
        internal static void Confirm(string header, string body, Action onYes, Action onNo = null)
        {
            if (!UnifiedPopup.IsAvailable())
            {
                // Without the popup there is no safe way to confirm, so do
                // nothing rather than act without consent.
                Say("Cannot ask right now — try again in a moment.");
                return;
            }
            UnifiedPopup.Push(new YesNoPopup(header, body,
                delegate
                {
                    UnifiedPopup.Pop();
                    if (onYes != null)
                    {
                        onYes();
                    }
                },
                delegate
                {
                    UnifiedPopup.Pop();
                    if (onNo != null)
                    {
                        onNo();
                    }
                }));
        }
    }
}

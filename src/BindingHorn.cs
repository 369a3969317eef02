/*
 * Registers a craftable horn, cloned from a vanilla item once the vanilla prefabs load, and
 * provides the helpers that read, write and compare the leviathan id stored in the item's custom
 * data. Create runs once from Jotunn's OnVanillaPrefabsAvailable event. It reshapes the clone's
 * shared data, borrows a horn icon found by scanning every loaded ItemDrop, and hands the item to
 * ItemManager. At bind time, SettledLeviathanUnderfoot picks a nearby anchored beast, and BindTo
 * writes that beast's hall id into the horn, asking first when a different valid id is already
 * stored, then requests the claim. Say and Confirm give the on-screen feedback along that path.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanHall
{
    // ============================================================
    //  THE BINDING HORN
    //  A custom item cloned from the vanilla Wishbone. It is bound
    //  to a settled leviathan and remembers it by its hall id.
    //
    //  ITEM SHAPE
    //  The horn is an EQUIPPABLE item: m_itemType = Utility, one
    //  stack, m_equipDuration = 0.5, status effect removed. Its icon
    //  is taken from the Horn of Celebration when one is found.
    // ============================================================
    internal static class BindingHorn
    {
        internal const string PrefabName   = "LH_binding_horn";
        private const string CloneFrom     = "Wishbone";

        /// <summary>
        /// Key in the item's m_customData under which the bound hall id is kept. GetBoundId and
        /// SetBoundId both use it, so changing it leaves ids already written into existing horns
        /// unread.
        /// </summary>
        private const string BoundKey      = "LH_leviathan";

        private const float BindRange      = 60f;   // beast must be this close to twist the horn
        /// <summary>
        /// Message length in characters up to which Say uses the centre banner; longer text goes to
        /// the top-left list.
        /// </summary>
        private const int   BannerLimit    = 64;

        internal static void Register()
        {
            // Create unsubscribes itself on its first run, so the item is built once per session
            // even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing before the work means a failure below is not retried on a later event;
            // the item just stays unregistered.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            try
            {
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, CloneFrom);
                if (prefab == null)
                {
                    Plugin.Log.LogError("Could not clone '" + CloneFrom + "' — binding horn not registered.");
                    return;
                }

                // Make it an equippable horn.
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
                    sh.m_itemType           = ItemDrop.ItemData.ItemType.Utility;
                    // A stack size of one keeps every horn a separate item, so two horns bound to
                    // different beasts never merge into one stack with a single custom-data
                    // dictionary.
                    sh.m_maxStackSize       = 1;
                    sh.m_equipDuration      = 0.5f;
                    // The Wishbone's equipped effect is removed so it does not apply while the
                    // horn is held.
                    sh.m_equipStatusEffect  = null;
                    // Only m_icons is replaced in there, so the equip settings made above are left
                    // as they are.
                    AdoptCelebrationHornArt(sh);
                }

                bool fixReference = false;
                // Base cost is 10 Chitin at the workbench, with 5 more per upgrade level.
                var cfg = new ItemConfig
                {
                    Name          = "Binding Horn",
                    Description   = "Carved from leviathan chitin. Press it to a willing beast's back and it will answer you.",
                    CraftingStation = CraftingStations.Workbench,
                    Requirements  = new[] { new RequirementConfig { Item = "Chitin", Amount = 10, AmountPerLevel = 5 } }
                };
                // The prefab passed here is the clone reshaped above, so the registered item
                // carries those changes.
                var ci = new CustomItem(prefab, fixReference, cfg);
                ItemManager.Instance.AddItem(ci);

                Plugin.Log.LogInfo("Registered item '" + PrefabName + "'.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed registering " + PrefabName + ": " + e);
            }
        }

        // Point the horn at the Horn of Celebration's icons. The name stays "Binding
        // Horn". We find it at runtime rather than hard-coding a prefab name.
        //
        // CARE: this is presentational only. The horn stays EQUIPPABLE. We keep the
        // cloned drop prefab and swap only the icons.
        private static void AdoptCelebrationHornArt(ItemDrop.ItemData.SharedData sh)
        {
            // Runs before the search, so the candidate list is logged even when no match is found.
            LogHornLikePrefabs();   // diagnostic — always, so any log shows what exists

            ItemDrop horn = FindHornOfCelebration();
            // With no match, or a match without icons, sh.m_icons is left untouched and the cloned
            // icons remain.
            if (horn == null || horn.m_itemData.m_shared.m_icons == null
                || horn.m_itemData.m_shared.m_icons.Length == 0)
            {
                Plugin.Log.LogWarning("Horn art: Horn of Celebration not found — keeping the Wishbone icon.");
                return;
            }

            // Arrays are reference types, so both items now point at the same icon array.
            sh.m_icons = horn.m_itemData.m_shared.m_icons;
            Plugin.Log.LogInfo("Horn art: using the icon from '" + horn.name + "'.");
        }

        // Search EVERY loaded ItemDrop for the Horn of Celebration, by prefab name
        // OR by shared or displayed name, and ignore helmet entries.
        // Plain Resources.FindObjectsOfTypeAll, nil-safe, no GetPrefab(string).
        private static ItemDrop FindHornOfCelebration()
        {
            // FindObjectsOfTypeAll also returns inactive objects, so prefabs that are not spawned
            // are still seen.
            ItemDrop[] drops = Resources.FindObjectsOfTypeAll<ItemDrop>();
            foreach (ItemDrop d in drops)
            {
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) continue;
                string pname = d.name ?? "";
                string rawName = d.m_itemData.m_shared.m_name ?? "";
                // When Localization is not ready yet, the raw token is used as the display name.
                string dispName = (Localization.instance != null
                    ? Localization.instance.Localize(rawName) : rawName);
                string pl = pname.ToLowerInvariant(), rl = rawName.ToLowerInvariant(),
                       dl = dispName.ToLowerInvariant();
                // The two substrings may come from different names, for example "horn" in the
                // prefab name and "celebr" in the display name. The first match wins in an array
                // order that is not sorted.
                bool isHorn   = pl.Contains("horn") || rl.Contains("horn") || dl.Contains("horn");
                bool isCelebr = pl.Contains("celebr") || rl.Contains("celebr") || dl.Contains("celebr");
                // exclude helmet entries; accept only the real held horn.
                bool isHelmet = d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet;
                if (isHorn && isCelebr && !isHelmet)
                {
                    Plugin.Log.LogInfo("Horn art: matched '" + pname + "' ('" + dl + "').");
                    return d;
                }
            }
            return null;
        }

        // Diagnostic: log every loaded ItemDrop whose prefab or name mentions "horn",
        // with its prefab name, shared name, and itemType, so any log shows exactly
        // what horn-like prefabs exist.
        private static void LogHornLikePrefabs()
        {
            ItemDrop[] drops = Resources.FindObjectsOfTypeAll<ItemDrop>();
            foreach (ItemDrop d in drops)
            {
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) continue;
                string pname = d.name ?? "";
                string rawName = d.m_itemData.m_shared.m_name ?? "";
                string dispName = (Localization.instance != null
                    ? Localization.instance.Localize(rawName) : rawName);
                // Only the prefab name and display name are checked here, so the candidates listed
                // can differ from what FindHornOfCelebration tests.
                if (pname.ToLowerInvariant().Contains("horn") || dispName.ToLowerInvariant().Contains("horn"))
                    Plugin.Log.LogInfo(string.Format("Horn art: candidate -> prefab '{0}' type={1} name '{2}'",
                        pname, d.m_itemData.m_shared.m_itemType, dispName));
            }
        }

        // ------------------------------------------------------------------
        //  Identification + binding state
        // ------------------------------------------------------------------

        internal static bool IsHorn(ItemDrop.ItemData item)
        {
            // Identify by the game's own prefab identity, not by the display name.
            return item != null && item.m_dropPrefab != null && Utils.GetPrefabName(item.m_dropPrefab) == PrefabName;
        }

        internal static string GetBoundId(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null) return null;
            string v;
            // Missing item, missing dictionary, missing key and empty value all come back as null,
            // so callers only need a null test.
            return item.m_customData.TryGetValue(BoundKey, out v) && !string.IsNullOrEmpty(v) ? v : null;
        }

        internal static void SetBoundId(ItemDrop.ItemData item, string id)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            // A null id is stored as an empty string, which GetBoundId reads back as null, so
            // SetBoundId(item, null) leaves the horn unbound.
            item.m_customData[BoundKey] = id ?? "";
        }

        // Find a loaded Leviathan whose saved hall id matches, or null.
        internal static Leviathan FindLoaded(string hallId)
        {
            if (string.IsNullOrEmpty(hallId)) return null;
            // Every call scans all Leviathan objects in the scene. A beast that is not loaded is
            // never found and yields null.
            foreach (Leviathan lev in UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None))
            {
                ZDO z = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
                if (z != null && Hall.GetId(z) == hallId) return lev;
            }
            return null;
        }

        // A SETTLED leviathan within BindRange of the player, or null.
        internal static Leviathan SettledLeviathanUnderfoot(Player player)
        {
            if (player == null) return null;
            Leviathan lev = LeviathanAnchor.FindNearest(
                player.transform.position, BindRange);
            // A beast in range that is not anchored is treated the same as no beast at all.
            if (lev == null || !LeviathanAnchor.IsAnchored(lev)) return null;
            return lev;
        }

        internal static bool IsBoundTo(ItemDrop.ItemData horn, Leviathan lev)
        {
            if (horn == null || lev == null) return false;
            ZDO z = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
            if (z == null) return false;
            string bound = GetBoundId(horn);
            string hallId = Hall.GetId(z);
            // An unbound horn never matches, even when the beast's id is also empty.
            return !string.IsNullOrEmpty(bound) && bound == hallId;
        }

        internal static void BindTo(Player player, ItemDrop.ItemData horn,
            Leviathan lev)
        {
            if (player == null || horn == null || lev == null) return;

            ZDO z = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
            if (z == null) { Say("That leviathan is not settled enough to bind."); return; }

            string newId = Hall.EnsureId(z);
            string oldId = GetBoundId(horn);
            // Checking before writing anything means a second bind to the same beast sends no
            // second claim request.
            if (oldId == newId)
            {
                // Re-binding to the same leviathan — nothing to do.
                Plugin.Debug("Horn re-bound to the same leviathan; nothing to do.");
                return;
            }
            // A horn may still carry a legacy id that is not a hall id. Discard it.
            if (!string.IsNullOrEmpty(oldId) && !IsHallId(oldId))
            {
                Plugin.Log.LogInfo("Discarding legacy binding '" + oldId + "'.");
                oldId = null;
            }
            // Only a valid hall id for a different beast prompts. An empty id or a discarded
            // legacy id goes straight to binding.
            if (!string.IsNullOrEmpty(oldId))
            {
                Confirm("Rebind the horn?",
                    "This horn already answers to another leviathan. Binding it here will forget the old one.",
                    () => {
                        SetBoundId(horn, newId);
                        HallRpc.RequestClaim(newId);
                        Say("The horn answers to this leviathan now.");
                    }, null);
            }
            else
            {
                SetBoundId(horn, newId);
                HallRpc.RequestClaim(newId);
                Say("The horn is bound. This leviathan will answer it.");
            }
        }

        // A hall id is 32 hex chars. Anything else in a horn's bound id is a
        // leftover from the old scheme and must be discarded.
        private static bool IsHallId(string id)
        {
            // For example, 32 hex digits of either case pass, while a 31-character string or one
            // containing 'g' fails.
            if (string.IsNullOrEmpty(id) || id.Length != 32) return false;
            foreach (char c in id)
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f') && !(c >= 'A' && c <= 'F'))
                    return false;
            return true;
        }



        // ------------------------------------------------------------------
        //  Feedback
        // ------------------------------------------------------------------

        internal static void Say(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            MessageHud hud = MessageHud.instance;
            if (hud == null) return;
            hud.ShowMessage(
                msg.Length <= BannerLimit ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                msg, 0, null, false, true);
        }

        internal static void Confirm(string header, string body, System.Action onYes, System.Action onNo = null)
        {
            if (UnifiedPopup.IsAvailable())
            {
                // Each button pops the dialog before running its action, so the popup is closed by
                // the time any follow-up message shows.
                UnifiedPopup.Push(new YesNoPopup(header, body,
                    new PopupButtonCallback(() => { UnifiedPopup.Pop(); onYes?.Invoke(); }),
                    new PopupButtonCallback(() => { UnifiedPopup.Pop(); onNo?.Invoke(); }),
                    true, false));
            }
            else Say("Cannot ask right now — try again in a moment.");
        }


    }
}

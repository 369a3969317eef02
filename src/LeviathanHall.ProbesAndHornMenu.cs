/*
 * Adds two console diagnostics and a horn-driven control menu for a hall carried on a leviathan.
 * lh_holes and lh_probe find the hall of the nearest leviathan, or the aimed-at piece, and hand
 * the work to Holes, running the longer jobs as coroutines on the plugin. The menu key calls
 * HornMenu.Open, which picks a bound horn and asks the server for the hall's state through
 * HallRpc. Show then turns the answer, or a blind default after a short wait, into options for
 * HornChoice, a blocking panel that closes on a pick, escape or timeout. Hud.Update postfixes
 * drive both ticks every frame. HornPatches turn equipping and unequipping a bound horn into raise
 * and stow requests, and remember each one so Revert can undo it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Finds the hall through the nearest leviathan within 300 m of the local player and runs one
    /// of three diagnostics on it: look (the default), fix or prune.
    /// </summary>
    internal class HolesCommand : ConsoleCommand
    {
        public override string Name { get { return "lh_holes"; } }
        public override string Help { get { return "lh_holes [fix|prune] — LOOK AT THE HALL, then run it. Finds every member that is in view and not being drawn, and writes down why. 'fix' tries each remedy in turn and reports which one worked. 'prune [metres] [yes]' removes members whose stored home is further out than the build reaches."; } }
        public override bool IsCheat { get { return false; } }
        public override List<string> CommandOptionList() { return new List<string> { "fix", "prune" }; }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }
            Leviathan leviathan = LeviathanAnchor.FindNearest(player.transform.position, 300f);
            if (leviathan == null) { Console.instance.Print("No leviathan within 300m."); return; }
            ZDO zdo = leviathan.m_nview != null ? leviathan.m_nview.GetZDO() : null;
            // The hall is keyed by an id read from the leviathan's ZDO; a leviathan with no view,
            // no ZDO or an empty id counts as having no hall.
            string hallId = zdo != null ? Hall.GetId(zdo) : null;
            if (string.IsNullOrEmpty(hallId)) { Console.instance.Print("That leviathan has no hall."); return; }

            // With no arguments the mode is empty, so the command falls through to Holes.Look.
            string mode = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (mode == "prune")
            {
                // Only prune is admin-gated; look and fix run for anyone.
                if (!Commands.AdminOnly(Name)) return;
                float limit = 0f;
                bool confirm = false;
                // Every token after the mode is read: "yes" confirms, anything else is parsed as
                // metres. TryParse writes 0 on failure, so the last non-"yes" token decides.
                // "prune 80 yes" gives limit 80 and confirm true, while "prune 80 abc" ends with
                // limit 0.
                for (int i = 1; i < args.Length; i++)
                {
                    string a = args[i].ToLowerInvariant();
                    if (a == "yes") confirm = true;
                    else float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out limit);
                }
                Holes.Prune(hallId, limit, confirm);
                return;
            }
            if (mode == "fix")
            {
                if (Plugin.Instance == null) { Console.instance.Print("Plugin not ready."); return; }
                // Treat is started on the plugin's MonoBehaviour so it can run across frames,
                // which is why it needs the plugin instance to exist.
                Plugin.Instance.StartCoroutine(Holes.Treat(hallId));
                return;
            }
            Holes.Look(hallId);
        }
    }

    /// <summary>
    /// Prints what a ray from the view hits. With "test" it then runs Holes.Experiment on the first
    /// networked object found.
    /// </summary>
    internal class ProbeCommand : ConsoleCommand
    {
        public override string Name { get { return "lh_probe"; } }
        public override string Help { get { return "lh_probe [test] — aim at a piece, or at a HOLE where one should be. Lists what the ray hits and describes the first networked thing down to each renderer. 'test' then moves that one piece three metres for a few seconds to see whether its picture follows it."; } }
        public override bool IsCheat { get { return false; } }
        public override List<string> CommandOptionList() { return new List<string> { "test" }; }

        public override void Run(string[] args)
        {
            bool test = args != null && args.Length > 0 && args[0].ToLowerInvariant() == "test";
            // Aim does the printing itself. The experiment only starts when "test" was given and a
            // networked view came back.
            ZNetView view = Holes.Aim(true);
            if (!test || view == null) return;
            if (Plugin.Instance == null) { Console.instance.Print("Plugin not ready."); return; }
            Plugin.Instance.StartCoroutine(Holes.Experiment(view));
        }
    }

    // The point-in-the-sea picker. A small centred panel with one button per
    // choice and keyboard focus on the first; escape, a timeout or a missing
    // player closes it as a cancellation.
    internal static class HornChoice
    {
        /// <summary>
        /// One button: its label and the action to run once the panel has closed.
        /// </summary>
        internal struct Option
        {
            public string Label;
            public Action OnPick;
            public Option(string label, Action onPick) { Label = label; OnPick = onPick; }
        }

        /// <summary>
        /// A non-null panel is the only sign the picker is open.
        /// </summary>
        static GameObject _panel;
        /// <summary>
        /// Tracks whether this class holds GUIManager's input block, so the block is released
        /// exactly once.
        /// </summary>
        static bool _blocking;
        static float _openedAt = -999f;

        // Past this we assume nobody will answer and put the game back.
        const float Timeout = 60f;

        /// <summary>
        /// The horn menu key checks this so it does not open a second panel over the first.
        /// </summary>
        internal static bool IsOpen { get { return _panel != null; } }

        // Every way out is through Close, so a cancelled caller is always told.
        static Action _cancel;

        /// <summary>
        /// With no options the caller is told "cancelled" at once. Any panel already showing is
        /// closed as a cancellation, and its caller told, before the new one takes its place.
        /// </summary>
        internal static void Ask(string title, string body, List<Option> options, Action onCancel = null)
        {
            if (options == null || options.Count == 0) { if (onCancel != null) onCancel(); return; }
            Close(true);

            GUIManager gui = GUIManager.Instance;
            if (gui == null || GUIManager.CustomGUIFront == null)
            {
                Plugin.Log.LogWarning("Custom GUI unavailable; falling back to a yes/no prompt.");
                Fallback(title, body, options, onCancel);
                return;
            }

            try
            {
                // Stored before building. If building throws, Close(false) drops it unrun and
                // Fallback carries onCancel on instead.
                _cancel = onCancel;

                // Header room plus 52 per button: three options give 180 + 156 = 336.
                float height = 180f + options.Count * 52f;
                _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), 460f, height, false);
                _panel.SetActive(true);

                gui.CreateText(title, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -40f), GUIManager.Instance.AveriaSerifBold, 22,
                    GUIManager.Instance.ValheimOrange, true, Color.black, 420f, 40f, false);

                gui.CreateText(body, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -82f), GUIManager.Instance.AveriaSerif, 16,
                    Color.white, true, Color.black, 420f, 44f, false);

                List<UnityEngine.UI.Button> buttons = new List<UnityEngine.UI.Button>();
                for (int i = 0; i < options.Count; i++)
                {
                    Option o = options[i];
                    // Buttons sit 52 apart from 140 down, matching the height step: offsets -140,
                    // -192 and -244 for three options.
                    GameObject go = gui.CreateButton(o.Label, _panel.transform,
                        new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                        new Vector2(0f, -140f - i * 52f), 400f, 44f);
                    go.SetActive(true);
                    UnityEngine.UI.Button b = go.GetComponent<UnityEngine.UI.Button>();
                    // A button object without a Button component stays visible but gets no
                    // listener and no place in the keyboard navigation.
                    if (b == null) continue;

                    // Copied into a local so each listener keeps its own option's action.
                    Action pick = o.OnPick;
                    // Closing before running the pick means a pick that opens another panel is not
                    // torn down by this one. Passing false tells no one "cancelled", because this
                    // was an answer.
                    b.onClick.AddListener(() => { Close(false); try { if (pick != null) pick(); } catch (Exception e) { Plugin.Log.LogError("Horn choice action failed: " + e); } });
                    buttons.Add(b);
                }

                // Up and down wrap around. With three buttons, up from the first goes to (0-1+3)%3
                // = 2 and down from the last goes to (2+1)%3 = 0.
                for (int i = 0; i < buttons.Count; i++)
                {
                    UnityEngine.UI.Navigation nav = buttons[i].navigation;
                    nav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
                    nav.selectOnUp = buttons[(i - 1 + buttons.Count) % buttons.Count];
                    nav.selectOnDown = buttons[(i + 1) % buttons.Count];
                    buttons[i].navigation = nav;
                }
                if (buttons.Count > 0) buttons[0].Select();

                // Input is blocked only after the panel is fully built, so a build that throws
                // earlier leaves _blocking false and Close does not release a block it never took.
                GUIManager.BlockInput(true);
                _blocking = true;
                _openedAt = Time.time;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not build the horn choice panel: " + e);
                Close(false);
                Fallback(title, body, options, onCancel);
            }
        }

        // Clears the panel and tells a cancelled caller so. The panel is
        // destroyed inside its own guard so a destroy that throws still
        // releases input and cannot leave the reference dangling; cancel runs
        // after all of that so a cancel that throws cannot resurrect the panel
        // either.
        internal static void Close(bool runCancel)
        {
            // Taken and cleared first, so a nested or repeated Close finds nothing left to cancel.
            Action cancel = _cancel;
            _cancel = null;

            try
            {
                if (_panel != null) UnityEngine.Object.Destroy(_panel);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Destroying the horn panel failed: " + e);
            }
            finally
            {
                _panel = null;
                if (_blocking) { try { GUIManager.BlockInput(false); } catch (Exception e) { Plugin.Log.LogError("Releasing input failed: " + e); } _blocking = false; }
            }

            if (runCancel) { try { if (cancel != null) cancel(); } catch (Exception e) { Plugin.Log.LogError("Horn choice cancel failed: " + e); } }
        }

        // Escape, a timeout and a player that has gone away are all the same
        // thing: nobody is going to answer.
        internal static void Tick()
        {
            // If the panel vanished while input is still blocked, closing releases the block and
            // reports a cancellation.
            if (_panel == null)
            {
                if (_blocking) Close(true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(true); return; }
            // Measured from when Ask finished building, against the 60-second Timeout.
            if (Time.time - _openedAt > Timeout)
            {
                Plugin.Log.LogInfo("Horn choice timed out; closing.");
                Close(true);
                return;
            }
            if (Player.m_localPlayer == null) { Close(true); return; }
        }

        // A built-in yes/no that never depends on our GUI or its assets.
        // Whichever option is listed first is asked as yes; the second, or a
        // cancel, as no.
        static void Fallback(string title, string body, List<Option> options, Action onCancel)
        {
            // Ask has already returned on an empty list, so options[0] exists. With one option,
            // "no" is a default Option with a null action, so answering no falls to onCancel.
            Option yes = options[0];
            Option no = options.Count > 1 ? options[1] : default(Option);
            BindingHorn.Confirm(title, body,
                () => { if (yes.OnPick != null) yes.OnPick(); },
                () => { if (no.OnPick != null) no.OnPick(); else if (onCancel != null) onCancel(); });
        }
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class HornChoiceTick
    {
        /// <summary>
        /// Runs once per HUD frame so escape, the timeout and a vanished player are noticed. Errors
        /// are logged so the HUD keeps running.
        /// </summary>
        static void Postfix()
        {
            try { HornChoice.Tick(); }
            catch (Exception e) { Plugin.Log.LogError("Horn choice tick failed: " + e); }
        }
    }

    // The managing menu for the halls the carried horns are bound to.
    internal static class HornMenu
    {
        /// <summary>
        /// The request waiting on the server: which hall, which horn asked, and the leviathan
        /// underfoot when it was asked.
        /// </summary>
        static string _hall;
        static ItemDrop.ItemData _horn;
        static Leviathan _underfoot;

        // Past this without an answer we open on what we know locally rather
        // than not opening at all.
        const float Patience = 1.5f;
        /// <summary>
        /// Time the state request was sent. A negative value means nothing is waiting.
        /// </summary>
        static float _asked = -999f;

        // Every bound horn in the inventory, one per hall. An unbound horn is
        // left off the list.
        static List<KeyValuePair<string, ItemDrop.ItemData>> BoundHorns(Player player)
        {
            List<KeyValuePair<string, ItemDrop.ItemData>> horns = new List<KeyValuePair<string, ItemDrop.ItemData>>();
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return horns;

            HashSet<string> seen = new HashSet<string>();
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            foreach (ItemDrop.ItemData item in all)
            {
                if (!BindingHorn.IsHorn(item)) continue;
                string id = BindingHorn.GetBoundId(item);
                // Horns whose bound id has already been seen are dropped, so two horns bound to
                // one hall give one entry, the first in inventory order.
                if (string.IsNullOrEmpty(id) || !seen.Add(id)) continue;
                horns.Add(new KeyValuePair<string, ItemDrop.ItemData>(id, item));
            }
            return horns;
        }

        internal static void Open()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Standing on a settled leviathan is noted, so binding a horn to
            // it can be one of the choices.
            Leviathan underfoot = BindingHorn.SettledLeviathanUnderfoot(player);
            // Only bound horns count here. A horn not yet bound is handled below.
            List<KeyValuePair<string, ItemDrop.ItemData>> horns = BoundHorns(player);
            if (horns.Count == 0)
            {
                // No bound horn, but standing on a settled leviathan and
                // carrying one that is not bound yet: bind it there and then.
                if (underfoot != null)
                {
                    ItemDrop.ItemData unbound = FirstHorn(player);
                    // Binding happens without opening a menu, and only the first horn in inventory
                    // order is bound.
                    if (unbound != null) { BindingHorn.BindTo(player, unbound, underfoot); return; }
                }
                BindingHorn.Say("No horn bound to a leviathan.");
                return;
            }
            // One horn, so the menu for that hall opens outright.
            if (horns.Count == 1) { Menu(player, horns[0].Key, horns[0].Value, underfoot); return; }

            // More than one: ask which.
            List<HornChoice.Option> options = new List<HornChoice.Option>();
            foreach (KeyValuePair<string, ItemDrop.ItemData> kv in horns)
            {
                string id = kv.Key;
                ItemDrop.ItemData item = kv.Value;
                // id and item are fresh locals each time round, so every button opens the menu for
                // its own horn.
                options.Add(new HornChoice.Option(Name(id), () => Menu(player, id, item, underfoot)));
            }
            // No cancel action is passed, so dismissing this picker does nothing further.
            HornChoice.Ask("Which leviathan?", "You carry more than one horn.", options);
        }

        static ItemDrop.ItemData FirstHorn(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return null;
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            foreach (ItemDrop.ItemData item in all) if (BindingHorn.IsHorn(item)) return item;
            return null;
        }

        // The hall's id abbreviated, for telling two leviathans apart without
        // pretending to name them.
        static string Name(string hallId)
        {
            // Six characters of the id are shown, enough to tell halls apart in a list.
            return string.IsNullOrEmpty(hallId) ? "A leviathan" : "Leviathan " + hallId.Substring(0, 6);
        }

        // Asks first and waits for the answer, so the menu's choices are the
        // server's rather than the client's.
        static void Menu(Player player, string hallId, ItemDrop.ItemData horn, Leviathan underfoot)
        {
            // The menu state is stored before the request goes out, so Show can match the reply
            // against _hall.
            _hall = hallId; _horn = horn; _underfoot = underfoot;
            _asked = Time.time;
            HallRpc.RequestState(hallId);
        }

        internal static void Tick()
        {
            // Does nothing unless a request is waiting.
            if (_asked < 0f || string.IsNullOrEmpty(_hall)) return;
            // No answer in time: open on what the client knows rather than
            // not at all.
            if (Time.time - _asked < Patience) return;

            // After Patience (1.5 s) with no reply, the hall is copied out and the wait cleared so
            // this fires once. Show is then called as if the hall were afloat, 9999 m away and
            // without a gangway, which offers Bring, Send beneath and Gangway to shore.
            string hall = _hall;
            _asked = -999f;
            Plugin.Log.LogWarning("The server did not answer for the horn menu; opening it blind.");
            Show(hall, false, 9999f, false);
        }

        /// <summary>
        /// Opens the panel for the hall's state. A reply for any hall other than the one last asked
        /// about is ignored, and clearing _asked stops Tick from opening it a second time.
        /// </summary>
        internal static void Show(string hallId, bool stowed, float dist, bool bridge)
        {
            Player player = Player.m_localPlayer;
            if (player == null || hallId != _hall) return;
            _asked = -999f;
            // The position is taken when the menu opens, so every option acts on where the player
            // stood then, not where they are when they click.
            Vector3 here = player.transform.position;
            // Falls back to 60 m without the config. A hall 45 m away is then close and one 75 m
            // away is not.
            float near = Plugin.NearEnough != null ? Plugin.NearEnough.Value : 60f;
            bool close = dist <= near;

            List<HornChoice.Option> options = new List<HornChoice.Option>();

            if (stowed)
            {
                // A stowed hall that is close only offers raising. A distant one also offers
                // bringing it over first.
                if (close) options.Add(new HornChoice.Option("Raise it here", () => HallRpc.RequestRaiseThere(hallId, here)));
                else
                {
                    options.Add(new HornChoice.Option("Bring it to me", () => HallRpc.RequestBring(hallId, here)));
                    options.Add(new HornChoice.Option("Raise it where it lies", () => HallRpc.RequestRaiseThere(hallId, here)));
                }
            }
            else
            {
                if (!close) options.Add(new HornChoice.Option("Bring it to me", () => HallRpc.RequestBring(hallId, here)));
                options.Add(new HornChoice.Option("Send it beneath the waves", () => HallRpc.HornLowered(hallId)));
                // The label shows the gangway's current state, but both labels send the same
                // toggle request.
                options.Add(new HornChoice.Option(bridge ? "Take the gangway down" : "Gangway to shore", () => HallRpc.RequestBridge(hallId, here)));
            }

            // Offering binding here means a horn not bound to the leviathan
            // underfoot is still one menu away from fixing it.
            if (_underfoot != null && _horn != null && !BindingHorn.IsBoundTo(_horn, _underfoot)) options.Add(new HornChoice.Option("Bind this horn to the leviathan underfoot", () => BindingHorn.BindTo(player, _horn, _underfoot)));

            // Distances are rounded to whole metres, so 123.4 reads "123m away".
            string text = stowed
                ? (close ? "It rests beneath you." : string.Format("It rests beneath the sea, {0:0}m away.", dist))
                : (close ? "It is here." : string.Format("It is {0:0}m away.", dist));

            HornChoice.Ask(Name(hallId), text, options);
        }
    }

    // Opens the horn menu on its key, unless some other input is open over
    // the game. Failures are swallowed here so they never break the HUD.
    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class HornMenuKey
    {
        /// <summary>
        /// Tick runs before any key check so the blind fallback fires even on frames without a key
        /// press. The checks that follow keep the key from opening the menu over chat, the console,
        /// text input, the inventory, the game menu or the map.
        /// </summary>
        static void Postfix()
        {
            try
            {
                HornMenu.Tick();
                if (Plugin.MenuKey == null) return;
                if (!Input.GetKeyDown(Plugin.MenuKey.Value)) return;
                if (HornChoice.IsOpen) return;
                if (Player.m_localPlayer == null) return;
                if (Chat.instance != null && Chat.instance.HasFocus()) return;
                if (global::Console.IsVisible()) return;
                if (TextInput.IsVisible()) return;
                if (InventoryGui.IsVisible()) return;
                if (Menu.IsVisible()) return;
                if (Minimap.IsOpen()) return;
                HornMenu.Open();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Horn menu failed: " + e);
            }
        }
    }

    // Equipping a bound horn raises its hall, unequipping it sends the hall
    // down. Rebuilds of the hand while loading or restoring the loadout, and
    // the moments right after spawning, are not treated as gestures.
    internal static class HornPatches
    {
        // True while a rebuild of the hand or the inventory is putting a horn
        // back. Cleared in a finalizer so an exception partway through a
        // restore cannot leave it set.
        internal static bool Restoring;

        /// <summary>
        /// What the last equip or unequip of a horn asked of the hall.
        /// </summary>
        internal enum Gesture
        {
            None,
            Raise,
            Stow,
        }

        // One switch at a time, until it is settled or reverted.
        static Gesture _pending = Gesture.None;
        /// <summary>
        /// The horn that made the pending gesture, used to undo it.
        /// </summary>
        static ItemDrop.ItemData _pendingItem;

        /// <summary>
        /// When the gesture was made. Revert ignores one older than 8 seconds.
        /// </summary>
        static float _pendingAt = -999f;

        // When the local player last spawned; equips shortly after are the
        // loadout coming back, not the player.
        static float _spawnedAt = -999f;

        /// <summary>
        /// A new gesture replaces any earlier one, so only the latest can be reverted.
        /// </summary>
        internal static void Remember(Gesture g, ItemDrop.ItemData item) { _pending = g; _pendingItem = item; _pendingAt = Time.time; }
        internal static void Settled() { _pending = Gesture.None; _pendingItem = null; }

        /// <summary>
        /// Clears the pending gesture first so it is reverted at most once. Then it puts the horn
        /// back the other way: an unequip that stowed is re-equipped, and an equip that raised is
        /// unequipped.
        /// </summary>
        internal static void Revert()
        {
            Gesture was = _pending;
            ItemDrop.ItemData item = _pendingItem;
            Settled();
            if (was == Gesture.None || item == null) return;
            if (Time.time - _pendingAt > 8f) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Restoring keeps the equip patches from treating the put-back as
            // a new gesture.
            Restoring = true;
            try
            {
                if (was == Gesture.Stow) player.EquipItem(item, false);
                else player.UnequipItem(item, false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not put the horn back: " + e.Message); }
            finally { Restoring = false; }
        }

        /// <summary>
        /// The Finalizer runs whether or not Load throws, so Restoring cannot stay set after a
        /// failed load.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Load")]
        internal static class LoadGuard
        {
            static void Prefix() { Restoring = true; }
            static void Finalizer() { Restoring = false; }
        }

        [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
        internal static class RestoreGuard
        {
            static void Prefix() { Restoring = true; }
            static void Finalizer() { Restoring = false; }
        }

        /// <summary>
        /// Stamps only the local player's spawn. The equip patch ignores equips within 3 seconds of
        /// it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        internal static class SpawnStamp
        {
            static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) _spawnedAt = Time.time; }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        internal static class EquipPatch
        {
            /// <summary>
            /// Acts only after an equip that succeeded, for the local player, outside a restore and
            /// past the spawn grace. With a spawn at t=100, an equip at 102 is ignored and one at
            /// 104 counts.
            /// </summary>
            static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                if (!__result || !BindingHorn.IsHorn(item)) return;
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return;
                if (Restoring || Time.time - _spawnedAt < 3f) return;

                // Standing on a settled leviathan, equipping the horn binds it
                // to that leviathan if it is not bound to it already.
                Leviathan under = BindingHorn.SettledLeviathanUnderfoot(player);
                // Standing on a settled leviathan always ends in binding, or in nothing if the
                // horn is already bound to it. A leviathan whose hall is stowed is not underfoot.
                if (under != null && !Hall.IsStowed(under.m_nview.GetZDO()))
                {
                    if (!BindingHorn.IsBoundTo(item, under)) BindingHorn.BindTo(player, item, under);
                    return;
                }

                // Away from a leviathan, an unbound horn only gets a hint.
                string id = BindingHorn.GetBoundId(item);
                if (string.IsNullOrEmpty(id)) { BindingHorn.Say("Press the horn to a settled leviathan's back to bind it."); return; }

                // Only a bound horn away from a leviathan, with equip gestures enabled, raises the
                // hall.
                if (Plugin.EquipGestures == null || !Plugin.EquipGestures.Value) return;
                Remember(Gesture.Raise, item);
                HallRpc.HornLifted(id, player.transform.position);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        internal static class UnequipPatch
        {
            /// <summary>
            /// Runs before the unequip, needs both settings on, and has no spawn grace. Unlike
            /// equipping, an unbound horn is passed over without a hint.
            /// </summary>
            static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (!BindingHorn.IsHorn(item)) return;
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return;
                if (Restoring) return;
                if (Plugin.DismissOnUnequip == null || !Plugin.DismissOnUnequip.Value) return;

                string id = BindingHorn.GetBoundId(item);
                if (string.IsNullOrEmpty(id)) return;

                if (Plugin.EquipGestures == null || !Plugin.EquipGestures.Value) return;

                Remember(Gesture.Stow, item);
                HallRpc.HornLowered(id);
            }
        }
    }
}

/*
 * Tests the binding horn item, the menu it opens with the H key, and the hall moves that menu and
 * the equip gestures start: bring, stow, raise, recover and rebind. BoundHall builds the common
 * setup and returns the hall id. Host and Member look up the hall's ZDOs by that id, and With
 * changes a BepInEx config entry only for the duration of one lambda. Each test runs key, click
 * and wait commands through World.Run, then checks the HUD, PANEL and POPUP lines in the output
 * together with ZDO positions and flags.
 */
using System;
using System.Linq;
using LeviathanHall;
using UnityEngine;
using Xunit;

namespace LeviathanHall.Tests
{
    /// <summary>The binding horn, its menu, and the hall's travels (bring, stow, raise, recover, gestures, surfacing).</summary>
    public class HornTests
    {
        static Player Me => Player.m_localPlayer;
        static ItemDrop.ItemData Horn() => Me.GetInventory().GetItem(BindingHorn.PrefabName);
        static ZDO Host(string id) => Hall.FindHostZdo(id);
        /// <summary>
        /// Single fails unless the hall has exactly one member piece, which is the foundation
        /// placed in BoundHall.
        /// </summary>
        static ZDO Member(string id) => Hall.Members(id, Host(id).m_uid).Single();
        /// <summary>
        /// Sets a config entry, runs the lambda and restores the old value even when an assertion
        /// throws. The lambda has to return a value, which is why callers return 0.
        /// </summary>
        static T With<T, V>(BepInEx.Configuration.ConfigEntry<V> entry, V value, Func<T> run)
        {
            V old = entry.Value;
            entry.Value = value;
            try { return run(); } finally { entry.Value = old; }
        }

        /// <summary>A fresh world with a willing leviathan 65m off the shore, one foundation on its back, and a horn
        /// bound to it by the menu key; the player stands on the deck. Returns the hall's id.</summary>
        static string BoundHall(out string output)
        {
            World.Fresh();
            // At z 185 the player stands on the leviathan's back. The later menus put it 65 m from
            // z 120, since 185 − 120 = 65.
            output = World.Run("lh_summon willing", "goto 0 185", "give Hammer", "give Wood 10", "give LH_binding_horn");
            output += World.Run("place LH_sea_foundation " + HallSetup.At(HallSetup.Back(HallSetup.Leviathan(), 0f, 0f)), "key H");
            // The id is read back from the horn, so an unbound horn gives null here.
            return BindingHorn.GetBoundId(Horn());
        }

        static string BoundHall() => BoundHall(out _);

        [Fact]
        public void HornIsACraftableItemWithTheCelebrationHornsIcon()
        {
            World.Fresh();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(BindingHorn.PrefabName);
            Assert.NotNull(prefab);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("Binding Horn", shared.m_name);
            Assert.Equal(ItemDrop.ItemData.ItemType.Utility, shared.m_itemType);
            Assert.Equal(1, shared.m_maxStackSize);
            // Assert.Same checks that both items share one icons array by reference; an equal copy
            // would fail.
            Assert.Same(ObjectDB.instance.GetItemPrefab("CelebrationHorn").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons, shared.m_icons);
            // Single also asserts that exactly one recipe produces the horn.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == prefab.GetComponent<ItemDrop>());
            Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
            Piece.Requirement chitin = Assert.Single(recipe.m_resources);
            Assert.Equal("Chitin", chitin.m_resItem.name);
            Assert.Equal(10, chitin.m_amount);
        }

        [Fact]
        public void MenuKeyBindsACarriedHornOnAnAnchoredLeviathan()
        {
            string id = BoundHall(out string output);
            Assert.Contains("[HUD] The horn is bound. This leviathan will answer it.", output);
            // The bound id is 32 characters long.
            Assert.Equal(32, id.Length);
            Assert.Equal(id, Horn().m_customData["LH_leviathan"]);
            // The hall's LH_keys field holds the binding player's id as a string.
            Assert.Equal(Me.GetPlayerID().ToString(), Host(id).GetString("LH_keys"));

            Me.GetInventory().RemoveItem(Horn());
            // With the horn removed, the menu key finds no bound horn.
            Assert.Contains("[HUD] No horn bound to a leviathan.", World.Run("key H"));
        }

        [Fact]
        public void MenuOffersWhatFitsTheHallAndClosesOnEscapeOrTimeout()
        {
            string id = BoundHall();
            // The panel title uses the first six characters of the hall id.
            string name = "Leviathan " + id.Substring(0, 6);
            // Standing on the hall, the menu leaves out "Bring it to me".
            Assert.Contains("PANEL " + name + " | It is here. [Send it beneath the waves] [Gangway to shore]", World.Run("key H"));
            Assert.True(HornChoice.IsOpen);
            World.Run("key Escape");
            Assert.False(HornChoice.IsOpen);

            Assert.Contains("PANEL " + name + " | It is 65m away. [Bring it to me] [Send it beneath the waves] [Gangway to shore]",
                World.Run("goto 0 120", "key H"));
            // 61 s is longer than the menu's timeout, so the menu closes by itself.
            Assert.Contains("Horn choice timed out; closing.", World.Run("wait 61"));
            Assert.False(HornChoice.IsOpen);
        }

        [Fact]
        public void BringItToMeSinksMovesAndRaisesTheHallNearThePlayer()
        {
            string id = BoundHall();
            // The member's offset from the host is saved to check that the pieces move together
            // without changing shape.
            Vector3 offset = Member(id).GetPosition() - Host(id).GetPosition();
            World.Run("goto 120 0", "key H");
            // The expected destination comes from the same spot search, looking forward from the
            // player, before the click uses it.
            Assert.True(Ocean.TryFindSpot(Me.transform.position, Vector3.forward, id, out Vector3 spot, out _));
            With(Plugin.PingSeconds, 5f, () =>
            {
                string output = World.Run("click Bring it to me");
                Assert.Contains("[HUD] The leviathan slips beneath the waves.", output);
                Assert.True(Surfacing.Animating(id));
                output += World.Run("wait 4");
                Vector3 at = Host(id).GetPosition();
                // After 4 s the host ZDO already sits at the chosen spot, at y 30.
                Assert.Equal(new Vector3(spot.x, 30f, spot.z), at);
                Assert.Equal(at + offset, Member(id).GetPosition());
                Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Leviathan Hall" && p.m_pos == at);
                ZNetView piece = ZNetScene.instance.FindInstance(Member(id));
                // The loaded piece still sits deep below its ZDO position, which has already
                // moved, while the rise plays.
                Assert.True(piece.transform.position.y < 10f, "still held beneath the waves while it rises");
                output += World.Run("wait 6");
                // By 10 s the surfacing shows camera shake and the splash and reaction effects.
                Assert.True(GameCamera.instance.m_shake > 0f, "the camera shakes");
                string[] effects = UnityEngine.Object.FindObjectsByType<EffectFade>(FindObjectsSortMode.None).Select(e => e.name).ToArray();
                Assert.Contains("fx_leviathan_reaction(Clone)", effects);
                Assert.Contains("fx_WaterImpact_Big(Clone)", effects);
                World.Run("wait 6");
                Assert.False(Surfacing.Animating(id));
                Assert.Equal(at + offset, piece.transform.position);
                // At 16 s the 5 s arrival pin has been cleared.
                Assert.Empty(Minimap.instance.m_pins);
                return 0;
            });
        }

        [Fact]
        public void BringCarriesPassengersAndMooredBoats()
        {
            string id = BoundHall();
            // The wood lies on the creature's back, clear of the deck.
            Vector3 was = Host(id).GetPosition(), riding = HallSetup.Back(HallSetup.Leviathan(), 3f, -5f);
            // The Karve is spawned 5 m along x from the hall, which stands at (0, 30, 185).
            World.Run("spawn Wood " + HallSetup.At(riding), "spawn Karve 5 30 185", "goto 120 0", "key H", "click Bring it to me", "wait 4");
            Vector3 at = Host(id).GetPosition();
            string output = World.Run("wait 12");
            Assert.Contains("Set down 1 passenger(s) on the hall.", output);
            Assert.Contains("Brought 1 of 1 moored boat(s) along with hall", output);
            ItemDrop wood = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.name.StartsWith("Wood"));
            // The wood moves by the same amount as the hall: at + (riding − was).
            Assert.True(Vector3.Distance(wood.transform.position, at + riding - was) < 1f, "the wood rode along: " + wood.transform.position);
            Ship boat = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).Single();
            // The boat keeps its 5 m x offset from the moved hall.
            Assert.True(Vector3.Distance(boat.transform.position, new Vector3(at.x + 5f, 30f, at.z)) < 1f, "the boat kept its mooring: " + boat.transform.position);
        }

        [Fact]
        public void BringIsRefusedInlandOrWithSomeoneAboard()
        {
            string id = BoundHall();
            Vector3 was = Host(id).GetPosition();
            // The origin is inland, so Bring is refused there.
            World.Run("goto 0 0", "key H");
            Assert.Contains("[HUD] Too far inland — call it from the coast.", World.Run("click Bring it to me"));
            // Another player spawned 1 m above the member piece counts as someone aboard.
            World.Run("spawn Player " + HallSetup.At(Member(id).GetPosition() + Vector3.up), "goto 0 120", "key H");
            Assert.Contains("[HUD] Someone is standing on it. It will not leave without them.", World.Run("click Bring it to me"));
            Assert.False(Surfacing.Animating(id));
            // After both refusals the hall has not moved and no animation is running.
            Assert.Equal(was, Host(id).GetPosition());
        }

        [Fact]
        public void ANewerArrivalPinOutlivesTheOlderPinsTimerAndIsClearedByItsOwn()
        {
            BoundHall();
            With(Plugin.PingSeconds, 8f, () =>
            {
                World.Run("goto 0 120", "key H", "click Send it beneath the waves", "wait 4", "key H", "click Raise it where it lies");
                // A second send-and-raise cycle follows the first, so two arrival pins are timed
                // at once.
                World.Run("key H", "click Send it beneath the waves", "wait 4", "key H", "click Raise it where it lies", "wait 3");
                Assert.Single(Minimap.instance.m_pins); // the first arrival's 8 s are up; the second's are not
                World.Run("wait 5");
                // 3 + 5 = 8 s after the second raise, its own 8 s timer clears the pin.
                Assert.Empty(Minimap.instance.m_pins);
                return 0;
            });
        }

        [Fact]
        public void SendItBeneathTheWavesStowsTheHallButNotWithThePlayerOnDeck()
        {
            string id = BoundHall();
            World.Run("key H");
            // From the deck the stow is refused and the hall is not stowed.
            Assert.Contains("[HUD] It will not go under while you are standing on it.", World.Run("click Send it beneath the waves"));
            Assert.False(Hall.IsStowed(Host(id)));

            World.Run("goto 0 120", "key H", "click Send it beneath the waves", "wait 4");
            ZDO host = Host(id);
            Assert.True(Hall.IsStowed(host));
            // The surface height of 30 is recorded so a later raise can return to it.
            Assert.Equal(30f, host.GetFloat("LH_surfaceY"));
            // The host sinks at least StowDepth below that surface height.
            Assert.True(host.GetPosition().y <= 30f - Plugin.StowDepth.Value);
            Assert.True(Member(id).GetPosition().y < 0f);
        }

        [Fact]
        public void RaiseBringsAStowedHallBackToItsSurfaceHeight()
        {
            string id = BoundHall();
            World.Run("goto 0 120", "key H", "click Send it beneath the waves", "wait 4");
            Assert.Contains("It rests beneath the sea, 65m away. [Bring it to me] [Raise it where it lies]", World.Run("key H"));
            World.Run("key Escape", "goto 0 185");
            // Right over the stowed hall, the menu offers a single raise in place.
            Assert.Contains("It rests beneath you. [Raise it here]", World.Run("key H"));
            World.Run("click Raise it here", "wait 1");
            ZDO host = Host(id);
            Assert.False(Hall.IsStowed(host));
            // The raise returns the host exactly to its old spot at surface height.
            Assert.Equal(new Vector3(0f, 30f, 185f), host.GetPosition());
            Assert.True(Surfacing.Animating(id));

            // Sent down again while it still rises: the leviathan's transform sync is back on once the moves end.
            World.Run("goto 0 120", "key H", "click Send it beneath the waves", "wait 20");
            Assert.True(HallSetup.Leviathan().GetComponent<ZSyncTransform>().enabled);
        }

        [Fact]
        public void RecoverClearsTheKeysAndRaisesAStowedHall()
        {
            string id = BoundHall();
            World.Run("goto 0 120", "key H", "click Send it beneath the waves", "wait 4");
            string output = World.Run("lh_recover");
            // The progress line shortens the id to 8 characters, while the result line prints it
            // in full.
            Assert.Contains("Releasing hall " + id.Substring(0, 8) + " and raising it...", output);
            Assert.Contains("lh_recover: cleared 1 key(s) from hall " + id + ".", output);
            ZDO host = Host(id);
            // LH_keys is emptied and the stowed hall is raised back to y 30.
            Assert.Equal("", host.GetString("LH_keys"));
            Assert.False(Hall.IsStowed(host));
            Assert.Equal(30f, host.GetPosition().y);

            World.Fresh();
            // A plain summon, without "willing", leaves a leviathan with no hall, so there is
            // nothing to recover.
            Assert.Contains("That leviathan has no hall — nothing to recover.", World.Run("lh_summon", "lh_recover"));
        }

        [Fact]
        public void EquipGesturesRaiseAndStowTheHallAndARefusalPutsTheHornBack()
        {
            string id = BoundHall();
            With(Plugin.EquipGestures, true, () =>
            {
                // Replacing the keys with another id makes the hall refuse this player, and the
                // horn is unequipped again.
                Host(id).Set("LH_keys", "42");
                Assert.Contains("[HUD] That leviathan does not answer to you.", World.Run("goto 0 120", "equip LH_binding_horn"));
                Assert.False(Horn().m_equipped);

                Host(id).Set("LH_keys", Me.GetPlayerID().ToString());
                // At z 135 the player is 50 m off the deck. Unequipping stows the hall and
                // equipping raises it.
                World.Run("goto 0 135", "equip LH_binding_horn", "unequip LH_binding_horn", "wait 4");
                Assert.True(Hall.IsStowed(Host(id)));
                World.Run("equip LH_binding_horn", "wait 1");
                Assert.False(Hall.IsStowed(Host(id)));
                Assert.Equal(30f, Host(id).GetPosition().y);

                // Waiting 11 s lets the rise finish. On the deck the stow gesture is refused and
                // the horn goes back on.
                Assert.Contains("[HUD] It will not go under while you are standing on it.", World.Run("wait 11", "goto 0 185", "unequip LH_binding_horn", "wait 1"));
                Assert.True(Horn().m_equipped);

                World.Run("goto 0 120", "unequip LH_binding_horn", "wait 4");
                Assert.True(Hall.IsStowed(Host(id)));
                // z 176 is 9 m from the host at z 185, which counts as right over the stowed hall.
                World.Run("goto 0 176", "equip LH_binding_horn", "wait 1");
                Assert.False(Hall.IsStowed(Host(id)), "equipped right over the stowed hall, it rises");
                return 0;
            });
        }

        [Fact]
        public void HallPresenceReseatsTheHallWhileItSettles()
        {
            string id = BoundHall();
            // After the stow settles, HallPresence is still watching the hall.
            World.Run("goto 0 120", "key H", "click Send it beneath the waves", "wait 9");
            Assert.True(HallPresence.Watching);
            Transform piece = ZNetScene.instance.FindInstance(Member(id)).transform;
            Vector3 home = piece.position;
            // A piece shifted 5 m upward is moved back to its place within 2 s.
            piece.position = home + Vector3.up * 5f;
            World.Run("wait 2");
            Assert.Equal(home, piece.position);
        }

        [Fact]
        public void EquippingBindsOnlyOnAnAnchoredLeviathanAndHintsElsewhere()
        {
            World.Fresh();
            // A leviathan that is summoned but not anchored refuses the bind and shows a hint
            // instead.
            Assert.Contains("[HUD] Press the horn to a settled leviathan's back to bind it.",
                World.Run("lh_summon", "give LH_binding_horn", "wait 2", "equip LH_binding_horn", "unequip LH_binding_horn"));
            Assert.Contains("[HUD] No horn bound to a leviathan.", World.Run("goto 0 185", "key H"));
            Assert.Null(BindingHorn.GetBoundId(Horn()));

            // After lh_anchor the same equip binds the horn.
            Assert.Contains("[HUD] The horn is bound. This leviathan will answer it.", World.Run("lh_anchor", "equip LH_binding_horn"));
            Assert.NotNull(BindingHorn.GetBoundId(Horn()));
        }

        [Fact]
        public void MenuRebindsTheHornToTheLeviathanUnderfootOnceConfirmed()
        {
            string first = BoundHall();
            World.Run("goto 120 0 90", "lh_summon willing");
            // The second leviathan is the one whose hall id differs from the first.
            Leviathan other = UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None).Single(l => Hall.GetId(l.m_nview.GetZDO()) != first);
            string output = World.Run(FormattableString.Invariant($"goto {other.transform.position.x:0} {other.transform.position.z:0}"), "key H");
            Assert.Contains("[Bind this horn to the leviathan underfoot]", output);
            Assert.Contains("[POPUP] Rebind the horn?", World.Run("click Bind this horn to the leviathan underfoot"));
            // Until Yes is clicked, the horn stays bound to the first hall.
            Assert.Equal(first, BindingHorn.GetBoundId(Horn()));
            Assert.Contains("[HUD] The horn answers to this leviathan now.", World.Run("click Yes"));
            Assert.Equal(Hall.GetId(other.m_nview.GetZDO()), BindingHorn.GetBoundId(Horn()));
        }

        [Fact]
        public void MenuAsksWhichHornAndOpensBlindWhenTheServerDoesNotAnswer()
        {
            World.Fresh();
            World.Run("give LH_binding_horn 2");
            var horns = Me.GetInventory().GetAllItems().Where(BindingHorn.IsHorn).ToList();
            // Two horns are bound to made-up ids, so the chooser lists them by their first six
            // characters.
            BindingHorn.SetBoundId(horns[0], new string('a', 32));
            BindingHorn.SetBoundId(horns[1], new string('b', 32));
            Assert.Contains("PANEL Which leviathan? | You carry more than one horn. [Leviathan aaaaaa] [Leviathan bbbbbb]", World.Run("key H"));
            World.Run("click Leviathan bbbbbb");
            Assert.False(HornChoice.IsOpen);
            // After the choice, no server reply comes within 1.5 s, so the menu opens with its
            // default options and distance.
            string output = World.Run("wait 1.5");
            Assert.Contains("The server did not answer for the horn menu; opening it blind.", output);
            Assert.Contains("PANEL Leviathan bbbbbb | It is 9999m away. [Bring it to me] [Send it beneath the waves] [Gangway to shore]", output);
        }

        [Fact]
        public void EquippingFarFromAStowedHallAsksAndLeavingItPutsTheHornBack()
        {
            string id = BoundHall();
            With(Plugin.EquipGestures, true, () =>
            {
                World.Run("goto 0 120", "key H", "click Send it beneath the waves", "wait 4");
                Assert.Contains("PANEL The horn sounds | The leviathan is beneath the sea. [Bring it to me] [Raise it where it lies] [Leave it beneath the waves]",
                    World.Run("equip LH_binding_horn"));
                Assert.True(Horn().m_equipped);
                World.Run("click Leave it beneath the waves");
                // Choosing to leave it unequips the horn, and the hall stays stowed.
                Assert.False(Horn().m_equipped);
                Assert.True(Hall.IsStowed(Host(id)));
                return 0;
            });
        }
    }
}

/*
 * Loads the mod under BepInEx. Awake binds every setting, registers the mod's subsystems and
 * console commands, then applies each Harmony patch class on its own. Settings come in two scopes:
 * Shared entries are marked admin-only, while Local ones carry only a description, and the rest of
 * the mod reads all of them through these static fields. Update drives the per-frame work by
 * ticking the scheduler, surfacing, integrity, ledger and processors in a fixed order. OnDestroy
 * removes every patch made under this plugin's Harmony id.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Logger = Jotunn.Logger;
using System.Linq;

namespace LeviathanHall
{
    /// <summary>
    /// The id, name and version are the constants below. Jotunn's
    /// check requires every peer to have the mod, with versions matching down to the minor number.
    /// PlantEasily is only a soft dependency, so the mod also loads without it.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("advize.PlantEasily", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.cybetor.leviathanhall";
        public const string NAME = "Leviathan Hall";
        public const string VERSION = "0.4.3";

        /// <summary>
        /// Assigned first thing in Awake, so it is null for any code that runs earlier.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake to the loaded plugin.
        /// </summary>
        internal static Plugin Instance;

        // ------------------------------------------------------ surfacing effects
        internal static ConfigEntry<bool>   FxEnabled;
        /// <summary>
        /// All effect entries are Local, so sound, spray and shake can differ from machine to
        /// machine.
        /// </summary>
        internal static ConfigEntry<bool>   FxSound;
        internal static ConfigEntry<bool>   FxSplash;
        /// <summary>
        /// A multiplier: 0 turns the shake off, 1 is normal and 2 doubles it.
        /// </summary>
        internal static ConfigEntry<float>  FxShake;
        /// <summary>
        /// The prefab entries hold comma-separated effect prefab names.
        /// </summary>
        internal static ConfigEntry<string> FxRisePrefabs;
        internal static ConfigEntry<string> FxSinkPrefabs;
        internal static ConfigEntry<string> FxSplashPrefabs;

        // The heavy splash as the top of the build crosses the waterline.
        internal static ConfigEntry<string> FxBreachPrefabs;

        // ------------------------------------------------------------ debug
        internal static ConfigEntry<bool>   Verbose;
        /// <summary>
        /// Shared, so only an admin can switch it on, and then it applies to everyone.
        /// </summary>
        internal static ConfigEntry<bool>   AnchorAll;

        // ------------------------------------------------------------ summoning
        internal static ConfigEntry<float>  MinDepth;
        internal static ConfigEntry<float>  MinDistance;
        internal static ConfigEntry<float>  ShoreGap;
        internal static ConfigEntry<float>  MaxSearch;
        internal static ConfigEntry<float>  CoastRange;
        /// <summary>
        /// A percentage; the default of 33 lets about one leviathan in three stay.
        /// </summary>
        internal static ConfigEntry<int>    WillingChance;
        /// <summary>
        /// Only meaningful when EquipGestures is on, since that setting decides whether equipping
        /// commands the hall.
        /// </summary>
        internal static ConfigEntry<bool>   DismissOnUnequip;

        // -------------------------------------------------- patch independence

        /// <summary>One failed patch must not take the rest of the mod with it.</summary>
        private void PatchEverythingIndependently()
        {
            // applied counts classes that patched at least one method; a type with no Harmony
            // attributes patches nothing and counts in neither total.
            int applied = 0, failed = 0;
            // Every type in the assembly is offered, nested patch classes included, so a new patch
            // class is picked up without being listed anywhere.
            foreach (Type type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                try
                {
                    // CreateClassProcessor reads the class's Harmony attributes, and Patch applies
                    // them and returns the methods it patched.
                    var patched = _harmony.CreateClassProcessor(type).Patch();
                    if (patched != null && patched.Count > 0) applied++;
                }
                catch (Exception ex)
                {
                    // The failing class is logged and skipped, and the loop goes on, so the other
                    // classes still patch.
                    failed++;
                    Log.LogError($"PATCH FAILED on {type.FullName}: {ex.Message}");
                }
            }
            if (failed > 0) Log.LogError($"{failed} patch class(es) failed — those features are OFF this session.");
            Log.LogInfo($"Applied {applied} patch class(es).");
        }

        /// <summary>
        /// Settings are bound first, subsystems and commands registered next, and patches applied
        /// last.
        /// </summary>
        void Awake()
        {
            // Assigned before anything else so every call Awake makes can already log.
            Log      = base.Logger;
            Instance = this;

            // Two scopes. Shared entries are admin-only and come from the server; local ones
            // belong to this machine.
            Verbose        = Local ("Debug", "Verbose", false,
                "Log every placement and anchor decision. Noisy; for development.");
            FxEnabled      = Local ("Effects", "Enabled", true,   "Sound, camera shake and spray when a hall rises or sinks.");
            FxSound        = Local ("Effects", "Sound",   true,   "The leviathan's own groan as it rises, and its dive call as it goes under.");
            FxSplash       = Local ("Effects", "Spray",   true,   "Water breaking around the edge while the hall crosses the surface.");
            FxShake        = Local ("Effects", "Shake",   1.0f,   "How hard the camera shakes. It already fades with distance. 0 for none, 2 for twice as much.");
            FxRisePrefabs  = Local ("Effects", "ExtraOnRise", "",
                "Optional: effect prefab names to also play at the hall when it rises, separated by commas. trace.log lists every water, mist and spray effect the game has.");
            FxSinkPrefabs  = Local ("Effects", "ExtraOnSink", "",
                "Optional: effect prefab names to also play at the hall when it sinks, separated by commas.");
            FxBreachPrefabs = Local ("Effects", "BreachPrefabs", "fx_WaterImpact_Big",
                "The heavy splash at the moment the top of the build crosses the waterline, going up or down. Effect prefab names separated by commas; blank to use the ship's splash instead.");
            FxSplashPrefabs = Local ("Effects", "SprayPrefabs", "",
                "Optional: effect prefab names to use for the spray instead of a ship's own splash, separated by commas.");
            AnchorAll      = Shared ("Debug", "AnchorAllLeviathans", false,
                "DEV: treat every leviathan as anchored, bypassing the totem. For testing only.");
            // These four register before WillingChance and every entry bound after it, so those
            // fields are still null while these calls run.
            SeaFoundation.Register();
            Planter.Register();
            Processors.Register();
            BindingHorn.Register();
            WillingChance  = Shared ("Discovery", "WillingChance", 33,
                "Percent chance that any given leviathan does not mind being cleaned and will stay. Decided once per creature, derived from its id — provoking it again will not change its mind.");
            // The summoning defaults are 15 deep, 25 away, a shore gap of 4, a 400 search and 50
            // from the coast.
            MinDepth       = Shared ("Summoning", "MinimumDepth", 15f,  "Water must be at least this deep for a leviathan to surface. Guards against loading it under the terrain.");
            ShoreGap       = Shared ("Summoning", "ShoreGap", 4f,
                "Open water kept between the outer edge of the hall and the shore when it surfaces. The whole hall must stand in water; this is the extra room beyond it.");
            MinDistance    = Shared ("Summoning", "MinimumDistance", 25f,
                "Never surface closer than this — a leviathan appearing on top of you is not a feature.");
            MaxSearch      = Shared ("Summoning", "MaxSearchDistance", 400f, "How far out to look for water deep enough. The continental shelf can be wide; the sea past it is not shallow.");
            CoastRange     = Shared ("Summoning", "MaxCoastDistance", 50f,  "The player must be within this distance of water to call a leviathan at all.");
            DismissOnUnequip = Shared ("Horn", "DismissOnUnequip", true,
                "Unequipping the horn stows the hall beneath the sea. Equipping it again raises it — where it lies if you are beside it, or wherever you choose if you are not.");
            // Radius, DepthBelow and HeightAbove bound the space around the creature whose
            // contents move with the hall; the defaults are 48 across, 25 down and 100 up.
            HallRadius     = Shared ("Hall", "Radius", 48f,
                "Horizontal reach around the leviathan. Anything inside it travels with the hall.");
            HallBelow      = Shared ("Hall", "DepthBelow", 25f,
                "How far beneath the creature still counts as part of the hall.");
            HallAbove      = Shared ("Hall", "HeightAbove", 100f,
                "How far above the creature still counts as part of the hall.");
            // With the defaults, a hall waits 2 seconds at 28 below its final height, then takes 9
            // seconds to rise; sinking takes 4 seconds, and a sunk hall waits up to 5 more for
            // position updates.
            RiseSeconds    = Shared ("Surfacing", "RiseSeconds", 9f,
                "How long the hall takes to rise on arrival. 0 disables the effect.");
            SinkSeconds    = Shared ("Surfacing", "SinkSeconds", 4f,
                "How long the hall takes to submerge before it departs. The move itself waits for this. 0 disables it.");
            RiseDelay      = Shared ("Surfacing", "RiseDelay", 2f,
                "Seconds the hall waits at full depth before it starts coming up, so zones can stream in and the thing that surfaces is already whole. 0 to start rising immediately.");
            SinkPatience   = Shared ("Surfacing", "SinkPatience", 5f,
                "Seconds a sunk hall stays hidden while its position updates arrive. Without this you watch the building take itself apart above the waterline as the records catch up one piece at a time. 0 to stop waiting.");
            RiseDepth      = Shared ("Surfacing", "RiseDepth", 28f,
                "How far below its final height the hall starts. Deep enough that it comes up from under the water, not out of it.");
            // On by default; pieces that are out of place are put back and logged.
            Verify         = Shared ("Hall", "VerifyPositions", true,
                "Periodically put back any hall piece that is not where the hall says it belongs. Corrections are logged.");
            CarryPassengers = Shared ("Hall", "CarryPassengers", true,
                "Tamed animals, dropped items and carts standing on the deck travel with the hall. They must be directly above one of this hall's own pieces — being merely nearby is not enough.");
            // One speed entry per kind of processor, keyed by its prefab name.
            foreach (string[] kind in Processors.Kinds)
            {
                // Each Processors.Kinds entry is read by index: 0 is the prefab name that keys
                // ProcessSpeeds, 2 the name shown in the description and 3 the config key, so
                // every entry needs at least four elements. Two kinds with the same prefab name
                // overwrite one dictionary slot.
                ProcessSpeeds[kind[0]] = Shared("Processors", kind[3], 1f,
                    $"How fast the {kind[2]} works. 1 is the normal speed, 2 is twice as fast. " +
                    "The ordinary structure is not affected. Fuel is used per item made, so faster uses no more of it.");
            }
            // The KeyCode entries are Local, so each player picks their own keys.
            TakeKey         = Local  ("Processors", "TakeKey", KeyCode.G,
                "Look at one of the hall's processing structures and press this to take everything it has made.");
            // Boats carried by the hall are a separate setting from passengers.
            CarryBoats      = Shared ("Hall", "CarryBoats", true,
                "Boats moored at the hall travel with it when it is called somewhere else. They never go under: sinking the hall leaves them floating where they are. A boat with someone aboard is never taken.");
            // MoorGap and BackReach are distances that decide what counts as moored at the hall or
            // riding on it.
            MoorGap         = Shared ("Hall", "MoorGap", 3f,
                "How close a boat's hull must be to something built at the hall's waterline to count as moored there, in metres.");
            // A minimum only: a tall build sinks further than this on its own.
            StowDepth       = Shared ("Horn", "StowDepth", 60f,
                "The LEAST far beneath the surface a hall rests while stowed. A tall build sinks further on its own, enough to clear its own roof, so this is a floor rather than the answer.");
            NearEnough      = Shared ("Horn", "NearEnough", 60f,
                "Equipping the horn within this distance of a stowed hall simply raises it where it lies, without asking whether to move it.");
            // Off by default, so a hall with living things aboard does not submerge unless an
            // admin allows it.
            StowWithLivingAboard = Shared ("Horn", "StowWithLivingAboard", false,
                "Allow the hall to submerge while players or tamed animals are standing on it. They do not travel down safely — players are left in open water and animals drown. Off for good reason.");
            BackReach       = Shared ("Hall", "BackReach", 30f,
                "How far across the creature's own back still counts as standing on the hall, for things that are riding rather than built.");
            // The map mark is Local, so each player decides whether to see it.
            PingOnArrival   = Local  ("Map", "PingOnArrival", true,
                "Mark the map where the hall surfaces, so you can find it from a distance.");
            PingSeconds     = Local  ("Map", "PingSeconds", 45f,
                "How long that mark stays before it clears itself. 0 leaves it until the next arrival.");
            MenuKey         = Local  ("Horn", "MenuKey", KeyCode.H,
                "Opens the horn's menu. The horn only has to be in your inventory, not equipped.");
            // Shared and off by default, so the horn's menu commands the hall unless an admin
            // turns the gestures back on.
            EquipGestures   = Shared ("Horn", "EquipGestures", false,
                "Let equipping and unequipping the horn command the hall, as it used to. Off: the menu does it. The gestures couple an item slot to a decision the server may refuse, which is why the horn and the hall could end up disagreeing, and they cost you the utility slot.");

            // All bridge settings are Shared, so every player builds the same gangway.
            BridgeMaxLength = Shared ("Bridge", "MaxLength", 250f,
                "How far the gangway may reach for a shore. Out in the deep the nearest land can be kilometres away, which is a number rather than a place anyone wants a bridge to.");
            // StationEvery and OpenEnd count deck tiles; 0 means no stations or no open ends, with
            // the default of 2 matching a hand-built bridge.
            BridgeStationEvery = Shared ("Bridge", "StationEvery", 2,
                "An upright with a torch on it every this many deck tiles, both sides. Two matches a hand-built bridge. The torches keep things from spawning on it. 0 for neither.");
            BridgeOpenEnd = Shared ("Bridge", "OpenEnd", 3,
                "Deck tiles at EACH end left open to the sky. A covered walkway that runs all the way into a bank or a keep is a corridor with no door; these are where you climb on and off without cracking your head. 0 to roof the lot.");

            // Commands register once every setting is bound.
            Commands.Register();

            // Patching comes last, so patched methods never find a setting still unbound.
            PatchEverythingIndependently();
            Log.LogInfo($"{NAME} {VERSION} loaded.");
        }

        // Shared entries are admin-only.
        private ConfigEntry<T> Shared<T>(string section, string key, T value, string description)
            => Config.Bind(section, key, value, new ConfigDescription(description, null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>
        /// Without ConfigurationManagerAttributes the entry is not admin-only and stays a
        /// per-machine setting.
        /// </summary>
        private ConfigEntry<T> Local<T>(string section, string key, T value, string description)
            => Config.Bind(section, key, value, description);

        /// <summary>
        /// A field initializer, so it exists before Awake patches; UnpatchSelf on it removes only
        /// patches made under this GUID.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(GUID);

        /// <summary>
        /// Each subsystem ticks once per frame, in this fixed order, beginning with Scheduler.
        /// </summary>
        void Update()
        {
            Scheduler.Tick();
            Surfacing.Tick();
            HallIntegrity.Tick();
            Ledger.Tick();
            Processors.Tick();
        }

        /// <summary>
        /// Removes every patch applied under this plugin's Harmony id when the plugin is destroyed.
        /// </summary>
        void OnDestroy() => _harmony?.UnpatchSelf();

        /// <summary>
        /// Verbose is null until Awake binds it, so messages sent earlier are dropped instead of
        /// throwing.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (Verbose != null && Verbose.Value) Log.LogInfo(msg);
        }

        // ------------------------------------------------------------------ bridge
        internal static ConfigEntry<bool> EquipGestures;
        internal static ConfigEntry<float> BridgeMaxLength;
        internal static ConfigEntry<int>  BridgeStationEvery;
        internal static ConfigEntry<int>  BridgeOpenEnd;

        // ------------------------------------------------------------------ map ping
        internal static ConfigEntry<bool> PingOnArrival;
        /// <summary>
        /// 0 leaves the mark until the next arrival, and the default is 45.
        /// </summary>
        internal static ConfigEntry<float> PingSeconds;

        /// <summary>
        /// The fields from here on are assigned only in Awake and are null until it runs.
        /// </summary>
        internal static ConfigEntry<float> HallRadius;
        internal static ConfigEntry<float> HallBelow;
        internal static ConfigEntry<float> HallAbove;
        internal static ConfigEntry<float> RiseSeconds;
        internal static ConfigEntry<float> RiseDepth;
        internal static ConfigEntry<float> RiseDelay;
        internal static ConfigEntry<float> SinkPatience;
        internal static ConfigEntry<float> SinkSeconds;
        internal static ConfigEntry<bool> Verify;
        internal static ConfigEntry<bool> CarryPassengers;
        internal static ConfigEntry<bool> CarryBoats;
        internal static ConfigEntry<float> MoorGap;
        /// <summary>
        /// MenuKey works while the horn is only in the inventory, not equipped.
        /// </summary>
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<KeyCode> TakeKey;
        internal static ConfigEntry<float> BackReach;
        internal static ConfigEntry<float> StowDepth;
        internal static ConfigEntry<float> NearEnough;
        internal static ConfigEntry<bool> StowWithLivingAboard;
        internal const string BuildCategory = "Leviathan Hall";
        /// <summary>
        /// Only the kinds in Processors.Kinds at Awake get an entry; readonly fixes the dictionary
        /// itself, not its contents.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<float>> ProcessSpeeds = new Dictionary<string, ConfigEntry<float>>();
    }
}

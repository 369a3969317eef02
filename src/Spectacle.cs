/*
 * Plays local-only water and creature effects around a hall while it is being moved. Step is the
 * single entry point: it is called each frame with a per-move Show that remembers which one-off
 * effects have fired and when the repeating ones are next due. On the first call it sizes
 * everything from the spread of the moving objects, logs once what effect prefabs the install
 * offers, and plays the opening sounds and extras. After that it fires one breach when the highest
 * object crosses the water line, a regular camera shake, creature rumbles, ring splashes and, for
 * a sink, a closing splash. Every spawned copy gets an EffectFade that stops it and then removes
 * it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LeviathanHall
{
    /// The splash, the wake of the thing going down, the jolt of a breach.
    ///
    /// The creature's own reaction and leave effects are played for the
    /// breaching monster, and a ship's water-impact effect is used for the
    /// spray unless other prefabs are named in the settings.
    internal static class Spectacle
    {
        /// <summary>
        /// Per-move state, kept by one Rising for the length of a move. Opened, Breached and Closed
        /// latch so their effects fire once, and the Next fields hold Time.time values for the
        /// repeating effects. LastTop starts as NaN, so the first frame only records a height and
        /// can never count as a crossing. Radius is replaced on the first Step.
        /// </summary>
        internal sealed class Show
        {
            internal bool Opened;
            internal bool Closed;
            internal bool Breached;
            internal float NextSplash;
            internal float NextShake;
            internal float NextRumble;
            internal float LastTop = float.NaN;
            internal float Radius = 20f;
        }

        /// <summary>
        /// A setting that is missing counts as switched on.
        /// </summary>
        private static bool On(BepInEx.Configuration.ConfigEntry<bool> entry)
        {
            return entry == null || entry.Value;
        }

        /// <summary>
        /// Falls back to 30 when there is no ZoneSystem. Every effect height and the breach test
        /// use this level.
        /// </summary>
        private static float WaterLevel
        {
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        /// <summary>
        /// True when the prefab carries nothing that could hurt, spawn a
        /// creature or be built or picked up.
        /// </summary>
        private static bool Harmless(GameObject prefab)
        {
            // A missing prefab is treated as unusable. The searches include inactive children, so
            // a disabled part of a disqualifying kind still rejects the prefab.
            if (prefab == null) return false;
            return prefab.GetComponentInChildren<Aoe>(true) == null
                && prefab.GetComponentInChildren<Projectile>(true) == null
                && prefab.GetComponentInChildren<Character>(true) == null
                && prefab.GetComponentInChildren<ItemDrop>(true) == null
                && prefab.GetComponentInChildren<Piece>(true) == null
                && prefab.GetComponentInChildren<SpawnArea>(true) == null;
        }

        /// <summary>
        /// Appends the enabled, harmless prefabs of an effect list and skips any already present,
        /// so a prefab listed twice plays only once.
        /// </summary>
        private static void Collect(EffectList list, List<GameObject> into)
        {
            if (list == null || list.m_effectPrefabs == null) return;
            foreach (var e in list.m_effectPrefabs)
            {
                if (e == null || !e.m_enabled || e.m_prefab == null) continue;
                if (!Harmless(e.m_prefab)) continue;
                if (!into.Contains(e.m_prefab)) into.Add(e.m_prefab);
            }
        }

        /// Found by a configured name first; otherwise the largest water-impact
        /// effect any ship in the game carries.
        private readonly static List<GameObject> SplashCache = new List<GameObject>();

        /// <summary>
        /// The list is rebuilt only when ZNetScene.instance is a different object from the scene it
        /// was last built for. With no scene, the cached list is returned as it stands, possibly
        /// empty. Callers get the shared list itself, so it must not be changed by them.
        /// </summary>
        private static List<GameObject> Splashes()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return SplashCache;
            if (_sceneOfSplash == scene) return SplashCache;
            _sceneOfSplash = scene;
            SplashCache.Clear();

            // Configured names win outright. The ship search below runs only when none of them
            // resolved.
            Named(Plugin.FxSplashPrefabs, SplashCache);
            if (SplashCache.Count > 0) return SplashCache;

            // Keeps the one ship whose impact list gives the most usable prefabs. On a tie the
            // earlier ship in m_prefabs stays, because only a strictly larger count replaces it.
            List<GameObject> best = new List<GameObject>();
            foreach (GameObject p in scene.m_prefabs)
            {
                Ship ship = p != null ? p.GetComponent<Ship>() : null;
                if (ship == null) continue;
                List<GameObject> found = new List<GameObject>();
                Collect(ship.m_waterImpactEffect, found);
                if (found.Count > best.Count) best = found;
            }
            SplashCache.AddRange(best);
            return SplashCache;
        }

        /// <summary>
        /// The scene the cache was built for, compared by reference.
        /// </summary>
        private static ZNetScene _sceneOfSplash;

        /// <summary>
        /// Reads a comma-separated list of names, trims each and skips blanks, so "a, ,b" yields a
        /// and b. An unknown name is warned about on every call, and Breach and Extras call this
        /// each time they play. Named prefabs are taken as they are, without the Harmless filter
        /// that Collect applies.
        /// </summary>
        private static void Named(BepInEx.Configuration.ConfigEntry<string> entry, List<GameObject> into)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Value)) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (string raw in entry.Value.Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0) continue;
                GameObject prefab = scene.GetPrefab(name);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Effects: there is no prefab called '" + name + "' (from "
                        + entry.Definition.Key + "). Check the spelling against trace.log.");
                    continue;
                }
                if (!into.Contains(prefab)) into.Add(prefab);
            }
        }

        /// <summary>
        /// One copy of an effect. Networking is switched off while it is made,
        /// so the copy stays local-only. Its lifetime is handled by the
        /// EffectFade added to it.
        /// </summary>
        private static void Spawn(GameObject prefab, Vector3 pos, Quaternion rot, float scale,
            float stopAfter, float hurry, float limit, Transform follow = null)
        {
            if (prefab == null) return;
            GameObject made = null;
            // The previous flag is saved and restored in finally, so a throwing Instantiate cannot
            // leave networking switched off for objects made later.
            bool was = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try { made = UnityEngine.Object.Instantiate(prefab, pos, rot); }
            catch (Exception ex) { Plugin.Debug("Effect '" + prefab.name + "' would not play: " + ex.Message); }
            finally { ZNetView.m_forceDisableInit = was; }
            if (made == null) return;

            // Scale multiplies the prefab's own scale. A value of exactly 1 leaves it untouched.
            if (!Mathf.Approximately(scale, 1f)) made.transform.localScale = made.transform.localScale * scale;
            // With worldPositionStays true, the copy stays where it was spawned and from then on
            // moves with follow.
            if (follow != null) made.transform.SetParent(follow, true);
            // The copy emits for stopAfter seconds, then runs hurry times faster, and is removed
            // by limit seconds at the latest.
            EffectFade fade = made.AddComponent<EffectFade>();
            fade.StopAfter = stopAfter;
            fade.Hurry = hurry;
            fade.Limit = limit;
        }

        /// <summary>
        /// Each prefab gets its own random yaw, so copies stacked at one point don't line up.
        /// </summary>
        private static void SpawnAll(List<GameObject> prefabs, Vector3 pos, float scale,
            float stopAfter, float hurry, float limit)
        {
            foreach (GameObject p in prefabs)
                Spawn(p, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                    scale, stopAfter, hurry, limit);
        }

        /// <summary>
        /// The creature's own effects, played at its transform and parented to
        /// it, so the burst follows it.
        /// </summary>
        private static void OnCreature(Leviathan lev, EffectList effects)
        {
            if (lev == null) return;
            List<GameObject> found = new List<GameObject>();
            Collect(effects, found);
            // Creature effects emit for 7 seconds, then run at double speed, and are gone by 25
            // seconds.
            foreach (GameObject e in found)
                Spawn(e, lev.transform.position, lev.transform.rotation, 1f, 7f, 2f, 25f, lev.transform);
        }

        /// <summary>
        /// Resolves the host record to its loaded instance and returns its Leviathan, or null when
        /// the scene, record, instance or component is missing. In that case the creature effects
        /// are simply skipped.
        /// </summary>
        private static Leviathan Creature(ZDO host)
        {
            ZNetScene scene = ZNetScene.instance;
            ZNetView view = scene != null && host != null ? scene.FindInstance(host) : null;
            return view != null ? view.GetComponent<Leviathan>() : null;
        }

        /// <summary>
        /// Plays the creature's reaction effects, only when FxSound allows it.
        /// </summary>
        private static void Rumble(ZDO host)
        {
            if (!On(Plugin.FxSound)) return;
            Leviathan lev = Creature(host);
            if (lev != null) OnCreature(lev, lev.m_reactionEffects);
        }

        /// <summary>
        /// Plays the creature's leave effects, only when FxSound allows it.
        /// </summary>
        private static void Dive(ZDO host)
        {
            if (!On(Plugin.FxSound)) return;
            Leviathan lev = Creature(host);
            if (lev != null) OnCreature(lev, lev.m_leaveEffects);
        }

        /// <summary>
        /// One-off prefabs named for sinking or for rising, spawned once at the centre. Nothing
        /// plays when the setting names none.
        /// </summary>
        private static void Extras(bool sinking, Vector3 centre)
        {
            List<GameObject> found = new List<GameObject>();
            Named(sinking ? Plugin.FxSinkPrefabs : Plugin.FxRisePrefabs, found);
            SpawnAll(found, centre, 1f, 5f, 2f, 30f);
        }

        /// <summary>
        /// Seconds between camera-shake kicks in Step.
        /// </summary>
        private const float ShakeCadence = 0.12f;

        /// <summary>
        /// Scatters count spawns on a ring at water level, at 55 to 105 percent of Radius. With
        /// Radius 20, each lands 11 to 21 metres out, with every splash prefab at 1.6 to 3.2 times
        /// its size.
        /// </summary>
        private static void Splash(Show s, Vector3 centre, int count)
        {
            if (!On(Plugin.FxSplash)) return;
            List<GameObject> prefabs = Splashes();
            if (prefabs.Count == 0) return;
            for (int i = 0; i < count; i++)
            {
                float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float reach = s.Radius * UnityEngine.Random.Range(0.55f, 1.05f);
                Vector3 pos = new Vector3(centre.x + Mathf.Cos(ang) * reach, centre.y,
                    centre.z + Mathf.Sin(ang) * reach);
                SpawnAll(prefabs, pos, UnityEngine.Random.Range(1.6f, 3.2f), 1.2f, 3f, 9f);
            }
        }

        /// <summary>A breach: one large at the point, two smaller a little off it.</summary>
        private static void Breach(Vector3 at)
        {
            if (!On(Plugin.FxSplash)) return;
            List<GameObject> named = new List<GameObject>();
            Named(Plugin.FxBreachPrefabs, named);
            // With no named breach prefabs, the ship splash plays once at 4.5 times its size, with
            // no offset copies. The notice is logged only the first time.
            if (named.Count == 0)
            {
                if (!_warnedBreach)
                {
                    _warnedBreach = true;
                    Plugin.Log.LogInfo("Effects: no breach effect found by name; using the ship's splash, larger.");
                }
                SpawnAll(Splashes(), at, 4.5f, 1.5f, 2.5f, 10f);
                return;
            }
            SpawnAll(named, at, 2.5f, 2f, 2f, 14f);
            // Two smaller copies land 5 to 9 metres from the point, each in a random direction.
            for (int i = 0; i < 2; i++)
            {
                float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 o = at + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * UnityEngine.Random.Range(5f, 9f);
                SpawnAll(named, o, 1.6f, 2f, 2f, 14f);
            }
        }

        private static bool _warnedBreach;

        /// <summary>One kick of the camera shake, fading with distance.</summary>
        private static void Shake(Show s, Vector3 centre, float amount)
        {
            // FxShake multiplies each kick. Negative values are clamped to 0, which turns shaking
            // off.
            float scale = Plugin.FxShake != null ? Mathf.Max(0f, Plugin.FxShake.Value) : 1f;
            if (scale <= 0f || amount <= 0f) return;
            GameCamera cam = GameCamera.instance;
            if (cam == null) return;
            // The shake reaches Radius plus 120 metres, so Radius 20 is felt out to 140 metres.
            // Its strength is 1.5 times the requested amount times the setting.
            cam.AddShake(centre, s.Radius + 120f, 1.5f * amount * scale, true);
        }

        /// <summary>How far out the structure's moving parts reach: sets how wide everything else goes.</summary>
        private static float Measure(List<ZNetView> objects, Vector3 centre)
        {
            // Only horizontal distance counts, so height never widens the effects. The clamp gives
            // an empty or tiny hall 10 metres and caps a sprawling one at 70.
            float reach = 0f;
            foreach (ZNetView v in objects)
            {
                if (v == null) continue;
                Vector3 d = v.transform.position - centre;
                d.y = 0f;
                if (d.magnitude > reach) reach = d.magnitude;
            }
            return Mathf.Clamp(reach, 10f, 70f);
        }

        /// <summary>
        /// Called every frame while a structure moves. <paramref name="t"/> is
        /// where it is in the move (0 at the start, 1 at the end), <paramref name="waiting"/>
        /// is true while a rising hall is still holding on the sea floor.
        /// <paramref name="top"/> is the highest thing it has; its y is
        /// float.MinValue when nothing was placed.
        /// </summary>
        internal static void Step(Show s, bool sinking, bool waiting, float t, ZDO host,
            List<ZNetView> objects, Vector3 top)
        {
            // Effects play only on a client with a local player. A frame that fails these checks
            // is skipped entirely, including the opening, which then happens on the first frame
            // that passes.
            if (!On(Plugin.FxEnabled)) return;
            if (host == null || !host.IsValid()) return;
            if (Player.m_localPlayer == null) return;
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            // The centre is the host's horizontal position, set at water level.
            Vector3 centre = host.GetPosition();
            centre.y = WaterLevel;
            float now = Time.time;

            // The radius measured here is kept for the rest of the move. Rumble plays now, and the
            // next one is due 4 seconds later.
            if (!s.Opened)
            {
                s.Opened = true;
                s.Radius = Measure(objects, centre);
                s.NextRumble = now + 4f;
                Describe(host);
                if (sinking) Dive(host);
                Rumble(host);
                Extras(sinking, centre);
                Blackbox.Line(string.Format("effects open: {0}, radius {1:0.0}, splash prefabs {2}",
                    sinking ? "sink" : "rise", s.Radius, Splashes().Count));
            }

            // Exactly one breach, when the highest point crosses the water line.
            if (!s.Breached && top.y > float.MinValue / 2f)
            {
                // The crossing is judged between last frame's top and this frame's. A rise crosses
                // from below water level to at or above it; a sink crosses the other way. For
                // example, with water at 30, a LastTop of 29.6 and a top of 30.2 while rising
                // fires the breach at the top's x and z.
                float at = centre.y;
                if (!float.IsNaN(s.LastTop))
                {
                    bool coming = !sinking && s.LastTop < at && top.y >= at;
                    bool going = sinking && s.LastTop >= at && top.y < at;
                    if (coming || going)
                    {
                        s.Breached = true;
                        Breach(new Vector3(top.x, at, top.z));
                        Blackbox.Line(string.Format("effects: breach ({0}) at t={1:0.00}",
                            sinking ? "going under" : "coming up", t));
                    }
                }
                // Updated on every frame with something placed, until the breach has fired.
                s.LastTop = top.y;
            }

            // Strongest in the middle of the move, and gentle while the hall is waiting.
            float peak = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t));
            // peak is sin(pi t): 0 at both ends and 1 at t = 0.5, so the kick runs from 0.25 to
            // 1.0. At t = 0.25 it is about 0.78. While waiting, the kick is a fixed 0.18.
            if (now >= s.NextShake)
            {
                s.NextShake = now + ShakeCadence;
                Shake(s, centre, waiting ? 0.18f : 0.25f + 0.75f * peak);
            }

            // A rising hall that is still holding on the floor gets only the shake.
            if (waiting) return;
            // Rumbles repeat every 4 seconds until 80 percent of the move.
            if (t < 0.8f && now >= s.NextRumble)
            {
                s.NextRumble = now + 4f;
                Rumble(host);
            }
            // Splashes skip the first and last 4 percent of the move and repeat every 0.14 to 0.32
            // seconds. The count grows with Radius: Radius 20 gives 1 + round(1.11) = 2.
            if (t > 0.04f && t < 0.96f && now >= s.NextSplash)
            {
                s.NextSplash = now + UnityEngine.Random.Range(0.14f, 0.32f);
                Splash(s, centre, 1 + Mathf.RoundToInt(s.Radius / 18f));
            }
            // A sink can stay at t = 1 for several frames while it waits for its records; Closed
            // keeps the final splash to one. That splash is 8 + round(Radius / 6), which is 11 for
            // Radius 20.
            if (t >= 1f && !s.Closed)
            {
                s.Closed = true;
                if (sinking) Splash(s, centre, 8 + Mathf.RoundToInt(s.Radius / 6f));
            }
        }

        /// <summary>Words that mark an effect prefab as worth listing in trace.log.</summary>
        private readonly static string[] Wet = new string[]
        {
            "water", "splash", "mist", "spray", "fog", "wave", "foam", "bubble", "steam",
            "geyser", "ripple", "wake", "rumble", "quake", "leviathan", "serpent", "ship", "rain"
        };

        /// <summary>
        /// Builds a one-line log description: the name, plus tags for networking, sound, particles,
        /// camera shake, and NOT-HARMLESS when Harmless rejects the prefab.
        /// </summary>
        private static string Sketch(GameObject prefab)
        {
            if (prefab == null) return "null";
            var tags = new List<string>();
            if (prefab.GetComponent<ZNetView>() != null) tags.Add("networked");
            if (prefab.GetComponentInChildren<ZSFX>(true) != null) tags.Add("sound");
            if (prefab.GetComponentInChildren<ParticleSystem>(true) != null) tags.Add("particles");
            if (prefab.GetComponentInChildren<CamShaker>(true) != null) tags.Add("camshake");
            if (!Harmless(prefab)) tags.Add("NOT-HARMLESS");
            return prefab.name + "[" + string.Join(",", tags.ToArray()) + "]";
        }

        /// <summary>
        /// Disabled entries are prefixed with "off:". A null list gives "(none)", and a list with
        /// no entries gives "(empty)".
        /// </summary>
        private static string Listing(EffectList list)
        {
            if (list == null || list.m_effectPrefabs == null) return "(none)";
            var parts = new List<string>();
            foreach (var e in list.m_effectPrefabs)
                if (e != null) parts.Add((e.m_enabled ? "" : "off:") + Sketch(e.m_prefab));
            return parts.Count > 0 ? string.Join("  ", parts.ToArray()) : "(empty)";
        }

        private static bool _described;

        /// <summary>
        /// Once, so that when no effects appear, trace.log says what the game
        /// actually has to offer on this install.
        /// </summary>
        private static void Describe(ZDO host)
        {
            // Runs once per process, on the first move that opens effects. A creature not loaded
            // at that moment is reported as such and never retried.
            if (_described) return;
            _described = true;
            try
            {
                Leviathan lev = Creature(host);
                Blackbox.Line("effects: leviathan reaction  = " + (lev != null ? Listing(lev.m_reactionEffects) : "(creature not loaded)"));
                Blackbox.Line("effects: leviathan leave     = " + (lev != null ? Listing(lev.m_leaveEffects) : "(creature not loaded)"));

                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return;
                foreach (GameObject p in scene.m_prefabs)
                {
                    Ship ship = p != null ? p.GetComponent<Ship>() : null;
                    if (ship != null) Blackbox.Line("effects: ship '" + p.name + "' water impact = " + Listing(ship.m_waterImpactEffect));
                }

                List<string> inUse = new List<string>();
                // Calling Splashes here builds the cache just as Step would.
                foreach (GameObject p in Splashes()) inUse.Add(Sketch(p));
                Blackbox.Line("effects: USING for spray     = " + (inUse.Count > 0 ? string.Join("  ", inUse.ToArray()) : "(nothing found)"));

                var all = new List<string>();
                // Only prefab names containing "fx" and one of the Wet words are listed.
                foreach (GameObject p in scene.m_namedPrefabs.Values)
                {
                    if (p == null) continue;
                    string lower = p.name.ToLowerInvariant();
                    if (!lower.Contains("fx")) continue;
                    bool wet = false;
                    foreach (string w in Wet) if (lower.Contains(w)) { wet = true; break; }
                    if (!wet) continue;
                    all.Add(Sketch(p));
                }
                all.Sort();
                var row = new System.Text.StringBuilder();
                foreach (string s in all)
                {
                    // Packs the sorted sketches into log lines of about 230 characters. The length
                    // check comes before appending, so each flushed row ends just before the item
                    // that would not fit.
                    if (row.Length + s.Length > 230)
                    {
                        Blackbox.Line("effects: on offer: " + row);
                        row.Length = 0;
                    }
                    row.Append(s).Append("  ");
                }
                if (row.Length > 0) Blackbox.Line("effects: on offer: " + row);
                Blackbox.Line(string.Format("effects: {0} candidate effect prefab(s) listed above.", all.Count));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Effects: could not list what is available: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Stops an effect's particles once it has been left long enough, and
    /// removes it once it has gone silent or reached its time limit.
    /// </summary>
    internal class EffectFade : MonoBehaviour
    {
        /// <summary>
        /// Defaults for a fade added without settings; Spawn overwrites all three.
        /// </summary>
        internal float StopAfter = 2f;
        internal float Hurry = 1f;
        internal float Limit = 20f;

        private float _born;
        private bool _stopped;

        /// <summary>
        /// Age counts from when the component is added, which Spawn does straight after
        /// instantiating.
        /// </summary>
        private void Awake() { _born = Time.time; }

        private void Update()
        {
            float age = Time.time - _born;
            // StopEmitting lets existing particles finish, and multiplying the simulation speed by
            // Hurry (never less than 1) makes them finish sooner.
            if (!_stopped && age >= StopAfter)
            {
                _stopped = true;
                foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (p == null) continue;
                    p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    var main = p.main;
                    main.simulationSpeed = main.simulationSpeed * Mathf.Max(1f, Hurry);
                }
            }
            // Limit is a hard cap, whatever is still sounding or alive.
            if (age >= Limit) { Destroy(gameObject); return; }
            // From half a second after stopping, the copy is removed as soon as it is Quiet.
            if (_stopped && age >= StopAfter + 0.5f && Quiet()) Destroy(gameObject);
        }

        /// <summary>
        /// Quiet means no particle system is alive and no audio source is playing, inactive
        /// children included.
        /// </summary>
        private bool Quiet()
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
                if (p != null && p.IsAlive(false)) return false;
            foreach (AudioSource a in GetComponentsInChildren<AudioSource>(true))
                if (a != null && a.isPlaying) return false;
            return true;
        }
    }
}

/*
 * Decides once per leviathan, from a hash of its network id, whether it stays, and stores that
 * answer on its ZDO under LH_decided and LH_anchored. After a move, RefreshHall finds every
 * instance whose LH_host string equals the hall id. It then re-registers that instance's fire and
 * ward boxes, makes its pieces re-check shields and puts shield domes back over their generators,
 * while Fresh clears static flags and rewrites LOD reference points so moved pieces are drawn.
 * Growth finds tree-like descendants of a leviathan, sorts them by hierarchy path and keeps
 * chopped indices as a comma list under LH_cleared, which ClearableTree adds to when its health
 * runs out. DumpCommand prints loaded objects and these same states, with a capped screenful on
 * the console and everything in the log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Ask the game what it actually has, looking at what is on screen.
    ///
    ///   lh_dump clutter        every clutter prefab, which renderer it carries, and the mesh/material inside it
    ///   lh_dump shader         the shader, colour and texture property names of one of our pieces nearby
    ///   lh_dump piece [filter] every piece prefab in the scene, with its display name
    ///   lh_dump prefab [filter] every prefab at all, for looking up a vanilla object
    ///   lh_dump item [filter]  every item prefab, with its display name and type
    ///   lh_dump material [filter]  every loaded material whose name matches
    ///
    /// Everything is also written to the BepInEx log, which is longer to read than the console.
    /// </summary>
    internal class DumpCommand : ConsoleCommand
    {
        public override string Name => "lh_dump";
        public override string Help => "lh_dump <what> [filter] — ask the game what it has. "
                                       + "clutter | shader | piece | prefab | item | material | effectarea | growth | shield";
        public override bool IsCheat => false;

        /// <summary>
        /// The words offered for the first argument; they are the same words Run switches on.
        /// </summary>
        public override List<string> CommandOptionList() => new List<string>
        {
            "clutter", "shader", "piece", "prefab", "item", "material", "effectarea", "growth", "shield"
        };

        /// <summary>
        /// The console shows at most this many lines per run; the rest go only to the log.
        /// </summary>
        private const int Screenful = 25;
        /// <summary>
        /// Lines already sent to the console in the current run; Run sets it back to 0.
        /// </summary>
        private int _shown;

        /// <summary>
        /// Every call writes to the log, but only calls 1 to 25 print to the console, call 26
        /// prints a single notice instead, and calls from 27 on print nothing there.
        /// </summary>
        private void Line(string text)
        {
            Plugin.Log.LogInfo("lh_dump: " + text);
            if (_shown < Screenful) { Console.instance.Print(text); _shown++; }
            else if (_shown == Screenful) { Console.instance.Print("… more in the log."); _shown++; }
        }

        /// <summary>
        /// Case-insensitive substring test: a null or empty filter matches everything, while a null
        /// or empty name never matches a real filter.
        /// </summary>
        private static bool Match(string name, string filter)
        {
            if (string.IsNullOrEmpty(filter)) return true;
            return !string.IsNullOrEmpty(name) && name.ToLowerInvariant().Contains(filter.ToLowerInvariant());
        }

        public override void Run(string[] args)
        {
            // Each command starts its own screenful, otherwise a second run would print nothing to
            // the console.
            _shown = 0;
            // With no arguments the word is empty, which falls through to the usage text; the
            // filter is kept as typed, since Match lower-cases both sides itself.
            var what = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
            var filter = args != null && args.Length > 1 ? args[1] : null;

            switch (what)
            {
                case "clutter":  Clutter(filter); break;
                case "shader":   Shaders(); break;
                case "piece":    Pieces(filter); break;
                case "prefab":   Prefabs(filter); break;
                case "item":     Items(filter); break;
                case "material": Materials(filter); break;
                case "shield":   Shields(); break;
                case "growth":   Growths(); break;
                case "effectarea": Areas(); break;
                default:
                    Console.instance.Print("lh_dump clutter | shader | piece | prefab | item | material | effectarea | growth | shield");
                    Console.instance.Print("A second word filters by substring, e.g. 'lh_dump prefab carrot'.");
                    break;
            }
        }

        // ------------------------------------------------------------------------------------

        private void Clutter(string filter)
        {
            var cs = ClutterSystem.instance;
            if (cs == null || cs.m_clutter == null)
            {
                Console.instance.Print("No ClutterSystem — load a world first.");
                return;
            }

            foreach (var c in cs.m_clutter)
            {
                if (c == null) continue;
                var prefab = c.m_prefab;
                // The clutter's own name is preferred, then its prefab's name, then "?" when
                // neither exists.
                var name = c.m_name ?? (prefab != null ? prefab.name : "?");
                if (!Match(name, filter)) continue;

                var detail = "no prefab";
                if (prefab != null)
                {
                    // The true argument includes inactive children, so an instanced renderer on a
                    // disabled child is still reported.
                    var ir = prefab.GetComponentInChildren<InstanceRenderer>(true);
                    detail = ir != null
                        ? "InstanceRenderer mesh=" + (ir.m_mesh != null ? ir.m_mesh.name : "none")
                          + " mat=" + (ir.m_material != null ? ir.m_material.name : "none")
                        : "plain renderer";
                }
                Line($"clutter '{name}' instanced={c.m_instanced} {detail}");
            }
        }

        private void Shaders()
        {
            int n = 0;
            // Only the first of our pieces that is found is described; n records whether any was
            // found at all.
            foreach (var p in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (p == null || !Planter.IsOurs(p.gameObject)) continue;

                foreach (var r in p.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r.sharedMaterials == null) continue;
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        var shader = m.shader;
                        Line($"'{r.name}' material '{m.name}' shader '{(shader != null ? shader.name : "none")}'");
                        if (shader == null) continue;

                        int count = shader.GetPropertyCount();
                        // Only colour and texture properties are listed, since those are the names
                        // a material can be given values for.
                        for (int i = 0; i < count; i++)
                        {
                            var type = shader.GetPropertyType(i);
                            if (type != UnityEngine.Rendering.ShaderPropertyType.Color &&
                                type != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                            Line($"    {type} {shader.GetPropertyName(i)}");
                        }
                    }
                }
                n++;
                break; // one dirt block describes all of them
            }
            if (n == 0) Console.instance.Print("No dirt block loaded nearby — stand next to one.");
        }

        private void Pieces(string filter)
        {
            var scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) { Console.instance.Print("No scene."); return; }
            foreach (var go in scene.m_prefabs)
            {
                if (go == null) continue;
                var piece = go.GetComponent<Piece>();
                if (piece == null) continue;
                // A piece is listed when either its prefab name or its display name contains the
                // filter.
                if (!Match(go.name, filter) && !Match(piece.m_name, filter)) continue;
                Line($"piece '{go.name}' — \"{piece.m_name}\"");
            }
        }

        private void Prefabs(string filter)
        {
            var scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) { Console.instance.Print("No scene."); return; }
            foreach (var go in scene.m_prefabs)
            {
                if (go == null || !Match(go.name, filter)) continue;
                Line($"prefab '{go.name}'");
            }
        }

        private void Items(string filter)
        {
            var scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) { Console.instance.Print("No scene."); return; }
            foreach (var go in scene.m_prefabs)
            {
                if (go == null) continue;
                var drop = go.GetComponent<ItemDrop>();
                // Prefabs without an ItemDrop or without shared item data are not items here and
                // are skipped.
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                if (!Match(go.name, filter) && !Match(drop.m_itemData.m_shared.m_name, filter)) continue;
                Line($"item '{go.name}' — \"{drop.m_itemData.m_shared.m_name}\" "
                     + $"({drop.m_itemData.m_shared.m_itemType})");
            }
        }

        private void Materials(string filter)
        {
            // Without a filter, FindObjectsOfTypeAll would list every loaded material, so an empty
            // filter stops here.
            if (string.IsNullOrEmpty(filter))
            {
                Console.instance.Print("Give a filter — there are thousands. e.g. 'lh_dump material grass'.");
                return;
            }
            // FindObjectsOfTypeAll, not Resources.Load: every material the game has loaded.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || !Match(m.name, filter)) continue;
                Line($"material '{m.name}' shader '{(m.shader != null ? m.shader.name : "none")}'");
            }
        }

        /// <summary>
        /// Is the shield dome sitting on its generator, and does the game agree you are inside it?
        /// </summary>
        private void Shields()
        {
            var player = Player.m_localPlayer;
            // With no local player, distances are measured from the world origin.
            var here = player != null ? player.transform.position : Vector3.zero;

            var generators = UnityEngine.Object.FindObjectsByType<ShieldGenerator>(FindObjectsSortMode.None);
            Line($"{generators.Length} shield generator(s) loaded.");

            foreach (var gen in generators)
            {
                if (gen == null) continue;
                var at = gen.transform.position;
                // A generator without a dome uses its own position, so its drift reads 0.0 and is
                // reported as ok.
                var domeAt = gen.m_shieldDome != null ? gen.m_shieldDome.transform.position : at;
                var drift = Vector3.Distance(at, domeAt);

                Line($"  generator at {at}");
                Line($"    dome at {domeAt} — drift {drift:0.0}m "
                     + (drift < 0.5f ? "(ok)" : "(THE BUBBLE IS NOT ON ITS GENERATOR)"));
                Line($"    radius {gen.m_radius:0.0}, fuel {gen.GetFuel():0}/{gen.m_maxFuel}");
                Line($"    you are {Vector3.Distance(domeAt, here):0.0}m from the dome centre");

                var dome = gen.m_shieldDome;
                if (dome != null)
                {
                    var renderers = dome.GetComponentsInChildren<Renderer>(true);
                    int on = 0;
                    foreach (var r in renderers) if (r != null && r.enabled) on++;
                    Line($"    dome object '{dome.name}' active={dome.activeInHierarchy} "
                         + $"parent='{(dome.transform.parent != null ? dome.transform.parent.name : "NONE — it is a root object")}'");
                    Line($"    scale {dome.transform.lossyScale.x:0.0} — {renderers.Length} renderer(s), {on} enabled");
                }
            }

            // Asks the game's own shield test at the player's position, which shows whether the
            // game agrees with the distance printed above.
            Line(ShieldGenerator.IsInsideShield(here)
                ? "The game says you ARE inside a shield."
                : "The game says you are NOT inside a shield.");
        }

        /// <summary>
        /// Everything LH has declared growth. If the count is short of the tree count by hand,
        /// some object on the leviathan is not a child of it — the search is exactly "a descendant of
        /// the leviathan whose name contains a Growthy word", so there is nothing else it could be.
        /// </summary>
        private void Growths()
        {
            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }
            // Uses the nearest leviathan within 200m, the same one a player standing there would
            // be building on.
            var lev = LeviathanAnchor.FindNearest(player.transform.position, 200f);
            if (lev == null) { Console.instance.Print("No leviathan within 200m."); return; }

            // Trees and Cleared are the same calls Prepare uses, so each index printed here is the
            // index stored on the ZDO.
            var trees = Growth.Trees(lev);
            var zdo = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
            var cleared = Growth.Cleared(zdo);
            Line($"{trees.Count} piece(s) of growth matched; {cleared.Count} already cleared.");
            for (int i = 0; i < trees.Count; i++)
                Line($"  [{i}] '{trees[i].name}' {(cleared.Contains(i) ? "CLEARED" : "standing")}");

            Line("-- every direct child of the leviathan --");
            // Only direct children are printed, which shows whether a missing tree sits somewhere
            // else in the hierarchy.
            foreach (var t in lev.GetComponentsInChildren<Transform>(true))
                if (t != null && t.parent == lev.transform)
                    Line("  child '" + t.name + "'");
        }

        private void Areas()
        {
            var player = Player.m_localPlayer;
            var here = player != null ? player.transform.position : Vector3.zero;
            // The count covers every registered burning area, but only those within 60m are
            // printed.
            Line($"{EffectArea.s_BurningAreas.Count} burning area(s) registered; you are at {here}.");
            foreach (var kv in EffectArea.s_BurningAreas)
            {
                var d = Vector3.Distance(kv.Key.center, here);
                if (d > 60f) continue;
                // Contains tests the registered box rather than the collider, so a false here next
                // to a fire means the registration stayed behind.
                Line($"  burning area centred {kv.Key.center} — {d:0.0}m away, "
                     + $"contains you: {kv.Key.Contains(here)}");
            }
        }
    }

    /// <summary>
    /// Whether a leviathan stays. Decided once per leviathan and remembered on its ZDO.
    /// </summary>
    internal static class Discovery
    {
        /// <summary>
        /// ZDO key set to true once the answer is stored; LH_anchored holds the answer itself.
        /// </summary>
        internal const string DecidedKey = "LH_decided";

        /// <summary>
        /// Returns false when the view or its ZDO is not valid. Once decided, it returns the stored
        /// answer without hashing again.
        /// </summary>
        internal static bool ResolveWilling(Leviathan lev)
        {
            var nv = lev != null ? lev.m_nview : null;
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return false;
            if (zdo.GetBool(DecidedKey, false)) return zdo.GetBool("LH_anchored", false);

            bool willing = IsWilling(zdo.m_uid);
            // The decision is written only when this machine owns the ZDO or no one does;
            // otherwise the answer is still returned, and because it comes from the id alone it
            // matches what the owner stores.
            if (nv.IsOwner() || !nv.HasOwner())
            {
                nv.ClaimOwnership();
                zdo.Set(DecidedKey, true);
                zdo.Set("LH_anchored", willing);
            }
            Plugin.Log.LogInfo($"Leviathan {zdo.m_uid} decided: {(willing ? "WILLING — it stays" : "unwilling — it leaves")}.");
            if (willing) Announce();
            return willing;
        }

        /// <summary>
        /// A hash of the id, so every machine reaches the same answer for the same leviathan.
        /// </summary>
        private static bool IsWilling(ZDOID uid)
        {
            // Each character of the id's text is xored into the hash, which is then multiplied;
            // uint arithmetic wraps at 2^32, so every machine gets the same 32-bit value.
            uint hash = 2166136261u;
            foreach (char c in uid.ToString())
            {
                hash ^= c;
                hash *= 16777619u;
            }
            // The setting is clamped to 0..100 and hash % 100 lies in 0..99, so 0 never stays and
            // 100 always stays; with 30, a remainder of 29 stays and 30 leaves.
            int chance = Mathf.Clamp(Plugin.WillingChance.Value, 0, 100);
            return hash % 100u < (uint)chance;
        }

        private static void Announce()
        {
            var hud = MessageHud.instance;
            // Without a HUD, as in a headless run, nothing is shown.
            if (hud == null) return;
            hud.ShowMessage(MessageHud.MessageType.Center, "The leviathan shudders beneath you... and settles.", 0, null, false, true);
        }
    }

    /// <summary>
    /// Fire and wards keep their registrations separately from their colliders.
    ///
    /// EffectArea registers itself in a static list when it wakes, boxed up from its own collider at
    /// that moment. Move it and nothing in the game re-reads that box, so the registration stays
    /// at the old place.
    /// </summary>
    internal static class EffectAreas
    {
        /// <summary>
        /// Re-register the fire/ward areas, shield checks and shield domes of every piece that
        /// belongs to the given hall.
        /// </summary>
        internal static void RefreshHall(string hallId)
        {
            // An empty hall id would match pieces with no LH_host at all, so it is rejected here.
            if (string.IsNullOrEmpty(hallId)) return;
            var scene = ZNetScene.instance;
            if (scene == null) return;

            // Colliders report their moved bounds only once Physics has been told about the move.
            Physics.SyncTransforms();

            int refreshed = 0;
            int unshielded = 0;
            int recentred = 0;
            // Every networked instance in the scene is checked; only those whose LH_host equals
            // the hall id are touched.
            foreach (var kv in scene.m_instances)
            {
                var zdo = kv.Key;
                var view = kv.Value;
                if (zdo == null || view == null || !view.IsValid()) continue;
                if (zdo.GetString("LH_host", "") != hallId) continue;

                // The three counts are kept apart so each log line below appears only when its
                // step did something.
                refreshed += Refresh(view.gameObject);
                unshielded += Unshield(view.gameObject);
                recentred += Recentre(view.gameObject);
            }
            if (refreshed > 0)
                Plugin.Log.LogInfo($"Re-registered {refreshed} fire/ward area(s) at the new location.");
            if (unshielded > 0)
                Plugin.Debug($"Made {unshielded} piece(s) re-check whether they are inside a shield.");
            if (recentred > 0)
                Plugin.Log.LogInfo($"Put {recentred} shield dome(s) back over their generator.");
        }

        /// <summary>
        /// Put each shield dome back over its generator.
        /// </summary>
        private static int Recentre(GameObject go)
        {
            // Domes within 0.05m of their generator are left untouched; the count returned is only
            // of domes actually moved.
            if (go == null) return 0;
            int moved = 0;
            foreach (var gen in go.GetComponentsInChildren<ShieldGenerator>(true))
            {
                if (gen == null || gen.m_shieldDome == null) continue;
                var at = gen.transform.position;
                if (Vector3.Distance(gen.m_shieldDome.transform.position, at) < 0.05f) continue;

                gen.m_shieldDome.transform.position = at;
                // An active dome is switched off and on again so it starts over from its new place.
                if (gen.m_shieldDome.activeSelf)
                {
                    // The deactivate and reactivate pair runs only for active domes, so an
                    // inactive dome is moved but stays inactive.
                    gen.m_shieldDome.SetActive(false);
                    gen.m_shieldDome.SetActive(true);
                }
                moved++;
            }
            return moved;
        }

        /// <summary>
        /// Reset each piece's shield-change id, so it asks again whether it is inside a shield.
        /// </summary>
        private static int Unshield(GameObject go)
        {
            // Zeroing m_shieldChangeID applies to every WearNTear under the object, including
            // inactive ones, and each one counts toward the log.
            if (go == null) return 0;
            int n = 0;
            foreach (var wnt in go.GetComponentsInChildren<WearNTear>(true))
            {
                if (wnt == null) continue;
                wnt.m_shieldChangeID = 0;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Returns how many burning and ward registrations were replaced; the 15m close boxes are
        /// replaced too, but they are not counted.
        /// </summary>
        internal static int Refresh(GameObject go)
        {
            if (go == null) return 0;
            int n = 0;
            foreach (var area in go.GetComponentsInChildren<EffectArea>(true))
            {
                if (area == null || area.m_collider == null) continue;

                // An area is re-added only if its old entry was found and removed, so an area that
                // never registered stays unregistered.
                if ((area.m_type & EffectArea.Type.Burning) != 0 &&
                    EffectArea.s_BurningAreas.Remove(area.burnCloseToArea))
                {
                    var burnArea = area.m_collider.bounds;
                    // Bounds.Expand grows the size by 0.25 on each axis, which is 0.125 beyond
                    // each face.
                    burnArea.Expand(new Vector3(0.25f, 0.25f, 0.25f));
                    // The new pair is stored back on the area, so the next refresh removes this
                    // entry and not a stale one.
                    area.burnCloseToArea = new KeyValuePair<Bounds, EffectArea>(burnArea, area);
                    EffectArea.s_BurningAreas.Add(area.burnCloseToArea);
                    n++;
                }

                if ((area.m_type & EffectArea.Type.NoMonsters) != 0)
                {
                    if (EffectArea.s_noMonsterAreas.Remove(area.noMonsterArea))
                    {
                        var wardArea = area.m_collider.bounds;
                        area.noMonsterArea = new KeyValuePair<Bounds, EffectArea>(wardArea, area);
                        EffectArea.s_noMonsterAreas.Add(area.noMonsterArea);
                        n++;
                    }
                    // The close box is the collider's bounds grown by 15m on each axis.
                    if (EffectArea.s_noMonsterCloseToAreas.Remove(area.noMonsterCloseToArea))
                    {
                        var closeArea = area.m_collider.bounds;
                        // A size increase of 15 on each axis puts 7.5m beyond each face of the
                        // collider.
                        closeArea.Expand(new Vector3(15f, 15f, 15f));
                        area.noMonsterCloseToArea = new KeyValuePair<Bounds, EffectArea>(closeArea, area);
                        EffectArea.s_noMonsterCloseToAreas.Add(area.noMonsterCloseToArea);
                    }
                }
            }
            return n;
        }
    }

    /// <summary>
    /// A piece of growth that can be chopped down, and stays cleared once it is.
    /// </summary>
    internal class ClearableTree : MonoBehaviour, IDestructible, Hoverable
    {
        /// <summary>
        /// _lev and _index stay unset until Growth.Prepare calls Bind, and Damage ignores hits
        /// until then.
        /// </summary>
        private Leviathan _lev;
        private int _index = -1;

        internal void Bind(Leviathan lev, int index)
        {
            _lev = lev;
            _index = index;
        }

        /// <summary>
        /// Each hit subtracts its total damage; for example, hits of 30 leave 50, then 20, then
        /// -10, and the third hit clears the tree.
        /// </summary>
        private float _health = Growth.Health;

        public DestructibleType GetDestructibleType() => DestructibleType.Tree;

        public void Damage(HitData hit)
        {
            if (_lev == null || _index < 0) return;
            if (hit == null) return;

            _health -= hit.GetTotalDamage();
            if (_health > 0f) return;

            // The index is stored before the object is hidden, so the next Prepare, on any
            // machine, hides the same tree.
            Growth.Remember(_lev, _index);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// What the hover popup says.
        /// </summary>
        public string GetHoverText()
        {
            // An unbound tree shows no hover text.
            if (_lev == null) return "";
            return Localization.instance.Localize("Growth on the leviathan's back\n"
                                                  + "[<color=yellow><b>chop</b></color>] to clear it");
        }

        public string GetHoverName() => "Growth";

        /// <summary>
        /// How far above the tree the popup sits.
        /// </summary>
        public float GetHoverOffset() => 2f;
    }

    /// <summary>
    /// Gets moved pieces drawn again: clears their static flags and refreshes their LOD groups.
    /// </summary>
    internal static class Fresh
    {
        /// <summary>
        /// Flip every static flag. Returns how many were on, so the log says whether there was
        /// anything to do.
        /// </summary>
        internal static int Unstatic(GameObject go)
        {
            // Counts and clears the static flag on the object and all its descendants, inactive
            // ones included.
            if (go == null) return 0;
            int n = 0;
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || !t.gameObject.isStatic) continue;
                t.gameObject.isStatic = false;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Move it up by a hair and back, so its transform counts as changed.
        /// </summary>
        internal static void Nudge(GameObject go)
        {
            if (go == null) return;
            var tr = go.transform;
            var here = tr.position;
            // The object goes 0.002 up and then straight back, so its final position is unchanged.
            tr.position = here + Vector3.up * 0.002f;
            tr.position = here;
        }

        /// <summary>
        /// The LOD reference point of the piece's prefab, looked up through its ZDO.
        /// </summary>
        private static Vector3 PrefabReference(GameObject go)
        {
            // Walks up to the network view, then uses the prefab hash stored on its ZDO to find
            // the prefab's first LOD group; if any step is missing, it returns the zero vector.
            var nv = go != null ? go.GetComponentInParent<ZNetView>() : null;
            var zdo = nv != null ? nv.GetZDO() : null;
            var scene = ZNetScene.instance;
            if (zdo == null || scene == null) return Vector3.zero;
            var prefab = scene.GetPrefab(zdo.GetPrefab());
            var group = prefab != null ? prefab.GetComponentInChildren<LODGroup>(true) : null;
            return group != null ? group.localReferencePoint : Vector3.zero;
        }

        /// <summary>
        /// A reference point this far out has been left behind and has to be restored.
        /// </summary>
        internal static bool Stranded(Vector3 reference) => Mathf.Abs(reference.x) > 100000f;

        /// <summary>
        /// Rewrite each LOD group's reference point, restoring stranded ones first.
        /// </summary>
        internal static void PokeLods(GameObject go, ref Tally t)
        {
            if (go == null) return;

            foreach (var group in go.GetComponentsInChildren<LODGroup>(true))
            {
                if (group == null) continue;

                // A group that is still fading in is left alone.
                var fade = group.GetComponent<LodFadeInOut>();
                // A group that is still running FadeIn is counted as fading and left unwritten.
                if (fade != null && fade.IsInvoking("FadeIn"))
                {
                    t.Fading++;
                    continue;
                }

                var reference = group.localReferencePoint;
                // Only the x component is tested: anything beyond 100000 in absolute value counts
                // as stranded.
                if (Stranded(reference))
                {
                    // The fade component's saved reference is used first, unless it is stranded
                    // too; in that case the prefab's reference point is used.
                    reference = (fade != null && !Stranded(fade.m_originalLocalRef))
                                    ? fade.m_originalLocalRef
                                    : PrefabReference(go);
                    t.Restored++;
                }

                // Write it off and back, so the group takes the value anew.
                group.localReferencePoint = reference + Vector3.up * 0.001f;
                group.localReferencePoint = reference;
                t.Lods++;
            }
        }

        /// <summary>
        /// Refresh every valid piece in the list; one that fails is skipped and logged.
        /// </summary>
        internal static Tally PokeAll(List<ZNetView> views)
        {
            // An exception in one piece is caught and only its message is logged at debug level;
            // the remaining pieces are still refreshed.
            var t = new Tally();
            if (views == null) return t;
            foreach (var nv in views)
            {
                if (nv == null || !nv.IsValid()) continue;
                try { Poke(nv.gameObject, ref t); }
                catch (Exception e) { Plugin.Debug("Refresh skipped one piece: " + e.Message); }
            }
            return t;
        }

        /// <summary>
        /// Passed by ref through Poke and PokeLods, so every count adds up across the whole list;
        /// ToString is the log summary.
        /// </summary>
        internal struct Tally
        {
            internal int Pieces;
            internal int StaticCleared;
            internal int Lods;
            internal int Restored;
            internal int Fading;
            public override string ToString() =>
                $"{Pieces} piece(s), {StaticCleared} static flag(s) cleared, {Lods} LOD group(s) refreshed, "
                + $"{Restored} stranded reference point(s) restored, {Fading} still fading in";
        }

        internal static void Poke(GameObject go, ref Tally t)
        {
            if (go == null) return;
            // Characters and fish are left alone.
            if (go.GetComponent<Character>() != null || go.GetComponent<Fish>() != null) return;

            t.Pieces++;

            int cleared = Unstatic(go);
            // Nudge runs only when some static flag was actually cleared.
            if (cleared > 0)
            {
                t.StaticCleared += cleared;
                Nudge(go);
            }

            PokeLods(go, ref t);
        }
    }

    /// <summary>
    /// Growth: the trees and bushes on an old leviathan's back, which can be cleared for good.
    /// </summary>
    internal static class Growth
    {
        /// <summary>
        /// ZDO key holding the cleared indices as a sorted comma list, such as "0,3,7".
        /// </summary>
        internal const string ClearedKey = "LH_cleared";
        internal const float Health = 80f;

        /// <summary>
        /// Hide the growth already cleared and make the rest choppable, by the indices stored on the
        /// leviathan's ZDO.
        /// </summary>
        internal static void Prepare(Leviathan lev)
        {
            // With no valid network view there is no ZDO to read, so the growth is left as it is.
            if (lev == null) return;
            var nv = lev.m_nview;
            if (nv == null || !nv.IsValid()) return;

            var trees = Trees(lev);
            if (trees.Count == 0) return;

            // The list above is in a fixed order from a fixed search, so an index means the same
            // piece in every session and on every machine. The ZDO stores the indices, not the paths.
            var cleared = Cleared(nv.GetZDO());

            for (int i = 0; i < trees.Count; i++)
            {
                var piece = trees[i];
                // Cleared indices are hidden; the rest are reactivated and bound to their index,
                // reusing an existing ClearableTree so a repeat call only rebinds it.
                if (cleared.Contains(i))
                {
                    if (piece.activeSelf) piece.SetActive(false);
                    continue;
                }

                if (!piece.activeSelf) piece.SetActive(true);
                var clear = piece.GetComponent<ClearableTree>();
                if (clear == null) clear = piece.AddComponent<ClearableTree>();
                clear.Bind(lev, i);
            }
        }

        /// <summary>
        /// Every piece of growth on it, in a stable order.
        ///
        /// Order matters, because what is remembered is the index into this list. Sorting by the
        /// hierarchy path gives a fixed order over a fixed hierarchy.
        /// </summary>
        internal static List<GameObject> Trees(Leviathan lev)
        {
            var found = new List<GameObject>();
            if (lev == null) return found;

            // Runs at most once per session, whichever leviathan comes first.
            Describe(lev);

            foreach (var t in lev.GetComponentsInChildren<Transform>(true))
            {
                // The leviathan's own object is excluded even if its name contains a growth word.
                if (t == null || t.gameObject == lev.gameObject) continue;
                var name = (t.name ?? "").ToLowerInvariant();
                bool growthy = false;
                // Names are lower-cased before matching, so "Pine_Small" matches "pine".
                foreach (var hint in Growthy) { if (name.Contains(hint)) { growthy = true; break; } }
                if (!growthy) continue;

                // Only the outermost match counts: anything inside a match belongs to it.
                bool inGrowth = false;
                // The ancestor walk stops at the leviathan; for "tree1/bush_a", only tree1 is
                // kept, because bush_a has a matching parent.
                for (var p = t.parent; p != null && p != lev.transform; p = p.parent)
                {
                    var pn = (p.name ?? "").ToLowerInvariant();
                    foreach (var hint in Growthy) { if (pn.Contains(hint)) { inGrowth = true; break; } }
                    if (inGrowth) break;
                }
                if (inGrowth) continue;

                found.Add(t.gameObject);
            }

            // An ordinal sort of the full path does not depend on culture, so every machine sorts
            // the list the same way.
            found.Sort((a, b) => string.CompareOrdinal(Path(a.transform), Path(b.transform)));
            return found;
        }

        private static string Path(Transform t)
        {
            var sb = new System.Text.StringBuilder(t.name);
            // The path runs from the scene root down, with "/" between names; every tree shares
            // the leviathan's prefix, so that prefix does not change the order.
            for (var p = t.parent; p != null; p = p.parent) sb.Insert(0, p.name + "/");
            return sb.ToString();
        }

        private static bool _described;
        private static void Describe(Leviathan lev)
        {
            if (_described) return;
            // The flag is set before the verbose check, so only the first call in a session can
            // log.
            _described = true;
            if (Plugin.Verbose == null || !Plugin.Verbose.Value) return;
            // Once per session, and only when someone has asked for the detail.
            foreach (var t in lev.GetComponentsInChildren<Transform>(true))
                if (t != null && t.parent == lev.transform)
                    Plugin.Log.LogInfo("Leviathan child: '" + t.name + "'");
        }

        internal static HashSet<int> Cleared(ZDO zdo)
        {
            var set = new HashSet<int>();
            if (zdo == null) return set;

            // An empty or missing value means nothing has been cleared.
            var csv = zdo.GetString(ClearedKey, "");
            if (string.IsNullOrEmpty(csv)) return set;

            foreach (var part in csv.Split(','))
            {
                int v;
                // Parts that are not numbers are skipped, and repeated numbers collapse into one
                // entry.
                if (int.TryParse(part, out v)) set.Add(v);
            }
            return set;
        }

        internal static void Remember(Leviathan lev, int index)
        {
            var nv = lev != null ? lev.m_nview : null;
            if (nv == null || !nv.IsValid()) return;

            // Ownership is claimed first, so that this machine is the one that writes the ZDO.
            nv.ClaimOwnership();
            var zdo = nv.GetZDO();
            if (zdo == null) return;

            var set = Cleared(zdo);
            // An index that is already stored causes no write and no log line.
            if (!set.Add(index)) return;

            // The list is rewritten whole and sorted; for example, {7, 0, 3} plus 5 becomes
            // "0,3,5,7".
            var sorted = new List<int>(set);
            sorted.Sort();
            var sb = new StringBuilder();
            for (int i = 0; i < sorted.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(sorted[i]);
            }
            zdo.Set(ClearedKey, sb.ToString());

            Plugin.Log.LogInfo($"Cleared growth {index} from the leviathan ({sorted.Count} gone).");
        }

        // Deliberately broad: the growth is not all named as trees. Logging shows the leviathan's
        // children once, when verbose.
        private static readonly string[] Growthy =
            { "tree", "fir", "pine", "birch", "beech", "oak", "bush", "shrub", "sapling", "stub" };
    }
}

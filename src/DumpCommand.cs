/*
 * Answers the lh_dump console command by switching on its lower-cased first word to one listing
 * routine, with an optional second word as a case-insensitive substring filter. Every routine
 * writes through Line, which logs each line but prints only the first Screenful to the console;
 * the _shown counter is reset at the start of each Run. The lists come from the clutter system,
 * the first loaded piece Planter.IsOurs accepts, the ZNetScene prefab list, all loaded materials,
 * the burning-area registry, loaded shield generators and the growth on the nearest leviathan.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// One command, several kinds of answer: lists what the game has loaded
    /// (clutter, shaders, pieces, prefabs, items, materials, burning areas,
    /// growth and shield generators) so it can be checked instead of guessed.
    /// </summary>
    internal class DumpCommand : ConsoleCommand
    {
        /// <summary>
        /// With 25: calls 1 to 25 print, call 26 prints the more-in-the-log marker, and later calls
        /// only log.
        /// </summary>
        private const int Screenful = 25;

        /// <summary>
        /// Counts lines shown so far in the current Run; it is an instance field, so Run zeroes it
        /// before any routine prints.
        /// </summary>
        private int _shown;

        public override string Name => "lh_dump";
        public override string Help => "lh_dump <what> [filter] — ask the game what it has. " +
            "clutter | shader | piece | prefab | item | material | effectarea | growth | shield";
        public override bool IsCheat => false;

        // Offer the known kinds so a typo is not mistaken for working output.
        public override List<string> CommandOptionList() => new List<string>
        {
            "clutter", "shader", "piece", "prefab", "item", "material", "effectarea", "growth", "shield"
        };

        // Caps the console spam while still writing the full answer to the log.
        private void Line(string text)
        {
            Plugin.Log.LogInfo("lh_dump: " + text);
            if (_shown < Screenful) { Console.instance.Print(text); _shown++; }
            else if (_shown == Screenful) { Console.instance.Print("… more in the log."); _shown++; }
        }

        private static bool Match(string name, string filter)
        {
            // An empty or null filter matches everything; otherwise a null or empty name never
            // matches. Both sides are lower-cased, so 'Carrot' matches 'sapling_carrot'.
            if (string.IsNullOrEmpty(filter)) return true;
            return !string.IsNullOrEmpty(name) &&
                name.ToLowerInvariant().Contains(filter.ToLowerInvariant());
        }

        public override void Run(string[] args)
        {
            _shown = 0;
            // Only the kind is lower-cased; the filter keeps its case because Match lowers it. No
            // arguments gives an empty kind, which reaches the usage text.
            string what = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
            string filter = args != null && args.Length > 1 ? args[1] : null;

            switch (what)
            {
                case "clutter": Clutter(filter); break;
                case "shader": Shaders(); break;
                case "piece": Pieces(filter); break;
                case "prefab": Prefabs(filter); break;
                case "item": Items(filter); break;
                case "material": Materials(filter); break;
                case "effectarea": Areas(); break;
                case "growth": Growths(); break;
                case "shield": Shields(); break;
                default:
                    Console.instance.Print("lh_dump clutter | shader | piece | prefab | item | material | effectarea | growth | shield");
                    Console.instance.Print("A second word filters by substring, e.g. 'lh_dump prefab carrot'.");
                    break;
            }
        }

        private void Clutter(string filter)
        {
            ClutterSystem cs = ClutterSystem.instance;
            if (cs == null || cs.m_clutter == null) { Console.instance.Print("No ClutterSystem — load a world first."); return; }
            foreach (ClutterSystem.Clutter c in cs.m_clutter)
            {
                if (c == null) continue;
                // Falls back to the prefab's name, then to '?', when m_name is null.
                string name = c.m_name ?? (c.m_prefab != null ? c.m_prefab.name : "?");
                if (!Match(name, filter)) continue;
                string what = "no prefab";
                if (c.m_prefab != null)
                {
                    // The true argument includes inactive children, so an instanced renderer on a
                    // disabled child is still reported.
                    InstanceRenderer inst = c.m_prefab.GetComponentInChildren<InstanceRenderer>(true);
                    what = inst != null
                        ? "InstanceRenderer mesh=" + (inst.m_mesh != null ? inst.m_mesh.name : "none") +
                          " mat=" + (inst.m_material != null ? inst.m_material.name : "none")
                        : "plain renderer";
                }
                Line("clutter '" + name + "' instanced=" + c.m_instanced + " " + what);
            }
        }

        // Show the materials, shaders and their colour and texture properties
        // of the first of our pieces that is loaded.
        private void Shaders()
        {
            int checked_ = 0;
            foreach (Piece p in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                // Pieces come in no set order and only the first one Planter.IsOurs accepts is
                // inspected; the break after it keeps checked_ at 0 or 1.
                if (p == null || !Planter.IsOurs(p.gameObject)) continue;
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r.sharedMaterials == null) continue;
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        Shader sh = m.shader;
                        Line("'" + r.name + "' material '" + m.name + "' shader '" + (sh != null ? sh.name : "none") + "'");
                        if (sh == null) continue;
                        int n = sh.GetPropertyCount();
                        for (int i = 0; i < n; i++)
                        {
                            UnityEngine.Rendering.ShaderPropertyType type = sh.GetPropertyType(i);
                            // Only colour and texture properties are listed; floats, vectors and
                            // other property types are skipped.
                            if (type != UnityEngine.Rendering.ShaderPropertyType.Color &&
                                type != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                            Line("    " + type + " " + sh.GetPropertyName(i));
                        }
                    }
                }
                checked_++;
                break;
            }
            if (checked_ == 0) Console.instance.Print("No dirt block loaded nearby — stand next to one.");
        }

        private void Pieces(string filter)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) { Console.instance.Print("No scene."); return; }
            foreach (GameObject go in scene.m_prefabs)
            {
                if (go == null) continue;
                Piece p = go.GetComponent<Piece>();
                if (p == null) continue;
                // A piece is listed when either its prefab name or its m_name matches, so a filter
                // can hit either.
                if (!Match(go.name, filter) && !Match(p.m_name, filter)) continue;
                Line("piece '" + go.name + "' — \"" + p.m_name + "\"");
            }
        }

        // Lists the prefabs registered in the live ZNetScene.
        private void Prefabs(string filter)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) { Console.instance.Print("No scene."); return; }
            foreach (GameObject go in scene.m_prefabs)
            {
                if (go == null || !Match(go.name, filter)) continue;
                Line("prefab '" + go.name + "'");
            }
        }

        private void Items(string filter)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) { Console.instance.Print("No scene."); return; }
            foreach (GameObject go in scene.m_prefabs)
            {
                if (go == null) continue;
                ItemDrop id = go.GetComponent<ItemDrop>();
                if (id == null || id.m_itemData == null || id.m_itemData.m_shared == null) continue;
                // As with pieces, a match on the prefab name or the shared item name is enough;
                // the item type is printed alongside.
                if (!Match(go.name, filter) && !Match(id.m_itemData.m_shared.m_name, filter)) continue;
                Line("item '" + go.name + "' — \"" + id.m_itemData.m_shared.m_name + "\" " +
                    "(" + id.m_itemData.m_shared.m_itemType + ")");
            }
        }

        // Every loaded material whose name matches, with its shader.
        private void Materials(string filter)
        {
            // A filter is required because this searches every loaded material, not only those in
            // the scene.
            if (string.IsNullOrEmpty(filter))
            {
                Console.instance.Print("Give a filter — there are thousands. e.g. 'lh_dump material grass'.");
                return;
            }
            // Resources.FindObjectsOfTypeAll also returns loaded assets and objects not in any
            // scene, which is why the list is large.
            Material[] all = Resources.FindObjectsOfTypeAll<Material>();
            foreach (Material m in all)
            {
                if (m == null || !Match(m.name, filter)) continue;
                Line("material '" + m.name + "' shader '" + (m.shader != null ? m.shader.name : "none") + "'");
            }
        }

        private void Shields()
        {
            Player player = Player.m_localPlayer;
            // Without a player, distances and the inside-shield test use the world origin.
            Vector3 pos = player != null ? player.transform.position : Vector3.zero;

            ShieldGenerator[] gens = Object.FindObjectsByType<ShieldGenerator>(FindObjectsSortMode.None);
            Line(gens.Length + " shield generator(s) loaded.");

            foreach (ShieldGenerator g in gens)
            {
                if (g == null) continue;
                Vector3 at = g.transform.position;
                // When a generator has no dome, the dome position falls back to the generator's
                // own, so drift reads 0 and prints ok.
                Vector3 dome = g.m_shieldDome != null ? g.m_shieldDome.transform.position : at;
                float drift = Vector3.Distance(at, dome);

                Line("  generator at " + at);
                Line("    dome at " + dome + " — drift " + drift.ToString("0.0") + "m " +
                    (drift < 0.5f ? "(ok)" : "(THE BUBBLE IS NOT ON ITS GENERATOR)"));
                Line("    radius " + g.m_radius.ToString("0.0") + ", fuel " + g.GetFuel().ToString("0") + "/" + g.m_maxFuel);
                Line("    you are " + Vector3.Distance(dome, pos).ToString("0.0") + "m from the dome centre");

                if (g.m_shieldDome != null)
                {
                    GameObject dg = g.m_shieldDome;
                    Renderer[] renderers = dg.GetComponentsInChildren<Renderer>(true);
                    int enabled = 0;
                    // Counts renderers under the dome, inactive ones included, whose enabled flag
                    // is set; a disabled parent object does not clear that flag.
                    foreach (Renderer r in renderers) if (r != null && r.enabled) enabled++;

                    Line("    dome object '" + dg.name + "' active=" + dg.activeInHierarchy +
                        " parent='" + (dg.transform.parent != null ? dg.transform.parent.name : "NONE — it is a root object") + "'");
                    Line("    scale " + dg.transform.lossyScale.x.ToString("0.0") + " — " + renderers.Length + " renderer(s), " + enabled + " enabled");
                }
            }

            // The final verdict asks the game itself at the player's position (or the origin),
            // separately from the per-dome distances above.
            Line(ShieldGenerator.IsInsideShield(pos)
                ? "The game says you ARE inside a shield."
                : "The game says you are NOT inside a shield.");
        }

        private void Growths()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player."); return; }
            Leviathan lev = LeviathanAnchor.FindNearest(player.transform.position, 200f);
            if (lev == null) { Console.instance.Print("No leviathan within 200m."); return; }

            List<GameObject> trees = Growth.Trees(lev);
            ZDO zdo = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
            // cleared is checked by the index each tree has in the trees list, so the [i] labels
            // line up with it.
            HashSet<int> cleared = Growth.Cleared(zdo);

            Line(trees.Count + " piece(s) of growth matched; " + cleared.Count + " already cleared.");
            for (int i = 0; i < trees.Count; i++)
                Line("  [" + i + "] '" + trees[i].name + "' " + (cleared.Contains(i) ? "CLEARED" : "standing"));

            // Show every direct child of the leviathan so the names that should
            // have matched can be seen next to the ones that did.
            Line("-- every direct child of the leviathan --");
            // GetComponentsInChildren returns every descendant and the leviathan itself; the
            // parent test keeps only direct children.
            foreach (Transform t in lev.GetComponentsInChildren<Transform>(true))
                if (t != null && t.parent == lev.transform)
                    Line("  child '" + t.name + "'");
        }

        private void Areas()
        {
            Player player = Player.m_localPlayer;
            Vector3 pos = player != null ? player.transform.position : Vector3.zero;
            // The count is of the whole registry; only areas whose centre lies within 60m of the
            // player are then listed.
            Line(EffectArea.s_BurningAreas.Count + " burning area(s) registered; you are at " + pos + ".");
            foreach (KeyValuePair<Bounds, EffectArea> kv in EffectArea.s_BurningAreas)
            {
                float d = Vector3.Distance(kv.Key.center, pos);
                // Distance is measured to the bounds centre, not the nearest edge, so a large area
                // that contains you can still fall outside the 60m cut.
                if (d > 60f) continue;
                Line("  burning area centred " + kv.Key.center + " — " + d.ToString("0.0") + "m away, " +
                    "contains you: " + kv.Key.Contains(pos));
            }
        }
    }
}

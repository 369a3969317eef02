/*
 * Dumps the running game's loaded content to a text file that can be read offline. The
 * lh_catalogue console command calls Catalogue.Write, which needs a loaded world's ZNetScene.
 * Write copies and sorts the scene's prefab list, then appends six sections in a fixed order to
 * one StringBuilder: prefabs, prefabs grouped by component, items, pieces, clutter and shaders.
 * The whole text goes in a single write to LeviathanHall-catalogue.txt in the BepInEx config
 * folder. Every failure, including having no world loaded, surfaces as an exception that the
 * command prints to both the console and the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace LeviathanHall
{
    /// <summary>
    /// Writes out everything the game has loaded — prefabs, what kind of
    /// component each carries, shaders, and the ones worth remembering. Run
    /// it once in game and the result can be read later without playing, so
    /// it gets looked up rather than guessed at.
    /// </summary>
    internal class CatalogueCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "lh_catalogue"; } }
        public override string Help { get { return "lh_catalogue — write everything the game has loaded (prefabs, items, pieces, clutter, shaders) to a file beside the config, so it can be looked up later without playing."; } }
        /// <summary>
        /// Because IsCheat is false, the command runs without cheats enabled.
        /// </summary>
        public override bool IsCheat { get { return false; } }

        public override void Run(string[] args)
        {
            try
            {
                // Write does all the work and returns the path it wrote; any exception, such as
                // the missing-scene one, lands in the catch below instead of breaking the console.
                string path = Catalogue.Write();
                Console.instance.Print("Catalogue written to " + path);
                Plugin.Log.LogInfo("Catalogue written to " + path);
            }
            catch (Exception e)
            {
                Console.instance.Print("Could not write the catalogue: " + e.Message);
                Plugin.Log.LogError("Catalogue failed: " + e);
            }
        }
    }

    internal static class Catalogue
    {
        // Components whose presence changes how a prefab is used — the ones I
        // would otherwise have to guess at when picking something to clone.
        private static readonly Type[] Interesting = new Type[]
        {
            typeof(Piece), typeof(ItemDrop), typeof(Plant), typeof(Pickable),
            typeof(Container), typeof(Fireplace), typeof(CookingStation),
            typeof(CraftingStation), typeof(WearNTear), typeof(StaticPhysics),
            typeof(SnapToGround), typeof(EffectArea), typeof(TeleportWorld),
            typeof(Character), typeof(Tameable), typeof(Vagon), typeof(Destructible),
            typeof(Floating), typeof(TerrainOp), typeof(TerrainModifier)
        };

        /// <summary>Returns the file written.</summary>
        internal static string Write()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null)
            {
                // Thrown rather than returned so that Run's catch shows the message to the player.
                throw new InvalidOperationException("No ZNetScene — load a world first.");
            }

            StringBuilder text = new StringBuilder();
            text.AppendLine("Leviathan Hall — catalogue of the running game");
            // Local time, to the minute.
            text.AppendLine("written " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            text.AppendLine();

            // Sorting a copy leaves the scene's own prefab list in its original order. Null
            // entries compare as an empty name and so sort to the front, and every section skips
            // them.
            List<GameObject> prefabs = new List<GameObject>(scene.m_prefabs);
            prefabs.Sort(delegate(GameObject a, GameObject b)
            {
                return string.CompareOrdinal(a != null ? a.name : "", b != null ? b.name : "");
            });

            Prefabs(text, prefabs);
            ByComponent(text, prefabs);
            Items(text, prefabs);
            Pieces(text, prefabs);
            // Clutter reads ClutterSystem instead of the prefab list, so it is the one section
            // that ignores the sorted prefabs.
            Clutter(text);
            Shaders(text, prefabs);

            // The file name is the same on every run, so each catalogue overwrites the last one.
            string path = Path.Combine(Paths.ConfigPath, "LeviathanHall-catalogue.txt");
            File.WriteAllText(path, text.ToString());
            return path;
        }

        private static void Prefabs(StringBuilder text, List<GameObject> prefabs)
        {
            text.AppendLine("================ PREFABS ================");
            // The count includes any null entries that the loop below then skips.
            text.AppendLine(prefabs.Count + " prefabs, with the components this mod cares about.");
            text.AppendLine();
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                List<string> bits = new List<string>();
                foreach (Type t in Interesting)
                {
                    // Searches the whole hierarchy, inactive children included, so a Container on
                    // a child counts. A prefab with Piece on its root and Container on a child
                    // prints as "name  [Piece, Container]", following Interesting's order.
                    if (prefab.GetComponentInChildren(t, true) != null)
                    {
                        bits.Add(t.Name);
                    }
                }
                // Prefabs that carry none of the listed components get just their name.
                text.AppendLine(bits.Count > 0
                    ? prefab.name + "  [" + string.Join(", ", bits.ToArray()) + "]"
                    : prefab.name);
            }
            text.AppendLine();
        }

        // The answer to "which chairs are there" — which means which Pieces
        // are chairs, not which Pieces are named chair.
        private static void ByComponent(StringBuilder text, List<GameObject> prefabs)
        {
            // Makes one pass over all prefabs for each component type, and every type gets a
            // header with its count, even when that count is zero.
            text.AppendLine("================ BY COMPONENT ================");
            foreach (Type t in Interesting)
            {
                List<string> names = new List<string>();
                foreach (GameObject prefab in prefabs)
                {
                    // Uses the same hierarchy-wide test as Prefabs, so both sections agree on
                    // which prefabs carry a component.
                    if (prefab != null && prefab.GetComponentInChildren(t, true) != null)
                    {
                        names.Add(prefab.name);
                    }
                }
                text.AppendLine();
                text.AppendLine("-- " + t.Name + " (" + names.Count + ") --");
                foreach (string n in names)
                {
                    text.AppendLine("  " + n);
                }
            }
            text.AppendLine();
        }

        private static void Items(StringBuilder text, List<GameObject> prefabs)
        {
            text.AppendLine("================ ITEMS ================");
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                // Looks at the root only, unlike the hierarchy search above, so an ItemDrop that
                // sits on a child is not listed here.
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
                // m_name is written as its raw token, not as localised text.
                text.AppendLine(prefab.name + "  \"" + sh.m_name + "\"  type=" + sh.m_itemType +
                                "  maxStack=" + sh.m_maxStackSize);
            }
            text.AppendLine();
        }

        private static void Pieces(StringBuilder text, List<GameObject> prefabs)
        {
            text.AppendLine("================ PIECES ================");
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                // Looks for a Piece on the root only, and the four flags are copied straight from
                // it.
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    continue;
                }
                text.AppendLine(prefab.name + "  \"" + piece.m_name + "\"  " +
                                "groundOnly=" + piece.m_groundOnly +
                                " groundPiece=" + piece.m_groundPiece +
                                " cultivatedOnly=" + piece.m_cultivatedGroundOnly +
                                " noInWater=" + piece.m_noInWater);
            }
            text.AppendLine();
        }

        private static void Clutter(StringBuilder text)
        {
            text.AppendLine("================ CLUTTER ================");
            ClutterSystem cs = ClutterSystem.instance;
            // A missing ClutterSystem writes a placeholder line rather than failing the whole
            // catalogue.
            if (cs == null || cs.m_clutter == null)
            {
                text.AppendLine("(no ClutterSystem loaded)");
                text.AppendLine();
                return;
            }
            foreach (ClutterSystem.Clutter c in cs.m_clutter)
            {
                if (c == null)
                {
                    continue;
                }
                // The name falls back to the prefab's name, then to "?"; an empty m_name is kept
                // as it is, because only null triggers the fallback.
                string name = c.m_name != null ? c.m_name : (c.m_prefab != null ? c.m_prefab.name : "?");
                // Is it instanced, and if so, what renders it — the part that
                // decides whether it is viable as an underwater decoration.
                string render = "no prefab";
                if (c.m_prefab != null)
                {
                    // Takes the first InstanceRenderer anywhere under the prefab, inactive ones
                    // included; without one the entry reads "plain renderer".
                    InstanceRenderer ir = c.m_prefab.GetComponentInChildren<InstanceRenderer>(true);
                    render = ir != null
                        ? "InstanceRenderer mesh=" + (ir.m_mesh != null ? ir.m_mesh.name : "none") +
                          " material=" + (ir.m_material != null ? ir.m_material.name : "none")
                        : "plain renderer";
                }
                text.AppendLine(name + "  instanced=" + c.m_instanced + "  biome=" + c.m_biome + "  " + render);
            }
            text.AppendLine();
        }

        private static void Shaders(StringBuilder text, List<GameObject> prefabs)
        {
            text.AppendLine("================ SHADERS ================");
            // Keyed by shader name with ordinal ordering, so the list comes out sorted and each
            // name appears once, however many materials share it.
            SortedDictionary<string, Shader> shaders = new SortedDictionary<string, Shader>(StringComparer.Ordinal);
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r.sharedMaterials == null)
                    {
                        continue;
                    }
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null || m.shader == null)
                        {
                            continue;
                        }
                        // The first shader seen under a name is kept, so a different shader with
                        // the same name is never listed.
                        if (!shaders.ContainsKey(m.shader.name))
                        {
                            shaders[m.shader.name] = m.shader;
                        }
                    }
                }
            }
            foreach (KeyValuePair<string, Shader> kv in shaders)
            {
                text.AppendLine();
                text.AppendLine("-- " + kv.Key + " --");
                Shader shader = kv.Value;
                // Property indices run from 0 to the count minus one and are read in the shader's
                // own order.
                int n = shader.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    ShaderPropertyType type = shader.GetPropertyType(i);
                    // Only textures and colours — the floats are mostly
                    // internal, and there are over a hundred of them.
                    if (type != ShaderPropertyType.Texture && type != ShaderPropertyType.Color)
                    {
                        continue;
                    }
                    text.AppendLine("  " + type + " " + shader.GetPropertyName(i));
                }
            }
            text.AppendLine();
        }
    }
}

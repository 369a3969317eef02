// The start's work: BepInEx's part (load the plug-in from its assembly onto a kept GameObject) and the
// game's part (start a world: prefabs, island, sea, screens, the local player; run frames; run what the
// player types or does). Tests drive the same class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Host
    {
        /// <summary>Where the local player starts: on the island's shore, facing the open sea.</summary>
        public static readonly Vector3 Shore = new Vector3(0f, 0f, 120f);
        public static BaseUnityPlugin Plugin { get; private set; }
        static GameObject s_prefabHolder;
        static readonly List<GameObject> s_prefabs = new List<GameObject>();
        static string s_panels = "";

        /// <summary>Loads the plug-in once, as BepInEx does: each BaseUnityPlugin of its assembly on a kept object.</summary>
        public static void Load()
        {
            if (Plugin != null) return;
            Directory.CreateDirectory(Paths.ConfigPath);
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            // Unlike BepInEx, which scans every assembly in its plugins folder and orders plug-ins
            // by their dependencies, this loads one fixed assembly from the program's own folder
            // and adds its plug-ins in the order GetTypes returns them.
            Assembly mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "LeviathanHall.dll"));
            foreach (Type t in mod.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                Plugin = (BaseUnityPlugin)manager.AddComponent(t);
        }

        /// <summary>Starts a fresh world: what was there is unloaded, then prefabs, island, screens and the player.</summary>
        public static Player StartWorld()
        {
            Transform front = Jotunn.Managers.GUIManager.CustomGUIFront != null ? Jotunn.Managers.GUIManager.CustomGUIFront.transform : null;
            if (front != null) foreach (Transform panel in front) Object.DestroyImmediate(panel.gameObject);
            Frames.UnloadScene();
            if (s_prefabHolder == null)
            {
                s_prefabHolder = new GameObject("VanillaPrefabs");
                s_prefabHolder.SetActive(false);
                Object.DontDestroyOnLoad(s_prefabHolder);
                VanillaPrefabs.AddItems(s_prefabs);
                VanillaPrefabs.AddPieces(s_prefabs, n => s_prefabs.FirstOrDefault(p => p.name == n));
                foreach (GameObject p in s_prefabs) p.transform.SetParent(s_prefabHolder.transform, false);
            }
            ZNetScene.ResetWorld(s_prefabs);
            Heightmap.CreateIsland();
            // The ground cover: one grass clutter, drawn instanced from its prefab's mesh and material.
            var clutter = new GameObject("_ClutterSystem");
            var grass = new GameObject("grass");
            grass.SetActive(false);
            grass.transform.SetParent(clutter.transform, false);
            InstanceRenderer grassRenderer = grass.AddComponent<InstanceRenderer>();
            grassRenderer.m_mesh = new Mesh { name = "grass" };
            grassRenderer.m_material = new Material(Shader.Find("Standard")) { name = "grass" };
            clutter.AddComponent<ClutterSystem>().m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass", m_prefab = grass, m_instanced = true, m_biome = Heightmap.Biome.Meadows });
            new GameObject("_ObjectDB").AddComponent<ObjectDB>().m_items.AddRange(s_prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
            GameGui.Create();
            Jotunn.Main.OnWorldReady();
            Player player = Player.SpawnLocal(Shore, 0f);
            Frames.Run(1f);
            ShowPanels();
            return player;
        }

        public static void Unload()
        {
            if (Plugin != null) Object.DestroyImmediate(Plugin);
        }

        /// <summary>Runs one typed line: a host action, else a console command; then half a second of frames.</summary>
        public static void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return;
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Player p = Player.m_localPlayer;
            try
            {
                if (!Act(w, p)) global::Console.instance.TryRunCommand(line);
            }
            catch (Exception e) { System.Console.WriteLine("! " + e.Message); }
            if (w[0] != "wait") Frames.Run(0.5f);
            ShowPanels();
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Vector3 At(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));
        static void Say(string s) => System.Console.WriteLine(s);
        /// <summary>The carried items of that name, in the pack's order.</summary>
        static IEnumerable<ItemDrop.ItemData> Carried(Player p, string name) =>
            p.GetInventory().GetAllItems().Where(it => Inventory.Named(it, name));

        static bool Act(string[] w, Player p)
        {
            switch (w[0])
            {
                case "goto": p.Goto(F(w[1]), F(w[2]), w.Length > 3 ? F(w[3]) : p.transform.eulerAngles.y); Say("You stand at " + p.transform.position.ToString("F1") + "."); return true;
                case "spawn":
                    GameObject prefab = ZNetScene.instance.GetPrefab(w[1]);
                    if (prefab == null) { Say("No prefab '" + w[1] + "'."); return true; }
                    Vector3 pos = w.Length > 4 ? At(w, 2) : p.transform.position + p.transform.forward * 3f;
                    Object.Instantiate(prefab, pos, Quaternion.identity);
                    Say("Spawned " + w[1] + " at " + pos.ToString("F1") + ".");
                    return true;
                case "give":
                    int n = w.Length > 2 ? int.Parse(w[2]) : 1;
                    if (ObjectDB.instance.GetItemPrefab(w[1]) == null) { Say("No item named " + w[1] + "."); return true; }
                    Say(p.GetInventory().AddItem(w[1], n) ? "Given " + w[1] + " x" + n + "." : "Your pack is full.");
                    return true;
                case "equip": Say(p.EquipItem(Carried(p, w[1]).ElementAtOrDefault(w.Length > 2 ? int.Parse(w[2]) - 1 : 0)) ? "Equipped " + w[1] + "." : "Cannot equip " + w[1] + "."); return true;
                case "unequip": p.UnequipItem(Carried(p, w[1]).FirstOrDefault(it => it.m_equipped)); Say("Unequipped " + w[1] + "."); return true;
                case "place": Say(p.PlacePiece(w[1], At(w, 2)) ? "Placed " + w[1] + "." : "Not placed."); return true;
                case "aim": p.LookAt(At(w, 1)); return true;
                case "hit": Say(p.Hit() ? "Hit." : "Nothing to hit."); return true;
                case "remove": Say(p.RemovePiece() ? "Removed." : "Nothing to remove."); return true;
                case "paint": Say(p.Paint((TerrainModifier.PaintType)Enum.Parse(typeof(TerrainModifier.PaintType), w[1], true), At(w, 2)) ? "Painted " + w[1] + "." : "Not painted."); return true;
                case "addore":
                case "addfuel":
                    Smelter s = p.GetHoverObject() != null ? p.GetHoverObject().GetComponentInParent<Smelter>() : null;
                    if (s == null) { Say("Not looking at a station."); return true; }
                    ItemDrop.ItemData item = p.GetInventory().GetItem(w[1]);
                    bool ok = w[0] == "addore" ? s.OnAddOre(p, item) : s.OnAddFuel(p, item);
                    Say(ok ? "Added " + w[1] + "." : "Not added.");
                    return true;
                case "hover": Say("Hover: " + (p.GetHoverText() ?? "")); return true;
                case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); return true;
                case "click": Say(Click(string.Join(" ", w.Skip(1))) ? "Clicked." : "No button '" + string.Join(" ", w.Skip(1)) + "'."); return true;
                case "wait": Frames.Run(F(w[1])); return true;
                default: return false;
            }
        }

        static string Label(UnityEngine.UI.Button b) => b.GetComponentInChildren<UnityEngine.UI.Text>()?.text ?? b.name;

        /// <summary>Clicks the open button with this label.</summary>
        public static bool Click(string label)
        {
            UnityEngine.UI.Button b = Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.InstanceID).FirstOrDefault(x => x.isActiveAndEnabled && string.Equals(Label(x), label, StringComparison.OrdinalIgnoreCase));
            if (b == null) return false;
            b.Press();
            return true;
        }

        /// <summary>Prints the open panels, with their texts and buttons, whenever they change.</summary>
        static void ShowPanels()
        {
            var lines = new List<string>();
            foreach (Transform panel in Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.InstanceID).Select(b => b.transform.parent).Where(t => t != null).Distinct())
            {
                var texts = panel.Cast<Transform>().Where(c => c.gameObject.activeInHierarchy && c.GetComponent<UnityEngine.UI.Button>() == null)
                    .Select(c => c.GetComponent<UnityEngine.UI.Text>()?.text).Where(t => !string.IsNullOrEmpty(t));
                var buttons = panel.GetComponentsInChildren<UnityEngine.UI.Button>().Select(b => "[" + Label(b) + "]");
                lines.Add("PANEL " + string.Join(" | ", texts) + " " + string.Join(" ", buttons));
            }
            string now = string.Join("\n", lines.Distinct());
            if (now != s_panels && now.Length > 0) Say(now);
            s_panels = now;
        }
    }
}

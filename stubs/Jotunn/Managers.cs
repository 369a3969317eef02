// Stand-in for Jotunn's managers: console commands, cloned prefabs, custom pieces and items, admin state.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd) => Terminal.AddCommand(cmd.Name, cmd.Help, cmd.Run);
    }

    public partial class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        GameObject _container;

        internal static void AnnounceVanillaPrefabs()
        {
            if (OnVanillaPrefabsAvailable == null) return;
            foreach (Action handler in OnVanillaPrefabsAvailable.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Logger.LogError("OnVanillaPrefabsAvailable handler failed: " + e); }
            }
        }

        /// <summary>
        /// Only the current ZNetScene and then ObjectDB are searched here, while Jotunn searches
        /// every loaded prefab, so a base that neither list holds gives null and a warning in this
        /// stub but can still be cloned under Jotunn.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(baseName) : null;
            if (original == null && ObjectDB.instance != null) original = ObjectDB.instance.GetItemPrefab(baseName);
            if (original == null) { Logger.LogWarning("No prefab '" + baseName + "' to clone."); return null; }
            if (_container == null)
            {
                _container = new GameObject("JotunnPrefabs");
                _container.SetActive(false);
                Object.DontDestroyOnLoad(_container);
            }
            GameObject clone = Object.Instantiate(original, _container.transform);
            clone.name = name;
            return clone;
        }

        // Puts a prefab into the current world's scene, so it can be spawned and found by name.
        internal static void AddToScene(GameObject prefab)
        {
            if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(prefab);
        }
    }

    public partial class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public void AddPiece(CustomPiece customPiece) => _pieces.Add(customPiece);

        internal void AddToWorld()
        {
            foreach (CustomPiece custom in _pieces)
            {
                GameObject prefab = custom.PiecePrefab;
                if (prefab == null) continue;
                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    if (custom.Config.Name != null) piece.m_name = custom.Config.Name;
                    if (custom.Config.Description != null) piece.m_description = custom.Config.Description;
                    if (custom.Config.Category != null) piece.m_category = custom.Config.Category;
                    var resources = new List<Piece.Requirement>();
                    foreach (var r in custom.Config.Requirements ?? new Configs.RequirementConfig[0])
                    {
                        Piece.Requirement req = r?.Resolve();
                        if (req != null) resources.Add(req);
                    }
                    piece.m_resources = resources.ToArray();
                }
                PrefabManager.AddToScene(prefab);
                PieceTable table = FindTable(custom.Config.PieceTable);
                if (table == null) { Logger.LogWarning("No piece table '" + custom.Config.PieceTable + "' for " + prefab.name + "."); continue; }
                if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            }
        }

        /// <summary>
        /// Only the piece table's own object name matches here, such as PieceTables.Hammer, while
        /// Jotunn also accepts the name of the tool item that holds the table.
        /// </summary>
        static PieceTable FindTable(string name)
        {
            if (ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && table.name == name) return table;
            }
            return null;
        }
    }

    public partial class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        readonly List<CustomItem> _items = new List<CustomItem>();

        public void AddItem(CustomItem customItem) => _items.Add(customItem);

        internal void AddToWorld()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (CustomItem custom in _items)
            {
                GameObject prefab = custom.ItemPrefab;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                if (custom.Config.Name != null) drop.m_itemData.m_shared.m_name = custom.Config.Name;
                if (custom.Config.Description != null) drop.m_itemData.m_shared.m_description = custom.Config.Description;
                drop.m_itemData.m_dropPrefab = prefab;
                if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
                PrefabManager.AddToScene(prefab);
                if (custom.Config.CraftingStation == null || db.m_recipes.Exists(r => r.m_item == drop)) continue;
                GameObject station = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(custom.Config.CraftingStation) : null;
                var resources = new List<Piece.Requirement>();
                foreach (var r in custom.Config.Requirements ?? new Configs.RequirementConfig[0])
                {
                    Piece.Requirement req = r?.Resolve();
                    if (req != null) resources.Add(req);
                }
                db.m_recipes.Add(new Recipe { m_item = drop, m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null, m_resources = resources.ToArray() });
            }
        }
    }

    public partial class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        // The one player of a world this game hosts is its admin.
        public bool PlayerIsAdmin => ZNet.instance != null && ZNet.instance.IsServer() && Player.m_localPlayer != null;
    }
}

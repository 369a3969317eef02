// Stand-in for Jotunn's piece, item and requirement configurations and their well-known names.
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public partial class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public partial class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        // The game's requirement for this item in the current world, or null when the item is unknown.
        internal Piece.Requirement Resolve()
        {
            // The item is looked up by name in the current ObjectDB only, and an unknown name
            // drops the requirement with a warning; Jotunn instead builds a placeholder
            // requirement that it resolves to the game's item later.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) { Logger.LogWarning("Requirement item '" + Item + "' not found."); return null; }
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }
}

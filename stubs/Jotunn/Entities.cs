// Stand-in for Jotunn's custom piece and item: a prefab with the configuration it registers under.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig;
        }
        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }
    }

    public partial class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            Config = itemConfig;
        }
        public GameObject ItemPrefab { get; }
        public ItemConfig Config { get; }
    }
}

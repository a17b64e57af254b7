// Small working replacement of the Jotunn library for the ChurchGlass mod: a new building piece
// cloned from a game piece.
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>The clone; null when the base prefab does not exist.</summary>
        public GameObject PiecePrefab { get; }
        /// <summary>Name of the piece table AddPiece puts it on, e.g. "Hammer".</summary>
        internal string PieceTable { get; }

        /// <summary>
        /// Clones the piece prefab named baseName as an inactive prefab called name and applies
        /// the config to it. Ingredients and station are looked up by name now; unknown ones are
        /// left out with a warning.
        /// </summary>
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (prefab == null) return;
            PiecePrefab = prefab;
            Piece piece = prefab.GetComponent<Piece>();

            PieceTable = pieceConfig.PieceTable;
            if (!string.IsNullOrEmpty(pieceConfig.Name)) piece.m_name = pieceConfig.Name;
            if (!string.IsNullOrEmpty(pieceConfig.Description)) piece.m_description = pieceConfig.Description;
            if (pieceConfig.Icon != null) piece.m_icon = pieceConfig.Icon;
            if (!string.IsNullOrWhiteSpace(pieceConfig.Category))
                piece.m_category = PieceManager.Instance.AddPieceCategory(pieceConfig.Category.Trim());
            if (!string.IsNullOrWhiteSpace(pieceConfig.CraftingStation))
                piece.m_craftingStation = CustomItem.Station(pieceConfig.CraftingStation, name);
            if (pieceConfig.Requirements.Count > 0)
                piece.m_resources = pieceConfig.Requirements.Select(r => r.GetRequirement()).Where(r => r != null).ToArray();
        }
    }
}

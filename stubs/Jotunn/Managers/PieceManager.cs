// Small working replacement of the Jotunn library for the ChurchGlass mod: adding custom pieces
// to the game's ZNetScene and to a tool's piece table, and custom build categories.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>();

        /// <summary>
        /// Adds the piece prefab to ZNetScene and to the piece table its config names (e.g.
        /// "Hammer"); done again for new game objects by PrefabManager.RaiseVanillaPrefabsAvailable.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            PrefabManager.Instance.Add(customPiece.PiecePrefab);
            _pieces.Add(customPiece);
            AddToTable(customPiece);
            return true;
        }

        /// <summary>
        /// The build category with this name: a new value after the game's own ones, the same for
        /// each call with the same name.
        /// </summary>
        internal Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!_categories.TryGetValue(name, out Piece.PieceCategory category))
            {
                int last = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Max();
                category = (Piece.PieceCategory)(last + 1 + _categories.Count);
                _categories[name] = category;
            }
            return category;
        }

        internal void RegisterAll()
        {
            foreach (CustomPiece piece in _pieces)
            {
                PrefabManager.AddToScene(piece.PiecePrefab);
                AddToTable(piece);
            }
        }

        private static void AddToTable(CustomPiece piece)
        {
            if (string.IsNullOrWhiteSpace(piece.PieceTable) || ObjectDB.instance == null) return;
            PieceTable table = GetPieceTable(piece.PieceTable.Trim());
            if (table == null)
            {
                Main.Log.LogWarning(piece.PiecePrefab.name + ": no piece table named '" + piece.PieceTable + "'.");
                return;
            }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }

        // The build pieces of the ObjectDB item with this name (the "Hammer" table is the
        // hammer's); null if there is none.
        private static PieceTable GetPieceTable(string name)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(name);
            return item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
        }
    }
}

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
        /// False for a piece without a prefab or one whose name is taken.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null)
            {
                Main.Log.LogWarning("AddPiece: the piece has no prefab.");
                return false;
            }
            if (_pieces.Contains(customPiece)) return true;
            if (!PrefabManager.Instance.Add(customPiece.PiecePrefab)) return false;
            _pieces.Add(customPiece);
            AddToTable(customPiece, true);
            return true;
        }

        /// <summary>
        /// The category with this name: a vanilla one by its enum name, else a new value after
        /// the game's own ones, the same for each call with the same name.
        /// </summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.GetNames(typeof(Piece.PieceCategory)).Contains(name))
                return (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), name);
            if (_categories.TryGetValue(name, out Piece.PieceCategory known)) return known;
            int last = Enum.GetNames(typeof(Piece.PieceCategory)).Where(n => n != "All")
                .Select(n => Convert.ToInt32(Enum.Parse(typeof(Piece.PieceCategory), n)))
                .DefaultIfEmpty(-1).Max();
            var category = (Piece.PieceCategory)(last + 1 + _categories.Count);
            _categories[name] = category;
            return category;
        }

        /// <summary>
        /// The piece table named so: the build pieces of the ObjectDB item with that name (the
        /// "Hammer" table is the hammer's), or a table whose own object has the name; null if none.
        /// </summary>
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table != null && (item.name == name || table.name == name)) return table;
            }
            return null;
        }

        internal void RegisterAll()
        {
            foreach (CustomPiece piece in _pieces)
            {
                PrefabManager.AddToScene(piece.PiecePrefab);
                AddToTable(piece, false);
            }
        }

        private void AddToTable(CustomPiece piece, bool warn)
        {
            if (string.IsNullOrWhiteSpace(piece.PieceTable) || ObjectDB.instance == null) return;
            PieceTable table = GetPieceTable(piece.PieceTable.Trim());
            if (table == null)
            {
                if (warn) Main.Log.LogWarning(piece.PiecePrefab.name + ": no piece table named '" + piece.PieceTable + "'.");
                return;
            }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }
    }
}

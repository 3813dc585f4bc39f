// Stand-in for the Jotunn modding library (not served here): its id, the Hammer's table name, custom
// build categories and the register of custom pieces. Placing pieces on tables is left to the
// plug-in, which does it itself.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        // The item whose build table this is.
        public const string Hammer = "Hammer";
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, string pieceTable, bool fixReference)
        {
            PiecePrefab = piecePrefab;
            PieceTable = pieceTable;
            FixReference = fixReference;
        }

        public GameObject PiecePrefab { get; }
        public string PieceTable { get; set; }
        public bool FixReference { get; }
        public string Category { get; set; }
        public Piece.UsageTagFlags? Usage { get; set; }
    }
}

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();
        private readonly Dictionary<string, CustomPiece> m_pieces = new Dictionary<string, CustomPiece>();

        // A new category gets the next id past the game's own; a name already added keeps its id.
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            Piece.PieceCategory category;
            if (!m_categories.TryGetValue(name, out category))
            {
                category = (Piece.PieceCategory)((int)Piece.PieceCategory.Max + 1 + m_categories.Count);
                m_categories.Add(name, category);
            }
            return category;
        }

        public Piece.PieceCategory? GetPieceCategory(string name)
        {
            Piece.PieceCategory category;
            return m_categories.TryGetValue(name, out category) ? category : (Piece.PieceCategory?)null;
        }

        // False for a piece whose name is already held.
        public bool AddPiece(CustomPiece customPiece)
        {
            string name = customPiece.PiecePrefab.name;
            if (m_pieces.ContainsKey(name)) return false;
            m_pieces.Add(name, customPiece);
            return true;
        }

        public CustomPiece GetPiece(string name)
        {
            CustomPiece piece;
            return m_pieces.TryGetValue(name, out piece) ? piece : null;
        }

        // The build table of the ObjectDB item of that name, or null.
        public PieceTable GetPieceTable(string name)
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop itemDrop = item != null ? item.GetComponent<ItemDrop>() : null;
            return itemDrop != null ? itemDrop.m_itemData.m_shared.m_buildPieces : null;
        }
    }
}

// Stand-in for Jotunn's PieceManager: custom piece categories (values past the game's own) and the
// pieces other mods add. Main's patches show the categories as tags of the build menu's usage list.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private readonly List<string> _categories = new List<string>();
        private readonly Dictionary<string, CustomPiece> _pieces = new Dictionary<string, CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>The custom categories' names, in the order of their values.</summary>
        internal IReadOnlyList<string> Categories
        {
            get { return _categories; }
        }

        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!_categories.Contains(name))
            {
                _categories.Add(name);
            }
            return CategoryAt(_categories.IndexOf(name));
        }

        public void AddPiece(CustomPiece customPiece)
        {
            _pieces[customPiece.PiecePrefab.name] = customPiece;
        }

        public CustomPiece GetPiece(string pieceName)
        {
            return _pieces.TryGetValue(pieceName, out CustomPiece piece) ? piece : null;
        }

        internal static Piece.PieceCategory CategoryAt(int index)
        {
            int first = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<object>().Max(value => Convert.ToInt32(value)) + 1;
            return (Piece.PieceCategory)(first + index);
        }
    }
}

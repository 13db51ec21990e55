// Stand-in for the game's favourites list of the build menu (FavoritePieceList): favourite pieces by
// prefab name, each with a set of the player's own tags (tag id = index into m_tags).
using System.Collections.Generic;

/// <summary>
/// Tag ids are plain positions in m_tags, and GetTags hands out a favourite's own tag set, so
/// callers edit it in place.
/// </summary>
public class FavoritePieceList : IPieceList
{
    private const int MaxTagNameLength = 24;

    public List<string> m_tags = new List<string>();
    public Dictionary<string, HashSet<int>> m_favoriteBuildPieces = new Dictionary<string, HashSet<int>>();

    public bool ShowTags => true;

    public int TagCount => m_tags.Count;

    public int GetTagId(int index)
    {
        return index;
    }

    public string GetTagDisplayName(int index)
    {
        return m_tags[index];
    }

    public void UpdateAvailableTags(PieceTable pieceTable)
    {
    }

    public static bool ValidateTagName(string name)
    {
        return !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= MaxTagNameLength;
    }

    public void AddTag(string name)
    {
        m_tags.Add(name.Trim());
    }

    public bool IsFavorite(Piece piece)
    {
        return piece != null && IsFavorite(piece.gameObject.name);
    }

    public bool IsFavorite(string pieceName)
    {
        return m_favoriteBuildPieces.ContainsKey(pieceName);
    }

    public HashSet<int> GetTags(string pieceName)
    {
        return m_favoriteBuildPieces.TryGetValue(pieceName, out HashSet<int> tags) ? tags : new HashSet<int>();
    }

    public void AddFavorite(string pieceName)
    {
        m_favoriteBuildPieces[pieceName] = new HashSet<int>();
    }

    public void RemoveFavorite(string pieceName)
    {
        m_favoriteBuildPieces.Remove(pieceName);
    }

    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (Piece piece in pieceTable.m_availablePieces)
        {
            if (IsFavorite(piece) && (tagId < 0 || GetTags(piece.gameObject.name).Contains(tagId)))
            {
                resultOut.Add(piece);
            }
        }
    }
}

// Stand-in for the game's "recent" build menu list (RecentPieceList): the last selected pieces,
// newest first, without tags.
using System.Collections.Generic;

/// <summary>
/// Keeps at most 16 names, newest first; names without an available piece are skipped in results
/// but kept.
/// </summary>
public class RecentPieceList : IPieceList
{
    private const int MaxPieces = 16;
    private readonly List<string> m_recentPieces = new List<string>();

    public bool ShowTags => false;

    public int TagCount => 0;

    public int GetTagId(int index)
    {
        return -1;
    }

    public string GetTagDisplayName(int index)
    {
        return "";
    }

    public void UpdateAvailableTags(PieceTable pieceTable)
    {
    }

    public void Add(Piece piece)
    {
        m_recentPieces.Remove(piece.gameObject.name);
        m_recentPieces.Insert(0, piece.gameObject.name);
        if (m_recentPieces.Count > MaxPieces)
        {
            m_recentPieces.RemoveAt(MaxPieces);
        }
    }

    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (string name in m_recentPieces)
        {
            Piece piece = pieceTable.m_availablePieces.Find(available => available != null && available.gameObject.name == name);
            if (piece != null)
            {
                resultOut.Add(piece);
            }
        }
    }
}

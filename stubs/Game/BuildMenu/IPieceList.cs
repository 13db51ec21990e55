// Stand-in for the game's build menu piece lists (IPieceList): one per tab, each with its own tags.
// Tag id -1 means every piece of the list.
using System.Collections.Generic;

public interface IPieceList
{
    bool ShowTags { get; }
    int TagCount { get; }
    int GetTagId(int index);
    string GetTagDisplayName(int index);
    void UpdateAvailableTags(PieceTable pieceTable);
    void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut);
}

// Stand-in for the game's build menu (BuildUi): favouriting pieces and the favourites' tags.
using System.Runtime.CompilerServices;

public partial class BuildUi
{
    // Toggles the piece as a favourite; a new favourite gets the tag dropdown when tags exist.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FavoritePiece(Piece piece)
    {
        string name = piece.gameObject.name;
        if (m_favoritePieceList.IsFavorite(name))
        {
            m_favoritePieceList.RemoveFavorite(name);
            OnFavoritePieceRemoved(name);
            return;
        }
        m_favoritePieceList.AddFavorite(name);
        OnFavoritePieceAdded(name);
        if (m_favoritePieceList.TagCount > 0)
        {
            m_favoritesDropdown.Open(this, piece);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFavoritePieceAdded(string pieceName)
    {
        RefreshFavoriteButtons(pieceName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFavoritePieceRemoved(string pieceName)
    {
        RefreshFavoriteButtons(pieceName);
    }

    private void RefreshFavoriteButtons(string pieceName)
    {
        foreach (BuildUiPieceButton button in m_pieceButtons)
        {
            if (button.Piece != null && button.Piece.gameObject.name == pieceName)
            {
                button.RefreshFavorite();
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFavoriteTagsChanged()
    {
        if (gameObject.activeSelf && m_pieceLists[m_currentPieceList] == m_favoritePieceList)
        {
            SelectPieceList(m_currentPieceList, true);
        }
    }

    // Focus goes back to the piece whose tags were edited.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFavoritesDropdownClosed(Piece piece)
    {
        if (gameObject.activeSelf)
        {
            UpdatePieceSelection(piece);
        }
    }
}

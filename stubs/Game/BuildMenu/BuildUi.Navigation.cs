// Stand-in for the game's build menu (BuildUi): keyboard/gamepad navigation and selection.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class BuildUi
{
    // With a gamepad the focused piece button is the hovered piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NavigationUpdate()
    {
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        BuildUiPieceButton button = selected != null ? selected.GetComponent<BuildUiPieceButton>() : null;
        if (ZInput.IsGamepadActive() && button != null && Hud.instance != null)
        {
            Hud.instance.m_hoveredPiece = button.Piece;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfigureButtonNavigation()
    {
        GridNavigationUtility.ConfigureExplicitNavigation(m_tagListScrollContent, GetTagListEdgeNavigation());
        m_specialPieceButton.GetComponent<Button>().navigation = GetSpecialButtonNavigation();
        GridNavigationUtility.ConfigureExplicitNavigation(m_pieceButtonsContainer, GetPieceListEdgeNavigation());
    }

    public Navigation GetTagListEdgeNavigation()
    {
        return new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = SelectableOf(GetFirstPieceButton()) };
    }

    public Navigation GetSpecialButtonNavigation()
    {
        return new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = CurrentTagSelectable(), selectOnDown = SelectableOf(GetFirstPieceButton()) };
    }

    public Navigation GetPieceListEdgeNavigation()
    {
        Selectable special = m_specialPieceButton.activeSelf ? SelectableOf(m_specialPieceButton) : null;
        return new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = CurrentTagSelectable(), selectOnUp = special };
    }

    private Selectable CurrentTagSelectable()
    {
        if (!m_tagListContainer.gameObject.activeSelf)
        {
            return null;
        }
        BuildUiTagButton current = m_tagButtons.Find(button => button.m_tagId == m_currentTagId);
        return SelectableOf((current != null ? current : m_showAllTagsButton).gameObject);
    }

    private static Selectable SelectableOf(GameObject gameObject)
    {
        return gameObject != null ? gameObject.GetComponent<Selectable>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetFirstPieceButton()
    {
        BuildUiPieceButton first = m_pieceButtons.Find(button => button.gameObject.activeSelf);
        return first != null ? first.gameObject : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectFirstPiece()
    {
        GameObject first = GetFirstPieceButton();
        if (first != null)
        {
            EventSystem.current.SetSelectedGameObject(first);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectFirstAvailableButton()
    {
        if (m_tagListContainer.gameObject.activeSelf)
        {
            m_showAllTagsButton.GetComponent<Selectable>().Select();
        }
        else
        {
            SelectFirstPiece();
        }
    }

    // Focuses the button of the given piece, else the first available one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePieceSelection(Piece selectedPiece)
    {
        BuildUiPieceButton match = selectedPiece == null ? null : m_pieceButtons.Find(button => button.gameObject.activeSelf && button.Piece == selectedPiece);
        if (match != null)
        {
            EventSystem.current.SetSelectedGameObject(match.gameObject);
        }
        else
        {
            SelectFirstAvailableButton();
        }
    }
}

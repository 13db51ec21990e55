// Stand-in for small parts of the game's UI used by the build menu: UIInputHandler (right click),
// FavoritesDropdown (picking a new favourite's tags), TabHandler (tab keys) and
// GridNavigationUtility (explicit navigation of a grid or list of buttons).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onRightClick;
}

public class FavoritesDropdown : MonoBehaviour
{
    private Piece m_piece;
    private BuildUi m_buildUi;

    public void Open(BuildUi ui, Piece piece)
    {
        m_buildUi = ui;
        m_piece = piece;
        gameObject.SetActive(true);
    }

    public bool IsOpen()
    {
        return gameObject.activeSelf;
    }

    public void SetTag(int tagId, bool on)
    {
        HashSet<int> tags = m_buildUi.m_favoritePieceList.GetTags(m_piece.gameObject.name);
        if (on)
        {
            tags.Add(tagId);
        }
        else
        {
            tags.Remove(tagId);
        }
    }

    public void Close()
    {
        if (IsOpen())
        {
            gameObject.SetActive(false);
            m_buildUi.OnFavoritesDropdownClosed(m_piece);
        }
    }
}

// The game's TabLeft/TabRight buttons click the previous/next tab.
public class TabHandler : MonoBehaviour
{
    public List<Button> m_tabs = new List<Button>();
    public int m_selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        int step = ZInput.GetButtonDown("TabLeft") ? -1 : ZInput.GetButtonDown("TabRight") ? 1 : 0;
        if (step != 0 && m_tabs.Count > 0)
        {
            m_tabs[(m_selected + step + m_tabs.Count) % m_tabs.Count].onClick.Invoke();
        }
    }
}

public static class GridNavigationUtility
{
    // Links the container's active selectable children in rows (the GridLayoutGroup's fixed column
    // count, else one column); the edges lead to the given navigation's targets.
    public static void ConfigureExplicitNavigation(RectTransform container, Navigation edges)
    {
        List<Selectable> items = new List<Selectable>();
        foreach (Transform child in container)
        {
            Selectable selectable = child.gameObject.activeSelf ? child.GetComponent<Selectable>() : null;
            if (selectable != null)
            {
                items.Add(selectable);
            }
        }
        GridLayoutGroup grid = container.GetComponent<GridLayoutGroup>();
        int columns = grid != null && grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount ? Math.Max(1, grid.constraintCount) : 1;
        for (int i = 0; i < items.Count; i++)
        {
            int column = i % columns;
            items[i].navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = column > 0 ? items[i - 1] : edges.selectOnLeft,
                selectOnRight = column < columns - 1 && i + 1 < items.Count ? items[i + 1] : edges.selectOnRight,
                selectOnUp = i >= columns ? items[i - columns] : edges.selectOnUp,
                selectOnDown = i + columns < items.Count ? items[i + columns] : edges.selectOnDown,
            };
        }
    }
}

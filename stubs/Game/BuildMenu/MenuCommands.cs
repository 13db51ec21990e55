// Stand-in for the player's hands on the game's build menu: the script's `menu ...` commands, which
// click, hover, type and drag as the mouse would, and `menu show`, which prints what the menu shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static System.FormattableString;

/// <summary>
/// The commands call UI handlers and listeners directly instead of raycasting from a pointer, so a
/// button covered by another or scrolled outside a mask still counts as reachable whenever it and
/// every parent above it are active, where a real mouse in Unity could not reach it.
/// </summary>
public static class MenuCommands
{
    private static readonly string[] TabKeys = { "ByUsage", "ByMaterial", "Favorites", "Recent" };

    public static void Register(BuildUi ui)
    {
        GameHost.Commands["menu"] = (args, output) => Run(ui, args, output);
    }

    private static void Run(BuildUi ui, string[] args, TextWriter output)
    {
        string verb = args.Length > 0 ? args[0] : "";
        string rest = string.Join(" ", args.Skip(1));
        if (verb == "show")
        {
            Show(ui, output);
            return;
        }
        string error = !ui.gameObject.activeSelf && verb != "open" && verb != "close" ? "the menu is closed" : verb switch
        {
            "open" => Done(ui.OpenBuildMenu),
            "close" => Done(ui.CloseBuildMenu),
            "tab" => Tab(ui, rest),
            "tag" => Click(TagButton(ui, rest)?.gameObject, "tag " + rest),
            "search" => Done(() => ui.SearchField.text = rest),
            "hover" => Hover(PieceButton(ui, rest, null), rest),
            "select" => Click(PieceButton(ui, rest, null)?.gameObject, "piece " + rest),
            // `click section TITLE` looks only at the piece area's headers.
            "click" => Click(rest.StartsWith("section ", StringComparison.OrdinalIgnoreCase)
                ? ButtonWithText(ui.m_pieceScrollRect.content, rest.Substring(8)) : ButtonWithText(ui.transform, rest), "button " + rest),
            "favorite" => Favorite(ui, args.Skip(1).ToArray()),
            "newtag" => NewTag(ui, rest),
            "drag" => Drag(ui, rest),
            "dragtag" => DragTag(ui, rest),
            "righttag" => RightTag(ui, rest, output),
            _ => "unknown command: menu " + string.Join(" ", args),
        };
        if (error != null)
        {
            output.WriteLine("menu: " + error);
        }
    }

    private static string Tab(BuildUi ui, string name)
    {
        for (int i = 0; i < TabKeys.Length; i++)
        {
            if (Same(name, TabKeys[i]) || Same(name, TextOf(ui.m_tabHandler.m_tabs[i].gameObject)))
            {
                return Click(ui.m_tabHandler.m_tabs[i].gameObject, "tab " + name);
            }
        }
        return "no tab " + name;
    }

    private static string Done(Action action)
    {
        action();
        return null;
    }

    private static string Hover(BuildUiPieceButton button, string name)
    {
        if (button == null)
        {
            return "no piece button " + name;
        }
        // Only the enter event is sent, while Unity's input module would also send OnPointerExit
        // to the object hovered before, so an earlier hover is never ended by this command.
        button.OnPointerEnter(Pointer(button.gameObject));
        return null;
    }

    private static string Click(GameObject target, string what)
    {
        Button button = target != null ? target.GetComponent<Button>() : null;
        if (button == null)
        {
            return "no " + what;
        }
        // Invoking onClick runs the listeners even when the Button is not interactable, whereas
        // Unity's Button ignores a real pointer click on a non-interactable button.
        button.onClick.Invoke();
        return null;
    }

    // `favorite PIECE` toggles the favourite; `favorite PIECE TAG...` makes it a favourite with
    // exactly those tags, picked in the favourites dropdown.
    private static string Favorite(BuildUi ui, string[] args)
    {
        for (int count = args.Length; count > 0; count--)
        {
            string name = string.Join(" ", args.Take(count));
            Piece piece = ui.m_currentBuildTool != null ? ui.m_currentBuildTool.m_availablePieces.Find(available => available != null && Names(available, name)) : null;
            if (piece == null)
            {
                continue;
            }
            List<int> tags = new List<int>();
            foreach (string tag in args.Skip(count))
            {
                int id = ui.m_favoritePieceList.m_tags.FindIndex(existing => Same(existing, tag));
                if (id < 0)
                {
                    return "no favourite tag " + tag;
                }
                tags.Add(id);
            }
            FavoritesDropdown dropdown = ui.m_favoritesDropdown;
            if (tags.Count == 0 || !ui.m_favoritePieceList.IsFavorite(piece))
            {
                ui.FavoritePiece(piece);
            }
            if (tags.Count > 0)
            {
                if (!dropdown.IsOpen())
                {
                    dropdown.Open(ui, piece);
                }
                for (int id = 0; id < ui.m_favoritePieceList.TagCount; id++)
                {
                    dropdown.SetTag(id, tags.Contains(id));
                }
            }
            dropdown.Close();
            return null;
        }
        return "no piece " + string.Join(" ", args);
    }

    private static string NewTag(BuildUi ui, string name)
    {
        if (!FavoritePieceList.ValidateTagName(name))
        {
            return "bad tag name " + name;
        }
        ui.m_favoritePieceList.AddTag(name);
        ui.OnFavoriteTagsChanged();
        return null;
    }

    // `drag PIECE onto PIECE` or `drag PIECE onto section TITLE`.
    private static string Drag(BuildUi ui, string text)
    {
        string[] parts = Regex.Split(text, @"\s+onto\s+");
        BuildUiPieceButton source = parts.Length == 2 ? PieceButton(ui, parts[0], null) : null;
        if (source == null)
        {
            return "no piece button to drag: " + text;
        }
        Match section = Regex.Match(parts[1], @"^section\s+(.+)$");
        GameObject target = section.Success
            ? ButtonWithText(ui.m_pieceScrollRect.content, section.Groups[1].Value)
            : PieceButton(ui, parts[1], source)?.gameObject;
        return target == null ? "no drop target " + parts[1] : DeliverDrag(source.gameObject, target);
    }

    private static string DragTag(BuildUi ui, string text)
    {
        string[] parts = Regex.Split(text, @"\s+onto\s+");
        BuildUiTagButton source = parts.Length == 2 ? TagButton(ui, parts[0]) : null;
        BuildUiTagButton target = parts.Length == 2 ? TagButton(ui, parts[1]) : null;
        return source == null || target == null ? "no tag buttons for " + text : DeliverDrag(source.gameObject, target.gameObject);
    }

    // The drag events go to the nearest object (the dragged one or a parent) that handles them.
    private static string DeliverDrag(GameObject dragged, GameObject target)
    {
        Transform holder = dragged.transform;
        while (holder != null && !holder.GetComponents<Component>().OfType<IBeginDragHandler>().Any())
        {
            holder = holder.parent;
        }
        if (holder == null)
        {
            return "nothing handles dragging " + dragged.name;
        }
        PointerEventData data = Pointer(target);
        Component[] handlers = holder.GetComponents<Component>();
        // Unity's input module sends OnBeginDrag only after the pointer has moved past the event
        // system's drag threshold, and on release it sends OnDrop to the object under the pointer;
        // here all four events reach the one holder at once and no IDropHandler is called.
        foreach (IInitializePotentialDragHandler handler in handlers.OfType<IInitializePotentialDragHandler>())
        {
            handler.OnInitializePotentialDrag(data);
        }
        foreach (IBeginDragHandler handler in handlers.OfType<IBeginDragHandler>())
        {
            handler.OnBeginDrag(data);
        }
        foreach (IDragHandler handler in handlers.OfType<IDragHandler>())
        {
            handler.OnDrag(data);
        }
        foreach (IEndDragHandler handler in handlers.OfType<IEndDragHandler>())
        {
            handler.OnEndDrag(data);
        }
        return null;
    }

    // Hovers the tag button, holds the right mouse button for one frame, then right-clicks it
    // (when the menu is still open).
    private static string RightTag(BuildUi ui, string name, TextWriter output)
    {
        BuildUiTagButton button = TagButton(ui, name);
        if (button == null)
        {
            return "no tag " + name;
        }
        button.OnPointerEnter(Pointer(button.gameObject));
        GameHost.Commands["press"](new[] { "Mouse1" }, output);
        UIInputHandler input = button.GetComponent<UIInputHandler>();
        if (ui.gameObject.activeSelf && button.gameObject.activeInHierarchy)
        {
            input.m_onRightClick?.Invoke(input);
        }
        return null;
    }

    private static PointerEventData Pointer(GameObject target)
    {
        EventSystem.current.pointerOver = target;
        // Unity's PointerEventData.position is in screen pixels, and the transform's world
        // position equals it only on a screen-space overlay canvas.
        return new PointerEventData(EventSystem.current)
        {
            button = PointerEventData.InputButton.Left,
            position = target.transform.position,
            pointerCurrentRaycast = new RaycastResult { gameObject = target },
        };
    }

    private static BuildUiTagButton TagButton(BuildUi ui, string name)
    {
        if (!ui.m_tagListContainer.gameObject.activeInHierarchy)
        {
            return null;
        }
        if (Same(name, "all"))
        {
            return ui.m_showAllTagsButton;
        }
        return Active(ui.m_tagListScrollContent).Select(t => t.GetComponent<BuildUiTagButton>())
            .FirstOrDefault(button => button != null && Same(name, Localization.instance.Localize(button.m_displayName)));
    }

    // The first shown button of that piece (prefab or localized name), other than `except`.
    private static BuildUiPieceButton PieceButton(BuildUi ui, string name, BuildUiPieceButton except)
    {
        return Active(ui.transform).Select(t => t.GetComponent<BuildUiPieceButton>())
            .FirstOrDefault(button => button != null && button != except && button.Piece != null && Names(button.Piece, name));
    }

    private static bool Names(Piece piece, string name)
    {
        return Same(name, piece.gameObject.name) || Same(name, Localization.instance.Localize(piece.m_name));
    }

    // The first active Button whose text (its own or a child's) starts with the given text, else
    // one without text of that name.
    private static GameObject ButtonWithText(Transform root, string text)
    {
        List<GameObject> buttons = Active(root).Select(t => t.gameObject).Where(o => o.GetComponent<Button>() != null && text.Length > 0).ToList();
        return buttons.FirstOrDefault(o => TextOf(o).StartsWith(text, StringComparison.OrdinalIgnoreCase))
            ?? buttons.FirstOrDefault(o => TextOf(o).Length == 0 && Same(text, o.name));
    }

    // The object's own text or its first active child's, without rich text tags.
    private static string TextOf(GameObject gameObject)
    {
        TMP_Text own = gameObject.GetComponent<TMP_Text>();
        TMP_Text text = own != null ? own : Active(gameObject.transform).Select(t => t.GetComponent<TMP_Text>()).FirstOrDefault(t => t != null);
        return text == null ? "" : Regex.Replace(Regex.Replace(text.text, "<[^>]*>", ""), @"\s+", " ").Trim();
    }

    private static bool Same(string a, string b)
    {
        return string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);
    }

    // Every active object under root (not root itself), depth first in sibling order.
    private static IEnumerable<Transform> Active(Transform root)
    {
        foreach (Transform child in root)
        {
            if (!child.gameObject.activeSelf)
            {
                continue;
            }
            yield return child;
            foreach (Transform below in Active(child))
            {
                yield return below;
            }
        }
    }

    private static void Show(BuildUi ui, TextWriter output)
    {
        if (!ui.gameObject.activeSelf)
        {
            output.WriteLine("menu: closed");
            return;
        }
        List<string> tabs = ui.m_tabHandler.m_tabs.Select((tab, i) => (i == ui.m_currentPieceList ? "*" : "") + TextOf(tab.gameObject)).ToList();
        output.WriteLine("menu tabs: " + string.Join(" | ", tabs));
        if (ui.m_tagListContainer.gameObject.activeSelf)
        {
            output.WriteLine("menu tags:");
            ShowArea(ui, ui.m_tagListScrollContent, 1, output);
        }
        // Buttons without text inside the search field by name.
        string searchButtons = string.Concat(Active(ui.SearchField.transform).Where(t => t.GetComponent<Button>() != null).Select(t => " [" + t.name + "]"));
        output.WriteLine("menu search: \"" + ui.SearchField.text + "\"" + searchButtons);
        output.WriteLine("menu pieces:");
        ShowArea(ui, ui.m_pieceScrollRect.content, 1, output);
        IEnumerable<Transform> grids = new[] { ui.m_pieceScrollRect.content }.Concat(Active(ui.m_pieceScrollRect.content));
        List<string> cells = grids.Select(t => t.GetComponent<GridLayoutGroup>()).Where(grid => grid != null)
            .Select(grid => Invariant($"{grid.cellSize.x:0.#}x{grid.cellSize.y:0.#}")).Distinct().ToList();
        output.WriteLine("menu cells: " + string.Join(" ", cells));
        HashSet<Transform> shown = new HashSet<Transform> { ui.m_tabHandler.m_tabs[0].transform.parent, ui.m_tagListContainer, ui.m_pieceScrollRect.content };
        List<string> controls = Active(ui.transform)
            .Where(t => t.GetComponent<Button>() != null && TextOf(t.gameObject).Length > 0 && !Under(t, shown))
            .Select(t => "[" + TextOf(t.gameObject) + "]").ToList();
        if (controls.Count > 0)
        {
            output.WriteLine("menu controls: " + string.Join(" ", controls));
        }
    }

    private static bool Under(Transform transform, HashSet<Transform> roots)
    {
        for (Transform parent = transform.parent; parent != null; parent = parent.parent)
        {
            if (roots.Contains(parent))
            {
                return true;
            }
        }
        return false;
    }

    // Texts as they are, buttons with text in brackets (* = the current tag), piece buttons by
    // name ((fav) = favourite marker shown), consecutive pieces on one line; indented by depth.
    private static void ShowArea(BuildUi ui, Transform parent, int depth, TextWriter output)
    {
        string indent = new string(' ', depth * 2);
        List<string> pieces = new List<string>();
        foreach (Transform child in parent.Cast<Transform>().Where(child => child.gameObject.activeSelf))
        {
            BuildUiPieceButton piece = child.GetComponent<BuildUiPieceButton>();
            if (piece != null)
            {
                pieces.Add(Localization.instance.Localize(piece.Piece.m_name) + (piece.m_favoriteMarker.activeSelf ? " (fav)" : ""));
                continue;
            }
            WritePieces(pieces, indent, output);
            BuildUiTagButton tag = child.GetComponent<BuildUiTagButton>();
            string text = TextOf(child.gameObject);
            if (child.GetComponent<Button>() != null && text.Length > 0)
            {
                output.WriteLine(indent + (tag != null && tag.m_tagId == ui.m_currentTagId ? "*[" : "[") + text + "]");
            }
            else if (child.GetComponent<TMP_Text>() == null)
            {
                ShowArea(ui, child, depth + 1, output);
            }
            else if (text.Length > 0)
            {
                output.WriteLine(indent + text);
            }
        }
        WritePieces(pieces, indent, output);
    }

    private static void WritePieces(List<string> pieces, string indent, TextWriter output)
    {
        if (pieces.Count > 0)
        {
            output.WriteLine(indent + string.Join(", ", pieces));
            pieces.Clear();
        }
    }
}

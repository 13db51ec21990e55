// Stand-in for the game's build menu (BuildUi): its hierarchy, as the Hud's prefab holds it.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class BuildUi
{
    // Tab titles in m_pieceLists order, with their English words.
    private static readonly string[] TabTokens = { "$buildmenu_byusage", "$buildmenu_bymaterial", "$buildmenu_favorites", "$buildmenu_recent" };
    private static readonly string[] TabWords = { "By usage", "By material", "Favorites", "Recent" };

    // Builds the (closed) menu under the parent; its Awake runs once every field is set.
    public static BuildUi Create(Transform parent)
    {
        AddWords();
        GameObject root = new GameObject("BuildUi", typeof(RectTransform));
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        RectTransform prefabs = Rect("Prefabs", root.transform);
        prefabs.gameObject.SetActive(false);
        RectTransform bar = Rect("bar", root.transform, typeof(Image));
        bar.sizeDelta = new Vector2(900f, 500f);

        TabHandler tabs = root.AddComponent<TabHandler>();
        RectTransform tabBar = Rect("Tabs", bar, typeof(HorizontalLayoutGroup));
        foreach (string token in TabTokens)
        {
            RectTransform tab = Rect("Tab", tabBar, typeof(Image), typeof(Button));
            Label(tab, token);
            tabs.m_tabs.Add(tab.GetComponent<Button>());
        }

        RectTransform search = Rect("Search", bar, typeof(Image));
        TMP_InputField field = search.gameObject.AddComponent<TMP_InputField>();
        field.textViewport = Rect("Text Area", search);

        RectTransform tagList = Rect("TagList", bar, typeof(ScrollRect));
        RectTransform tagContent = Rect("Content", Rect("Viewport", tagList, typeof(Image)), typeof(VerticalLayoutGroup));
        ScrollRect tagScroll = tagList.GetComponent<ScrollRect>();
        tagScroll.content = tagContent;
        GameObject tagButton = TagButton(prefabs);
        BuildUiTagButton showAll = TagButton(tagContent).GetComponent<BuildUiTagButton>();
        RectTransform separator = Rect("Separator", tagContent, typeof(Image));
        separator.sizeDelta = new Vector2(0f, 2f);
        separator.gameObject.SetActive(false);

        RectTransform pieceList = Rect("PieceList", bar, typeof(ScrollRect));
        RectTransform container = Rect("PieceButtons", Rect("Viewport", pieceList, typeof(Image)), typeof(GridLayoutGroup));
        GridLayoutGroup grid = container.GetComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(64f, 64f);
        grid.spacing = new Vector2(4f, 4f);
        grid.padding = new RectOffset(6, 6, 6, 6);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 10;
        ScrollRect pieceScroll = pieceList.GetComponent<ScrollRect>();
        pieceScroll.content = container;
        GameObject pieceButton = PieceButton(prefabs);
        GameObject special = Instantiate(pieceButton, bar);
        special.name = "SpecialPieceButton";
        special.SetActive(false);

        FavoritesDropdown dropdown = Rect("FavoritesDropdown", bar).gameObject.AddComponent<FavoritesDropdown>();
        dropdown.gameObject.SetActive(false);

        BuildUi ui = root.AddComponent<BuildUi>();
        ui.m_tabHandler = tabs;
        ui.m_searchField = field;
        ui.m_tagListContainer = tagList;
        ui.m_tagListScrollRect = tagScroll;
        ui.m_tagListScrollContent = tagContent;
        ui.m_tagButtonPrefab = tagButton;
        ui.m_showAllTagsButton = showAll;
        ui.m_materialSeparator = separator.gameObject;
        ui.m_pieceScrollRect = pieceScroll;
        ui.m_pieceButtonsContainer = container;
        ui.m_pieceButtonPrefab = pieceButton;
        ui.m_specialPieceButton = special;
        ui.m_favoritesDropdown = dropdown;
        MenuCommands.Register(ui);
        root.SetActive(true);
        root.SetActive(false);
        return ui;
    }

    private static void AddWords()
    {
        Localization.instance.AddWord("buildmenu_all", "All");
        for (int i = 0; i < TabTokens.Length; i++)
        {
            Localization.instance.AddWord(TabTokens[i].Substring(1), TabWords[i]);
        }
        ByUsagePieceList usage = new ByUsagePieceList();
        for (int i = 0; i < usage.m_usageTags.Length; i++)
        {
            Localization.instance.AddWord(usage.m_usageTagDisplayNames[i].Substring(1), ByUsagePieceList.EnglishNames[i]);
        }
    }

    private static GameObject TagButton(Transform parent)
    {
        RectTransform rect = Rect("TagButton", parent, typeof(Image), typeof(Button), typeof(UIInputHandler));
        BuildUiTagButton button = rect.gameObject.AddComponent<BuildUiTagButton>();
        button.m_textMeshes = new[] { Label(rect, "") };
        return rect.gameObject;
    }

    private static GameObject PieceButton(Transform parent)
    {
        RectTransform rect = Rect("PieceButton", parent, typeof(Image), typeof(Button));
        BuildUiPieceButton button = rect.gameObject.AddComponent<BuildUiPieceButton>();
        button.m_icon = Rect("Icon", rect, typeof(Image)).GetComponent<Image>();
        button.m_favoriteMarker = Rect("Favorite", rect, typeof(Image)).gameObject;
        return rect.gameObject;
    }

    private static RectTransform Rect(string name, Transform parent, params Type[] components)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        gameObject.transform.SetParent(parent, false);
        foreach (Type component in components)
        {
            gameObject.AddComponent(component);
        }
        return (RectTransform)gameObject.transform;
    }

    private static TextMeshProUGUI Label(Transform parent, string token)
    {
        TextMeshProUGUI text = Rect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
        text.text = Localization.instance.Localize(token);
        return text;
    }
}

// Stand-in for the game's build menu (BuildUi): tabs of piece lists, a tag list per list, a grid of
// pooled piece buttons for the selected tag, a search field and favourites.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class BuildUi : MonoBehaviour
{
    public RectTransform m_pieceButtonsContainer;
    public ScrollRect m_pieceScrollRect;
    public GameObject m_pieceButtonPrefab;
    public RectTransform m_tagListContainer;
    public RectTransform m_tagListScrollContent;
    public ScrollRect m_tagListScrollRect;
    public BuildUiTagButton m_showAllTagsButton;
    public GameObject m_tagButtonPrefab;
    public GameObject m_specialPieceButton;
    public GameObject m_materialSeparator;
    public FavoritesDropdown m_favoritesDropdown;
    public TabHandler m_tabHandler;
    [SerializeField]
    private TMP_InputField m_searchField;

    public List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    public List<BuildUiPieceButton> m_pieceButtonPool = new List<BuildUiPieceButton>();
    public List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();
    private readonly List<BuildUiTagButton> m_tagButtonPool = new List<BuildUiTagButton>();
    private readonly List<Piece> m_pieces = new List<Piece>();

    public IPieceList[] m_pieceLists;
    public FavoritePieceList m_favoritePieceList;
    public RecentPieceList m_recentPieceList;
    public int m_currentPieceList;
    public int m_currentTagId = -1;
    public PieceTable m_currentBuildTool;
    public BuildUiTagButton m_currentHoveredTagButton;

    internal TMP_InputField SearchField => m_searchField;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_favoritePieceList = new FavoritePieceList();
        m_recentPieceList = new RecentPieceList();
        m_pieceLists = new IPieceList[] { new ByUsagePieceList(), new ByMaterialPieceList(), m_favoritePieceList, m_recentPieceList };
        m_searchField.onValueChanged.AddListener(_ => UpdateSearch());
        m_showAllTagsButton.Setup(this, -1, "$buildmenu_all", false);
        for (int i = 0; i < m_tabHandler.m_tabs.Count; i++)
        {
            int index = i;
            m_tabHandler.m_tabs[i].onClick.AddListener(() => SelectPieceList(index, false));
        }
    }

    private void Update()
    {
        NavigationUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu()
    {
        Player player = Player.m_localPlayer;
        m_currentBuildTool = player != null ? player.m_buildPieces : null;
        gameObject.SetActive(true);
        foreach (IPieceList list in m_pieceLists)
        {
            list.UpdateAvailableTags(m_currentBuildTool);
        }
        Piece special = SpecialPiece();
        m_specialPieceButton.SetActive(special != null);
        if (special != null)
        {
            m_specialPieceButton.GetComponent<BuildUiPieceButton>().Setup(special, this);
        }
        SelectPieceList(m_currentPieceList, true);
        UpdatePieceSelection(player != null ? player.GetSelectedPiece() : null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseBuildMenu()
    {
        m_favoritesDropdown.Close();
        gameObject.SetActive(false);
        m_currentHoveredTagButton = null;
        if (Hud.instance != null)
        {
            Hud.instance.m_hoveredPiece = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectPieceList(int index, bool forceUpdate)
    {
        if (index == m_currentPieceList && !forceUpdate)
        {
            return;
        }
        if (index != m_currentPieceList)
        {
            m_currentTagId = -1;
        }
        m_currentPieceList = index;
        m_tabHandler.m_selected = index;
        IPieceList list = m_pieceLists[index];
        list.UpdateAvailableTags(m_currentBuildTool);
        bool known = false;
        for (int i = 0; i < list.TagCount; i++)
        {
            known |= list.GetTagId(i) == m_currentTagId;
        }
        if (!known || !list.ShowTags)
        {
            m_currentTagId = -1;
        }
        UpdateTagButtons();
        UpdatePieceButtons();
    }

    public void SelectTag(int tagId)
    {
        m_currentTagId = tagId;
        UpdateTagButtons();
        UpdatePieceButtons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTagButtons()
    {
        foreach (BuildUiTagButton button in m_tagButtons)
        {
            button.gameObject.SetActive(false);
            m_tagButtonPool.Add(button);
        }
        m_tagButtons.Clear();
        m_materialSeparator.SetActive(false);
        IPieceList list = m_pieceLists[m_currentPieceList];
        m_tagListContainer.gameObject.SetActive(list.ShowTags);
        if (!list.ShowTags)
        {
            return;
        }
        m_showAllTagsButton.Setup(this, -1, "$buildmenu_all", false);
        int majors = list is ByMaterialPieceList materials ? materials.m_availableMajorMaterials : 0;
        for (int i = 0; i < list.TagCount; i++)
        {
            if (i == majors && i > 0)
            {
                m_materialSeparator.transform.SetAsLastSibling();
                m_materialSeparator.SetActive(true);
            }
            BuildUiTagButton button = TakeTagButton();
            button.Setup(this, list.GetTagId(i), list.GetTagDisplayName(i), list is FavoritePieceList);
            m_tagButtons.Add(button);
        }
    }

    private BuildUiTagButton TakeTagButton()
    {
        BuildUiTagButton button;
        if (m_tagButtonPool.Count > 0)
        {
            button = m_tagButtonPool[m_tagButtonPool.Count - 1];
            m_tagButtonPool.RemoveAt(m_tagButtonPool.Count - 1);
        }
        else
        {
            button = Instantiate(m_tagButtonPrefab, m_tagListScrollContent).GetComponent<BuildUiTagButton>();
        }
        button.transform.SetParent(m_tagListScrollContent, false);
        button.transform.SetAsLastSibling();
        button.gameObject.SetActive(true);
        return button;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePieceButtons()
    {
        foreach (BuildUiPieceButton button in m_pieceButtons)
        {
            button.gameObject.SetActive(false);
            m_pieceButtonPool.Add(button);
        }
        m_pieceButtons.Clear();
        m_pieces.Clear();
        if (m_currentBuildTool != null)
        {
            m_pieceLists[m_currentPieceList].GetAvailablePiecesWithTag(m_currentTagId, m_currentBuildTool, m_pieces);
        }
        foreach (Piece piece in m_pieces)
        {
            // The special piece has its own button.
            if (piece.m_repairPiece)
            {
                continue;
            }
            BuildUiPieceButton button;
            if (m_pieceButtonPool.Count > 0)
            {
                button = m_pieceButtonPool[m_pieceButtonPool.Count - 1];
                m_pieceButtonPool.RemoveAt(m_pieceButtonPool.Count - 1);
            }
            else
            {
                button = Instantiate(m_pieceButtonPrefab, m_pieceButtonsContainer).GetComponent<BuildUiPieceButton>();
            }
            button.transform.SetParent(m_pieceButtonsContainer, false);
            button.transform.SetAsLastSibling();
            button.gameObject.SetActive(true);
            button.Setup(piece, this);
            m_pieceButtons.Add(button);
        }
        UpdateSearch();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSearch()
    {
        string term = m_searchField.text.Replace(" ", "").ToLowerInvariant();
        foreach (BuildUiPieceButton button in m_pieceButtons)
        {
            bool match = term.Length == 0;
            foreach (string searchTerm in button.LocalizedSearchTerms)
            {
                match |= searchTerm.Contains(term);
            }
            button.gameObject.SetActive(match);
        }
        ConfigureButtonNavigation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectPiece(Piece piece)
    {
        Player player = Player.m_localPlayer;
        if (piece == null || player == null)
        {
            return;
        }
        player.SetSelectedPiece(piece);
        m_recentPieceList.Add(piece);
        CloseBuildMenu();
    }

    private Piece SpecialPiece()
    {
        if (m_currentBuildTool == null)
        {
            return null;
        }
        return m_currentBuildTool.m_availablePieces.Find(piece => piece != null && piece.m_repairPiece);
    }
}

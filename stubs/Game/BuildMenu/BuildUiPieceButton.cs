// Stand-in for the game's build menu piece button (BuildUiPieceButton): the piece's icon, a
// favourite marker; click selects the piece, pointer enter hovers it.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class BuildUiPieceButton : MonoBehaviour
{
    public Image m_icon;
    public GameObject m_favoriteMarker;
    private BuildUi m_buildUi;
    private bool m_hooked;

    public Piece Piece { get; private set; }

    // The piece's localized name lower-cased without spaces, and its prefab name.
    public string[] LocalizedSearchTerms { get; private set; } = new string[0];

    public void Setup(Piece piece, BuildUi ui)
    {
        Piece = piece;
        m_buildUi = ui;
        m_icon.sprite = piece.m_icon;
        string name = Localization.instance.Localize(piece.m_name);
        LocalizedSearchTerms = new[] { name.Replace(" ", "").ToLowerInvariant(), piece.gameObject.name.ToLowerInvariant() };
        if (!m_hooked)
        {
            m_hooked = true;
            GetComponent<Button>().onClick.AddListener(() => m_buildUi.OnSelectPiece(Piece));
        }
        RefreshFavorite();
    }

    public void RefreshFavorite()
    {
        m_favoriteMarker.SetActive(m_buildUi.m_favoritePieceList.IsFavorite(Piece));
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        Hud.instance.m_hoveredPiece = Piece;
    }
}

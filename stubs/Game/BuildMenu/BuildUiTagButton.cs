// Stand-in for the game's build menu tag button (BuildUiTagButton): a tag of the current piece list;
// click selects the tag, pointer enter makes it the menu's hovered tag button.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class BuildUiTagButton : MonoBehaviour
{
    public int m_tagId;
    public string m_displayName;
    public TextMeshProUGUI[] m_textMeshes;
    // The favourites' own tags, which the player may delete.
    public bool m_canDeleteTag;
    private BuildUi m_buildUi;
    private bool m_hooked;

    public string CurrentText => m_textMeshes.Length > 0 ? m_textMeshes[0].text : "";

    public void Setup(BuildUi ui, int tagId, string displayName, bool canDeleteTag)
    {
        m_buildUi = ui;
        m_tagId = tagId;
        m_displayName = displayName;
        m_canDeleteTag = canDeleteTag;
        foreach (TextMeshProUGUI text in m_textMeshes)
        {
            text.text = Localization.instance.Localize(displayName);
        }
        if (!m_hooked)
        {
            m_hooked = true;
            GetComponent<Button>().onClick.AddListener(() => m_buildUi.SelectTag(m_tagId));
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        m_buildUi.m_currentHoveredTagButton = this;
    }
}

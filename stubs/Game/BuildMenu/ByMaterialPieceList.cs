// Stand-in for the game's "by material" build menu list (ByMaterialPieceList): a tag per material
// that some available piece needs, the major ones (a piece's first requirement) first; tag id =
// index into m_requirementTags.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public class ByMaterialPieceList : IPieceList
{
    public class RequirementTagData
    {
        public string m_netObjectName;
        public string m_displayNameLocalized;
        public ItemDrop m_resItem;
    }

    public List<RequirementTagData> m_requirementTags = new List<RequirementTagData>();
    // How many tags at the start of m_requirementTags are major materials; -1 = not counted yet.
    public int m_availableMajorMaterials = -1;
    private readonly HashSet<string> m_majorMaterials = new HashSet<string>();
    private readonly Dictionary<string, int> m_tagIds = new Dictionary<string, int>();

    public bool ShowTags => true;

    public int TagCount => m_requirementTags.Count;

    public int GetTagId(int index)
    {
        return index;
    }

    public string GetTagDisplayName(int index)
    {
        return m_requirementTags[index].m_displayNameLocalized;
    }

    public RequirementTagData GetTagById(int tagId)
    {
        return tagId >= 0 && tagId < m_requirementTags.Count ? m_requirementTags[tagId] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_requirementTags.Clear();
        m_majorMaterials.Clear();
        foreach (Piece piece in Pieces(pieceTable))
        {
            ItemDrop first = piece.m_resources.Length > 0 ? piece.m_resources[0].m_resItem : null;
            if (first != null)
            {
                m_majorMaterials.Add(first.gameObject.name);
            }
        }
        List<RequirementTagData> minor = new List<RequirementTagData>();
        HashSet<string> seen = new HashSet<string>();
        foreach (Piece piece in Pieces(pieceTable))
        {
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                ItemDrop item = requirement.m_resItem;
                if (item == null || !seen.Add(item.gameObject.name))
                {
                    continue;
                }
                RequirementTagData tag = new RequirementTagData
                {
                    m_netObjectName = item.gameObject.name,
                    m_displayNameLocalized = Localization.instance.Localize(item.m_itemData.m_shared.m_name),
                    m_resItem = item,
                };
                (m_majorMaterials.Contains(tag.m_netObjectName) ? m_requirementTags : minor).Add(tag);
            }
        }
        m_requirementTags.AddRange(minor);
        m_availableMajorMaterials = -1;
        UpdateLookups();
    }

    private static IEnumerable<Piece> Pieces(PieceTable pieceTable)
    {
        return pieceTable == null ? Enumerable.Empty<Piece>() : pieceTable.m_availablePieces.Where(piece => piece != null);
    }

    public void UpdateLookups()
    {
        m_tagIds.Clear();
        for (int i = 0; i < m_requirementTags.Count; i++)
        {
            m_tagIds[m_requirementTags[i].m_netObjectName] = i;
        }
        if (m_availableMajorMaterials < 0)
        {
            m_availableMajorMaterials = 0;
            while (m_availableMajorMaterials < m_requirementTags.Count && m_majorMaterials.Contains(m_requirementTags[m_availableMajorMaterials].m_netObjectName))
            {
                m_availableMajorMaterials++;
            }
        }
    }

    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (Piece piece in Pieces(pieceTable))
        {
            if (tagId < 0 || Array.Exists(piece.m_resources, requirement => requirement.m_resItem != null
                    && m_tagIds.TryGetValue(requirement.m_resItem.gameObject.name, out int id) && id == tagId))
            {
                resultOut.Add(piece);
            }
        }
    }
}

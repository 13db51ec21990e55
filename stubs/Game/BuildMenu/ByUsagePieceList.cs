// Stand-in for the game's "by usage" build menu list (ByUsagePieceList): a tag per usage flag that
// some available piece has; tag id = index into m_usageTags.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class ByUsagePieceList : IPieceList
{
    // English names of the tags, in m_usageTags order (added to Localization with the menu).
    public static readonly string[] EnglishNames =
    {
        "Construction", "More construction", "Structures", "Supports", "Walls", "Doors & windows",
        "Settings", "Crafting", "Light", "Misc", "Stone", "Enemies", "Gear hanging", "Comfort",
        "Furniture", "Building", "Video", "Decoration", "Cooking", "Food", "Everything else",
    };

    public Piece.UsageTagFlags[] m_usageTags =
    {
        Piece.UsageTagFlags.Construction, Piece.UsageTagFlags.Construction2, Piece.UsageTagFlags.Structures,
        Piece.UsageTagFlags.WoodSupport, Piece.UsageTagFlags.Walls, Piece.UsageTagFlags.DoorWindow,
        Piece.UsageTagFlags.Settings, Piece.UsageTagFlags.Crafting, Piece.UsageTagFlags.Light,
        Piece.UsageTagFlags.Misc, Piece.UsageTagFlags.Stone, Piece.UsageTagFlags.Enemy,
        Piece.UsageTagFlags.GearHanging, Piece.UsageTagFlags.Comfort, Piece.UsageTagFlags.Comfort2,
        Piece.UsageTagFlags.Building, Piece.UsageTagFlags.Video, Piece.UsageTagFlags.Decoration,
        Piece.UsageTagFlags.Cooking, Piece.UsageTagFlags.Food, Piece.UsageTagFlags.EverythingElse,
    };
    public string[] m_usageTagDisplayNames;
    public List<int> m_availableTags = new List<int>();

    public ByUsagePieceList()
    {
        m_usageTagDisplayNames = new string[m_usageTags.Length];
        for (int i = 0; i < m_usageTags.Length; i++)
        {
            m_usageTagDisplayNames[i] = TokenOf(m_usageTags[i]);
        }
    }

    private static string TokenOf(Piece.UsageTagFlags flag)
    {
        return "$buildmenu_" + flag.ToString().ToLowerInvariant();
    }

    public bool ShowTags => true;

    public int TagCount => m_availableTags.Count;

    public int GetTagId(int index)
    {
        return m_availableTags[index];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_availableTags.Clear();
        if (pieceTable == null)
        {
            return;
        }
        for (int i = 0; i < m_usageTags.Length; i++)
        {
            if (pieceTable.m_availablePieces.Exists(piece => piece != null && (piece.m_usage & m_usageTags[i]) != 0))
            {
                m_availableTags.Add(i);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetTagDisplayName(int index)
    {
        int tagId = index >= 0 && index < m_availableTags.Count ? m_availableTags[index] : -1;
        return tagId >= 0 && tagId < m_usageTags.Length ? m_usageTagDisplayNames[tagId] : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        if (tagId >= m_usageTags.Length)
        {
            return;
        }
        foreach (Piece piece in pieceTable.m_availablePieces)
        {
            if (piece != null && (tagId < 0 || (piece.m_usage & m_usageTags[tagId]) != 0))
            {
                resultOut.Add(piece);
            }
        }
    }
}

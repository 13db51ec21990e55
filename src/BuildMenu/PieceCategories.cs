/*
 * Assigns each piece of the current build table a single category and answers the menu's questions
 * about which pieces a tab shows. Refresh fills two shared static maps: one from tag id to
 * CategoryInfo, covering vanilla usage tags and tags declared by other mods, and one from each
 * piece to its primary CategoryInfo. Pieces carrying a mod-declared tag are claimed first. Every
 * other piece gets its main tag from a move rule or from the Priority list. Of, Find, HasPieces
 * and Shows first call EnsureFresh, which rebuilds those maps when the list, table or piece count
 * changes, so callers never need to call Refresh themselves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterHammer.BuildMenu
{
    // Maps every piece to exactly one information category.
    //
    // Valheim assigns each piece several tags (Construction, Construction2, Structures,
    // WoodSupport, Comfort, Building), which would show the same piece in several tabs.
    // The menu therefore keeps an explicit per-piece primary tag and offers the tag list
    // only as a fallback for everything the table does not name: external pieces, items
    // without a vanilla tag, and new trees Valheim adds in the future.
    internal static class PieceCategories
    {
        /// <summary>
        /// Each entry's index becomes the sort order of its tab, and its group decides the section
        /// the tab belongs to. For example, Crafting sits at index 7, so its tab gets order 7 in
        /// the Utility group.
        /// </summary>
        private static readonly (Piece.UsageTagFlags Flag, CategoryGroup Group)[] DisplayOrder =
        {
            (Piece.UsageTagFlags.Construction, CategoryGroup.Construction),
            (Piece.UsageTagFlags.Construction2, CategoryGroup.Construction),
            (Piece.UsageTagFlags.Structures, CategoryGroup.Construction),
            (Piece.UsageTagFlags.WoodSupport, CategoryGroup.Construction),
            (Piece.UsageTagFlags.Walls, CategoryGroup.Construction),
            (Piece.UsageTagFlags.DoorWindow, CategoryGroup.Construction),
            (Piece.UsageTagFlags.Settings, CategoryGroup.Construction),
            (Piece.UsageTagFlags.Crafting, CategoryGroup.Utility),
            (Piece.UsageTagFlags.Light, CategoryGroup.Utility),
            (Piece.UsageTagFlags.Misc, CategoryGroup.Utility),
            (Piece.UsageTagFlags.Stone, CategoryGroup.Utility),
            (Piece.UsageTagFlags.Enemy, CategoryGroup.Utility),
            (Piece.UsageTagFlags.GearHanging, CategoryGroup.Utility),
            (Piece.UsageTagFlags.Comfort, CategoryGroup.Comfort),
            (Piece.UsageTagFlags.Comfort2, CategoryGroup.Comfort),
            (Piece.UsageTagFlags.Building, CategoryGroup.Comfort),
            (Piece.UsageTagFlags.Video, CategoryGroup.Comfort),
            (Piece.UsageTagFlags.Decoration, CategoryGroup.Food),
            (Piece.UsageTagFlags.Cooking, CategoryGroup.Food),
            (Piece.UsageTagFlags.Food, CategoryGroup.Food),
        };

        // Most specific category first.
        private static readonly Piece.UsageTagFlags[] Priority =
        {
            Piece.UsageTagFlags.DoorWindow,
            Piece.UsageTagFlags.Settings,
            Piece.UsageTagFlags.Construction2,
            Piece.UsageTagFlags.Structures,
            Piece.UsageTagFlags.WoodSupport,
            Piece.UsageTagFlags.Walls,
            Piece.UsageTagFlags.Comfort2,
            Piece.UsageTagFlags.Light,
            Piece.UsageTagFlags.Crafting,
            Piece.UsageTagFlags.Comfort,
            Piece.UsageTagFlags.Stone,
            Piece.UsageTagFlags.Enemy,
            Piece.UsageTagFlags.Video,
            Piece.UsageTagFlags.Building,
            Piece.UsageTagFlags.Food,
            Piece.UsageTagFlags.Cooking,
            Piece.UsageTagFlags.Decoration,
            Piece.UsageTagFlags.Misc,
            Piece.UsageTagFlags.Construction,
            Piece.UsageTagFlags.GearHanging,
        };

        /// <summary>
        /// Holds each piece's single category. A piece missing here is shown in no tab, because Of
        /// returns null for it.
        /// </summary>
        private static readonly Dictionary<Piece, CategoryInfo> Primary = new Dictionary<Piece, CategoryInfo>();
        /// <summary>
        /// Keyed by index into m_usageTags for vanilla tags, and by the raw tag id for tags
        /// declared by mods.
        /// </summary>
        private static readonly Dictionary<int, CategoryInfo> ById = new Dictionary<int, CategoryInfo>();
        /// <summary>
        /// Scratch buffer reused for GetAvailablePiecesWithTag so that each refresh avoids
        /// allocating a new list.
        /// </summary>
        private static readonly List<Piece> Temp = new List<Piece>();
        /// <summary>
        /// These three values are the cache key that EnsureFresh compares against; -1 means no
        /// table has been seen yet.
        /// </summary>
        private static ByUsagePieceList _list;
        private static PieceTable _table;
        private static int _pieceCount = -1;

        /// <summary>
        /// Ids for the plugin's own tabs. They are kept out of ById and are built on demand by
        /// Find.
        /// </summary>
        internal const int ModdedTagId = 1000000;
        internal const int HiddenTagId = 1000001;

        /// <summary>
        /// Each access builds a new instance. Order 2001 places this tab just after Modded (2000),
        /// at the end of the Mods group.
        /// </summary>
        internal static CategoryInfo Hidden =>
            new CategoryInfo(HiddenTagId, (Piece.UsageTagFlags)0,
                Localization.instance.Localize("$betterhammer_menu_hidden"), "hidden", 2001, CategoryGroup.Mods);

        internal static bool IsOwnTag(int tagId) => tagId == ModdedTagId || tagId == HiddenTagId;

        internal static CategoryInfo Modded =>
            new CategoryInfo(ModdedTagId, (Piece.UsageTagFlags)0,
                Localization.instance.Localize("$betterhammer_menu_modded"), "modded", 2000, CategoryGroup.Mods);

        // A real vanilla tag. Ids below the usage flag count are vanilla tags by construction.
        internal static bool IsSortedTag(ByUsagePieceList list, int tagId) =>
            tagId >= 0 && tagId < list.m_usageTags.Length;

        internal static bool Shows(ByUsagePieceList list, PieceTable table, int tagId, Piece piece)
        {
            // Selecting the Construction tab shows the whole Construction group, so pieces whose
            // main tag is Walls or DoorWindow also appear there.
            bool buildTagSelected = tagId < list.m_usageTags.Length &&
                                    list.m_usageTags[tagId] == Piece.UsageTagFlags.Construction;
            CategoryInfo info = Of(list, table, piece);
            if (info == null)
                return false;
            // For any other tab, a piece is shown only when that exact tag id is its primary
            // category.
            return buildTagSelected ? info.Group == CategoryGroup.Construction : info.TagId == tagId;
        }

        internal static void Refresh(ByUsagePieceList list, PieceTable table)
        {
            _list = list;
            _table = table;
            // The count is stored so that EnsureFresh can detect pieces being added or removed
            // from the same table.
            _pieceCount = table != null ? table.m_availablePieces.Count : -1;
            Primary.Clear();
            ById.Clear();

            // With no table both maps stay empty, so every lookup returns null or false.
            if (table == null)
                return;

            // This is the union of the usage flags of all pieces. MainTag uses it to reject a move
            // whose target tab would otherwise be empty.
            Piece.UsageTagFlags available = 0;
            foreach (Piece piece in table.m_availablePieces)
                available |= piece.m_usage;

            for (int i = 0; i < list.m_usageTags.Length; i++)
            {
                Piece.UsageTagFlags flag = list.m_usageTags[i];
                // A flag missing from DisplayOrder falls back to order 500 + i in the Construction
                // group, so unknown vanilla tags sort after all known ones.
                int order = Array.FindIndex(DisplayOrder, entry => entry.Flag == flag);
                ById[i] = new CategoryInfo(i, flag, Localization.instance.Localize(list.m_usageTagDisplayNames[i]),
                    flag.ToString(), order >= 0 ? order : 500 + i,
                    order >= 0 ? DisplayOrder[order].Group : CategoryGroup.Construction);
            }

            // Tags declared by other mods that the game never assigned to any vanilla piece
            // (BetterHammer's own tags have ids of their own)
            for (int i = 0; i < list.m_availableTags.Count; i++)
            {
                int tagId = list.m_availableTags[i];
                // Only ids past the vanilla range are mod-declared tags. Those ids, and
                // BetterHammer's own ids, are skipped.
                if (tagId >= list.m_usageTags.Length && !IsOwnTag(tagId))
                {
                    string tag = list.GetTagDisplayName(i);
                    // Order 1000 + i places these tabs after every vanilla tab, including unknown
                    // ones, and before Modded and Hidden.
                    CategoryInfo info = new CategoryInfo(tagId, 0, Localization.instance.Localize(tag), "category:" + tag,
                        1000 + i, CategoryGroup.Mods);
                    ById[tagId] = info;

                    Temp.Clear();
                    // If a piece carries several mod tags, the last one processed overwrites the
                    // earlier ones in Primary.
                    list.GetAvailablePiecesWithTag(tagId, table, Temp);
                    foreach (Piece piece in Temp)
                        if (piece != null && !IsSpecial(piece))
                            Primary[piece] = info;
                }
            }

            // The buffer is emptied so it does not keep references to pieces between refreshes.
            Temp.Clear();
            foreach (Piece piece in table.m_availablePieces)
            {
                // Skipping pieces already in Primary lets a mod-declared tag take precedence over
                // the piece's vanilla tags.
                if (piece == null || IsSpecial(piece) || Primary.ContainsKey(piece))
                    continue;
                Piece.UsageTagFlags main = MainTag(piece, available);
                // A main tag that is absent from the list's usage tags leaves the piece without a
                // category.
                int index = Array.IndexOf(list.m_usageTags, main);
                if (index >= 0)
                    Primary[piece] = ById[index];
            }
        }

        internal static CategoryInfo Of(ByUsagePieceList list, PieceTable table, Piece piece)
        {
            EnsureFresh(list, table);
            return Primary.TryGetValue(piece, out CategoryInfo info) ? info : null;
        }

        internal static CategoryInfo Find(ByUsagePieceList list, PieceTable table, int tagId)
        {
            if (tagId == ModdedTagId)
                return Modded;
            if (tagId == HiddenTagId)
                return Hidden;
            EnsureFresh(list, table);
            return ById.TryGetValue(tagId, out CategoryInfo info) ? info : null;
        }

        internal static bool HasPieces(ByUsagePieceList list, PieceTable table, int tagId)
        {
            EnsureFresh(list, table);
            // Stops at the first piece the tab would show, so an empty tab costs one full scan of
            // Primary.
            foreach (Piece piece in Primary.Keys)
            {
                if (Shows(list, table, tagId, piece))
                    return true;
            }
            return false;
        }

        // Repair and Remove are not craftable items; they belong to the hammer's modes,
        // not to an information tab.
        internal static bool IsSpecial(Piece piece) => piece.m_repairPiece || piece.m_removePiece;

        private static void EnsureFresh(ByUsagePieceList list, PieceTable table)
        {
            // A change that keeps the same list, table and piece count does not trigger a rebuild.
            if (!ReferenceEquals(list, _list) || !ReferenceEquals(table, _table) || table == null || table.m_availablePieces.Count != _pieceCount)
                Refresh(list, table);
        }

        // Priority fixes a piece's main tab; an explicit move takes precedence
        private static Piece.UsageTagFlags MainTag(Piece piece, Piece.UsageTagFlags available)
        {
            // A move is honoured only when some available piece already has the target flag.
            // Otherwise the piece falls through to the Priority order.
            if (SectionRules.TryGetMove(piece.gameObject.name, out Piece.UsageTagFlags target) &&
                (available & target) != 0)
                return target;

            // The first listed flag set on the piece wins. For example, a piece tagged both
            // Construction and Walls goes to Walls, because Walls comes earlier.
            foreach (Piece.UsageTagFlags tag in Priority)
            {
                if ((piece.m_usage & tag) != 0)
                    return tag;
            }
            // A tag the game table does not know yet: the lowest set bit
            Piece.UsageTagFlags unknown = piece.m_usage;
            // x & -x keeps only the lowest set bit. For example, usage 12 (binary 1100) gives 12 &
            // -12 = 4. A usage of 0 yields 0.
            return (Piece.UsageTagFlags)((int)unknown & -(int)unknown);
        }
    }
}

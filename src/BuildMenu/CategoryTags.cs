using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BetterHammer.BuildMenu
{
    /// <summary>
    /// Adds the extra build menu categories, two ways:
    /// - <see cref="Update"/> adds the tags that only show their own pieces: one for modded pieces
    ///   and one for hidden pieces.
    /// - <see cref="Filter"/> takes the filtering back from the game, so that the game's own
    ///   categories show only their own pieces too (see <see cref="PieceCategories"/>).
    /// </summary>
    internal static class CategoryTags
    {
        /// <summary>
        /// Adds the extra categories to a category list, called each time the game updates it.
        /// </summary>
        internal static void Update(ByUsagePieceList list, PieceTable table)
        {
            if (table == null) return;

            PieceCategories.Refresh(list, table);

            // The game's own list is edited in place, so the game sees the added tags.
            var tags = list.m_availableTags;

            // The own tags are taken out to be added again below, and sorted categories that have no
            // pieces left are dropped.
            tags.RemoveAll(id => PieceCategories.IsOwnTag(id)
                || (PieceCategories.IsSortedTag(list, id) && !PieceCategories.HasPieces(list, table, id)));

            // AddOwnPieces checks for the same tag.
            AddIfNeeded(tags, table,
                tagId: PieceCategories.ModdedTagId,
                shows: piece => ModdedPieces.IsModded(piece));

            AddIfNeeded(tags, table,
                tagId: PieceCategories.HiddenTagId,
                shows: piece => HiddenPieces.IsHidden(piece));

            // The whole list is put back in the categories' order, so that it doesn't change between
            // updates.
            var sorted = tags.OrderBy(id => PieceCategories.Find(list, table, id)?.Order ?? 1500).ToList();
            // The tags are copied into sorted before the list is cleared. OrderBy is stable, so
            // tags of equal order keep their relative order, including every tag without a
            // category, which sorts at 1500.
            tags.Clear();
            tags.AddRange(sorted);
        }

        private static void AddIfNeeded(List<int> tags, PieceTable table, int tagId, System.Func<Piece, bool> shows)
        {
            // Pieces that every category shows don't count here, so a tag is added only when it
            // has something of its own to show.
            if (table.m_availablePieces.Any(piece => piece != null && !PieceCategories.IsSpecial(piece) && shows(piece)))
                tags.Add(tagId);
        }

        /// <summary>
        /// Adds the pieces that the two extra tags show (and the ones that every category shows).
        /// </summary>
        internal static void AddOwnPieces(int tagId, PieceTable table, IList<Piece> result)
        {
            foreach (Piece piece in table.m_availablePieces)
            {
                if (piece == null) continue;
                if (!PieceCategories.IsSpecial(piece))
                {
                    // Any tag other than ModdedTagId is taken as the hidden-pieces tag.
                    if (tagId == PieceCategories.ModdedTagId && !ModdedPieces.IsModded(piece)) continue;
                    if (tagId != PieceCategories.ModdedTagId && !HiddenPieces.IsHidden(piece)) continue;
                }

                // Appends to result without clearing it, unlike Filter.
                result.Add(piece);
            }
        }

        /// <summary>
        /// Shows only the pieces of the selected category (and the ones that every category shows).
        /// </summary>
        internal static void Filter(ByUsagePieceList list, int tagId, PieceTable table, IList<Piece> result)
        {
            // Replaces whatever the game already put in result.
            result.Clear();

            foreach (Piece piece in table.m_availablePieces)
            {
                if (piece == null) continue;
                if (!PieceCategories.IsSpecial(piece) && !PieceCategories.Shows(list, table, tagId, piece)) continue;

                result.Add(piece);
            }
        }
    }
}

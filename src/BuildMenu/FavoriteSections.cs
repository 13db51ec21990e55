using System.Collections.Generic;
using System.Linq;

namespace BetterHammer.BuildMenu;

// Describes how the favourites list splits into sections - its tag groups, plus
// the uncategorised pieces when any tags are defined or any pieces have none -
// and lets players rename, reorder and rearrange those sections.
internal static class FavoriteSections
{
	internal const int Uncategorised = -1;
	private const string UncategorisedKey = "";

	// FavoritePieceList tabs only (other tabs keep the default menu's handling).
	internal static List<SectionSpec> Group(FavoritePieceList list, int tagId, IReadOnlyList<Piece> pieces)
	{
		List<SectionSpec> result = new List<SectionSpec>();

		// Only a valid tag id narrows the view to one tag; -1 or any id out of range shows every
		// tag.
		if (tagId >= 0 && tagId < list.TagCount)
		{
			// one tag selected - its pieces only
			result.Add(Section(list, tagId, pieces, keepEmpty: false));
			return result;
		}

		// all favourites - tag by tag, then whatever has no tag
		for (int index = 0; index < list.TagCount; index++)
		{
			result.Add(Section(list, index, pieces, keepEmpty: true));
		}

		// With tags defined, the uncategorised section is always kept, even when empty. With no
		// tags, it is added only when it has pieces.
		SectionSpec uncategorised = Section(list, FavoriteSections.Uncategorised, pieces, keepEmpty: list.TagCount > 0);

		if (uncategorised.Pieces.Count > 0 || list.TagCount > 0)
		{
			result.Add(uncategorised);
		}

		return result;
	}

	private static SectionSpec Section(FavoritePieceList list, int tag, IReadOnlyList<Piece> pieces, bool keepEmpty)
	{
		string name = NameOf(list, tag);

		// Uncategorised gets int.MaxValue as its order, so it sorts after every tag section.
		SectionSpec section = new SectionSpec(
			"favorites/" + (tag == FavoriteSections.Uncategorised ? "uncategorised" : name),
			tag == FavoriteSections.Uncategorised ? Localization.instance.Localize("$betterhammer_favorites_uncategorised") : name,
			tag == FavoriteSections.Uncategorised ? int.MaxValue : tag)
		{ FavoriteTag = tag, KeepEmpty = keepEmpty };

		// Special pieces never show in a favourites section, even when favourited.
		var members = pieces.Where(piece => !PieceCategories.IsSpecial(piece) && IsIn(list, piece, tag));

		section.Pieces.AddRange(Arranged(members, MenuState.FavoriteOrderOf(OrderKey(list, tag))));
		return section;
	}

	// Saved order first (matched by prefab name), the rest after them in list order.
	// Ordering is per tag, so the same piece can sit in a different place in each.
	// The arrangement lives in MenuState - not in the game's favourites file.
	private static IEnumerable<Piece> Arranged(IEnumerable<Piece> pieces, IReadOnlyList<string> order)
	{
		Dictionary<string, int> position = new Dictionary<string, int>();
		for (int index = 0; index < order.Count; index++)
		{
			// If a prefab name appears twice in the saved order, its last position wins.
			position[order[index]] = index;
		}

		return pieces
			.Select((piece, index) => (piece, index))
			.OrderBy(entry => position.TryGetValue(entry.piece.gameObject.name, out int place) ? place : order.Count + entry.index)
			.Select(entry => entry.piece);
	}

	private static bool IsIn(FavoritePieceList list, Piece piece, int tag)
	{
		if (!list.IsFavorite(piece))
		{
			return false;
		}

		var tags = list.GetTags(piece.gameObject.name);
		// A piece counts as uncategorised only when it has no tags at all.
		return tag == Uncategorised ? tags.Count == 0 : tags.Contains(tag);
	}

	// A tag's display name serves as its order key; the uncategorised pieces use
	// the empty key.
	private static string NameOf(FavoritePieceList list, int tag) => tag >= 0 && tag < list.TagCount ? list.GetTagDisplayName(tag) : "";
	/// <summary>
	/// Tags with the same display name share one saved order, and renaming a tag must move its
	/// order too.
	/// </summary>
	private static string OrderKey(FavoritePieceList list, int tag) => tag == Uncategorised ? UncategorisedKey : NameOf(list, tag);

	// The name-entry popup for a tag, pre-filled with its current name.
	internal static void OpenRename(BuildUi ui, int tag)
	{
		FavoritePieceList list = ui.m_favoritePieceList;
		if (tag < 0 || tag >= list.TagCount)
		{
			return;
		}

		string current = list.GetTagDisplayName(tag);

		UnifiedPopup.Push(new TextEntryPopup(
			Localization.instance.Localize("$betterhammer_favorites_rename_header"),
			Localization.instance.Localize("$betterhammer_favorites_rename_text", current),
			current,
			UnifiedPopup.Pop,
			FavoritePieceList.ValidateTagName,
			name =>
			{
				// re-validate before accepting the name
				if (!FavoritePieceList.ValidateTagName(name))
				{
					// An invalid name leaves the popup open.
					return;
				}

				UnifiedPopup.Pop();
				Rename(ui, tag, name.Trim());
			},
			false));

		UnifiedPopup.SetFocus();
	}

	private static void Rename(BuildUi ui, int tag, string name)
	{
		FavoritePieceList list = ui.m_favoritePieceList;

		string old = list.m_tags[tag];
		// An unchanged name returns without touching the saved order or refreshing the menu.
		if (old == name)
		{
			return;
		}

		list.m_tags[tag] = name;

		// the saved order follows its section
		MenuState.RenameFavoriteOrder(old, name);

		ui.OnFavoriteTagsChanged();
	}

	// Rebuilds the category list in the new order and remaps every piece's tags.
	internal static void MoveCategory(BuildUi ui, int from, int to)
	{
		FavoritePieceList list = ui.m_favoritePieceList;
		int count = list.m_tags.Count;
		if (from < 0 || from >= count || to < 0 || to >= count || from == to)
		{
			return;
		}

		// oldOf[newPosition] = old tag index. With count 4, from 0 and to 2, oldOf is [1,2,0,3].
		List<int> oldOf = Enumerable.Range(0, count).ToList();
		oldOf.RemoveAt(from);
		oldOf.Insert(to, from);

		int[] newPlaceOf = new int[count];
		for (int position = 0; position < count; position++)
		{
			// This is the inverse mapping. For the example, newPlaceOf is [2,0,1,3], so tag 0 on a
			// piece becomes tag 2.
			newPlaceOf[oldOf[position]] = position;
		}

		List<string> reordered = oldOf.Select(old => list.m_tags[old]).ToList();
		list.m_tags.Clear();
		list.m_tags.AddRange(reordered);

		foreach (string key in list.m_favoriteBuildPieces.Keys.ToList())
		{
			// Tag ids outside 0..count-1 are dropped from the piece rather than remapped.
			list.m_favoriteBuildPieces[key] =
				new HashSet<int>(list.m_favoriteBuildPieces[key].Where(tag => tag >= 0 && tag < count).Select(tag => newPlaceOf[tag]));
		}

		ui.OnFavoriteTagsChanged();
	}

	// Drops a favourite in a section, tagging it for that section when it came
	// from another, and either putting it before `before` or at the end.
	//
	//   from/to    tag of the piece's source / target section (-1 = uncategorised)
	//   toPieces   the target section, as it currently stands
	//   before     drop target, or null to append
	internal static void MovePiece(BuildUi ui, Piece piece, int from, int to, IReadOnlyList<Piece> toPieces, Piece before)
	{
		FavoritePieceList list = ui.m_favoritePieceList;

		string key = piece.gameObject.name;
		if (!list.IsFavorite(key))
		{
			return;
		}

		HashSet<int> tags = list.GetTags(key);
		// Within one section the tags stay as they are and only the order changes. Moving between
		// tags keeps the piece's other tags.
		if (from != to)
		{
			if (from >= 0)
			{
				tags.Remove(from);
			}
			if (to >= 0)
			{
				tags.Add(to);
			}
			else
			{
				// Uncategorised means no tags at all - buckets don't overlap
				tags.Clear();
			}
		}

		// inserting after a piece you're dragging down within its own section
		// actually lands after the one you dropped it on
		List<Piece> members = toPieces.ToList();
		// Example: in [a,b,c], dragging a onto c gives afterDrop. Order without a is [b,c], at =
		// 1, insert at 2, giving [b,c,a]. Dragging c onto a inserts at 0, giving [c,a,b].
		bool afterDrop = from == to && before != null && members.IndexOf(piece) >= 0 && members.IndexOf(piece) < members.IndexOf(before);

		List<string> order = members.Where(other => other != piece).Select(other => other.gameObject.name).ToList();

		// A drop target missing from the section gives -1, so the piece is appended.
		int at = before != null && before != piece ? order.IndexOf(before.gameObject.name) : -1;
		// works whether the piece came out of its old section or was already
		// sitting in the one it's moving within
		int where = at < 0 ? order.Count : (afterDrop ? at + 1 : at);
		order.Insert(where, key);

		// Only the target section's saved order is written here.
		MenuState.SetFavoriteOrder(OrderKey(list, to), order);
	}

	// whether favourites can be arranged by hand on the current tab: the
	// favourites tab, with the default grouping and sort, and the advanced menu
	// available.
	internal static bool CanArrange(BuildUi ui)
	{
		IPieceList list = ui.m_pieceLists[ui.m_currentPieceList];
		string key = MenuSections.TabKey(list);
		return list is FavoritePieceList && MenuState.GroupOf(key) == GroupMode.Category && MenuState.SortOf(key) == SortMode.Default && !ui.m_currentBuildTool.m_hideAdvancedMenu;
	}
}

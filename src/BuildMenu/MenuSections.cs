using System;
using System.Linq;

namespace BetterHammer.BuildMenu;

// A section of the build menu: a header and the pieces under it. `Key`
// identifies the section.
internal sealed class SectionSpec
{
	internal SectionSpec(string key, string title, int order)
	{
		Key = key;
		Title = title;
		Order = order;
	}

	internal string Key { get; }
	internal string Title { get; }
	internal int Order { get; }
	/// <summary>
	/// Filled after construction by whoever builds the section.
	/// </summary>
	internal System.Collections.Generic.List<Piece> Pieces { get; } = new System.Collections.Generic.List<Piece>();

	// favourites only: which tag this section is and whether it shows while empty
	internal int? FavoriteTag { get; set; }
	internal bool KeepEmpty { get; set; }
}

// How the build menu tabs group their pieces into sections, which are then
// sorted by the tab's sort mode.
internal static class MenuSections
{
	// the "Other" section: after every section but the modded one
	private const int LastOrder = int.MaxValue - 1;

	internal static System.Collections.Generic.List<SectionSpec> Build(IPieceList list, int tagId, PieceTable table, System.Collections.Generic.IReadOnlyList<Piece> pieces, ByUsagePieceList? categories)
	{
		string key = TabKey(list);

		System.Collections.Generic.List<SectionSpec> sections = Group(list, tagId, table, pieces, MenuState.GroupOf(key), categories);
		// Grouping is done first, then the tab's sort mode orders the resulting sections.
		MenuView.Sort(sections, MenuState.SortOf(key));

		return sections;
	}

	/// <summary>
	/// Keyed by type name, so every tab with the same list type shares one group and sort setting.
	/// </summary>
	internal static string TabKey(IPieceList list) => list.GetType().Name;

	private static System.Collections.Generic.List<SectionSpec> Group(IPieceList list, int tagId, PieceTable? table, System.Collections.Generic.IReadOnlyList<Piece> pieces, GroupMode mode, ByUsagePieceList? categories)
	{
		string view = ViewKey(list, tagId, table);
		// These modes apply to every tab, favourites included, ahead of the tab-specific grouping
		// below.
		if (mode == GroupMode.Material || mode == GroupMode.Station)
		{
			return MenuView.GroupBy(pieces, mode, view);
		}
		// no grouping: a single section
		if (mode == GroupMode.None)
		{
			return new System.Collections.Generic.List<SectionSpec>(1) { Single(pieces) };
		}

		// the by-material tab: by category for one material, by biome for all
		if (list is ByMaterialPieceList)
		{
			// -1 means all materials, which are grouped by biome.
			if (tagId != -1 && categories != null && table != null)
			{
				return ByCategory(categories, table, pieces, view);
			}
			return MenuView.GroupByBiome(pieces, view);
		}

		// favourites are grouped by their tags
		if (list is FavoritePieceList favorites)
		{
			return FavoriteSections.Group(favorites, tagId, pieces);
		}

		// the recent tab is grouped by category
		if (list is RecentPieceList && categories != null && table != null)
		{
			return ByCategory(categories, table, pieces, "recent");
		}

		// the category tabs: by mod for the modded tag, by category for hidden
		// pieces and for all, by type within a single category
		if (list is ByUsagePieceList byUsage && list.ShowTags)
		{
			if (tagId == PieceCategories.ModdedTagId)
			{
				return ByMod(pieces);
			}

			if (tagId == PieceCategories.HiddenTagId)
			{
				return ByCategory(byUsage, table!, pieces, "hidden");
			}

			CategoryInfo? selected = tagId == -1 ? null : PieceCategories.Find(byUsage, table!, tagId);

			// The EverythingElse category is laid out like the all view.
			if (tagId == -1 || selected?.Flag == Piece.UsageTagFlags.EverythingElse)
			{
				return WithModded(ByCategory(byUsage, table!, pieces, selected?.Key ?? "all"), pieces, selected?.Key ?? "all");
			}

			if (selected != null && selected.Flag != 0)
			{
				return WithModded(ByType(selected, pieces), pieces, selected.Key);
			}

			// a view of saved copies only: one section per folder
			if (pieces.Count > 0 && pieces.All(piece => Structures.CopyLibrary.Find(piece) != null))
			{
				return ByCopyFolder(pieces, view);
			}
		}

		return new System.Collections.Generic.List<SectionSpec>(1) { Single(pieces) };
	}

	// no usable headers: give every piece one header-less section
	private static SectionSpec Single(System.Collections.Generic.IReadOnlyList<Piece> pieces)
	{
		// The empty title gives this section no header.
		SectionSpec section = new SectionSpec("all", "", 0);
		section.Pieces.AddRange(pieces);
		return section;
	}

	// the key a view's sections are named under: "all" for every tag, the
	// category's own key where it has one, otherwise the tag id
	private static string ViewKey(IPieceList list, int tagId, PieceTable? table) =>
		tagId == -1 ? "all" :
		list is ByUsagePieceList byUsage && PieceCategories.Find(byUsage, table!, tagId) is CategoryInfo category ? category.Key
		: tagId.ToString(System.Globalization.CultureInfo.InvariantCulture);

	// one section per category, in category order; pieces in none share an
	// "Other" section at the end
	private static System.Collections.Generic.List<SectionSpec> ByCategory(ByUsagePieceList list, PieceTable table, System.Collections.Generic.IReadOnlyList<Piece> pieces, string view)
	{
		var sections = new System.Collections.Generic.Dictionary<CategoryInfo, SectionSpec>();
		SectionSpec? other = null;

		foreach (Piece piece in pieces)
		{
			CategoryInfo? category = PieceCategories.Of(list, table, piece);

			SectionSpec section;
			if (category == null)
			{
				// Other is created only when the first piece with no category turns up.
				section = other ??= Other(view);
			}
			else if (!sections.TryGetValue(category, out section!))
			{
				sections[category] = section = new SectionSpec(view + "/" + category.Key, category.Title, category.Order);
			}

			section.Pieces.Add(piece);
		}

		var result = sections.Values.ToList();
		if (other != null)
		{
			result.Add(other);
		}
		result.Sort((a, b) => a.Order.CompareTo(b.Order));
		return result;
	}

	// one section per named section a category recognises; pieces it doesn't
	// recognise share an "Other" section at the end
	private static System.Collections.Generic.List<SectionSpec> ByType(CategoryInfo category, System.Collections.Generic.IReadOnlyList<Piece> pieces)
	{
		var sections = new System.Collections.Generic.Dictionary<SectionRules.Section, SectionSpec>();
		SectionSpec? other = null;

		foreach (Piece piece in pieces)
		{
			SectionRules.Section? kind = SectionRules.SectionOf(category.Flag, piece.gameObject.name);

			SectionSpec section;
			if (kind == null)
			{
				// Categories with no named sections put unmatched pieces under the category's own
				// title at order 0, not under Other.
				other ??= SectionRules.HasSections(category.Flag) ? Other(category.Key)
					// no named sections: the pieces sit under the category's own title
					: new SectionSpec(category.Key + "/" + category.Key, category.Title, 0);
				section = other;
			}
			else if (!sections.TryGetValue(kind, out section!))
			{
				sections[kind] = section = new SectionSpec(category.Key + "/" + kind.Name, Localization.instance.Localize(kind.Name), kind.Position);
			}

			section.Pieces.Add(piece);
		}

		var result = sections.Values.ToList();
		if (other != null)
		{
			result.Add(other);
		}

		// by section position; "Other" sorts last
		result.Sort((a, b) => a.Order.CompareTo(b.Order));
		return result;
	}

	private static System.Collections.Generic.List<SectionSpec> ByCopyFolder(System.Collections.Generic.IReadOnlyList<Piece> pieces, string view)
	{
		// a piece filed at the top of the tree keeps its bare name; everything in
		// a folder comes out "Folder/Name"
		var folders = new System.Collections.Generic.Dictionary<string, SectionSpec>();

		foreach (Piece piece in pieces)
		{
			string name = piece.m_name ?? "";
			int slash = name.IndexOf('/');
			// "Walls/Gate" files under "Walls". "Gate" and "/Gate" stay at the top level, since a
			// slash at index 0 is not a folder. Folder names are trimmed, so "Walls /x" joins
			// "Walls".
			string folder = slash > 0 ? name.Substring(0, slash).Trim() : "";

			if (!folders.TryGetValue(folder, out SectionSpec section))
			{
				// top-level copies sort before the folders
				folders[folder] = section = new SectionSpec(view + "/folder/" + folder, folder.Length > 0 ? folder : Localization.instance.Localize("$betterhammer_copies_no_folder"), folder.Length > 0 ? 1 : 0);
			}

			section.Pieces.Add(piece);
		}

		// by order, then by folder name among those of the same order
		return folders.Values.OrderBy(section => section.Order).ThenBy(section => section.Title, System.StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	// every piece another mod added, one section per mod, named by its source
	private static System.Collections.Generic.List<SectionSpec> ByMod(System.Collections.Generic.IReadOnlyList<Piece> pieces)
	{
		var sections = new System.Collections.Generic.Dictionary<string, SectionSpec>();

		foreach (Piece piece in pieces)
		{
			// a piece without a known source still shows, under "?"
			string source = ModdedPieces.SourceOf(piece) ?? "?";

			if (!sections.TryGetValue(source, out SectionSpec? section))
			{
				sections[source] = section = new SectionSpec("modded/" + source, source, 0);
			}

			section.Pieces.Add(piece);
		}

		var result = sections.Values.ToList();
		result.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
		return result;
	}

	// the pieces another mod added also get a section of their own at the end
	private static System.Collections.Generic.List<SectionSpec> WithModded(System.Collections.Generic.List<SectionSpec> sections, System.Collections.Generic.IReadOnlyList<Piece> pieces, string view)
	{
		SectionSpec? modded = null;

		foreach (Piece piece in pieces)
		{
			// Modded pieces also stay in their own sections, so they appear twice.
			if (ModdedPieces.IsModded(piece))
			{
				// int.MaxValue places it after Other (LastOrder).
				modded ??= new SectionSpec(view + "/modded", PieceCategories.Modded.Title, int.MaxValue);
				modded.Pieces.Add(piece);
			}
		}

		if (modded != null)
		{
			sections.Add(modded);
		}

		return sections;
	}

	private static SectionSpec Other(string view) => new SectionSpec(view + "/other", Localization.instance.Localize("$betterhammer_menu_other"), LastOrder);
}

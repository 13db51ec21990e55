using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterHammer.BuildMenu;

// The toolbar's other views of a tab: pieces sorted within their sections, and sections
// per material, crafting station or biome.
internal static class MenuView
{
	internal static void Sort(List<SectionSpec> sections, SortMode mode)
	{
		if (mode == SortMode.Default)
		{
			return;
		}

		foreach (SectionSpec section in sections)
		{
			// OrderBy is stable: pieces that compare equal keep their grouped order.
			List<Piece> sorted = mode == SortMode.Cost
				? section.Pieces.OrderBy(Cost).ThenBy(Name, StringComparer.CurrentCultureIgnoreCase).ToList()
				: section.Pieces.OrderBy(Name, StringComparer.CurrentCultureIgnoreCase).ToList();
			section.Pieces.Clear();
			section.Pieces.AddRange(sorted);
		}
	}

	internal static List<SectionSpec> GroupBy(IReadOnlyList<Piece> pieces, GroupMode mode, string view) =>
		mode == GroupMode.Station ? ByStation(pieces, view) : ByMaterial(pieces, view);

	// one section per material, a piece in each of its materials' sections; materials in biome
	// order, pieces that need none in "Other" at the end
	private static List<SectionSpec> ByMaterial(IReadOnlyList<Piece> pieces, string view)
	{
		var sections = new Dictionary<string, SectionSpec>();
		SectionSpec? other = null;

		foreach (Piece piece in pieces)
		{
			List<ItemDrop> materials = Materials(piece);
			if (materials.Count == 0)
			{
				other ??= new SectionSpec(view + "/other", Localize("$betterhammer_menu_other"), int.MaxValue);
				other.Pieces.Add(piece);
			}

			foreach (ItemDrop item in materials)
			{
				string name = item.gameObject.name;
				if (!sections.TryGetValue(name, out SectionSpec? section))
				{
					SectionRules.Biome biome = SectionRules.BiomeOf(name);
					sections[name] = section = new SectionSpec(view + "/material/" + name, Localize(item.m_itemData.m_shared.m_name), biome.Index * 1000 + biome.ItemIndex);
				}

				// a material asked for twice still shows the piece once
				if (!section.Pieces.Contains(piece))
				{
					section.Pieces.Add(piece);
				}
			}
		}

		// Unknown materials share one order, so they go by name.
		List<SectionSpec> result = sections.Values.OrderBy(section => section.Order).ThenBy(section => section.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
		if (other != null)
		{
			result.Add(other);
		}
		return result;
	}

	// one section per crafting station, by name, after the pieces that need none
	private static List<SectionSpec> ByStation(IReadOnlyList<Piece> pieces, string view)
	{
		var sections = new Dictionary<string, SectionSpec>();
		SectionSpec? none = null;

		foreach (Piece piece in pieces)
		{
			SectionSpec? section;
			if (piece.m_craftingStation == null)
			{
				section = none ??= new SectionSpec(view + "/station/none", Localize("$betterhammer_menu_no_station"), 0);
			}
			else if (!sections.TryGetValue(piece.m_craftingStation.m_name, out section))
			{
				string station = piece.m_craftingStation.m_name;
				sections[station] = section = new SectionSpec(view + "/station/" + station, Localize(station), 1);
			}

			section.Pieces.Add(piece);
		}

		List<SectionSpec> result = sections.Values.OrderBy(section => section.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
		if (none != null)
		{
			result.Insert(0, none);
		}
		return result;
	}

	// The by-material tab with every material: one section per biome, in biome order. A piece
	// sits in the latest biome among its materials, where it can first be built.
	internal static List<SectionSpec> GroupByBiome(IReadOnlyList<Piece> pieces, string view)
	{
		var sections = new Dictionary<int, SectionSpec>();

		foreach (Piece piece in pieces)
		{
			// no materials: the "other" biome
			SectionRules.Biome biome = SectionRules.BiomeOf(null);
			List<ItemDrop> materials = Materials(piece);
			if (materials.Count > 0)
			{
				biome = materials.Select(item => SectionRules.BiomeOf(item.gameObject.name)).OrderBy(each => each.Index).Last();
			}

			if (!sections.TryGetValue(biome.Index, out SectionSpec? section))
			{
				sections[biome.Index] = section = new SectionSpec(view + "/biome/" + biome.Name, Localize(biome.Name), biome.Index);
			}
			section.Pieces.Add(piece);
		}

		return sections.Values.OrderBy(section => section.Order).ToList();
	}

	private static List<ItemDrop> Materials(Piece piece) =>
		(piece.m_resources ?? Array.Empty<Piece.Requirement>()).Where(requirement => requirement?.m_resItem != null).Select(requirement => requirement.m_resItem).ToList();

	private static string Name(Piece piece) => Localize(piece.m_name);

	private static int Cost(Piece piece) => (piece.m_resources ?? Array.Empty<Piece.Requirement>()).Sum(requirement => requirement?.m_amount ?? 0);

	private static string Localize(string text) => Localization.instance.Localize(text);
}

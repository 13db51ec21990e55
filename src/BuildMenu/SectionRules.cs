using System.Collections.Generic;
using System.Linq;

namespace BetterHammer.BuildMenu;

// The data the menu's sections rest on: the biome each material comes from, the named
// sections of a category and the pieces whose tags put them in the wrong category.
internal static class SectionRules
{
	internal sealed class Biome
	{
		internal Biome(string name, int index, int itemIndex)
		{
			Name = name;
			Index = index;
			ItemIndex = itemIndex;
		}

		// a $token
		internal string Name { get; }
		// the biome's place in the game's order
		internal int Index { get; }
		// the material's place within its biome
		internal int ItemIndex { get; }
	}

	internal sealed class Section
	{
		internal Section(string name, int position)
		{
			Name = name;
			Position = position;
		}

		// a $token
		internal string Name { get; }
		internal int Position { get; }
	}

	// The biomes in the order a player reaches them, each with its materials (item prefabs)
	// in the order they turn up.
	private static readonly (string Biome, string[] Items)[] Materials =
	{
		("$biome_meadows", new[] { "Wood", "Stone", "Resin" }),
		("$biome_blackforest", new[] { "RoundLog" }),
	};

	// The categories that have named sections, each section with the piece prefabs it holds.
	// Selecting the Construction tag shows the whole Construction group, so its sections span
	// the group's categories.
	private static readonly (Piece.UsageTagFlags Flag, (string Name, string[] Prefabs)[] Sections)[] Categories =
	{
		(Piece.UsageTagFlags.Construction, new[]
		{
			("$betterhammer_section_floors", new[] { "wood_floor" }),
			("$betterhammer_section_walls", new[] { "wood_wall", "stone_wall" }),
			("$betterhammer_section_supports", new[] { "wood_beam", "wood_pole_log" }),
		}),
		(Piece.UsageTagFlags.Walls, new[]
		{
			("$betterhammer_section_wood", new[] { "wood_wall" }),
			("$betterhammer_section_stone", new[] { "stone_wall" }),
		}),
		(Piece.UsageTagFlags.WoodSupport, new[]
		{
			("$betterhammer_section_beams", new[] { "wood_beam" }),
			("$betterhammer_section_poles", new[] { "wood_pole_log" }),
		}),
		(Piece.UsageTagFlags.Crafting, new[]
		{
			("$betterhammer_section_stations", new[] { "piece_workbench" }),
			("$betterhammer_section_storage", new[] { "piece_chest_wood" }),
		}),
	};

	// piece prefab -> the category it belongs in; storage goes where it's used, by the stations
	private static readonly Dictionary<string, Piece.UsageTagFlags> Moves = new()
	{
		["piece_chest_wood"] = Piece.UsageTagFlags.Crafting,
	};

	// Unknown materials and pieces without any come after every biome.
	private static readonly Biome Other = new("$betterhammer_menu_other", Materials.Length, 0);

	private static readonly Dictionary<string, Biome> BiomeByItem = new();
	private static readonly Dictionary<(Piece.UsageTagFlags, string), Section> SectionByPiece = new();

	static SectionRules()
	{
		for (int index = 0; index < Materials.Length; index++)
		{
			for (int item = 0; item < Materials[index].Items.Length; item++)
			{
				BiomeByItem[Materials[index].Items[item]] = new Biome(Materials[index].Biome, index, item);
			}
		}

		foreach ((Piece.UsageTagFlags flag, (string Name, string[] Prefabs)[] sections) in Categories)
		{
			for (int position = 0; position < sections.Length; position++)
			{
				// One object per section: the menu keys its sections by them.
				Section section = new Section(sections[position].Name, position);
				foreach (string prefab in sections[position].Prefabs)
				{
					SectionByPiece[(flag, prefab)] = section;
				}
			}
		}
	}

	internal static Biome BiomeOf(string? itemPrefab) =>
		itemPrefab != null && BiomeByItem.TryGetValue(itemPrefab, out Biome? biome) ? biome : Other;

	internal static Section? SectionOf(Piece.UsageTagFlags flag, string prefab) =>
		SectionByPiece.TryGetValue((flag, prefab), out Section? section) ? section : null;

	internal static bool HasSections(Piece.UsageTagFlags flag) => Categories.Any(category => category.Flag == flag);

	internal static bool TryGetMove(string prefab, out Piece.UsageTagFlags target) => Moves.TryGetValue(prefab, out target);
}

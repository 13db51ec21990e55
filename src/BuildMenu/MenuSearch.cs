using System;

namespace BetterHammer.BuildMenu;

// The build menu's search box: a leading symbol searches something other than
// a piece's name: "#" a piece's section (the header on screen), "$" a resource
// it needs, and "@" the mod that added it.
internal static class MenuSearch
{
	private const char ModPrefix = '@';
	private const char SectionPrefix = '#';
	private const char MaterialPrefix = '$';

	// true when the text reads as a mod/section/material search (a symbol followed
	// by something to search) - a bare symbol is ordinary text, not a search
	internal static bool HasPrefix(string term) => term.Length > 1 && (term[0] == ModPrefix || term[0] == SectionPrefix || term[0] == MaterialPrefix);

	internal static bool Matches(Piece piece, string sectionTitle, string term)
	{
		// Callers must check HasPrefix first, so term is at least two characters. Values are
		// compared lowercased and without spaces, so the needle only matches if it is lowercase
		// and has no spaces.
		string needle = term.Substring(1);

		switch (term[0])
		{
			case SectionPrefix:
				return Contains(sectionTitle, needle);

			case ModPrefix:
				// A piece with no known source never matches.
				return Contains(ModdedPieces.SourceOf(piece), needle);

			// Every other first character is handled as a material search.
			default:
				return NeedsMaterial(piece, needle);
		}
	}

	// "$iron" finds every piece taking a material whose name contains "iron"
	private static bool NeedsMaterial(Piece piece, string text)
	{
		// Null resources count as none, and null requirements or items are skipped.
		foreach (Piece.Requirement requirement in piece.m_resources ?? Array.Empty<Piece.Requirement>())
		{
			if (requirement?.m_resItem != null && Contains(Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name), text))
			{
				return true;
			}
		}

		return false;
	}

	// the value is compared without spaces and in lower case
	private static bool Contains(string? value, string text) => value != null && value.Replace(" ", "").ToLowerInvariant().Contains(text);
}

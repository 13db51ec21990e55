namespace BetterHammer.BuildMenu;

// How a tab splits its pieces into sections. The toolbar steps through them in this order.
internal enum GroupMode
{
	None,
	// the tab's own grouping: categories, types, favourites' tags, biomes
	Category,
	Material,
	Station,
}

// How the pieces are ordered within each section.
internal enum SortMode
{
	// as grouped
	Default,
	Name,
	// fewest materials first
	Cost,
}

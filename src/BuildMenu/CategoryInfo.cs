namespace BetterHammer.BuildMenu;

// The groups the build menu's categories fall in, in the order they show.
internal enum CategoryGroup
{
	Construction,
	Utility,
	Comfort,
	Food,
	Mods,
}

// One category of the by-usage tab: its tag, title, place in the menu and group.
// Sections are keyed by it, so two categories are equal only when they are the same object.
internal sealed class CategoryInfo
{
	internal CategoryInfo(int tagId, Piece.UsageTagFlags flag, string title, string key, int order, CategoryGroup group)
	{
		TagId = tagId;
		Flag = flag;
		Title = title;
		Key = key;
		Order = order;
		Group = group;
	}

	internal int TagId { get; }
	// 0 for the categories that no usage flag stands for (modded, hidden, other mods' tags)
	internal Piece.UsageTagFlags Flag { get; }
	internal string Title { get; }
	// names the category's sections and their saved state
	internal string Key { get; }
	internal int Order { get; }
	internal CategoryGroup Group { get; }
}

using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace BetterHammer.BuildMenu;

// The tags on the "By material" tab: their sort and which biome a tag lands in.
internal static class MaterialTags
{
	// Orders the tags by biome, then by the material's place within its biome,
	// then by name.
	internal static void Sort(ByMaterialPieceList list)
	{
		List<ByMaterialPieceList.RequirementTagData> sorted = list.m_requirementTags
			.OrderBy(tag => SectionRules.BiomeOf(tag.m_netObjectName).Index)
			.ThenBy(tag => SectionRules.BiomeOf(tag.m_netObjectName).ItemIndex)
			.ThenBy(tag => tag.m_displayNameLocalized, System.StringComparer.CurrentCultureIgnoreCase).ToList();

		// The existing list is cleared and refilled rather than replaced.
		list.m_requirementTags.Clear();
		list.m_requirementTags.AddRange(sorted);

		list.m_availableMajorMaterials = -1;  // recalculated by the next UpdateLookups
		list.UpdateLookups();
	}

	internal static SectionRules.Biome BiomeOfTag(ByMaterialPieceList list, int tagId)
	{
		// A missing tag or resource item passes null to BiomeOf.
		return SectionRules.BiomeOf(list.GetTagById(tagId)?.m_resItem?.gameObject.name);
	}
}

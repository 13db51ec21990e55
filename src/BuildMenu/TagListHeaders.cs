using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterHammer.BuildMenu;

// Titles between the tag buttons: the category groups on the by-usage tab, the biomes on
// the by-material tab. The game rebuilds the tag buttons on its own, so the titles are parked
// aside while it does and placed again after.
internal sealed class TagListHeaders
{
	private const float Height = 26f;

	private readonly BuildUi _ui;
	private readonly TextMeshProUGUI? _fontSource;
	private readonly Transform _parking;
	private readonly List<TextMeshProUGUI> _headers = new();

	internal TagListHeaders(BuildUi ui, TextMeshProUGUI? fontSource)
	{
		_ui = ui;
		_fontSource = fontSource;

		// Anything under this inactive object is hidden and out of the game's way.
		GameObject parking = new("BetterHammer_TagHeaders", typeof(RectTransform));
		parking.SetActive(false);
		_parking = parking.transform;
		_parking.SetParent(ui.transform, false);
	}

	internal void Park()
	{
		foreach (TextMeshProUGUI header in _headers)
		{
			header.transform.SetParent(_parking, false);
		}
	}

	// A title before the first tag button of each group.
	internal void Place()
	{
		Park();
		RectTransform content = _ui.m_tagListScrollContent;
		IPieceList list = _ui.m_pieceLists[_ui.m_currentPieceList];
		if (content == null || !(list is ByUsagePieceList || list is ByMaterialPieceList))
		{
			return;
		}

		int used = 0;
		string? last = null;
		IEnumerable<BuildUiTagButton> buttons = _ui.m_tagButtons
			.Where(button => button != null && button.m_tagId >= 0 && button.transform.parent == content)
			.OrderBy(button => button.transform.GetSiblingIndex());
		foreach (BuildUiTagButton button in buttons)
		{
			string group = GroupOf(list, button.m_tagId);
			if (group == last)
			{
				continue;
			}
			last = group;

			TextMeshProUGUI header = Take(used++);
			header.text = Localization.instance.Localize(group);
			header.transform.SetParent(content, false);
			header.transform.SetSiblingIndex(button.transform.GetSiblingIndex());
		}
	}

	// the $token of the group a tag belongs to
	private string GroupOf(IPieceList list, int tagId)
	{
		if (list is ByMaterialPieceList materials)
		{
			return MaterialTags.BiomeOfTag(materials, tagId).Name;
		}

		// Tags no category knows come with the other mods' ones.
		CategoryGroup group = PieceCategories.Find((ByUsagePieceList)list, _ui.m_currentBuildTool, tagId)?.Group ?? CategoryGroup.Mods;
		return "$betterhammer_group_" + group.ToString().ToLowerInvariant();
	}

	private TextMeshProUGUI Take(int index)
	{
		if (index < _headers.Count)
		{
			return _headers[index];
		}

		// Made under the inactive parking, so the text wakes up with the font already set.
		GameObject header = new("BetterHammer_TagHeader", typeof(RectTransform), typeof(LayoutElement));
		header.transform.SetParent(_parking, false);
		LayoutElement layout = header.GetComponent<LayoutElement>();
		layout.minHeight = Height;
		layout.preferredHeight = Height;

		TextMeshProUGUI text = header.AddComponent<TextMeshProUGUI>();
		if (_fontSource != null)
		{
			text.font = _fontSource.font;
			text.fontSharedMaterial = _fontSource.fontSharedMaterial;
			text.fontSize = _fontSource.fontSize;
		}
		text.color = SectionedGrid.TitleColor;
		text.alignment = TextAlignmentOptions.BottomLeft;
		text.textWrappingMode = TextWrappingModes.NoWrap;
		text.raycastTarget = false;
		_headers.Add(text);
		return text;
	}
}

/*
 * Each button's click handler applies its change to MenuState, relabels all three buttons through
 * Refresh from the stored values, then calls the onChanged callback, so the labels are up to date
 * before the owner reacts. Group and sort settings are read and written under the current tab's
 * key, and each click steps the mode forward one value, wrapping back to the first.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterHammer.BuildMenu;

// Three small buttons right of the search field: the tab's group mode and sort mode, each
// click stepping to the next, and the buildable-only switch. Every change goes to MenuState.
internal sealed class MenuToolbar
{
	/// <summary>
	/// Used both as the LayoutElement's preferred width and as each button's horizontal step.
	/// </summary>
	private const float Width = 130f;
	private const float Gap = 6f;

	private readonly BuildUi _ui;
	private readonly TextMeshProUGUI? _fontSource;
	private readonly Action _onChanged;
	private readonly TextMeshProUGUI _group;
	private readonly TextMeshProUGUI _sort;
	private readonly TextMeshProUGUI _show;

	internal MenuToolbar(BuildUi ui, TextMeshProUGUI? fontSource, TMP_InputField? search, Action onChanged)
	{
		_ui = ui;
		_fontSource = fontSource;
		_onChanged = onChanged;

		// Without a search field, the buttons go under the menu itself and keep default anchors,
		// so only the LayoutElement sizes them.
		RectTransform? field = search != null ? (RectTransform)search.transform : null;
		Transform parent = field != null ? field.parent : ui.transform;
		_group = CreateButton(parent, field, 0, "BetterHammer_Group", () =>
		{
			string key = TabKey();
			MenuState.SetGroup(key, Next(MenuState.GroupOf(key)));
		});
		_sort = CreateButton(parent, field, 1, "BetterHammer_Sort", () =>
		{
			string key = TabKey();
			MenuState.SetSort(key, Next(MenuState.SortOf(key)));
		});
		_show = CreateButton(parent, field, 2, "BetterHammer_Buildable", () => MenuState.BuildableOnly = !MenuState.BuildableOnly);
	}

	// Shows the current tab's values; the grid calls it on each rebuild.
	internal void Refresh()
	{
		string key = TabKey();
		_group.text = Label("group", MenuState.GroupOf(key).ToString());
		_sort.text = Label("sort", MenuState.SortOf(key).ToString());
		_show.text = Label("show", MenuState.BuildableOnly ? "buildable" : "all");
	}

	// the settings are kept per kind of tab, as MenuSections reads them
	private string TabKey() => MenuSections.TabKey(_ui.m_pieceLists[_ui.m_currentPieceList]);

	private static T Next<T>(T value) where T : struct, Enum
	{
		T[] values = Enum.GetValues<T>();
		// Wraps after the last value: for GroupMode, Station (index 3) gives (3 + 1) % 4 = 0,
		// which is None. A value not in the enum gets index -1 and yields the first value.
		return values[(Array.IndexOf(values, value) + 1) % values.Length];
	}

	// "Group: Category" from "$betterhammer_menu_group" and "$betterhammer_menu_group_category"
	private static string Label(string name, string value) =>
		Localization.instance.Localize("$betterhammer_menu_" + name,
			Localization.instance.Localize("$betterhammer_menu_" + name + "_" + value.ToLowerInvariant()));

	private TextMeshProUGUI CreateButton(Transform parent, RectTransform? field, int index, string name, Action change)
	{
		GameObject root = new(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
		RectTransform rect = (RectTransform)root.transform;
		rect.SetParent(parent, false);
		root.GetComponent<LayoutElement>().preferredWidth = Width;
		if (field != null)
		{
			// in a row starting at the field's right edge, as tall as the field
			float left = field.offsetMax.x + Gap + index * (Width + Gap);
			rect.anchorMin = new Vector2(field.anchorMax.x, field.anchorMin.y);
			rect.anchorMax = field.anchorMax;
			rect.pivot = new Vector2(0f, field.pivot.y);
			rect.offsetMin = new Vector2(left, field.offsetMin.y);
			rect.offsetMax = new Vector2(left + Width, field.offsetMax.y);
		}
		root.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
		root.GetComponent<Button>().onClick.AddListener(() =>
		{
			// The change comes first so that Refresh shows the new mode.
			change();
			Refresh();
			_onChanged();
		});

		GameObject label = new("Text", typeof(RectTransform));
		label.SetActive(false);
		RectTransform labelRect = (RectTransform)label.transform;
		labelRect.SetParent(rect, false);
		labelRect.anchorMin = Vector2.zero;
		labelRect.anchorMax = Vector2.one;
		labelRect.offsetMin = Vector2.zero;
		labelRect.offsetMax = Vector2.zero;
		TextMeshProUGUI text = label.AddComponent<TextMeshProUGUI>();
		if (_fontSource != null)
		{
			text.font = _fontSource.font;
			text.fontSharedMaterial = _fontSource.fontSharedMaterial;
			// Text is 80% of the source font's size.
			text.fontSize = _fontSource.fontSize * 0.8f;
		}
		label.SetActive(true);
		text.alignment = TextAlignmentOptions.Center;
		text.textWrappingMode = TextWrappingModes.NoWrap;
		// The text covers the whole button; turning off raycasts lets clicks reach the button's
		// Image underneath.
		text.raycastTarget = false;
		return text;
	}
}

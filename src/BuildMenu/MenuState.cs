using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

namespace BetterHammer.BuildMenu;

// What the build menu keeps across sessions: hidden pieces, each tab's group and sort mode,
// the favourites' hand-made order, collapsed sections and the buildable-only switch.
// Lives in menu.json beside the saved copies, read once and saved on each change.
internal static class MenuState
{
	private sealed class StateFile
	{
		public HashSet<string> Hidden = new();
		[JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
		public Dictionary<string, GroupMode> Group = new();
		[JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
		public Dictionary<string, SortMode> Sort = new();
		// favourites tag name -> prefab names; "" holds the uncategorised pieces
		public Dictionary<string, List<string>> FavoriteOrder = new();
		public HashSet<string> Collapsed = new();
		public bool BuildableOnly;
	}

	private static StateFile? _state;

	private static string FilePath => Path.Combine(Paths.ConfigPath, "BetterHammer", "menu.json");

	private static StateFile State => _state ??= Read(FilePath);

	internal static bool IsHidden(string prefab) => State.Hidden.Contains(prefab);

	// Returns whether the piece is hidden now.
	internal static bool ToggleHidden(string prefab)
	{
		bool hidden = State.Hidden.Add(prefab);
		if (!hidden)
		{
			State.Hidden.Remove(prefab);
		}
		Save();
		return hidden;
	}

	internal static GroupMode GroupOf(string tabKey) => State.Group.GetValueOrDefault(tabKey, GroupMode.Category);

	internal static void SetGroup(string tabKey, GroupMode mode) => SetMode(State.Group, tabKey, mode, GroupMode.Category);

	internal static SortMode SortOf(string tabKey) => State.Sort.GetValueOrDefault(tabKey, SortMode.Default);

	internal static void SetSort(string tabKey, SortMode mode) => SetMode(State.Sort, tabKey, mode, SortMode.Default);

	// Defaults aren't written.
	private static void SetMode<T>(Dictionary<string, T> modes, string tabKey, T mode, T byDefault) where T : struct, Enum
	{
		if (EqualityComparer<T>.Default.Equals(mode, byDefault))
		{
			modes.Remove(tabKey);
		}
		else
		{
			modes[tabKey] = mode;
		}
		Save();
	}

	internal static IReadOnlyList<string> FavoriteOrderOf(string key) =>
		State.FavoriteOrder.TryGetValue(key, out List<string>? order) && order != null ? order : Array.Empty<string>();

	internal static void SetFavoriteOrder(string key, IEnumerable<string> order)
	{
		State.FavoriteOrder[key] = order.ToList();
		Save();
	}

	// A renamed tag keeps its order; an order already saved under the new name gives way.
	internal static void RenameFavoriteOrder(string oldKey, string newKey)
	{
		if (oldKey == newKey || !State.FavoriteOrder.Remove(oldKey, out List<string>? order))
		{
			return;
		}
		State.FavoriteOrder[newKey] = order;
		Save();
	}

	internal static bool IsCollapsed(string sectionKey) => State.Collapsed.Contains(sectionKey);

	internal static void SetCollapsed(string sectionKey, bool collapsed)
	{
		if (collapsed ? State.Collapsed.Add(sectionKey) : State.Collapsed.Remove(sectionKey))
		{
			Save();
		}
	}

	internal static bool BuildableOnly
	{
		get => State.BuildableOnly;
		set
		{
			if (State.BuildableOnly == value)
			{
				return;
			}
			State.BuildableOnly = value;
			Save();
		}
	}

	private static StateFile Read(string path)
	{
		StateFile? state = null;
		if (File.Exists(path))
		{
			try
			{
				state = JsonConvert.DeserializeObject<StateFile>(File.ReadAllText(path));
			}
			catch (Exception exception)
			{
				// Moved aside, as CopyLibrary does, so the next save doesn't overwrite it.
				string unreadable = path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
				Debug.LogError($"BetterHammer: couldn't read {path} ({exception.Message}), moved it to {unreadable}");
				try { File.Move(path, unreadable); } catch (Exception move) { Debug.LogError($"BetterHammer: couldn't move it either: {move.Message}"); }
			}
		}

		// A value written as null in the file counts as empty.
		state ??= new StateFile();
		state.Hidden ??= new HashSet<string>();
		state.Group ??= new Dictionary<string, GroupMode>();
		state.Sort ??= new Dictionary<string, SortMode>();
		state.FavoriteOrder ??= new Dictionary<string, List<string>>();
		state.Collapsed ??= new HashSet<string>();
		return state;
	}

	private static void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
			File.WriteAllText(FilePath, JsonConvert.SerializeObject(_state, Formatting.Indented));
		}
		catch (Exception exception)
		{
			// The change stays in memory.
			Debug.LogError($"BetterHammer: couldn't save the build menu's state to {FilePath}: {exception.Message}");
		}
	}
}

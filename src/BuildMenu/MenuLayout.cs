using BetterHammer.UI;
using HarmonyLib;
using UnityEngine;

namespace BetterHammer.BuildMenu;

// Sizing of the build menu: the bar grows upwards as far as the screen allows,
// and downwards by the build panel's drop.
internal static class MenuLayout
{
	private const float ExtraUp = 120f;
	private const float TopMargin = 40f;

	private static RectTransform? _bar;
	private static Vector2 _size;
	private static Vector2 _position;

	internal static void Apply(BuildUi ui)
	{
		// Found once and cached with its original size and position. If the bar isn't found, _bar
		// stays null and the lookup is retried on the next call.
		if (_bar == null)
		{
			_bar = ui.transform.Find("bar") as RectTransform;

			if (_bar == null)
			{
				Debug.LogWarning("BetterHammer: build menu layout not as expected, leaving its size as it is.");
				return;
			}

			_size = _bar.sizeDelta;
			_position = _bar.anchoredPosition;
		}

		// every call starts from the original values, so calling this again
		// doesn't grow the bar any further
		_bar.sizeDelta = _size;
		_bar.anchoredPosition = _position;

		// most of the extra goes upwards, but no higher than the top of the screen,
		// which depends on the UI scale the player set
		float up = Mathf.Min(ExtraUp, Mathf.Max(0f, SpaceAbove() - TopMargin));
		float down = BuildPanel.Drop();

		_bar.sizeDelta = _size + new Vector2(0f, up + down);
		// Example: up 60, down 20 makes the bar 80 taller and moves its centre 20 up. With a
		// centred pivot, the top rises 60 and the bottom drops 20.
		_bar.anchoredPosition = _position + new Vector2(0f, (up - down) / 2f);
	}

	// distance from the bar's top edge to the canvas's, at the bar's scale
	private static float SpaceAbove()
	{
		Canvas canvas = _bar!.GetComponentInParent<Canvas>();
		float scale = _bar.lossyScale.y;
		// No canvas, or a zero scale, counts as no room above and avoids a division by zero.
		if (canvas == null || scale <= 0f)
		{
			return 0f;
		}

		var corners = new Vector3[4];
		((RectTransform)canvas.rootCanvas.transform).GetWorldCorners(corners);
		// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so [1].y is the
		// top edge.
		float ceiling = corners[1].y;

		_bar.GetWorldCorners(corners);
		return (ceiling - corners[1].y) / scale;
	}
}

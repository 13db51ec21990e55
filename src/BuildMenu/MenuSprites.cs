using UnityEngine;

namespace BetterHammer.BuildMenu;

// Programmatic sprites for the build menu - built once and reused.
internal static class MenuSprites
{
	private const int Size = 32;

	// a downward-pointing arrowhead, anti-aliased; the pixels are computed here.
	private static Sprite CreateDownArrow()
	{
		var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };

		// Texture rows count upwards, so the wide edge sits at y = 25 and the tip at y = 5. Listed
		// left, right, bottom, the vertices run clockwise, which Edge needs for the inside to come
		// out positive.
		Vector2 left = new Vector2(3f, Size - 7f), right = new Vector2(Size - 3f, Size - 7f), bottom = new Vector2(Size / 2f, 5f);
		var pixels = new Color32[Size * Size];

		for (int y = 0; y < Size; y++)
		{
			for (int x = 0; x < Size; x++)
			{
				// Each pixel is sampled at its centre.
				Vector2 point = new Vector2(x + 0.5f, y + 0.5f);

				// signed distance to each edge; inside is positive
				float distance = Mathf.Min(Edge(left, right, point), Mathf.Min(Edge(right, bottom, point), Edge(bottom, left, point)));
				// Alpha ramps across one pixel: distance 0 gives about 127, +0.5 or more is
				// opaque, and -0.5 or less is transparent.
				byte alpha = (byte)(Mathf.Clamp01(distance + 0.5f) * 255f);

				pixels[y * Size + x] = new Color32(255, 255, 255, alpha);
			}
		}

		texture.SetPixels32(pixels);
		texture.Apply();

		return Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
	}

	private static float Edge(Vector2 a, Vector2 b, Vector2 p)
	{
		Vector2 normal = (b - a).normalized;
		// Because the normal is unit length, the result is a distance in pixels. It is positive to
		// the right of a→b; for left→right it is 25 - p.y.
		return normal.x * (a.y - p.y) - normal.y * (a.x - p.x);
	}

	/// <summary>
	/// Built when the class is first used, then shared.
	/// </summary>
	internal static Sprite DownArrow { get; } = CreateDownArrow();
}

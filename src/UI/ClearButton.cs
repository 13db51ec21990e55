/*
 * Adds a clear button to a text input field: Add places a child at the field's right edge with a
 * Button whose click empties the text and deactivates the field. It also attaches a Sync
 * component, whose Update shows the cross each frame only while the field has text. Every button
 * shares one cross sprite that is drawn in code on first use and cached in _sprite.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterHammer.UI {
    // A red cross button at the field's right end that clears the field and deactivates it.
    internal static class ClearButton {
        private const float Size = 22f;
        private const float Margin = 4f;
        private static readonly Color Colour = new(0.85f, 0.2f, 0.15f);
        private static Sprite _sprite;
        private sealed class Sync : MonoBehaviour {
            public TMP_InputField Field;
            public GameObject Cross;
            private void Update() {
                var showing = Field != null && Field.text.Length > 0;
                if (Cross != null && Cross.activeSelf != showing) Cross.SetActive(showing);
            }
        }
        internal static void Add(TMP_InputField field) {
            // Returning early when the named child already exists stops a second call from
            // shrinking the viewport again or adding a second Sync.
            if (field == null || field.transform.Find("BetterHammer_Clear") != null) return;
            var go = new GameObject("BetterHammer_Clear", typeof(RectTransform), typeof(Image), typeof(Button));
            var rect = (RectTransform)go.transform;
            rect.SetParent(field.transform, false);
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            // With the pivot and anchors on the right edge, an x of -Margin sets the cross Margin
            // units inside the field's right edge, centred vertically.
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(Size, Size);
            rect.anchoredPosition = new Vector2(-Margin, 0f);
            var image = go.GetComponent<Image>();
            image.sprite = Sprite();
            image.color = Colour;
            image.preserveAspect = true;
            var button = go.GetComponent<Button>();
            button.targetGraphic = image;
            // Mode None keeps keyboard and controller navigation from landing on the cross.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => { field.text = ""; field.DeactivateInputField(); });
            // Makes room for the cross at the right of the text.
            if (field.textViewport != null) field.textViewport.offsetMax = new Vector2(field.textViewport.offsetMax.x - Size - Margin, field.textViewport.offsetMax.y);
            // The cross shows only while the field holds text.
            var sync = field.gameObject.AddComponent<Sync>();
            sync.Field = field;
            sync.Cross = go;
            // This sets the starting state before Sync's first Update runs.
            go.SetActive(field.text.Length > 0);
        }
        private static Sprite Sprite() {
            if (_sprite != null) return _sprite;
            const int size = 32;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++) {
                    var px = x + 0.5f;
                    var py = y + 0.5f;
                    // Only pixel centres between 6 and 26 on both axes can be drawn, which keeps a
                    // margin around the cross.
                    var inArm = px >= 6 && px <= size - 6 && py >= 6 && py <= size - 6;
                    // d1 is the distance to the diagonal x = y, and d2 is the distance to the
                    // diagonal x + y = size.
                    var d1 = Mathf.Abs(px - py) / Mathf.Sqrt(2f);
                    var d2 = Mathf.Abs(px + py - size) / Mathf.Sqrt(2f);
                    // Alpha is 1 up to 2.1 px from a diagonal and fades to 0 at 3.1 px, which
                    // antialiases the strokes. For example, pixel (18,15) has d1 = 3/√2 ≈ 2.12, so
                    // its alpha is about 0.98.
                    var alpha = inArm ? Mathf.Clamp01(3.1f - Mathf.Min(d1, d2)) : 0f;
                    // The pixels are white so that Image.color tints the cross to Colour.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255));
                }
            texture.SetPixels32(pixels);
            texture.Apply();
            _sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            _sprite.hideFlags = HideFlags.HideAndDontSave;
            return _sprite;
        }
    }
}

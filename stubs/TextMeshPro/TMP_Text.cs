// Stand-in for TextMeshPro's text components, font asset and text option enums: the text and its settings are
// plain data; no text is rendered, measured or auto-sized.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        [field: SerializeField]
        public string text { get; set; } = "";
        [field: SerializeField]
        public float fontSize { get; set; } = 36f;
        [field: SerializeField]
        public float fontSizeMin { get; set; } = 18f;
        [field: SerializeField]
        public float fontSizeMax { get; set; } = 72f;
        [field: SerializeField]
        public bool enableAutoSizing { get; set; }
        [field: SerializeField]
        public TMP_FontAsset font { get; set; }
        [field: SerializeField]
        public Material fontSharedMaterial { get; set; }
        [field: SerializeField]
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        [field: SerializeField]
        public bool richText { get; set; } = true;
        [field: SerializeField]
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_FontAsset : Object
    {
    }

    /// <summary>
    /// Only five of TextMeshPro's alignment options are defined here; the real enum has many more.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        MidlineLeft = 4097,
    }

    /// <summary>
    /// TextMeshPro also defines whitespace-preserving wrapping modes, which are absent here.
    /// </summary>
    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
    }
}

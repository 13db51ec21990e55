// Stand-in for Unity UI's layout parts: layout groups, LayoutElement, ContentSizeFitter and RectOffset are plain
// data holders; LayoutRebuilder does nothing (no layout is computed).
using System;

namespace UnityEngine.UI
{
    public class LayoutElement : MonoBehaviour
    {
        [field: SerializeField]
        public float minWidth { get; set; } = -1f;
        [field: SerializeField]
        public float minHeight { get; set; } = -1f;
        [field: SerializeField]
        public float preferredWidth { get; set; } = -1f;
        [field: SerializeField]
        public float preferredHeight { get; set; } = -1f;
        [field: SerializeField]
        public float flexibleWidth { get; set; } = -1f;
        [field: SerializeField]
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        [field: SerializeField]
        public RectOffset padding { get; set; } = new RectOffset();
        [field: SerializeField]
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [field: SerializeField]
        public float spacing { get; set; }
        [field: SerializeField]
        public bool childControlWidth { get; set; } = true;
        [field: SerializeField]
        public bool childControlHeight { get; set; } = true;
        [field: SerializeField]
        public bool childForceExpandWidth { get; set; } = true;
        [field: SerializeField]
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner
        {
            UpperLeft = 0,
        }

        public enum Axis
        {
            Horizontal = 0,
        }

        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
        }

        [field: SerializeField]
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        [field: SerializeField]
        public Vector2 spacing { get; set; }
        [field: SerializeField]
        public Corner startCorner { get; set; }
        [field: SerializeField]
        public Axis startAxis { get; set; }
        [field: SerializeField]
        public Constraint constraint { get; set; }
        [field: SerializeField]
        public int constraintCount { get; set; } = 2;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            PreferredSize = 2
        }

        [field: SerializeField]
        public FitMode horizontalFit { get; set; }
        [field: SerializeField]
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Unity rebuilds layoutRoot and its children at once, so sizes read right after this call
        /// change there; here they stay as they were set.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        [field: SerializeField]
        public int left { get; set; }
        [field: SerializeField]
        public int right { get; set; }
        [field: SerializeField]
        public int top { get; set; }
        [field: SerializeField]
        public int bottom { get; set; }

        public int horizontal => left + right;
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        LowerRight = 8
    }
}

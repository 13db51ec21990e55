// Stand-in for Unity's RectTransform and RectTransformUtility: anchors, pivot, size and anchored position,
// with the local position and world corners worked out from them (no layout). Screen and world share one plane;
// a screen point is over a rect when the object under the pointer is inside it.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        [SerializeField]
        private Vector2 _anchoredPosition;
        [SerializeField]
        private float _z;

        internal RectTransform()
        {
        }

        [field: SerializeField]
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField]
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField]
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField]
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => _anchoredPosition;
            set => _anchoredPosition = value;
        }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                _anchoredPosition += Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => _anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                _anchoredPosition += Scale(change, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Scale(ParentRect().size, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 anchor = AnchorPoint();
            return new Vector3(anchor.x + _anchoredPosition.x, anchor.y + _anchoredPosition.y, _z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            Vector2 anchor = AnchorPoint();
            _anchoredPosition = new Vector2(value.x - anchor.x, value.y - anchor.y);
            _z = value.z;
        }

        private Vector2 AnchorPoint()
        {
            Rect parent = ParentRect();
            return new Vector2(
                parent.x + parent.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                parent.y + parent.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }

        private Rect ParentRect() => parent is RectTransform rectParent ? rectParent.rect : default;

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The cam argument is ignored: the screen point is used directly as world x and y, and z
        /// is solved on the rect's plane. This matches Unity only when cam is null; with a camera,
        /// Unity casts a ray through it.
        /// </summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 normal = rect.rotation * Vector3.forward;
            if (Mathf.Abs(normal.z) < 1e-6f)
                return false;
            Vector3 onPlane = rect.position;
            float z = (Vector3.Dot(normal, onPlane) - normal.x * screenPoint.x - normal.y * screenPoint.y) / normal.z;
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, z);
            return true;
        }

        // With no layout every rect of a list sits in the same place, so the point is over the rect when the
        // object under the pointer (EventSystem.pointerOver) lies inside it.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            GameObject over = EventSystems.EventSystem.current.pointerOver;
            return rect != null && over != null && over.transform.IsChildOf(rect);
        }
    }
}

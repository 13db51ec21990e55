// Stand-in for Unity's EventSystem and pointer event data: the current event system (made on first use)
// keeps the selected object and what the pointer is over; the drag handler interfaces are the ones UI parts implement. No raycasting.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        private static EventSystem _current;

        public static EventSystem current
        {
            get
            {
                if (_current == null)
                    _current = new GameObject("EventSystem").AddComponent<EventSystem>();
                return _current;
            }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        // What the mouse pointer is over; set by the game's input, since the stand-in has no UI raycaster.
        public GameObject pointerOver { get; set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void Awake()
        {
            if (_current == null)
                _current = this;
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem)
            : base(eventSystem)
        {
        }

        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public Camera pressEventCamera => null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IInitializePotentialDragHandler : IEventSystemHandler
    {
        void OnInitializePotentialDrag(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}

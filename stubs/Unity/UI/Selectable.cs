// Stand-in for Unity UI's Selectable, Navigation, Button and ScrollRect: navigation and click events as data;
// selecting goes through the current EventSystem; ScrollRect's drag handlers do nothing (no scrolling).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
        }

        [field: SerializeField]
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        [field: SerializeField]
        public Transition transition { get; set; } = Transition.ColorTint;
        [field: SerializeField]
        public Graphic targetGraphic { get; set; }
        [field: SerializeField]
        public bool interactable { get; set; } = true;

        /// <summary>
        /// Only the interactable flag counts here; Unity also requires every enclosing CanvasGroup
        /// to allow interaction.
        /// </summary>
        public bool IsInteractable() => interactable;

        public void Select() => EventSystem.current.SetSelectedGameObject(gameObject);
    }

    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class ScrollRect : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [field: SerializeField]
        public RectTransform content { get; set; }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
        }
    }
}

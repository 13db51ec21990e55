using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BetterHammer.BuildMenu
{
    /// <summary>
    /// Dragging a piece button of a favorites category onto another place.
    ///
    /// Every other drag is forwarded to the menu's scroll, so that the menu still scrolls when it is
    /// dragged with the mouse over a piece.
    /// </summary>
    internal sealed class PieceDrag : MonoBehaviour,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private BuildUiPieceButton _button;
        private ScrollRect _scroll;
        private DragGhost _ghost;
        private bool _forwarding;

        internal void Init(BuildUiPieceButton button, ScrollRect scroll) { _button = button; _scroll = scroll; }

        /// <summary>
        /// Handling drag events here keeps them from reaching the ScrollRect above, so each event
        /// is passed on by hand. This one always is, because the kind of drag is only decided in
        /// OnBeginDrag.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData) => _scroll.OnInitializePotentialDrag(eventData);

        public void OnBeginDrag(PointerEventData eventData)
        {
            var grid = SectionedGrid.Current;
            // Decided once per drag, and OnDrag and OnEndDrag follow that choice. Only a
            // left-button drag of a button in a favorites section, in a menu that allows
            // arranging, moves a piece.
            _forwarding = eventData.button != PointerEventData.InputButton.Left
                      || grid == null
                      || !FavoriteSections.CanArrange(grid.Ui)
                      || grid.FavoriteTagOf(_button) == null;
            // A forwarded drag goes straight to the scroll and gets no ghost.
            if (_forwarding) { _scroll.OnBeginDrag(eventData); return; }

            _ghost = DragGhost.ForIcon(_button.m_icon, eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_forwarding) { _scroll.OnDrag(eventData); return; }
            // Made again when the button comes back mid-drag, after OnDisable took the ghost down.
            (_ghost ??= DragGhost.ForIcon(_button.m_icon, eventData)).Follow(eventData);
        }

        /// <summary>
        /// A button closed or destroyed mid-drag gets no end-drag, so its ghost is taken down here.
        /// </summary>
        private void OnDisable() { _ghost?.Destroy(); _ghost = null; }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (_forwarding)
            {
                _scroll.OnEndDrag(eventData);
                return;
            }

            _ghost?.Destroy();
            _ghost = null;

            // Looked up again, since the grid may have changed or closed during the drag.
            var grid = SectionedGrid.Current;
            if (grid == null) return;

            int? fromTag = grid.FavoriteTagOf(_button);
            // A drop outside any place the grid accepts moves nothing.
            if (fromTag == null || !grid.TryGetDrop(eventData, out int toTag, out List<Piece> pieces, out Piece target))
                return;

            FavoriteSections.MovePiece(grid.Ui, _button.Piece, fromTag.Value, toTag, pieces, target);
            grid.Rearranged();
        }
    }

    /// <summary>
    /// Dragging one of the favorites' tabs in the tab bar onto another one to move it.
    /// </summary>
    internal sealed class TagDrag : MonoBehaviour,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private BuildUi _ui;
        private BuildUiTagButton _button;
        private ScrollRect _scroll;
        private DragGhost _ghost;
        private bool _forwarding;

        internal void Init(BuildUi ui, BuildUiTagButton button, ScrollRect scroll)
        {
            _ui = ui;
            _button = button;
            _scroll = scroll;

            // Right-clicking one of the custom favorites categories asks for its new name.
            var input = button.GetComponent<UIInputHandler>();
            // The favorites check runs at click time, since the current piece list may have
            // changed since Init.
            if (input != null) input.m_onRightClick += (_ => { if (IsFavoriteCategory()) FavoriteSections.OpenRename(_ui, _button.m_tagId); });
        }

        private bool IsFavoriteCategory() => IsRenameTarget(_ui, _button);

        /// <summary>
        /// True when the button is one of the favorites list's custom categories, the ones that a
        /// player may delete.
        /// </summary>
        internal static bool IsRenameTarget(BuildUi ui, BuildUiTagButton button) =>
            button != null && ui.m_pieceLists[ui.m_currentPieceList] is FavoritePieceList && button.m_canDeleteTag && button.m_tagId >= 0;

        public void OnInitializePotentialDrag(PointerEventData eventData) => _scroll.OnInitializePotentialDrag(eventData);

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Non-left drags, and drags of tabs that aren't custom favorites categories, scroll
            // the tab bar instead.
            _forwarding = eventData.button != PointerEventData.InputButton.Left || !IsFavoriteCategory();
            if (_forwarding) { _scroll.OnBeginDrag(eventData); return; }

            _ghost = DragGhost.ForText(_button.CurrentText, _button.GetComponentInChildren<TextMeshProUGUI>(), eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_forwarding) { _scroll.OnDrag(eventData); return; }
            // Made again when the tab comes back mid-drag, after OnDisable took the ghost down.
            (_ghost ??= DragGhost.ForText(_button.CurrentText, _button.GetComponentInChildren<TextMeshProUGUI>(), eventData)).Follow(eventData);
        }

        /// <summary>
        /// A tab closed or destroyed mid-drag gets no end-drag, so its ghost is taken down here.
        /// </summary>
        private void OnDisable() { _ghost?.Destroy(); _ghost = null; }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (_forwarding)
            {
                _scroll.OnEndDrag(eventData);
                return;
            }

            _ghost?.Destroy();
            _ghost = null;

            var hovered = eventData.pointerCurrentRaycast.gameObject;
            // The raycast may hit a child of the tab, such as its label, so the tab button is
            // searched upwards.
            var target = hovered != null ? hovered.GetComponentInParent<BuildUiTagButton>() : null;
            // Dropping a tab on itself, or on a tab the player can't delete, does nothing.
            if (target != null && target != _button && target.m_canDeleteTag && target.m_tagId >= 0)
            {
                FavoriteSections.MoveCategory(_ui, _button.m_tagId, target.m_tagId);
            }
        }
    }

    /// <summary>
    /// The translucent copy of a button that follows the cursor during a drag.
    /// </summary>
    internal sealed class DragGhost
    {
        /// <summary>
        /// How opaque the copy is.
        /// </summary>
        private const float Alpha = 0.7f;

        private readonly RectTransform _rect;
        private readonly RectTransform _canvas;

        private DragGhost(RectTransform rect, RectTransform canvas)
        {
            _rect = rect;
            _canvas = canvas;
        }

        internal static DragGhost ForIcon(Image icon, PointerEventData eventData)
        {
            var ghost = Create(icon, out GameObject root);
            var image = root.AddComponent<Image>();
            image.sprite = icon.sprite;
            image.preserveAspect = true;
            image.color = new Color(1f, 1f, 1f, Alpha);
            // Kept out of raycasts, so the ghost under the cursor doesn't hide the drop target
            // that OnEndDrag reads from pointerCurrentRaycast.
            image.raycastTarget = false;
            // Same size as the icon on screen.
            ghost._rect.sizeDelta = ((RectTransform)icon.transform).rect.size;
            ghost.Follow(eventData);
            return ghost;
        }

        internal static DragGhost ForText(string text, TextMeshProUGUI source, PointerEventData eventData)
        {
            var ghost = Create(source, out GameObject root);
            // Added while inactive, so the text component's Awake runs only on activation, after
            // the source's font and material are copied.
            root.SetActive(false);
            var copy = root.AddComponent<TextMeshProUGUI>();
            if (source != null)
            {
                copy.font = source.font;
                copy.fontSharedMaterial = source.fontSharedMaterial;
                copy.fontSize = source.fontSize;
            }
            root.SetActive(true);

            copy.text = text;
            copy.color = new Color(SectionedGrid.TitleColor.r, SectionedGrid.TitleColor.g, SectionedGrid.TitleColor.b, Alpha);
            copy.textWrappingMode = TextWrappingModes.NoWrap;
            copy.raycastTarget = false;
            // A fixed 200 × 30 box; NoWrap keeps a longer name on one line.
            ghost._rect.sizeDelta = new Vector2(200f, 30f);
            ghost.Follow(eventData);
            return ghost;
        }

        private static DragGhost Create(Component near, out GameObject root)
        {
            var nearCanvas = near != null ? near.GetComponentInParent<Canvas>() : null;
            var canvas = nearCanvas != null ? (RectTransform)nearCanvas.rootCanvas.transform : null;

            root = new GameObject("BetterHammer_DragGhost", typeof(RectTransform));
            var rect = (RectTransform)root.transform;
            // Parented to the root canvas and made the last sibling, so it draws above everything
            // else in that canvas. With no canvas found it has no parent, and Follow never moves
            // it.
            rect.SetParent(canvas, false);
            rect.SetAsLastSibling();

            return new DragGhost(rect, canvas);
        }

        internal void Follow(PointerEventData eventData)
        {
            if (_rect == null || _canvas == null) return;
            // A point that can't be mapped onto the canvas leaves the ghost where it was.
            if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(_canvas, eventData.position, eventData.pressEventCamera, out Vector3 world)) return;

            _rect.position = world;
        }

        internal void Destroy()
        {
            // Unity destroys the object at the end of the frame. The null check covers a ghost
            // whose object is already gone.
            if (_rect != null) Object.Destroy(_rect.gameObject);
        }
    }
}

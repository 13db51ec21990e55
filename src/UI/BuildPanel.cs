using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterHammer.UI {
    // Adds hidden requirement slots to the build panel up to MaxSlots, widens the panel to the
    // number of slots in use and keeps it above the build hints line.
    internal static class BuildPanel {
        internal const int MaxSlots = 10;
        private const int SlotGrowth = 2;
        private const float SlotStep = 66f;
        private const float HintGap = 12f;
        private const float DescriptionMinFontSize = 12f;
        // The number of slots the game starts with.
        internal static int BaseSlots { get; private set; } = 6;
        internal static int AvailableSlots => _panel != null ? MaxSlots : BaseSlots;
        // The smallest width, in steps of SlotGrowth from BaseSlots, that holds `needed` slots,
        // capped at AvailableSlots.
        internal static int WidthFor(int needed) {
            // With 6 base slots: 7 needed gives 8, 9 gives 10, 12 stays at 10, and 6 or fewer
            // gives 6.
            var width = BaseSlots;
            while (width < needed && width < AvailableSlots) width = Mathf.Min(width + SlotGrowth, AvailableSlots);
            return width;
        }
        private static Hud _setUp;
        private static RectTransform _panel, _requirements, _top, _buildIcon, _snappingIcon;
        private static Vector2 _panelSize, _requirementsSize, _topSize, _buildIconPosition, _snappingIconPosition;
        private static float _baseY;
        internal static void BeforeSetupPieceInfo(Hud hud) {
            if (_setUp != hud) {
                _setUp = hud;
                // -1 matches no slot count, so the next SetWidth applies sizes to this Hud's
                // panel.
                _width = -1;
                _panel = AddSlots(hud);
                _baseY = _panel != null ? _panel.anchoredPosition.y : 0f;
            }
            if (_panel != null) KeepClearOfHints();
        }
        // Moves the panel so that its base bottom sits HintGap above the build hints line.
        private static void KeepClearOfHints() {
            if (!TryGetBaseBottom(out var baseBottom, out var hintsTop, out var scale)) return;
            // World distances are divided by lossyScale to get anchored units: with hintsTop 100,
            // baseBottom 110 and scale 2 the target is 100 + 24, giving _baseY + 7.
            var anchoredY = _baseY + (hintsTop + HintGap * scale - baseBottom) / scale;
            if (Mathf.Abs(_panel.anchoredPosition.y - anchoredY) > 0.01f)
                _panel.anchoredPosition = new Vector2(_panel.anchoredPosition.x, anchoredY);
        }
        // How far, in anchored units, the panel's base position reaches below HintGap above the
        // build hints line, 0 when it doesn't.
        internal static float Drop() {
            // Equals how far KeepClearOfHints lowers the panel from its base position; a panel
            // that has to move up gives 0.
            return _panel != null && TryGetBaseBottom(out var baseBottom, out var hintsTop, out var scale)
                ? Mathf.Max(0f, (baseBottom - hintsTop - HintGap * scale) / scale) : 0f;
        }
        private static bool TryGetBaseBottom(out float baseBottom, out float hintsTop, out float scale) {
            baseBottom = hintsTop = 0f;
            var hints = KeyHints.instance != null && KeyHints.instance.m_buildHints != null
                ? KeyHints.instance.m_buildHints.transform.Find("Keyboard") : null;
            // Read before the check so the out value is always set; a zero scale would divide by
            // zero.
            scale = _panel.lossyScale.y;
            if (hints is not RectTransform hintsRect || scale <= 0) return false;
            var corners = new Vector3[4];
            hintsRect.GetWorldCorners(corners);
            // World corners run bottom-left, top-left, top-right, bottom-right, so [1] is the top
            // and [0] the bottom.
            hintsTop = corners[1].y;
            _panel.GetWorldCorners(corners);
            // Subtracts the panel's current offset from _baseY, so this is where the bottom would
            // sit unmoved; measuring the moved panel would make each call chase its own previous
            // move.
            baseBottom = corners[0].y - (_panel.anchoredPosition.y - _baseY) * scale;
            return true;
        }
        // Returns the sized panel container, null when this UI isn't recognised.
        private static RectTransform AddSlots(Hud hud) {
            var items = hud.m_requirementItems;
            BaseSlots = items.Length;
            _requirements = items.Length > 0 ? items[0].transform.parent as RectTransform : null;
            var panel = _requirements != null ? _requirements.parent as RectTransform : null;
            _top = panel != null ? panel.Find("selected_piece") as RectTransform : null;
            // Also fails with no requirement items, and when the game already has MaxSlots or
            // more; every later call then does nothing.
            if (_top == null || hud.m_buildIcon == null || items.Length >= MaxSlots) {
                Debug.LogWarning("BetterHammer: build panel layout not as expected, leaving it as it is.");
                return null;
            }
            var all = items.ToList();
            var template = items[items.Length - 1];
            var templateRect = (RectTransform)template.transform;
            for (var i = 1; i <= MaxSlots - items.Length; i++) {
                var clone = Object.Instantiate(template, _requirements, false);
                // Names continue the base numbering: with 6 slots the clones are (6) to (9).
                clone.name = "BetterHammer_res_bkg (" + (items.Length + i - 1) + ")";
                // Extra slots start hidden.
                clone.SetActive(false);
                // Each clone goes one step further right of the last slot.
                ((RectTransform)clone.transform).anchoredPosition = templateRect.anchoredPosition + new Vector2(SlotStep * i, 0f);
                all.Add(clone);
            }
            hud.m_requirementItems = all.ToArray();
            _buildIcon = (RectTransform)hud.m_buildIcon.transform;
            _snappingIcon = hud.m_snappingIcon != null ? (RectTransform)hud.m_snappingIcon.transform : null;
            // Baselines are read once, before any widening; SetWidth always adds to these, so
            // repeated calls never accumulate.
            _panelSize = panel.sizeDelta;
            _requirementsSize = _requirements.sizeDelta;
            _topSize = _top.sizeDelta;
            _buildIconPosition = _buildIcon.anchoredPosition;
            _snappingIconPosition = _snappingIcon != null ? _snappingIcon.anchoredPosition : Vector2.zero;
            // Keeps the piece description from shrinking below DescriptionMinFontSize.
            var description = hud.m_pieceDescription;
            if (description != null) description.fontSizeMin = Mathf.Min(DescriptionMinFontSize, description.fontSizeMax);
            return panel;
        }
        internal static void SetWidth(int slots) {
            if (_panel == null) return;
            slots = Mathf.Clamp(slots, BaseSlots, MaxSlots);
            if (slots == _width) return;
            _width = slots;
            // The panel grows by SlotStep per extra slot; the build icon and the snapping icon
            // move out by half of that on either side.
            var widen = SlotStep * (slots - BaseSlots);
            // Example: 10 slots widen the panel by 264 and move each icon 132 out.
            var growth = new Vector2(widen, 0f);
            _panel.sizeDelta = _panelSize + growth;
            _requirements.sizeDelta = _requirementsSize + growth;
            _top.sizeDelta = _topSize + growth;
            _buildIcon.anchoredPosition = _buildIconPosition - new Vector2(widen / 2f, 0f);
            if (_snappingIcon != null) _snappingIcon.anchoredPosition = _snappingIconPosition + new Vector2(widen / 2f, 0f);
        }
        private static int _width = -1;
    }
}

/*
 * Adds a box of extra key hints beside the game's build hints while the hammer is in place mode,
 * built from copies of parts of the vanilla "Keyboard/Copy" and rotate hints. A Harmony postfix on
 * KeyHints.UpdateHints calls Update on every call. Update hides the box when its conditions fail
 * and builds it lazily through Create. It then sets each row's CanvasGroup alpha, swaps
 * alternative labels and has AlignStacks position the two stacks. Create lays out a left and a
 * right vertical stack with one row per Hint and gives matching columns a common width. Reset
 * drops the static references once the game UI destroys the box, so Create runs again, and
 * UpdateAbortHint swaps the build menu text while a piece is being moved.
 */
using System;
using System.Collections.Generic;
using BetterHammer.Core;
using BetterHammer.History;
using BetterHammer.Structures;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterHammer.UI
{
    /// <summary>
    /// Key Hints box UI.
    /// </summary>
    internal static class KeyHintUI
    {
        /// <summary>
        /// Passed to the Feature attribute on the Harmony patch class below.
        /// </summary>
        internal const string Feature = "Key hints";

        /// <summary>
        /// Name of the created root object; each stack's name is this with the side appended.
        /// </summary>
        private const string ContainerName = "BetterHammer_KeyHints";
        /// <summary>
        /// Key token that places a copy of the vanilla mouse wheel icon instead of a key button.
        /// </summary>
        private const string ScrollIcon = "@scroll";

        /// <summary>
        /// Applied to every cloned text with auto sizing off, so measured label widths are
        /// predictable when EqualiseWidths compares them.
        /// </summary>
        private const float LabelFontSize = 16f;
        private const float IconHeight = 32f; // keeps the scroll wheel at the same layout height as the button sprites
        private const float IconScale = 1.8f; // ...but drawn larger
        /// <summary>
        /// Vertical gap between rows of the right stack; the left stack uses LeftRowSpacing
        /// instead.
        /// </summary>
        private const float RowSpacing = 16f;

        /// <summary>
        /// The left stack's top-left corner goes this far right and down from the screen's
        /// top-left, multiplied by the screen's lossy scale.
        /// </summary>
        private static readonly Vector2 LeftStackOffset = new Vector2(16f, 190f);
        private const float LeftRowSpacing = 10f;
        /// <summary>
        /// Raises the right stack's bottom edge above the rotate hint's top, multiplied by the
        /// stack's lossy Y scale.
        /// </summary>
        private const float RightStackLift = 12f;

        // A key token after this one shows no "+" before it
        private const string NoPlus = "@noplus";

        /// <summary>
        /// Placeholder tokens that ExpandShortcuts replaces with the keys currently bound to
        /// delete, clear, undo and redo.
        /// </summary>
        private const string DeleteKey = "@delete";
        private const string ClearKey = "@clear";
        private const string UndoKey = "@undo";
        private const string RedoKey = "@redo";

        /// <summary>
        /// Rows in display order within each side. Side picks the stack and Keys lists tokens
        /// joined by "+". On every visible Update, Visibility and the optional Feature decide
        /// whether the row is drawn. The Hint objects outlive Reset; only their UI references are
        /// rebuilt.
        /// </summary>
        private static readonly List<Hint> Hints = new List<Hint>(16)
        {
            new Hint { Label = "$betterhammer_hint_move", AltLabel = "$betterhammer_hint_move_selection",
                UseAltLabel = () => _movesSelection, Side = Side.Left, Keys = new[] { "Left Ctrl", "$button_mouse2" }, Visibility = HintVisibility.Always },
            new Hint { Label = "$betterhammer_hint_select", Side = Side.Left, Keys = new[] { "Left Alt", "$button_mouse2" }, Visibility = HintVisibility.Always },
            new Hint { Label = "$betterhammer_hint_select_connected", Side = Side.Left, Keys = new[] { "Left Alt", "Left Shift", "$button_mouse2" }, Visibility = HintVisibility.Always },
            new Hint { Label = "$betterhammer_hint_deselect", Side = Side.Left, Keys = new[] { "Left Alt", "$button_mouse1" }, Visibility = HintVisibility.SelectionOnly },
            new Hint { Label = "$betterhammer_hint_deselect_connected", Side = Side.Left, Keys = new[] { "Left Alt", "Left Shift", "$button_mouse1" }, Visibility = HintVisibility.SelectionOnly },
            new Hint { Label = "$betterhammer_hint_copy_selection", Side = Side.Left, Keys = new[] { "Left Alt", "$button_mouse0" }, Visibility = HintVisibility.SelectionOnly },
            new Hint { Label = "$betterhammer_hint_cut_selection", Side = Side.Left, Keys = new[] { "Left Alt", "Left Shift", "$button_mouse0" }, Visibility = HintVisibility.SelectionOnly },
            new Hint { Label = "$betterhammer_hint_delete_selection", Side = Side.Left, Keys = new[] { DeleteKey }, Visibility = HintVisibility.SelectionOnly },
            new Hint { Label = "$betterhammer_hint_clear_selection", AltLabel = "$betterhammer_hint_reselect",
                UseAltLabel = () => MultiCopy.CanReselect, Side = Side.Left, Keys = new[] { ClearKey }, Visibility = HintVisibility.SelectionOrReselect },
            new Hint { Label = "$betterhammer_hint_copy_piece", Side = Side.Right, Keys = new[] { "Left Shift", "$KEY_TabLeft", NoPlus, "$KEY_TabRight" }, Visibility = HintVisibility.CopyOnly },
            new Hint { Label = "$betterhammer_hint_undo", Side = Side.Right, Keys = new[] { UndoKey }, Visibility = HintVisibility.UndoOnly },
            new Hint { Label = "$betterhammer_hint_redo", Side = Side.Right, Keys = new[] { RedoKey }, Visibility = HintVisibility.RedoOnly },
            new Hint { Label = "$betterhammer_hint_repair", Side = Side.Right, Keys = new[] { "Left Shift", "$button_mouse1" }, Visibility = HintVisibility.Always },
            new Hint { Label = "$betterhammer_hint_grid", Side = Side.Right, Keys = new[] { "Left Ctrl", "$button_mouse1" }, Visibility = HintVisibility.BuildOnly, Feature = "Build grid" },
            new Hint { Label = "$betterhammer_hint_grid_distance", Side = Side.Right, Keys = new[] { "Left Ctrl", ScrollIcon }, Visibility = HintVisibility.GridOnly, Feature = "Build grid" },
            new Hint { Label = "$betterhammer_hint_zoom", Side = Side.Right, Keys = new[] { "Left Alt", ScrollIcon }, Visibility = HintVisibility.Always, Feature = "Zoom camera" },
        };

        /// <summary>
        /// Root of the box; null means not yet built or forgotten by Reset, which is what makes
        /// Update call Create.
        /// </summary>
        private static GameObject _container;
        private static RectTransform[] _stacks;     // indexed by Side

        /// <summary>
        /// Set in Create to the scroll icon of the last right-side row using ScrollIcon, which with
        /// the list above is the zoom row.
        /// </summary>
        private static RectTransform _rightScrollIcon;

        // Screen RectTransform and the rotate icon's on-screen spot, for
        // keeping the right-hand hints horizontally centred above it.
        private static RectTransform _screen;
        /// <summary>
        /// The vanilla rotate hint; the top edge of its rect is the right stack's baseline.
        /// </summary>
        private static RectTransform _rotateAnchor;
        /// <summary>
        /// The vanilla mouse wheel icon inside the rotate hint, which also serves as the template
        /// for every ScrollIcon.
        /// </summary>
        private static RectTransform _rotateIcon;
        private static Image _rotateIconImage;

        /// <summary>
        /// Set when Create finds the vanilla layout unexpected, so Update stops retrying until
        /// Reset clears it.
        /// </summary>
        private static bool _createFailed;
        /// <summary>
        /// Set when the box is created or reactivated, so Update forces one immediate layout
        /// rebuild before positions are read.
        /// </summary>
        private static bool _layoutDirty;

        /// <summary>
        /// Vanilla build menu text that UpdateAbortHint overwrites; looked up lazily and again
        /// after Reset.
        /// </summary>
        private static TextMeshProUGUI _buildMenuLabel;
        /// <summary>
        /// Original build menu text saved while the abort hint shows; null means there is nothing
        /// to restore.
        /// </summary>
        private static string _buildMenuText;
        /// <summary>
        /// Refreshed on each visible Update from the hovered piece and read by the move row's
        /// UseAltLabel.
        /// </summary>
        private static bool _movesSelection;

        public static void Update(KeyHints keyHints, Player player)
        {
            // Runs before the visibility checks, so the build menu text is swapped or restored
            // even while the box is hidden.
            UpdateAbortHint(keyHints);

            // The box shows only while vanilla build hints are active, the player is in place mode
            // with the hammer, no gamepad is active and the piece selection is closed.
            if (keyHints.m_buildHints == null || !keyHints.m_buildHints.activeInHierarchy || player == null ||
                !player.InPlaceMode() || ZInput.IsGamepadActive() || Hud.IsPieceSelectionVisible() ||
                !BetterHammerPlugin.IsHammerEquipped(player))
            {
                if (_container != null && _container.activeSelf)
                {
                    _container.SetActive(false);
                }
                return;
            }

            // Lazy creation; after a failed Create nothing is tried again until Reset clears
            // _createFailed.
            if (_container == null && (_createFailed || !Create(keyHints)))
            {
                return;
            }

            bool repairing = player.InRepairMode();
            _movesSelection = MultiCopy.MovesSelection(player.GetHoveringPiece());
            bool grid = BetterHammerPlugin.GridEnabled;
            foreach (Hint hint in Hints)
            {
                // A row is shown when its visibility case holds and, if it names a feature,
                // SafePatcher reports that feature on; Always and any unlisted case count as true.
                bool shown = hint.Visibility switch
                    {
                        HintVisibility.BuildOnly => !repairing,
                        HintVisibility.GridOnly => !repairing && grid,
                        HintVisibility.SelectionOnly => MultiCopy.HasSelection,
                        HintVisibility.SelectionOrReselect => MultiCopy.HasSelection || MultiCopy.CanReselect,
                        HintVisibility.CopyOnly => GhostGroup.Active,
                        HintVisibility.UndoOnly => UndoHistory.CanUndo,
                        HintVisibility.RedoOnly => UndoHistory.CanRedo,
                        _ => true,
                    } && (hint.Feature == null || SafePatcher.IsOn(hint.Feature));
                // Hiding by alpha rather than deactivating keeps hidden rows in the layout, so the
                // stacks keep their size and rows don't move as hints come and go.
                hint.Group.alpha = shown ? 1f : 0f;

                bool alt = hint.AltLabel != null && hint.UseAltLabel();
                // The text is rewritten only when the choice changes. EqualiseWidths already sized
                // the label column for the longer of the two labels, so the switch doesn't widen
                // it.
                if (alt != hint.ShowingAltLabel)
                {
                    hint.ShowingAltLabel = alt;
                    hint.LabelText.text = Localization.instance.Localize(alt ? hint.AltLabel : hint.Label);
                }
            }

            // A reactivated box is marked dirty so the block below rebuilds its layout in this
            // same call.
            if (!_container.activeSelf)
            {
                _container.SetActive(true);
                _layoutDirty = true;
            }

            if (_layoutDirty)
            {
                foreach (RectTransform stack in _stacks)
                {
                    // Makes the stack sizes current now, before AlignStacks reads world positions.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(stack);
                }
                _layoutDirty = false;
            }

            // Runs on every visible call, so the stacks follow the rotate hint's current position
            // and size.
            AlignStacks();
        }

        /// <summary>
        /// Places the right stack above the rotate hint, its scroll icon centred on the rotate icon,
        /// and the left stack near the screen's top left corner.
        /// </summary>
        private static void AlignStacks()
        {
            // One array serves both GetWorldCorners calls; Unity fills it bottom-left, top-left,
            // top-right, bottom-right.
            Vector3[] corners = new Vector3[4];

            _rotateAnchor.GetWorldCorners(corners);
            // corners[2] is the rotate hint's top-right corner; its z is also used as the depth of
            // both stacks.
            float baseline = corners[2].y;
            float depth = corners[2].z;
            Rect iconRect = _rotateIcon.rect;
            // Drawn width of the icon when the sprite keeps its aspect in its rect: a 40 by 32
            // rect with aspect 0.6 gives min(40, 19.2) = 19.2.
            float iconWidth = Mathf.Min(iconRect.width, iconRect.height * SpriteAspect(_rotateIconImage));
            Vector3 iconCenter = _rotateIcon.TransformPoint(iconRect.center);
            // World X of the drawn icon's right edge; with the right stack's pivot at (1, 0) this
            // puts the stack's bottom-right corner there.
            float iconRight = iconCenter.x + iconWidth / 2 * _rotateIcon.lossyScale.x;
            RectTransform right = _stacks[(int)Side.Right];
            right.position = new Vector3(iconRight, baseline + RightStackLift * right.lossyScale.y, depth);
            if (_rightScrollIcon != null)
            {
                float scrollCenter = _rightScrollIcon.TransformPoint(_rightScrollIcon.rect.center).x;
                // Moves the stack sideways by the gap between the two icon centres, so the zoom
                // row's wheel sits above the rotate wheel; without a right-side scroll icon the
                // stack stays on the icon's right edge.
                right.position += new Vector3(iconCenter.x - scrollCenter, 0f, 0f);
            }

            // corners[1] is the screen's top-left; with the left stack's pivot at (0, 1), its
            // top-left corner lands at the scaled offset from there.
            _screen.GetWorldCorners(corners);
            Vector3 scale = _screen.lossyScale;
            _stacks[(int)Side.Left].position = new Vector3(
                corners[1].x + LeftStackOffset.x * scale.x,
                corners[1].y - LeftStackOffset.y * scale.y,
                depth);
        }

        /// <summary>
        /// Builds the hints box beside the vanilla build hints, from copies of their parts.
        /// </summary>
        private static bool Create(KeyHints keyHints)
        {
            // Each template is found by child name. If any required one is missing, creation is
            // marked failed and a warning is logged, so it is not retried every call.
            Transform keyboard = keyHints.m_buildHints.transform.Find("Keyboard");
            Transform copy = keyboard?.Find("Copy");
            Transform rotateAnchor = keyboard?.Find("rotate");
            Transform textTemplate = copy?.Find("Text");
            Transform plusTemplate = copy?.Find("Text (1)");
            Transform keyTemplate = copy?.Find("key_bkg");
            Transform scrollTemplate = rotateAnchor?.Find("mousew_icon");
            HorizontalLayoutGroup template = keyboard?.GetComponent<HorizontalLayoutGroup>();
            if (textTemplate == null || plusTemplate == null || keyTemplate == null ||
                scrollTemplate == null || template == null)
            {
                _createFailed = true;
                Debug.LogWarning("BetterHammer: vanilla build key hints layout not as expected, not adding key hints.");
                return false;
            }

            // Parented under the vanilla build hints, so the box is hidden with them and destroyed
            // with them when the game UI is rebuilt.
            RectTransform container = new GameObject(ContainerName, typeof(RectTransform)).GetComponent<RectTransform>();
            container.SetParent(keyHints.m_buildHints.transform, false);
            // Array order matches the Side values, Left at 0 and Right at 1.
            RectTransform[] stacks = { MakeStack(container, Side.Left), MakeStack(container, Side.Right) };

            foreach (Hint hint in Hints)
            {
                // Each row starts as a copy of the vanilla Copy hint to keep its row components,
                // and is then emptied.
                GameObject item = UnityEngine.Object.Instantiate(copy.gameObject, stacks[(int)hint.Side], false);
                item.name = $"BetterHammer_Hint_{hint.Label.TrimStart('$')}";
                item.SetActive(true);
                // Runs backwards because DestroyImmediate removes each child at once and shifts
                // the later indices.
                for (int i = item.transform.childCount - 1; i >= 0; i--)
                {
                    // We don't want any children
                    UnityEngine.Object.DestroyImmediate(item.transform.GetChild(i).gameObject);
                }

                // Starts with the longer label so EqualiseWidths measures a width that fits both;
                // the primary label is set once widths are fixed.
                hint.LabelText = AddText(textTemplate, item.transform, LongerLabel(hint));
                hint.ShowingAltLabel = false;
                // The loop below sees bound key names instead of the tokens, which stay in Keys
                // for any later Create. NoPlus and ScrollIcon pass through unchanged.
                string[] keys = ExpandShortcuts(hint.Keys);

                // Join the keys with "+"s
                for (int key = 0; key < keys.Length; key++)
                {
                    if (keys[key] == NoPlus)
                    {
                        // Records how many parts come before the NoPlus. For the copy piece row
                        // (label, Left Shift, "+", TabLeft, then NoPlus) the count is 4, so
                        // AlignedParts is 3 and TabLeft onward stays ragged.
                        hint.AlignedParts = Mathf.Min(hint.AlignedParts, item.transform.childCount - 1);
                        continue;
                    }

                    // A "+" goes between keys except directly after a NoPlus.
                    if (key > 0 && keys[key - 1] != NoPlus)
                    {
                        AddText(plusTemplate, item.transform, "+");
                    }

                    if (keys[key] == ScrollIcon)
                    {
                        GameObject scroll = UnityEngine.Object.Instantiate(scrollTemplate.gameObject, item.transform, false);
                        scroll.SetActive(true);
                        if (hint.Side == Side.Right)
                        {
                            // A later right-side scroll row would overwrite this, so the last one
                            // becomes the reference AlignStacks centres on the rotate icon.
                            _rightScrollIcon = (RectTransform)scroll.transform;
                        }
                        Image scrollImage = scroll.GetComponent<Image>();
                        scrollImage.preserveAspect = true;
                        float aspect = SpriteAspect(scrollImage);

                        // Laid out at the key buttons' height, then scaled up so the icon doesn't look squashed
                        LayoutElement element = scroll.GetComponent<LayoutElement>() ?? scroll.AddComponent<LayoutElement>();
                        // The layout width includes IconScale while the height stays at
                        // IconHeight, so the scaled icon gets the width it draws without making
                        // the row taller. With aspect 0.6 the width is 32 * 0.6 * 1.8 = 34.56.
                        element.minWidth = element.preferredWidth = IconHeight * aspect * IconScale;
                        element.minHeight = element.preferredHeight = IconHeight;
                        element.flexibleWidth = element.flexibleHeight = 0f;
                        scroll.transform.localScale = new Vector3(IconScale, IconScale, 1f);
                    }
                    else
                    {
                        GameObject keyItem = UnityEngine.Object.Instantiate(keyTemplate.gameObject, item.transform, false);
                        keyItem.SetActive(true);
                        keyItem.GetComponentInChildren<TextMeshProUGUI>().text = KeyText(keys[key]);
                    }
                }

                hint.Item = item;
                // The CanvasGroup is what Update fades; one already on the copy is reused.
                hint.Group = item.GetComponent<CanvasGroup>() ?? item.AddComponent<CanvasGroup>();
            }

            foreach (RectTransform stack in stacks)
            {
                // Rebuilt before EqualiseWidths so the rect widths it reads reflect the new
                // content.
                LayoutRebuilder.ForceRebuildLayoutImmediate(stack);
            }

            EqualiseWidths(Side.Left);
            EqualiseWidths(Side.Right);

            foreach (Hint hint in Hints)
            {
                // Rows now show their primary label, matching ShowingAltLabel being false, so
                // Update swaps to an alternative only when it is needed.
                hint.LabelText.text = Localization.instance.Localize(hint.Label);
            }

            // Statics are assigned only after success, so an early return leaves _container null.
            _stacks = stacks;
            // The root canvas transform spans the screen and gives the left stack its corner.
            _screen = (RectTransform)keyHints.GetComponentInParent<Canvas>().rootCanvas.transform;
            _rotateAnchor = (RectTransform)rotateAnchor;
            _rotateIcon = (RectTransform)scrollTemplate;
            _rotateIconImage = scrollTemplate.GetComponent<Image>();
            _container = container.gameObject;
            _layoutDirty = true;

            return true;
        }

        private static RectTransform MakeStack(RectTransform parent, Side side)
        {
            // Each stack is a vertical layout fitted to its preferred size. The left one pivots
            // and aligns at its top-left and the right one at its bottom-right, so each grows away
            // from the point AlignStacks sets.
            RectTransform stack = new GameObject($"{ContainerName}_{side}", typeof(RectTransform)).GetComponent<RectTransform>();
            stack.SetParent(parent, false);
            stack.pivot = side == Side.Left ? new Vector2(0f, 1f) : new Vector2(1f, 0f);

            VerticalLayoutGroup group = stack.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = side == Side.Left ? LeftRowSpacing : RowSpacing;
            group.childAlignment = side == Side.Left ? TextAnchor.UpperLeft : TextAnchor.LowerRight;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;

            ContentSizeFitter fitter = stack.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            return stack;
        }

        /// <summary>
        /// The longer of the two labels, reserving room so the other can show later.
        /// </summary>
        private static string LongerLabel(Hint hint)
        {
            // Compares localised lengths in characters, not rendered widths; a missing alternative
            // counts as an empty string.
            string label = Localization.instance.Localize(hint.Label);
            string alt = hint.AltLabel == null ? "" : Localization.instance.Localize(hint.AltLabel);
            return alt.Length > label.Length ? alt : label;
        }

        /// <summary>
        /// Gives each column of parts on one side a common width, so labels and keys line up.
        /// Parts past a hint's aligned parts stay ragged.
        /// </summary>
        private static void EqualiseWidths(Side side)
        {
            // Takes the smallest child count among this side's rows that have no NoPlus, so only
            // columns that every such row has are equalised.
            int parts = int.MaxValue;
            foreach (Hint hint in Hints)
            {
                if (hint.Side == side && hint.AlignedParts == int.MaxValue)
                {
                    parts = Mathf.Min(parts, hint.Item.transform.childCount);
                }
            }

            List<(Transform parent, int count)> aligned = new List<(Transform, int)>();
            foreach (Hint hint in Hints)
            {
                if (hint.Side == side)
                {
                    // Each row's count is also capped by its own part count and AlignedParts, so a
                    // row with a NoPlus joins fewer columns.
                    aligned.Add((hint.Item.transform, Mathf.Min(Mathf.Min(parts, hint.Item.transform.childCount), hint.AlignedParts)));
                }
            }

            for (int part = 0; part < parts; part++)
            {
                // Two passes per column: find the widest part, then set that width as minWidth on
                // the part in each row.
                float width = 0f;
                foreach ((Transform parent, int count) in aligned)
                {
                    if (part < count)
                    {
                        width = Mathf.Max(width, ((RectTransform)parent.GetChild(part)).rect.width);
                    }
                }

                foreach ((Transform parent, int count) in aligned)
                {
                    if (part < count)
                    {
                        GameObject child = parent.GetChild(part).gameObject;
                        LayoutElement element = child.GetComponent<LayoutElement>() ?? child.AddComponent<LayoutElement>();
                        element.minWidth = width;
                    }
                }
            }
        }

        /// <summary>
        /// Keybind tokens become the keys currently bound to them, so the hints follow any rebinding.
        /// </summary>
        private static string[] ExpandShortcuts(string[] keys)
        {
            // Each token resolves to a KeyBinding; every entry its HintKeys returns becomes a
            // separate part, joined with "+" in Create. Any other token passes through unchanged.
            List<string> result = new List<string>();
            foreach (string key in keys)
            {
                KeyBinding binding = key switch
                {
                    UndoKey => UndoHistory.UndoKey,
                    RedoKey => UndoHistory.RedoKey,
                    DeleteKey => CopyLibrary.DeleteKey,
                    ClearKey => MultiCopy.ClearKey,
                    _ => null
                };

                if (binding == null)
                {
                    result.Add(key);
                }
                else
                {
                    result.AddRange(binding.HintKeys());
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// The key's display text, translated where it is a token.
        /// </summary>
        private static string KeyText(string key)
        {
            // Both tokens such as "$button_mouse2" and plain key names pass through Localize.
            return Localization.instance.Localize(key);
        }

        private static float SpriteAspect(Image image)
        {
            // Width over height of the sprite's rect, or 0.6 when the image has no sprite.
            return image.sprite != null ? image.sprite.rect.width / image.sprite.rect.height : 0.6f;
        }

        private static TextMeshProUGUI AddText(Transform template, Transform parent, string text)
        {
            // The copy's LayoutElement is removed and auto sizing and wrapping turned off, so the
            // text's preferred width is one line of text at LabelFontSize.
            GameObject instance = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            instance.SetActive(true);

            LayoutElement layoutElement = instance.GetComponent<LayoutElement>();
            if (layoutElement != null)
            {
                UnityEngine.Object.DestroyImmediate(layoutElement);
            }

            TextMeshProUGUI textComponent = instance.GetComponent<TextMeshProUGUI>();
            textComponent.enableAutoSizing = false;
            textComponent.fontSize = LabelFontSize;
            textComponent.textWrappingMode = TextWrappingModes.NoWrap;
            textComponent.text = text;

            return textComponent;
        }

        /// <summary>
        /// Forgets the box, so new hints can be made after the game UI is rebuilt.
        /// </summary>
        public static void Reset()
        {
            // Nothing is destroyed here; references are only dropped so the next visible Update
            // calls Create again.
            _container = null;
            _stacks = null;
            _rightScrollIcon = null;
            _screen = null;
            _rotateAnchor = null;
            _rotateIcon = null;
            _rotateIconImage = null;
            _createFailed = false;
            _buildMenuLabel = null;
            _buildMenuText = null;
            foreach (Hint hint in Hints)
            {
                hint.Item = null;
                hint.Group = null;
            }
        }

        /// <summary>
        /// Replaces the build menu hint's text with the abort hint while a piece is being moved,
        /// and restores it afterwards.
        /// </summary>
        private static void UpdateAbortHint(KeyHints keyHints)
        {
            // A fresh lookup happens on first use and after Reset, while the vanilla build hints
            // exist.
            if (_buildMenuLabel == null && keyHints.m_buildHints != null)
            {
                Transform buildMenu = keyHints.m_buildHints.transform.Find("Keyboard/BuildMenu/Text");
                _buildMenuLabel = buildMenu != null ? buildMenu.GetComponent<TextMeshProUGUI>() : null;
                _buildMenuText = null;
            }

            if (_buildMenuLabel == null)
            {
                return;
            }

            if (PieceMover.Moving)
            {
                // The original is saved only once, so later calls while moving don't save the
                // abort text itself as the original.
                if (_buildMenuText == null)
                {
                    _buildMenuText = _buildMenuLabel.text;
                }
                _buildMenuLabel.text = Localization.instance.Localize("$betterhammer_hint_abort");
            }
            else if (_buildMenuText != null)
            {
                // Clearing after the restore lets the next move save the current text afresh.
                _buildMenuLabel.text = _buildMenuText;
                _buildMenuText = null;
            }
        }

        [HarmonyPatch(typeof(KeyHints), "UpdateHints"), Feature(Feature)]
        private static class KeyHints_UpdateHints_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(KeyHints __instance)
            {
                // The container is destroyed when the game UI is rebuilt
                if ((object)_container != null && _container == null)
                {
                    Reset();
                }
                // Player.m_localPlayer can be null; Update then hides the box.
                Update(__instance, Player.m_localPlayer);
            }
        }

        /// <summary>
        /// When a hint is shown.
        /// </summary>
        private enum HintVisibility
        {
            Always,
            GridOnly,
            BuildOnly,
            SelectionOnly,
            CopyOnly,
            UndoOnly,
            RedoOnly,
            /// <summary>
            /// Shown with a selection, or while MultiCopy can reselect, when the row shows its
            /// alternative label.
            /// </summary>
            SelectionOrReselect,
        }

        /// <summary>
        /// Which column a hint belongs to (and which edge it is laid out towards).
        /// </summary>
        private enum Side
        {
            Left,
            Right,
        }

        /// <summary>
        /// One row of the hint box.
        /// </summary>
        private sealed class Hint
        {
            /// <summary>
            /// Localisation token, also used without its "$" in the row's object name.
            /// </summary>
            public string Label;

            /// <summary>
            /// An alternative to the label, shown in its place while <see cref="UseAltLabel"/> is true.
            /// </summary>
            public string AltLabel;
            /// <summary>
            /// Called on every visible Update for rows whose AltLabel is set; left null otherwise.
            /// </summary>
            public Func<bool> UseAltLabel;

            public Side Side;
            /// <summary>
            /// Kept as tokens; Create expands a fresh copy each time, so rebinding shows up after
            /// the next Create.
            /// </summary>
            public string[] Keys;

            /// <summary>
            /// When it's shown.
            /// </summary>
            public HintVisibility Visibility;

            /// <summary>
            /// The feature that must currently be on for it to be shown. Optional: always shown if null.
            /// </summary>
            public string Feature;

            /// <summary>
            /// Runtime UI set by Create; Reset clears Item and Group.
            /// </summary>
            public GameObject Item;
            public CanvasGroup Group;
            public TextMeshProUGUI LabelText;
            /// <summary>
            /// Which label LabelText holds now, so Update rewrites it only when the choice changes.
            /// </summary>
            public bool ShowingAltLabel;

            /// <summary>
            /// Only the parts up to here have to match between hints on the same side; anything
            /// after it stays ragged. Int.MaxValue means they all match.
            /// </summary>
            public int AlignedParts = int.MaxValue;
        }
    }
}

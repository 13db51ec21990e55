/*
 * Builds a second set of key hints out of copies of the vanilla build-hint row, and drives them
 * every frame from a postfix on the vanilla hint updater. Create copies the vanilla "Copy" row
 * once into two self-sizing vertical stacks, with one row per entry in Hints, and fixes the widths
 * from each hint's longest label. Update then decides each frame whether the whole container
 * shows, fades single rows through their CanvasGroup, swaps label variants through each hint's
 * Choose, and places both stacks. All state is static and shared, and Reset drops the references
 * so the next active frame builds everything again.
 */
using System;
using System.Collections.Generic;
using BetterHammer.Core;
using BetterHammer.Structures;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static BetterHammer.BetterHammerPlugin;
using Object = UnityEngine.Object;

namespace BetterHammer.UI;

/// <summary>
/// Key hints for BetterHammer, shown next to the vanilla build hints in two stacks: plain presses on the left,
/// the selection, history and piece hotkeys on the right, above the keyboard row.
/// </summary>
internal static class KeyHintUI
{
    /// <summary>
    /// Feature name given to the Feature attribute on the Harmony patch below.
    /// </summary>
    internal const string Feature = "Key hints";
    private const string ContainerName = "BetterHammer_KeyHints";
    /// <summary>
    /// Key token that Create turns into a copy of the vanilla mouse-wheel icon instead of a key
    /// frame.
    /// </summary>
    private const string ScrollIcon = "@scroll";

    private enum Side { Left, Right }

    /// <summary>
    /// One hint row: its label variants, its stack, its key tokens and when it shows, plus the UI
    /// objects Create builds for it and the index of the label it currently shows.
    /// </summary>
    private sealed class Hint
    {
        public string[] Labels = null!;
        /// <summary>
        /// Gives the index into Labels to show this frame; when it is null, Labels[0] always shows,
        /// and Update clamps any result that falls outside Labels.
        /// </summary>
        public Func<int>? Choose;
        public Side Side;
        public string[] Keys = null!;
        public HintVisibility Visibility;
        /// <summary>
        /// NoPlus gaps in Create lower this value; int.MaxValue means the row has no gap.
        /// </summary>
        public int AlignedParts = int.MaxValue;     // equalised widths count at most this many leading parts
        public GameObject? Item;
        public CanvasGroup? Group;
        public TextMeshProUGUI? LabelText;
        /// <summary>
        /// Index of the label currently in LabelText, so Update rewrites the text only when the
        /// choice changes.
        /// </summary>
        public int Showing;
    }

    /// <summary>
    /// Each value names the condition Update tests to show a row; Always and any value without its
    /// own case show unconditionally.
    /// </summary>
    private enum HintVisibility { Always, AltHeld, SnapOnly, SelectionOnly, CopyOnly, UndoOnly, RedoOnly, SelectionOrReselect }

    private const float LabelFontSize = 16f;
    private const float IconHeight = 32f;
    private const float IconScale = 1.8f;
    private const float RowSpacing = 12f;
    private const float RowHeight = 32f;
    private const float LeftLabelMinWidth = 230f;       // minimum width of the left stack's labels
    private static readonly Vector2 LeftStackOffset = new(16f, 190f);   // its top left corner sits this far right of and below the screen's
    private const float RightStackLift = 12f;            // up from the keyboard row's top right corner
    /// <summary>
    /// A gap in a key list: no "+" goes before the next key, and parts from the gap onward keep
    /// their own widths.
    /// </summary>
    private const string NoPlus = "@noplus";
    private const string DeleteKey = "@delete";
    private const string ClearKey = "@clear";
    private const string UndoKey = "@undo";
    private const string RedoKey = "@redo";

    // One row per hint: labels, the side it shows on, its keys and when it shows. DeleteKey, ClearKey, UndoKey and
    // RedoKey expand to whatever keys the matching bindings take.
    private static readonly List<Hint> Hints = new(9)
    {
        new() { Labels = ["$betterhammer_hint_selection_mode"], Side = Side.Left, Keys = ["Left Alt"], Visibility = HintVisibility.Always },
        new() { Labels = ["$betterhammer_hint_move_mode", "$betterhammer_hint_this_type", "$betterhammer_hint_move_selection"],
            Choose = () => AltHeld() ? 1 : (SafePatcher.IsOn("Build grid") && !_repairing) ? 0 : 2,
            Side = Side.Left, Keys = ["Left Ctrl"], Visibility = HintVisibility.Always },
        new() { Labels = [VanillaAltPlace, "$betterhammer_hint_connected", "$betterhammer_hint_whole_build", "$betterhammer_hint_copy_and_repair", VanillaCopy],
            Choose = () => AltHeld() ? CtrlHeld() ? 2 : 1 : (_repairing && !_canToggleRepair) ? 4 : _repairing ? 3 : 0,
            Side = Side.Left, Keys = ["Left Shift"], Visibility = HintVisibility.Always },
        new() { Labels = ["$betterhammer_hint_undo"], Side = Side.Right, Keys = [UndoKey], Visibility = HintVisibility.UndoOnly },
        new() { Labels = ["$betterhammer_hint_redo"], Side = Side.Right, Keys = [RedoKey], Visibility = HintVisibility.RedoOnly },
        new() { Labels = ["$betterhammer_hint_clear_selection", "$betterhammer_hint_reselect"],
            Choose = () => MultiCopy.CanReselect ? 1 : 0,
            Side = Side.Right, Keys = [ClearKey], Visibility = HintVisibility.SelectionOrReselect },
        new() { Labels = ["$betterhammer_hint_delete_selection"], Side = Side.Right, Keys = [DeleteKey], Visibility = HintVisibility.SelectionOnly },
        new() { Labels = ["$betterhammer_hint_copy_piece"], Side = Side.Right, Keys = ["Left Shift", "$KEY_TabLeft", NoPlus, "$KEY_TabRight"],
            Visibility = HintVisibility.CopyOnly },
        new() { Labels = [VanillaSnap], Side = Side.Right, Keys = ["$KEY_TabLeft", NoPlus, "$KEY_TabRight"], Visibility = HintVisibility.SnapOnly },
    };

    /// <summary>
    /// Read by the Choose lambdas in Hints; Update sets both before it evaluates any hint, so the
    /// labels follow this frame's repair state.
    /// </summary>
    private static bool _repairing;
    private static bool _canToggleRepair;

    /// <summary>
    /// Parent of both stacks, null until Create succeeds and again after Reset.
    /// </summary>
    private static GameObject? _container;
    /// <summary>
    /// Indexed by (int)Side, with the left stack at 0 and the right at 1, the order in which Create
    /// builds them.
    /// </summary>
    private static RectTransform[]? _stacks;
    private static RectTransform? _screen;
    private static RectTransform? _keyboard;
    /// <summary>
    /// Set when the vanilla layout lacks an expected child; Update then stops trying to create
    /// until Reset clears it.
    /// </summary>
    private static bool _createFailed;
    /// <summary>
    /// Asks Update to force a layout rebuild of both stacks, after creation and whenever the
    /// container is re-enabled.
    /// </summary>
    private static bool _layoutDirty;

    // Tokens for texts taken from the vanilla hints; all other labels are localised.
    private const string VanillaAltPlace = "@vanilla:AltPlace";
    private const string VanillaSnap = "@vanilla:Snap";
    private const string VanillaCopy = "@vanilla:Copy";

    /// <summary>
    /// The three vanilla tokens take the text of the matching vanilla hint, or an empty string when
    /// BottomRow returns none; every other token goes through the game's localisation.
    /// </summary>
    private static string LabelText(string token) => token switch
    {
        VanillaAltPlace => BottomRow.VanillaText("AltPlace") ?? "",
        VanillaSnap => BottomRow.VanillaText("Snap") ?? "",
        VanillaCopy => BottomRow.VanillaText("Copy") ?? "",
        _ => Localization.instance.Localize(token),
    };

    /// <summary>
    /// Driven from the vanilla hints' own updater: the key hints show while the build hints do, in place mode,
    /// without a gamepad, outside the piece selection and with a hammer equipped.
    /// </summary>
    public static void Update(KeyHints keyHints, Player? player)
    {
        // player is tested for null before InPlaceMode, so the player! below is only reached with
        // a live player.
        var active = keyHints.m_buildHints != null && keyHints.m_buildHints.activeInHierarchy
            && player != null && player.InPlaceMode()
            && !ZInput.IsGamepadActive()
            && !Hud.IsPieceSelectionVisible()
            && IsHammerEquipped(player);

        // BottomRow is updated on every call, active or not, before the early return below.
        BottomRow.Update(keyHints, player, active);

        if (!active)
        {
            // Only deactivates: the built rows are kept and reused when the conditions hold again.
            if (_container != null && _container.activeSelf) _container.SetActive(false);
            return;
        }

        // Creation is tried lazily on the first active frame and not retried after a failure, so
        // an unexpected vanilla layout gives one warning rather than one per frame.
        if (_container == null && (_createFailed || !Create(keyHints))) return;

        var altHeld = AltHeld();
        _repairing = player!.InRepairMode();
        _canToggleRepair = CanToggleRepairMode(player);
        // The snap hint needs a placement ghost and stays hidden in repair mode.
        var snapping = !_repairing && player.m_placementGhost != null;

        foreach (var hint in Hints)
        {
            var show = hint.Visibility switch
            {
                HintVisibility.AltHeld => altHeld,
                HintVisibility.SnapOnly => snapping,
                HintVisibility.SelectionOnly => MultiCopy.HasSelection,
                HintVisibility.SelectionOrReselect => MultiCopy.HasSelection || MultiCopy.CanReselect,
                HintVisibility.CopyOnly => GhostGroup.Active,
                HintVisibility.UndoOnly => History.UndoHistory.CanUndo,
                HintVisibility.RedoOnly => History.UndoHistory.CanRedo,
                _ => true,
            };
            // Hiding by alpha keeps the row in its stack's layout, so the other rows don't shift
            // when one appears or disappears.
            hint.Group!.alpha = show ? 1f : 0f;

            // Example: the Left Shift row with Alt and Ctrl both held gives 2, the whole-build
            // label; with neither held, in repair mode and unable to toggle it, the row gives 4,
            // the vanilla copy text.
            var which = hint.Choose == null ? 0 : Mathf.Clamp(hint.Choose(), 0, hint.Labels.Length - 1);
            // Create leaves every row on Labels[0] with Showing at 0, so the text changes only
            // when the choice does.
            if (which != hint.Showing)
            {
                hint.Showing = which;
                hint.LabelText!.text = LabelText(hint.Labels[which]);
            }
        }

        if (!_container!.activeSelf)
        {
            _container.SetActive(true);
            // The layout may be stale while the container was inactive, so the first visible frame
            // rebuilds both stacks.
            _layoutDirty = true;
        }

        if (_layoutDirty)
        {
            foreach (var stack in _stacks!) LayoutRebuilder.ForceRebuildLayoutImmediate(stack);
            _layoutDirty = false;
        }

        // Runs every frame, since the keyboard row and the canvas can move or rescale while the
        // hints show.
        AlignStacks();
    }

    private static void AlignStacks()
    {
        // The right stack stands on the keyboard row's top right corner, inside its padding; the left one hangs
        // from the screen's top left corner.
        var corners = new Vector3[4];

        // World corners run bottom left, top left, top right, bottom right, so index 2 is the top
        // right corner.
        _keyboard!.GetWorldCorners(corners);
        var keyboardLayout = _keyboard.GetComponent<HorizontalLayoutGroup>();
        // The row's right padding in world units; without a HorizontalLayoutGroup, the stack sits
        // on the corner itself.
        var rightInset = keyboardLayout != null ? keyboardLayout.padding.right * _keyboard.lossyScale.x : 0f;
        var depth = corners[2].z;
        // The right stack's pivot is its bottom right, so this places that corner; at a lossy y
        // scale of 0.5, the lift of 12 becomes 6 world units.
        _stacks![(int)Side.Right].position = new Vector3(corners[2].x - rightInset, corners[2].y + RightStackLift * _keyboard.lossyScale.y, depth);

        _screen!.GetWorldCorners(corners);
        var scale = _screen.lossyScale;
        // Corner 1 is the canvas's top left, and the offset is in canvas units: at a lossy scale
        // of 2, the stack's top left sits 32 right of that corner and 380 below it.
        _stacks[(int)Side.Left].position = new Vector3(corners[1].x + LeftStackOffset.x * scale.x, corners[1].y - LeftStackOffset.y * scale.y, depth);
    }

    private static bool Create(KeyHints keyHints)
    {
        // Lookups go by the vanilla children's names; if any of them is missing, creation stops
        // below.
        var keyboard = keyHints.m_buildHints.transform.Find("Keyboard");
        var template = keyboard != null ? keyboard.Find("Copy") : null;
        var rotate = keyboard != null ? keyboard.Find("rotate") : null;
        var labelTemplate = template != null ? template.Find("Text") : null;
        var plusTemplate = template != null ? template.Find("Text (1)") : null;
        var keyTemplate = template != null ? template.Find("key_bkg") : null;
        var mouse = rotate != null ? rotate.Find("mousew_icon") : null;
        var row = keyboard != null ? keyboard.GetComponent<HorizontalLayoutGroup>() : null;
        // The children can only be found if template and rotate were found, so these five checks
        // cover every lookup.
        if (labelTemplate == null || plusTemplate == null || keyTemplate == null || mouse == null || row == null)
        {
            _createFailed = true;
            Debug.LogWarning("BetterHammer: vanilla build key hints layout not as expected, not adding key hints.");
            return false;
        }

        // All hints live under one container parented to the vanilla build hints, so they appear
        // and vanish with them.
        var container = new GameObject(ContainerName, typeof(RectTransform));
        var containerRect = container.GetComponent<RectTransform>();
        containerRect.SetParent(keyHints.m_buildHints.transform, false);
        var stackRects = new[] { CreateStack(containerRect, Side.Left), CreateStack(containerRect, Side.Right) };
        foreach (var hint in Hints)
        {
            // Each row starts as a copy of the vanilla "Copy" hint, whose children are then
            // stripped and rebuilt from this hint's parts.
            var item = Object.Instantiate(template!.gameObject, stackRects[(int)hint.Side], false);
            item.name = "BetterHammer_Hint_" + hint.Labels[0].TrimStart('$');
            // The next loop uses DestroyImmediate because childCount must drop at once; with a
            // deferred destroy, the while condition would never turn false.
            item.SetActive(true);
            while (item.transform.childCount > 0) Object.DestroyImmediate(item.transform.GetChild(0).gameObject);

            // The label starts with the longest variant, so layout measures the widest text before
            // widths are equalised.
            hint.LabelText = AddText(labelTemplate!, item.transform, LongestLabel(hint));
            hint.LabelText.alignment = TextAlignmentOptions.Right;  // the left stack's labels end at the same edge
            hint.Showing = 0;
            // Keys are expanded before the loop, so one rebindable token can become several keys,
            // and gap positions refer to the expanded list. The tokens stay, so a later Create
            // shows the keys as bound then.
            var keys = ExpandShortcuts(hint.Keys);

            for (var i = 0; i < keys.Length; i++)
            {
                // For the copy piece row (Left Shift, TabLeft, gap, TabRight), the children at the
                // gap are label, Shift, "+" and TabLeft, so childCount is 4 and AlignedParts
                // becomes 3.
                if (keys[i] == NoPlus)
                {
                    // The last part so far and everything after it keep their own widths.
                    hint.AlignedParts = Mathf.Min(hint.AlignedParts, item.transform.childCount - 1);
                    continue;
                }
                // A "+" separates consecutive keys, except before the first key and straight after
                // a gap.
                if (i > 0 && keys[i - 1] != NoPlus) AddText(plusTemplate!, item.transform, "+");

                if (keys[i] == ScrollIcon)
                {
                    var icon = Object.Instantiate(mouse!.gameObject, item.transform, false);
                    icon.SetActive(true);
                    var image = icon.GetComponent<Image>();
                    image.preserveAspect = true;
                    var aspect = SpriteAspect(image);
                    var layout = icon.GetComponent<LayoutElement>() ?? icon.AddComponent<LayoutElement>();
                    // Width follows the sprite's aspect at the icon's height and scale; with the
                    // fallback aspect of 0.6, it is 32 × 0.6 × 1.8 = 34.56.
                    layout.minWidth = layout.preferredWidth = IconHeight * aspect * IconScale;
                    layout.minHeight = layout.preferredHeight = IconHeight;
                    layout.flexibleWidth = layout.flexibleHeight = 0;
                    icon.transform.localScale = new Vector3(IconScale, IconScale, 1f);
                }
                else
                {
                    var key = Object.Instantiate(keyTemplate!.gameObject, item.transform, false);
                    key.SetActive(true);
                    // Each key token goes through the game's localisation before it is shown.
                    key.GetComponentInChildren<TextMeshProUGUI>().text = KeyText(keys[i]);
                }
            }

            hint.Item = item;
            // Update fades this CanvasGroup; one already on the template copy is reused.
            hint.Group = item.GetComponent<CanvasGroup>() ?? item.AddComponent<CanvasGroup>();
            var box = item.GetComponent<LayoutElement>() ?? item.AddComponent<LayoutElement>();
            // Every row gets the same fixed height, so both stacks step evenly by RowHeight plus
            // RowSpacing.
            box.minHeight = box.preferredHeight = RowHeight;
            box.flexibleHeight = 0;
        }

        // Layouts are rebuilt first so that each part's rect width is real when EqualiseWidths
        // reads it.
        foreach (var stack in stackRects) LayoutRebuilder.ForceRebuildLayoutImmediate(stack);
        // Only the left stack is equalised; rows in the right stack keep their natural widths.
        EqualiseWidths(Side.Left);
        // Once widths are fixed from the longest variants, each row shows its first variant, which
        // matches Showing = 0.
        foreach (var hint in Hints) hint.LabelText!.text = LabelText(hint.Labels[0]);

        _stacks = stackRects;
        // AlignStacks treats the root canvas's rect as the whole screen.
        _screen = (RectTransform)keyHints.GetComponentInParent<Canvas>().rootCanvas.transform;
        _keyboard = (RectTransform)keyboard!;
        _container = container;
        _layoutDirty = true;
        return true;
    }

    /// <summary>A vertical stack that sizes itself to its hints: the left one hangs from its top left corner,
    /// the right one stands on its bottom right corner.</summary>
    private static RectTransform CreateStack(RectTransform parent, Side side)
    {
        var rect = new GameObject("BetterHammer_KeyHints_" + side, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        // The pivot is the corner the stack is anchored by, so setting position in AlignStacks
        // places exactly that corner.
        rect.pivot = side == Side.Left ? new Vector2(0f, 1f) : new Vector2(1f, 0f);

        var layout = rect.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = RowSpacing;
        layout.childAlignment = side == Side.Left ? TextAnchor.UpperLeft : TextAnchor.LowerRight;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        // The fitter sizes the stack to what its rows prefer, so the stack grows away from its
        // pivot corner, which stays put.
        var fitter = rect.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        return rect;
    }

    /// <summary>
    /// Compares the resolved texts by character count, not by rendered width; a missing vanilla
    /// text counts as empty.
    /// </summary>
    private static string LongestLabel(Hint hint)
    {
        var longest = "";
        foreach (var token in hint.Labels)
            if (LabelText(token) is { } text && text.Length > longest.Length) longest = text;
        return longest;
    }

    /// <summary>
    /// Gives the leading parts of one side's hints a common minimum width per column, the widest of that column,
    /// so their labels and keys line up. Parts after a hint's gap are left out.
    /// </summary>
    private static void EqualiseWidths(Side side)
    {
        // The column count is the fewest children among this side's rows that have no gap, so
        // every counted column exists in those rows.
        var parts = int.MaxValue;
        foreach (var hint in Hints)
        {
            if (hint.Side == side && hint.AlignedParts == int.MaxValue) parts = Mathf.Min(parts, hint.Item!.transform.childCount);
        }

        var lines = new List<(Transform Line, int Aligned)>();
        foreach (var hint in Hints)
        {
            // A row takes part in no more columns than its own child count and its gap limit
            // allow.
            if (hint.Side == side) lines.Add((hint.Item!.transform, Mathf.Min(parts, hint.Item.transform.childCount, hint.AlignedParts)));
        }
        for (var part = 0; part < parts; part++)
        {
            // Widest current width of this column among the rows that take part in it.
            var widest = 0f;
            foreach (var (line, aligned) in lines)
                if (part < aligned) widest = Mathf.Max(widest, ((RectTransform)line.GetChild(part)).rect.width);

            // Example: left labels measuring 180 and 200 give a label column of 230, while a 260
            // label would make it 260.
            if (part == 0 && side == Side.Left) widest = Mathf.Max(widest, LeftLabelMinWidth);

            foreach (var (line, aligned) in lines)
            {
                if (part >= aligned) continue;
                var element = line.GetChild(part).gameObject;
                (element.GetComponent<LayoutElement>() ?? element.AddComponent<LayoutElement>()).minWidth = widest;
            }
        }
    }

    /// <summary>
    /// Replaces the rebindable key tokens with the keys their bindings take: "@delete" the copy library's,
    /// "@clear" MultiCopy's and undo/redo History's.
    /// </summary>
    private static string[] ExpandShortcuts(string[] keys)
    {
        var expanded = new List<string>();
        foreach (var key in keys)
        {
            // Each rebindable token is replaced, in place, by the keys HintKeys returns for its
            // binding; other tokens pass through unchanged.
            var shortcut = key switch { UndoKey => History.UndoHistory.UndoKey, RedoKey => History.UndoHistory.RedoKey,
                DeleteKey => CopyLibrary.DeleteKey, ClearKey => MultiCopy.ClearKey, _ => null };
            if (shortcut == null) expanded.Add(key);
            else expanded.AddRange(shortcut.HintKeys());
        }
        return expanded.ToArray();
    }

    private static string KeyText(string key) => Localization.instance.Localize(key);

    /// <summary>
    /// Width over height of the icon's sprite, or 0.6 when the image has no sprite.
    /// </summary>
    private static float SpriteAspect(Image image) =>
        image.sprite != null ? image.sprite.rect.width / image.sprite.rect.height : 0.6f;

    /// <summary>A plain text copied from the template, at a fixed size and without wrapping.</summary>
    private static TextMeshProUGUI AddText(Transform template, Transform parent, string text)
    {
        var instance = Object.Instantiate(template.gameObject, parent, false);
        instance.SetActive(true);

        // The template's LayoutElement is removed so that the copy is sized by its own text.
        var layoutElement = instance.GetComponent<LayoutElement>();
        if (layoutElement != null) Object.DestroyImmediate(layoutElement);

        var label = instance.GetComponent<TextMeshProUGUI>();
        label.enableAutoSizing = false;
        label.fontSize = LabelFontSize;
        // With a fixed size and no wrapping, a label's preferred width is its full one-line width,
        // which EqualiseWidths and the stacks rely on.
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.text = text;
        return label;
    }

    /// <summary>
    /// Clears every reference to the built UI and the failure flag, so the next active Update
    /// creates everything again.
    /// </summary>
    public static void Reset()
    {
        _container = null;
        _stacks = null;
        _screen = null;
        _keyboard = null;
        _createFailed = false;
        BottomRow.Reset();
        foreach (var hint in Hints) { hint.Item = null; hint.Group = null; }
    }

    [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
    [Feature(Feature)]
    private static class KeyHints_UpdateHints_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(KeyHints __instance)
        {
            // The cast tests the plain reference, which is non-null while Unity's own equality
            // reports the object destroyed.
            if ((object?)_container != null && _container == null) Reset();  // a scene change destroyed the old ones
            // Runs after every vanilla hint update, with the local player, which may be null.
            Update(__instance, Player.m_localPlayer);
        }
    }
}

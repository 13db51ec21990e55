/*
 * Each call to Update rewrites four vanilla build-hint labels to match the Alt, Ctrl and Shift
 * keys held, and switches off three other vanilla hints while it does so. Labels are looked up
 * again through Find whenever the hint root object changes, and Find first calls Reset so the old
 * labels get their text and visibility back. Each Slot keeps vanilla's text from before its first
 * overwrite and records whether it hid its own item, so RestoreAll undoes only what this class
 * changed. Calling Update with show false, or calling Reset, puts everything back to vanilla.
 */
using BetterHammer.Core;
using BetterHammer.Structures;
using TMPro;
using UnityEngine;

namespace BetterHammer.UI;

/// <summary>
/// Rewrites the build hints in the bottom row so that they show what a click does with the modifier keys
/// currently held, and hides the vanilla hints for the modes this mod takes over.
/// </summary>
internal static class BottomRow
{
    /// <summary>
    /// Token that hides a slot's hint item instead of changing its text.
    /// </summary>
    private const string Nothing = "@nothing";

    /// <summary>
    /// Paths are relative to the build-hint root and point at the Text child; Show and RestoreAll
    /// toggle that label's parent item.
    /// </summary>
    private static readonly Slot Place = new("Keyboard/Place/Text");
    private static readonly Slot Remove = new("Keyboard/Remove/Text");
    private static readonly Slot BuildMenu = new("Keyboard/BuildMenu/Text");
    private static readonly Slot Rotate = new("Keyboard/rotate/Text");

    private static readonly Slot[] Slots = [Place, Remove, BuildMenu, Rotate];

    // Vanilla hints that are deactivated while our hints are shown and activated again when they are not.
    private static readonly string[] HiddenPaths =
        ["Keyboard/AltPlace", "Keyboard/Snap", "Keyboard/Copy"];

    /// <summary>
    /// Entries stay null for paths that were not found, and Hide skips them.
    /// </summary>
    private static GameObject[] _hidden;
    /// <summary>
    /// Tracks the state last applied, so Hide calls SetActive only when the state changes.
    /// </summary>
    private static bool _hiding;
    private static TextMeshProUGUI _copyLabel;
    /// <summary>
    /// Captured in Find before these hints are deactivated, and served by VanillaText.
    /// </summary>
    private static string _altPlaceText, _copyText, _snapText;
    private static GameObject _buildHints;

    /// <summary>
    /// Writes the hint for each slot from the modifier keys held, or puts vanilla's hints back when
    /// <paramref name="show" /> is false.
    /// </summary>
    public static void Update(KeyHints keyHints, Player player, bool show)
    {
        if (keyHints.m_buildHints == null) return;
        // This is a reference comparison, so a different hint root object triggers a fresh lookup
        // and a restore of the old one.
        if (_buildHints != keyHints.m_buildHints) Find(keyHints.m_buildHints);

        if (!show)
        {
            RestoreAll();
            return;
        }

        // The keys are read once here, so all four labels are chosen from the same key state.
        var alt = BetterHammerPlugin.AltHeld();
        var ctrl = BetterHammerPlugin.CtrlHeld();
        var shift = BetterHammerPlugin.ShiftHeld();

        // A null label restores vanilla's text and Nothing hides the slot's item.
        Place.Show(PlaceLabel(player, alt, shift));
        Remove.Show(RemoveLabel(player, alt, ctrl, shift));
        BuildMenu.Show(BuildMenuLabel(player, alt, ctrl, shift));
        Rotate.Show(RotateLabel(player, alt, ctrl));
        Hide(true);
    }

    private static string PlaceLabel(Player player, bool alt, bool shift)
    {
        if (alt)
        {
            // When Alt is held with no selection, the Place item is hidden.
            if (!MultiCopy.HasSelection) return Nothing;
            return shift ? "$betterhammer_hint_cut_selection" : "$betterhammer_hint_copy_selection";
        }
        // Outside repair mode, null leaves vanilla's Place text in the slot.
        return player.InRepairMode() ? "$betterhammer_hint_repair_piece" : null;
    }

    private static string RemoveLabel(Player player, bool alt, bool ctrl, bool shift)
    {
        if (alt)
        {
            if (ctrl) return shift ? "$betterhammer_hint_select_connected_type_build"
                : "$betterhammer_hint_select_connected_type";
            return shift ? "$betterhammer_hint_select_connected" : "$betterhammer_hint_select";
        }
        if (ctrl) return MultiCopy.MovesSelection(player.GetHoveringPiece()) ? "$betterhammer_hint_move_selection" : "$betterhammer_hint_move";
        // With Shift alone, the Remove slot shows the Copy hint's live text, because the Copy item
        // is hidden while our hints are shown. The result is null if no Copy label was found.
        return shift && _copyLabel != null ? _copyLabel.text : null;
    }

    private static string BuildMenuLabel(Player player, bool alt, bool ctrl, bool shift)
    {
        if (alt)
        {
            if (ctrl) return shift ? "$betterhammer_hint_deselect_type_build" : "$betterhammer_hint_deselect_connected_type";
            return shift ? "$betterhammer_hint_deselect_connected" : "$betterhammer_hint_deselect";
        }
        // Shift is checked before Ctrl, so Ctrl+Shift without Alt shows the repair hint or hides
        // the item.
        if (shift) return BetterHammerPlugin.CanToggleRepairMode(player) ? "$betterhammer_hint_repair" : Nothing;
        if (ctrl) return SafePatcher.IsOn("Build grid") && !player.InRepairMode() ? "$betterhammer_hint_grid" : Nothing;
        return PieceMover.Moving ? "$betterhammer_hint_abort" : null;
    }

    private static string RotateLabel(Player player, bool alt, bool ctrl)
    {
        // If Alt is held and this option is off, the next check is skipped because it requires no
        // Alt, and the result falls through to CameraZooms.
        if (alt && SafePatcher.IsOn("Zoom camera")) return "$betterhammer_hint_zoom";
        if (!alt && ctrl && BetterHammerPlugin.GridActive(player)) return "$betterhammer_hint_grid_distance";
        return CameraZooms(player) ? "$betterhammer_hint_zoom" : null;
    }

    internal static bool CameraZooms(Player player)
    {
        // Any one of the three conditions is enough for the camera-zoom hint.
        return player.InRepairMode() || !player.CanRotatePiece()
                                     || player.GetPlacementStatus() == Player.PlacementStatus.NoRayHits;
    }

    private static void Hide(bool hide)
    {
        if (hide == _hiding || _hidden == null) return;
        _hiding = hide;
        foreach (var go in _hidden)
            if (go != null) go.SetActive(!hide);
    }

    private static void RestoreAll()
    {
        foreach (var slot in Slots) slot.RestoreAll();
        Hide(false);
    }

    private static void Find(GameObject buildHints)
    {
        // Reset runs while _buildHints still points at the previous root, so the old labels are
        // restored before they are dropped.
        Reset();
        _buildHints = buildHints;
        var root = buildHints.transform;
        foreach (var slot in Slots) slot.Label = root.Find(slot.Path)?.GetComponent<TextMeshProUGUI>();
        _copyLabel = root.Find("Keyboard/Copy/Text")?.GetComponent<TextMeshProUGUI>();

        _altPlaceText = root.Find("Keyboard/AltPlace/Text")?.GetComponent<TextMeshProUGUI>()?.text;
        _copyText = _copyLabel != null ? _copyLabel.text : null;
        _snapText = root.Find("Keyboard/Snap/Text")?.GetComponent<TextMeshProUGUI>()?.text;

        _hidden = new GameObject[HiddenPaths.Length];
        for (var i = 0; i < HiddenPaths.Length; i++)
            _hidden[i] = root.Find(HiddenPaths[i])?.gameObject;
    }

    /// <summary>
    /// The vanilla text of the named hidden hint, as it was when the hints were found. Null for the others.
    /// </summary>
    public static string VanillaText(string name) => name switch
    {
        "AltPlace" => _altPlaceText,
        "Copy" => _copyText,
        "Snap" => _snapText,
        _ => null
    };

    public static void Reset()
    {
        // Restoring only makes sense when hints were found earlier; otherwise only the fields are
        // cleared.
        if (_buildHints != null) RestoreAll();
        foreach (var slot in Slots)
        {
            slot.Label = null;
            slot.Original = null;
            slot.HiddenByUs = false;
        }

        _hidden = null;
        _hiding = false;
        _copyLabel = null;
        _altPlaceText = _copyText = _snapText = null;
        _buildHints = null;
    }

    private sealed class Slot
    {
        public readonly string Path;
        public TextMeshProUGUI Label;
        public string Original;
        public bool HiddenByUs;

        public Slot(string path) { Path = path; }

        /// <summary>
        /// The hint item the label sits in.
        /// </summary>
        private GameObject Item => Label != null ? Label.transform.parent.gameObject : null;

        /// <param name="token">The text to show, `@nothing` to hide the item, or null to show vanilla's text.</param>
        public void Show(string token)
        {
            // Label is null when Find could not resolve the path, and then the slot does nothing.
            if (Label == null) return;

            var visible = token != Nothing;
            // A token other than Nothing forces the item active even if something else had
            // switched it off, and HiddenByUs is then cleared.
            if (Item.activeSelf != visible)
            {
                Item.SetActive(visible);
                HiddenByUs = !visible;
            }

            // Both null and Nothing put vanilla's text back. An item hidden by Nothing therefore
            // keeps its original text for later.
            if (token is null or Nothing)
            {
                Restore();
                return;
            }

            // Remember vanilla's text before the first overwrite.
            Original ??= Label.text;
            var localized = Localization.instance.Localize(token);
            // The label is only assigned when the text differs, which avoids writing the same
            // value on every call.
            if (Label.text != localized) Label.text = localized;
        }

        public void Restore()
        {
            if (Label != null && Original != null) Label.text = Original;
            // Clearing Original makes the next overwrite capture the text that is current at that
            // time.
            Original = null;
        }

        public void RestoreAll()
        {
            Restore();
            // Only items this slot deactivated itself are switched back on.
            if (HiddenByUs && Item != null) Item.SetActive(true);
            HiddenByUs = false;
        }
    }
}

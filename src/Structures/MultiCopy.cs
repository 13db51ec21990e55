/*
 * Keeps a list of world pieces the player marks with Alt and the hammer, and makes them glow with
 * a pulsing emission colour. That selection can be saved as a named copy, or cut, which saves the
 * copy and then removes the pieces. It can also be removed after a yes/no popup, or cleared and
 * later brought back from remembered network ids. BeforeUpdatePlacement is the per-frame input
 * step: it sends Alt with the remove, right-click and attack buttons to the selection operations,
 * and places the active copy on a plain attack press. Across the game's rebuilds of the placement
 * ghost, BeforeSetupPlacementGhost stores the active copy in _kept, and AfterSetupPlacementGhost
 * starts a GhostGroup from that state for whichever copy is selected. Most operations first call
 * Prune to drop destroyed pieces, and every change to the selection sets _selectionDirty so the
 * combined info panel built by TryGetSummary and Fill is recomputed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BetterHammer.Core;
using BetterHammer.History;
using BetterHammer.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterHammer.Structures
{
    // Pieces selected with Alt held are saved as one copy that places as a single structure; the
    // selection can also be cut, removed, cleared and put back.
    internal static class MultiCopy
    {
        /// <summary>
        /// Game input name; it selects pieces only while Alt is held, so a plain press keeps its
        /// usual meaning.
        /// </summary>
        private const string RemoveButton = "Remove";
        /// <summary>
        /// Game input name of the hammer's primary button: with Alt it saves or cuts, and while a
        /// copy is being placed it places it.
        /// </summary>
        private const string PlaceButton = "Attack";
        /// <summary>
        /// How long each page of requirements stays in the info panel. With 3 pages at Time.time 6,
        /// (int)(6 / 2.5) is 2, and 2 % 3 gives the third page.
        /// </summary>
        private const float MaterialPageSeconds = 2.5f;

        /// <summary>
        /// Base glow colour for selected pieces; UpdateHighlight scales it by a factor between 0.3
        /// and 0.7.
        /// </summary>
        private static readonly Color HighlightColor = new Color(0.25f, 0.9f, 0.75f);
        /// <summary>
        /// Shader property id, looked up once, used both to set the glow and to reset it through
        /// MaterialMan.
        /// </summary>
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Live selected pieces in the order they were added. Index 0 supplies the summary icon,
        /// and the indices are what PiecesToMove returns as the reference. Entries for destroyed
        /// pieces stay here until Prune removes them.
        /// </summary>
        private static readonly List<Piece> Selected = new List<Piece>();
        /// <summary>
        /// Network ids rather than Piece references, so Reselect can find the pieces again through
        /// ZNetScene. This list is filled on clear and save and emptied by Reselect, Cut and Reset.
        /// </summary>
        private static readonly List<ZDOID> Previous = new List<ZDOID>();
        /// <summary>
        /// Frame of the last Alt+right-click. It starts at -10 so RightClickConsumed is false
        /// before any click, since frame counts are not negative.
        /// </summary>
        private static int _rightClickFrame = -10;
        /// <summary>
        /// The copy whose ghost group is shown; null when no copy is being placed.
        /// </summary>
        private static CopyLibrary.Copy _active;
        // The copy being placed, kept with the ghost's reference piece and snap point across the
        // game's rebuild of the placement ghost.
        private static (CopyLibrary.Copy Copy, int Reference, int Snap) _kept;
        /// <summary>
        /// Whether any glow was applied, so UpdateHighlight only resets materials once after the
        /// selection stops being shown.
        /// </summary>
        private static bool _lit;
        /// <summary>
        /// One shared summary Piece, created on first use and refilled by Fill for each panel
        /// update.
        /// </summary>
        private static Piece _summary;
        /// <summary>
        /// Index in the panel's requirement slots where AfterSetupPieceInfo starts writing
        /// stations.
        /// </summary>
        private static int _firstStationSlot;
        /// <summary>
        /// Stations chosen by Fill for the current panel; AfterSetupPieceInfo reads them.
        /// </summary>
        private static readonly List<CraftingStation> Stations = new List<CraftingStation>();
        // The info panel (name, description, requirements, stations) of every selected piece,
        // combined. Recomputed only when the selection changes. The panel takes its width from
        // how many requirement and station slots it ends up showing.
        private static bool _selectionDirty = true;
        /// <summary>
        /// Cached combined requirements of the selection; CombineRequirements also fills
        /// _selectionStations.
        /// </summary>
        private static List<Piece.Requirement> _selectionRequirements = new List<Piece.Requirement>();
        private static List<Piece> _selectionStations = new List<Piece>();
        private static string _selectionDescription = "";
        /// <summary>
        /// Slot count chosen by Fill through BuildPanel.WidthFor for the current summary.
        /// </summary>
        internal static int PanelWidth { get; private set; }
        /// <summary>
        /// Null until BindConfig has run.
        /// </summary>
        internal static KeyBinding ClearKey { get; private set; }
        /// <summary>
        /// Requires both an active copy and that the ghost group belongs to copying, so a ghost
        /// group owned by something else does not count as placing.
        /// </summary>
        internal static bool Placing => _active != null && GhostGroup.ActiveOwner == GhostGroup.Owner.Copy;

        // Pieces are selected for copying.
        internal static bool HasSelection => Selected.Count > 0;

        // Nothing selected, but there is a previous selection to put back.
        internal static bool CanReselect => Selected.Count == 0 && Previous.Count > 0;

        // Right-click was spent on deselecting this frame, so it must not do anything else.
        internal static bool RightClickConsumed => _rightClickFrame == Time.frameCount;

        // Returns true when copying claimed the hammer button for this frame.
        internal static bool BeforeUpdatePlacement(Player player, bool takeInput)
        {
            // Dropped pieces go before anything below reads the selection.
            Prune();
            // Something outside this class rebuilt the ghost while folded.
            if (Placing && (!player.InPlaceMode() || player.m_placementGhost == null ||
                            CopyLibrary.Find(player.GetSelectedPiece()) != _active))
            {
                // Keep runs before Deactivate clears _active, so a later ghost setup for the same
                // copy gets its reference piece and snap point back.
                Keep(player);
                Deactivate();
            }
            // Read after the check above, so a ghost that was just dropped no longer claims the
            // button.
            var wasPlacing = Placing;
            if (!takeInput || !player.InPlaceMode() || player.IsDead() ||
                Hud.IsPieceSelectionVisible() || Hud.InRadial() || ZInput.IsGamepadActive() ||
                !BetterHammerPlugin.IsHammerEquipped(player))
            {
                // While no input is taken, the button stays claimed only if a copy is being
                // placed, so the game does not place the ghost's own piece.
                return wasPlacing;
            }
            var removeDown = BetterHammerPlugin.AltHeld() && ZInput.GetButtonDown(RemoveButton);
            var primaryDown = ZInput.GetButtonDown(PlaceButton);
            // Placing claims the button even when nothing below matches.
            var consumed = wasPlacing;
            var shift = BetterHammerPlugin.ShiftHeld();
            var ctrl = BetterHammerPlugin.CtrlHeld();
            if (removeDown)
            {
                // This press selects rather than removes, so the hammer's removal is held back
                // until the button is let go.
                PieceMover.BlockRemoveUntilReleased(player);
                if (shift || ctrl)
                {
                    // Alt+Shift selects everything connected. Alt+Ctrl selects the hovered type,
                    // reached only through that type. Alt+Ctrl+Shift selects that type anywhere in
                    // the connected build.
                    SelectConnected(player, ctrl, shift);
                }
                else
                {
                    Select(player);
                }
            }
            else if (BetterHammerPlugin.AltHeld() && Input.GetMouseButtonDown(1))
            {
                // Other code reads RightClickConsumed during this frame and skips its own
                // right-click action.
                _rightClickFrame = Time.frameCount;
                if (shift || ctrl)
                {
                    DeselectConnected(player, ctrl, shift);
                }
                else
                {
                    Deselect(player);
                }
            }
            else if (BetterHammerPlugin.AltHeld() && primaryDown)
            {
                // Counts as a tool use, so a plain attack right after has to wait out the place
                // delay.
                player.m_lastToolUseTime = Time.time;
                consumed = true;
                if (shift)
                {
                    // Alt+Shift+attack cuts; Alt+attack alone saves a copy and leaves the pieces.
                    Cut(player);
                }
                else
                {
                    Confirm(player);
                }
            }
            else if (Placing && primaryDown && Time.time - player.m_lastToolUseTime > player.m_placeDelay)
            {
                // A plain attack places the copy only after the player's place delay has passed
                // since the last tool use.
                Place(player);
            }
            // True while placing, even after this frame's operations, so the game skips its own
            // placement.
            return consumed || Placing;
        }

        public static void BindConfig(ConfigFile config)
        {
            // Backspace with no modifier by default. The same key also brings back the previous
            // selection when nothing is selected.
            ClearKey = KeyBinding.Bind(config, "Keybinds", "Clear Selection", KeyCode.Backspace, KeyModifier.None,
                "Deselects every piece selected for copying, without changing anything else.");
        }

        // A selected piece that something else put in its place still belongs to the selection,
        // and to the previous selection.
        internal static void ReplaceSelected(Piece original, Piece replacement)
        {
            // The previous selection is updated even when the original is not in the current
            // selection.
            ReplacePrevious(original, replacement);
            var index = Selected.IndexOf(original);
            // A null replacement leaves the old entry, which Prune later drops once the piece is
            // gone.
            if (index < 0 || replacement == null)
            {
                return;
            }
            // The old piece loses its glow before its entry points to the new one.
            ResetHighlight(original);
            Selected[index] = replacement;
            _selectionDirty = true;
        }

        private static void ReplacePrevious(Piece original, Piece replacement)
        {
            var index = Previous.IndexOf(IdOf(original));
            if (index >= 0 && replacement != null)
            {
                Previous[index] = IdOf(replacement);
            }
        }

        /// <summary>
        /// ZDOID.None for a null piece or one without a valid network view; RememberSelection skips
        /// that value.
        /// </summary>
        private static ZDOID IdOf(Piece piece)
        {
            var nview = piece != null ? piece.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None;
        }

        private static void RememberSelection()
        {
            // Pruned first, and the old memory is replaced rather than added to.
            Prune();
            Previous.Clear();
            foreach (var piece in Selected)
            {
                var id = IdOf(piece);
                if (id != ZDOID.None)
                {
                    Previous.Add(id);
                }
            }
        }

        private static void Reselect(Player player)
        {
            // Taken before the loop so the message can compare found pieces with remembered ones.
            // Selected is empty when this runs from the clear key. With 5 ids of which 2 are no
            // longer found, the message reports 3 of 5.
            var count = Previous.Count;
            foreach (var id in Previous)
            {
                var instance = ZNetScene.instance.FindInstance(id);
                var piece = instance != null ? instance.GetComponent<Piece>() : null;
                // Each piece is checked again, since the build menu or the piece may have changed
                // since it was remembered.
                if (piece != null && !Selected.Contains(piece) && CanSelect(player, piece))
                {
                    Selected.Add(piece);
                }
            }
            // The memory is used once, whether or not every piece came back.
            Previous.Clear();
            _selectionDirty = true;
            player.Message(MessageHud.MessageType.TopLeft, Selected.Count == count
                ? Localization.instance.Localize("$betterhammer_selection_reselected", Count(Selected.Count))
                : Localization.instance.Localize("$betterhammer_selection_reselected_some",
                    Count(Selected.Count), Count(count)));
        }

        internal static void UpdateSelectionKeys(Player player)
        {
            // No work unless there is something selected or remembered, and not while a menu,
            // popup or text field could be using the keys.
            if ((Selected.Count == 0 && Previous.Count == 0) || Hud.IsPieceSelectionVisible() ||
                UnifiedPopup.IsVisible() || !player.InPlaceMode() || !BetterHammerPlugin.IsHammerEquipped(player) ||
                CopyLibrary.TypingInTextField())
            {
                return;
            }
            // Nothing selected, but a previous selection to put back.
            if (Selected.Count == 0)
            {
                // With nothing selected, the clear key puts the previous selection back instead.
                if (ClearKey.IsDown())
                {
                    Reselect(player);
                }
                return;
            }
            // Checked before the delete key, so holding both still clears.
            if (ClearKey.IsDown())
            {
                var count = Selected.Count;
                // Must come before Selected.Clear, because it reads the current selection; this is
                // what lets the clear key undo a clear.
                RememberSelection();
                ClearHighlights();
                Selected.Clear();
                _selectionDirty = true;
                player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
                    "$betterhammer_selection_cleared", Count(count)));
                return;
            }
            if (CopyLibrary.DeleteKey.IsDown())
            {
                // Pruned so the confirmation text shows how many pieces are still there.
                Prune();
                UnifiedPopup.Push(new YesNoPopup("$betterhammer_selection_delete_title",
                    Localization.instance.Localize("$betterhammer_selection_delete_text", Count(Selected.Count)),
                    () =>
                    {
                        // The popup closes before removal. RemoveSelected prunes and checks again,
                        // since the world can change while the popup is open.
                        UnifiedPopup.Pop();
                        RemoveSelected(player);
                    }, UnifiedPopup.Pop, true, false));
            }
        }

        private static void RemoveSelected(Player player)
        {
            Prune();
            // Counted before removal so the message can say, for example, 4 of 6 when two pieces
            // were blocked.
            var selected = Selected.Count;
            // Pieces the player is blocked from removing stay selected; the message says how many
            // were removed.
            var removing = Selected.Where(piece => CanRemove(player, piece)).ToList();
            // Recorded before any piece is removed, while each one still exists.
            UndoHistory.RecordRemoving(removing);
            foreach (var piece in removing)
            {
                // Glow is reset before the piece is removed.
                ResetHighlight(piece);
                Remove(player, piece);
                Selected.Remove(piece);
            }
            var removed = removing.Count;
            _selectionDirty = true;
            player.Message(MessageHud.MessageType.TopLeft, removed == selected
                ? Localization.instance.Localize("$betterhammer_selection_removed", Count(removed))
                : Localization.instance.Localize("$betterhammer_selection_removed_some",
                    Count(removed), Count(selected)));
        }

        // What the game's own removal check says, without the hover range it also requires - the
        // pieces are not hovered - and without the piece selection, which is not open.
        internal static bool CanRemove(Player player, Piece piece)
        {
            // The station check matches HaveStations: free building, a piece without a station or
            // the no-workbench key all pass; otherwise a matching station must be in range of the
            // player.
            var nview = piece.GetComponent<ZNetView>();
            var position = piece.transform.position;
            var canRemove = player.m_noPlacementCost || piece.m_craftingStation == null ||
                            ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench) ||
                            CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position) != null;
            // The piece must also be networked and removable, lie outside no-build locations and
            // ward-protected areas the player cannot access, and pass the piece's own
            // CanBeRemoved.
            return nview != null && nview.IsValid() && piece.m_canBeRemoved && canRemove &&
                   !Location.IsInsideNoBuildLocation(position) &&
                   PrivateArea.CheckAccess(position, 0f, false, false) && piece.CanBeRemoved();
        }

        // Removes the piece the way the game would, with its drops and effects.
        internal static void Remove(Player player, Piece piece)
        {
            // Components that react to removal are told first, whichever path follows.
            piece.GetComponent<IRemoved>()?.OnRemoved();
            var wnt = piece.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // Pieces with WearNTear are removed through it and return here.
                wnt.Remove(false);
                return;
            }
            var character = piece.GetComponent<Character>();
            if (character != null)
            {
                // Pieces that are characters are killed by a single overwhelming hit instead of
                // being destroyed directly.
                character.Damage(new HitData(1e10f));
                return;
            }
            var view = piece.GetComponent<ZNetView>();
            // Ownership is claimed before the drops, effects and destroy below.
            view.ClaimOwnership();
            piece.DropResources(null);
            piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, piece.transform, 1f, -1,
                player.GetZDOID());
            player.m_removeEffects.Create(piece.transform.position, Quaternion.identity, null, 1f, -1,
                player.GetZDOID());
            ZNetScene.instance.Destroy(piece.gameObject);
        }

        /// <summary>
        /// Clears selection, memory, glow, the active copy and the kept ghost state together,
        /// leaving nothing to restore.
        /// </summary>
        internal static void Reset()
        {
            ClearHighlights();
            Selected.Clear();
            Previous.Clear();
            Deactivate();
            _kept = default;
            _selectionDirty = true;
        }

        private static void Select(Player player)
        {
            // Nothing hovered: no message and no change.
            var hovered = player.GetHoveringPiece();
            if (hovered == null)
            {
                return;
            }
            var name = Localization.instance.Localize(hovered.m_name);
            // A duplicate is not added twice; the player is told instead.
            if (Selected.Contains(hovered))
            {
                player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
                    "$betterhammer_copy_already", name));
                return;
            }
            // Only pieces the build menu offers can be part of a resulting copy.
            if (!CanSelect(player, hovered))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            // Appended at the end, so selection order is click order.
            Selected.Add(hovered);
            _selectionDirty = true;
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
                "$betterhammer_copy_selected", name, Count(Selected.Count)));
        }

        private static bool CanSelect(Player player, Piece piece)
        {
            var nview = piece.GetComponent<ZNetView>();
            // Only networked pieces that the player's current build tool lists can be selected.
            return nview != null && nview.IsValid() && player.m_buildPieces.GetPieceIndex(piece, out _, out _);
        }

        // Alt+Shift+click: everything connected to the hovered piece. With Ctrl, only the hovered
        // piece's type: reached through that type, or with Shift found in the whole connected build.
        private static void SelectConnected(Player player, bool ofType, bool wholeBuild)
        {
            var piece = player.GetHoveringPiece();
            if (piece == null)
            {
                return;
            }
            // Pruned so the totals in the message count only live pieces.
            Prune();
            var added = 0;
            var skipped = 0;
            var connected = Connected(piece, ofType, wholeBuild, out var limited);
            foreach (var candidate in connected)
            {
                // Pieces already selected count as neither added nor skipped.
                if (Selected.Contains(candidate))
                {
                    continue;
                }
                // Pieces the build menu does not offer are counted and reported, not added.
                if (!CanSelect(player, candidate))
                {
                    skipped++;
                    continue;
                }
                Selected.Add(candidate);
                added++;
            }
            _selectionDirty = true;
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
                "$betterhammer_copy_selected_connected", Count(added), Count(Selected.Count)));
            ReportConnected(player, skipped, limited);
        }

        // Alt+Shift+right-click: the whole connected set comes back out of the selection, or with
        // Ctrl the hovered piece's type as in SelectConnected.
        private static void DeselectConnected(Player player, bool ofType, bool wholeBuild)
        {
            var piece = player.GetHoveringPiece();
            if (piece == null)
            {
                return;
            }
            Prune();
            var removed = 0;
            var connected = Connected(piece, ofType, wholeBuild, out var limited);
            foreach (var candidate in connected)
            {
                // Remove returns false for connected pieces that were not selected; those are not
                // counted.
                if (!Selected.Remove(candidate))
                {
                    continue;
                }
                ResetHighlight(candidate);
                removed++;
            }
            _selectionDirty = true;
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
                "$betterhammer_copy_deselected_connected", Count(removed), Count(Selected.Count)));
            // Deselecting never skips pieces, so only the limit can be reported.
            ReportConnected(player, 0, limited);
        }

        private static List<Piece> Connected(Piece piece, bool ofType, bool wholeBuild, out bool limited)
        {
            // Without the type filter, wholeBuild has no effect.
            if (!ofType)
            {
                return ConnectedPieces.Find(piece, out limited);
            }
            // Pieces are the same type when their prefab names match.
            var type = Utils.GetPrefabName(piece.gameObject);
            Func<Piece, bool> sameType = other => Utils.GetPrefabName(other.gameObject) == type;
            // Whole build: search everything connected, then keep the type. Otherwise the
            // predicate limits the search itself, so it only travels through pieces of that type.
            return wholeBuild
                ? ConnectedPieces.Find(piece, out limited).Where(sameType).ToList()
                : ConnectedPieces.Find(piece, out limited, sameType);
        }

        private static void ReportConnected(Player player, int skipped, bool limited)
        {
            if (skipped > 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
                    "$betterhammer_copy_connected_skipped", Count(skipped)));
            }
            // The search stopped at ConnectedPieces.MaxPieces, so the result may be incomplete.
            if (limited)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(
                    "$betterhammer_copy_connected_limit", Count(ConnectedPieces.MaxPieces)));
            }
        }

        // Only the pieces the player actually selected may be taken off.
        private static void Deselect(Player player)
        {
            var hovered = player.GetHoveringPiece();
            // A hovered piece that is not selected gives index -1 and nothing happens, not even a
            // message.
            var index = hovered != null ? Selected.IndexOf(hovered) : -1;
            if (index < 0)
            {
                return;
            }
            ResetHighlight(hovered);
            Selected.RemoveAt(index);
            _selectionDirty = true;
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
                "$betterhammer_copy_deselected", Localization.instance.Localize(hovered.m_name), Count(Selected.Count)));
        }

        private static void Confirm(Player player)
        {
            // Poses are noted now, before the name dialog, so the copy matches the selection as it
            // was when confirmed.
            if (!TryNoteSelection(player, out var pieces))
            {
                return;
            }
            // The copy is saved only if the name dialog calls back; otherwise the selection stays
            // as it is.
            CopyLibrary.AskForName("$betterhammer_copy_name_title", CopyLibrary.NextDefaultName(), name =>
            {
                var copy = Save(player, pieces, name);
                if (copy != null)
                {
                    player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
                        "$betterhammer_copy_saved", copy.Name));
                }
            });
        }

        // Saves the selection as a copy and removes the selected pieces. Anything that blocks the
        // removal between the check and the name leaves the world as it is and no copy behind.
        private static void Cut(Player player)
        {
            Prune();
            // One blocked piece stops the whole cut, so a cut never removes only part of the
            // selection.
            var blocked = Selected.Count(piece => !CanRemove(player, piece));
            if (blocked > 0)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(
                    "$betterhammer_cut_blocked", Count(blocked), Count(Selected.Count)));
                return;
            }
            if (!TryNoteSelection(player, out var pieces))
            {
                return;
            }
            // A separate list, because Save clears Selected before the pieces are removed.
            var originals = Selected.ToList();
            CopyLibrary.AskForName("$betterhammer_cut_name_title", CopyLibrary.NextDefaultName(), name =>
            {
                // Checked again after naming; a destroyed piece compares equal to null here.
                if (originals.Any(piece => piece == null || !CanRemove(player, piece)))
                {
                    player.Message(MessageHud.MessageType.Center, "$betterhammer_cut_changed");
                    return;
                }
                // A failed save removes nothing.
                var copy = Save(player, pieces, name);
                if (copy == null)
                {
                    return;
                }
                // Undo history gets the removal before the pieces are removed.
                UndoHistory.RecordRemoving(originals);
                foreach (var piece in originals)
                {
                    Remove(player, piece);
                }
                // Save remembered ids of the pieces that have just been removed, so there is
                // nothing left to reselect.
                Previous.Clear();
                player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
                    "$betterhammer_cut_done", Count(originals.Count), copy.Name));
            });
        }

        // Shared by saving and cutting: the selected pieces as their prefabs, poses and paint,
        // noted before the name is asked for.
        private static bool TryNoteSelection(Player player, out List<(Piece Prefab, Vector3 Pos, Quaternion Rot, int Paint)> pieces)
        {
            Prune();
            // Created before the count check, so the out value is never null.
            pieces = new List<(Piece Prefab, Vector3 Pos, Quaternion Rot, int Paint)>();
            if (Selected.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$betterhammer_copy_nothing");
                return false;
            }
            foreach (var instance in Selected)
            {
                // Each instance is mapped back to its prefab by prefab name.
                var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(instance.gameObject));
                var indexed = prefab != null ? prefab.GetComponent<Piece>() : null;
                // One piece missing from the current build menu fails the whole note, and its name
                // is reported.
                if (indexed == null || !player.m_buildPieces.GetPieceIndex(indexed, out _, out _))
                {
                    player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(
                        "$betterhammer_copy_unavailable", Localization.instance.Localize(instance.m_name)));
                    return false;
                }
                // World position and rotation, as they are now, plus paint from PaintBridge.
                pieces.Add((indexed, instance.transform.position, instance.transform.rotation,
                    PaintBridge.GetPaint(instance.gameObject)));
            }
            return true;
        }

        // The shared tail of saving and cutting: one recipe, and the old selection's place is
        // taken by it.
        private static CopyLibrary.Copy Save(Player player,
            List<(Piece Prefab, Vector3 Pos, Quaternion Rot, int Paint)> pieces, string name)
        {
            // Any move in progress is aborted before the copy is added and selected.
            PieceMover.Abort(player);
            var copy = CopyLibrary.Add(player, pieces, name);
            // A copy that failed to be added leaves the selection in place.
            if (copy == null)
            {
                player.Message(MessageHud.MessageType.Center, "$betterhammer_copy_failed");
                return null;
            }
            // Remembered before clearing, so the clear key can bring back the pieces that were
            // just saved.
            RememberSelection();
            ClearHighlights();
            Selected.Clear();
            _selectionDirty = true;
            // The new copy is selected for placing, turned like its first piece.
            if (player.SetSelectedPiece(copy.Piece))
            {
                // Only when the copy piece was accepted is the build rotation set to the steps
                // matching the first part's rotation.
                player.m_placeRotation = GhostGroup.RotationSteps(player, copy.Parts[0].Rotation);
            }
            return copy;
        }

        internal static void BeforeSetupPlacementGhost(Player player)
        {
            // GhostGroup asks for further ghosts while it builds its own; those nested calls must
            // not overwrite _kept.
            if (!GhostGroup.CreatingGhosts)
            {
                Keep(player);
            }
        }

        private static void Keep(Player player)
        {
            // Nothing is stored while not placing, so _kept keeps its last value until
            // AfterSetupPlacementGhost takes it.
            if (Placing)
            {
                _kept = (_active, GhostGroup.Reference, player.m_manualSnapPoint);
            }
        }

        internal static void AfterSetupPlacementGhost(Player player)
        {
            // Folding this ghost into its own means rebuilding it, which asks for another ghost.
            if (GhostGroup.CreatingGhosts)
            {
                return;
            }
            // Any group is ended and _active cleared, so a ghost for something other than a copy
            // leaves copying off.
            GhostGroup.End();
            _active = null;
            if (!player.InPlaceMode() || player.IsDead())
            {
                return;
            }
            var (kept, reference, snap) = _kept;
            // Kept state is used at most once.
            _kept = default;
            var copy = CopyLibrary.Find(player.GetSelectedPiece());
            if (copy != null)
            {
                // Same copy as before: keep the reference piece and snap point. Anything else
                // starts at the first piece.
                if (copy == kept)
                {
                    GhostGroup.Begin(player, copy.Parts, GhostGroup.Owner.Copy, reference, snap);
                }
                else
                {
                    // Reference piece 0 and snap point -1 for a different copy.
                    GhostGroup.Begin(player, copy.Parts, GhostGroup.Owner.Copy, 0, -1);
                }
                _active = copy;
            }
        }

        private static void Deactivate()
        {
            // A ghost group owned by something other than copying is left running.
            if (GhostGroup.ActiveOwner == GhostGroup.Owner.Copy)
            {
                GhostGroup.End();
            }
            _active = null;
        }

        // What the held move takes along and which piece the ghost follows. A piece that is not
        // selected moves alone; otherwise the whole selection moves, following the hovered piece.
        internal static List<Piece> PiecesToMove(Piece hovered, out int reference)
        {
            // Pruned so a destroyed piece is never moved or used as the reference.
            Prune();
            reference = 0;
            // A hovered piece outside the selection moves alone, with reference 0.
            if (hovered != null && !Selected.Contains(hovered))
            {
                return new List<Piece> {hovered};
            }
            // Null when nothing is hovered and nothing is selected.
            if (Selected.Count == 0)
            {
                return null;
            }
            if (hovered != null)
            {
                // With Selected holding A, B, C and B hovered, the reference is 1.
                reference = Selected.IndexOf(hovered);
            }
            // A copy, so later changes to the selection do not change the caller's list.
            return Selected.ToList();
        }

        // The selection moves as one when at least two pieces are selected and the hovered piece,
        // if any, is one of them.
        internal static bool MovesSelection(Piece hovered)
        {
            // A single selected piece never counts as moving the selection.
            return Selected.Count >= 2 && (hovered == null || Selected.Contains(hovered));
        }

        internal static bool IsSelected(Piece piece)
        {
            return piece != null && Selected.Contains(piece);
        }

        // One placement of the whole copy: one cooldown, one stamina cost and one set of
        // resources for it, so it does not cost one swing per piece.
        private static void Place(Player player)
        {
            // Set before the checks, so a failed press also waits for the place delay.
            player.m_lastToolUseTime = Time.time;
            var hammer = player.GetRightItem();
            // Stamina is only checked here against the hammer's attack stamina; it is used after
            // placing.
            if (!player.HaveStamina(hammer.m_shared.m_attack.m_attackStamina))
            {
                Hud.instance.StaminaBarEmptyFlash();
                return;
            }
            // Refreshes the ghost so its placement status is current.
            player.UpdatePlacementGhost(true);
            var ghost = player.m_placementGhost;
            if (player.m_placementStatus != Player.PlacementStatus.Valid || ghost == null)
            {
                // Status messages come from PieceMover's table, with a general invalid-placement
                // message for any status not listed.
                player.Message(MessageHud.MessageType.Center,
                    PieceMover.StatusMessages.TryGetValue(player.m_placementStatus, out var status)
                        ? status
                        : "$msg_invalidplacement");
                return;
            }
            // Every prefab in the copy needs its station, not only the first one.
            if (!HaveStations(player, _active.Prefabs))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return;
            }
            // Free building or the no-build-cost world key skips both the requirement check and
            // the consumption below.
            var noCost = player.m_noPlacementCost || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
            // Checked against the copy's combined piece, whose resources cover all parts.
            if (!noCost && !player.HaveRequirements(_active.Piece, Player.RequirementMode.CanBuild))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            var saved = player.m_placeRotation;
            // One pose per part, in the same order as _active.Parts.
            var poses = GhostGroup.Poses(player);
            // One undo step for the structure, each piece with the paint it was copied with.
            UndoHistory.BeginBuild();
            try
            {
                for (var i = 0; i < poses.Count; i++)
                {
                    // Paint is handed over through a static value that each placement reads.
                    PaintCopy.PendingPaint = _active.Parts[i].Paint;
                    player.PlacePiece(_active.Parts[i].Prefab, poses[i].Item1, poses[i].Item2, i == 0, false);
                }
            }
            finally
            {
                // Cleared and the undo step closed even if a placement throws, so later builds are
                // not painted or merged into this step.
                PaintCopy.PendingPaint = null;
                UndoHistory.EndBuild();
            }
            // Placing the parts leaves the player's build rotation as it was.
            player.m_placeRotation = saved;
            // The copy's combined cost, once for the whole structure.
            if (!noCost)
            {
                // Consumed once for the whole copy.
                player.ConsumeResources(_active.Piece.m_resources, 0, -1, 1);
            }
            // Build stamina, durability, skill gain and the build effect each happen once per
            // copy.
            player.UseStamina(player.GetBuildStamina());
            if (hammer.m_shared.m_useDurability)
            {
                hammer.m_durability -= player.GetPlaceDurability(hammer) * Game.m_durabilityRate;
            }
            if (player.m_buildPieces.m_skill != Skills.SkillType.None)
            {
                player.RaiseSkill(player.m_buildPieces.m_skill, 1f);
            }
            hammer.m_shared.m_buildEffect.Create(player.transform.position, Quaternion.identity, null, 1f, -1,
                player.GetZDOID());
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
                "$betterhammer_copy_placed", Count(poses.Count)));
        }

        // Every piece's crafting station must be in range, unless building is free or needs no
        // workbench.
        internal static bool HaveStations(Player player, List<Piece> pieces)
        {
            // Free building or the no-workbench world key skips every station check.
            if (player.m_noPlacementCost || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
            {
                return true;
            }
            foreach (var piece in pieces)
            {
                // Pieces without a crafting station never fail this check.
                if (piece.m_craftingStation != null &&
                    CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position) == null)
                {
                    return false;
                }
            }
            return true;
        }

        // The selection, or a saved copy, shown as one piece in the info panel: combined
        // requirements and stations under one name.
        internal static bool TryGetSummary(Piece piece, out Piece summary)
        {
            // Null for every false return.
            summary = null;
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }
            var menu = Hud.IsPieceSelectionVisible();
            Prune();
            // The selection summary shows only while Alt is held with the hammer and the build
            // menu closed; then it takes the place of the hovered copy.
            if (!menu && Selected.Count > 0 && BetterHammerPlugin.AltHeld() && BetterHammerPlugin.IsHammerEquipped(player))
            {
                // Combining runs only after a change to the selection, not on each call.
                if (_selectionDirty)
                {
                    _selectionDirty = false;
                    _selectionRequirements = CopyLibrary.CombineRequirements(Selected, out _selectionStations);
                    _selectionDescription = CopyLibrary.DescribePieces(Selected);
                }
                summary = Fill(player, Localization.instance.Localize(
                        "$betterhammer_copy_summary_selected", Count(Selected.Count)), _selectionDescription,
                    Selected[0].m_icon, _selectionRequirements, _selectionStations);
                return true;
            }
            // Otherwise the piece is summarised only when it is a saved copy.
            var copy = CopyLibrary.Find(piece);
            if (copy == null)
            {
                return false;
            }
            // In the build menu the description also gets the menu hint.
            var description = menu ? copy.Description + "\n" + CopyLibrary.MenuHint() : copy.Description;
            summary = Fill(player, copy.Name, description, copy.Piece.m_icon, copy.Piece.m_resources,
                copy.StationPieces);
            return true;
        }

        private static Piece Fill(Player player, string name, string description, Sprite icon,
            IList<Piece.Requirement> requirements, List<Piece> stationPieces)
        {
            if (_summary == null)
            {
                // Created inactive and kept across scene loads; only its fields are used by the
                // panel.
                var go = new GameObject("BetterHammer_CopySummary");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                _summary = go.AddComponent<Piece>();
            }
            // Station pieces whose crafting station is null are left out.
            var stations = stationPieces.Select(piece => piece.m_craftingStation).Where(station => station != null).ToList();
            PanelWidth = BuildPanel.WidthFor(requirements.Count + stations.Count);
            // When not all stations fit, those out of range go first.
            var stationSlots = Mathf.Min(stations.Count, PanelWidth - 1);
            if (stationSlots < stations.Count)
            {
                // OrderBy on a bool puts false first, so stations out of range come before those
                // in range. OrderBy is stable, so the order within each group is kept.
                stations = stations.OrderBy(station => CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position) != null).ToList();
            }
            var requirementSlots = PanelWidth - stationSlots;
            // Requirements that do not fit are shown a page at a time.
            var pages = Mathf.Max(1, Mathf.CeilToInt((float)requirements.Count / requirementSlots));
            // The page is picked from the clock, so the panel turns pages by itself every
            // MaterialPageSeconds.
            var page = (int)(Time.time / MaterialPageSeconds) % pages;
            if (pages > 1)
            {
                description += "\n" + Localization.instance.Localize(
                    "$betterhammer_copy_materials_page", Count(page + 1), Count(pages));
            }
            _summary.m_name = name;
            _summary.m_description = description;
            _summary.m_icon = icon;
            // Page 2 of the example takes requirements 8 and up, which is only the ninth.
            _summary.m_resources = requirements.Skip(page * requirementSlots).Take(requirementSlots).ToArray();
            // No station on the summary itself; stations are written into the slots by
            // AfterSetupPieceInfo.
            _summary.m_craftingStation = null;
            // Stations start after a full page of requirements, or after all of them when they fit
            // on one page.
            _firstStationSlot = Mathf.Min(requirementSlots, requirements.Count);
            // Emptied each call, so the stations left from the last summary never show.
            Stations.Clear();
            Stations.AddRange(stations.Take(stationSlots));
            return _summary;
        }

        // Stations fill the requirement slots after the game has set up the panel.
        internal static void AfterSetupPieceInfo(Hud hud)
        {
            // Slots before this index hold requirements that the game has already filled.
            var slot = _firstStationSlot;
            foreach (var station in Stations)
            {
                // Stops at the end of the panel's slots instead of indexing past it.
                if (slot >= hud.m_requirementItems.Length)
                {
                    return;
                }
                var element = hud.m_requirementItems[slot++];
                element.SetActive(true);
                // Children are found by these names inside each slot.
                var icon = element.transform.Find("res_icon").GetComponent<Image>();
                var name = element.transform.Find("res_name").GetComponent<TMP_Text>();
                var amount = element.transform.Find("res_amount").GetComponent<TMP_Text>();
                icon.sprite = station.m_icon;
                name.text = Localization.instance.Localize(station.m_name);
                element.GetComponent<UITooltip>().m_text = station.m_name;
                // A station in range shows its area marker and plain colours with no amount text.
                var inRange = CraftingStation.HaveBuildStationInRange(station.m_name, Player.m_localPlayer.transform.position);
                if (inRange != null)
                {
                    inRange.ShowAreaMarker();
                    icon.color = Color.white;
                    amount.text = "";
                    amount.color = Color.white;
                }
                else
                {
                    icon.color = Color.gray;
                    amount.text = Localization.instance.Localize("$menu_none");
                    // Out of range, the amount text blinks red about every third of a second,
                    // unless the no-craft-cost world key is set.
                    amount.color = Mathf.Sin(Time.time * 10) > 0f && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost) ? Color.red : Color.white;
                }
            }
        }

        internal static void UpdateHighlight()
        {
            var player = Player.m_localPlayer;
            // Off when nothing is selected, when MaterialMan is missing, or when the player is not
            // building with the hammer.
            if (Selected.Count <= 0 || MaterialMan.instance == null || player == null || !player.InPlaceMode() ||
                !BetterHammerPlugin.IsHammerEquipped(player))
            {
                // Materials are reset once, and _lit stops further resets.
                if (_lit)
                {
                    ClearHighlights();
                }
                return;
            }
            Prune();
            // Sine mapped from -1..1 to 0..1, then to 0.3..0.7; for example sin 0 gives 0.5.
            var glow = Mathf.Lerp(0.3f, 0.7f, (Mathf.Sin(Time.time * 5) + 1) * 0.5f);
            foreach (var piece in Selected)
            {
                // Set again every frame, so the pulse follows the clock.
                MaterialMan.instance.SetValue(piece.gameObject, EmissionColor, HighlightColor * glow, false);
            }
            _lit = true;
        }

        private static void ClearHighlights()
        {
            // Only pieces still in Selected are reset, so callers reset a piece before taking it
            // out.
            foreach (var piece in Selected)
            {
                ResetHighlight(piece);
            }
            _lit = false;
        }

        private static void ResetHighlight(Piece piece)
        {
            // Null pieces and a missing MaterialMan are skipped quietly.
            if (piece != null && MaterialMan.instance != null)
            {
                MaterialMan.instance.ResetValue(piece.gameObject, EmissionColor);
            }
        }

        // Destroyed pieces leave their entry behind.
        private static void Prune()
        {
            // Drops null pieces and pieces whose network view is missing or invalid; the summary
            // is only marked dirty when something went.
            if (Selected.RemoveAll(piece => piece == null || !(piece.GetComponent<ZNetView>()?.IsValid() ?? false)) > 0)
            {
                _selectionDirty = true;
            }
        }

        private static string Count(int value)
        {
            // Invariant culture, so numbers in messages do not change with the system locale.
            return value.ToString(CultureInfo.InvariantCulture);
        }

    }
}

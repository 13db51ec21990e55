/*
 * Records hammer builds, removals and moves as entries on an undo stack, and replays them backward
 * or forward when the undo or redo key is pressed. Game hooks call the Before/After/On methods
 * around placing, removing and moving pieces. Describe turns those pieces into an entry of shared
 * handles and poses, and Push stores it. Handles live in a dictionary keyed by ZDO id and are
 * re-keyed when a piece is rebuilt or replaced, so an entry can still reach a piece that an undo
 * recreated. Step runs RemoveAll, BuildAll or MoveAll with _replaying set, so the replay records
 * nothing, and moves the entry to the other stack unless the step was blocked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BetterHammer.Core;
using BetterHammer.Structures;
using UnityEngine;
namespace BetterHammer.History
{
    internal static class UndoHistory
    {
        /// <summary>
        /// Passed to SafePatcher.IsOn to gate the keys and CanUndo/CanRedo.
        /// </summary>
        internal const string Feature = "Undo and redo";

        // A handle is the identity of a piece that lasts past the ZDO id it started with.
        private sealed class Handle
        {
            /// <summary>
            /// The piece's current ZDO id; Describe, Replaced and BuildAll change it when the piece
            /// gets a new one.
            /// </summary>
            public ZDOID Id;
            public Piece Prefab;
            /// <summary>
            /// Set by OnDestroyed and cleared on rebuild; Find skips destroyed handles instead of
            /// reporting them as unreachable.
            /// </summary>
            public bool Destroyed;
            /// <summary>
            /// Captured when described and again just before an undo removes the piece, then handed
            /// to PaintCopy.PendingPaint when BuildAll rebuilds it.
            /// </summary>
            public int Paint;
        }

        private sealed class Entry
        {
            public Kind Kind;
            /// <summary>
            /// Pieces and Poses are parallel: index i of one belongs to index i of the other.
            /// </summary>
            public List<Handle> Pieces;
            public List<(Vector3 pos, Quaternion rot)> Poses;
            /// <summary>
            /// Only set for Move entries, where Poses holds the positions from before the move;
            /// Build and Remove entries leave it null.
            /// </summary>
            public List<(Vector3 pos, Quaternion rot)> MovedTo;  // what a move put each piece at, to redo it
        }

        private enum Kind { Build, Remove, Move }
        /// <summary>
        /// Done moves the entry to the other stack, Blocked leaves it in place, and Gone drops it
        /// with a message.
        /// </summary>
        private enum Outcome { Done, Blocked, Gone }

        /// <summary>
        /// The last element of each list is the next one to replay.
        /// </summary>
        private static readonly List<Entry> Undos = new List<Entry>();
        private static readonly List<Entry> Redos = new List<Entry>();
        private static readonly Dictionary<ZDOID, Handle> Handles = new Dictionary<ZDOID, Handle>();
        /// <summary>
        /// Collects the pieces OnCreatorSet sees while PlacePiece runs, for RecordBuilt or for
        /// BuildAll to read back.
        /// </summary>
        private static readonly List<Piece> Placed = new List<Piece>();

        /// <summary>
        /// Counts nested PlacePiece calls so only the outermost one records.
        /// </summary>
        private static int _placeDepth;
        private static int _batchDepth;
        private static bool _replaying;
        private static bool _removing;
        /// <summary>
        /// Holds a removal described at check time until AfterRemovePiece learns whether it
        /// happened.
        /// </summary>
        private static Entry _pendingRemove;
        private static Piece _costHolder;
        private static ConfigEntry<int> _size;

        internal static KeyBinding UndoKey { get; private set; }
        internal static KeyBinding RedoKey { get; private set; }

        internal static bool CanUndo => Undos.Count > 0 && SafePatcher.IsOn(Feature);
        internal static bool CanRedo => Redos.Count > 0 && SafePatcher.IsOn(Feature);

        public static void BindConfig(ConfigFile config)
        {
            UndoKey = KeyBinding.Bind(
                config, "Keybinds", "Undo",
                KeyCode.Z, KeyModifier.Ctrl,
                "Undoes the last build, move or removal made with the hammer.");
            RedoKey = KeyBinding.Bind(
                config, "Keybinds", "Redo",
                KeyCode.Y, KeyModifier.Ctrl,
                "Redoes the last build, move or removal that was undone.");
            // Push falls back to 50 if this entry was never bound.
            _size = config.Bind(
                "Building", "Undo History", 50,
                new ConfigDescription("How many build actions can be undone.", new AcceptableValueRange<int>(1, 500)));
        }

        // A fresh session shares nothing with the last one: no history, no pending batch, no piece whose
        // id is stale. Feature off is handled by CanUndo and the key guards, so the patchers can stay
        // queued either way.
        internal static void Reset()
        {
            Undos.Clear();
            Redos.Clear();
            Handles.Clear();
            Placed.Clear();
            _placeDepth = 0;
            _batchDepth = 0;
            _replaying = false;
            _removing = false;
            _pendingRemove = null;
        }

        // Runs every frame from the hammer hook. A key never fires while a menu, a text field or a move
        // owns the keyboard.
        internal static void UpdateKeys(Player player)
        {
            if (!SafePatcher.IsOn(Feature))
                return;
            if (!player.InPlaceMode() || player.IsDead()
                || Hud.IsPieceSelectionVisible() || UnifiedPopup.IsVisible()
                || CopyLibrary.TypingInTextField()
                || PieceMover.Moving
                || !BetterHammerPlugin.IsHammerEquipped(player))
                return;

            // If both keys are down in the same frame, undo wins.
            if (UndoKey.IsDown()) Step(player, true);
            else if (RedoKey.IsDown()) Step(player, false);
        }

        // --- Recording -----------------------------------------------------
        // Each PlacePiece outside a batch is its own entry, so undo steps back through single builds one
        // at a time.

        internal static void BeforePlacePiece() => _placeDepth++;

        internal static void AfterPlacePiece()
        {
            // Clamped so an After without a matching Before cannot drive the depth negative.
            _placeDepth = Mathf.Max(0, _placeDepth - 1);
            // Inside a batch, pieces keep piling up in Placed. For example, BeginBuild followed by
            // three placements records nothing until EndBuild brings _batchDepth to 0 and records
            // one entry of three pieces.
            if (_placeDepth == 0 && _batchDepth == 0 && !_replaying)
                RecordBuilt();
        }

        // Called once per freshly built piece; only pieces created inside PlacePiece are collected.
        internal static void OnCreatorSet(Piece piece)
        {
            // This also runs during replay, because BuildAll calls PlacePiece too; BuildAll then
            // reads Placed[0] to learn the rebuilt piece's new id.
            if (_placeDepth > 0 && piece != null)
            {
                Placed.Add(piece);
                PaintCopy.OnPiecePlaced(piece);
            }
        }

        internal static void BeginBuild() => _batchDepth++;

        // A batch, such as a pasted structure, is recorded as one entry rather than one per piece.
        internal static void EndBuild()
        {
            _batchDepth = Mathf.Max(0, _batchDepth - 1);
            if (_batchDepth == 0 && !_replaying)
                RecordBuilt();
        }

        private static void RecordBuilt()
        {
            // Drops pieces that were destroyed after being collected, since destroyed Unity
            // objects compare equal to null.
            var placed = Placed.Where(piece => piece != null).ToList();
            Placed.Clear();
            if (placed.Count == 0) return;
            var entry = Describe(Kind.Build, placed);
            if (entry != null) Push(entry);
        }

        internal static void RecordRemoving(IEnumerable<Piece> pieces)
        {
            // Skipped during replay so an undo's own removals do not become new entries.
            if (_replaying) return;
            var entry = Describe(Kind.Remove, pieces);
            if (entry != null) Push(entry);
        }

        // Hammer removals by the local player are described when the removal is checked and recorded
        // only once it went through.
        internal static void BeforeRemovePiece(Player player)
        {
            // Only the local player removing with the hammer equipped arms OnRemoveChecked.
            _removing = player == Player.m_localPlayer && BetterHammerPlugin.IsHammerEquipped(player);
            _pendingRemove = null;
        }

        internal static void OnRemoveChecked(Piece piece)
        {
            // The piece is described here because once the removal goes through, its object and
            // ZDO are gone.
            if (_removing && !_replaying)
                _pendingRemove = Describe(Kind.Remove, new[] { piece });
        }

        internal static void AfterRemovePiece(bool removed)
        {
            // A failed removal discards the description.
            if (removed && _pendingRemove != null)
                Push(_pendingRemove);
            _removing = false;
            _pendingRemove = null;
        }

        // A piece that now lives under a new id keeps its handle, so entries that name it still find it.
        internal static void Replaced(ZDOID oldId, ZDOID newId)
        {
            // A piece that was never described has no handle, so there is nothing to carry over.
            if (!Handles.TryGetValue(oldId, out var handle)) return;
            Handles.Remove(oldId);
            handle.Id = newId;
            // Cleared because the piece lives again under newId.
            handle.Destroyed = false;
            Handles[newId] = handle;
        }

        internal static void RecordMoved(List<GameObject> moved, List<(Vector3 pos, Quaternion rot)> from)
        {
            if (_replaying) return;
            // Describe returns null for a Move as soon as any moved object is missing or cannot be
            // rebuilt.
            var entry = Describe(Kind.Move, moved.Select(go => go != null ? go.GetComponent<Piece>() : null).ToList());
            // The entry is dropped unless each moved piece has exactly one starting pose, which
            // keeps index i aligned across Pieces, Poses and MovedTo.
            if (entry == null || entry.Pieces.Count != from.Count) return;
            // Describe read the current transforms, which after the move are the destinations, so
            // they become MovedTo and the given starting poses become Poses.
            entry.MovedTo = entry.Poses;
            entry.Poses = from;
            Push(entry);
        }

        internal static void OnDestroyed(ZDOID id)
        {
            // The handle is kept rather than removed, so entries still hold its prefab and pose
            // for a later rebuild.
            if (Handles.TryGetValue(id, out var handle))
                handle.Destroyed = true;
        }

        /// <summary>
        /// For Build and Remove, unsuitable pieces are skipped and the rest are kept. The result is
        /// null when no piece survives.
        /// </summary>
        private static Entry Describe(Kind kind, IEnumerable<Piece> pieces)
        {
            var entry = new Entry { Kind = kind, Pieces = new List<Handle>(), Poses = new List<(Vector3, Quaternion)>() };
            foreach (var piece in pieces)
            {
                var view = piece != null ? piece.GetComponent<ZNetView>() : null;
                var prefab = view != null && view.IsValid() ? PrefabOf(piece) : null;
                if (prefab == null || !Rebuildable(piece))
                {
                    if (kind == Kind.Move) return null;  // a move cannot be undone without knowing what it is
                    continue;
                }
                // The same piece has to map to the same handle on every pass, including a rebuild that
                // re-keyed it, so a surviving redo entry can still find what an undo returns.
                var id = view.GetZDO().m_uid;
                // A piece seen before reuses its handle, so every entry that names it shares one
                // object and later re-keying reaches all of them.
                if (!Handles.TryGetValue(id, out var handle))
                {
                    handle = new Handle { Id = id };
                    Handles[id] = handle;
                }
                handle.Prefab = prefab;
                handle.Destroyed = false;
                // Stored so a rebuild can restore the piece's paint.
                handle.Paint = PaintBridge.GetPaint(piece.gameObject);
                entry.Pieces.Add(handle);
                entry.Poses.Add((piece.transform.position, piece.transform.rotation));
            }
            return entry.Pieces.Count > 0 ? entry : null;
        }

        private static Piece PrefabOf(Piece piece)
        {
            // Looks the prefab up by the instance's prefab name; the result is null when the scene
            // has no such prefab.
            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(piece.gameObject));
            return prefab != null ? prefab.GetComponent<Piece>() : null;
        }

        // Only a piece that is a single networked object with no creature, item or terrain change inside
        // can be rebuilt from its prefab.
        private static bool Rebuildable(Piece piece) =>
            piece.GetComponentsInChildren<ZNetView>(true).Length == 1
            && piece.GetComponentInChildren<Character>(true) == null
            && piece.GetComponentInChildren<ItemDrop>(true) == null
            && piece.GetComponentInChildren<TerrainModifier>(true) == null;

        private static void Push(Entry entry)
        {
            Undos.Add(entry);
            // A new action makes the undone actions unreachable, so the redo list is emptied.
            Redos.Clear();
            var size = _size != null ? _size.Value : 50;
            // The oldest entries are dropped from the front. With a size of 50, the 51st push
            // removes index 0.
            while (Undos.Count > size)
                Undos.RemoveAt(0);
        }

        // --- Replay --------------------------------------------------------
        // An entry is only popped once it has done its work. A blocked step leaves it where it was, so
        // the same key tried again reaches the same answer.

        private static void Step(Player player, bool undo)
        {
            // The same code serves both directions by swapping which list is read and which is
            // filled.
            var from = undo ? Undos : Redos;
            var onto = undo ? Redos : Undos;
            if (from.Count == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, undo ? "$betterhammer_undo_empty" : "$betterhammer_redo_empty");
                return;
            }

            // The entry is only peeked at here; it is removed after the outcome is known.
            var entry = from[from.Count - 1];
            // The finally block resets this flag even if a replay throws, so recording never stays
            // switched off.
            _replaying = true;
            Outcome outcome;
            try
            {
                switch (entry.Kind)
                {
                    case Kind.Build: outcome = undo ? RemoveAll(player, entry) : BuildAll(player, entry); break;
                    case Kind.Remove: outcome = undo ? BuildAll(player, entry) : RemoveAll(player, entry); break;
                    // Undoing a move puts pieces back at Poses; redoing it sends them to MovedTo.
                    default: outcome = MoveAll(player, entry, undo ? entry.Poses : entry.MovedTo); break;
                }
            }
            finally
            {
                _replaying = false;
                // Clearing Placed keeps pieces built during the replay out of the next recorded
                // build.
                Placed.Clear();
            }
            if (outcome == Outcome.Blocked) return;

            from.RemoveAt(from.Count - 1);
            // A Gone entry is removed from both lists, because nothing is left for it to act on.
            if (outcome == Outcome.Gone)
            {
                player.Message(MessageHud.MessageType.TopLeft, "$betterhammer_history_gone");
                return;
            }
            onto.Add(entry);
            // An undone Build entry, for example, uses "$betterhammer_undid_build" with the piece
            // count as its argument.
            var key = (undo ? "$betterhammer_undid_" : "$betterhammer_redid_") + entry.Kind.ToString().ToLowerInvariant();
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize(key, entry.Pieces.Count.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Returns null, and so blocks the step, as soon as any live handle has no loaded instance.
        /// Returns an empty list when every handle is destroyed, which callers treat as Gone. Each
        /// item keeps its index in the entry so MoveAll can pick the matching pose.
        /// </summary>
        private static List<(Handle handle, Piece piece, int index)> Find(Player player, Entry entry)
        {
            var found = new List<(Handle, Piece, int)>();
            for (var index = 0; index < entry.Pieces.Count; index++)
            {
                var handle = entry.Pieces[index];
                if (handle.Destroyed) continue;
                var instance = ZNetScene.instance.FindInstance(handle.Id);
                var piece = instance != null ? instance.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    player.Message(MessageHud.MessageType.Center, "$betterhammer_history_far");
                    return null;
                }
                found.Add((handle, piece, index));
            }
            return found;
        }

        private static Outcome RemoveAll(Player player, Entry entry)
        {
            var found = Find(player, entry);
            if (found == null) return Outcome.Blocked;
            if (found.Count == 0) return Outcome.Gone;
            // Every piece is checked before any is removed, so the step removes the whole set or
            // nothing.
            if (found.Any(item => !MultiCopy.CanRemove(player, item.piece)))
            {
                player.Message(MessageHud.MessageType.Center, "$betterhammer_history_blocked");
                return Outcome.Blocked;
            }
            foreach (var (handle, piece, _) in found)
            {
                // Paint is read again at removal time, so a repaint made after recording survives
                // the rebuild.
                handle.Paint = PaintBridge.GetPaint(piece.gameObject);
                MultiCopy.Remove(player, piece);
            }
            Swing(player);
            return Outcome.Done;
        }

        private static Outcome BuildAll(Player player, Entry entry)
        {
            var prefabs = entry.Pieces.Select(handle => handle.Prefab).ToList();
            // If any handle lacks a prefab, the entry cannot be rebuilt at all.
            if (prefabs.Any(prefab => prefab == null))
                return Outcome.Gone;
            // Every pose is checked before anything is placed, so a forbidden spot blocks the
            // whole set.
            foreach (var (pos, _) in entry.Poses)
            {
                if (Location.IsInsideNoBuildLocation(pos)) { player.Message(MessageHud.MessageType.Center, "$msg_nobuildzone"); return Outcome.Blocked; }
                if (!PrivateArea.CheckAccess(pos, 0f, true, false)) { player.Message(MessageHud.MessageType.Center, "$msg_privatezone"); return Outcome.Blocked; }
            }
            if (!MultiCopy.HaveStations(player, prefabs))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return Outcome.Blocked;
            }

            // The whole set's cost is checked first and paid once at the end.
            var noCost = player.m_noPlacementCost || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
            var cost = CostOf(prefabs);
            if (!noCost && !player.HaveRequirements(cost, Player.RequirementMode.CanBuild))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return Outcome.Blocked;
            }

            // The player's placement rotation is saved here and restored after the loop, so the
            // player's rotation is the same after the step as before it.
            var rotation = player.m_placeRotation;
            for (var i = 0; i < prefabs.Count; i++)
            {
                // Cleared before each placement so that Placed[0] below can only be this
                // iteration's piece.
                Placed.Clear();
                PaintCopy.PendingPaint = entry.Pieces[i].Paint;
                try
                {
                    player.PlacePiece(prefabs[i], entry.Poses[i].pos, entry.Poses[i].rot, i == 0, false);
                }
                finally
                {
                    // Reset in finally so a throwing placement cannot pass its paint on to the
                    // next build.
                    PaintCopy.PendingPaint = null;
                }
                var view = Placed.Count > 0 && Placed[0] != null ? Placed[0].GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid())
                {
                    // The handle moves to the rebuilt piece's new ZDO id, so later entries and
                    // redo steps that name it find it again.
                    var handle = entry.Pieces[i];
                    Handles.Remove(handle.Id);
                    handle.Id = view.GetZDO().m_uid;
                    handle.Destroyed = false;
                    Handles[handle.Id] = handle;
                }
            }
            player.m_placeRotation = rotation;
            if (!noCost)
                player.ConsumeResources(cost.m_resources, 0);
            return Outcome.Done;
        }

        /// <summary>
        /// Poses are picked by each found item's original index, because Find drops destroyed
        /// handles. In an entry of three with handle 1 destroyed, the targets are poses[0] and
        /// poses[2].
        /// </summary>
        private static Outcome MoveAll(Player player, Entry entry, List<(Vector3 pos, Quaternion rot)> poses)
        {
            var found = Find(player, entry);
            if (found == null) return Outcome.Blocked;
            if (found.Count == 0) return Outcome.Gone;
            foreach (var (_, piece, _) in found)
            {
                // A piece that cannot be moved blocks the step without a message from here.
                if (!PieceMover.CanMove(player, piece, out _)) return Outcome.Blocked;
            }
            foreach (var (target, _) in found.Select(item => poses[item.index]))
            {
                if (Location.IsInsideNoBuildLocation(target)) { player.Message(MessageHud.MessageType.Center, "$msg_nobuildzone"); return Outcome.Blocked; }
                if (!PrivateArea.CheckAccess(target, 0f, true, false)) { player.Message(MessageHud.MessageType.Center, "$msg_privatezone"); return Outcome.Blocked; }
            }
            var views = found.Select(item => item.piece.GetComponent<ZNetView>()).ToList();
            var targets = found.Select(item => poses[item.index]).ToList();
            // A null result from Relocate is treated as a failed move, and the entry stays where
            // it was.
            if (PieceMover.Relocate(player, views, targets) == null)
            {
                player.Message(MessageHud.MessageType.Center, "$betterhammer_move_failed");
                return Outcome.Blocked;
            }
            Swing(player);
            return Outcome.Done;
        }

        // One hidden piece carries the combined requirements of the set, so the cost can be checked and
        // paid in one go.
        private static Piece CostOf(List<Piece> prefabs)
        {
            // The holder is created only once, inactive and kept across scene loads; each call
            // overwrites its requirements.
            if (_costHolder == null)
            {
                var holder = new GameObject("BetterHammer_UndoCost");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _costHolder = holder.AddComponent<Piece>();
            }
            _costHolder.m_resources = CopyLibrary.CombineRequirements(prefabs, out _).ToArray();
            return _costHolder;
        }

        // The combined cost is paid like the selected piece's: a shortfall comes from the ground and chests.
        internal static bool IsCost(Piece.Requirement[] requirements) =>
            _costHolder != null && _costHolder.m_resources == requirements;

        /// <summary>
        /// Plays the right-hand item's attack animation as feedback; nothing happens with an empty
        /// hand.
        /// </summary>
        private static void Swing(Player player)
        {
            var item = player.GetRightItem();
            if (item == null) return;
            player.FaceLookDirection();
            player.m_zanim.SetTrigger(item.m_shared.m_attack.m_attackAnimation);
        }
    }
}

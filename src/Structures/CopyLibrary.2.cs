/*
 * Keeps copies of built groups in a JSON file under the config folder and turns each one into a
 * synthetic hammer piece in its own category tab. EnsureLoaded must run first: it creates the
 * category and a hidden container, reads the file and registers every saved copy, and Add, Rename
 * and Delete all rely on the state it sets. Add stores world poses as offsets from the first
 * piece, saves, and registers the result. Register resolves prefab names through the scene, then
 * builds the parts, combined requirements, description and rendered icon. The Copies list and the
 * Names set are kept in step by rebuilding Names after every change.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BetterHammer.Structures
{
    /// <summary>
    /// Copies saved to disk, each one registered as a piece of its own under the
    /// <see cref="CategoryName"/> tab so they can be placed from the hammer.
    ///
    /// A copy is several pieces with per-piece offsets. Each offset is relative to
    /// the first piece of the copy, computed once when the copy is made.
    /// </summary>
    internal static class CopyLibrary
    {
        /// <summary>
        /// Used both as the tab label and as the key passed to the piece category registration.
        /// </summary>
        private const string CategoryName = "Copies";
        /// <summary>
        /// Stays null until EnsureLoaded completes, so it doubles as the "loaded once" guard and
        /// makes Add return null before loading.
        /// </summary>
        private static LibraryFile _file;
        /// <summary>
        /// Taken from the first successful EnsureLoaded call; every registered copy piece is added
        /// to and removed from this table.
        /// </summary>
        private static PieceTable _table;
        /// <summary>
        /// Kept inactive so copy piece objects parented under it never become live in the scene; it
        /// survives scene loads.
        /// </summary>
        private static GameObject _container;
        private static Piece.PieceCategory _category;

        /// <summary>
        /// The first caps the text dialog's input; the second is the soft cap DescribePieces trims
        /// to.
        /// </summary>
        private const int NameCharacterLimit = 40, DescriptionLength = 150;

        /// <summary>
        /// Both stay null until BindConfig runs, and UpdateMenuInput and MenuHint do nothing while
        /// they are.
        /// </summary>
        private static ConfigEntry<KeyCode> _deleteKey, _renameKey;

        /// <summary>
        /// Registered copies in registration order. Names mirrors their display names as a set, so
        /// two copies with the same name count once.
        /// </summary>
        private static readonly List<Copy> Copies = new List<Copy>();
        private static readonly HashSet<string> Names = new HashSet<string>();
        /// <summary>
        /// Reused scratch list for snap point lookups, cleared after each use so it holds no
        /// transforms between calls.
        /// </summary>
        private static readonly List<Transform> SnapPoints = new List<Transform>();

        private static string FilePath => System.IO.Path.Combine(Paths.ConfigPath, "BetterHammer", "copies.json");

        /// <summary>
        /// Falls back to the Delete key until BindConfig has run.
        /// </summary>
        internal static KeyCode DeleteKey => _deleteKey?.Value ?? KeyCode.Delete;

        /// <summary>
        /// Must run before the rename and delete keys do anything; both entries go in the
        /// "Keybinds" section.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            _deleteKey = config.Bind("Keybinds", "Delete", KeyCode.Delete,
                "With the build menu open, hover a saved copy in the Copies tab and press this to delete it. With the build menu closed, press it to remove every piece selected for copying.");
            _renameKey = config.Bind("Keybinds", "Rename Copy", KeyCode.Insert,
                "With the build menu open, hover a saved copy in the Copies tab and press this to rename it.");
        }

        /// <summary>Asks for a name. Without a text dialog the current name is taken
        /// as entered.</summary>
        internal static void AskForName(string topic, string current, Action<string> onEntered)
        {
            // Without a dialog the callback runs at once with the unchanged name, so a rename then
            // just stores the current name again.
            if (TextInput.instance == null) { onEntered(current); return; }
            // NameReceiver pre-fills the dialog with the current name and forwards the submitted
            // text to the callback.
            TextInput.instance.RequestText(new NameReceiver(current, onEntered), topic, NameCharacterLimit);
        }

        /// <summary>The name the next copy gets by default, for pre-filling the dialog.</summary>
        internal static string NextDefaultName() => DefaultName(_file != null ? _file.NextNumber : 1);

        /// <summary>
        /// Fills the localized template with the number in invariant digits, so 12 always becomes
        /// "12" whatever the culture.
        /// </summary>
        private static string DefaultName(int number) =>
            Localization.instance.Localize("$betterhammer_copy_name", number.ToString(CultureInfo.InvariantCulture));

        /// <summary>The name a copy ends up with, or null when that's its default name
        /// and therefore no name at all. Shared by saving, registration and renaming,
        /// so they agree on what counts as unnamed.</summary>
        private static string CleanName(string name, int number)
        {
            // Trimming first means an all-space name counts as empty and is treated as unnamed.
            name = name?.Trim();
            // Storing null for a name that equals the default keeps the copy on its default name,
            // so that name follows the localization instead of being frozen as text.
            return string.IsNullOrEmpty(name) || name == DefaultName(number) ? null : name;
        }

        private static void RefreshNames()
        {
            Names.Clear();
            foreach (Copy copy in Copies) Names.Add(copy.Name);
        }

        internal static void EnsureLoaded(Player player, PieceTable table)
        {
            // Returns without setting _file when the table or scene is not ready yet, so a later
            // call retries the whole setup.
            if (_file != null || table == null || ZNetScene.instance == null) return;

            _table = table;
            _category = PieceManager.Instance.AddPieceCategory(CategoryName);
            _container = new GameObject("BetterHammer_Copies");
            _container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_container);

            _file = Read();
            // Register returns null for a copy whose prefab is missing; that copy stays in _file
            // and is written back on the next save, but it never gets a piece.
            foreach (SavedCopy saved in _file.Copies) Register(saved);
            // Rebuilds the player's piece list so the new entries show up in the menu.
            player.UpdateAvailablePiecesList();
        }

        /// <summary>The copy, if this piece belongs to one. Null for anything else.</summary>
        internal static Copy Find(Piece piece) => piece == null ? null : Copies.Find(copy => copy.Piece == piece);

        /// <summary>True when a copy goes by this name.</summary>
        internal static bool IsCopyName(string name) => Names.Contains(name);

        /// <summary>Every copy name.</summary>
        internal static IEnumerable<string> AllNames => Names;

        /// <summary>
        /// Pieces come as world poses; returns null before loading or for an empty list, and
        /// otherwise returns null only if Register rejects the new copy.
        /// </summary>
        internal static Copy Add(Player player, IList<(Piece prefab, Vector3 position, Quaternion rotation)> pieces, string name)
        {
            if (_file == null || pieces.Count == 0) return null;

            // The first piece is the origin, not a true centroid: pieces at (10,0,5) and (12,1,5)
            // are stored as (0,0,0) and (2,1,0). Rotations stay absolute.
            Vector3 centroid = pieces[0].position;
            // Post-increment: the copy takes the current number and the counter moves on, so a
            // number is never handed out twice.
            SavedCopy saved = new SavedCopy { Number = _file.NextNumber++ };
            saved.Name = CleanName(name, saved.Number);

            foreach ((Piece prefab, Vector3 position, Quaternion rotation) in pieces)
            {
                Vector3 relative = position - centroid;
                saved.Pieces.Add(new SavedPiece
                {
                    Prefab = prefab.name,
                    Position = new[] { relative.x, relative.y, relative.z },
                    Rotation = new[] { rotation.x, rotation.y, rotation.z, rotation.w },
                });
            }

            // The file is saved before registering, so the copy is kept on disk even when
            // registration fails.
            _file.Copies.Add(saved);
            Save();

            Copy made = Register(saved);
            player.UpdateAvailablePiecesList();
            return made;
        }

        // Only while the build menu is open, no popup is up and nothing is being typed.
        internal static void UpdateMenuInput(Player player)
        {
            // The config null check makes this a no-op until BindConfig has run.
            if (_deleteKey == null || !Hud.IsPieceSelectionVisible() || UnifiedPopup.IsVisible() || TypingInTextField()) return;

            bool deleteKey = _deleteKey != null && Input.GetKeyDown(_deleteKey.Value);
            // Delete wins when both keys go down in the same frame.
            bool renameKey = !deleteKey && Input.GetKeyDown(_renameKey.Value);
            // The hovered piece is looked up only on a key press, and only a copy's own synthetic
            // piece matches.
            Copy targeted = deleteKey || renameKey ? Find(Hud.instance.m_hoveredPiece) : null;
            if (targeted == null) return;

            // The lambda captures the targeted copy, and Rename checks again that it still exists
            // once the name arrives.
            if (renameKey)
                AskForName("$betterhammer_copy_rename_title", targeted.Name, name => Rename(player, targeted, name));

            else UnifiedPopup.Push(new YesNoPopup("$betterhammer_copy_delete_title",
                Localization.instance.Localize("$betterhammer_copy_delete_text", targeted.Name),
                () => { UnifiedPopup.Pop(); Delete(player, targeted); },
                UnifiedPopup.Pop, true, false));
        }

        /// <summary>True while text is being typed: into the console, a text dialog
        /// or a focused input field.</summary>
        internal static bool TypingInTextField()
        {
            if (Console.IsVisible() || TextInput.IsVisible()) return true;
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            TMP_InputField field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
            return field != null && field.isFocused;
        }

        /// <summary>The rename and delete keys, as a hint under the selection.</summary>
        internal static string MenuHint() => _deleteKey == null
            ? ""
            : Localization.instance.Localize("$betterhammer_copy_menu_hint", _renameKey.Value.ToString(), _deleteKey.Value.ToString());

        private static void Rename(Player player, Copy copy, string name)
        {
            // Guards against the copy being deleted while the name dialog was open.
            if (!Copies.Contains(copy)) return;

            string previous = copy.Name;
            // The cleaned name (null for a default) goes to the file, while the display name falls
            // back to the default, so the menu always shows something.
            copy.Saved.Name = CleanName(name, copy.Saved.Number);
            copy.Name = copy.Saved.Name ?? DefaultName(copy.Saved.Number);
            // The synthetic piece's name is what the build menu displays.
            copy.Piece.m_name = copy.Name;
            Save();
            RefreshNames();

            // A null player skips only the UI refresh; the rename is already saved.
            if (player == null) return;
            player.UpdateAvailablePiecesList();
            // Reopening the menu forces its entries to redraw with the new name.
            if (Hud.IsPieceSelectionVisible()) Hud.instance.m_buildUi.OpenBuildMenu();

            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$betterhammer_copy_renamed", previous, copy.Name));
        }

        private static void Delete(Player player, Copy copy)
        {
            // The table entry is removed before the object is destroyed, so the table is not left
            // holding a destroyed object.
            _table.m_pieces.Remove(copy.Piece.gameObject);
            Copies.Remove(copy);
            RefreshNames();
            // Its object and rendered icon go too; a fallback icon is the first piece's own.
            if (copy.Piece.m_icon != copy.Prefabs[0].m_icon) UnityEngine.Object.Destroy(copy.Piece.m_icon);
            UnityEngine.Object.Destroy(copy.Piece.gameObject);

            // The file entry goes last, and the file is saved whether or not any UI refresh
            // follows.
            _file.Copies.Remove(copy.Saved);
            // NextNumber - and so every copy's default name - deliberately doesn't move.
            Save();

            if (player == null) return;
            player.UpdateAvailablePiecesList();
            if (Hud.IsPieceSelectionVisible()) Hud.instance.m_buildUi.OpenBuildMenu();

            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$betterhammer_copy_deleted", copy.Name));
        }

        internal static Part MakePart(Piece prefab, Vector3 position, Quaternion rotation)
        {
            // Counts the prefab's snap points with the shared scratch list, which is cleared again
            // before the count is returned.
            SnapPoints.Clear(); prefab.GetSnapPoints(SnapPoints);
            int count = SnapPoints.Count; SnapPoints.Clear();
            return new Part { Prefab = prefab, Position = position, Rotation = rotation, SnapCount = count };
        }

        /// <summary>
        /// All or nothing: one missing prefab makes the whole copy return null with nothing added
        /// to the table or lists. Parts and Prefabs fill in the same order as the saved pieces.
        /// </summary>
        private static Copy Register(SavedCopy saved)
        {
            // A stored name equal to the default is treated as unnamed here too, so loading agrees
            // with saving.
            Copy copy = new Copy { Name = CleanName(saved.Name, saved.Number) ?? DefaultName(saved.Number), Saved = saved };

            foreach (SavedPiece savedPiece in saved.Pieces)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(savedPiece.Prefab);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    Debug.LogWarning($"BetterHammer: copy {saved.Number} uses missing piece {savedPiece.Prefab}, not adding it.");
                    return null;
                }
                SnapPoints.Clear(); piece.GetSnapPoints(SnapPoints);
                copy.Parts.Add(new Part
                {
                    Prefab = piece,
                    Position = new Vector3(savedPiece.Position[0], savedPiece.Position[1], savedPiece.Position[2]),
                    Rotation = new Quaternion(savedPiece.Rotation[0], savedPiece.Rotation[1], savedPiece.Rotation[2], savedPiece.Rotation[3]).normalized,
                    SnapCount = SnapPoints.Count,
                });
                copy.Prefabs.Add(piece);
            }
            SnapPoints.Clear();
            // Read already drops copies without pieces, so this only catches an empty list passed
            // in some other way.
            if (copy.Parts.Count == 0) return null;

            // The invariant-formatted number gives each copy object a distinct name.
            GameObject form = new GameObject($"BetterHammer_Copy_{saved.Number.ToString(CultureInfo.InvariantCulture)}");
            // Parenting under the inactive container keeps the synthetic piece inactive.
            form.transform.SetParent(_container.transform, false);
            Piece copyPiece = form.AddComponent<Piece>();
            copyPiece.m_name = copy.Name;
            copyPiece.m_category = _category;
            // One entry per distinct item, and the crafting station of the first piece
            // that needs one.
            copyPiece.m_resources = CombineRequirements(copy.Prefabs, out copy.StationPieces).ToArray();
            copyPiece.m_craftingStation = copy.StationPieces.Count > 0 ? copy.StationPieces[0].m_craftingStation : null;
            copy.Description = DescribePieces(copy.Prefabs);
            copyPiece.m_description = copy.Description;
            // Falls back to the first piece's own icon when the render fails.
            copyPiece.m_icon = RenderIcon(copy) ?? copy.Prefabs[0].m_icon;
            copy.Piece = copyPiece;

            // Only a fully built copy reaches the table, the list and the name set.
            _table.m_pieces.Add(form);
            Copies.Add(copy);
            RefreshNames();
            return copy;
        }

        /// <summary>One requirement per distinct item across every piece of a copy,
        /// and the first piece that needs each crafting station.</summary>
        internal static List<Piece.Requirement> CombineRequirements(IEnumerable<Piece> pieces, out List<Piece> stationPieces)
        {
            // Requirements are kept in first-seen order, with the dictionary used only to find an
            // item's existing entry.
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            Dictionary<string, Piece.Requirement> byItem = new Dictionary<string, Piece.Requirement>();
            HashSet<string> stationNames = new HashSet<string>();
            stationPieces = new List<Piece>();

            foreach (Piece piece in pieces)
            {
                foreach (Piece.Requirement requirement in piece.m_resources)
                {
                    // Entries with no item or a zero or negative amount are skipped entirely.
                    if (requirement.m_resItem == null || requirement.m_amount <= 0) continue;

                    string item = requirement.m_resItem.m_itemData.m_shared.m_name;
                    // Items are matched by their shared name: pieces needing 2 and 3 of the same
                    // item give one entry of 5.
                    if (byItem.TryGetValue(item, out Piece.Requirement combined)) { combined.m_amount += requirement.m_amount; continue; }

                    // A fresh requirement is built so adding to the total never changes the
                    // prefab's own data; the recover flag comes from the first piece that lists
                    // the item.
                    combined = new Piece.Requirement { m_resItem = requirement.m_resItem, m_amount = requirement.m_amount, m_recover = requirement.m_recover };
                    byItem[item] = combined;
                    requirements.Add(combined);
                }

                // The first piece of each station wins.
                if (piece.m_craftingStation != null && stationNames.Add(piece.m_craftingStation.m_name)) stationPieces.Add(piece);
            }

            return requirements;
        }

        /// <summary>Piece names grouped and ranked by count, trimmed to
        /// <see cref="DescriptionLength"/> characters with a note on what was left out.</summary>
        internal static string DescribePieces(IEnumerable<Piece> pieces)
        {
            // Grouping uses the raw name and only the label is localized. The ordering is stable,
            // so kinds with equal counts keep the order they first appear in.
            List<string> lines = pieces.GroupBy(piece => piece.m_name)
                .OrderByDescending(same => same.Count())
                .Select(same => same.Count().ToString(CultureInfo.InvariantCulture) + "× " + Localization.instance.Localize(same.Key))
                .ToList();

            StringBuilder text = new StringBuilder();
            int shown = 0;
            foreach (string line in lines)
            {
                // The first kind is always shown even if it alone goes past the cap, and the 2
                // covers the ", " separator. With 140 characters so far and a 10-character line,
                // 140 + 10 + 2 = 152 is over 150, so listing stops.
                if (shown > 0 && text.Length + line.Length + 2 > DescriptionLength) break;
                if (shown > 0) text.Append(", ");
                text.Append(line);
                shown++;
            }
            // The note on how many kinds were left out is appended after the cap check, so it can
            // push the text past the limit.
            if (shown < lines.Count) text.Append(", ").Append(Localization.instance.Localize("$betterhammer_copy_more_kinds", (lines.Count - shown).ToString(CultureInfo.InvariantCulture)));
            return text.ToString();
        }

        /// <summary>An isometric snapshot of the copy, rendered far below the world so
        /// nothing in the scene can get in the frame.</summary>
        private static Sprite RenderIcon(Copy copy)
        {
            // The staging root sits far below the world; every part is placed at its stored offset
            // from it.
            GameObject staging = new GameObject("BetterHammer_CopyPreview");
            staging.transform.position = new Vector3(0f, -5000f, 0f);
            // Both flags stay set only while the instances are created, so the preview copies skip
            // network view setup and terrain operations. The finally block clears them even if
            // Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            TerrainOp.m_forceDisableTerrainOps = true;
            try
            {
                foreach (Part part in copy.Parts)
                    UnityEngine.Object.Instantiate(part.Prefab.gameObject, staging.transform.position + part.Position, part.Rotation, staging.transform);
            }
            finally { ZNetView.m_forceDisableInit = false; TerrainOp.m_forceDisableTerrainOps = false; }

            try
            {
                // Any render failure is logged and turned into null, which makes Register use the
                // first piece's icon.
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(staging)
                {
                    Rotation = RenderManager.IsometricRotation, Width = 128, Height = 128,
                });
            }
            catch (Exception e)
            {
                Debug.LogWarning($"BetterHammer: couldn't render an icon for {copy.Name}: {e.Message}");
                return null;
            }
            finally { UnityEngine.Object.DestroyImmediate(staging); }
        }

        private static LibraryFile Read()
        {
            LibraryFile file = null;
            string path = FilePath;
            if (System.IO.File.Exists(path))
            {
                // A missing file skips this step, and the defaults below give an empty library.
                try { file = JsonConvert.DeserializeObject<LibraryFile>(System.IO.File.ReadAllText(path)); }
                // An unreadable file is moved aside, so the next save doesn't overwrite it.
                catch (Exception e)
                {
                    // The timestamp suffix keeps each unreadable file under its own name instead
                    // of replacing an earlier one.
                    string unreadable = path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                    Debug.LogError($"BetterHammer: couldn't read {path} ({e.Message}), moved it to {unreadable}");
                    try { System.IO.File.Move(path, unreadable); }
                    catch (Exception moveError) { Debug.LogError($"BetterHammer: couldn't move it either: {moveError.Message}"); }
                }
            }
            // Covers both a failed read and a file containing only null.
            file ??= new LibraryFile();
            file.Copies ??= new List<SavedCopy>();

            // A copy with no usable pieces is dropped.
            foreach (SavedCopy copy in file.Copies)
                copy?.Pieces?.RemoveAll(piece => piece == null || piece.Prefab == null || piece.Position == null || piece.Position.Length != 3 || piece.Rotation == null || piece.Rotation.Length != 4);
            file.Copies.RemoveAll(copy => copy?.Pieces == null || copy.Pieces.Count == 0);

            // Moving NextNumber past the highest stored number prevents reuse even after a hand
            // edit: numbers 2 and 5 with NextNumber 3 give 6.
            int highest = file.Copies.Count > 0 ? file.Copies.Max(copy => copy.Number) : 0;
            file.NextNumber = Mathf.Max(file.NextNumber, highest + 1);
            return file;
        }

        /// <summary>
        /// Rewrites the whole file each time, creating the folder if needed. A failure is only
        /// logged, and the in-memory state stays as it is.
        /// </summary>
        private static void Save()
        {
            try
            {
                string path = FilePath;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(_file, Formatting.Indented));
            }
            catch (Exception e) { Debug.LogError($"BetterHammer: couldn't save copies to {FilePath}: {e.Message}"); }
        }

        /// <summary>
        /// The JSON shape of the file: the number counter and the stored copies.
        /// </summary>
        private sealed class LibraryFile
        {
            public int NextNumber = 1;
            public List<SavedCopy> Copies = new List<SavedCopy>();
        }

        // Number is what the default name is derived from.
        internal sealed class SavedCopy
        {
            public int Number;
            // null renders as the default name rather than saving one.
            public string Name;
            public List<SavedPiece> Pieces = new List<SavedPiece>();
        }

        internal sealed class SavedPiece
        {
            /// <summary>
            /// The prefab is stored by name and resolved through the scene on load.
            /// </summary>
            public string Prefab;
            /// <summary>
            /// Three floats for the position and four for the rotation in x, y, z, w order; Read
            /// drops pieces with other lengths.
            /// </summary>
            public float[] Position;
            public float[] Rotation;
        }

        internal sealed class Part
        {
            /// <summary>
            /// The runtime form of a saved piece, with the prefab resolved and the snap point count
            /// cached for cycling through snap points.
            /// </summary>
            public Piece Prefab;
            public Vector3 Position;
            public Quaternion Rotation;
            public int SnapCount;
        }

        internal sealed class Copy
        {
            /// <summary>
            /// Name is the display name, always filled in; Saved.Name holds null for an unnamed
            /// copy.
            /// </summary>
            public string Name;
            /// <summary>
            /// The synthetic piece placed in the table, whose object Delete destroys.
            /// </summary>
            public Piece Piece;
            public string Description;
            public SavedCopy Saved;
            /// <summary>
            /// Parts and Prefabs share one index per saved piece, and Delete relies on Prefabs[0]
            /// to recognise the fallback icon.
            /// </summary>
            public readonly List<Part> Parts = new List<Part>();
            public readonly List<Piece> Prefabs = new List<Piece>();
            /// <summary>The first piece that needs each crafting station.</summary>
            public List<Piece> StationPieces = new List<Piece>();
        }

        /// <summary>Hands the entered text to a callback.</summary>
        private sealed class NameReceiver : TextReceiver
        {
            private readonly string _initial;
            private readonly Action<string> _onEntered;
            public NameReceiver(string initial, Action<string> onEntered) { _initial = initial; _onEntered = onEntered; }
            /// <summary>
            /// Returns the initial name to pre-fill the dialog.
            /// </summary>
            public string GetText() => _initial;
            /// <summary>
            /// Submitted text is forwarded unchanged; trimming and default handling happen in
            /// CleanName.
            /// </summary>
            public void SetText(string text) => _onEntered(text);
        }
    }
}

/*
 * Keeps a library of saved copies of builds in a JSON file under the BepInEx config folder, and
 * makes each one a buildable piece in a "Copies" category of the hammer's piece table.
 * EnsureLoaded runs once the game scene exists: it reads the file and registers every saved copy.
 * Add, Rename and Delete then change the in-memory list, the file and the piece table together,
 * and refresh the player's available pieces. Saved piece positions are offsets from the first
 * piece of the copy. Each copy's generated piece sits under one inactive container, and its icon
 * is rendered from instances of its parts placed far below the world.
 */
using BepInEx;
using BepInEx.Configuration;
using BetterHammer.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BetterHammer.Structures
{
    /// <summary>
    /// Every saved copy, and the building pieces they appear as in the build menu.
    /// </summary>
    internal static class CopyLibrary
    {
        /// <summary>
        /// The form a copy takes in the JSON file. Number is unique within the library and picks
        /// the default name; a null Name stands for that default.
        /// </summary>
        internal sealed class SavedCopy
        {
            public int Number;
            public string Name;
            public List<SavedPiece> Pieces = new();
        }

        internal sealed class SavedPiece
        {
            public string Prefab;
            /// <summary>
            /// Offset from the copy's first piece as x, y, z; Rotation holds quaternion x, y, z, w.
            /// Read drops entries whose arrays are not exactly 3 and 4 long.
            /// </summary>
            public float[] Position;
            public float[] Rotation;

            /// <summary>Written only for painted pieces.</summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public int Paint;
        }

        /// <summary>One piece of a copy once it has been found in the game.</summary>
        internal sealed class Part
        {
            public Piece Prefab;
            public Vector3 Position;
            public Quaternion Rotation;
            /// <summary>
            /// How many snap points the prefab has.
            /// </summary>
            public int SnapCount;
            public int Paint;
        }

        /// <summary>
        /// The runtime copy. Piece is the generated buildable entry; Prefabs holds one prefab per
        /// part, in the same order as Parts; StationPieces holds one piece per distinct crafting
        /// station needed.
        /// </summary>
        internal sealed class Copy
        {
            public string Name;
            public Piece Piece;
            public readonly List<Part> Parts = new();
            public readonly List<Piece> Prefabs = new();
            public string Description;
            public SavedCopy Saved;
            public List<Piece> StationPieces = new();
        }

        private sealed class LibraryFile
        {
            /// <summary>
            /// Only rises: Add takes the next number and Read lifts it above the highest saved
            /// number. Delete leaves it alone.
            /// </summary>
            public int NextNumber = 1;
            public List<SavedCopy> Copies = new();
        }

        private static string FilePath => Path.Combine(Paths.ConfigPath, "BetterHammer", "copies.json");

        /// <summary>
        /// Registered copies; Names mirrors their display names and is rebuilt whenever this list
        /// or a name changes.
        /// </summary>
        private static readonly List<Copy> Copies = new();
        private static LibraryFile _file;
        private static PieceTable _table;
        /// <summary>
        /// Kept inactive, so the generated pieces parented to it never become active in the scene.
        /// </summary>
        private static GameObject _container;
        private static Piece.PieceCategory _category;
        private static readonly HashSet<string> Names = new();
        /// <summary>
        /// Shared buffer for counting snap points; cleared after each use so it holds no transforms
        /// in between.
        /// </summary>
        private static readonly List<Transform> SnapPoints = new();

        private const string CategoryName = "Copies";
        private const int NameCharacterLimit = 40;
        private const int DescriptionLength = 150;

        /// <summary>
        /// Null until BindConfig runs; UpdateMenuInput and MenuHint do nothing while it is null.
        /// </summary>
        internal static KeyBinding DeleteKey { get; private set; }
        private static KeyBinding _renameKey;

        public static void BindConfig(ConfigFile config)
        {
            DeleteKey = KeyBinding.Bind(config, "Keybinds", "Delete", KeyCode.Delete, KeyModifier.None,
                "With the build menu open, hover a saved copy in the Copies tab and press this to delete it. With the build menu closed, press it to remove every piece selected for copying.");
            _renameKey = KeyBinding.Bind(config, "Keybinds", "Rename Copy", KeyCode.Insert, KeyModifier.None,
                "With the build menu open, hover a saved copy in the Copies tab and press this to rename it.");
        }

        /// <summary>Asks for a name with the game's own text box.</summary>
        internal static void AskForName(string topic, string current, Action<string> onEntered)
        {
            // Without the game's text box, the callback runs at once with the current name, so the
            // caller still gets an answer.
            if (TextInput.instance == null)
            {
                onEntered(current);
                return;
            }
            TextInput.instance.RequestText(new NameReceiver(current, onEntered), topic, NameCharacterLimit);
        }

        /// <summary>
        /// Connects the game's text box to a callback: GetText gives the prefilled text, and
        /// SetText receives what was entered.
        /// </summary>
        private sealed class NameReceiver : TextReceiver
        {
            private string _initial;
            private Action<string> _onEntered;

            public NameReceiver(string initial, Action<string> onEntered)
            {
                _initial = initial;
                _onEntered = onEntered;
            }

            public string GetText()
            {
                return _initial;
            }

            public void SetText(string text)
            {
                _onEntered(text);
            }
        }

        /// <summary>
        /// Before the library is loaded, this is the default name for number 1.
        /// </summary>
        internal static string NextDefaultName() => DefaultName(_file?.NextNumber ?? 1);

        private static string DefaultName(int number) => Localization.instance.Localize("$betterhammer_copy_name", number.ToString(CultureInfo.InvariantCulture));

        /// <summary>null once the name is the number's own default.</summary>
        private static string CleanName(string name, int number)
        {
            name = name?.Trim();
            // "  Tower  " becomes "Tower"; empty text, whitespace, or text equal to this number's
            // localized default gives null. The file then stores no name, and the shown name
            // follows the default.
            return string.IsNullOrEmpty(name) || name == DefaultName(number) ? null : name;
        }

        private static void RefreshNames()
        {
            Names.Clear();
            foreach (var copy in Copies)
                Names.Add(copy.Name);
        }

        /// <summary>Turns the saved copies into buildable things once the game is loaded.</summary>
        internal static void EnsureLoaded(Player player, PieceTable table)
        {
            // Loading happens once, since a non-null _file marks the library as loaded. It waits
            // for the piece table and ZNetScene, because Register looks prefabs up through the
            // scene.
            if (_file != null || table == null || ZNetScene.instance == null)
                return;

            _table = table;
            _category = PieceManager.Instance.AddPieceCategory(CategoryName);
            _container = new GameObject("BetterHammer_Copies");
            // Deactivated before any copy is parented to it.
            _container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_container);

            _file = Read();
            foreach (var saved in _file.Copies)
                Register(saved);

            // Makes the newly registered copies show up in the build menu.
            player.UpdateAvailablePiecesList();
        }

        internal static Copy Find(Piece piece)
        {
            if (piece == null)
                return null;
            foreach (var copy in Copies)
                if (copy.Piece == piece)
                    return copy;
            return null;
        }

        internal static bool IsCopyName(string name)
        {
            return Names.Contains(name);
        }

        internal static IEnumerable<string> AllNames => Names;

        /// <summary>Saves the pieces as a copy, and returns it.</summary>
        internal static Copy Add(Player player, IList<(Piece prefab, Vector3 position, Quaternion rotation, int paint)> pieces, string name)
        {
            if (_file == null || pieces.Count == 0)
                return null;

            // The first piece is the origin. Pieces at (10,0,5) and (12,1,5) are saved as (0,0,0)
            // and (2,1,0).
            var origin = pieces[0].position;
            // The number is used up even if registering fails below.
            var saved = new SavedCopy { Number = _file.NextNumber++ };
            saved.Name = CleanName(name, saved.Number);

            foreach (var (prefab, position, rotation, paint) in pieces)
            {
                var offset = position - origin;
                saved.Pieces.Add(new SavedPiece
                {
                    Prefab = prefab.name,
                    Position = new[] { offset.x, offset.y, offset.z },
                    Rotation = new[] { rotation.x, rotation.y, rotation.z, rotation.w },
                    Paint = paint
                });
            }

            // Written to disk before registering. If a prefab cannot be found, the copy stays in
            // the file but Add returns null.
            _file.Copies.Add(saved);
            Save();

            var copy = Register(saved);
            player.UpdateAvailablePiecesList();
            return copy;
        }

        /// <summary>Deletes or renames the copy hovered in the build menu.</summary>
        internal static void UpdateMenuInput(Player player)
        {
            // Does nothing unless the build menu is open with no popup showing and no text being
            // typed.
            if (DeleteKey == null || !Hud.IsPieceSelectionVisible() || UnifiedPopup.IsVisible() || TypingInTextField())
                return;

            var delete = DeleteKey.IsDown();
            // Delete wins when both keys go down in the same frame.
            var rename = !delete && _renameKey.IsDown();

            var copy = delete || rename ? Find(Hud.instance.m_hoveredPiece) : null;
            if (copy == null)
                return;

            if (rename)
            {
                // The rename box can stay open while the copy is deleted, so Rename checks that
                // the copy is still registered.
                AskForName("$betterhammer_copy_rename_title", copy.Name, name => Rename(player, copy, name));
                return;
            }

            // Confirming closes the popup and then deletes; declining only closes it.
            UnifiedPopup.Push(new YesNoPopup("$betterhammer_copy_delete_title",
                Localization.instance.Localize("$betterhammer_copy_delete_text", copy.Name),
                () =>
                {
                    UnifiedPopup.Pop();
                    Delete(player, copy);
                },
                UnifiedPopup.Pop));
        }

        /// <summary>Whether keys are going into a text field right now.</summary>
        internal static bool TypingInTextField()
        {
            // Keys count as typing while the console or the game's text box is showing, or while
            // the UI's selected object is a focused TextMeshPro input field.
            if (Console.IsVisible() || TextInput.IsVisible())
                return true;
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
            return field != null && field.isFocused;
        }

        internal static string MenuHint()
        {
            if (DeleteKey == null)
                return "";
            return Localization.instance.Localize("$betterhammer_copy_menu_hint", _renameKey.ToString(), DeleteKey.ToString());
        }

        private static void Rename(Player player, Copy copy, string name)
        {
            if (!Copies.Contains(copy))
                return;

            var old = copy.Name;
            // A cleared or default name is saved as null, and the copy then shows its numbered
            // default.
            copy.Saved.Name = CleanName(name, copy.Saved.Number);
            copy.Name = copy.Saved.Name ?? DefaultName(copy.Saved.Number);
            // The generated piece carries the name the build menu shows, so it is updated too.
            copy.Piece.m_name = copy.Name;

            Save();
            RefreshNames();

            if (player != null)
            {
                player.UpdateAvailablePiecesList();
                // Reopening the open menu redraws it with the changed list.
                if (Hud.IsPieceSelectionVisible())
                    Hud.instance.m_buildUi.OpenBuildMenu();
                player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$betterhammer_copy_renamed", old, copy.Name));
            }
        }

        /// <summary>Removes a saved copy.</summary>
        private static void Delete(Player player, Copy copy)
        {
            // Taken out of the piece table and registry before its object is destroyed.
            _table.m_pieces.Remove(copy.Piece.gameObject);
            Copies.Remove(copy);
            RefreshNames();
            // Its object and rendered icon go too; a fallback icon is the first piece's own.
            if (copy.Piece.m_icon != copy.Prefabs[0].m_icon)
                UnityEngine.Object.Destroy(copy.Piece.m_icon);
            UnityEngine.Object.Destroy(copy.Piece.gameObject);
            // Numbers are kept, so the remaining names don't change.
            _file.Copies.Remove(copy.Saved);
            Save();
            if (player != null)
            {
                player.UpdateAvailablePiecesList();
                if (Hud.IsPieceSelectionVisible())
                    Hud.instance.m_buildUi.OpenBuildMenu();
                player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$betterhammer_copy_deleted", copy.Name));
            }
        }

        internal static Part MakePart(Piece prefab, Vector3 position, Quaternion rotation, int paint = 0)
        {
            // Only the count is kept; the buffer is emptied again so it holds no transforms of
            // this prefab.
            SnapPoints.Clear();
            prefab.GetSnapPoints(SnapPoints);
            var snaps = SnapPoints.Count;
            SnapPoints.Clear();

            return new Part { Prefab = prefab, Position = position, Rotation = rotation, SnapCount = snaps, Paint = paint };
        }

        /// <summary>
        /// Builds the runtime copy and its buildable piece from a saved entry. If any prefab name
        /// is not found, the whole copy is skipped and null returned, but the saved entry stays in
        /// the file and is tried again on the next load.
        /// </summary>
        private static Copy Register(SavedCopy saved)
        {
            var copy = new Copy { Name = CleanName(saved.Name, saved.Number) ?? DefaultName(saved.Number), Saved = saved };

            foreach (var savedPiece in saved.Pieces)
            {
                var prefab = ZNetScene.instance.GetPrefab(savedPiece.Prefab);
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    Debug.LogWarning($"BetterHammer: copy {saved.Number} uses missing piece {savedPiece.Prefab}, not adding it.");
                    return null;
                }

                SnapPoints.Clear();
                piece.GetSnapPoints(SnapPoints);

                copy.Parts.Add(new Part
                {
                    Prefab = piece,
                    Position = new Vector3(savedPiece.Position[0], savedPiece.Position[1], savedPiece.Position[2]),
                    Rotation = new Quaternion(savedPiece.Rotation[0], savedPiece.Rotation[1], savedPiece.Rotation[2], savedPiece.Rotation[3]).normalized,
                    SnapCount = SnapPoints.Count,
                    Paint = savedPiece.Paint
                });
                copy.Prefabs.Add(piece);
            }
            SnapPoints.Clear();

            // A saved copy with an empty piece list gets no buildable piece.
            if (copy.Parts.Count == 0)
                return null;

            var go = new GameObject("BetterHammer_Copy_" + saved.Number.ToString(CultureInfo.InvariantCulture));
            go.transform.SetParent(_container.transform, false);

            var buildable = go.AddComponent<Piece>();
            buildable.m_name = copy.Name;
            buildable.m_category = _category;
            // The copy costs the summed materials of its pieces, and asks for the crafting station
            // of the first piece that needs one.
            buildable.m_resources = CombineRequirements(copy.Prefabs, out copy.StationPieces).ToArray();
            buildable.m_craftingStation = copy.StationPieces.Count > 0 ? copy.StationPieces[0].m_craftingStation : null;
            copy.Description = DescribePieces(copy.Prefabs);
            buildable.m_description = copy.Description;
            // If rendering fails, the first piece's own icon is used; Delete compares against it
            // so it never destroys that shared sprite.
            buildable.m_icon = RenderIcon(copy) ?? copy.Prefabs[0].m_icon;

            copy.Piece = buildable;
            // Registered in the piece table; the callers refresh the player's available pieces
            // afterwards.
            _table.m_pieces.Add(go);
            Copies.Add(copy);
            RefreshNames();
            return copy;
        }

        /// <summary>The materials a selection of pieces is built from, combined per item.</summary>
        internal static List<Piece.Requirement> CombineRequirements(IEnumerable<Piece> pieces, out List<Piece> stationPieces)
        {
            // New requirement objects are made, so the prefabs' own requirements are not changed
            // by the sums.
            var requirements = new List<Piece.Requirement>();
            var byItem = new Dictionary<string, Piece.Requirement>();
            var stations = new HashSet<string>();
            stationPieces = new List<Piece>();

            foreach (var prefab in pieces)
            {
                foreach (var resource in prefab.m_resources)
                {
                    // Entries with no item or a zero or negative amount add nothing.
                    if (resource.m_resItem == null || resource.m_amount <= 0)
                        continue;

                    var name = resource.m_resItem.m_itemData.m_shared.m_name;
                    // Items are merged by their shared item name, and the first requirement seen
                    // sets the recover flag. A wall costing 2 Wood and a floor costing 3 Wood and
                    // 1 Stone give Wood 5 and Stone 1, in first-seen order.
                    if (!byItem.TryGetValue(name, out var combined))
                    {
                        combined = new Piece.Requirement { m_resItem = resource.m_resItem, m_amount = resource.m_amount, m_recover = resource.m_recover };
                        byItem[name] = combined;
                        requirements.Add(combined);
                    }
                    else
                    {
                        combined.m_amount += resource.m_amount;
                    }
                }

                // Each station name adds one entry to stationPieces: the first piece that needs
                // that station.
                if (prefab.m_craftingStation != null && stations.Add(prefab.m_craftingStation.m_name))
                    stationPieces.Add(prefab);
            }

            return requirements;
        }

        /// <summary>A count-and-name description of the pieces, capped - a copy can be any size.</summary>
        internal static string DescribePieces(IEnumerable<Piece> pieces)
        {
            // Groups by the pieces' localization keys, with the most numerous kind first, as in
            // "12× Wood wall".
            var kinds = pieces.GroupBy(piece => piece.m_name)
                .OrderByDescending(same => same.Count())
                .Select(same => same.Count().ToString(CultureInfo.InvariantCulture) + "× " + Localization.instance.Localize(same.Key)).ToList();

            var builder = new StringBuilder();
            var shown = 0;
            foreach (var kind in kinds)
            {
                // The first kind is always shown. Each later kind must fit within 150 characters
                // including its ", ": with 140 characters written, a 9-character kind gives
                // 140+9+2=151 and stops the list.
                if (shown > 0 && builder.Length + kind.Length + 2 > DescriptionLength)
                    break;
                if (shown > 0)
                    builder.Append(", ");
                builder.Append(kind);
                shown++;
            }
            // The kinds left out are summed up in one closing phrase, which can take the text past
            // 150.
            if (shown < kinds.Count)
                builder.Append(", ").Append(Localization.instance.Localize("$betterhammer_copy_more_kinds", (kinds.Count - shown).ToString(CultureInfo.InvariantCulture)));

            return builder.ToString();
        }

        /// <summary>A still shot of the pieces from the isometric angle.</summary>
        private static Sprite RenderIcon(Copy copy)
        {
            var group = new GameObject("BetterHammer_CopyPreview");
            // Placed far below the playable world so the temporary instances are out of sight.
            group.transform.position = new Vector3(0, -5000, 0);

            // These flags stop the instances from setting up network views and terrain operations.
            // The finally block resets them even if an Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            TerrainOp.m_forceDisableTerrainOps = true;
            try
            {
                foreach (var part in copy.Parts)
                {
                    // Each part is instanced at its offset under the group, and the instance is
                    // passed to PaintBridge with the part's paint value.
                    PaintBridge.ShowOnGhost(
                        UnityEngine.Object.Instantiate(part.Prefab.gameObject, group.transform.position + part.Position, part.Rotation, group.transform),
                        part.Paint);
                }
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                TerrainOp.m_forceDisableTerrainOps = false;
            }

            try
            {
                // Renders a 128 by 128 isometric shot. A failure is logged and gives null, which
                // makes Register fall back to an existing icon.
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(group)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 128,
                    Height = 128
                });
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"BetterHammer: couldn't render an icon for {copy.Name}: {exception.Message}");
                return null;
            }
            finally
            {
                // The preview instances are removed at once, whether rendering succeeded or
                // failed.
                UnityEngine.Object.DestroyImmediate(group);
            }
        }

        private static LibraryFile Read()
        {
            LibraryFile file = null;
            var path = FilePath;

            if (File.Exists(path))
            {
                try
                {
                    file = JsonConvert.DeserializeObject<LibraryFile>(File.ReadAllText(path));
                }
                catch (Exception exception)
                {
                    // An unreadable file is moved aside under a timestamped name, so the next Save
                    // can't overwrite it, and an empty library is used instead.
                    var unreadable = path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                    Debug.LogError($"BetterHammer: couldn't read {path} ({exception.Message}), moved it to {unreadable}");
                    try { File.Move(path, unreadable); } catch (Exception move) { Debug.LogError($"BetterHammer: couldn't move it either: {move.Message}"); }
                }
            }

            // Covers a missing file, a failed read, and JSON that deserialized to null.
            file ??= new LibraryFile();
            file.Copies ??= new List<SavedCopy>();

            // A copy that doesn't have pieces would become a piece with no model and nothing to show.
            foreach (var saved in file.Copies)
                saved?.Pieces?.RemoveAll(piece => piece?.Prefab == null || piece.Position == null || piece.Position.Length != 3 || piece.Rotation == null || piece.Rotation.Length != 4);
            file.Copies.RemoveAll(copy => copy?.Pieces == null || copy.Pieces.Count == 0);

            // Keeps new numbers unique even if the stored NextNumber is behind. For example, a
            // stored 2 alongside a copy numbered 5 becomes 6.
            var highest = file.Copies.Count > 0 ? file.Copies.Max(copy => copy.Number) : 0;
            file.NextNumber = Mathf.Max(file.NextNumber, highest + 1);

            return file;
        }

        private static void Save()
        {
            try
            {
                var path = FilePath;
                // Creates the BetterHammer folder if needed. Failures are logged rather than
                // thrown, so the in-memory library can differ from the file until a later Save
                // succeeds.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonConvert.SerializeObject(_file, Formatting.Indented));
            }
            catch (Exception exception)
            {
                Debug.LogError($"BetterHammer: couldn't save copies to {FilePath}: {exception.Message}");
            }
        }
    }
}

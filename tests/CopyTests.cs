/*
 * Drives the example host through text scripts to check saved copies of builds: saving with Alt,
 * cutting with Alt and Shift, loading the copies library from the config folder, and placing,
 * renaming and deleting copies. It also covers carrying paint over to new pieces and paying costs
 * from the inventory, ground piles and chests. Each Host.Run starts a new process, so a test that
 * passes the same config folder to a second run is checking what survives a restart. Assertions
 * match fragments of the printed log, including the JSON written to BetterHammer/copies.json.
 */
using System.IO;
using Xunit;

namespace BetterHammer.Tests
{
    public class CopyTests
    {
        // A painted floor and the wall on its far edge, selected with Alt+middle-click and saved with Alt+click as "Hut".
        private const string SaveHut = @"
give Wood 50
spawn piece_workbench 4 0 4
spawn wood_floor 0 0 3 paint=3
spawn wood_wall 0 0.2 3.9
aim 0 0.2 2.5
hold LeftAlt
button Remove
aim 0 1 3.9
button Remove
button Attack
release LeftAlt
type Hut
frames 10
";

        /// <summary>
        /// Opens the build menu on the Copies tag and prints it; appended to another script, it
        /// lists whatever that script saved.
        /// </summary>
        private const string ShowCopies = "menu open\nmenu tag Copies\nmenu show\n";

        // The build menu's piece area as the script's last `menu show` printed it.
        private static string MenuPieces(string output) => output.Substring(output.LastIndexOf("menu pieces:"));

        /// <summary>
        /// Library path under the config folder; tests read it to check what was written and write
        /// it to seed a load.
        /// </summary>
        private static string CopiesFile(string config) => Path.Combine(config, "BetterHammer", "copies.json");

        [Fact]
        public void SaveCopy_IsStoredListedAndSurvivesRestart()
        {
            var config = Host.NewConfig();
            var output = Host.Run(SaveHut + ShowCopies, config);

            Assert.Contains("message: Saved Hut", output);
            // Matched only inside the menu's piece area, because the whole log also holds "Saved
            // Hut" on a line ending in " Hut\n".
            Assert.Contains(" Hut\n", MenuPieces(output));
            var file = File.ReadAllText(CopiesFile(config));
            Assert.Contains("\"Name\": \"Hut\"", file);
            Assert.Contains("\"Prefab\": \"wood_wall\"", file);

            // A second process on the same config folder lists Hut again, so the copy was read
            // back from the file.
            Assert.Contains(" Hut\n", MenuPieces(Host.Run(ShowCopies, config)));
        }

        [Fact]
        public void Cut_SavesTheCopyAndRemovesThePieces()
        {
            var config = Host.NewConfig();
            var output = Host.Run(@"
spawn piece_workbench 4 0 4
spawn wood_floor 0 0 3
aim 0 0.2 2.5
hold LeftAlt
button Remove
hold LeftShift
button Attack
release LeftAlt LeftShift
type Gone
show pieces
", config);

            // Only the floor was selected, so the cut reports one piece and the later listing
            // keeps only the workbench.
            Assert.Contains("message: Cut 1 pieces into Gone", output);
            Assert.Contains("pieces: 1\n  piece_workbench", output);
            Assert.Contains("\"Name\": \"Gone\"", File.ReadAllText(CopiesFile(config)));
        }

        [Fact]
        public void CopyWithMissingPiece_IsSkippedAtLoad()
        {
            var config = Host.NewConfig();
            Directory.CreateDirectory(Path.GetDirectoryName(CopiesFile(config))!);
            File.WriteAllText(CopiesFile(config), @"{ ""NextNumber"": 3, ""Copies"": [
  { ""Number"": 1, ""Name"": ""Gold"", ""Pieces"": [ { ""Prefab"": ""wood_floor"", ""Position"": [0,0,0], ""Rotation"": [0,0,0,1] },
    { ""Prefab"": ""gold_wall"", ""Position"": [0,0,1], ""Rotation"": [0,0,0,1] } ] },
  { ""Number"": 2, ""Name"": ""Plain"", ""Pieces"": [ { ""Prefab"": ""wood_floor"", ""Position"": [0,0,0], ""Rotation"": [0,0,0,1] } ] } ] }");
            var output = Host.Run(ShowCopies, config);

            // Copy 1 names gold_wall, which the host has no piece for; that whole copy is left out
            // of the menu, while copy 2 with only known pieces is listed.
            Assert.Contains("[Unity warning] BetterHammer: copy 1 uses missing piece gold_wall, not adding it.", output);
            Assert.Contains(" Plain\n", MenuPieces(output));
            Assert.DoesNotContain("Gold", MenuPieces(output));
            // Skipping affects only the menu: the file still holds Gold after the run.
            Assert.Contains("\"Name\": \"Gold\"", File.ReadAllText(CopiesFile(config)));
        }

        [Fact]
        public void UnreadableCopiesFile_IsMovedAsideAndANewLibraryStarts()
        {
            var config = Host.NewConfig();
            Directory.CreateDirectory(Path.GetDirectoryName(CopiesFile(config))!);
            File.WriteAllText(CopiesFile(config), "{ not json");
            var output = Host.Run(SaveHut, config);

            // The broken file is reported, yet the save still succeeds afterwards.
            Assert.Contains("couldn't read " + CopiesFile(config), output);
            Assert.Contains("message: Saved Hut", output);
            // The unreadable file is renamed with an unreadable- suffix rather than overwritten,
            // and exactly one such file exists.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(CopiesFile(config))!, "copies.json.unreadable-*"));
        }

        [Fact]
        public void PlaceCopy_StandsAtOnceForTheCostOnceAndTabsCycle()
        {
            var output = Host.Run(SaveHut + @"
aim -4 0 3
button Attack
show pieces
show inventory
frames 10
button TabRight
show ghost
hold LeftShift
button TabRight
show ghost
");

            // Both pieces stand at once at the aimed spot, with the floor's paint kept.
            Assert.Contains("message: Placed 2 pieces", output);
            Assert.Contains("  wood_floor -4.00 0.00 3.00 yaw 0 paint=3\n  wood_wall -4.00 0.20 3.90 yaw 0\n", output);
            // 50 Wood given minus 46 left means the copy cost 4, paid once for both pieces.
            Assert.Contains("inventory: Hammer 1, Wood 46", output);
            // Plain TabRight leaves the floor as the ghost's reference piece.
            Assert.Contains("ghost: wood_floor -2.50 0.00 3.62 yaw 0, Valid, snap point 0", output);
            Assert.Contains("message: Reference piece: Wood wall (2 of 2)", output);
            // Shift+TabRight moves the reference to the wall, the second of the copy's two pieces,
            // and the ghost now shows the wall.
            Assert.Contains("ghost: wood_wall -2.50 0.20 2.62 yaw 0, Valid, snap point 0", output);
        }

        [Fact]
        public void PlaceCopy_IsBlockedWithoutMaterialOrStation_FreeInANoCostWorld()
        {
            var output = Host.Run(SaveHut + @"
take Wood 47
aim -4 0 3
button Attack
give Wood 10
move 30 0 0
aim 26 0 3
frames 10
button Attack
show pieces
");

            // Taking 47 of the 50 leaves 3 Wood, one short of the 4 the copy costs, so the first
            // attempt fails.
            Assert.Contains("message center: Missing requirements", output);
            // After 10 more Wood, moving 30 units along x leaves the workbench out of range, so
            // the second attempt fails too.
            Assert.Contains("message center: Required crafting station not in range", output);
            // Only the workbench and the two original pieces remain.
            Assert.Contains("pieces: 3\n", output);

            var free = Host.Run(SaveHut + "take Wood 47\nworldkey NoBuildCost\naim -4 0 3\nbutton Attack\nshow inventory\n");

            Assert.Contains("message: Placed 2 pieces", free);
            // With the NoBuildCost world key the same 3 Wood is enough and stays untouched.
            Assert.Contains("inventory: Hammer 1, Wood 3", free);
        }

        [Fact]
        public void RenameAndDelete_TheCopyHoveredInTheMenu()
        {
            var config = Host.NewConfig();
            var output = Host.Run(SaveHut + ShowCopies + @"
menu hover Hut
press Insert
type Shed
menu hover Shed
press Delete
popup yes
menu show
", config);

            Assert.Contains("message: Renamed Hut to Shed", output);
            Assert.Contains("popup: Delete copy | Delete the copy Shed?", output);
            Assert.Contains("message: Deleted Shed", output);
            Assert.DoesNotContain("Shed", MenuPieces(output));
            Assert.Contains("\"Copies\": []", File.ReadAllText(CopiesFile(config)));
        }

        [Fact]
        public void Paint_CopiedPieceStampsLaterPiecesUntilAnotherIsPicked_AndAMovedPieceKeepsIt()
        {
            var output = Host.Run(@"
give Wood 50
spawn piece_workbench 4 0 4
spawn wood_floor 0 0 3 paint=3
aim 0 0.2 2.5
hold LeftShift
button Remove
release LeftShift
aim -3 0 3
frames 10
button Attack
select wood_beam
frames 10
aim 3 0 6
button Attack
aim 0 0.2 2.5
hold LeftControl
button Remove
release LeftControl
aim 3 0 1
frames 10
button Attack
show pieces
");

            // The beam picked after the floor carries no paint, so the copied paint stops once
            // another piece is chosen.
            Assert.Contains("  wood_floor -3.00 0.00 3.00 yaw 0 paint=3\n  wood_beam 3.00 0.00 6.00 yaw 0\n", output);
            Assert.Contains("message: Moved Wood floor", output);
            // Ctrl+Remove moves the original floor, and the moved piece keeps paint 3.
            Assert.Contains("  wood_floor 3.00 0.00 1.00 yaw 0 paint=3\n", output);
        }

        [Fact]
        public void NearbyMaterials_GroundThenChestMakeUpTheShortfall()
        {
            var output = Host.Run(@"
give Wood 1
spawn piece_workbench 4 0 4
chest -3 0 0 Wood 2
drop Wood 2 -2 0 -2
select piece_bench
aim 0 0 3
frames 1
show panel
button Attack
show pieces
show inventory
show chests
press LeftControl+Z
press LeftControl+Y
show chests
");

            // Inventory 1 plus ground pile 2 plus chest 2 makes 5 available against the bench's 4.
            Assert.Contains("  Wood 5/4\n", output);
            Assert.Contains("  piece_bench 0.00 0.00 3.00 yaw 0\n", output);
            Assert.Contains("inventory: Hammer 1\n", output);
            // The bench takes the 1 in inventory and the 2 on the ground before the chest, so the
            // chest gives up only 1 of its 2.
            Assert.Contains("chests:\n  chest -3.00 0.00 0.00: Wood 1\n", output);
            // The redo pays from the pile the undo dropped, as the build did.
            Assert.EndsWith("message: Redid building 1 pieces\n> show chests\nchests:\n  chest -3.00 0.00 0.00: Wood 1\n", output);
        }

        [Fact]
        public void NearbyMaterials_OffBeyondTheRadiusOrWhenDisabled()
        {
            // Chests are off and ground items count only within radius 5, which here reaches the
            // pile of 1 but not the pile of 9.
            var config = Host.NewConfig("[Chests]\nUse Nearby Chests = false\n[Ground Items]\nRadius = 5\n");
            var output = Host.Run(@"
give Wood 1
spawn piece_workbench 4 0 4
chest -3 0 0 Wood 5
drop Wood 1 -2 0 -2
drop Wood 9 -8 0 0
select piece_bench
aim 0 0 3
frames 1
show panel
button Attack
", config);

            // 1 in inventory plus the near pile of 1 makes 2 of 4, shown in red, and the placement
            // fails.
            Assert.Contains("  Wood 2/4 (red)\n", output);
            Assert.Contains("message center: Missing requirements", output);
        }
    }
}

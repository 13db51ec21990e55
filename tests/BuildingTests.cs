/*
 * Runs scripted play sessions through Host.Run and checks the text they print for the hammer's
 * building tools: moving pieces and selections, selecting connected pieces, undo and redo, repair
 * mode, the build grid, key combos and camera zoom. Each test passes one multi-line script of
 * commands such as spawn, aim, press, hold, frames, button and show, sometimes with settings from
 * Host.NewConfig, and asserts on the message, popup and show lines that come back. The class has
 * no fields, so each test depends only on its own script and config. Positions print with two
 * decimals, so expectations are exact strings like 2.00 0.00 3.00.
 */
using System.IO;
using Xunit;

namespace BetterHammer.Tests
{
    public class BuildingTests
    {
        [Fact]
        public void Move_PutsThePieceDownWithItsData_RightClickAborts()
        {
            var output = Host.Run(@"
spawn piece_workbench 4 0 4
chest 0 0 3 Wood 5 Stone 2
aim 0 0.5 3
press LeftControl+Mouse2
aim 2 0 3
frames 2
button Attack
show chests
aim 2 0.5 3
press LeftControl+Mouse2
press Mouse1
show player
show chests
");

            Assert.Contains("message: Moved Chest", output);
            Assert.Contains("message: Move cancelled", output);
            Assert.Contains("player: at 0.00 0.00 0.00, selected wood_floor, hovering piece_chest_wood 2.00 0.00 3.00 yaw 0,", output);
            // Splitting on the full chest line and subtracting one counts its appearances. It must
            // appear in both show chests outputs, so Wood 5 and Stone 2 moved with the chest, and
            // the cancelled second move left it at 2 0 3.
            Assert.Equal(2, output.Split("chests:\n  chest 2.00 0.00 3.00: Wood 5, Stone 2\n").Length - 1);
        }

        [Fact]
        public void MoveSelection_KeepsItsShape_RepairModePausesAndResumes()
        {
            var output = Host.Run(@"
spawn piece_workbench 6 0 6
spawn wood_floor 2 0 3
spawn wood_wall 0 0 2
aim 0 0.2 3
press LeftAlt+Mouse2
aim 2 0.2 3
press LeftAlt+Mouse2
press LeftControl+Mouse2
aim 0 0 5
frames 2
press LeftShift+Mouse1
show player
frames 1
press LeftShift+Mouse1
frames 1
button Attack
show pieces
");

            Assert.Contains("message: Moving 2 pieces", output);
            // The first Shift+right-click during the move switches to piece_repair and pauses it;
            // the same press a frame later resumes it, so the later Attack still finishes the
            // move.
            Assert.Contains("message: Move paused", output);
            Assert.Contains("selected piece_repair (repair mode)", output);
            Assert.Contains("message: Move resumed", output);
            Assert.Contains("message: Moved 2 pieces", output);
            // The floor, last picked at 2 0.2 3, lands on the aim 0 0 5, a shift of -2 on x and +2
            // on z. The wall keeps its offset of -2 on x and -1 on z from the floor, so it moves
            // from 0 0 2 to -2 0 4.
            Assert.Contains("pieces: 3\n  piece_workbench 6.00 0.00 6.00 yaw 0\n  wood_wall -2.00 0.00 4.00 yaw 0 glowing\n  wood_floor 0.00 0.00 5.00 yaw 0 glowing\n", output);
        }

        [Fact]
        public void Select_ConnectedOfOneType_Deselect_ClearReselect_Delete()
        {
            // Two floors, a wall, and a third floor reached only through the wall.
            var output = Host.Run(@"
spawn piece_workbench -4 0 0
spawn wood_floor 0 0 4
spawn wood_floor 2 0 4
spawn wood_wall 3.2 0 4 90
spawn wood_floor 4.4 0 4
aim 0 0.2 4
hold LeftAlt LeftControl
button Remove
hold LeftShift
button Remove
release LeftControl
button Remove
release LeftShift
hold LeftControl
press Mouse1
hold LeftShift
press Mouse1
release LeftControl
press Mouse1
release LeftShift
aim 3.2 1 4
button Remove
press Mouse1
button Remove
release LeftAlt
press Backspace
press Backspace
press Delete
popup yes
show pieces
");

            // The selected count climbs 2, 3, 4 over the three modifier combinations with Remove.
            // Mouse1 under the same combinations steps it back down by 2, 1 and 1 to 0.
            Assert.Contains("message: Selected 2 connected pieces (2 selected)", output);
            Assert.DoesNotContain("Moving", output);
            Assert.Contains("message: Selected 1 connected pieces (3 selected)", output);
            Assert.Contains("message: Selected 1 connected pieces (4 selected)", output);
            Assert.Contains("message: Deselected 2 connected pieces (2 selected)", output);
            Assert.Contains("message: Deselected 1 connected pieces (1 selected)", output);
            Assert.Contains("message: Deselected 1 connected pieces (0 selected)", output);
            Assert.Contains("message: Deselected Wood wall (0 selected)", output);
            // On the wall alone, Remove selects it, Mouse1 deselects it and Remove selects it
            // again. Backspace then clears this one piece, and a second Backspace restores it.
            Assert.Contains("message: Selected Wood wall (1 selected)", output);
            Assert.Contains("message: Cleared the selection of 1 pieces", output);
            Assert.Contains("message: Reselected 1 pieces", output);
            Assert.Contains("popup: Remove selection | Remove the 1 selected pieces?", output);
            Assert.Contains("message: Removed 1 pieces\n", output);
            Assert.Contains("pieces: 4\n  piece_workbench -4.00 0.00 0.00 yaw 0\n  wood_floor 0.00 0.00 4.00 yaw 0\n  wood_floor 2.00 0.00 4.00 yaw 0\n  wood_floor 4.40", output);
        }

        [Fact]
        public void SelectConnected_StopsAtMaxConnectedPieces()
        {
            var output = Host.Run(@"
spawn wood_floor 0 0 4
spawn wood_floor 2 0 4
spawn wood_floor 4 0 4
aim 0 0.2 4
press LeftAlt+LeftShift+Mouse2
", Host.NewConfig("[Copying]\nMax Connected Pieces = 2\n"));

            // The configured cap of 2 stops the walk over three touching floors, which is reported
            // both as a message and as a centre message.
            Assert.Contains("message: Selected 2 connected pieces (2 selected)", output);
            Assert.Contains("message center: Stopped at 2 pieces", output);
        }

        [Fact]
        public void UndoRedo_BuildRemovalMoveAndPlacedCopy()
        {
            var output = Host.Run(@"
give Wood 50
spawn piece_workbench -4 0 0
spawn wood_floor 2 0 6
aim 0 0 4
frames 1
button Attack
frames 10
press LeftControl+Z
press LeftControl+Y
aim 0 0.2 4
frames 10
button Remove
press LeftControl+Z
press LeftControl+Y
press LeftControl+Z
press LeftControl+Mouse2
aim 0 0 6
frames 2
button Attack
press LeftControl+Z
press LeftControl+Y
show pieces
aim 0 0.2 6
press LeftAlt+LeftShift+Mouse2
press LeftAlt+Mouse0
type one
aim 0 0 2
frames 12
button Attack
press LeftControl+Z
press LeftControl+Y
show pieces
");

            // The removal is undone, redone and undone again before the move, so the floor is back
            // at 0 0 4 to be picked up.
            foreach (var kind in new[] { "building", "removing", "moving" })
            {
                Assert.Contains("message: Undid " + kind + " 1 pieces", output);
                Assert.Contains("message: Redid " + kind + " 1 pieces", output);
            }
            Assert.Contains("pieces: 3\n  piece_workbench -4.00 0.00 0.00 yaw 0\n  wood_floor 2.00 0.00 6.00 yaw 0\n  wood_floor 0.00 0.00 6.00 yaw 0\n", output);
            Assert.Contains("message: Placed 2 pieces\n", output);
            Assert.Contains("message: Undid building 2 pieces", output);
            Assert.Contains("message: Redid building 2 pieces", output);
            // The copy keeps the two floors 2.00 apart on x: placed at the aim 0 0 2, the pair
            // lands at 0 0 2 and 2 0 2.
            Assert.Contains("  wood_floor 0.00 0.00 6.00 yaw 0\n  wood_floor 0.00 0.00 2.00 yaw 0\n  wood_floor 2.00 0.00 2.00 yaw 0\n", output);
        }

        [Fact]
        public void Undo_KeepsTheHistoryLimit_BlockedAwayFromTheWorkbenchOrTooFar_FreeInANoCostWorld()
        {
            var output = Host.Run(@"
give Wood 50
spawn piece_workbench -4 0 0
aim 0 0 4
frames 1
button Attack
frames 10
aim 2 0 4
frames 1
button Attack
frames 10
aim -2 0 4
frames 1
button Attack
frames 10
move 30 0 0
press LeftControl+Z
move 300 0 0
press LeftControl+Z
move 0 0 0
press LeftControl+Z
press LeftControl+Z
press LeftControl+Z
show pieces
", Host.NewConfig("[Building]\nUndo History = 2\n"));

            // Undo is refused at 30 0 0 and at 300 0 0 for different reasons. Neither refusal uses
            // up a history entry, since two undos still succeed back at 0 0 0.
            Assert.Contains("> move 30 0 0\n> press LeftControl+Z\nmessage center: A piece can't be removed here\n", output);
            Assert.Contains("> move 300 0 0\n> press LeftControl+Z\nmessage center: A piece is too far away\n", output);
            Assert.Equal(3, output.Split("message: Undid building 1 pieces").Length);
            Assert.Contains("message: Nothing to undo", output);
            // Floors were built at x 0, 2 and -2, but the history holds only 2. The undos
            // therefore remove the floors at -2 and 2, the third undo finds nothing, and the
            // oldest floor at 0 0 4 stays.
            Assert.Contains("pieces: 2\n  piece_workbench -4.00 0.00 0.00 yaw 0\n  wood_floor 0.00 0.00 4.00 yaw 0\n", output);

            // A world without build costs rebuilds a removed piece with no materials anywhere.
            var free = Host.Run(@"
worldkey NoBuildCost
spawn piece_workbench -4 0 0
spawn wood_floor 0 0 4
aim 0 0.2 4
frames 10
button Remove
press LeftControl+Z
", Host.NewConfig("[Chests]\nUse Nearby Chests = false\n[Ground Items]\nRadius = 0\n"));

            Assert.Contains("message: Undid removing 1 pieces", free);
        }

        [Fact]
        public void RepairMode_ShiftRightClickTogglesAndReturns()
        {
            var output = Host.Run(@"
select wood_wall
press LeftShift+Mouse1
show player
frames 1
press LeftShift+Mouse1
show player
");

            Assert.Contains("player: at 0.00 0.00 0.00, selected piece_repair (repair mode), hovering nothing", output);
            Assert.Contains("player: at 0.00 0.00 0.00, selected wood_wall, hovering nothing", output);
        }

        [Fact]
        public void BuildGrid_SnapsTheAimOnGroundFloorAndWall_SizeWithCtrlWheel()
        {
            var config = Host.NewConfig();
            var output = Host.Run(@"
spawn wood_floor 0 0 4
spawn wood_wall 0 0 7
select wood_beam
aim 0.3 0 2.3
press LeftControl+Mouse1
frames 1
show ghost
show meshes
aim 0.3 0.2 4.4
frames 1
show ghost
aim 0.4 1.3 6.9
frames 1
show ghost
show meshes
aim 0 20 4
frames 1
show meshes
aim 0.3 0 2.3
hold LeftControl
wheel 1
show meshes
press Mouse1
frames 1
show ghost
", config);

            // With the grid on, the aim snaps as follows: on the ground, 0.3 0 2.3 becomes 0 0 2;
            // on the floor top, 0.3 0.2 4.4 becomes 0 0.2 4; on the wall, 0.4 1.3 6.9 snaps x and
            // y to 0 and 1 while z stays 6.90.
            Assert.Contains("ghost: wood_beam 0.00 0.00 2.00 yaw 0, Valid", output);
            Assert.Contains("mesh BetterHammer_Grid: 2376 vertices around 0.00 0.12 2.00", output);
            Assert.Contains("ghost: wood_beam 0.00 0.20 4.00 yaw 0, Valid", output);
            Assert.Contains("ghost: wood_beam 0.00 1.00 6.90 yaw 0, Valid", output);
            Assert.Contains("mesh BetterHammer_Grid: 2310 vertices around 0.00 1.00 6.78", output);
            // At 0 20 4, show meshes prints no grid mesh, so the next script line follows it
            // directly.
            Assert.Contains("> aim 0 20 4\n> frames 1\n> show meshes\n> aim", output);
            // Ctrl+wheel sets the grid size to 2, which is saved to the settings file, and the
            // grid mesh around the same point drops from 2376 to 1320 vertices.
            Assert.Contains("mesh BetterHammer_Grid: 1320 vertices around 0.00 0.12 2.00", output);
            Assert.Contains("Grid Size = 2", File.ReadAllText(Host.SettingsFile(config)));
            // Mouse1 with LeftControl still held turns the grid off, leaving the ghost at the raw
            // aim 0.30 0.00 2.30.
            Assert.Contains("ghost: wood_beam 0.30 0.00 2.30 yaw 0, Valid", output);
        }

        [Fact]
        public void KeyCombo_SkipsTheDebugKeys()
        {
            var output = Host.Run(@"
give Wood 10
spawn piece_workbench 4 0 4
debug on
press Z
button Attack
frames 10
press LeftControl+Z
");

            // Z alone reaches the debug fly toggle, while LeftControl+Z must only undo, as the
            // missing fly off line shows.
            Assert.Contains("> press Z\ndebug: fly on\n", output);
            Assert.Contains("> press LeftControl+Z\nmessage: Undid building 1 pieces\n", output);
            Assert.DoesNotContain("fly off", output);
        }

        [Fact]
        public void AltWheel_ZoomsTheCameraNotTheGhost()
        {
            var output = Host.Run(@"
wheel 1
hold LeftAlt
wheel 1
wheel 1
show camera
show ghost
");

            // Only the first wheel, without Alt, turned the ghost (rotation 1). The two Alt wheels
            // zoomed the camera to distance 2.00 and left the ghost as it was.
            Assert.Contains("camera: distance 2.00", output);
            Assert.Contains("ghost: wood_floor 0.00 0.00 4.00 yaw 23, Valid, snap point -1, rotation 1", output);
        }
    }
}

/*
 * Checks the key hint list the host prints with `show hints` as modifiers are held, and as the
 * selection and undo history change. Each block in the expected strings is one `show hints`
 * snapshot, so the order of holds, releases and frames in the script decides which snapshot each
 * assertion matches.
 */
using Xunit;

namespace BetterHammer.Tests
{
    public class HintTests
    {
        [Fact]
        public void KeyHints_FollowAltCtrlAndShift()
        {
            var output = Host.Run(@"
spawn piece_workbench 4 0 4
spawn wood_floor 0 0 3
aim 0 0.2 2.5
frames 1
show hints
hold LeftAlt
frames 1
show hints
button Remove
hold LeftShift LeftControl
frames 1
show hints
release LeftAlt LeftShift
frames 1
show hints
");

            Assert.Contains("hints:\n  Place: Place\n  Remove: Remove\n  BuildMenu: Build menu\n  rotate: Rotate\n" +
                "  Selection: Left Alt\n  Move, grid: Left Ctrl\n  Place without snapping: Left Shift\n  Switch snap point: Q E\n", output);
            // Alt with nothing selected hides Place.
            Assert.Contains("hints:\n  Remove: Select\n  BuildMenu: Deselect\n  rotate: Zoom\n  Selection: Left Alt\n  This type: Left Ctrl\n  Connected: Left Shift\n", output);
            // With Alt held and the floor selected, adding Shift and Ctrl turns Place into Cut
            // selection and Remove and BuildMenu into type-wide selection actions.
            Assert.Contains("hints:\n  Place: Cut selection\n  Remove: Select this type in the build\n  BuildMenu: Deselect this type in the build\n", output);
            // The same snapshot lists Whole build under Shift and the keys that clear or remove
            // the selection.
            Assert.Contains("  Whole build: Left Shift\n  Clear selection: Backspace\n  Remove selection: Delete\n", output);
            // Only Ctrl is left held: Remove moves a piece and BuildMenu toggles the build grid.
            Assert.Contains("hints:\n  Place: Place\n  Remove: Move piece\n  BuildMenu: Build grid\n", output);
        }

        [Fact]
        public void KeyHints_FollowTheSelectionAndTheHistory()
        {
            var output = Host.Run(@"
give Wood 10
spawn piece_workbench 4 0 4
spawn wood_floor 0 0 3
aim 0 0.2 2.5
hold LeftAlt
button Remove
release LeftAlt
press Backspace
aim -3 0 3
button Attack
frames 10
show hints
press LeftControl+Z
frames 1
show hints
");

            // After placing, with the selection cleared by Backspace, Undo is offered and
            // Backspace now reselects.
            Assert.Contains("  Undo: Left Ctrl + Z\n  Reselect: Backspace\n", output);
            // Once the build is undone, Redo replaces Undo.
            Assert.Contains("  Redo: Left Ctrl + Y\n  Reselect: Backspace\n", output);
            // The selection was cleared before both snapshots, so the hint for deleting it never
            // appears in the log.
            Assert.DoesNotContain("Remove selection", output);
        }

        [Fact]
        public void InfoPanel_CombinesTheSelectionWithAltHeldAndWidensForMoreSlots()
        {
            var output = Host.Run(@"
give Wood 50
spawn piece_workbench 4 0 4
modpiece piece_bench forge_bench Smithy Flint 2 Coal 3
spawn wood_floor 0 0 3
spawn piece_torch 1.5 0.2 3
spawn stone_wall -1 0 5
spawn wood_pole_log 2 0 6
spawn forge_bench -2 0 2
hold LeftAlt
aim 0 0.2 2.5
button Remove
aim 1.5 1 3
button Remove
aim -1 0.5 5
button Remove
aim 2 1 6
button Remove
aim -2 0.25 2
button Remove
frames 1
show panel
release LeftAlt
frames 1
show panel
");

            // With Alt held and five pieces selected, each material is summed across them; the
            // bench made by modpiece brings Flint 2 and Coal 3, and Workbench is the only station
            // listed.
            Assert.Contains("panel: 5 selected pieces - 1× Wood floor, 1× Standing torch, 1× Stone wall, 1× Core wood pole, 1× Bench\n" +
                "  Wood 50/3\n  Resin 0/2 (red)\n  Stone 0/6 (red)\n  Core wood 0/2 (red)\n  Flint 0/2 (red)\n  Coal 0/3 (red)\n  Workbench\n", output);
            // After Alt is released the panel falls back to one piece, the wood floor, with its
            // own cost.
            Assert.Contains("panel: Wood floor - A 2x2 floor\n  Wood 50/2\n  Workbench\n", output);
        }

        [Fact]
        public void InfoPanel_ShowsACopysSummaryInTheMenu()
        {
            var output = Host.Run(@"
give Wood 50
spawn piece_workbench 4 0 4
spawn wood_floor 0 0 3
spawn stone_wall 0 0 3.9
aim 0 0.2 2.5
hold LeftAlt
button Remove
aim 0 0.5 3.9
button Remove
button Attack
release LeftAlt
type Hut
menu open
menu tag Copies
menu hover Hut
frames 1
show panel
");

            // Hovering a copy in the menu shows its piece counts, the rename and delete keys, and
            // the summed cost of its pieces.
            Assert.Contains("panel: Hut - 1× Wood floor, 1× Stone wall\nInsert: rename, Delete: delete\n  Wood 50/2\n  Stone 0/6 (red)\n  Workbench\n", output);
        }
    }
}

/*
 * Checks the host's start-up: the loaded message listing the features that are on, every config
 * section written, switching a feature off by name, and reading an older keybind form.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BetterHammer.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_LoadsWritesEverySectionAndPatchesByFeature()
        {
            var config = Host.NewConfig();
            var output = Host.Run("frames 1\n", config);

            Assert.Contains("[Info   :BetterHammer] Loaded. Features on: Sectioned build menu, Copy paint with piece, Zoom camera, " +
                "Selecting doesn't copy, Build grid, Combos skip debug keys, Undo and redo, Key hints, Use nearby materials", output);
            var file = File.ReadAllText(Host.SettingsFile(config));
            // The fresh config folder had no settings file, so each of these headers was written
            // on start.
            foreach (var section in new[] { "Build Menu", "Building", "Chests", "Copying", "Debug", "Grid Appearance", "Ground Items", "Keybinds" })
                Assert.Contains("[" + section + "]", file);
        }

        [Fact]
        public void DisabledFeature_StaysOffAndTheRestWorks()
        {
            // "build GRID" matches Build grid despite its case; Nonsense matches nothing and is
            // reported.
            var config = Host.NewConfig("[Debug]\nDisabledFeatures = build GRID, Nonsense\n");
            var output = Host.Run(@"
spawn wood_floor 0 0 3
aim 0 0.2 3
hold LeftControl
press Mouse1
release LeftControl
frames 1
show meshes
hold LeftAlt
button Remove
", config);

            Assert.Contains("Feature \"Build grid\" is off: turned off in the config.", output);
            Assert.Contains("DisabledFeatures: there is no feature called \"Nonsense\"", output);
            // Ctrl+Mouse1 would show the grid mesh; with the feature off none appears, while Alt
            // selection still works.
            Assert.DoesNotContain("mesh BetterHammer_Grid", output);
            Assert.Contains("message: Selected Wood floor (1 selected)", output);
        }

        [Fact]
        public void OldChordValue_IsReadAsKeyAndModifier()
        {
            var config = Host.NewConfig("[Keybinds]\nUndo = LeftAlt + U\n");
            var output = Host.Run(@"
give Wood 10
spawn piece_workbench 4 0 4
aim 0 0 3
button Attack
frames 10
press LeftAlt+U
", config);

            // The combined value LeftAlt + U still binds undo to Alt+U.
            Assert.Contains("message: Undid building 1 pieces", output);
            var lines = File.ReadAllLines(Host.SettingsFile(config));
            // On saving, the value is split into the key and a separate modifier entry.
            Assert.Contains("Undo = U", lines);
            Assert.Contains("Undo Modifier = Alt", lines);
        }
    }
}

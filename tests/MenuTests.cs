/*
 * Checks the sectioned build menu as `menu show` prints it: how tabs, tags and sections split the
 * pieces, which states survive a restart, the search prefixes, the toolbar, config settings,
 * hidden pieces and favorite tags. In the expected strings a bare name is a header, [Name N] is a
 * tag or section with its piece count, and indented lines are pieces. A leading * marks the open
 * tag, and `menu cells` follows the last section. Runs that reuse a config folder check what the
 * menu stores between processes.
 */
using System.IO;
using Xunit;

namespace BetterHammer.Tests
{
    public class MenuTests
    {
        [Fact]
        public void Sections_PerTabAndTag_WithCountsModsAndCopyFolders()
        {
            var output = Host.Run(@"
give Wood 20
spawn piece_workbench 4 0 4
spawn wood_wall 0 0 3
spawn wood_floor -4 0 3
modpiece stone_wall fancy_wall FancyMod
modpiece piece_bench fancy_bench OtherMod
aim 0 1 3
hold LeftAlt
button Remove
button Attack
release LeftAlt
type Walls/Gate
aim -4 0.2 3
hold LeftAlt
button Remove
button Attack
release LeftAlt
type Floor
menu open
menu show
menu tag Construction
menu show
menu tag Modded
menu show
menu tag Copies
menu show
menu tab ByMaterial
menu show
");

            // The tag list puts Copies and Modded after the Mods header, each counting two
            // entries.
            Assert.Contains("  Mods\n  [Copies 2]\n  [Modded 2]\n", output);
            // The bench made by modpiece appears beside the game's bench, so Comfort counts two
            // Benches.
            Assert.Contains("    [Comfort 2]\n      Bench, Bench\n    [Copies 2]\n      Walls/Gate, Floor\n    [Modded 2]\n      Stone wall, Bench\nmenu cells", output);
            // The modded stone wall shows as Stone wall under Other and again under Modded,
            // besides the game's own one in Walls.
            Assert.Contains("    [Floors 1]\n      Wood floor\n    [Walls 2]\n      Wood wall, Stone wall\n    [Beams and poles 2]\n      Wood beam, Core wood pole\n" +
                "    [Other 1]\n      Stone wall\n    [Modded 1]\n      Stone wall\nmenu cells", output);
            // Under the Modded tag each mod gets its own section.
            Assert.Contains("    [FancyMod 1]\n      Stone wall\n    [OtherMod 1]\n      Bench\n", output);
            // In the Copies tag a name without a slash lands in No folder, and Walls/Gate in a
            // Walls folder.
            Assert.Contains("    [No folder 1]\n      Floor\n    [Walls 1]\n      Walls/Gate\n", output);
            Assert.Contains("    [Meadows 12]\n", output);
            Assert.Contains("    [Black Forest 1]\n      Core wood pole\n", output);
        }

        [Fact]
        public void CollapsedSection_KeptAfterRestart_ButNotWhileSearching()
        {
            var config = Host.NewConfig();
            Host.Run("menu open\nmenu click section Walls\n", config);
            var output = Host.Run("menu open\nmenu show\nmenu search #wall\nmenu show\n", config);

            // The first run collapses Walls; the second run on the same config shows it with no
            // piece line, and Crafting follows directly.
            Assert.Contains("    [Walls 2]\n    [Crafting 2]\n", output);
            // During a search the collapsed section opens again.
            Assert.Contains("    [Walls 2]\n      Wood wall, Stone wall\nmenu cells", output);
        }

        [Fact]
        public void Search_SectionMaterialAndModPrefixes_AndTheClearButton()
        {
            var output = Host.Run(@"
modpiece stone_wall fancy_wall FancyMod
menu open
menu search $core
menu show
menu search @fancy
menu show
menu search #supp
frames 1
menu show
menu click BetterHammer_Clear
frames 1
menu show
");

            // $ matches by material, and only the pole uses Core wood.
            Assert.Contains("menu pieces:\n    [Supports 1]\n      Core wood pole\nmenu cells", output);
            // @ matches by mod, finding the modded wall in both of its sections.
            Assert.Contains("menu pieces:\n    [Walls 1]\n      Stone wall\n    [Modded 1]\n      Stone wall\nmenu cells", output);
            // # matches section names; the clear button is shown while there is search text.
            Assert.Contains("menu search: \"#supp\" [BetterHammer_Clear]\nmenu pieces:\n    [Supports 2]\n      Wood beam, Core wood pole\nmenu cells", output);
            // Clearing empties the search and the full list returns, starting with Structures.
            Assert.Contains("menu search: \"\"\nmenu pieces:\n    [Structures 1]\n", output);
        }

        [Fact]
        public void Toolbar_GroupSortAndBuildableOnly_PerTabAndAfterRestart()
        {
            var config = Host.NewConfig();
            var output = Host.Run(@"
give Wood 10
spawn piece_workbench 2 0 2
menu open
menu click Group
menu show
menu click Group
menu click Sort
menu click Sort
menu click Show
menu show
menu tab ByMaterial
menu show
", config);
            // A new process on the same config shows the default tab's toolbar as it was left.
            var restarted = Host.Run("menu open\nmenu show\n", config);

            // One Group click groups by material; a piece with two materials, such as the torch,
            // sits in each section.
            Assert.Contains("    [Wood 7]\n      Wood floor, Wood wall, Wood beam, Workbench, Chest, Standing torch, Bench\n    [Stone 1]\n      Stone wall\n" +
                "    [Resin 1]\n      Standing torch\n    [Core wood 1]\n      Core wood pole\n", output);
            // Two Group clicks group by station, two Sort clicks sort by cost, and Show narrows
            // the list to what 10 Wood near the workbench can build, so pieces needing Stone,
            // Resin or Core wood drop out.
            Assert.Contains("    [No crafting station 1]\n      Workbench\n    [Workbench 5]\n      Wood beam, Wood floor, Wood wall, Bench, Chest\n", output);
            // The ByMaterial tab keeps its own Group and Sort but also shows Buildable.
            Assert.Contains("menu controls: [Group: Category] [Sort: Default] [Show: Buildable]", output);
            Assert.Contains("menu controls: [Group: Station] [Sort: Cost] [Show: Buildable]", restarted);
        }

        [Fact]
        public void Settings_IconSizeScalesTheCells_SectionsOffGivesTheGamesMenu()
        {
            var small = Host.NewConfig("[Build Menu]\nIcon Size = 80\n");
            var off = Host.NewConfig("[Build Menu]\nSections = false\n");

            // Icon Size 80 gives 51.2 cells, 80 percent of the 64 shown with sections off.
            Assert.Contains("menu cells: 51.2x51.2", Host.Run("menu open\nmenu show\n", small));
            var output = Host.Run("menu open\nmenu show\n", off);
            Assert.Contains("  [Construction]\n", output);
            // With Sections off the game's flat list returns and the toolbar is gone.
            Assert.Contains("menu pieces:\n  Wood floor, Wood wall, Wood beam, Stone wall, Core wood pole, Workbench, Chest, Standing torch, Bench\nmenu cells: 64x64", output);
            Assert.DoesNotContain("menu controls", output);
        }

        [Fact]
        public void HiddenPiece_ListedInHiddenCategory_AndBroughtBack()
        {
            var config = Host.NewConfig();
            var output = Host.Run("menu open\nmenu tag Walls\nmenu hover Stone wall\npress H\nmenu show\n", config);
            var restarted = Host.Run("menu open\nmenu tag Hidden\nmenu show\nmenu hover Stone wall\npress H\nmenu show\n", config);

            Assert.Contains("message: Stone wall is hidden from the menu", output);
            // Pressing H while hovering hides the piece, so the open Walls tag counts one.
            Assert.Contains("  *[Walls 1]\n", output);
            // Hidden appears under the Mods header.
            Assert.Contains("  Mods\n  [Hidden 1]\nmenu search: \"\"\nmenu pieces:\n      Wood wall\n", output);
            // The hidden state is saved; the next run lists Stone wall under Hidden.
            Assert.Contains("  *[Hidden 1]\nmenu search: \"\"\nmenu pieces:\n      Stone wall\n", restarted);
            Assert.Contains("message: Stone wall is back in the menu", restarted);
            // Pressing H again brings the wall back into Walls.
            Assert.Contains("    [Walls 2]\n      Wood wall, Stone wall\n", restarted);
        }

        [Fact]
        public void Favorites_SectionsPerTag_RenamedReorderedAndPiecesKeepTheirPlace()
        {
            var config = Host.NewConfig();
            var output = Host.Run(@"
menu open
menu newtag Walls
menu newtag Floors
menu favorite wood_wall Walls
menu favorite stone_wall Walls
menu favorite wood_floor Floors
menu favorite piece_bench
menu favorite piece_torch
menu tab Favorites
menu show
menu righttag Floors
type Ground
menu dragtag Ground onto Walls
menu drag Standing torch onto Wood floor
menu drag Bench onto section Walls
menu show
", config);
            var restarted = Host.Run(@"
menu open
menu newtag Ground
menu favorite wood_floor Ground
menu favorite piece_torch Ground
menu tab Favorites
menu show
", config);

            // Favorites go to their tag's section; those with no tag fall into Uncategorised.
            Assert.Contains("  [Walls 2]\n  [Floors 1]\n", output);
            Assert.Contains("    [Walls 2]\n      Wood wall (fav), Stone wall (fav)\n    [Floors 1]\n      Wood floor (fav)\n" +
                "    [Uncategorised 2]\n      Standing torch (fav), Bench (fav)\n", output);
            Assert.Contains("popup: Rename tag | New name for Floors", output);
            // Ground, dragged up onto Walls, now comes before it.
            Assert.Contains("  [Ground 2]\n  [Walls 3]\n", output);
            // The torch dragged onto the floor lands before it in Ground, and Bench dragged onto
            // the Walls section joins its end.
            Assert.Contains("    [Ground 2]\n      Standing torch (fav), Wood floor (fav)\n    [Walls 3]\n      Wood wall (fav), Stone wall (fav), Bench (fav)\n" +
                "    [Uncategorised 0]\n", output);
            // Recreating the tag and its favorites in a new run still puts the torch first, so the
            // order set by the drag was kept.
            Assert.Contains("    [Ground 2]\n      Standing torch (fav), Wood floor (fav)\n", restarted);
        }

        [Fact]
        public void ByMaterialTags_SortedByBiomeThenMaterial()
        {
            var output = Host.Run("menu open\nmenu tab ByMaterial\nmenu show\n");

            // Material tags are grouped under biome headers, Meadows before Black Forest.
            Assert.Contains("  Meadows\n  [Wood 7]\n  [Stone 1]\n  [Resin 1]\n  Black Forest\n  [Core wood 1]\n", output);
        }
    }
}

/*
 * Checks how the build menu orders favorites and tags and recovers from a broken state file,
 * running both through the host. It also calls SectionRules and MenuView directly, in-process, to
 * check grouping by biome.
 */
using System.IO;
using System.Linq;
using BetterHammer.BuildMenu;
using UnityEngine;
using Xunit;

namespace BetterHammer.Tests
{
    public class MenuRulesTests
    {
        [Fact]
        public void FavoriteOrder_DragDownLandsAfter_TagMovesRemapPieces_RenameKeepsOrder()
        {
            var output = Host.Run(@"
menu open
menu newtag A
menu newtag B
menu newtag C
menu favorite wood_floor A
menu favorite wood_wall A
menu favorite stone_wall A
menu favorite piece_bench C
menu tab Favorites
menu drag Wood floor onto Stone wall
menu show
menu drag Wood floor onto Wood wall
menu dragtag A onto C
menu righttag A
type Alpha
menu show
");

            // Dragging Wood floor down onto Stone wall puts it after the target.
            Assert.Contains("    [A 3]\n      Wood wall (fav), Stone wall (fav), Wood floor (fav)\n", output);
            Assert.Contains("  [B 0]\n  [C 1]\n  [Alpha 3]\n", output);
            // Dragging it back up onto Wood wall puts it before the target; tag A moved down onto
            // C lands after C, and renaming A to Alpha keeps its three pieces in their order.
            Assert.Contains("    [B 0]\n    [C 1]\n      Bench (fav)\n    [Alpha 3]\n      Wood floor (fav), Wood wall (fav), Stone wall (fav)\n    [Uncategorised 0]\n", output);
        }

        [Fact]
        public void UnreadableStateFile_IsMovedAside_AndANewOneSaved()
        {
            var config = Host.NewConfig();
            Directory.CreateDirectory(Path.Combine(config, "BetterHammer"));
            File.WriteAllText(Path.Combine(config, "BetterHammer", "menu.json"), "{not json");
            var output = Host.Run("menu open\nmenu click section Walls\n", config);

            // The broken menu.json is reported as an error.
            Assert.Contains("[Unity error] BetterHammer: couldn't read", output);
            // The broken file is renamed aside exactly once.
            Assert.Single(Directory.GetFiles(Path.Combine(config, "BetterHammer"), "menu.json.unreadable-*"));
            // The section click then writes a new menu.json that holds the collapsed section's
            // key.
            Assert.Contains("ByUsagePieceList/all/Walls", File.ReadAllText(Path.Combine(config, "BetterHammer", "menu.json")));
        }

        [Fact]
        public void Biomes_UnknownMaterialsComeLast_AndAPieceSitsInItsLatestBiome()
        {
            // A Localization instance is created when none exists before the menu code is called
            // directly.
            if (Localization.instance == null)
                new Localization();
            var holder = new GameObject("holder");
            // The test pieces and their material items are all parented under this inactive
            // holder.
            holder.SetActive(false);

            // A null material and the unknown DragonEgg map to the same entry, which is ordered
            // after the RoundLog biome.
            Assert.Same(SectionRules.BiomeOf(null), SectionRules.BiomeOf("DragonEgg"));
            Assert.True(SectionRules.BiomeOf(null).Index > SectionRules.BiomeOf("RoundLog").Index);
            // "both" needs Wood and RoundLog and lands in Black Forest, the later biome; "none",
            // with no materials, falls into the other section at the end; each key starts with the
            // "all" prefix passed in.
            var sections = MenuView.GroupByBiome(new[] { Piece(holder, "both", "Wood", "RoundLog"), Piece(holder, "wood", "Wood"), Piece(holder, "none") }, "all");
            Assert.Equal(new[] { "all/biome/$biome_meadows: wood", "all/biome/$biome_blackforest: both", "all/biome/$betterhammer_menu_other: none" },
                sections.Select(section => section.Key + ": " + string.Join(",", section.Pieces.Select(piece => piece.name))));
        }

        /// <summary>
        /// Builds a Piece whose requirements each point at a fresh ItemDrop named after a material;
        /// amounts are left unset.
        /// </summary>
        private static Piece Piece(GameObject holder, string name, params string[] materials)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            var piece = go.AddComponent<Piece>();
            piece.m_resources = materials.Select(material =>
            {
                var item = new GameObject(material);
                item.transform.SetParent(holder.transform, false);
                return new Piece.Requirement { m_resItem = item.AddComponent<ItemDrop>() };
            }).ToArray();
            return piece;
        }
    }
}

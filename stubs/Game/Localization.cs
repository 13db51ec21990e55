// Stand-in for the game's Localization: English words for the game's $tokens, words added by mods, and
// $1, $2, ... filled from the arguments. Unknown tokens stay as they are.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z_][A-Za-z0-9_]*");

    /// <summary>
    /// Only these English words and those added through AddWord are known in this stub; the game
    /// loads its words from its translation data for the selected language.
    /// </summary>
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["piece_repair"] = "Repair",
        ["piece_repair_description"] = "Repairs damaged pieces",
        ["piece_woodfloor"] = "Wood floor",
        ["piece_woodfloor_description"] = "A 2x2 floor",
        ["piece_woodwall"] = "Wood wall",
        ["piece_woodwall_description"] = "A 2x2 wall",
        ["piece_woodbeam"] = "Wood beam",
        ["piece_woodbeam_description"] = "A 2 m beam",
        ["piece_stonewall"] = "Stone wall",
        ["piece_stonewall_description"] = "A 2x1 stone wall",
        ["piece_woodpolelog"] = "Core wood pole",
        ["piece_woodpolelog_description"] = "A 2 m pole",
        ["piece_workbench"] = "Workbench",
        ["piece_workbench_description"] = "Lets you build and repair nearby",
        ["piece_chestwood"] = "Chest",
        ["piece_chestwood_description"] = "Stores ten stacks of items",
        ["piece_groundtorch"] = "Standing torch",
        ["piece_groundtorch_description"] = "A light on a stick",
        ["piece_bench"] = "Bench",
        ["piece_bench_description"] = "Somewhere to sit",
        ["item_wood"] = "Wood",
        ["item_stone"] = "Stone",
        ["item_resin"] = "Resin",
        ["item_roundlog"] = "Core wood",
        ["item_hammer"] = "Hammer",
        ["item_flint"] = "Flint",
        ["item_coal"] = "Coal",
        ["biome_meadows"] = "Meadows",
        ["biome_blackforest"] = "Black Forest",
        ["menu_none"] = "None",
        ["msg_missingstation"] = "Required crafting station not in range",
        ["msg_missingrequirement"] = "Missing requirements",
        ["msg_invalidplacement"] = "Invalid placement",
        ["msg_cantremovenow"] = "Can't remove this now",
        ["msg_repaired"] = "$1 repaired",
        ["msg_nobuildzone"] = "Can't build here",
        ["msg_privatezone"] = "Private area",
        ["msg_blocked"] = "Something is in the way",
        ["msg_needspace"] = "Needs more space",
        ["msg_noteleportarea"] = "Not allowed near a portal",
        ["msg_extensionmissingstation"] = "No crafting station to extend",
        ["msg_wrongbiome"] = "Wrong biome",
        ["msg_needcultivated"] = "Needs cultivated ground",
        ["msg_needdirt"] = "Needs dirt",
        ["msg_notindungeon"] = "Not in a dungeon",
        ["msg_snowtoodeep"] = "The snow is too deep",
        ["msg_nosnow"] = "Needs snow",
        ["msg_cantopen"] = "You can't open this",
        ["msg_inuse"] = "In use",
        ["hud_place"] = "Place",
        ["hud_remove"] = "Remove",
        ["hud_buildmenu"] = "Build menu",
        ["hud_rotate"] = "Rotate",
        ["hud_altplace"] = "Place without snapping",
        ["hud_snap"] = "Switch snap point",
        ["hud_copy"] = "Copy",
        ["KEY_AltPlace"] = "Left Shift",
        ["KEY_TabLeft"] = "Q",
        ["KEY_TabRight"] = "E",
    };

    public Localization()
    {
        instance = this;
    }

    /// <summary>
    /// A fixed value in this stub; the game's method gives the language the player has chosen.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text) => Localize(text, new string[0]);

    public string Localize(string text, params string[] words)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        string result = s_token.Replace(text, match => m_translations.TryGetValue(match.Value.Substring(1), out string word) ? word : match.Value);
        for (int i = words.Length; i > 0; i--)
        {
            result = result.Replace("$" + i, words[i - 1]);
        }
        return result;
    }
}

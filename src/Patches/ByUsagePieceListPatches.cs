/*
 * Adds the mod's own tags to the by-usage piece list. After vanilla and Jotunn compute the
 * available tags, CategoryTags.Update adjusts them when Sections is on. The mod's own tags get
 * their display names and their piece lists from here instead of from vanilla. Pieces for tags
 * that PieceCategories.IsSortedTag accepts are filtered after the lookup.
 */
using System.Collections.Generic;
using BetterHammer.BuildMenu;
using BetterHammer.Core;
using HarmonyLib;

namespace BetterHammer.Patches;

[HarmonyPatch(typeof(ByUsagePieceList))]
[Feature("Sectioned build menu")]
internal static class ByUsagePieceListPatches
{
    /// <summary>
    /// This Harmony ID is used with HarmonyAfter so that these postfixes are ordered after Jotunn's
    /// patches on the same methods.
    /// </summary>
    private const string JotunnGuid = "com.jotunn.jotunn";

    // Run after Jotunn's postfix.
    [HarmonyPostfix]
    [HarmonyAfter(JotunnGuid)]
    [HarmonyPatch("UpdateAvailableTags")]
    private static void UpdateAvailableTags_Postfix(ByUsagePieceList __instance,
                                                    PieceTable pieceTable)
    {
        if (BuildMenuConfig.Sections) CategoryTags.Update(__instance, pieceTable);
    }

    // The mod's own tags get their own display names.
    [HarmonyPrefix]
    [HarmonyPatch("GetTagDisplayName")]
    private static bool GetTagDisplayName_Prefix(ByUsagePieceList __instance,
                                                 int index, ref string __result)
    {
        // The index is range-checked before the list is indexed. An out-of-range index or a tag
        // that isn't the mod's own goes to vanilla.
        if (index < 0 || index >= __instance.m_availableTags.Count
                      || !PieceCategories.IsOwnTag(__instance.m_availableTags[index]))
            return true;
        // The modded tag shows as the modded section, and any other own tag shows as hidden.
        __result = __instance.m_availableTags[index] == PieceCategories.ModdedTagId
                       ? "$betterhammer_menu_modded"
                       : "$betterhammer_menu_hidden";
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch("GetAvailablePiecesWithTag")]
    private static bool GetAvailablePiecesWithTag_Prefix(int tagId, PieceTable pieceTable,
                                                         IList<Piece> resultOut)
    {
        // For the mod's own tags, vanilla's lookup is skipped and AddOwnPieces fills resultOut
        // instead.
        if (!PieceCategories.IsOwnTag(tagId)) return true;
        CategoryTags.AddOwnPieces(tagId, pieceTable, resultOut);
        return false;
    }

    // Post-pass on the vanilla result, after Jotunn's postfix.
    [HarmonyPostfix]
    [HarmonyAfter(JotunnGuid)]
    [HarmonyPatch("GetAvailablePiecesWithTag")]
    private static void GetAvailablePiecesWithTag_Postfix(ByUsagePieceList __instance,
        int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        // Harmony runs postfixes even when a prefix skipped the original, so this also sees
        // results from the prefix above. A null pieceTable skips the filter.
        if (BuildMenuConfig.Sections && pieceTable != null
                && PieceCategories.IsSortedTag(__instance, tagId))
            CategoryTags.Filter(__instance, tagId, pieceTable, resultOut);
    }
}

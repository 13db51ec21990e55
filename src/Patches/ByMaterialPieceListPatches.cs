/*
 * When the Sections setting is on, sorts a by-material piece list's available tags after vanilla
 * has computed them.
 */
using BetterHammer.BuildMenu;
using BetterHammer.Core;
using HarmonyLib;

namespace BetterHammer.Patches;

[HarmonyPatch(typeof(ByMaterialPieceList))]
[Feature("Sectioned build menu")]
internal static class ByMaterialPieceListPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("UpdateAvailableTags")]
    private static void UpdateAvailableTags_Postfix(ByMaterialPieceList __instance)
    {
        if (BuildMenuConfig.Sections) MaterialTags.Sort(__instance);
    }
}

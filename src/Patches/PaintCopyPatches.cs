/*
 * Brackets the player's CopyPiece with PaintCopy calls, passing a success flag afterwards, and
 * clears the copied paint whenever a piece is chosen in the build menu.
 */
using BetterHammer.Core;
using BetterHammer.Structures;
using HarmonyLib;

namespace BetterHammer.Patches;

[HarmonyPatch(typeof(Player), "CopyPiece")]
[Feature("Copy paint with piece")]
internal static class Player_CopyPiece_Patch
{
    public const string Feature = "Copy paint with piece";

    [HarmonyPrefix]
    private static void Prefix(Player __instance)
    {
        PaintCopy.BeforeCopyPiece(__instance);
    }

    [HarmonyFinalizer]
    private static System.Exception Finalizer(System.Exception __exception, bool __result)
    {
        // Success means CopyPiece didn't throw and returned true. When the selection patch skips
        // the copy with __result false, this reports a failure.
        PaintCopy.AfterCopyPiece(__exception == null && __result);
        // Returning the caught exception rethrows it unchanged; null means none occurred.
        return __exception;
    }
}

[HarmonyPatch(typeof(BuildUi), "OnSelectPiece")]
[Feature("Copy paint with piece")]
internal static class BuildUi_OnSelectPiece_Patch
{
    [HarmonyPrefix]
    private static void Prefix()
    {
        PaintCopy.ClearCopied();
    }
}

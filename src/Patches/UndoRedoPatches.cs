/*
 * Feeds the undo history from the player's build actions. PlacePiece is bracketed by Before/After
 * calls for the local player, every SetCreator call is reported, and RemovePiece is bracketed with
 * a success flag. The finalizers close each bracket even when the original throws.
 */
using BetterHammer.Core;
using BetterHammer.History;
using HarmonyLib;

namespace BetterHammer.Patches;

[HarmonyPatch(typeof(Player), "PlacePiece")]
[Feature("Undo and redo")]
internal static class Player_PlacePiece_Patch
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance, out bool __state)
    {
        // __state records the local-player check, so the finalizer closes only a bracket the
        // prefix opened.
        __state = __instance == Player.m_localPlayer;
        if (__state) UndoHistory.BeforePlacePiece();
    }

    [HarmonyFinalizer]
    private static System.Exception Finalizer(System.Exception __exception, bool __state)
    {
        if (__state) UndoHistory.AfterPlacePiece();
        return __exception;
    }
}

[HarmonyPatch(typeof(Piece), "SetCreator")]
[Feature("Undo and redo")]
internal static class Piece_SetCreator_Patch
{
    [HarmonyPostfix]
    private static void Postfix(Piece __instance)
    {
        // This runs for every SetCreator call, not only those inside PlacePiece.
        UndoHistory.OnCreatorSet(__instance);
    }
}

[HarmonyPatch(typeof(Player), "RemovePiece")]
[Feature("Undo and redo")]
internal static class Player_RemovePiece_Patch
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance)
    {
        // There is no local-player check here; the player is passed on to BeforeRemovePiece.
        UndoHistory.BeforeRemovePiece(__instance);
    }

    [HarmonyFinalizer]
    private static System.Exception Finalizer(System.Exception __exception, bool __result)
    {
        // Success means RemovePiece didn't throw and returned true.
        UndoHistory.AfterRemovePiece(__exception == null && __result);
        return __exception;
    }
}

/*
 * Hooks the player's placement and inventory code for multi-copy, the piece mover, the ghost
 * group, stored copies and the phantom hammer. Ghost setup and ghost updates are bracketed by
 * Before/After calls for the local player only, and the placement-check hiding is undone in a
 * finalizer. Stored copy names count as known recipes only during a single UpdateAvailable pass,
 * are never learned as known pieces, and make TryPlacePiece fail. The phantom hammer is kept out
 * of the visible equipment setup, yet is reported as contained and has its piece table listed. The
 * HUD shows a multi-copy summary piece in place of the piece when one exists.
 */
using BetterHammer.Structures;
using BetterHammer.UI;
using HarmonyLib;
using UnityEngine;

namespace BetterHammer.Patches;

[HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
internal static class Player_SetupPlacementGhost_Patch
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance)
    {
        // Ghosts of other players are left untouched.
        if (__instance != Player.m_localPlayer) return;
        MultiCopy.BeforeSetupPlacementGhost(__instance);
        PieceMover.BeforeSetupPlacementGhost(__instance);
    }

    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        MultiCopy.AfterSetupPlacementGhost(__instance);
        PieceMover.AfterSetupPlacementGhost(__instance);
    }
}

[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class Player_UpdatePlacementGhost_Patch
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance, out int? __state)
    {
        // An out parameter has to be assigned on every path; null means there is no snap point to
        // restore.
        __state = null;
        if (__instance != Player.m_localPlayer) return;
        // While a name is being typed, GhostGroup's before-hook is skipped and the postfix writes
        // the saved snap point back.
        if (CopyLibrary.TypingInTextField())
            // While a name is typed the manual snap point is kept as it was.
            __state = __instance.m_manualSnapPoint;
        else GhostGroup.BeforeUpdatePlacementGhost(__instance);

        // This is undone by RestoreAfterPlacementChecks in the finalizer, which runs even if the
        // update throws.
        PieceMover.HideFromPlacementChecks();
    }

    [HarmonyPostfix]
    private static void Postfix(Player __instance, bool flashGuardStone, int? __state)
    {
        if (__state is { } snap) __instance.m_manualSnapPoint = snap;
        if (__instance == Player.m_localPlayer)
            GhostGroup.AfterUpdatePlacementGhost(__instance, flashGuardStone);
    }

    [HarmonyFinalizer]
    private static System.Exception Finalizer(System.Exception __exception)
    {
        PieceMover.RestoreAfterPlacementChecks();
        return __exception;
    }
}

[HarmonyPatch(typeof(PieceTable), "GetSelectedPrefab")]
internal static class PieceTable_GetSelectedPrefab_Patch
{
    [HarmonyPostfix]
    private static void Postfix(ref GameObject __result)
    {
        // While GhostGroup sets an override prefab, every GetSelectedPrefab call returns that
        // prefab instead of the table's selection.
        if (GhostGroup.PrefabOverride != null) __result = GhostGroup.PrefabOverride;
    }
}

// Register the stored copy names as known recipes for this one pass; drop
// them again from the finalizer.
[HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
internal static class PieceTable_UpdateAvailable_Patch
{
    [HarmonyPrefix]
    private static void Prefix(System.Collections.Generic.HashSet<string> knownRecipies,
                               out System.Collections.Generic.List<string> __state)
    {
        __state = new System.Collections.Generic.List<string>();
        // HashSet.Add returns false for a name that is already present, so only newly added names
        // are recorded. For example, known {a} and copies {a, c1} give a state of [c1], and after
        // the pass the known set is {a} again.
        foreach (var name in CopyLibrary.AllNames)
            if (knownRecipies.Add(name)) __state.Add(name);
    }

    [HarmonyFinalizer]
    private static System.Exception Finalizer(System.Exception __exception,
                                              System.Collections.Generic.HashSet<string> knownRecipies,
                                              System.Collections.Generic.List<string> __state)
    {
        // __state can be null if the prefix never assigned it.
        if (__state != null)
            foreach (var name in __state) knownRecipies.Remove(name);
        return __exception;
    }
}

// Copies are never added to the player's known pieces.
[HarmonyPatch(typeof(Player), "AddKnownPiece")]
internal static class Player_AddKnownPiece_Patch
{
    [HarmonyPrefix]
    private static bool Prefix(Piece piece) =>
        piece == null || !CopyLibrary.IsCopyName(piece.m_name);
}

[HarmonyPatch(typeof(Player), "TryPlacePiece")]
internal static class Player_TryPlacePiece_Patch
{
    [HarmonyPrefix]
    private static bool Prefix(Piece piece, ref bool __result)
    {
        // Any piece that CopyLibrary.Find returns a result for is refused: vanilla placement is
        // skipped and false is returned.
        if (CopyLibrary.Find(piece) == null) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
internal static class Hud_SetupPieceInfo_Patch
{
    /// <summary>
    /// Priority.First makes the summary swap happen before later prefixes see the piece.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Hud __instance, ref Piece piece, out Piece __state)
    {
        BuildPanel.BeforeSetupPieceInfo(__instance);
        __state = null;
        if (MultiCopy.TryGetSummary(piece, out var summary))
        {
            // The piece is replaced by ref, so vanilla builds the info from the summary; __state
            // remembers it for the postfix.
            piece = summary;
            __state = summary;
        }
        // The panel is widened only for a summary; otherwise it is set back to the base slot
        // count.
        BuildPanel.SetWidth(__state != null ? MultiCopy.PanelWidth : BuildPanel.BaseSlots);
    }

    [HarmonyPostfix]
    private static void Postfix(Hud __instance, Piece __state)
    {
        if (__state != null) MultiCopy.AfterSetupPieceInfo(__instance);
    }
}

// The phantom hammer is hidden from the visible equipment setup and put back
// afterwards.
[HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
internal static class Humanoid_SetupVisEquipment_Patch
{
    [HarmonyPrefix]
    private static void Prefix(Humanoid __instance, out ItemDrop.ItemData __state)
    {
        var phantom = BetterHammerPlugin._phantomHammer;
        __state = null;
        // The phantom hammer is compared by reference and cleared from m_rightItem so vanilla's
        // setup doesn't see it.
        if (phantom == null || __instance.GetRightItem() != phantom) return;

        __state = phantom;
        __instance.m_rightItem = null;
    }

    [HarmonyPostfix]
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData __state)
    {
        if (__state == null) return;

        // The hammer is put back, and for a player the visible right item is set from the drop
        // prefab's stable name hash and its quality.
        __instance.m_rightItem = __state;
        if (__instance is Player player)
            player.m_visEquipment?.SetRightItem(__state.m_dropPrefab.name.GetStableHashCode(),
                                                __state.m_quality);
    }
}

// The inventory counts the phantom hammer as contained.
[HarmonyPatch(typeof(Inventory), "ContainsItem")]
internal static class Inventory_ContainsItem_Patch
{
    [HarmonyPrefix]
    private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
    {
        var phantom = BetterHammerPlugin._phantomHammer;
        // The cast to object makes this a reference comparison.
        if (phantom == null || (object)item != phantom) return true;
        __result = true;
        return false;
    }
}

// The phantom hammer's piece table is added to the tables list.
[HarmonyPatch(typeof(Inventory), "GetAllPieceTables")]
internal static class Inventory_GetAllPieceTables_Patch
{
    [HarmonyPostfix]
    private static void Postfix(System.Collections.Generic.List<PieceTable> tables)
    {
        var table = BetterHammerPlugin._phantomHammer?.m_shared?.m_buildPieces;
        // The Contains check keeps the table from being listed twice.
        if (table != null && !tables.Contains(table)) tables.Add(table);
    }
}

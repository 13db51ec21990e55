using BetterHammer.BuildMenu;
using BetterHammer.Core;
using BetterHammer.Grid;
using BetterHammer.Structures;
using BetterHammer.UI;
using HarmonyLib;
using UnityEngine;

namespace BetterHammer.Patches;

// Alt+wheel adjusts camera distance, so vanilla must not also rotate the ghost.
[HarmonyPatch(typeof(Player), "CanRotatePiece")]
[Feature("Zoom camera")]
internal static class Player_CanRotatePiece_Patch
{
    public const string Feature = "Zoom camera";

    [HarmonyPostfix]
    private static void Postfix(Player __instance, ref bool __result)
    {
        // This only ever turns true into false and never allows rotation vanilla refused.
        if (__result && BetterHammerPlugin.AltZoomActive(__instance)) __result = false;
    }
}

// A selection input doesn't copy the piece.
[HarmonyPatch(typeof(Player), "CopyPiece")]
[Feature("Selecting doesn't copy")]
internal static class Player_CopyPiece_SelectPatch
{
    public const string Feature = "Selecting doesn't copy";

    /// <summary>
    /// Skipping vanilla leaves __result false, so the paint-copy finalizer treats the copy as
    /// failed.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Player __instance, ref bool __result)
    {
        if (!BetterHammerPlugin.SelectionInput(__instance)) return true;

        __result = false;
        return false;
    }
}

// Snap the ray hit to the grid and stash the aim for later use.
[HarmonyPatch(typeof(Player), "PieceRayTest")]
[Feature("Build grid")]
internal static class Player_PieceRayTest_Patch
{
    public const string Feature = "Build grid";

    private const float AxisAlignedWall = 0.9f; // |normal| above this counts as the wall's own axis

    /// <summary>
    /// Rounds to the nearest multiple of size, so 1.3 with size 0.5 gives 1.5. Halfway values go to
    /// the even multiple, so 1.25 gives 1.0.
    /// </summary>
    private static float SnapTo(float value, float size) => Mathf.Round(value / size) * size;

    [HarmonyPostfix]
    private static void Postfix(Player __instance, bool __result, ref Vector3 point, ref Vector3 normal,
                                ref Piece piece)
    {
        if (!__result || __instance != Player.m_localPlayer || !BetterHammerPlugin.GridActive(__instance)) return;

        var size = BetterHammerPlugin._gridSize.Value;

        var plane = GridPlane.Terrain;
        var sign = 1f;
        // A terrain hit snaps only x and z and keeps the hit height.
        if (piece == null) { point.x = SnapTo(point.x, size); point.z = SnapTo(point.z, size); }
        else if (Mathf.Abs(normal.y) > 0.5f)
        {
            point.x = SnapTo(point.x, size); point.z = SnapTo(point.z, size);
            plane = normal.y > 0 ? GridPlane.Floor : GridPlane.Ceiling;
            sign = Mathf.Sign(normal.y);
        }
        else if (Mathf.Abs(normal.x) > AxisAlignedWall)
        {
            point.y = SnapTo(point.y, size); point.z = SnapTo(point.z, size);
            plane = GridPlane.WallX;
            sign = Mathf.Sign(normal.x);
        }
        else if (Mathf.Abs(normal.z) > AxisAlignedWall)
        {
            point.x = SnapTo(point.x, size); point.y = SnapTo(point.y, size);
            plane = GridPlane.WallZ;
            sign = Mathf.Sign(normal.z);
        }
        else { point.y = SnapTo(point.y, size); plane = GridPlane.None; }

        // The frame stamp tells whether the stored aim comes from the current frame.
        BetterHammerPlugin._aimFrame = Time.frameCount;
        BetterHammerPlugin._aimPoint = point;
        BetterHammerPlugin._aimPlane = plane;
        BetterHammerPlugin._aimSign = sign;
    }
}

// No tab handling while a text input is visible.
[HarmonyPatch(typeof(TabHandler), "Update")]
internal static class TabHandler_Update_Patch
{
    [HarmonyPrefix]
    private static bool Prefix() => !TextInput.IsVisible();
}

// Vanilla's build GUI input is skipped when the mover or multi-copy consumed
// the right click, or a modifier is held with the hammer equipped.
[HarmonyPatch(typeof(Player), "UpdateBuildGuiInput")]
internal static class Player_UpdateBuildGuiInput_Patch
{
    [HarmonyPrefix]
    private static bool Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return true;

        var modifierHeld = BetterHammerPlugin.ShiftHeld()
                     || BetterHammerPlugin.CtrlHeld()
                     || BetterHammerPlugin.AltHeld();

        // Returning false skips vanilla build GUI input, including for Shift, Ctrl or Alt while
        // the hammer is equipped.
        return !PieceMover.RightClickConsumed
            && !MultiCopy.RightClickConsumed
            && (!modifierHeld || !BetterHammerPlugin.IsHammerEquipped(__instance));
    }
}

// While a key combo is down, debug mode is switched off for the player's
// update so its debug keys don't fire. Restored in the finalizer so a
// throwing original never leaves the flag cleared.
[HarmonyPatch(typeof(Player), "Update")]
[Feature("Combos skip debug keys")]
internal static class Player_Update_DebugKeys_Patch
{
    public const string Feature = "Combos skip debug keys";

    private static void Prefix(Player __instance, out bool __state)
    {
        // Set only when debug mode was on, so the finalizer never turns on a debug mode that was
        // off.
        __state = Player.m_debugMode
                  && __instance == Player.m_localPlayer
                  && KeyBinding.AnyComboDown();
        if (__state) Player.m_debugMode = false;
    }

    private static void Finalizer(bool __state)
    {
        if (__state) Player.m_debugMode = true;
    }
}

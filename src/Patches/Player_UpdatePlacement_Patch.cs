/*
 * While Alt-zoom is active, records the player's scroll amount and placement rotation before
 * vanilla's UpdatePlacement runs, and writes both back afterwards, reading and writing the private
 * fields through reflection.
 */
using System.Reflection;
using BetterHammer.Core;
using HarmonyLib;

namespace BetterHammer.Patches;

// Alt+wheel zooms the camera, so the scroll amount and rotation are restored
// after vanilla's placement update.
[HarmonyPatch(typeof(Player), "UpdatePlacement")]
[Feature("Zoom camera")]
internal static class Player_UpdatePlacement_Patch
{
    /// <summary>
    /// AccessTools.Field returns null when a field isn't found; the prefix then records nothing,
    /// and the patch has no effect.
    /// </summary>
    private static readonly FieldInfo ScrollField =
        AccessTools.Field(typeof(Player), "m_scrollCurrAmount");

    private static readonly FieldInfo RotationField =
        AccessTools.Field(typeof(Player), "m_placeRotation");

    [HarmonyPrefix]
    private static void Prefix(Player __instance, out (float scroll, int rotation)? __state)
    {
        __state = null;
        if (ScrollField == null || RotationField == null) return;
        if (!BetterHammerPlugin.AltZoomActive(__instance)) return;

        // The boxed values are unboxed, so the casts must match the fields' exact types, float and
        // int.
        __state = ((float)ScrollField.GetValue(__instance), (int)RotationField.GetValue(__instance));
    }

    [HarmonyPostfix]
    private static void Postfix(Player __instance, (float scroll, int rotation)? __state)
    {
        // Null means zoom wasn't active when the prefix ran, so nothing is restored.
        if (__state == null) return;
        ScrollField.SetValue(__instance, __state.Value.scroll);
        RotationField.SetValue(__instance, __state.Value.rotation);
    }
}

using BetterHammer.Structures;
using HarmonyLib;

namespace BetterHammer.Patches;

// The mover and multi-copy run before vanilla's placement update; when either
// blocks it, vanilla placing is blocked afterwards.
[HarmonyPatch(typeof(Player), "UpdatePlacement")]
internal static class Player_UpdatePlacement_Move_Patch
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance, bool takeInput, out bool __state)
    {
        // out-parameters must be assigned on every path out of the prefix.
        __state = false;
        if (__instance != Player.m_localPlayer) return;

        // Both run every frame; separate variables keep || from skipping multi-copy when the mover
        // blocks.
        var moveBlocked = PieceMover.BeforeUpdatePlacement(__instance, takeInput);
        var copyBlocked = MultiCopy.BeforeUpdatePlacement(__instance, takeInput);
        __state = moveBlocked || copyBlocked;
    }

    [HarmonyPostfix]
    private static void Postfix(Player __instance, bool __state)
    {
        if (!__state) return;
        // The mover's blocking runs whichever of the two asked for the block.
        PieceMover.BlockVanillaPlacing(__instance);
    }
}

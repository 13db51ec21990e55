using System.Reflection;
using BetterHammer.Core;
using HarmonyLib;

namespace BetterHammer.Patches
{
	// While Ctrl is held and the build grid is visible, the scroll wheel is reported as still.
	[HarmonyPatch]
	[Feature("Build grid")]
	internal static class ZInput_GetMouseScrollWheel_Patch
	{
		private static MethodInfo TargetMethod() =>
			AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));

		/// <summary>
		/// If the method is not found, Prepare returns false and Harmony skips this patch instead
		/// of failing.
		/// </summary>
		private static bool Prepare() => TargetMethod() != null;

		[HarmonyPostfix]
		private static void Postfix(ref float __result)
		{
			Player player = Player.m_localPlayer;
			if (player == null || !BetterHammerPlugin.CtrlHeld() || !BetterHammerPlugin.GridActive(player)) return;

			__result = 0f;
		}
	}
}

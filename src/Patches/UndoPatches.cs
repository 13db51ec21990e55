/*
 * Two patches feed the undo history. A removal check that succeeds passes the piece to
 * UndoHistory.OnRemoveChecked, and before ZDOMan handles a destroyed ZDO, its id goes to
 * UndoHistory.OnDestroyed.
 */
using BetterHammer.Core;
using BetterHammer.History;
using HarmonyLib;

namespace BetterHammer.Patches
{
	[HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
	[Feature("Undo and redo")]
	internal static class Player_CheckCanRemovePiece_Patch
	{
		[HarmonyPostfix]
		private static void Postfix(Piece piece, bool __result)
		{
			if (__result)
				UndoHistory.OnRemoveChecked(piece);
		}
	}

	[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
	[Feature("Undo and redo")]
	internal static class ZDOMan_HandleDestroyedZDO_Patch
	{
		[HarmonyPrefix]
		private static void Prefix(ZDOID uid)
		{
			UndoHistory.OnDestroyed(uid);
		}
	}
}

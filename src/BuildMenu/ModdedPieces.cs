using Jotunn.Managers;

namespace BetterHammer.BuildMenu;

// The pieces other plug-ins added, as Jotunn records the custom pieces it registered.
internal static class ModdedPieces
{
	internal static bool IsModded(Piece piece) => PieceManager.Instance.GetPiece(piece.gameObject.name) != null;

	// the adding plug-in's name, null for the game's own pieces and where Jotunn doesn't know it
	internal static string? SourceOf(Piece piece) => PieceManager.Instance.GetPiece(piece.gameObject.name)?.SourceMod?.Name;
}

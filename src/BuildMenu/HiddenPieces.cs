using BetterHammer.Core;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterHammer.BuildMenu;

// Lets a player hide any piece from the build menu - useful for mods that add
// so many pieces they drown out the vanilla ones. Hidden pieces aren't deleted:
// they're kept in a list (persisted by MenuState) so they can be brought back,
// and pressing the key again on a hidden piece shows it again.
internal static class HiddenPieces
{
	private static KeyBinding? _key;

	internal static void BindConfig(ConfigFile config)
	{
		_key = KeyBinding.Bind(config, "Keybinds", "Hide Piece", KeyCode.H, KeyModifier.None,
			"With the build menu open, hover a piece and press this to hide it from the menu. Hidden pieces are listed in the Hidden category, where pressing it again brings them back.");
	}

	internal static bool IsHidden(Piece? piece) => piece != null && MenuState.IsHidden(piece.gameObject.name);

	// Handles the hide key while the piece selection is open and nothing is
	// being typed: toggles the hovered piece and refreshes the menu.
	internal static void UpdateMenuInput(Player player)
	{
		BuildUi? ui = Hud.instance != null ? Hud.instance.m_buildUi : null;

		// Nothing happens while a popup is open or a text field has focus, so typing the key's
		// letter never toggles a piece.
		if (_key == null || ui == null || SectionedGrid.For(ui) == null || !Hud.IsPieceSelectionVisible() || UnifiedPopup.IsVisible() || Structures.CopyLibrary.TypingInTextField() || !_key.IsDown())
		{
			return;
		}

		Piece? piece = Hud.instance.m_hoveredPiece;
		// Special pieces can never be hidden.
		if (piece == null || PieceCategories.IsSpecial(piece))
		{
			return;
		}

		bool nowHidden = MenuState.ToggleHidden(piece.gameObject.name);

		player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(nowHidden ? "$betterhammer_piece_hidden" : "$betterhammer_piece_unhidden", piece.m_name));

		// The hovered piece may no longer be listed; reselecting the current list rebuilds the
		// menu with the change.
		Hud.instance.m_hoveredPiece = null;
		ui.SelectPieceList(ui.m_currentPieceList, true);
	}
}

using BetterHammer.Core;
using UnityEngine;

namespace BetterHammer.Structures
{
    /// <summary>
    /// Paint preservation for moving, copying and the placement ghost.
    ///
    /// - Move single piece: the hammer picks up the colors (PieceMover).
    /// - Copy single + Paste: the last copied piece's color is stamped onto every new piece you place, until you pick
    ///   something else.
    /// - Everything else keeps the game's own placement color.
    /// </summary>
    internal static class PaintCopy
    {
        internal static void Reset()
        {
            PendingPaint = null;
            ClearCopied();
        }

        /// <summary>
        /// The placement ghost shows the same colours the piece you just placed will get, so nothing jumps around.
        /// </summary>
        internal static void Update(Player player)
        {
            if (!PaintBridge.Available)
            {
                return;
            }

            Piece selected = player.GetSelectedPiece();

            // A different selection, or no selection, ends the copied template. This runs before
            // the ghost checks so it also happens with no ghost or an active group.
            if (_copiedPrefab != null && (selected == null || Utils.GetPrefabName(selected.gameObject) != _copiedPrefab))
            {
                ClearCopied();
            }

            GameObject ghost = player.m_placementGhost;
            if (ghost == null || GhostGroup.Active)
            {
                return;
            }

            int paint = 0;
            if (BetterHammerPlugin.IsHammerEquipped(player))
            {
                // A piece being moved shows its own colour ahead of the copied one.
                paint = PieceMover.Moving ? PieceMover.SinglePaint : _copiedPaint;
            }

            PaintBridge.ShowOnGhost(ghost, paint);
        }

        /// <summary>
        /// When set, the colour the next placed piece gets.
        /// </summary>
        internal static int? PendingPaint { get; set; }

        /// <summary>
        /// The prefab of the last copied piece, and its colour. The copied structure is a template: keep stamping its
        /// colour on everything you place, until you pick something else.
        /// </summary>
        private static string _copiedPrefab;
        private static int _copiedPaint;

        internal static void OnPiecePlaced(Piece piece)
        {
            if (piece == null)
            {
                return;
            }

            // An explicit PendingPaint wins even when it is 0. Otherwise the copied colour applies
            // only to the same prefab, and every other piece gets 0.
            int paint = PendingPaint ?? (Utils.GetPrefabName(piece.gameObject) == _copiedPrefab ? _copiedPaint : 0);
            PaintBridge.SetPaint(piece.gameObject, paint);
        }

        /// <summary>
        /// Before Copy Piece: the hammer finds the piece under the crosshair itself to read its colour.
        /// </summary>
        internal static void BeforeCopyPiece(Player player)
        {
            // Reset before any early return, so a failed raycast can't leave a stale prefab for
            // AfterCopyPiece to adopt.
            _copyingPaint = 0;
            _copyingPrefab = null;

            if (!PaintBridge.Available || player != Player.m_localPlayer || !BetterHammerPlugin.IsHammerEquipped(player))
            {
                return;
            }

            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Hits past the player's max place distance record no colour.
            if (cam == null || !Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, player.m_removeRayMask)
                || Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance)
            {
                return;
            }

            Piece piece = hit.collider.GetComponentInParent<Piece>();
            if (piece != null)
            {
                _copyingPaint = PaintBridge.GetPaint(piece.gameObject);
                _copyingPrefab = Utils.GetPrefabName(piece.gameObject);
            }
        }

        internal static void AfterCopyPiece(bool copied)
        {
            if (copied && _copyingPrefab != null)
            {
                // A painted piece gets stamped on every new placement. An unpainted one isn't a colour to stamp.
                _copiedPrefab = _copyingPaint != 0 ? _copyingPrefab : null;
                _copiedPaint = _copyingPaint;
            }
            // Cleared so an AfterCopyPiece without a preceding BeforeCopyPiece does nothing.
            _copyingPrefab = null;
        }

        internal static void ClearCopied()
        {
            _copiedPrefab = null;
            _copiedPaint = 0;
        }

        private static int _copyingPaint;
        private static string _copyingPrefab;
    }
}

// Stand-in for PaintBrush's public API: a piece's paint number kept in its ZDO (int "paint"), and the
// paint shown on a placement ghost (recorded on the ghost; nothing is drawn here).
using UnityEngine;

namespace PaintBrush.Api
{
    public static class PaintApi
    {
        public static int GetPaint(GameObject piece)
        {
            ZDO zdo = ZdoOf(piece);
            return zdo != null ? zdo.GetInt("paint") : 0;
        }

        public static void SetPaint(GameObject piece, int paint)
        {
            ZDO zdo = ZdoOf(piece);
            if (zdo != null)
            {
                zdo.Set("paint", paint);
            }
        }

        public static void ShowOnGhost(GameObject ghost, int paint)
        {
            GhostPaint shown = ghost.GetComponent<GhostPaint>();
            if (shown == null)
            {
                shown = ghost.AddComponent<GhostPaint>();
            }
            shown.m_paint = paint;
        }

        private static ZDO ZdoOf(GameObject piece)
        {
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            return view != null ? view.GetZDO() : null;
        }
    }

    /// <summary>The paint a ghost shows.</summary>
    public class GhostPaint : MonoBehaviour
    {
        public int m_paint;
    }
}

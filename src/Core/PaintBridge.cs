using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BetterHammer.Core
{
    /// <summary>
    /// PaintBrush's piece paint, reached through its public API when it's installed. Resolved by
    /// reflection so there's no hard dependency; without PaintBrush, paint is never read or
    /// written, and if its API isn't found, neither.
    /// </summary>
    internal static class PaintBridge
    {
        /// <summary>
        /// Used as the key into Chainloader.PluginInfos.
        /// </summary>
        internal const string PaintBrushGuid = "sampleauthor.paintbrush";
        private const string ApiType = "PaintBrush.Api.PaintApi";

        private static bool _looked;
        private static Func<GameObject, int> _get;
        private static Action<GameObject, int> _set;
        private static Action<GameObject, int> _show;

        /// <summary>
        /// Runs the one-time lookup. All three delegates are set together or not at all, so
        /// checking one is enough.
        /// </summary>
        internal static bool Available { get { Find(); return _get != null; } }

        /// <summary>
        /// Returns 0 whenever PaintBrush is unavailable or the piece is null.
        /// </summary>
        internal static int GetPaint(GameObject piece) { return piece != null && Available ? _get(piece) : 0; }

        internal static void SetPaint(GameObject piece, int paint)
        {
            // A paint of 0 is never written.
            if (paint != 0 && piece != null && Available)
                _set(piece, paint);
        }

        /// <summary>Draws the ghost with this paint's colour.</summary>
        internal static void ShowOnGhost(GameObject ghost, int paint)
        {
            // Unlike SetPaint, this passes 0 through as well.
            if (ghost != null && Available)
                _show(ghost, paint);
        }

        private static void Find()
        {
            if (_looked)
                return;
            // Set before the lookup, so a failed lookup is never retried.
            _looked = true;

            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(PaintBrushGuid, out info) || info.Instance == null)
                return;

            // Looked up in the plugin instance's own assembly.
            Type api = info.Instance.GetType().Assembly.GetType(ApiType);
            // Each lookup matches these exact parameter types. CreateDelegate below, called with
            // no target, needs static methods whose signatures match the delegate types.
            MethodInfo get = api?.GetMethod("GetPaint", new[] { typeof(GameObject) });
            MethodInfo set = api?.GetMethod("SetPaint", new[] { typeof(GameObject), typeof(int) });
            MethodInfo show = api?.GetMethod("ShowOnGhost", new[] { typeof(GameObject), typeof(int) });
            if (get == null || set == null || show == null)
            {
                Debug.LogWarning("BetterHammer: PaintBrush is installed but its PaintApi wasn't found, so copies won't keep paint.");
                return;
            }
            _get = (Func<GameObject, int>)Delegate.CreateDelegate(typeof(Func<GameObject, int>), get);
            _set = (Action<GameObject, int>)Delegate.CreateDelegate(typeof(Action<GameObject, int>), set);
            _show = (Action<GameObject, int>)Delegate.CreateDelegate(typeof(Action<GameObject, int>), show);
        }
    }
}

using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BetterHammer.BuildMenu;
using BetterHammer.Core;
using BetterHammer.Grid;
using BetterHammer.History;
using BetterHammer.Materials;
using BetterHammer.Structures;
using HarmonyLib;
using UnityEngine;

namespace BetterHammer
{
    /// <summary>
    /// The plug-in the host loads: binds the settings, registers the translations and applies the patches
    /// feature by feature. Its static members are what the features share: the modifier keys, whether the
    /// hammer is out, the build grid and the repair-mode toggle.
    /// </summary>
    [BepInPlugin(GUID, "BetterHammer", "1.0.0")]
    [BepInDependency("com.jotunn.jotunn")]
    [BepInDependency(PaintBridge.PaintBrushGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class BetterHammerPlugin : BaseUnityPlugin
    {
        internal const string GUID = "sampleauthor.betterhammer";

        /// <summary>A hammer lent by the mod; nothing creates one yet, so the patches that read it stay idle.</summary>
        internal static ItemDrop.ItemData _phantomHammer;

        internal static ConfigEntry<float> _gridSize;
        /// <summary>Where the ray test last aimed, and on which frame; set by the build grid's ray-test postfix.</summary>
        internal static int _aimFrame = -1;
        internal static Vector3 _aimPoint;
        internal static GridPlane _aimPlane;
        internal static float _aimSign;

        private static bool _gridOn;
        private static Piece _repairReturn;
        private static Player _sessionPlayer;
        private static readonly GridOverlay Overlay = new GridOverlay();

        private void Awake()
        {
            BuildMenuConfig.Bind(Config);
            HiddenPieces.BindConfig(Config);
            GridOverlay.BindConfig(Config);
            UndoHistory.BindConfig(Config);
            CopyLibrary.BindConfig(Config);
            MultiCopy.BindConfig(Config);
            ChestMaterials.BindConfig(Config);
            ConnectedPieces.BindConfig(Config);
            _gridSize = Config.Bind("Building", "Grid Size", 1f,
                new ConfigDescription("Spacing in metres of the build grid, changed with Ctrl and the mouse wheel while the grid shows.",
                    new AcceptableValueRange<float>(0.25f, 4f)));

            Translations.Load();
            SafePatcher.PatchAll(new Harmony(GUID), Config, Logger);

            var features = typeof(BetterHammerPlugin).Assembly.GetTypes()
                .Select(type => type.GetCustomAttribute<FeatureAttribute>()?.Name).Where(name => name != null && SafePatcher.IsOn(name)).Distinct();
            Logger.LogInfo(SafePatcher.ModEnabled ? "Loaded. Features on: " + string.Join(", ", features) : "Loaded, but turned off.");
        }

        internal static bool IsHammerEquipped(Player player)
        {
            var item = player != null ? player.GetRightItem() : null;
            return item != null && item.m_shared.m_buildPieces != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "Hammer";
        }

        internal static bool ShiftHeld() => UnityInput.Current.GetKey(KeyCode.LeftShift) || UnityInput.Current.GetKey(KeyCode.RightShift);

        internal static bool CtrlHeld() => UnityInput.Current.GetKey(KeyCode.LeftControl) || UnityInput.Current.GetKey(KeyCode.RightControl);

        internal static bool AltHeld() => UnityInput.Current.GetKey(KeyCode.LeftAlt) || UnityInput.Current.GetKey(KeyCode.RightAlt);

        /// <summary>The grid is switched on and shows: building with the hammer, outside repair mode.</summary>
        internal static bool GridActive(Player player) =>
            _gridOn && SafePatcher.IsOn("Build grid") && player != null && player.InPlaceMode() && !player.InRepairMode() && IsHammerEquipped(player);

        /// <summary>Alt turns the mouse wheel into camera zoom instead of turning the ghost.</summary>
        internal static bool AltZoomActive(Player player) =>
            SafePatcher.IsOn("Zoom camera") && AltHeld() && player == Player.m_localPlayer && player.InPlaceMode() && IsHammerEquipped(player);

        /// <summary>A click with Alt held selects pieces, so it must not also copy one.</summary>
        internal static bool SelectionInput(Player player) => AltHeld() && IsHammerEquipped(player);

        /// <summary>Into repair mode when the hammer has a repair tool, and out of it when there is a piece to go back to.</summary>
        internal static bool CanToggleRepairMode(Player player) =>
            player != null && player.InPlaceMode() && IsHammerEquipped(player)
            && (player.InRepairMode() ? _repairReturn != null : RepairPiece(player) != null);

        /// <summary>The piece that leaving repair mode selects again.</summary>
        internal static void SetRepairReturnPiece(Piece piece) => _repairReturn = piece;

        private static Piece RepairPiece(Player player) =>
            player.m_buildPieces != null ? player.m_buildPieces.m_availablePieces.FirstOrDefault(piece => piece != null && piece.m_repairPiece) : null;

        /// <summary>The hammer hook: runs every frame for the local player, also while the build menu is open.</summary>
        internal static void UpdatePlayer(Player player)
        {
            if (player != _sessionPlayer)
            {
                // A new local player is a new session.
                _sessionPlayer = player;
                UndoHistory.Reset();
                MultiCopy.Reset();
                PieceMover.Reset();
                PaintCopy.Reset();
            }
            UndoHistory.UpdateKeys(player);
            MultiCopy.UpdateSelectionKeys(player);
            CopyLibrary.UpdateMenuInput(player);
            HiddenPieces.UpdateMenuInput(player);
            if (IsHammerEquipped(player))
                CopyLibrary.EnsureLoaded(player, player.GetRightItem().m_shared.m_buildPieces);
            PaintCopy.Update(player);
            MultiCopy.UpdateHighlight();
            PieceMover.UpdateHighlight();
            UpdateToggles(player);

            if (GridActive(player) && _aimFrame == Time.frameCount && _aimPlane != GridPlane.None)
                Overlay.Show(_aimPoint, _gridSize.Value, _aimPlane, _aimSign);
            else
                Overlay.Hide();
        }

        /// <summary>Shift+right-click toggles repair mode, Ctrl+right-click the grid, and Ctrl+wheel steps the grid size.</summary>
        private static void UpdateToggles(Player player)
        {
            if (!player.InRepairMode())
                _repairReturn = null;
            if (!player.InPlaceMode() || !IsHammerEquipped(player) || Hud.IsPieceSelectionVisible()
                || UnifiedPopup.IsVisible() || CopyLibrary.TypingInTextField())
                return;

            // Alt+right-click belongs to the selection; a right-click multi-copy used is no toggle.
            if (Input.GetMouseButtonDown(1) && !AltHeld() && !MultiCopy.RightClickConsumed)
            {
                if (ShiftHeld())
                {
                    if (CanToggleRepairMode(player))
                        ToggleRepairMode(player);
                }
                else if (CtrlHeld() && SafePatcher.IsOn("Build grid") && !player.InRepairMode())
                    _gridOn = !_gridOn;
            }

            var wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f && CtrlHeld() && GridActive(player))
                _gridSize.Value = wheel > 0f ? _gridSize.Value * 2f : _gridSize.Value / 2f;
        }

        private static void ToggleRepairMode(Player player)
        {
            if (player.InRepairMode())
            {
                var back = _repairReturn;
                _repairReturn = null;
                player.SetSelectedPiece(back);
            }
            else
            {
                var from = player.GetSelectedPiece();
                player.SetSelectedPiece(RepairPiece(player));
                _repairReturn = from;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_HammerHook_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) BetterHammerPlugin.UpdatePlayer(__instance);
        }
    }
}

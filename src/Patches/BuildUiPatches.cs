/*
 * Takes over the game's build menu wherever a SectionedGrid has been attached to a BuildUi in
 * Awake, and leaves vanilla behaviour in place wherever SectionedGrid.For returns null. Prefixes
 * that return false replace vanilla's piece selection, first-button lookup and navigation setup
 * with the grid's own versions. Each piece-button rebuild is bracketed by BeginUpdate and
 * EndUpdate. Each tag-button rebuild is bracketed by parking and then placing the tag headers. A
 * second class refreshes the favourites list after a piece is favourited, or waits until the
 * favourites dropdown closes.
 */
using System.Linq;
using System.Reflection;
using BetterHammer.BuildMenu;
using BetterHammer.Core;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterHammer.Patches;

[HarmonyPatch(typeof(BuildUi))]
[Feature("Sectioned build menu")]
internal static class BuildUiPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("Awake")]
    private static void Awake_Postfix(BuildUi __instance)
    {
        // Every other patch here looks the grid up with SectionedGrid.For(instance), so attaching
        // here is what makes them act on this menu.
        SectionedGrid.Attach(__instance);
    }

    // Opening the menu applies the sectioned layout.
    [HarmonyPostfix]
    [HarmonyPatch("OpenBuildMenu")]
    private static void OpenBuildMenu_Postfix(BuildUi __instance)
    {
        if (SectionedGrid.For(__instance) != null) MenuLayout.Apply(__instance);
    }

    // Suppress the menu's navigation while a TextInput has the keyboard.
    [HarmonyPrefix]
    [HarmonyPatch("NavigationUpdate")]
    private static bool NavigationUpdate_Prefix(BuildUi __instance)
    {
        // Returning false skips vanilla's NavigationUpdate for this frame, so keys typed into the
        // input don't move the menu selection.
        if (TextInput.IsVisible()) return false;

        // Right click on a renamable tag: reset the menu button state on the
        // press frame so vanilla doesn't act on it as well.
        if (SectionedGrid.For(__instance) != null
            && Input.GetMouseButtonDown(1)
            && TagDrag.IsRenameTarget(__instance, __instance.m_currentHoveredTagButton))
            ZInput.ResetButtonStatus("BuildMenu");
        // The reset above only clears the BuildMenu button state; vanilla navigation still runs
        // for this frame.
        return true;
    }

    // Park the tag headers while vanilla rebuilds the category buttons, then
    // place them again and re-hook the new buttons.
    [HarmonyPrefix]
    [HarmonyPatch("UpdateTagButtons")]
    private static void UpdateTagButtons_Prefix(BuildUi __instance)
    {
        SectionedGrid.For(__instance)?.TagHeaders.Park();
    }

    [HarmonyPostfix]
    [HarmonyPatch("UpdateTagButtons")]
    private static void UpdateTagButtons_Postfix(BuildUi __instance)
    {
        var grid = SectionedGrid.For(__instance);
        // Place and HookTagButtons run after vanilla has created the new category buttons, so the
        // hooks attach to those buttons and not to the replaced ones.
        grid?.TagHeaders.Place();
        grid?.HookTagButtons();
        grid?.ShowCounts(); // rebuilt buttons come back counter-less
    }

    // EndUpdate runs from a finalizer so it follows vanilla's rebuild even
    // when that throws.
    [HarmonyPrefix]
    [HarmonyPatch("UpdatePieceButtons")]
    private static void UpdatePieceButtons_Prefix(BuildUi __instance)
    {
        // While the rebuild runs, ConfigureButtonNavigation_Prefix skips the grid's navigation
        // whenever grid.Updating is true.
        SectionedGrid.For(__instance)?.BeginUpdate();
    }

    [HarmonyFinalizer]
    [HarmonyPatch("UpdatePieceButtons")]
    private static void UpdatePieceButtons_Finalizer(BuildUi __instance)
    {
        // A finalizer runs even when vanilla's UpdatePieceButtons throws; because it returns void,
        // the exception passes on unchanged.
        SectionedGrid.For(__instance)?.EndUpdate();
    }

    [HarmonyPostfix]
    [HarmonyPatch("UpdateSearch")]
    private static void UpdateSearch_Postfix(BuildUi __instance)
    {
        SectionedGrid.For(__instance)?.Refresh();
    }

    [HarmonyPrefix]
    [HarmonyPatch("ConfigureButtonNavigation")]
    private static bool ConfigureButtonNavigation_Prefix(BuildUi __instance)
    {
        // With a grid attached, vanilla's ConfigureButtonNavigation never runs, because this
        // prefix returns false at the end.
        var grid = SectionedGrid.For(__instance);
        if (grid == null) return true;
        // Vanilla's category and special button navigation, with the pieces'
        // navigation handed to the grid.
        var edge = __instance.GetTagListEdgeNavigation();
        // This goes through the reflection helper below, so overloads that take extra parameters
        // after the first two can still be called.
        ConfigureExplicitNavigation(__instance.m_tagListScrollContent, edge);
        if (__instance.m_specialPieceButton != null)
            __instance.m_specialPieceButton.GetComponent<Button>().navigation =
                __instance.GetSpecialButtonNavigation();
        // The piece list's left edge target becomes the grid's way out to the left.
        if (!grid.Updating)
            grid.ConfigureNavigation(__instance.GetPieceListEdgeNavigation().selectOnLeft);
        return false;
    }

    /// <summary>
    /// This picks the first public static ConfigureExplicitNavigation overload with at least two
    /// parameters. First throws when no such overload exists, which would happen when this class is
    /// first initialised.
    /// </summary>
    private static readonly MethodInfo ConfigureNavigationMethod =
        typeof(GridNavigationUtility).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .First(method => method.Name == "ConfigureExplicitNavigation"
                           && method.GetParameters().Length >= 2);

    /// <summary>
    /// Arguments 0 and 1 are the content transform and the edge navigation; each further parameter
    /// gets its declared default, or else its type's zero value. For example, a signature
    /// (RectTransform, Navigation, bool wrap = true, int columns) receives {grid, edge, true, 0}.
    /// </summary>
    private static void ConfigureExplicitNavigation(RectTransform grid, Navigation edge)
    {
        var parameters = ConfigureNavigationMethod.GetParameters();
        var arguments = new object[parameters.Length];
        arguments[0] = grid;
        arguments[1] = edge;
        for (var i = 2; i < parameters.Length; i++)
            arguments[i] = parameters[i].HasDefaultValue
                               ? parameters[i].DefaultValue
                               : DefaultOf(parameters[i].ParameterType);
        ConfigureNavigationMethod.Invoke(null, arguments);
    }

    /// <summary>
    /// Activator.CreateInstance on a value type gives its zero value, such as 0 for int or false
    /// for bool; reference types get null.
    /// </summary>
    private static object DefaultOf(System.Type type) =>
        type.IsValueType ? System.Activator.CreateInstance(type) : null;

    internal static void RefreshFavorites(BuildUi ui)
    {
        // The method does nothing without a grid or while the menu object is inactive.
        if (SectionedGrid.For(ui) == null || !ui.gameObject.activeSelf) return;
        // Only the favourites list depends on which pieces are favourited, so any other list is
        // left as it is.
        if (ui.m_pieceLists[ui.m_currentPieceList] is not FavoritePieceList) return;
        // This calls SelectPieceList again with the current list's own index.
        ui.SelectPieceList(ui.m_currentPieceList, true);
    }

    [HarmonyPostfix]
    [HarmonyPatch("OnFavoritesDropdownClosed")]
    private static void OnFavoritesDropdownClosed_Postfix(BuildUi __instance)
    {
        RefreshFavorites(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch("OnFavoritePieceAdded")]
    private static void OnFavoritePieceAdded_Postfix(BuildUi __instance, string pieceName)
    {
        // Only the named piece is passed on, not the whole list.
        SectionedGrid.For(__instance)?.RefreshFavorite(pieceName);
    }

    [HarmonyPostfix]
    [HarmonyPatch("OnFavoritePieceRemoved")]
    private static void OnFavoritePieceRemoved_Postfix(BuildUi __instance, string pieceName)
    {
        SectionedGrid.For(__instance)?.RefreshFavorite(pieceName);
    }

    [HarmonyPrefix]
    [HarmonyPatch("GetFirstPieceButton")]
    private static bool GetFirstPieceButton_Prefix(BuildUi __instance, ref GameObject __result)
    {
        var grid = SectionedGrid.For(__instance);
        if (grid == null) return true;
        // FirstButton may return null, and that null is handed back to the caller unchanged.
        __result = grid.FirstButton();
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch("SelectFirstPiece")]
    private static bool SelectFirstPiece_Prefix(BuildUi __instance)
    {
        var grid = SectionedGrid.For(__instance);
        if (grid == null) return true;
        grid.SelectFirst();
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch("SelectFirstAvailableButton")]
    private static bool SelectFirstAvailableButton_Prefix(BuildUi __instance)
    {
        var grid = SectionedGrid.For(__instance);
        if (grid == null) return true;
        // While the tag list is shown, focus goes to the show-all-tags button rather than to a
        // piece.
        if (__instance.m_tagListContainer.gameObject.activeSelf)
            __instance.m_showAllTagsButton.GetComponent<Selectable>().Select();
        else
        {
            var first = grid.FirstButton();
            // This guards against a grid with no buttons, in which case nothing is selected.
            if (first != null) first.GetComponent<Selectable>().Select();
        }
        return false;
    }

    // Vanilla searches its single grid for the button holding the piece;
    // search the grid's shown sections instead.
    [HarmonyPrefix]
    [HarmonyPatch("UpdatePieceSelection")]
    private static bool UpdatePieceSelection_Prefix(BuildUi __instance, Piece selectedPiece)
    {
        var grid = SectionedGrid.For(__instance);
        if (grid == null) return true;

        if (selectedPiece != null)
        {
            var name = selectedPiece.gameObject.name;
            // Buttons are matched by GameObject name, not by reference, and the first shown match
            // wins.
            foreach (var button in grid.ShownButtons())
            {
                if (button.Piece.gameObject.name != name) continue;
                EventSystem.current.SetSelectedGameObject(button.gameObject);
                return false;
            }
        }
        // The fallbacks are the first piece, then the show-all-tags button when the tag list is
        // visible; if neither applies, the selection stays as it was.
        if (grid.SelectFirst()) return false;
        if (__instance.m_tagListContainer.gameObject.activeSelf)
            EventSystem.current.SetSelectedGameObject(
                __instance.m_showAllTagsButton.gameObject);
        return false;
    }
}

// Toggling a favourite refreshes the favourites list, unless the dropdown is
// still open; it then refreshes once the dropdown closes.
[HarmonyPatch]
[Feature("Sectioned build menu")]
internal static class BuildUi_FavoritePiece_Patch
{
    /// <summary>
    /// Harmony calls TargetMethod to find the method to patch. It tries FavoritePiece first, then
    /// PressedFavoriteButton, so either method name is patched.
    /// </summary>
    private static MethodInfo TargetMethod() =>
        AccessTools.Method(typeof(BuildUi), "FavoritePiece")
        ?? AccessTools.Method(typeof(BuildUi), "PressedFavoriteButton");

    [HarmonyPostfix]
    private static void Postfix(BuildUi __instance)
    {
        if (!__instance.m_favoritesDropdown.IsOpen()) BuildUiPatches.RefreshFavorites(__instance);
    }
}

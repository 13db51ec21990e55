using System.Collections.Generic;
using BetterHammer.Structures;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterHammer.UI;

// List of additional keys to show on the hammer's key hints, using the vanilla key hint layout and style
internal static class KeyHintUI
{
  /// <summary>
  /// Child objects are named from this, so rebuilt hints can be told apart from the vanilla items
  /// they are copied from.
  /// </summary>
  private const string ContainerName = "BetterHammer_KeyHints";
  // Vanilla key hints don't know about the scroll wheel, so marks a key strip's next button as a scroll icon instead
  private const string ScrollIcon = "@scroll";
  private const float LabelFontSize = 16f;
  private const float IconHeight = 32f; // Mouse scroll icon size, to match the vanilla text
  private const float IconScale = 1.8f;
  private const float RowSpacing = 16f;

  private enum HintVisibility
  {
    Always,
    GridOnly,
    BuildOnly,
    SelectionOnly,
    CopyOnly,
    UndoOnly,
    RedoOnly,
  }

  // Each group of key hints has its own stack, so the groups can be anchored separately
  private enum Side
  {
    Left, // Pivoted on its top left corner, near the screen's top left
    Right, // Pivoted on its bottom right corner, above the rotate key hint
    Snap, // Pivoted on its bottom right corner, on the target point
  }

  private class Hint
  {
    public string Label;
    public string SelectionLabel; // Shown instead, while there's a selection to act on
    public Side Side;
    public string[] Keys;
    public HintVisibility Visibility;
    public GameObject Item; // The "$text + keys" item in its stack
    public CanvasGroup Group;
    public TextMeshProUGUI LabelText; // The text before the keys, swapped to SelectionLabel when there's a selection
    public bool ShowingSelectionLabel;
  }

  // Offset of the left stack from the screen's top left corner
  private static readonly Vector2 LeftStackOffset = new Vector2(16f, 190f);
  private const float LeftRowSpacing = 10f;
  private const float RightStackLift = 12f; // Gap above the rotate key hint

  // Markers for special keys in a key strip
  private const string NoPlus = "@noplus";
  private const string DeleteKey = "@delete";
  private const string ClearKey = "@clear";
  private const string UndoKey = "@undo";
  private const string RedoKey = "@redo";

  private static readonly List<Hint> Hints = new List<Hint>(16)
  {
    new Hint { Label = "$betterhammer_hint_move", SelectionLabel = "$betterhammer_hint_move_selection", Side = Side.Left, Keys = ["Left Ctrl", "$button_mouse2"], Visibility = HintVisibility.Always },
    new Hint { Label = "$betterhammer_hint_select", Side = Side.Left, Keys = ["Left Alt", "$button_mouse2"], Visibility = HintVisibility.Always },
    new Hint { Label = "$betterhammer_hint_select_connected", Side = Side.Left, Keys = ["Left Alt", "Left Shift", "$button_mouse2"], Visibility = HintVisibility.Always },
    new Hint { Label = "$betterhammer_hint_deselect", Side = Side.Left, Keys = ["Left Alt", "$button_mouse1"], Visibility = HintVisibility.SelectionOnly },
    new Hint { Label = "$betterhammer_hint_deselect_connected", Side = Side.Left, Keys = ["Left Alt", "Left Shift", "$button_mouse1"], Visibility = HintVisibility.SelectionOnly },
    new Hint { Label = "$betterhammer_hint_copy_selection", Side = Side.Left, Keys = ["Left Alt", "$button_mouse0"], Visibility = HintVisibility.SelectionOnly },
    new Hint { Label = "$betterhammer_hint_cut_selection", Side = Side.Left, Keys = ["Left Alt", "Left Shift", "$button_mouse0"], Visibility = HintVisibility.SelectionOnly },
    new Hint { Label = "$betterhammer_hint_delete_selection", Side = Side.Left, Keys = [DeleteKey], Visibility = HintVisibility.SelectionOnly },
    new Hint { Label = "$betterhammer_hint_clear_selection", Side = Side.Left, Keys = [ClearKey], Visibility = HintVisibility.SelectionOnly },
    new Hint { Label = "$betterhammer_hint_undo", Side = Side.Right, Keys = [UndoKey], Visibility = HintVisibility.UndoOnly },
    new Hint { Label = "$betterhammer_hint_redo", Side = Side.Right, Keys = [RedoKey], Visibility = HintVisibility.RedoOnly },
    new Hint { Label = "$betterhammer_hint_repair", Side = Side.Right, Keys = ["Left Shift", "$button_mouse1"], Visibility = HintVisibility.Always },
    new Hint { Label = "$betterhammer_hint_grid", Side = Side.Right, Keys = ["Left Ctrl", "$button_mouse1"], Visibility = HintVisibility.BuildOnly },
    new Hint { Label = "$betterhammer_hint_grid_distance", Side = Side.Right, Keys = ["Left Ctrl", ScrollIcon], Visibility = HintVisibility.GridOnly },
    new Hint { Label = "$betterhammer_hint_zoom", Side = Side.Right, Keys = ["Left Alt", ScrollIcon], Visibility = HintVisibility.Always },
    new Hint { Label = "$betterhammer_hint_copy_piece", Side = Side.Snap, Keys = ["Left Shift", "$KEY_TabLeft", NoPlus, "$KEY_TabRight"], Visibility = HintVisibility.CopyOnly },
  };

  private static GameObject _container;
  private static RectTransform[] _stacks; // Left, Right, Snap
  private static RectTransform _snapAnchor;
  private static RectTransform _rightScrollIcon; // Scroll icon in the Right stack, for lining up with the rotate key hint's icon
  private static RectTransform _screen; // The root canvas
  private static RectTransform _rotateAnchor; // The vanilla rotate key hint
  private static RectTransform _rotateIcon; // Vanilla scroll icon, for locating and width-matching against
  private static Image _rotateIconImage; // Scroll icon image, for the sprite's aspect ratio
  private static bool _createFailed;
  private static bool _layoutDirty;
  private static TextMeshProUGUI _buildMenuLabel; // Vanilla build menu key hint's text, overridden while moving a piece
  private static string _buildMenuText;

  public static void Update(KeyHints keyHints, Player player)
  {
    UpdateAbortHint(keyHints);

    // Any failed condition hides the whole container but keeps it, so showing it again needs no
    // rebuild.
    if (keyHints.m_buildHints == null || !keyHints.m_buildHints.activeInHierarchy
        || player == null || !player.InPlaceMode() || ZInput.IsGamepadActive() || Hud.IsPieceSelectionVisible()
        || !BetterHammerPlugin.IsHammerEquipped(player))
    {
      if (_container != null && _container.activeSelf) _container.SetActive(false);
      return;
    }

    if (_container == null)
    {
      // A failed build is not retried every frame; only Reset clears _createFailed.
      if (_createFailed || !Create(keyHints)) return;
    }

    bool repairing = player.InRepairMode();
    bool hasSelection = MultiCopy.MovesSelection(player.GetHoveringPiece());
    bool gridEnabled = BetterHammerPlugin.GridEnabled;
    foreach (Hint hint in Hints)
    {
      bool visible = hint.Visibility switch
      {
        HintVisibility.BuildOnly => !repairing,
        HintVisibility.GridOnly => !repairing && gridEnabled,
        HintVisibility.SelectionOnly => MultiCopy.HasSelection,
        HintVisibility.CopyOnly => GhostGroup.Active,
        HintVisibility.UndoOnly => History.UndoHistory.CanUndo,
        HintVisibility.RedoOnly => History.UndoHistory.CanRedo,
        _ => true,
      };
      // Alpha rather than SetActive keeps hidden hints in the layout, so rows never reflow and the
      // equalised key columns stay lined up.
      hint.Group.alpha = visible ? 1f : 0f;

      // Swap in the selection label while the hovered piece would move the selection
      bool showingSelectionLabel = hint.SelectionLabel != null && hasSelection;
      // The text is localized again only when the label actually flips, not every frame.
      if (showingSelectionLabel != hint.ShowingSelectionLabel)
      {
        hint.ShowingSelectionLabel = showingSelectionLabel;
        hint.LabelText.text = Localization.instance.Localize(showingSelectionLabel ? hint.SelectionLabel : hint.Label);
      }
    }

    if (!_container.activeSelf)
    {
      _container.SetActive(true);
      // Layout is not rebuilt while the container is inactive, so it is rebuilt on the first frame
      // it shows again.
      _layoutDirty = true;
    }
    if (_layoutDirty)
    {
      foreach (RectTransform stack in _stacks) LayoutRebuilder.ForceRebuildLayoutImmediate(stack);
      _layoutDirty = false;
    }
    // Runs every frame so the stacks follow the vanilla anchors wherever they end up.
    AlignStacks();
  }

  // Overrides the vanilla build menu key hint with "Abort" while moving a piece, as the key is also used to abort
  private static void UpdateAbortHint(KeyHints keyHints)
  {
    // The label is looked up lazily and once per build, and any saved text belongs to the old
    // label, so it is dropped.
    if (_buildMenuLabel == null && keyHints.m_buildHints != null)
    {
      Transform qItem = keyHints.m_buildHints.transform.Find("Keyboard/BuildMenu/Text");
      _buildMenuLabel = qItem != null ? qItem.GetComponent<TextMeshProUGUI>() : null;
      _buildMenuText = null;
    }
    if (_buildMenuLabel == null) return;

    if (PieceMover.Moving)
    {
      // The vanilla text is saved only on the first frame of a move, so later frames don't save
      // "Abort" over it.
      if (_buildMenuText == null) _buildMenuText = _buildMenuLabel.text;
      _buildMenuLabel.text = Localization.instance.Localize("$betterhammer_hint_abort");
    }
    else if (_buildMenuText != null)
    {
      _buildMenuLabel.text = _buildMenuText;
      // Clearing the saved text makes the restore happen once, after which the vanilla hints own
      // the label again.
      _buildMenuText = null;
    }
  }

  private static void AlignStacks()
  {
    Vector3[] corners = new Vector3[4];

    // Right stack, lifted above the rotate key hint
    _rotateAnchor.GetWorldCorners(corners); // Bottom left, top left, top right, bottom right
    float topY = corners[2].y; // The rotate key hint's top, everything else lifts off this
    float planeZ = corners[2].z;
    // Right edge of the drawn part of the scroll icon
    Rect iconRect = _rotateIcon.rect;
    // With preserveAspect the sprite is drawn at the narrower of the rect width and the height
    // times the aspect, e.g. a 40 x 32 rect at aspect 0.6 draws min(40, 19.2) = 19.2 wide.
    float depictionWidth = Mathf.Min(iconRect.width, iconRect.height * SpriteAspect(_rotateIconImage));
    Vector3 iconCenter = _rotateIcon.TransformPoint(iconRect.center);
    // Half the drawn width, converted to world units by the icon's scale.
    float iconEdgeX = iconCenter.x + depictionWidth / 2f * _rotateIcon.lossyScale.x;

    RectTransform rightStack = _stacks[(int)Side.Right];
    // The Right pivot is its bottom right corner, so this puts that corner at the icon edge,
    // lifted by RightStackLift in world units.
    rightStack.position = new Vector3(iconEdgeX, topY + RightStackLift * rightStack.lossyScale.y, planeZ);
    if (_rightScrollIcon != null)
    {
      // Line the stack's scroll icon centre up with the vanilla scroll icon's centre
      float offset = iconCenter.x - _rightScrollIcon.TransformPoint(_rightScrollIcon.rect.center).x;
      rightStack.position += new Vector3(offset, 0f, 0f);
      // Moving iconEdgeX along keeps the snap fallback position in step with the shifted stack.
      iconEdgeX += offset;
    }

    // On the vanilla snap key hint, or above the right stack if it's not there
    RectTransform snapStack = _stacks[(int)Side.Snap];
    if (_snapAnchor != null)
    {
      _snapAnchor.GetWorldCorners(corners);
      // Only x comes from the snap hint; y stays on the rotate hint's top.
      snapStack.position = new Vector3(corners[2].x, topY, planeZ); // Top right
    }
    else
    {
      // Lifts the snap stack a full right stack height plus one font size above the rotate hint.
      float spacing = (rightStack.rect.height + LabelFontSize) * rightStack.lossyScale.y;
      snapStack.position = new Vector3(iconEdgeX, topY + spacing, planeZ);
    }

    // Top left corner of the screen, offset inwards
    _screen.GetWorldCorners(corners);
    Vector3 screenScale = _screen.lossyScale;
    // World y grows upwards, so the offset is subtracted; at scale 1 the stack sits 16 in and 190
    // down from the top left corner.
    _stacks[(int)Side.Left].position = new Vector3(corners[1].x + LeftStackOffset.x * screenScale.x, corners[1].y - LeftStackOffset.y * screenScale.y, planeZ); // Top left
  }

  // Vanilla key hint items, copied from the build hints' copy key hint to show text and + icons
  private static bool Create(KeyHints keyHints)
  {
    Transform keyboard = keyHints.m_buildHints.transform.Find("Keyboard");
    Transform copy = keyboard != null ? keyboard.Find("Copy") : null;
    Transform rotate = keyboard != null ? keyboard.Find("rotate") : null;
    Transform labelTemplate = copy != null ? copy.Find("Text") : null;
    Transform plusTemplate = copy != null ? copy.Find("Text (1)") : null;
    Transform backgroundTemplate = copy != null ? copy.Find("key_bkg") : null;
    Transform scrollTemplate = rotate != null ? rotate.Find("mousew_icon") : null;
    HorizontalLayoutGroup keyboardLayout = keyboard != null ? keyboard.GetComponent<HorizontalLayoutGroup>() : null;
    // Any missing vanilla part gives up on the whole UI rather than building part of it.
    if (labelTemplate == null || plusTemplate == null || backgroundTemplate == null || scrollTemplate == null || keyboardLayout == null)
    {
      _createFailed = true;
      Debug.LogWarning("BetterHammer: vanilla build key hints layout not as expected, not adding key hints.");
      return false;
    }

    RectTransform container = new GameObject(ContainerName, typeof(RectTransform)).GetComponent<RectTransform>();
    container.SetParent(keyHints.m_buildHints.transform, false);
    // Kept in Side order, as stacks are indexed by (int)Side everywhere.
    RectTransform[] stacks =
    [
      CreateStack(container, Side.Left),
      CreateStack(container, Side.Right),
      CreateStack(container, Side.Snap),
    ];

    foreach (Hint hint in Hints)
    {
      // Cloning the vanilla copy item carries over its row layout and style.
      GameObject item = Object.Instantiate(copy.gameObject, stacks[(int)hint.Side], false);
      item.name = "BetterHammer_Hint_" + hint.Label.TrimStart('$');
      item.SetActive(true);
      // Clear out the game's "Copy" key hints icons
      for (int i = item.transform.childCount - 1; i >= 0; i--) Object.DestroyImmediate(item.transform.GetChild(i).gameObject);

      // The label is always child 0, with the keys after it.
      hint.LabelText = AddText(labelTemplate, item.transform, Localization.instance.Localize(hint.Label));
      hint.ShowingSelectionLabel = false;
      string[] keys = ExpandShortcuts(hint.Keys);
      for (int i = 0; i < keys.Length; i++)
      {
        // NoPlus adds no child and only drops the "+" before the next key, e.g. Shift, TabLeft,
        // NoPlus, TabRight shows "Shift + TabLeft TabRight".
        if (keys[i] == NoPlus) continue;

        // A "+" goes between keys, never before the first.
        if (i > 0 && keys[i - 1] != NoPlus) AddText(plusTemplate, item.transform, "+");

        if (keys[i] == ScrollIcon)
        {
          GameObject icon = Object.Instantiate(scrollTemplate.gameObject, item.transform, false);
          icon.SetActive(true);
          // Two Right hints use the scroll icon, so the last one built, zoom, is the one lined up.
          if (hint.Side == Side.Right) _rightScrollIcon = (RectTransform)icon.transform;
          // Fix the scroll icon's size to the icon height and a width from its sprite's aspect ratio, scaled up
          Image image = icon.GetComponent<Image>();
          image.preserveAspect = true;
          float spriteAspect = SpriteAspect(image);
          LayoutElement layout = icon.GetComponent<LayoutElement>() ?? icon.AddComponent<LayoutElement>();
          // For a 0.6 aspect sprite that's 32 * 0.6 * 1.8 = 34.56 wide.
          layout.minWidth = layout.preferredWidth = IconHeight * spriteAspect * IconScale;
          layout.minHeight = layout.preferredHeight = IconHeight;
          layout.flexibleWidth = layout.flexibleHeight = 0;
          icon.transform.localScale = new Vector3(IconScale, IconScale, 1f);
        }
        else
        {
          GameObject background = Object.Instantiate(backgroundTemplate.gameObject, item.transform, false);
          background.SetActive(true);
          background.GetComponentInChildren<TextMeshProUGUI>().text = KeyText(keys[i]);
        }
      }

      hint.Item = item;
      // The CanvasGroup is what Update fades to show or hide the hint.
      hint.Group = item.GetComponent<CanvasGroup>() ?? item.AddComponent<CanvasGroup>();
    }

    // Rect widths are only valid after a layout pass, and EqualiseWidths reads them.
    foreach (RectTransform stack in stacks) LayoutRebuilder.ForceRebuildLayoutImmediate(stack);
    // Equalise widths between the hints in a row of each stack, so the keys line up in a column
    EqualiseWidths(Side.Left);
    // Snap holds a single hint, so it has nothing to line up against.
    EqualiseWidths(Side.Right);

    _container = container.gameObject;
    _stacks = stacks;
    // May be null; AlignStacks then places the snap stack above the right stack.
    _snapAnchor = keyboard.Find("Snap") as RectTransform;
    _screen = (RectTransform)keyHints.GetComponentInParent<Canvas>().rootCanvas.transform;
    _rotateAnchor = (RectTransform)rotate;
    _rotateIcon = (RectTransform)scrollTemplate;
    _rotateIconImage = scrollTemplate.GetComponent<Image>();
    // Forces a layout pass on the first Update, once the container is active.
    _layoutDirty = true;
    return true;
  }

  private static RectTransform CreateStack(RectTransform parent, Side side)
  {
    RectTransform stack = new GameObject("BetterHammer_KeyHints_" + side, typeof(RectTransform)).GetComponent<RectTransform>();
    stack.SetParent(parent, false);
    // Left pivots on its top left, the others on their bottom right, matching how AlignStacks
    // positions each.
    stack.pivot = side == Side.Left ? new Vector2(0f, 1f) : new Vector2(1f, 0f);

    VerticalLayoutGroup layout = stack.gameObject.AddComponent<VerticalLayoutGroup>();
    layout.spacing = side == Side.Left ? LeftRowSpacing : RowSpacing;
    layout.childAlignment = side == Side.Left ? TextAnchor.UpperLeft : TextAnchor.LowerRight;
    // Children are sized by the layout so the minWidth set by EqualiseWidths takes effect.
    layout.childControlWidth = layout.childControlHeight = true;
    layout.childForceExpandWidth = layout.childForceExpandHeight = false;

    ContentSizeFitter fitter = stack.gameObject.AddComponent<ContentSizeFitter>();
    // The stack's rect takes its content's size, which AlignStacks reads for the snap fallback
    // height.
    fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

    return stack;
  }

  // Gives every item at the same position in the stack's hints the width of the widest, so the keys line up in a column
  private static void EqualiseWidths(Side side)
  {
    List<Transform> items = [];
    foreach (Hint hint in Hints)
    {
      if (hint.Side == side) items.Add(hint.Item.transform);
    }

    int children = int.MaxValue;
    foreach (Transform item in items) children = Mathf.Min(children, item.childCount);

    // Only positions every item has are matched, e.g. in Left the move hint has 4 children but
    // delete has 2, so only the first 2 are widened.
    for (int i = 0; i < children; i++)
    {
      float width = 0f;
      foreach (Transform item in items) width = Mathf.Max(width, ((RectTransform)item.GetChild(i)).rect.width);
      foreach (Transform item in items)
      {
        GameObject child = item.GetChild(i).gameObject;
        (child.GetComponent<LayoutElement>() ?? child.AddComponent<LayoutElement>()).minWidth = width;
      }
    }
  }

  // Vanilla key hints don't know about the undo and redo shortcut keys, so show the keys from BetterHammer's config in their place
  private static string[] ExpandShortcuts(string[] keys)
  {
    List<string> expanded = [];
    foreach (string key in keys)
    {
      if (key != UndoKey && key != RedoKey)
      {
        expanded.Add(key);
        continue;
      }

      BepInEx.Configuration.KeyboardShortcut shortcut = key == UndoKey ? History.UndoHistory.UndoKey : History.UndoHistory.RedoKey;
      // Modifiers come before the main key, matching how the other hints order keys; a shortcut
      // with no modifiers shows one key.
      foreach (KeyCode modifier in shortcut.Modifiers) expanded.Add(KeyName(modifier));
      expanded.Add(KeyName(shortcut.MainKey));
    }
    return expanded.ToArray();
  }

  // Modifier key names written the way the other key hints write them
  private static string KeyName(KeyCode key) => key switch
  {
    KeyCode.LeftControl => "Left Ctrl",
    KeyCode.RightControl => "Right Ctrl",
    KeyCode.LeftShift => "Left Shift",
    KeyCode.RightShift => "Right Shift",
    KeyCode.LeftAlt => "Left Alt",
    KeyCode.RightAlt => "Right Alt",
    _ => key.ToString(),
  };

  // Markers swapped for a key's config value, other keys are localized
  private static string KeyText(string key) => key switch
  {
    DeleteKey => CopyLibrary.DeleteKey.ToString(),
    ClearKey => MultiCopy.ClearKey.ToString(),
    _ => Localization.instance.Localize(key),
  };

  private static float SpriteAspect(Image image)
  {
    if (image.sprite == null) return 0.6f; // Fallback when there's no sprite
    // E.g. a 60 x 100 sprite gives 0.6.
    return image.sprite.rect.width / image.sprite.rect.height;
  }

  // Copies a vanilla text item, with a fixed font size and no wrapping
  private static TextMeshProUGUI AddText(Transform template, Transform parent, string text)
  {
    GameObject textItem = Object.Instantiate(template.gameObject, parent, false);
    textItem.SetActive(true);
    LayoutElement layout = textItem.GetComponent<LayoutElement>(); // Let the text size itself
    // Removed immediately, so a layout rebuild in the same frame doesn't see the template's fixed
    // size.
    if (layout != null) Object.DestroyImmediate(layout);
    TextMeshProUGUI label = textItem.GetComponent<TextMeshProUGUI>();
    label.enableAutoSizing = false; // Keep text sizes consistent across hints
    label.fontSize = LabelFontSize;
    label.textWrappingMode = TextWrappingModes.NoWrap;
    label.text = text;
    return label;
  }

  // Drops all references to vanilla objects, so the hints get built again
  public static void Reset()
  {
    _container = null;
    _stacks = null;
    _snapAnchor = null;
    _rightScrollIcon = null;
    _screen = null;
    _rotateAnchor = null;
    _rotateIcon = null;
    _rotateIconImage = null;
    _createFailed = false;
    _buildMenuLabel = null;
    _buildMenuText = null;
    foreach (Hint hint in Hints) { hint.Item = null; hint.Group = null; }
  }

  [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
  private static class KeyHints_UpdateHints_Patch
  {
    [HarmonyPostfix]
    private static void Postfix(KeyHints __instance)
    {
      // Vanilla objects get torn down and rebuilt between sessions while the static UI keeps stale references, so rebuild next time shown
      if (!ReferenceEquals(_container, null) && _container == null) Reset();
      Update(__instance, Player.m_localPlayer);
    }
  }
}

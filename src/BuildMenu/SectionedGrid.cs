/*
 * Replaces the build menu's single piece grid with a stack of collapsible sections, each a header
 * above its own grid, under a new root that becomes the scroll rect's content. Attach creates the
 * instance kept in Current. Rebuild runs from EndUpdate, Rearranged or the toolbar: it moves the
 * menu's existing buttons into sections laid out by MenuSections.Build, adds extra buttons for
 * pieces that have none, and parks filtered-out buttons in an inactive set-aside object. Refresh
 * then applies the search term and collapse state, writes each header's count and calls the menu's
 * ConfigureButtonNavigation. Drops, favorites, navigation and selection all read only the first
 * _used sections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BetterHammer.UI;

namespace BetterHammer.BuildMenu;

// Owns the whole button area. Vanilla's scroll content (one GridLayoutGroup) is hidden and this
// grid puts a column group per section underneath itself as the scroll content, so scrolling,
// the scrollbar and focus snapping stay vanilla without anything scripted.
//
// Sections are created once and reused; only their contents change between selections.
internal sealed class SectionedGrid
{
  internal const string Feature="Sectioned build menu";
  /// <summary>
  /// For returns this only when asked about the same BuildUi it was built for, so a grid left from
  /// an earlier menu instance is never handed out.
  /// </summary>
  internal static SectionedGrid Current{get;private set;}
  internal BuildUi Ui{get;}
  internal TagListHeaders TagHeaders{get;}
  /// <summary>
  /// Every section ever created; only the first _used belong to the current build, and the rest
  /// stay inactive for reuse.
  /// </summary>
  readonly List<Section> _sections=new();
  /// <summary>
  /// Buttons instantiated for pieces that have no button in Ui.m_pieceButtons. At the start of each
  /// Rebuild they move to _extraPool and are parked under _pool.
  /// </summary>
  readonly List<BuildUiPieceButton> _extras=new();
  readonly Stack<BuildUiPieceButton> _extraPool=new();
  /// <summary>
  /// Scratch list of pieces that passed the hidden and buildable filters, handed to
  /// MenuSections.Build.
  /// </summary>
  readonly List<Piece> _pieces=new();
  readonly List<Piece> _counted=new();
  /// <summary>
  /// Navigation rows across all shown sections, refilled by each ConfigureNavigation call.
  /// </summary>
  readonly List<List<Selectable>> _rows=new();

  /// <summary>
  /// Section keys collapsed while the term in _collapsedFor is typed; SearchCollapsed clears the
  /// set whenever the term changes.
  /// </summary>
  readonly HashSet<string> _searchCollapsed=new();
  string _collapsedFor="";

  static internal readonly Color TitleColor=new(1f,0.682f,0f);
  const float HeaderHeight=30f;
  const float SectionSpacing=6f;
  const float ArrowSize=12f;

  private readonly RectTransform _root;
  private readonly RectTransform _pool;
  private readonly GridLayoutGroup _template;
  private readonly TextMeshProUGUI _fontSource;
  private readonly Image _dividerSource;
  private readonly TMP_InputField _search;
  private readonly RectTransform _setAside;
  private readonly MenuToolbar _toolbar;
  /// <summary>
  /// Number of sections used by the current build; entries at or above this index are stale.
  /// </summary>
  private int _used;
  /// <summary>
  /// Nesting depth of BeginUpdate/EndUpdate pairs; Refresh does nothing while it is above zero.
  /// </summary>
  private int _updateDepth;

  private SectionedGrid(BuildUi ui)
  {
    Ui=ui;
    _pool=ui.m_pieceButtonsContainer;
    _template=_pool.GetComponent<GridLayoutGroup>();
    _fontSource=FindLabel(ui.m_showAllTagsButton);
    TagHeaders=new TagListHeaders(ui,_fontSource);
    _dividerSource=ui.m_materialSeparator!=null ? ui.m_materialSeparator.GetComponent<Image>() : null;
    // The search field is read by reflection, so _search is null when the field is absent or of
    // another type; every later use checks for that.
    _search=AccessTools.Field(typeof(BuildUi),"m_searchField")?.GetValue(ui) as TMP_InputField;
    _toolbar=new MenuToolbar(ui,_fontSource,_search,Rebuild);
    ClearButton.Add(_search);
    // Typing reruns only Refresh, not Rebuild: filtering toggles button activity inside the
    // existing sections.
    _search?.onValueChanged.AddListener(_=>Refresh());
    MenuLayout.Apply(ui);

    GameObject root=new("BetterHammer_Sections",typeof(RectTransform),typeof(VerticalLayoutGroup),typeof(ContentSizeFitter));
    _root=(RectTransform)root.transform;
    // The root sits beside the vanilla container under the same parent. It is anchored to the top
    // edge at full width, and the ContentSizeFitter sizes its height to the sections, so the
    // scroll range follows them.
    _root.SetParent(_pool.parent,false);
    _root.anchorMin=new Vector2(0,1);
    _root.anchorMax=Vector2.one;
    _root.pivot=new Vector2(0,1);
    _root.anchoredPosition=Vector2.zero;
    _root.sizeDelta=Vector2.zero;
    VerticalLayoutGroup rootLayout=root.GetComponent<VerticalLayoutGroup>();
    RectOffset pad=_template.padding;
    // The template padding is copied into a new RectOffset rather than shared; section grids get
    // zero padding, so it is applied only once.
    rootLayout.padding=new RectOffset(pad.left,pad.right,pad.top,pad.bottom);
    rootLayout.spacing=SectionSpacing;
    rootLayout.childControlWidth=true;
    rootLayout.childControlHeight=true;
    rootLayout.childForceExpandWidth=true;
    rootLayout.childForceExpandHeight=false;
    root.GetComponent<ContentSizeFitter>().verticalFit=ContentSizeFitter.FitMode.PreferredSize;

    GameObject aside=new("BetterHammer_SetAside",typeof(RectTransform));
    // The set-aside object is inactive before anything is parented to it, so buttons moved under
    // it vanish without changing their own active flag.
    aside.SetActive(false);
    _setAside=(RectTransform)aside.transform;
    _setAside.SetParent(_pool.parent,false);

    ui.m_pieceScrollRect.content=_root;
  }

  internal static SectionedGrid For(BuildUi ui)=>Current!=null && Current.Ui==ui ? Current : null;

  internal static void Attach(BuildUi ui)
  {
    // When any check fails, Current keeps its previous value; For still rejects it if it belongs
    // to another menu.
    if(!BuildMenuConfig.Sections) return;
    if(ui.m_pieceButtonsContainer==null||ui.m_pieceScrollRect==null) return;
    if(ui.m_pieceButtonsContainer.GetComponent<GridLayoutGroup>()==null) return;
    Current=new SectionedGrid(ui);
  }

  internal bool Updating=>_updateDepth>0;

  internal void BeginUpdate() { _updateDepth++; }

  internal void EndUpdate()
  {
    // Only the outermost EndUpdate rebuilds. If calls outnumber BeginUpdate, the depth goes
    // negative, is reset to zero here, and a rebuild still runs.
    if(--_updateDepth>0) return;
    _updateDepth=0;
    Rebuild();
  }

  // Vanilla UpdateAvailable, with one container per section instead of one.
  private void Rebuild()
  {
    _toolbar.Refresh();
    // Extras are returned first so the Extra calls below can pop them again.
    foreach(BuildUiPieceButton button in _extras)
    {
      button.gameObject.SetActive(false);
      button.transform.SetParent(_pool,false);
      _extraPool.Push(button);
    }
    _extras.Clear();

    _pieces.Clear();
    Dictionary<Piece,BuildUiPieceButton> pooled=new();
    // On the hidden tag of the category list, hidden pieces are kept so they can be found
    // there.
    bool hiddenTab=Ui.m_pieceLists[Ui.m_currentPieceList] is ByUsagePieceList && Ui.m_currentTagId==PieceCategories.HiddenTagId;
    bool buildableOnly=MenuState.BuildableOnly;
    foreach(BuildUiPieceButton button in Ui.m_pieceButtons)
    {
      // && binds tighter than ||: a button is set aside when its piece is hidden and this is not
      // the hidden tab, or when buildable-only is on and the player cannot build it.
      if(!hiddenTab && HiddenPieces.IsHidden(button.Piece) || buildableOnly && !Buildable(button.Piece))
      {
        button.transform.SetParent(_setAside,false);
        continue;
      }
      _pieces.Add(button.Piece);
      pooled[button.Piece]=button;
    }

    IPieceList list=Ui.m_pieceLists[Ui.m_currentPieceList];
    List<SectionSpec> specs=MenuSections.Build(list,Ui.m_currentTagId,Ui.m_currentBuildTool,_pieces,CategoriesList());
    // A single unnamed section is the classic flat grid, with no header.
    bool headers=specs.Count>1||specs.Exists(spec=>spec.KeepEmpty);
    // Section keys carry the list's type name, so equal spec keys in different lists keep separate
    // collapse states.
    string keyPrefix=list.GetType().Name+"/";

    _used=0;
    Section section=null;
    foreach(SectionSpec spec in specs)
    {
      section=Take();
      section.Key=keyPrefix+spec.Key;
      section.TitleText=spec.Title;
      section.Header.SetActive(headers);
      section.FavoriteTag=spec.FavoriteTag;
      section.KeepEmpty=spec.KeepEmpty;
      foreach(Piece piece in spec.Pieces)
      {
        BuildUiPieceButton button;
        // A button is used once. It leaves pooled when placed, so a piece listed in a second spec
        // gets a fresh Extra button there.
        if(pooled.TryGetValue(piece,out button)) pooled.Remove(piece);
        else button=Extra(piece);
        Place(section,button);
      }
    }
    // Anything absent from the table still gets a home, so nothing is ever orphaned.
    foreach(BuildUiPieceButton button in pooled.Values)
    {
      // With no specs at all, section is still null here and a section is taken just for the
      // leftovers; otherwise they join the last section.
      if(section==null) section=Take();
      Place(section,button);
    }
    // Stale sections are hidden and emptied, so they hold no buttons that are now placed
    // elsewhere.
    for(int i=_used;i<_sections.Count;i++) { _sections[i].Root.SetActive(false); _sections[i].Buttons.Clear(); }
    // Buttons in the menu's own unused pool return to the vanilla container.
    foreach(BuildUiPieceButton button in Ui.m_pieceButtonPool) button.transform.SetParent(_pool,false);
    Refresh();
  }

  private ByUsagePieceList CategoriesList()
  {
    foreach(IPieceList list in Ui.m_pieceLists) if(list is ByUsagePieceList categories) return categories;
    return null;
  }

  private static bool Buildable(Piece piece)
  {
    Player player=Player.m_localPlayer;
    // With no local player, every piece counts as buildable.
    return player==null || player.HaveRequirements(piece,Player.RequirementMode.CanBuild);
  }

  private void Place(Section section,BuildUiPieceButton button)
  {
    // PieceDrag is added once per button; reused buttons keep the one they already have.
    if(!button.TryGetComponent<PieceDrag>(out _)) button.gameObject.AddComponent<PieceDrag>().Init(button,Ui.m_pieceScrollRect);
    button.transform.SetParent(section.Grid,false);
    // Moving the button last keeps grid order equal to spec order, even for a button already under
    // this grid.
    button.transform.SetAsLastSibling();
    section.Buttons.Add(button);
  }

  private BuildUiPieceButton Extra(Piece piece)
  {
    // A pooled extra is reused before a new one is instantiated from the prefab under the vanilla
    // container.
    BuildUiPieceButton button=_extraPool.Count>0 ? _extraPool.Pop() : UnityEngine.Object.Instantiate(Ui.m_pieceButtonPrefab,_pool).GetComponent<BuildUiPieceButton>();
    button.gameObject.SetActive(true);
    button.Setup(piece,Ui);
    _extras.Add(button);
    return button;
  }

  // Vanilla UpdateSearch, applied per section. With a prefix it also covers hidden pieces,
  // since finding one is the point of typing it.
  internal void Refresh()
  {
    // Skipped during an update; the closing EndUpdate runs Rebuild, which calls Refresh once.
    if(Updating) return;
    string term=SearchTerm();
    // With a prefix, every placed button is matched, and the section title takes part. Without
    // one, only extra buttons are toggled here, and buttons from the menu's own list keep their
    // current active state.
    if(MenuSearch.HasPrefix(term))
      for(int i=0;i<_used;i++)
        foreach(BuildUiPieceButton button in _sections[i].Buttons)
          button.gameObject.SetActive(MenuSearch.Matches(button.Piece,_sections[i].TitleText,term));
    else
      foreach(BuildUiPieceButton button in _extras)
        button.gameObject.SetActive(Matches(button,term));

    for(int i=0;i<_used;i++)
    {
      Section section=_sections[i];
      int count=0;
      foreach(BuildUiPieceButton button in section.Buttons) if(button.gameObject.activeSelf) count++;
      // Sections without a visible header never collapse, so the single flat grid always shows.
      // With no term, the persisted state decides; otherwise the per-term set does.
      bool collapsed=section.Header.activeSelf && (term.Length==0 ? MenuState.IsCollapsed(section.Key) : SearchCollapsed(term).Contains(section.Key));
      // Example: a KeepEmpty section with no matches is shown while the box is empty but hidden
      // once any term is typed.
      section.Root.SetActive(count>0 || section.KeepEmpty && term.Length==0);
      section.Grid.gameObject.SetActive(!collapsed);
      // The count covers active buttons even while collapsed, as in "Walls  <alpha=#99>12", where
      // the rich-text tag dims the number.
      section.Title.text=section.TitleText+"  <alpha=#99>"+count;
      // The down-arrow sprite turns 90 degrees to point sideways when collapsed.
      section.Arrow.localEulerAngles=new Vector3(0,0,collapsed ? 90 : 0);
    }
    Ui.ConfigureButtonNavigation();
  }

  private string SearchTerm()
  {
    if(_search==null||!_search.isActiveAndEnabled) return "";
    // Spaces are removed and the term lowercased, so "Stone Wall" becomes "stonewall" before the
    // Contains checks.
    return _search.text.Replace(" ","").ToLowerInvariant();
  }

  private static bool Matches(BuildUiPieceButton button,string term)
  {
    if(term.Length==0) return true;
    foreach(string searchTerm in button.LocalizedSearchTerms) if(searchTerm.Contains(term)) return true;
    return false;
  }

  internal int? FavoriteTagOf(BuildUiPieceButton button)
  {
    // The first current section holding the button wins; null when no section holds it or that
    // section has no favorite tag.
    for(int i=0;i<_used;i++) if(_sections[i].Buttons.Contains(button)) return _sections[i].FavoriteTag;
    return null;
  }

  // The pointer position decides, as in TagListHeaders: nearly every piece surface covers the
  // whole section, so the raycast target alone cannot say which one the pointer is over.
  internal bool TryGetDrop(PointerEventData eventData,out int tag,out List<Piece> pieces,out Piece before)
  {
    // Defaults returned when no section takes the drop.
    tag=-1; pieces=null; before=null;
    GameObject hit=eventData.pointerCurrentRaycast.gameObject;
    for(int i=0;i<_used;i++)
    {
      Section section=_sections[i];
      // Only visible sections with a favorite tag accept drops, checked in display order.
      if(!section.FavoriteTag.HasValue||!section.Root.activeInHierarchy) continue;
      // The button under the pointer is the one whose transform contains the raycast hit.
      BuildUiPieceButton over=hit!=null ? section.Buttons.Find(button=>hit.transform.IsChildOf(button.transform)) : null;
      // Without such a button, the section still takes the drop if the pointer lies inside its
      // rectangle; before then stays null.
      if(over==null && !RectTransformUtility.RectangleContainsScreenPoint(section.Root.transform as RectTransform,eventData.position,eventData.pressEventCamera)) continue;
      tag=section.FavoriteTag.Value;
      pieces=section.Buttons.ConvertAll(button=>button.Piece);
      before=over!=null ? over.Piece : null;
      return true;
    }
    return false;
  }

  internal void Rearranged() { Rebuild(); ShowCounts(); }

  // Counts are only shown while the tag list is visible.
  internal void ShowCounts()
  {
    IPieceList list=Ui.m_pieceLists[Ui.m_currentPieceList];
    PieceTable table=Ui.m_currentBuildTool;
    // Counts are left unchanged when the list shows no tags, no build tool is selected or the tag
    // list is hidden.
    if(!list.ShowTags || table==null || !Ui.m_tagListContainer.gameObject.activeSelf) return;
    foreach(BuildUiTagButton button in Ui.m_tagButtons) ShowCount(button,Count(list,button.m_tagId,table));
    ShowCount(Ui.m_showAllTagsButton,Count(list,-1,table));
  }

  // Special pieces are not counted, nor hidden ones outside the hidden tag. -1 is "show all tags".
  private int Count(IPieceList list,int tagId,PieceTable table)
  {
    _counted.Clear();
    // _counted is cleared before and after use, so no pieces carry over between tags.
    list.GetAvailablePiecesWithTag(tagId,table,_counted);
    int count=0;
    foreach(Piece piece in _counted)
      if(piece!=null && !PieceCategories.IsSpecial(piece) && (tagId==PieceCategories.HiddenTagId || !HiddenPieces.IsHidden(piece))) count++;
    _counted.Clear();
    return count;
  }

  private static void ShowCount(BuildUiTagButton button,int count)
  {
    // Invariant culture keeps the digits independent of the system locale, and the alpha tag dims
    // the count.
    string line=Localization.instance.Localize(button.m_displayName)+"  <alpha=#88>"+count.ToString(CultureInfo.InvariantCulture);
    foreach(TextMeshProUGUI text in button.m_textMeshes)
    {
      text.richText=true;
      text.text=line;
    }
  }

  internal void HookTagButtons()
  {
    // Repeated calls add nothing to buttons that already have a TagDrag.
    foreach(BuildUiTagButton button in Ui.m_tagButtons) if(!button.TryGetComponent<TagDrag>(out _)) button.gameObject.AddComponent<TagDrag>().Init(Ui,button,Ui.m_tagListScrollRect);
  }

  // While a search term is set, collapsing is remembered for that term only and never persisted.
  private void Toggle(Section section)
  {
    string term=SearchTerm();
    if(term.Length>0)
    {
      HashSet<string> collapsed=SearchCollapsed(term);
      // Remove returns false when the key was absent, so one click either expands or collapses.
      if(!collapsed.Remove(section.Key)) collapsed.Add(section.Key);
    }
    else MenuState.SetCollapsed(section.Key,!MenuState.IsCollapsed(section.Key));
    Refresh();
  }

  // A new term starts with nothing collapsed, so a section is never hidden behind an empty list.
  private HashSet<string> SearchCollapsed(string term)
  {
    // Example: a section collapsed under "stone" reopens once the term becomes "stoneb", and it
    // stays open when the term goes back to "stone".
    if(term!=_collapsedFor)
    {
      _collapsedFor=term;
      _searchCollapsed.Clear();
    }
    return _searchCollapsed;
  }

  // Grid and arrow navigation use this instead of raycasting against the scroll rect, which
  // would also reach pieces in the toolbar.
  internal System.Collections.Generic.IEnumerable<BuildUiPieceButton> ShownButtons()
  {
    for(int i=0;i<_used;i++)
    {
      Section section=_sections[i];
      // Hidden sections, collapsed grids and inactive buttons are skipped, so only visible buttons
      // are yielded, in display order.
      if(!section.Root.activeSelf||!section.Grid.gameObject.activeSelf) continue;
      foreach(BuildUiPieceButton button in section.Buttons) if(button.gameObject.activeSelf) yield return button;
    }
  }

  internal GameObject FirstButton()
  {
    // Null when no section shows any button.
    foreach(BuildUiPieceButton button in ShownButtons()) return button.gameObject;
    return null;
  }

  // Pieces pooled outside the sections are updated by name, as vanilla does.
  internal void RefreshFavorite(string pieceName)
  {
    // The name compared is the piece's GameObject name.
    foreach(BuildUiPieceButton button in _extras) if(button.Piece!=null && button.Piece.gameObject.name==pieceName) button.RefreshFavorite();
  }

  // Vanilla row selection ignores the sections, so each section's grid gets rows of its own.
  internal void ConfigureNavigation(Selectable left)
  {
    // Layout is forced first so Columns reads current grid widths.
    Canvas.ForceUpdateCanvases();
    LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
    _rows.Clear();
    for(int i=0;i<_used;i++)
    {
      Section section=_sections[i];
      if(!section.Root.activeSelf||!section.Grid.gameObject.activeSelf) continue;
      int columns=Columns(section);
      // row starts null for each section, so rows never span two sections, and a section's last
      // row may be short.
      List<Selectable> row=null;
      foreach(BuildUiPieceButton button in section.Buttons)
      {
        Selectable selectable=button.gameObject.activeSelf ? button.GetComponent<Selectable>() : null;
        if(selectable==null||!selectable.IsInteractable()) continue;
        // A new row starts once the current one holds as many selectables as the grid has columns.
        if(row==null||row.Count==columns) { row=new List<Selectable>(); _rows.Add(row); }
        row.Add(selectable);
      }
    }
    for(int r=0;r<_rows.Count;r++)
    {
      List<Selectable> row=_rows[r];
      for(int c=0;c<row.Count;c++)
      {
        Navigation navigation=row[c].navigation;
        navigation.mode=Navigation.Mode.Explicit;
        // The leftmost entry of every row leads to the given left target; null entries under
        // explicit mode mean no move.
        navigation.selectOnLeft=c>0 ? row[c-1] : left;
        navigation.selectOnRight=c+1<row.Count ? row[c+1] : null;
        // Up and down cross section boundaries, since _rows runs through all sections in order.
        navigation.selectOnUp=r>0 ? At(_rows[r-1],c) : null;
        navigation.selectOnDown=r+1<_rows.Count ? At(_rows[r+1],c) : null;
        row[c].navigation=navigation;
      }
    }
  }

  private static Selectable At(List<Selectable> row,int column)
  {
    // Clamps to the last entry of a shorter row: from column 5, a row of 3 gives index 2.
    return row[Mathf.Min(column,row.Count-1)];
  }

  private static int Columns(Section section)
  {
    GridLayoutGroup layout=section.Layout;
    if(layout.constraint==GridLayoutGroup.Constraint.FixedColumnCount) return Mathf.Max(1,layout.constraintCount);
    // Vanilla always uses columns; the fallback keeps up/down sensible for other constraints.
    float width=section.Grid.rect.width-layout.padding.horizontal;
    // Example: width 400, cell 64, spacing 6 gives (400+6+0.01)/70 = 5.8, so 5 columns; adding one
    // spacing covers the missing trailing gap, and 0.01 absorbs float error on an exact fit.
    return Mathf.Max(1,Mathf.FloorToInt((width+layout.spacing.x+0.01f)/(layout.cellSize.x+layout.spacing.x)));
  }

  private Section Take()
  {
    // A new section is created only when all existing ones are in use.
    if(_used==_sections.Count) _sections.Add(CreateSection());
    Section section=_sections[_used++];
    section.Root.SetActive(true);
    // Keeps sections under the root in the order they are taken.
    section.Root.transform.SetSiblingIndex(_used-1);
    section.Buttons.Clear();
    return section;
  }

  private Section CreateSection()
  {
    Section section=new();
    section.Root=new GameObject("Section",typeof(RectTransform),typeof(VerticalLayoutGroup));
    section.Root.transform.SetParent(_root,false);
    VerticalLayoutGroup rootLayout=section.Root.GetComponent<VerticalLayoutGroup>();
    rootLayout.spacing=4;
    rootLayout.childControlWidth=true;
    rootLayout.childControlHeight=true;
    rootLayout.childForceExpandWidth=true;
    rootLayout.childForceExpandHeight=false;

    CreateHeader(section);

    GameObject grid=new("Grid",typeof(RectTransform),typeof(GridLayoutGroup));
    grid.transform.SetParent(section.Root.transform,false);
    section.Grid=(RectTransform)grid.transform;
    section.Layout=grid.GetComponent<GridLayoutGroup>();
    // Cells are the template size times the configured icon scale; the other layout values are
    // copied unchanged.
    section.Layout.cellSize=_template.cellSize*BuildMenuConfig.IconScale;
    section.Layout.spacing=_template.spacing;
    section.Layout.startCorner=_template.startCorner;
    section.Layout.startAxis=_template.startAxis;
    section.Layout.childAlignment=_template.childAlignment;
    section.Layout.constraint=_template.constraint;
    section.Layout.constraintCount=_template.constraintCount;
    section.Layout.padding=new RectOffset(0,0,0,0);
    return section;
  }

  // A button over the title line, with the live status to its right.
  private void CreateHeader(Section section)
  {
    // The transparent Image lets the header receive clicks, and navigation None keeps controller
    // navigation off headers.
    GameObject header=new("Header",typeof(RectTransform),typeof(Image),typeof(Button),typeof(LayoutElement));
    header.transform.SetParent(section.Root.transform,false);
    section.Header=header;
    LayoutElement layout=header.GetComponent<LayoutElement>();
    layout.minHeight=HeaderHeight;
    layout.preferredHeight=HeaderHeight;
    header.GetComponent<Image>().color=Color.clear;
    Button button=header.GetComponent<Button>();
    button.transition=Selectable.Transition.None;
    button.navigation=new Navigation{mode=Navigation.Mode.None};
    button.onClick.AddListener(()=>Toggle(section));

    GameObject arrow=new("Arrow",typeof(RectTransform),typeof(Image));
    section.Arrow=(RectTransform)arrow.transform;
    section.Arrow.SetParent(header.transform,false);
    section.Arrow.anchorMin=new Vector2(0,0.5f);
    section.Arrow.anchorMax=new Vector2(0,0.5f);
    section.Arrow.pivot=new Vector2(0.5f,0.5f);
    section.Arrow.sizeDelta=new Vector2(ArrowSize,ArrowSize);
    // The arrow sits 10 units from the left, clear of the title, which starts 24 units in.
    section.Arrow.anchoredPosition=new Vector2(10,1);
    Image image=arrow.GetComponent<Image>();
    image.sprite=MenuSprites.DownArrow;
    image.color=TitleColor;
    image.raycastTarget=false;

    GameObject title=new("Title",typeof(RectTransform));
    title.SetActive(false);
    RectTransform titleRect=(RectTransform)title.transform;
    titleRect.SetParent(header.transform,false);
    titleRect.anchorMin=Vector2.zero;
    titleRect.anchorMax=Vector2.one;
    titleRect.offsetMin=new Vector2(24,2);
    titleRect.offsetMax=Vector2.zero;
    section.Title=title.AddComponent<TextMeshProUGUI>();
    // Without a font source, the title keeps TextMeshPro's default font.
    if(_fontSource!=null)
    {
      section.Title.font=_fontSource.font;
      section.Title.fontSharedMaterial=_fontSource.fontSharedMaterial;
      section.Title.fontSize=_fontSource.fontSize;
    }
    title.SetActive(true);
    section.Title.color=TitleColor;
    section.Title.alignment=TextAlignmentOptions.MidlineLeft;
    section.Title.textWrappingMode=TextWrappingModes.NoWrap;
    section.Title.richText=true;
    section.Title.raycastTarget=false;

    // Vanilla's own separator under the text line, kept a step below the title.
    if(_dividerSource!=null)
    {
      GameObject divider=new("Divider",typeof(RectTransform),typeof(Image));
      RectTransform line=(RectTransform)divider.transform;
      line.SetParent(header.transform,false);
      line.anchorMin=Vector2.zero;
      line.anchorMax=new Vector2(1,0);
      line.pivot=new Vector2(0.5f,0);
      // The divider takes the vanilla separator's height and stretches along the header's bottom
      // edge.
      line.sizeDelta=new Vector2(0,_dividerSource.transform.GetComponent<RectTransform>().sizeDelta.y);
      Image lineImage=divider.GetComponent<Image>();
      lineImage.sprite=_dividerSource.sprite;
      lineImage.type=_dividerSource.type;
      lineImage.color=_dividerSource.color;
      lineImage.material=_dividerSource.material;
      lineImage.raycastTarget=false;
    }
  }

  private static TextMeshProUGUI FindLabel(BuildUiTagButton button)
  {
    if(button==null) return null;
    TextMeshProUGUI fallback=null;
    // Includes inactive labels; a direct child label is preferred, otherwise the first one found
    // in the hierarchy.
    foreach(TextMeshProUGUI label in button.GetComponentsInChildren<TextMeshProUGUI>(true))
    {
      if(label.transform.parent==button.transform) return label;
      fallback??=label;
    }
    return fallback;
  }

  // A section may be emptier than where the selection fell, so try only the first and leave
  // the fallback to the sibling searches.
  internal bool SelectFirst()
  {
    GameObject first=FirstButton();
    if(first==null) return false;
    // Returns false and changes nothing when no button is shown.
    EventSystem.current.SetSelectedGameObject(first);
    return true;
  }

  /// <summary>
  /// Holds the UI objects built once by CreateSection and the per-build data that Rebuild and Take
  /// overwrite.
  /// </summary>
  private sealed class Section
  {
    internal GameObject Root{get;set;}
    internal GameObject Header{get;set;}
    internal RectTransform Grid{get;set;}
    internal GridLayoutGroup Layout{get;set;}
    internal TextMeshProUGUI Title{get;set;}
    internal RectTransform Arrow{get;set;}
    internal string Key{get;set;}
    internal string TitleText{get;set;}
    internal int? FavoriteTag{get;set;}
    internal bool KeepEmpty{get;set;}
    internal List<BuildUiPieceButton> Buttons{get;}=new();
  }
}

/*
 * Manages the designer's selection, the theme preview and the rebuild of its view models from the
 * page layout, and commits layout edits. Load and ApplySnapshot parse the page into _document.
 * RebuildControlWrappers then rebuilds AllControls, Controls, Components and Hierarchy from it and
 * restores the selection by Id. AddControl, AddComponent and DeleteComponent each build a
 * WebLayoutEdit and pass it to Commit, which validates it, applies its After snapshot and records
 * undo. The _suppressSelectionSync flag is shared state: while a rebuild reassigns
 * SelectedControls it makes the public selection methods return early, so they cannot undo the
 * restored selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;

using Telsaren.StdLib.Web;

namespace Telsaren.Studio.ViewModels;

public sealed partial class WebPageDesignerViewModel : ObservableObject
{
   /// <summary>
   /// Marks a control selected when its Id appears in the given list and deselects every component,
   /// since control and component selection are exclusive. Items that are not on the active surface
   /// are ignored.
   /// </summary>
   public void SetSelection(IReadOnlyList<WebDesignerItemViewModel> controls)
   {
      if (_suppressSelectionSync)
      {
         return;
      }

      // Matches by Id, not by reference, so wrappers from an older rebuild still select their new
      // counterparts. Duplicate entries collapse in the set.
      var selectedIds = controls.Select(item => item.Id).ToHashSet();
      foreach (var item in Controls) { item.IsSelected = selectedIds.Contains(item.Id); }
      foreach (var item in Components) { item.IsSelected = false; }
   // Refilled by walking Controls, so SelectedControls follows surface order rather than the order
   // of the argument.
   SelectedControls.Clear();
      foreach (var item in Controls)
      {
         if (item.IsSelected) { SelectedControls.Add(item); }
      }
      NotifySelectionChanged();
   }

   /// <summary>
   /// Clears every control and selects only the component wrapper that is this exact instance. A
   /// null or unknown wrapper leaves nothing selected at all.
   /// </summary>
   public void SelectComponent(WebComponentItemViewModel timer)
   {
      if (_suppressSelectionSync)
      {
         return;
      }

      foreach (var item in Controls) { item.IsSelected = false; }
      foreach (var item in Components) { item.IsSelected = ReferenceEquals(item, timer); }
      SelectedControls.Clear();
      NotifySelectionChanged();
   }

   /// <summary>
   /// Flips only this control and leaves component selection as it is. The Contains check keeps
   /// SelectedControls free of duplicates when the flag and the list disagree.
   /// </summary>
   public void ToggleSelection(WebDesignerItemViewModel item)
   {
      if (_suppressSelectionSync)
      {
         return;
      }

      item.IsSelected = !item.IsSelected;
      if (item.IsSelected)
      {
         if (!SelectedControls.Contains(item))
         {
            SelectedControls.Add(item);
         }
      }
      else
      {
         SelectedControls.Remove(item);
      }

      NotifySelectionChanged();
   }

   public void ClearSelection()
   {
      SetSelection(Array.Empty<WebDesignerItemViewModel>());
   }

   public void SelectAll()
   {
      // Passes a copy, because SetSelection enumerates Controls itself while it holds the list.
      SetSelection(Controls.ToList());
   }

   public WebDesignerItemViewModel? FindItemByName(string name)
   {
      // Searches every surface in pre-order, so when two controls share a name ignoring case, the
      // outermost or earliest one wins.
      return AllControls.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
   }

   /// <summary>
   /// Raises every derived selection property before the event, so SelectionChanged handlers read
   /// values that are already current.
   /// </summary>
   private void NotifySelectionChanged()
   {
      OnPropertyChanged(nameof(SelectedControl));
      OnPropertyChanged(nameof(SelectedComponent));
      OnPropertyChanged(nameof(HasSelection));
      OnPropertyChanged(nameof(CanDeleteSelection));
      OnPropertyChanged(nameof(SelectedControlHasEvents));
      OnPropertyChanged(nameof(SelectedControlEvents));
      OnPropertyChanged(nameof(CanApplySelectionToAllBreakpoints));
      SelectionChanged?.Invoke();
   }

   // ---- Appearance tokens (source of truth: <Project>.WebAppearance) ----
   // The preview toggle stays a transient Studio affordance and never writes Code/layout.

   public WebThemeMode ThemeMode => _project?.Metadata.WebAppearance.ThemeMode ?? WebThemeMode.System;
   /// <summary>
   /// Accent used when no project is loaded.
   /// </summary>
   public string AccentColour => _project?.Metadata.WebAppearance.AccentColour ?? "#2563EB";

   public bool HasThemePreviewOverride => _hasThemePreviewOverride;

   /// <summary>Studio editor chrome theme (Light/Dark).</summary>
   public WebThemeMode StudioThemeMode => _studioThemeMode;

   /// <summary>
   /// Normalises the mode so that only Dark stays Dark; System or any other value becomes Light.
   /// The effective mode is captured first so that EffectiveThemeMode and ThemeTokens are only
   /// raised when the studio theme actually decides them. For example, with the project theme set
   /// to Dark the effective mode stays Dark either way.
   /// </summary>
   internal void SetStudioThemeMode(WebThemeMode mode)
   {
      var next = mode == WebThemeMode.Dark ? WebThemeMode.Dark : WebThemeMode.Light;
      if (_studioThemeMode == next)
      {
         return;
      }

      var previousEffective = EffectiveThemeMode;
      _studioThemeMode = next;
      OnPropertyChanged(nameof(StudioThemeMode));
      OnPropertyChanged(nameof(ThemePreviewLabel));
      if (previousEffective != EffectiveThemeMode)
      {
         OnPropertyChanged(nameof(EffectiveThemeMode));
         OnPropertyChanged(nameof(ThemeTokens));
      }
   }

   // Transient "Preview Light/Dark" override.
   // Enum state set directly (Auto clears it); never persisted, never assigned into
   // Project.Metadata, never recorded in the undo history, never written back to
   // Code/layout. Auto and unset both resolve via EffectiveThemeMode.
   public WebThemeMode ThemePreviewOverride
   {
      get => _themePreviewOverride;
      set
      {
         // Undefined enum values are treated as System, which clears the override. The early
         // return tests both fields, so a state where the flag and the value disagree is still
         // brought back in line.
         var normalizedValue = Enum.IsDefined(value) ? value : WebThemeMode.System;
         if (_themePreviewOverride == normalizedValue && _hasThemePreviewOverride == (normalizedValue != WebThemeMode.System))
         {
            return;
         }

         _themePreviewOverride = normalizedValue;
         _hasThemePreviewOverride = normalizedValue != WebThemeMode.System;
         OnPropertyChanged(nameof(ThemePreviewOverride));
         OnPropertyChanged(nameof(HasThemePreviewOverride));
         OnPropertyChanged(nameof(EffectiveThemeMode));
         OnPropertyChanged(nameof(ThemeTokens));
         OnPropertyChanged(nameof(ThemePreviewLabel));
      }
   }

   /// <summary>
   /// Precedence runs from the preview override, to the project theme unless it is System, to the
   /// studio theme. Example: no override, project System and studio Dark gives Dark.
   /// </summary>
   public WebThemeMode EffectiveThemeMode
      => _hasThemePreviewOverride
         ? _themePreviewOverride
         : (ThemeMode != WebThemeMode.System ? ThemeMode : _studioThemeMode);
   /// <summary>
   /// Follows the same precedence as EffectiveThemeMode, so the label names whichever source
   /// decided the mode.
   /// </summary>
   public string ThemePreviewLabel
      => _hasThemePreviewOverride
         ? $"Preview: {_themePreviewOverride}"
         : (ThemeMode != WebThemeMode.System
            ? $"Theme: {ThemeMode}"
            : $"Studio theme: {_studioThemeMode}");
   public WebThemeTokens ThemeTokens => WebThemeTokens.ForMode(EffectiveThemeMode, AccentColour);

   /// <summary>
   /// Setting System also resets _hasThemePreviewOverride through the setter.
   /// </summary>
   public void ClearThemePreviewOverride() => ThemePreviewOverride = WebThemeMode.System;

   /// <summary>Refresh chrome after Studio accent/theme changes without clearing a transient preview.</summary>
   public void RefreshAppearance()
   {
      OnPropertyChanged(nameof(ThemeMode));
      OnPropertyChanged(nameof(AccentColour));
      OnPropertyChanged(nameof(EffectiveThemeMode));
      OnPropertyChanged(nameof(ThemeTokens));
      OnPropertyChanged(nameof(ThemePreviewLabel));
   }

   /// <summary>
   /// A blank layout starts a new document, and container definitions get an empty title.
   /// Navigation definitions are read from the page rather than from the XML string. When loading
   /// changed any placements, the normalised layout is written back so the stored XML matches what
   /// is shown.
   /// </summary>
   public void Load()
   {
      var xml = _page.Layout;
      if (string.IsNullOrWhiteSpace(xml))
      {
         _document = new WebPageLayoutDocument { IsContainer = IsContainerDefinition, Title = IsContainerDefinition ? "" : _page.Name };
      }
      else
      {
         try
         {
            _document = IsNavigationDefinition
               ? WebNavigationDefinition.Read(_page)
               : WebLayoutSerializer.Deserialize(xml, _page.Name);
            if (_document.WasPlacementNormalisedOnLoad)
            {
               _page.Layout = WebLayoutSerializer.Serialize(_document);
            }
         }
         catch (WebLayoutFormatException)
         {
            // Keeps an already loaded document if one exists and builds a blank one only when
            // nothing was loaded before.
            _document ??= new WebPageLayoutDocument { IsContainer = IsContainerDefinition, Title = IsContainerDefinition ? "" : _page.Name };
         }
      }

      NotifyExtraWidePolicyChanged();
      RebuildControlWrappers();
      // A navigation definition with exactly one control opens with that control selected.
      if (IsNavigationDefinition && Controls.Count == 1)
      {
         SetSelection([Controls[0]]);
      }
   }

   public ImageAsset? FindImageAsset(string logicalName)
   {
      return string.IsNullOrWhiteSpace(logicalName)
         ? null
         : EffectiveImageAssets.FirstOrDefault(asset => asset.LogicalPath.Equals(logicalName, StringComparison.OrdinalIgnoreCase));
   }

   public event Action? ImageAssetCatalogueChanged;

   public void NotifyImageAssetCatalogueChanged()
   {
      ImageAssetCatalogueChanged?.Invoke();
   }

   /// <summary>
   /// Ids are captured before the collections are cleared so that surviving controls can be
   /// selected again. An active slot that no longer exists in the document falls back to the page
   /// surface (null).
   /// </summary>
   private void RebuildControlWrappers()
   {
      var selectedIds = SelectedControls.Select(item => item.Id).ToHashSet();
      var selectedComponentId = SelectedComponent?.Id;
      if (_document.FindSurface(_activeSurfaceSlotId) is null)
      {
         _activeSurfaceSlotId = null;
      }
      else if (_activeSurfaceSlotId is { } activeSlotId)
      {
         // A round-trip can reload display material; recover by ancestry, not label.
         foreach (var ancestor in _document.SurfacePath(activeSlotId).Skip(1))
         {
            // Walks the ancestors of the active slot, skipping its own entry. At the first tab or
            // page panel whose selected slot is not the one on this path, the active surface moves
            // to that selected slot, so an open surface behind a hidden tab gives way to the
            // visible one.
            var owner = ancestor.Owner;
            if (owner is not null &&
                (owner.Type.Equals("TabPanel", StringComparison.OrdinalIgnoreCase) ||
                 owner.Type.Equals("PagePanel", StringComparison.OrdinalIgnoreCase)) &&
                SelectedSlot(owner)?.Id != ancestor.SlotId)
            {
               _activeSurfaceSlotId = SelectedSlot(owner)?.Id;
               break;
            }
         }
      }
      // One wrapper per control, keyed by Id. The same instances are shared by AllControls,
      // Controls and Hierarchy, so a wrapper's selection and placement state appears everywhere.
      // Duplicate Ids make ToDictionary throw.
      var wrappers = _document.ControlsPreOrder()
         .Select(control => new WebDesignerItemViewModel(control, CurrentBreakpoint))
         .ToDictionary(item => item.Id);
      AllControls.Clear();
      foreach (var control in _document.ControlsPreOrder()) { AllControls.Add(wrappers[control.Id]); }
      Controls.Clear();
      // Controls holds only the direct children of the active surface, so the selection is
      // restored only for those. Selected controls on other surfaces are dropped.
      foreach (var control in ActiveSurface.Controls)
      {
         var wrapper = wrappers[control.Id];
         wrapper.IsSelected = selectedIds.Contains(control.Id);
         Controls.Add(wrapper);
      }
      Components.Clear();
      foreach (var component in _document.Components)
      {
         // Fresh component wrappers regain their selection by matching the component Id.
         Components.Add(new WebComponentItemViewModel(component) { IsSelected = component.Id == selectedComponentId });
      }
      RebuildSurfaceNavigation(wrappers);
      // Assign directly while sync is suppressed so a collection-notification
      // ordering cannot re-enter SetSelection and reset the survivor to one item.
      _suppressSelectionSync = true;
      try
      {
         SelectedControls.Clear();
         foreach (var item in Controls) { if (item.IsSelected) { SelectedControls.Add(item); } }
      }
      finally { _suppressSelectionSync = false; }
      // Raised after the suppression is lifted, so handlers can call the selection methods
      // normally.
      NotifySelectionChanged();
      OnPropertyChanged(nameof(HasClipboard));
      OnPropertyChanged(nameof(CanPaste));
      NotifyBreakpointActionStateChanged();
      NotifyDistinctLayoutStateChanged();
   }

   /// <summary>
   /// Builds a single page root with the top-level controls (recursed into) followed by the
   /// components. It reuses the wrappers, so nodes point at the same instances as Controls.
   /// </summary>
   private void RebuildSurfaceNavigation(IReadOnlyDictionary<Guid, WebDesignerItemViewModel> wrappers)
   {
      Hierarchy.Clear();
      var root = new WebDesignerHierarchyNodeViewModel(PageName, WebDesignerHierarchyNodeKind.Page);
      foreach (var control in _document.Controls)
      {
         root.Children.Add(BuildHierarchyControl(control, wrappers));
      }
      foreach (var component in Components)
      {
         root.Children.Add(new WebDesignerHierarchyNodeViewModel(
            component.Name + " (" + component.Type + ")",
            WebDesignerHierarchyNodeKind.Component,
            component: component));
      }
      Hierarchy.Add(root);
      OnPropertyChanged(nameof(ActiveSurface));
      OnPropertyChanged(nameof(ActiveSurfaceDisplayName));
      OnPropertyChanged(nameof(CanLeaveSurface));
   }

   private static WebDesignerHierarchyNodeViewModel BuildHierarchyControl(WebControlModel control, IReadOnlyDictionary<Guid, WebDesignerItemViewModel> wrappers)
   {
      // The local function captures control, so every navigation item node, however deeply nested,
      // points at the owning control's wrapper.
      WebDesignerHierarchyNodeViewModel ItemNode(WebNavigationBarItemModel item)
      {
         var node = new WebDesignerHierarchyNodeViewModel(
            item.Name + " (" + (item.IsSeparator ? "Separator" : item.Text) + ")",
            WebDesignerHierarchyNodeKind.NavigationItem,
            surfaceOwner: wrappers[control.Id],
            navigationItemId: item.Id);
         foreach (var child in item.Children) { node.Children.Add(ItemNode(child)); }
         return node;
      }
      // The indexer requires every nested control to have a wrapper. That holds because the
      // wrappers were built from ControlsPreOrder.
      var node = new WebDesignerHierarchyNodeViewModel(control.Name + " (" + control.DeclaredType + ")", WebDesignerHierarchyNodeKind.Control, wrappers[control.Id]);
      foreach (var item in control.NavigationItems) { node.Children.Add(ItemNode(item)); }
      foreach (var slot in control.Slots)
      {
         // Transparent GroupBox: its children appear directly under the control.
         if (control.Type.Equals("GroupBox", StringComparison.OrdinalIgnoreCase))
         {
            foreach (var child in slot.Controls) { node.Children.Add(BuildHierarchyControl(child, wrappers)); }
            continue;
         }
         var slotNode = new WebDesignerHierarchyNodeViewModel(
            slot.Caption.Length == 0 ? slot.Name : slot.Caption + " (" + slot.Name + ")",
            WebDesignerHierarchyNodeKind.Slot,
            slotId: slot.Id,
            surfaceOwner: wrappers[control.Id]);
         foreach (var child in slot.Controls) { slotNode.Children.Add(BuildHierarchyControl(child, wrappers)); }
         node.Children.Add(slotNode);
      }
      return node;
   }

   /// <summary>
   /// Re-points each wrapper at the current breakpoint so the placement it shows comes from that
   /// bucket.
   /// </summary>
   private void RefreshAllPlacements()
   {
      foreach (var item in AllControls) { item.SetBreakpoint(CurrentBreakpoint); }
      OnPropertyChanged(nameof(SelectedControl));
      LayoutChanged?.Invoke();
   }

   /// <summary>
   /// Returns false for a null edit, or when validation throws ArgumentException. In both cases the
   /// page and the undo history are untouched. Sources come from the resolver delegate, then from
   /// the project, then an empty array. No undo entry is pushed during undo or redo, so replaying
   /// history does not add to it.
   /// </summary>
   private bool Commit(WebLayoutEdit? edit, IReadOnlyCollection<Guid>? selectIds = null)
   {
      if (edit is null)
      {
         return false;
      }

      try
      {
         WebLayoutModelEditor.ValidateNavigationInheritedMembers(
            edit.After.PageCode,
            edit.After.LayoutXml,
            ResolveEffectiveSourceFiles?.Invoke() ?? _project?.Sources.ToArray() ?? Array.Empty<SourceFile>());
      }
      catch (ArgumentException)
      {
         return false;
      }

      ApplySnapshot(edit.After, selectIds);
      if (!_undoManager.IsUndoRedoInProgress)
      {
         _undoManager.Push(new WebDesignerUndoAction(this, edit));
      }
      return true;
   }

   /// <summary>
   /// selectIds replaces the current selection when it is given. The layout is always written, and
   /// the code only when it differs ordinally. Unlike Load, an unparseable layout replaces
   /// _document with a blank one. Only ids found among the active surface's Controls are
   /// reselected; if none match, the selection restored by the rebuild stands.
   /// </summary>
   internal void ApplySnapshot(WebLayoutSnapshot snapshot, IReadOnlyCollection<Guid>? selectIds = null)
   {
      var keepSelected = selectIds is not null
         ? new HashSet<Guid>(selectIds)
         : SelectedControls.Select(item => item.Id).ToHashSet();
      _page.Layout = snapshot.LayoutXml;
      if (!string.Equals(_page.Code, snapshot.PageCode, StringComparison.Ordinal))
      {
         _page.Code = snapshot.PageCode;
      }
      try
      {
         _document = IsNavigationDefinition
            ? WebNavigationDefinition.Read(_page)
            : WebLayoutSerializer.Deserialize(snapshot.LayoutXml, _page.Name);
      }
      catch (WebLayoutFormatException)
      {
         _document = new WebPageLayoutDocument { IsContainer = IsContainerDefinition, Title = IsContainerDefinition ? "" : _page.Name };
      }

      NotifyExtraWidePolicyChanged();
      RebuildControlWrappers();
      if (keepSelected.Count > 0)
      {
         var matches = Controls.Where(item => keepSelected.Contains(item.Id)).ToList();
         if (matches.Count > 0)
         {
            SetSelection(matches);
         }
      }
      LayoutChanged?.Invoke();
   }

   /// <summary>
   /// Navigation definitions offer no project classes. Otherwise only sources with the Application
   /// build scope are searched.
   /// </summary>
   public IReadOnlyList<WebProjectControlDefinition> ProjectControlClasses
   {
      get
      {
         if (IsNavigationDefinition)
         {
            return [];
         }
         var sources = ResolveEffectiveSourceFiles?.Invoke() ?? _project?.Sources.ToArray() ?? [];
         return WebProjectControlCatalog.Collect(sources.Where(source => source.BuildScope == SourceBuildScope.Application));
      }
   }

   /// <summary>
   /// New ContainerControl instances are those whose Id was absent before the edit. For each
   /// authored breakpoint, the height is the maximum over the definition's child placements of Row
   /// + RowSpan + 1, or 6 when it has no children. RowSpan becomes the larger of that height and
   /// the current span, clamped to the range 1 to int.MaxValue. Example: a child at Row 2 with
   /// RowSpan 3 gives 6, so a span of 4 grows to 6.
   /// </summary>
   private WebLayoutEdit SizeNewContainerInstances(WebLayoutEdit edit)
   {
      var before = WebLayoutSerializer.Deserialize(edit.Before.LayoutXml).ControlsPreOrder()
         .Select(control => control.Id).ToHashSet();
      var document = WebLayoutSerializer.Deserialize(edit.After.LayoutXml);
      foreach (var control in document.ControlsPreOrder()
         .Where(control => control.Type == "ContainerControl" && !before.Contains(control.Id)))
      {
         var definition = ContainerPreview(control.InstanceClass!);
         if (definition is null)
         {
            continue;
         }
         foreach (var layout in document.AuthoredBreakpoints)
         {
            // The Extra Wide policy exposes Wide until a Customise fork exists.
            var representative = layout == WebBreakpoint.ExtraWide && document.ExtraWideEnabled && !document.ExtraWideCustomised
               ? new[] { WebBreakpoint.ExtraWide, WebBreakpoint.Wide }
               : new[] { layout };
            // Sums in long so large rows and spans cannot overflow before the clamp.
            var height = representative.SelectMany(bucket => definition.Controls.Select(child => child.GetPlacement(bucket)))
               .Select(placement => (long)placement.Row + placement.RowSpan + 1L).DefaultIfEmpty(6L).Max();
            var placement = control.GetPlacement(layout);
            control.SetPlacement(placement with { RowSpan = (int)Math.Clamp(Math.Max(height, placement.RowSpan), 1L, int.MaxValue) });
         }
      }
      // Containers that grew can now cover their neighbours, so overlaps are resolved before the
      // layout is serialised again.
      WebLayoutCollisionResolver.NormalizeOverlaps(document);
      return edit with { After = edit.After with { LayoutXml = WebLayoutSerializer.Serialize(document) } };
   }

   public bool CanPlaceControl(string type) => ResolvePlacementType(type) is not null;

   /// <summary>
   /// ContainerControl skips the built-in lookup and so resolves only through a project class.
   /// Otherwise a built-in canonical type wins over a project class's base type, and null means
   /// neither matched. Example: a project class "Card" based on ContainerControl resolves to
   /// "ContainerControl".
   /// </summary>
   private string? ResolvePlacementType(string type)
   {
      var built = type == "ContainerControl" ? null : WebControlContracts.CanonicalType(type);
      if (built is null)
      {
         var custom = ProjectControlClasses.FirstOrDefault(item => item.ClassName.Equals(type, StringComparison.OrdinalIgnoreCase));
         if (custom is null)
         {
            return null;
         }
         built = custom.BaseControlType;
      }
      return built;
   }

   /// <summary>
   /// Navigation definitions and NavigationBar are refused here. A type that is not a built-in is
   /// passed on as the instance class name, and the canonical or base type is used for placement.
   /// </summary>
   public bool AddControl(string type)
   {
      if (IsNavigationDefinition || type == "NavigationBar")
      {
         return false;
      }
      if (!CanPlaceControl(type))
      {
         return false;
      }

      // Add a control inside the current surface (None or an open slot).
      var edit = WebLayoutModelEditor.AddControlToSurface(
         _page.Code,
         CurrentLayoutXml,
         ResolvePlacementType(type)!,
         _activeSurfaceSlotId,
         WebControlContracts.IsSupportedType(type) ? null : type);
      if (ResolvePlacementType(type) == "ContainerControl")
      {
         edit = SizeNewContainerInstances(edit);
      }
      // Applies the edit without committing it, only so that the new control ids can be found and
      // selected through Commit.
      var after = WebLayoutModelEditor.Apply(edit, false);
      var addedIds = FindAddedControlIds(edit, after);
      return Commit(edit, addedIds);
   }

   public WebComponentItemViewModel? FindComponentByName(string name)
   {
      return Components.FirstOrDefault(timer =>
         timer.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
   }

   // Kept as a convenience for existing callers; delegates to the generic
   // component member mutation so both Timer and AudioPlayer share one path.
   public bool AddTimer() => AddComponent("Timer");

   /// <summary>
   /// Only Timer and AudioPlayer are accepted, and at most 16 AudioPlayers. Names are recorded
   /// before the commit so that the new component can be found afterwards by a name not seen
   /// before. If none is found, it still returns true and nothing is selected.
   /// </summary>
   public bool AddComponent(string type)
   {
      if (IsNavigationDefinition || IsContainerDefinition)
      {
         return false;
      }

      if ((type == "Timer" || type == "AudioPlayer") is false)
      {
         return false;
      }

      // Bounded-resource admission for the runtime audio pool.
      if (type == "AudioPlayer" && Components.Count(component => component.Type == "AudioPlayer") >= 16)
      {
         return false;
      }

      var existingNames = _document.Components.Select(timer => timer.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
      var edit = WebLayoutModelEditor.AddComponent(_page.Code, CurrentLayoutXml, type);
      if (!Commit(edit))
      {
         return false;
      }

      var created = Components.FirstOrDefault(timer => !existingNames.Contains(timer.Name));
      if (created is not null)
      {
         SelectComponent(created);
      }
      return true;
   }

   public bool DeleteComponent(WebComponentItemViewModel? timer)
   {
      if (timer is null)
      {
         return false;
      }

      // The out value is discarded. A null edit makes Commit return false.
      var edit = WebLayoutModelEditor.DeleteComponent(_page.Code, CurrentLayoutXml, timer.Name, out _);
      return Commit(edit);
   }
}

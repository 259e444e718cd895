using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Avalonia;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.ViewModels;

public sealed partial class WebPageDesignerViewModel : ObservableObject
{
    private readonly SourceFile _page;
    private readonly TelsarenProject? _project;
    private readonly UndoManager _undoManager;
    // The per-page breakpoint is restored on open and persisted on change
    // (see CurrentBreakpoint's setter).
    private readonly WebDesignerStateStore? _designerStateStore;
    private WebPageLayoutDocument _document = new();
    private WebDesignerClipboardPayload _clipboard = new();
    private Guid? _activeSurfaceSlotId;
    private string _observedPageName = "";
    private WebBreakpoint _currentBreakpoint = WebBreakpoint.Medium;
    private WebThemeMode _studioThemeMode = WebThemeMode.Light;
    private WebThemeMode _themePreviewOverride;
    private bool _hasThemePreviewOverride;
    private bool _suppressSelectionSync;
    public ObservableCollection<WebDesignerHierarchyNodeViewModel> Hierarchy { get; } = [];
    private int _previewHeight = 680;
    private readonly Dictionary<WebBreakpoint, int> _previewWidths = [];
    private bool _fitPreviewToView;
    private int _previewZoom = 100;
    public ObservableCollection<WebDesignerItemViewModel> Controls { get; } = [];
    public ObservableCollection<WebDesignerItemViewModel> AllControls { get; } = [];
    public ObservableCollection<WebDesignerItemViewModel> SelectedControls { get; } = [];
    public ObservableCollection<WebComponentItemViewModel> Components { get; } = [];

    public WebPageDesignerViewModel(
        SourceFile page,
        TelsarenProject project,
        UndoManager undoManager,
        WebDesignerStateStore? designerStateStore = null)
    {
        _page = page ?? throw new ArgumentNullException(nameof(page));
        _project = project;
        _undoManager = undoManager ?? throw new ArgumentNullException(nameof(undoManager));
        _designerStateStore = designerStateStore;
        _observedPageName = _page.Name;
        _page.PropertyChanged += OnPagePropertyChanged;
        // Restore the per-page breakpoint BEFORE Load() so the initial
        // render uses the remembered breakpoint rather than the Medium default.
        if (_project != null
            && _designerStateStore?.LoadBreakpoint(_project.Id, _page.Name) is { } rememberedBreakpoint
            && Enum.IsDefined(rememberedBreakpoint))
        {
            _currentBreakpoint = rememberedBreakpoint;
        }
        Load();
    }

    private void OnPagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SourceFile.Name))
        {
            return;
        }

        // The previous name is tracked separately because the change event does not carry the old
        // value; it is updated before the equality check so a repeated notification with the same
        // name is a no-op.
        var previousPageName = _observedPageName;
        _observedPageName = _page.Name;
        if (string.Equals(previousPageName, _page.Name, StringComparison.Ordinal))
        {
            return;
        }

        // Moves the stored breakpoint entry to the new name so the remembered breakpoint follows
        // the page after a rename.
        _designerStateStore?.RenamePage(_project?.Id, previousPageName, _page.Name);
        OnPropertyChanged(nameof(PageName));
        // Only the page-root node carries the page name; other root kinds keep their own display
        // name.
        if (Hierarchy.Count > 0 && Hierarchy[0].NodeKind == WebDesignerHierarchyNodeKind.Page)
        {
            Hierarchy[0].DisplayName = PageName;
        }
    }

    public event Action? LayoutChanged;
    internal bool IsPersistingInPlaceEdit { get; private set; }
    public event Action? SelectionChanged;
    public event Action? CodeViewRequested;
    /// <summary>
    /// Fired when the user asks to view the page code. The page
    /// code view model is owned by the parent, so we just notify.
    /// </summary>
    public event Action? PageCodeViewRequested;
    public event Action? DesignerViewRequested;
    public event Action<string>? ControlCodeViewRequested;
    public event Action<string, string>? ControlEventHandlerAdded;
    public void RequestCodeView() => CodeViewRequested?.Invoke();
    public void RequestPageCodeView() => PageCodeViewRequested?.Invoke();
    public void RequestDesignerView() => DesignerViewRequested?.Invoke();
    public void RequestControlCodeView(string controlName) => ControlCodeViewRequested?.Invoke(controlName);
    /// <summary>
    /// True when the backing source is a container component definition.
    /// </summary>
    public bool IsContainerDefinition => _page.Kind == SourceKind.WebContainer;

    /// <summary>
    /// True for any designer that is not a container definition.
    /// </summary>
    public bool ShowPageChrome => !IsContainerDefinition;
    public event Action<SourceFile>? OpenDefinitionRequested;

    /// <summary>
    /// Parsed layout of the named Container definition, for the preview frame
    /// on an instance's Medium surface. Null when the name does not resolve
    /// to a definition or its Layout XML will not parse.
    /// </summary>
    public WebPageLayoutDocument? ContainerPreview(string className)
    {
        // Prefers the effective source set from the hook, then the project's own sources, then an
        // empty list, so a designer without a project resolves nothing rather than throwing.
        var sources = ResolveEffectiveSourceFiles?.Invoke()
            ?? _project?.Sources.ToArray()
            ?? [];
        var assetNames = TelsarenSolution.BuildSourceKeyMap(sources);
        // Class names are matched case-insensitively against the source key map, and only
        // container definitions qualify; with duplicate matches the first source wins.
        var definition = sources.FirstOrDefault(source =>
            source.Kind == SourceKind.WebContainer
            && string.Equals(assetNames[source], className, StringComparison.OrdinalIgnoreCase));
        var xml = definition?.Layout;
        return xml != null
            && WebLayoutSerializer.TryDeserialize(xml, out var document, out _)
                ? document
                : null;
    }

    /// <summary>
    /// Asks the owning inspector to open the named Container definition.
    /// Returns false when the class does not resolve to a definition source,
    /// so the caller can keep the drill-in in place.
    /// </summary>
    public bool OpenContainerDefinition(WebDesignerItemViewModel item)
    {
        if (item.Type != "ContainerControl")
        {
            return false;
        }
        var sources = ResolveEffectiveSourceFiles?.Invoke()
            ?? _project?.Sources.ToArray()
            ?? [];
        var assetNames = TelsarenSolution.BuildSourceKeyMap(sources);
        var definition = sources.FirstOrDefault(source =>
            source.Kind == SourceKind.WebContainer
            && string.Equals(
                assetNames[source],
                item.Model.InstanceClass,
                StringComparison.OrdinalIgnoreCase));
        if (definition is null)
        {
            return false;
        }
        OpenDefinitionRequested?.Invoke(definition);
        return true;
    }
    public SourceFile Page => _page;
    /// <summary>
    /// True when this designer edits a Nav definition.
    /// </summary>
    public bool IsNavigationDefinition => _page.Kind == SourceKind.NavigationBar;
    public TelsarenProject? Project => _project;

    /// <summary>
    /// Hook that returns the effective image assets (project + dependent
    /// profiles) for the Image control's Source picker.
    /// </summary>
    public Func<IReadOnlyList<ImageAsset>>? ResolveEffectiveImageAssets { get; set; }
    public IReadOnlyList<ImageAsset> EffectiveImageAssets =>
        ResolveEffectiveImageAssets?.Invoke() ?? _project?.ImageAssets.ToArray() ?? [];
    public string PageName => _page.Name;
    public WebPageLayoutDocument Document => _document;
    public Guid? ActiveSurfaceSlotId => _activeSurfaceSlotId;
    public WebLayoutSurface ActiveSurface => _document.FindSurface(_activeSurfaceSlotId) ?? _document.FindSurface(null)!;
    public string ActiveSurfaceDisplayName => IsContainerDefinition && ActiveSurface.Owner is null
        ? "Container"
        : ActiveSurface.DisplayName;
    /// <summary>True inside a container's slot, where LeaveSurface goes back out.</summary>
    public bool CanLeaveSurface => _document.SurfacePath(_activeSurfaceSlotId).Count > 1;
    public bool NavigateToSurface(Guid? slotId)
    {
        if (_document.FindSurface(slotId) is null)
        {
            return false;
        }
        // Owning tabs are selected even when the surface is already active, so the result reports
        // whether that tab selection changed anything.
        var selectedParents = SelectOwningTabs(slotId);
        if (_activeSurfaceSlotId == slotId)
        {
            return selectedParents;
        }
        // The wrappers are rebuilt before the notifications so bindings that react to
        // ActiveSurface see the new surface's controls.
        _activeSurfaceSlotId = slotId;
        RebuildControlWrappers();
        OnPropertyChanged(nameof(ActiveSurfaceSlotId));
        OnPropertyChanged(nameof(ActiveSurface));
        OnPropertyChanged(nameof(ActiveSurfaceDisplayName));
        OnPropertyChanged(nameof(CanLeaveSurface));
        LayoutChanged?.Invoke();
        return true;
    }
    public bool EnterSurface(WebDesignerItemViewModel? control)
    {
        var slot = control is null ? null : SelectedSlot(control.Model);
        return slot is not null && NavigateToSurface(slot.Id);
    }
    private bool SelectOwningTabs(Guid? slotId)
    {
        var edit = WebLayoutModelEditor.SelectSlotsForSurface(
            _page.Code,
            CurrentLayoutXml,
            slotId,
            out var selections,
            out _);
        // Only the innermost selection, the last entry, is offered as the preferred selection
        // after the commit.
        var preferredSelection = selections.Count == 0 ? null : new[] { selections[^1] };
        return Commit(edit, preferredSelection);
    }
    private static WebControlSlotModel? SelectedSlot(WebControlModel control)
    {
        if (control.Slots.Count == 0)
        {
            return null;
        }
        if (!IsIndexedSlotOwner(control.Type))
        {
            return control.Slots[0];
        }
        var propertyName = control.Type.Equals("TabPanel", StringComparison.OrdinalIgnoreCase)
            ? "SelectedTabIndex"
            : "SelectedPanelIndex";
        // The stored index is clamped into the slot range, so an out-of-range index picks the
        // first or last slot. For example, index 5 with three slots selects slot 2. The checked
        // cast throws if the stored value does not fit in an int.
        var selectedIndex = Math.Clamp(checked((int)control.GetInteger(propertyName)), 0, control.Slots.Count - 1);
        return control.Slots[selectedIndex];
    }
    private static bool IsIndexedSlotOwner(string typeName) =>
        typeName.Equals("TabPanel", StringComparison.OrdinalIgnoreCase)
        || typeName.Equals("PagePanel", StringComparison.OrdinalIgnoreCase);
    public bool LeaveSurface()
    {
        var path = _document.SurfacePath(_activeSurfaceSlotId);
        // path[^2] is the parent of the active surface; a path of length one is the root, which
        // cannot be left.
        return path.Count > 1 && NavigateToSurface(path[^2].SlotId);
    }
    /// <summary>
    /// Moves the selection one surface outward while leaving navigation where it
    /// is.
    /// </summary>
    public bool MoveSelectionToParentSurface()
    {
        var path = _document.SurfacePath(_activeSurfaceSlotId);
        return path.Count > 1 && MoveSelectionToSurface(path[^2].SlotId);
    }
    /// <summary>
    /// Selects a control even when it belongs to a child surface. Enter the
    /// owning surface first, then let the ordinary selection binding update the
    /// inspector and adorners.
    /// </summary>
    public bool SelectHierarchyControl(Guid controlId)
    {
        if (_document.ControlsPreOrder().FirstOrDefault(control => control.Id == controlId) is null)
        {
            return false;
        }
        var owningSurface = _document.FindContainingSurface(controlId);
        // Navigation rebuilds Controls for the owning surface, and the First lookup below depends
        // on that. It is skipped when the control is already on the active surface.
        if (_activeSurfaceSlotId != owningSurface.SlotId)
        {
            NavigateToSurface(owningSurface.SlotId);
        }
        var control = Controls.First(control => control.Id == controlId);
        SetSelection([control]);
        return true;
    }
    /// <summary>
    /// Whether Extra Wide can be selected at all. Navigation definitions never
    /// offer it; container definitions always do.
    /// </summary>
    public bool ExtraWideAvailable => !IsNavigationDefinition && (IsContainerDefinition || _document.ExtraWideEnabled);

    /// <summary>
    /// User-facing state of the Extra Wide breakpoint: before customisation
    /// it mirrors Wide; once customised it owns a distinct layout snapshot.
    /// </summary>
    public string ExtraWideState => _document.ExtraWideCustomised ? "Custom layout" : "Using Wide";
    public IReadOnlyList<WebBreakpoint> Breakpoints => ExtraWideAvailable ? WebBreakpointInfo.Known : WebBreakpointInfo.All;
    /// <summary>
    /// Container definitions use a fixed 1440 threshold instead of the document's own value.
    /// </summary>
    private int EffectiveExtraWideThreshold => IsContainerDefinition
        ? 1440
        : _document.ExtraWideThreshold;

    public WebBreakpoint CurrentBreakpoint
    {
        get => _currentBreakpoint;
        set
        {
            // Extra Wide falls back to Wide when it is unavailable, and any undefined value
            // becomes Medium. For example, setting Extra Wide on a Nav definition yields Wide.
            var normalized = value == WebBreakpoint.ExtraWide && !ExtraWideAvailable
                ? WebBreakpoint.Wide
                : Enum.IsDefined(value)
                    ? value
                    : WebBreakpoint.Medium;
            if (_currentBreakpoint == normalized)
            {
                return;
            }
            _currentBreakpoint = normalized;
            // The breakpoint is persisted before notifications so that a handler reacting to the
            // change cannot race ahead of the stored value.
            RememberBreakpoint(normalized);
            OnPropertyChanged();
            OnPropertyChanged(nameof(PreviewMinimumWidth));
            OnPropertyChanged(nameof(PreviewMaximumWidth));
            OnPropertyChanged(nameof(PreviewWidth));
            OnPropertyChanged(nameof(ColumnCount));
            OnPropertyChanged(nameof(ColumnCountLabel));
            OnPropertyChanged(nameof(BreakpointLabel));
            NotifyBreakpointActionStateChanged();
            // Placements are refreshed last, after every dependent property has been raised,
            // because they read the new column count.
            RefreshAllPlacements();
        }
    }

    /// <summary>
    /// Writes this page's last editing breakpoint to the per-user sidecar so
    /// it survives the designer re-opening later. No-op without a project or
    /// a state store.
    /// </summary>
    private void RememberBreakpoint(WebBreakpoint breakpoint)
    {
        if (_project is null || _designerStateStore is null)
        {
            return;
        }
        _designerStateStore.SaveBreakpoint(
            _project.Id,
            _page.Name,
            breakpoint,
            _project.Sources
                .Where(source => source.Kind is SourceKind.WebPage or SourceKind.WebContainer)
                .Select(source => source.Name)
                .ToList());
    }
    public int PreviewHeight
    {
        get => _previewHeight;
        // Height is held between 240 and 2160 pixels; out-of-range input is clamped rather than
        // rejected.
        set => SetProperty(ref _previewHeight, Math.Clamp(value, 240, 2160));
    }
    public int PreviewMinimumWidth => MinimumPreviewWidthFor(CurrentBreakpoint);
    public int PreviewMaximumWidth => MaximumPreviewWidthFor(CurrentBreakpoint);
    /// <summary>
    /// The ranges tile the width axis without gaps. Compact covers 1 to 599, Medium 600 to 1023,
    /// and Wide starts at 1024. Extra Wide starts at the threshold, and Wide ends one pixel below
    /// it when Extra Wide is available.
    /// </summary>
    private int MinimumPreviewWidthFor(WebBreakpoint breakpoint) => breakpoint switch
    {
        WebBreakpoint.Compact => 1,
        WebBreakpoint.Medium => 600,
        WebBreakpoint.ExtraWide => EffectiveExtraWideThreshold,
        _ => 1024
    };
    private int MaximumPreviewWidthFor(WebBreakpoint breakpoint) => breakpoint switch
    {
        WebBreakpoint.Compact => 599,
        WebBreakpoint.Medium => 1023,
        WebBreakpoint.Wide when ExtraWideAvailable => EffectiveExtraWideThreshold - 1,
        _ => 7680
    };
    public int PreviewWidth
    {
        get => PreviewWidthFor(CurrentBreakpoint);
        set
        {
            var clamped = Math.Clamp(value, PreviewMinimumWidth, PreviewMaximumWidth);
            // The comparison is against the clamped current value, so a write that only matches
            // after clamping raises no change.
            if (clamped == PreviewWidth)
            {
                return;
            }
            // Widths are remembered per breakpoint, so switching back restores the last width used
            // there.
            _previewWidths[CurrentBreakpoint] = clamped;
            OnPropertyChanged(nameof(PreviewWidth));
        }
    }
    /// <summary>
    /// The stored width is re-clamped on every read, because the Extra Wide threshold can move
    /// after a width was stored. For example, a stored Wide width of 1500 reads as 1439 once the
    /// threshold is 1440.
    /// </summary>
    public int PreviewWidthFor(WebBreakpoint breakpoint) => Math.Clamp(
        _previewWidths.GetValueOrDefault(breakpoint, breakpoint == WebBreakpoint.ExtraWide
            ? EffectiveExtraWideThreshold
            : WebBreakpointInfo.PreviewWidth(breakpoint)),
        MinimumPreviewWidthFor(breakpoint),
        MaximumPreviewWidthFor(breakpoint));
    /// <summary>
    /// Turns the Extra Wide breakpoint on or off for this page.
    /// </summary>
    public bool SetExtraWideEnabled(bool enabled)
        => !IsContainerDefinition
            && !IsNavigationDefinition
            && ChangeExtraWide(document => document.ExtraWideEnabled = enabled);
    public bool SetExtraWideThreshold(int threshold)
        => !IsContainerDefinition
            && !IsNavigationDefinition
            && WebResponsiveGrid.IsValidExtraWideThreshold(threshold)
            && ChangeExtraWide(document => document.ExtraWideThreshold = threshold);
    public bool CustomiseExtraWide()
    {
        return ExtraWideAvailable && ChangeExtraWide(document => document.CustomiseExtraWide());
    }
    public bool ResetExtraWide()
        => !IsNavigationDefinition && ChangeExtraWide(document => document.ResetExtraWide());
    private bool ChangeExtraWide(Action<WebPageLayoutDocument> change)
    {
        // The edit is built from snapshots of code and layout XML taken before and after a change
        // to a deep clone. The live document stays untouched until Commit applies the edit, and an
        // unchanged result records no undo step.
        var before = WebLayoutModelEditor.Capture(_page.Code, CurrentLayoutXml);
        var updated = _document.DeepClone();
        change(updated);
        var after = new WebLayoutSnapshot(_page.Code, WebLayoutSerializer.Serialize(updated));
        return before != after && Commit(new WebLayoutEdit(before, after), null);
    }
    public bool FitPreviewToView
    {
        get => _fitPreviewToView;
        set => SetProperty(ref _fitPreviewToView, value);
    }
    public int PreviewZoom
    {
        get => _previewZoom;
        // Zoom is a percentage held between 10 and 200.
        set => SetProperty(ref _previewZoom, Math.Clamp(value, 10, 200));
    }
    public bool SetPageWidth(WebPageWidth mode)
    {
        // Page width applies only to ordinary pages, and setting the current mode again is
        // refused, so no empty undo step is recorded.
        if (IsNavigationDefinition || IsContainerDefinition || !Enum.IsDefined(mode) || _document.PageWidth == mode)
        {
            return false;
        }
        var before = WebLayoutModelEditor.Capture(_page.Code, CurrentLayoutXml);
        var updated = _document.DeepClone();
        updated.PageWidth = mode;
        return Commit(new WebLayoutEdit(before, new WebLayoutSnapshot(_page.Code, WebLayoutSerializer.Serialize(updated))), null);
    }
    public int ColumnCount => WebBreakpointInfo.ColumnCount(CurrentBreakpoint);
    public string ColumnCountLabel => $"{ColumnCount} columns";
    public string BreakpointLabel => BreakpointDisplayName(CurrentBreakpoint);
    /// <summary>
    /// Locked placements are not copied, so a layout with only locked controls has nothing to
    /// offer.
    /// </summary>
    public bool CanCopyCurrentLayoutToExtraWide
        => ExtraWideAvailable
            && CurrentBreakpoint != WebBreakpoint.ExtraWide
            && Controls.Any(c => !c.IsLocked);
    public bool CanCopyCurrentLayoutToCompact
        => Controls.Any(c => !c.IsLocked)
            && CurrentBreakpoint != WebBreakpoint.Compact;
    public bool CanCopyCurrentLayoutToMedium
        => Controls.Any(c => !c.IsLocked)
            && CurrentBreakpoint != WebBreakpoint.Medium;
    public bool CanCopyCurrentLayoutToWide
        => Controls.Any(c => !c.IsLocked)
            && CurrentBreakpoint != WebBreakpoint.Wide;
    /// <summary>
    /// Models canOfferApplyToAllBreakpoints: the current breakpoint's layout
    /// has at least one unlocked placement to fan out.
    /// </summary>
    public bool CanApplyCurrentLayoutToAllBreakpoints
        => Controls.Any(c => !c.IsLocked);
    /// <summary>
    /// Models canOfferSelectionApplyToAllBreakpoints: at least one selected
    /// placement is unlocked.
    /// </summary>
    public bool CanApplySelectionToAllBreakpoints
        => SelectedControls.Any(c => !c.IsLocked);
    public bool CompactLayoutIsDistinct => IsLayoutDistinct(WebBreakpoint.Compact);
    public bool MediumLayoutIsDistinct => IsLayoutDistinct(WebBreakpoint.Medium);
    public bool WideLayoutIsDistinct => IsLayoutDistinct(WebBreakpoint.Wide);
    public static string BreakpointDisplayName(WebBreakpoint breakpoint) => breakpoint switch
    {
        WebBreakpoint.Compact => "Compact",
        WebBreakpoint.Medium => "Medium",
        WebBreakpoint.Wide => "Wide",
        WebBreakpoint.ExtraWide => "Extra wide",
        _ => breakpoint.ToString()
    };
    // Everything below is derived from the observable collections this
    // designer already maintains (Controls / SelectedControls / Components).

    /// <summary>
    /// The selected placement, or null when the selection is empty or holds
    /// more than one placement.
    /// </summary>
    public WebDesignerItemViewModel? SelectedControl => SelectedControls.Count == 1 ? SelectedControls[0] : null;

    /// <summary>
    /// The selected timer, or null when no Timer is Selected.
    /// </summary>
    public WebComponentItemViewModel? SelectedComponent => Components.FirstOrDefault(timer => timer.IsSelected);

    /// <summary>
    /// Whether anything at all — one placement, several, or a Timer — is
    /// currently selected.
    /// </summary>
    public bool HasSelection => SelectedControls.Count > 0 || SelectedComponent is not null;

    /// <summary>
    /// Something is selected and this designer is not a Nav component definition.
    /// </summary>
    public bool CanDeleteSelection => HasSelection && !IsNavigationDefinition;

    /// <summary>
    /// Whether the in-designer control clipboard holds anything a Paste can
    /// fall back to.
    /// </summary>
    public bool HasClipboard => !_clipboard.IsEmpty;

    /// <summary>
    /// Whether Paste can run.
    /// </summary>
    public bool CanPaste => HasClipboard && !IsNavigationDefinition;
}

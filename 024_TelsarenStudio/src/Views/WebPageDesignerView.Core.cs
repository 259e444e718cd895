/*
 * Hosts the page designer's preview surface and keeps it in step with a WebPageDesignerViewModel.
 * When the DataContext changes, handlers move from the old view model to the new one, the studio
 * theme is pushed to the model, surface input is wired once, and a rebuild is queued. Layout,
 * image catalogue, control collection and selected property changes all go through
 * QueueSurfaceRebuild, which merges requests into one dispatcher post that runs RebuildSurface and
 * then RenderSurface. Selection changes only refresh selection visuals and the component shelf,
 * while zoom and fit changes only rescale the preview. The drag, resize, marquee and rename fields
 * hold gesture state shared across this partial class.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Telsaren.Runtime.Packaging;
using Telsaren.StdLib.Web;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    private const double WebButtonBorderThickness = 1.0;
    private const double WebButtonHorizontalPadding = 12.0;
    private const double WebButtonVerticalPadding = 8.0;
    private const double WebButtonLineHeightRatio = 1.5;
    private WebPageDesignerViewModel? _vm;
    private const double DragThreshold = 4;
    private const int TrailingSpareRowCount = 1;
    /// <summary>
    /// Content insets for each kind of container; a page panel uses zero for all three, so its
    /// content starts at its own edges.
    /// </summary>
    private const double GroupBoxHorizontalInset = 13;
    private const double GroupBoxCaptionContentTopInset = 33;
    private const double GroupBoxContentTopInset = 9;
    private const double GroupBoxBottomInset = 13;
    private const double TabPanelHorizontalInset = 13;
    private const double TabPanelContentTopInset = 58;
    private const double TabPanelBottomInset = 13;
    private const double PagePanelHorizontalInset = 0;
    private const double PagePanelContentTopInset = 0;
    private const double PagePanelBottomInset = 0;
    // Shared preview sizes for progress bars and spinners.
    internal const double WebProgressBarPreviewHeight = 20.0;
    internal const double WebSpinnerPreviewSize = 24.0;
    private const double DesignerPreviewIconSize = 40.0;
    // Slider track height and thumb diameter used by the designer preview.
    internal const double WebSliderTrackHeight = 8.0;
    internal const double WebSliderThumbSize = 20.0;
    private const double ComponentShelfItemWidth = 80;
    private const double ComponentShelfItemHeight = 56;
    private const double ComponentShelfIconSize = 24;
    /// <summary>Lowest height allowed for the editable preview viewport.</summary>
    public const double MinimumViewportHeight = 680.0;

    private Border? _nestedSurfaceDropHighlight;
    private readonly Dictionary<Guid, Border> _visuals = new();
    private readonly Dictionary<Guid, WebGridLayout> _surfaceLayouts = new();
    private readonly Dictionary<Guid, Rect> _representedSurfaceBounds = new();
    private readonly List<Border> _selectionChrome = [];
    /// <summary>
    /// Set by QueueSurfaceRebuild and cleared by RebuildSurface; while it is true, further rebuild
    /// requests are dropped because one is already posted.
    /// </summary>
    private bool _surfaceRebuildQueued;
    /// <summary>
    /// OnDataContextChanged calls WireSurface on every DataContext change, and this flag makes the
    /// wiring happen once; without it each change would add another set of handlers and every
    /// surface event would fire several times.
    /// </summary>
    private bool _keyEventsWired;
    // Re-entrancy guard for syncing theme preview buttons
    private bool _syncingThemeButtons;

    // Drag state
    private List<WebDesignerItemViewModel> _dragItems = [];
    private WebDesignerItemViewModel? _dragItem;
    private Point _dragStart;
    private int _dragStartCellRow;
    private int _dragStartCellColumn;
    private bool _dragMoved;
    private readonly List<Rectangle> _dragLandingGhosts = [];

    // Resize state
    private bool _resizing;
    private ResizeEdge _resizeEdge;
    private WebControlPlacement? _resizeStartPlacement;
    private Dictionary<Guid, WebControlPlacement> _resizeStartPlacements = new();
    private bool _showDragMeasurements;
    private bool _isTabOrderModeActive;
    private TextBlock? _dragMeasurement;

    // Marquee selection state
    private bool _isMarqueeSelecting;
    private Point _marqueeStart;
    private Border? _marqueeVisual;

    // Rename state
    private TextBox? _renameBox;
    private WebDesignerItemViewModel? _renameItem;
    private bool _syncingPreviewWidth;

    internal const string SelectionOutlineTag = "WebControlSelectionOutline";
    internal const string MarqueeSelectionTag = "WebMarqueeSelection";
    internal const string NestedSurfaceDropHighlightTag = "WebNestedSurfaceDropHighlight";
    internal const string DragLandingGhostTag = "WebDragLandingGhost";
    internal const string DragMeasurementTag = "WebDragMeasurement";
    internal const string TabOrderBadgeTag = "WebTabOrderBadge";
    internal const string LockBadgeTag = "WebLockBadge";
    /// <summary>Visual size (width and height) of one resize handle in pixels.</summary>
    internal const double ResizeHandleSize = 8.0;
    private const double SelectionThickness = 2.0;
    private const double NestedSurfaceDropHighlightThickness = 2.0;
    private const double DragLandingGhostThickness = 1.5;

    public WebPageDesignerView()
    {
        InitializeComponent();
        // The null-forgiving lookups assume each named control exists in the XAML; if a name is
        // missing, the Content assignment on the next line throws.
        var themeLightButton = this.FindControl<RadioButton>("ThemeLightButton")!;
        themeLightButton.Content = DesignerToolbarIcons.CreateSunIcon(themeLightButton);
        var themeDarkButton = this.FindControl<RadioButton>("ThemeDarkButton")!;
        themeDarkButton.Content = DesignerToolbarIcons.CreateMoonIcon(themeDarkButton);
        var measurementsButton = this.FindControl<ToggleButton>("MeasurementsButton")!;
        measurementsButton.Content = DesignerToolbarIcons.CreateRulerIcon(measurementsButton);
        var lockSelectionButton = this.FindControl<ToggleButton>("LockSelectionButton")!;
        lockSelectionButton.Content = DesignerToolbarIcons.CreateLockIcon(lockSelectionButton);
        var mouseDragLockSelectionButton = this.FindControl<ToggleButton>("MouseDragLockSelectionButton")!;
        mouseDragLockSelectionButton.Content = DesignerToolbarIcons.CreateAnchorIcon(mouseDragLockSelectionButton);
        var tabOrderButton = this.FindControl<ToggleButton>("TabOrderButton")!;
        tabOrderButton.Content = DesignerToolbarIcons.CreateTabOrderIcon(tabOrderButton);
        var resetTabOrderButton = this.FindControl<Button>("ResetTabOrderButton")!;
        resetTabOrderButton.Content = DesignerToolbarIcons.CreateResetIcon(resetTabOrderButton);
        var fillWidthButton = this.FindControl<Button>("FillWidthButton")!;
        fillWidthButton.Content = DesignerToolbarIcons.CreateFillIcon(DesignerLayoutAxis.Horizontal, fillWidthButton);
        ActualThemeVariantChanged += OnActualThemeVariantChanged;
        // Recomputing the scale on every Viewport change keeps the preview scale matched to the
        // scroller's visible area when the view is resized.
        this.FindControl<ScrollViewer>("SurfaceScroller")!.PropertyChanged += (_, e) =>
        {
            if (e.Property == ScrollViewer.ViewportProperty)
            {
                UpdatePreviewScale();
            }
        };
    }

    /// <summary>
    /// Null until a DataContext of type WebPageDesignerViewModel is assigned, and null again if the
    /// DataContext is replaced by anything else.
    /// </summary>
    public WebPageDesignerViewModel? ViewModel => _vm;

    /// <summary>
    /// Throws InvalidOperationException instead of returning null when the PreviewSurface canvas
    /// cannot be found.
    /// </summary>
    public Canvas Surface =>
        this.FindControl<Canvas>("PreviewSurface") ?? throw new InvalidOperationException("PreviewSurface is not initialised.");

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The old view model is unsubscribed before _vm is overwritten; otherwise it would keep
        // calling into this view after being replaced.
        if (_vm is not null)
        {
            _vm.LayoutChanged -= OnLayoutChanged;
            _vm.ImageAssetCatalogueChanged -= OnImageAssetCatalogueChanged;
            _vm.SelectionChanged -= OnSelectionChanged;
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
            _vm.Controls.CollectionChanged -= OnControlsCollectionChanged;
        }
        // A null DataContext or one of another type leaves _vm null, so no handlers are attached
        // and SyncStudioThemeMode returns early, but the wiring and a rebuild request still run.
        _vm = DataContext as WebPageDesignerViewModel;
        if (_vm is not null)
        {
            _vm.LayoutChanged += OnLayoutChanged;
            _vm.ImageAssetCatalogueChanged += OnImageAssetCatalogueChanged;
            _vm.SelectionChanged += OnSelectionChanged;
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            _vm.Controls.CollectionChanged += OnControlsCollectionChanged;
        }
        SyncStudioThemeMode();
        WireSurface();
        QueueSurfaceRebuild();
    }

    private void OnActualThemeVariantChanged(object? sender, EventArgs e)
    {
        SyncStudioThemeMode();
    }

    /// <summary>
    /// Only a resolved Dark variant maps to WebThemeMode.Dark; any other variant, including
    /// Default, maps to Light.
    /// </summary>
    private void SyncStudioThemeMode()
    {
        if (_vm is null)
        {
            return;
        }

        _vm.SetStudioThemeMode(
            ResolveStudioThemeVariant() == Avalonia.Styling.ThemeVariant.Dark
                ? WebThemeMode.Dark
                : WebThemeMode.Light);
    }

    private void WireSurface()
    {
        if (_keyEventsWired || Surface is null)
        {
            return;
        }

        var surface = Surface;
        surface.KeyDown += OnSurfaceKeyDown;
        surface.PointerPressed += OnSurfacePointerPressed;
        surface.PointerMoved += OnSurfacePointerMoved;
        surface.PointerReleased += OnSurfacePointerReleased;
        surface.PointerCaptureLost += OnSurfacePointerCaptureLost;
        surface.ContextRequested += OnSurfaceContextRequested;

        // Direct plus Bubble lets the surface receive drag events raised on itself and on its
        // child visuals; with handledEventsToo false, events a child has already marked handled do
        // not reach these handlers.
        surface.AddHandler(DragDrop.DragOverEvent, OnSurfaceDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        surface.AddHandler(DragDrop.DragLeaveEvent, OnSurfaceDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        surface.AddHandler(DragDrop.DropEvent, OnSurfaceDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        _keyEventsWired = true;
    }

    private void OnLayoutChanged()
    {
        QueueSurfaceRebuild();
    }

    private void OnImageAssetCatalogueChanged()
    {
        QueueSurfaceRebuild();
    }

    /// <summary>
    /// Posting at Background priority runs the update after work queued at higher priority, such as
    /// a Render-priority rebuild posted in the same turn, so the selection visuals are refreshed
    /// after that rebuild has run.
    /// </summary>
    private void OnSelectionChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            UpdateSelectionVisuals();
            UpdateComponentShelfSelection();
        }, DispatcherPriority.Background);
    }

    private void OnControlsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        QueueSurfaceRebuild();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Breakpoint and preview size changes also resync the breakpoint buttons before
        // rebuilding; property names not listed in these branches are ignored.
        if (e.PropertyName is nameof(Telsaren.Studio.ViewModels.WebPageDesignerViewModel.CurrentBreakpoint) or nameof(Telsaren.Studio.ViewModels.WebPageDesignerViewModel.PreviewHeight) or nameof(Telsaren.Studio.ViewModels.WebPageDesignerViewModel.PreviewWidth))
        {
            SyncBreakpointButtons();
            QueueSurfaceRebuild();
        }
        else if (e.PropertyName is nameof(Telsaren.Studio.ViewModels.WebPageDesignerViewModel.FitPreviewToView) or nameof(Telsaren.Studio.ViewModels.WebPageDesignerViewModel.PreviewZoom))
        {
            UpdatePreviewScale();
        }
        else if (e.PropertyName is nameof(Telsaren.Studio.ViewModels.WebPageDesignerViewModel.ThemeTokens) or nameof(Telsaren.Studio.ViewModels.WebPageDesignerViewModel.HasThemePreviewOverride))
        {
            SyncThemeButtons();
            QueueSurfaceRebuild();
        }
        else if (e.PropertyName == nameof(Telsaren.Studio.ViewModels.WebPageDesignerViewModel.PageName))
        {
            QueueSurfaceRebuild();
        }
    }

    /// <summary>
    /// Example: if LayoutChanged and Controls.CollectionChanged both fire in the same turn, the
    /// first call sets the flag and posts RebuildSurface, and the second returns at once, so only
    /// one rebuild runs.
    /// </summary>
    private void QueueSurfaceRebuild()
    {
        if (_surfaceRebuildQueued)
        {
            return;
        }

        _surfaceRebuildQueued = true;
        Dispatcher.UIThread.Post(RebuildSurface, DispatcherPriority.Render);
    }

    /// <summary>
    /// RebuildSurface sets this to null before rendering, so placements stored before a rebuild are
    /// not carried into it.
    /// </summary>
    private Dictionary<Guid, WebControlPlacement>? _fittedGesturePlacements;

    /// <summary>
    /// The flag is cleared before rendering, so a rebuild request raised during RenderSurface posts
    /// a new rebuild instead of being lost. If this public method is called directly while a
    /// rebuild is already queued, the queued call still runs later.
    /// </summary>
    public void RebuildSurface()
    {
        _surfaceRebuildQueued = false;
        _fittedGesturePlacements = null;
        RenderSurface(null);
    }
}

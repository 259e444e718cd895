/*
 * Keeps the web page designer's preview canvas in step with its view model. When the data context
 * changes, it moves its event subscriptions from the old model to the new one, pushes the current
 * studio theme into the model, attaches pointer, key and drag-drop handlers to the surface once,
 * and queues a rebuild. Layout, asset, collection and most property changes all go through
 * QueueSurfaceRebuild, which merges a burst of them into one posted RebuildSurface. Selection
 * changes only refresh the selection visuals and the component shelf. The drag, resize, marquee
 * and rename fields hold interaction state that the pointer handlers share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaColor = Avalonia.Media.Color;
using Avalonia.Threading;
using Avalonia.Styling;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;
using StackPanel = Avalonia.Controls.StackPanel;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    // Match the StdLib web renderer's button chrome.
    private const double WebButtonBorderThickness = 1d;
    private const double WebButtonHorizontalPadding = 12d;
    private const double WebButtonVerticalPadding = 8d;
    private const double WebButtonLineHeightRatio = 1.5;

    /// <summary>
    /// Tag strings that mark designer overlay elements on the surface, so each kind of overlay can
    /// be told apart from control visuals.
    /// </summary>
    internal const string SelectionOutlineTag = "WebControlSelectionOutline";
    internal const string MarqueeSelectionTag = "WebMarqueeSelection";
    internal const string NestedSurfaceDropHighlightTag = "WebNestedSurfaceDropHighlight";
    internal const string DragLandingGhostTag = "WebDragLandingGhost";
    internal const string DragMeasurementTag = "WebDragMeasurement";
    internal const string TabOrderBadgeTag = "WebTabOrderBadge";
    internal const string LockBadgeTag = "WebLockBadge";
    internal const double ResizeHandleSize = 8d;
    private const double SelectionThickness = 2d;
    private const double NestedSurfaceDropHighlightThickness = 2d;
    private const double DragLandingGhostThickness = 1.5;
    private const double DragThreshold = 4d;
    private const int TrailingSpareRowCount = 1;
    // GroupBox keeps its card border and caption above the nested surface.
    private const double GroupBoxHorizontalInset = 13d;
    private const double GroupBoxCaptionContentTopInset = 33d;
    private const double GroupBoxContentTopInset = 9d;
    private const double GroupBoxBottomInset = 13d;

    // StdLib web CSS: 13px padding and 45px tab bar for tabSet.surface.
    private const double TabPanelHorizontalInset = 13d;
    /// <summary>
    /// 58 is the 13px padding plus the 45px tab bar given in the CSS note above.
    /// </summary>
    private const double TabPanelContentTopInset = 58d;
    private const double TabPanelBottomInset = 13d;

    // StdLib web CSS: page.surface is a transparent full-width host.
    private const double PagePanelHorizontalInset = 0d;
    private const double PagePanelContentTopInset = 0d;
    private const double PagePanelBottomInset = 0d;
    internal const double WebProgressBarPreviewHeight = 20d;
    internal const double WebSpinnerPreviewSize = 24d;
    private const double DesignerPreviewIconSize = 40d;
    internal const double WebSliderTrackHeight = 8d;
    internal const double WebSliderThumbSize = 20d;
    private const double ComponentShelfItemWidth = 80d;
    private const double ComponentShelfItemHeight = 56d;
    private const double ComponentShelfIconSize = 24d;

    public const double MinimumViewportHeight = 680d;

    private WebPageDesignerViewModel? _vm;
    /// <summary>
    /// Preview border for each designer control, keyed by Guid.
    /// </summary>
    private readonly Dictionary<Guid, Border> _visuals = new();
    private readonly Dictionary<Guid, WebGridLayout> _surfaceLayouts = new();
    private readonly Dictionary<Guid, Rect> _representedSurfaceBounds = new();
    private readonly List<Border> _selectionChrome = new();

    private Border? _nestedSurfaceDropHighlight;
    /// <summary>
    /// Set between posting a rebuild and running it. While it is true, further QueueSurfaceRebuild
    /// calls return early, so another rebuild can only be queued once it is cleared.
    /// </summary>
    private bool _surfaceRebuildQueued;
    /// <summary>
    /// Guards WireSurface so the surface handlers are attached only once. Data-context changes call
    /// WireSurface every time, and attaching again would run each handler twice per event.
    /// </summary>
    private bool _keyEventsWired;
    private bool _syncingThemeButtons;

    /// <summary>
    /// Shared between the press, move and release handlers. They hold the item or items being
    /// dragged, the pointer and grid cell where the drag began, and whether the pointer has moved
    /// since.
    /// </summary>
    private WebDesignerItemViewModel? _dragItem;
    private List<WebDesignerItemViewModel> _dragItems = new();
    private Point _dragStart;
    private int _dragStartCellRow;
    private int _dragStartCellColumn;
    private bool _dragMoved;

    private bool _resizing;
    private ResizeEdge _resizeEdge;
    /// <summary>
    /// Placements captured when a resize starts, stored both for the primary item and keyed by Guid
    /// for the rest of the selection.
    /// </summary>
    private WebControlPlacement? _resizeStartPlacement;
    private Dictionary<Guid, WebControlPlacement> _resizeStartPlacements = new();
    private readonly List<Rectangle> _dragLandingGhosts = new();
    private bool _showDragMeasurements;
    private bool _isTabOrderModeActive;
    private TextBlock? _dragMeasurement;

    private bool _isMarqueeSelecting;
    private Point _marqueeStart;
    private Border? _marqueeVisual;

    private TextBox? _renameBox;
    private WebDesignerItemViewModel? _renameItem;

    private bool _syncingPreviewWidth;

    /// <summary>
    /// Each toolbar icon is set only if its named button exists after InitializeComponent.
    /// </summary>
    public WebPageDesignerView()
    {
        InitializeComponent();
        if (ThemeLightButton is { } lightButton)
            lightButton.Content = DesignerToolbarIcons.CreateSunIcon(lightButton);
        if (ThemeDarkButton is { } darkButton)
            darkButton.Content = DesignerToolbarIcons.CreateMoonIcon(darkButton);
        if (MeasurementsButton is { } measurementsButton)
            measurementsButton.Content = DesignerToolbarIcons.CreateRulerIcon(measurementsButton);
        if (LockSelectionButton is { } lockButton)
            lockButton.Content = DesignerToolbarIcons.CreateLockIcon();
        if (MouseDragLockSelectionButton is { } anchorButton)
            anchorButton.Content = DesignerToolbarIcons.CreateAnchorIcon(anchorButton);
        if (TabOrderButton is { } tabOrderButton)
            tabOrderButton.Content = DesignerToolbarIcons.CreateTabOrderIcon(tabOrderButton);
        if (ResetTabOrderButton is { } resetTabOrderButton)
            resetTabOrderButton.Content = DesignerToolbarIcons.CreateResetIcon(resetTabOrderButton);
        if (FillWidthButton is { } fillWidthButton)
            fillWidthButton.Content = DesignerToolbarIcons.CreateFillIcon(DesignerLayoutAxis.Horizontal, fillWidthButton);
        ActualThemeVariantChanged += OnActualThemeVariantChanged;
        // Recomputes the preview scale whenever the scroller's viewport size changes, so
        // fit-to-view follows window resizes.
        SurfaceScroller.PropertyChanged += (_, e) =>
        {
            if (e.Property == ScrollViewer.ViewportProperty)
                UpdatePreviewScale();
        };
    }

    public WebPageDesignerViewModel? ViewModel => _vm;
    public Canvas Surface => PreviewSurface ?? throw new InvalidOperationException("PreviewSurface is not initialised.");

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous model before replacing it. Otherwise its events would keep
        // rebuilding this view, and the subscriptions would keep the view referenced.
        if (_vm is not null)
        {
            _vm.LayoutChanged -= OnLayoutChanged;
            _vm.ImageAssetCatalogueChanged -= OnImageAssetCatalogueChanged;
            _vm.SelectionChanged -= OnSelectionChanged;
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
            _vm.Controls.CollectionChanged -= OnControlsCollectionChanged;
        }

        // A data context of any other type leaves _vm null, and the view stays detached.
        _vm = DataContext as WebPageDesignerViewModel;
        if (_vm is not null)
        {
            _vm.LayoutChanged += OnLayoutChanged;
            _vm.ImageAssetCatalogueChanged += OnImageAssetCatalogueChanged;
            _vm.SelectionChanged += OnSelectionChanged;
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            _vm.Controls.CollectionChanged += OnControlsCollectionChanged;
        }

        // Theme sync and wiring run before queuing the rebuild. The rebuild is posted, so it sees
        // the model's theme mode already set.
        SyncStudioThemeMode();
        WireSurface();
        QueueSurfaceRebuild();
    }

    private void OnActualThemeVariantChanged(object? sender, EventArgs e)
    {
        SyncStudioThemeMode();
    }

    private void SyncStudioThemeMode()
    {
        if (_vm is null)
            return;
        // Any resolved variant other than Dark is sent as Light.
        _vm.SetStudioThemeMode(ResolveStudioThemeVariant() == ThemeVariant.Dark
            ? WebThemeMode.Dark
            : WebThemeMode.Light);
    }

    private void WireSurface()
    {
        if (_keyEventsWired || Surface is null)
            return;
        var surface = Surface;
        surface.KeyDown += OnSurfaceKeyDown;
        surface.PointerPressed += OnSurfacePointerPressed;
        surface.PointerMoved += OnSurfacePointerMoved;
        surface.PointerReleased += OnSurfacePointerReleased;
        surface.PointerCaptureLost += OnSurfacePointerCaptureLost;
        surface.ContextRequested += OnSurfaceContextRequested;
        // Registered through AddHandler with Direct and Bubble, so drag events raised over child
        // visuals on the canvas still reach these handlers.
        surface.AddHandler(DragDrop.DragOverEvent, OnSurfaceDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        surface.AddHandler(DragDrop.DragLeaveEvent, OnSurfaceDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        surface.AddHandler(DragDrop.DropEvent, OnSurfaceDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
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

    private void OnSelectionChanged()
    {
        // Posted at Background priority, which runs after pending Render work such as a queued
        // RebuildSurface. The selection chrome is therefore drawn against the rebuilt visuals, not
        // stale ones.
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

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Breakpoint and preview-size changes alter the layout, so the breakpoint buttons are
        // synced and the surface is rebuilt.
        if (e.PropertyName is nameof(WebPageDesignerViewModel.CurrentBreakpoint)
            or nameof(WebPageDesignerViewModel.PreviewHeight)
            or nameof(WebPageDesignerViewModel.PreviewWidth))
        {
            SyncBreakpointButtons();
            QueueSurfaceRebuild();
        }
        else if (e.PropertyName is nameof(WebPageDesignerViewModel.FitPreviewToView)
                 or nameof(WebPageDesignerViewModel.PreviewZoom))
        {
            // Zoom and fit-to-view only change scaling, so no rebuild is needed.
            UpdatePreviewScale();
        }
        else if (e.PropertyName is nameof(WebPageDesignerViewModel.ThemeTokens)
                 or nameof(WebPageDesignerViewModel.HasThemePreviewOverride))
        {
            // Theme changes refresh the theme toggle state first, then rebuild so previews use the
            // new tokens.
            SyncThemeButtons();
            QueueSurfaceRebuild();
        }
        else if (e.PropertyName == nameof(WebPageDesignerViewModel.PageName))
        {
            QueueSurfaceRebuild();
        }
    }

    private void QueueSurfaceRebuild()
    {
        // Several notifications in the same dispatcher cycle, such as a layout change plus a
        // collection change, collapse into a single rebuild.
        if (_surfaceRebuildQueued)
            return;
        _surfaceRebuildQueued = true;
        // Render priority lets the rebuild run before Background-priority selection updates posted
        // in the same cycle.
        Dispatcher.UIThread.Post(RebuildSurface, DispatcherPriority.Render);
    }
}

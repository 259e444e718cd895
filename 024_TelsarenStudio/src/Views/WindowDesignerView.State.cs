using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Media;
using Telsaren.AppThemes;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>The window designer's shared state and resources that its other pieces read.</summary>
public partial class WindowDesignerView
{
    /// <summary>Lengths at or below this count as zero when edges and sizes are compared.</summary>
    private const double GeometryEpsilon = 0.001;

    private const double DesignerPreviewIconSize = 16;

    /// <summary>The tab whose window is being designed.</summary>
    private ItemTabViewModel? _subscribedVm;

    /// <summary>The project's application theme the preview shows, or null for the Studio's own look.</summary>
    private CompiledAppTheme? _applicationTheme;
    private Telsaren.StdLib.Desktop.DesktopThemeInstallation? _applicationThemeInstallation;

    /// <summary>Hosts the platform's toolbar preview above the window.</summary>
    private Panel? _platformToolbar;

    /// <summary>The edge or corner a resize drag moves.</summary>
    private ResizeCorner _resizeCorner;

    /// <summary>The other controls' edges and centres a drag snaps to, across and down.</summary>
    private readonly List<SnapTarget> _snapTargetsX = [];
    private readonly List<SnapTarget> _snapTargetsY = [];

    /// <summary>A designer brush from the theme resources, or the fallback when the theme has none.</summary>
    private IBrush GetBrush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is IBrush brush
            ? brush
            : fallback;

    private const double ToolbarIconButtonWidth = 26;
    private const double ToolbarIconButtonHeight = 26;
    private const double ShelfIconSize = 24;

    /// <summary>A percent column width is a share of this many parts of the available width.</summary>
    private const double MinWindowSize = 100;

    /// <summary>Keeps a child host's drop highlight clear of its bottom edge.</summary>
    private const double ChildHostDropHighlightBottomInset = 1;

    /// <summary>Marks the alignment guide lines that drags draw on the canvas.</summary>
    private const string SnapLineTag = "DesignerSnapLine";

    // Alignment guides: the pooled lines and the distance labels drawn beside them.
    private readonly List<Line> _snapLinePool = [];
    private readonly List<Control> _snapAdorners = [];

    // View-model changes queued while a batch of edits runs and replayed once by the flush.
    private readonly Dictionary<DesignerControlViewModel, HashSet<string>> _pendingControlUpdates = [];
    private readonly HashSet<string> _pendingRootUpdates = new(StringComparer.Ordinal);
    private bool _pendingDesignerTreeRefresh;
    private bool _pendingDesignerSelectionRefresh;
    private bool _flushingDesignerUpdates;
    private bool _designerVisualRefreshQueued;
    private bool _focusAfterDesignerVisualRefresh;
    private bool _isDetachedFromVisualTree;
    private EventHandler? _firstLayoutHandler;

    private Border? _windowSelectionOverlay;
    private Border? _titleBar;
    private bool _isResizingWindow;

    // Drag state beyond WindowDesignerView.ToolbarAndBounds's: the dragged control, the hosted children's
    // drag-start offsets, and the drop being committed.
    private DesignerControlViewModel? _dragControl;
    private Dictionary<DesignerControlViewModel, Point>? _dragStartHostOffsets;
    private bool _isCommittingDragPlacement;

    // Child-host visuals by control name.
    private readonly Dictionary<string, Canvas> _containerControlVisuals = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Canvas> _groupBoxVisuals = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TabControl> _tabPanelVisuals = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _tabHeaderHeights = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Canvas> _scrollBoxVisuals = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ScrollViewer> _scrollBoxScrollViewers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Vector> _scrollBoxDesignOffsets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The scroll box whose content is being edited, or null.</summary>
    private string? _activeScrollBoxName;

    /// <summary>A Studio brush from the resources of the Studio's light or dark theme.</summary>
    private IBrush GetStudioBrush(string key, IBrush fallback) =>
        this.TryFindResource(key, ResolveStudioThemeVariant(), out var resource) && resource is IBrush brush
            ? brush
            : fallback;

    /// <summary>The Studio's own light or dark variant, whatever the previewed window uses.</summary>
    private ThemeVariant ResolveStudioThemeVariant()
    {
        if (ActualThemeVariant == ThemeVariant.Light || ActualThemeVariant == ThemeVariant.Dark)
            return ActualThemeVariant;
        var application = Avalonia.Application.Current;
        if (application?.RequestedThemeVariant == ThemeVariant.Light || application?.RequestedThemeVariant == ThemeVariant.Dark)
            return application.RequestedThemeVariant;
        return application?.ActualThemeVariant == ThemeVariant.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }
}

/*
 * Arranges a three-column grid so that the primary content fills it alone, the hierarchy pane
 * fills it alone, or the two share it with the pane pinned left or right of a splitter. Configure
 * stores both views, the mode, the placement and a coerced pane width, then calls ApplyLayout,
 * which also runs on every size change. Each layout method sets _isApplyingLayout while it
 * rewrites the columns, so the width listener ignores those changes. Only width changes made
 * elsewhere to the pinned pane's column update the stored width and raise
 * HierarchyPaneWidthChanged.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Presentation shell for the designer workspace. The source/preview content remains the primary
/// workspace, while the hierarchy pane is either pinned beside it or shown focused on its own.
/// </summary>
public partial class DesignerWorkspaceView : UserControl
{
    internal const double MinimumHierarchyPaneWidth = 220;
    internal const double MaximumHierarchyPaneWidth = 600;
    /// <summary>
    /// With SplitterWidth these set the pinned threshold: a known width below 220 + 420 + 4 = 644
    /// shows the hierarchy focused instead.
    /// </summary>
    internal const double MinimumPrimaryContentWidth = 420;

    private const double SplitterWidth = 4;

    private Control? _primaryView;
    private DesignerHierarchyView? _hierarchyView;
    private WindowSourceViewMode _viewMode;
    private DesignerHierarchyPanePlacement _placement;
    /// <summary>
    /// True only inside a layout method, so column width changes made there are not taken as user
    /// resizes.
    /// </summary>
    private bool _isApplyingLayout;
    /// <summary>
    /// The preferred pane width, kept even while focused or hidden, so pinning again restores it.
    /// </summary>
    private double _desiredHierarchyPaneWidth = 300;

    public DesignerWorkspaceView()
    {
        InitializeComponent();
        // Re-running the layout on resize lets the workspace switch between focused and pinned as
        // it crosses the 644 threshold.
        SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
        // Every column is watched; the handler filters down to the pinned pane's column.
        foreach (var definition in WorkspaceGrid.ColumnDefinitions)
            definition.PropertyChanged += OnColumnDefinitionPropertyChanged;
    }

    internal event Action<double>? HierarchyPaneWidthChanged;

    internal DesignerHierarchyPresentation CurrentHierarchyPresentation { get; private set; } =
        DesignerHierarchyPresentation.Hidden;

    internal void Configure(
        Control primaryView,
        DesignerHierarchyView hierarchyView,
        WindowSourceViewMode viewMode,
        DesignerHierarchyPanePlacement placement,
        double hierarchyPaneWidth)
    {
        _primaryView = primaryView;
        _hierarchyView = hierarchyView;
        _viewMode = viewMode;
        _placement = placement;
        _desiredHierarchyPaneWidth = CoerceHierarchyPaneWidth(hierarchyPaneWidth);
        // Bounds.Width can still be 0 here; ApplyLayout treats that as unknown and pins at the
        // desired width without capping it.
        ApplyLayout(Bounds.Width);
    }

    internal void ApplyLayout(double availableWidth)
    {
        // Before Configure has run there is nothing to place.
        if (_primaryView == null || _hierarchyView == null)
            return;

        var hierarchyVisible = _viewMode != WindowSourceViewMode.Structure;
        // A width of 0, NaN or infinity counts as unknown and never forces the focused layout.
        var narrowFocusedWorkspace = hierarchyVisible &&
            double.IsFinite(availableWidth) &&
            availableWidth > 0 &&
            availableWidth < MinimumHierarchyPaneWidth + MinimumPrimaryContentWidth + SplitterWidth;

        // Structure mode always shows the hierarchy focused; other modes go focused only on a
        // narrow known width, e.g. 600 gives focused and 800 gives pinned.
        if (_viewMode == WindowSourceViewMode.Structure || narrowFocusedWorkspace)
        {
            ApplyFocusedLayout();
        }
        else if (!hierarchyVisible)
        {
            ApplyPrimaryOnlyLayout();
        }
        else
        {
            ApplyPinnedLayout(availableWidth);
        }
    }

    /// <summary>
    /// The stored width comes back either way; the result says whether the pane is actually pinned.
    /// </summary>
    internal bool TryGetPinnedHierarchyPaneWidth(out double width)
    {
        if (CurrentHierarchyPresentation is DesignerHierarchyPresentation.PinnedLeft
            or DesignerHierarchyPresentation.PinnedRight)
        {
            width = _desiredHierarchyPaneWidth;
            return true;
        }

        width = _desiredHierarchyPaneWidth;
        return false;
    }

    /// <summary>
    /// Bad input falls back to 300, e.g. NaN or -5 give 300, 150 gives 220 and 900 gives 600.
    /// </summary>
    internal static double CoerceHierarchyPaneWidth(double width)
    {
        if (!double.IsFinite(width) || width <= 0)
            return 300;
        return Math.Clamp(width, MinimumHierarchyPaneWidth, MaximumHierarchyPaneWidth);
    }

    private void ApplyPrimaryOnlyLayout()
    {
        _isApplyingLayout = true;
        try
        {
            SetColumns(
                new GridLength(1, GridUnitType.Star),
                new GridLength(0),
                new GridLength(0));

            Grid.SetColumn(PrimaryContent, 0);
            // Resetting MinWidth keeps the pinned layout's 420 minimum from sticking to a lone
            // star column.
            PrimaryContent.MinWidth = 0;
            PrimaryContent.Content = _primaryView;
            PrimaryContent.IsVisible = true;

            // Clearing Content detaches the hierarchy view so it is not held by a hidden host.
            HierarchyContent.Content = null;
            HierarchyContent.IsVisible = false;
            HierarchySplitter.IsVisible = false;
            CurrentHierarchyPresentation = DesignerHierarchyPresentation.Hidden;
            _hierarchyView!.SetPresentation(CurrentHierarchyPresentation);
        }
        finally
        {
            _isApplyingLayout = false;
        }
    }

    private void ApplyFocusedLayout()
    {
        _isApplyingLayout = true;
        try
        {
            SetColumns(
                new GridLength(1, GridUnitType.Star),
                new GridLength(0),
                new GridLength(0));

            // In the focused layout the hierarchy takes over column 0, which is the only non-zero
            // column.
            Grid.SetColumn(HierarchyContent, 0);
            PrimaryContent.MinWidth = 0;
            PrimaryContent.Content = null;
            PrimaryContent.IsVisible = false;

            HierarchyContent.Content = _hierarchyView;
            HierarchyContent.IsVisible = true;
            HierarchySplitter.IsVisible = false;
            CurrentHierarchyPresentation = DesignerHierarchyPresentation.Focused;
            _hierarchyView!.SetPresentation(CurrentHierarchyPresentation);
        }
        finally
        {
            _isApplyingLayout = false;
        }
    }

    /// <summary>
    /// The pane is capped so the primary content keeps 420 plus the splitter, e.g. 800 available
    /// gives at most 376 and 700 gives 276.
    /// </summary>
    private void ApplyPinnedLayout(double availableWidth)
    {
        var width = _desiredHierarchyPaneWidth;
        if (double.IsFinite(availableWidth) && availableWidth > 0)
        {
            var maximumPaneWidth = availableWidth -
                MinimumPrimaryContentWidth - SplitterWidth;
            width = Math.Min(width, maximumPaneWidth);
        }
        // The result is clamped to 220–600 after capping; the narrow case has already gone
        // focused, so with a known width the cap is not below 220.
        width = CoerceHierarchyPaneWidth(width);

        _isApplyingLayout = true;
        try
        {
            PrimaryContent.Content = _primaryView;
            // Primary content keeps at least 420 while it shares the grid with the pane.
            PrimaryContent.MinWidth = MinimumPrimaryContentWidth;
            PrimaryContent.IsVisible = true;
            HierarchyContent.Content = _hierarchyView;
            HierarchyContent.IsVisible = true;
            HierarchySplitter.IsVisible = true;

            // The capped width goes only to the grid; _desiredHierarchyPaneWidth stays unchanged,
            // so a wider window later restores the preference.
            if (_placement == DesignerHierarchyPanePlacement.Left)
            {
                SetColumns(
                    new GridLength(width),
                    new GridLength(SplitterWidth),
                    new GridLength(1, GridUnitType.Star));
                Grid.SetColumn(HierarchyContent, 0);
                Grid.SetColumn(HierarchySplitter, 1);
                Grid.SetColumn(PrimaryContent, 2);
                CurrentHierarchyPresentation = DesignerHierarchyPresentation.PinnedLeft;
            }
            else
            {
                SetColumns(
                    new GridLength(1, GridUnitType.Star),
                    new GridLength(SplitterWidth),
                    new GridLength(width));
                Grid.SetColumn(PrimaryContent, 0);
                Grid.SetColumn(HierarchySplitter, 1);
                Grid.SetColumn(HierarchyContent, 2);
                CurrentHierarchyPresentation = DesignerHierarchyPresentation.PinnedRight;
            }
            _hierarchyView!.SetPresentation(CurrentHierarchyPresentation);
        }
        finally
        {
            _isApplyingLayout = false;
        }
    }

    /// <summary>
    /// Outer columns with a positive absolute width get 220–600 limits, so resizing cannot push the
    /// pane outside that range; star or zero columns get no limits. The limits are set before the
    /// widths.
    /// </summary>
    private void SetColumns(GridLength first, GridLength second, GridLength third)
    {
        WorkspaceGrid.ColumnDefinitions[0].MinWidth =
            first.IsAbsolute && first.Value > 0 ? MinimumHierarchyPaneWidth : 0;
        WorkspaceGrid.ColumnDefinitions[0].MaxWidth =
            first.IsAbsolute && first.Value > 0 ? MaximumHierarchyPaneWidth : double.PositiveInfinity;
        WorkspaceGrid.ColumnDefinitions[2].MinWidth =
            third.IsAbsolute && third.Value > 0 ? MinimumHierarchyPaneWidth : 0;
        WorkspaceGrid.ColumnDefinitions[2].MaxWidth =
            third.IsAbsolute && third.Value > 0 ? MaximumHierarchyPaneWidth : double.PositiveInfinity;

        WorkspaceGrid.ColumnDefinitions[0].Width = first;
        WorkspaceGrid.ColumnDefinitions[1].Width = second;
        WorkspaceGrid.ColumnDefinitions[2].Width = third;
    }

    private void OnColumnDefinitionPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Changes made by the layout methods and properties other than Width are ignored.
        if (_isApplyingLayout || e.Property != ColumnDefinition.WidthProperty ||
            sender is not ColumnDefinition definition)
        {
            return;
        }

        // Only the column that currently holds the pinned pane counts; column 0 is ignored when
        // pinned right, and so on.
        var isHierarchyColumn =
            (CurrentHierarchyPresentation == DesignerHierarchyPresentation.PinnedLeft &&
                ReferenceEquals(definition, WorkspaceGrid.ColumnDefinitions[0])) ||
            (CurrentHierarchyPresentation == DesignerHierarchyPresentation.PinnedRight &&
                ReferenceEquals(definition, WorkspaceGrid.ColumnDefinitions[2]));
        // Star or zero widths come from layout switches, not pane resizes, so they are ignored.
        if (!isHierarchyColumn || !definition.Width.IsAbsolute || definition.Width.Value <= 0)
            return;

        // Listeners receive the clamped value, which is also stored for the next layout pass.
        _desiredHierarchyPaneWidth = CoerceHierarchyPaneWidth(definition.Width.Value);
        HierarchyPaneWidthChanged?.Invoke(_desiredHierarchyPaneWidth);
    }
}

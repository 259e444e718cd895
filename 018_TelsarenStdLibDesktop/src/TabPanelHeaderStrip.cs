/*
 * Hosts a TabControl's header items inside a scrollable strip with an overflow menu button and a
 * drag insertion marker. When the template is applied, the template's items presenter is moved
 * into a ScrollViewer, and this grid takes its place in the template's DockPanel. A template
 * change or Dispose puts the presenter back. Each layout pass of the tab control compares a
 * geometry snapshot, shows or hides the overflow button, and consumes a pending _reveal request by
 * scrolling the selected tab into view. Drag code sets Dragging to suppress reveals, and uses
 * MarkInsertion and ScrollDuringDrag while the pointer moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Telsaren.StdLib.Desktop
{
    internal sealed class TabPanelHeaderStrip : Grid, IDisposable
    {
        /// <summary>
        /// Draws one filled rectangle in the strip's own coordinates, or nothing while Area has no
        /// width or height.
        /// </summary>
        private sealed class InsertionMarker : Control
        {
            internal Rect Area { get; set; }
            internal IBrush? Brush { get; set; }

            public override void Render(DrawingContext context)
            {
                if (Area.Width > 0 && Area.Height > 0)
                    context.FillRectangle(Brush ?? Brushes.Gray, Area);
            }
        }

        /// <summary>
        /// The scrollable extent must exceed the strip's length by more than this before the
        /// overflow button appears, so a fractional rounding difference does not show it.
        /// </summary>
        private const double Tolerance = 1.0;
        private readonly TabControl _tabs;
        private readonly ScrollViewer _viewport;
        /// <summary>
        /// Not hit-test visible, so the overlay never intercepts pointer input meant for the
        /// headers beneath it.
        /// </summary>
        private readonly InsertionMarker _marker = new InsertionMarker { IsHitTestVisible = false };
        /// <summary>
        /// Only 0 or 1, enforced by the OverflowMode setter; 1 enables hidden-scrollbar scrolling
        /// and the overflow button, and 0 disables both.
        /// </summary>
        private int _overflowMode = 1;
        /// <summary>
        /// A pending request to scroll the selected tab into view, consumed by OnLayout when
        /// nothing else changed on that pass.
        /// </summary>
        private bool _reveal = true;
        /// <summary>
        /// Snapshot of the last layout; any difference re-arms _reveal so a resize or selection
        /// move keeps the selected tab visible.
        /// </summary>
        private (Size Extent, Size Viewport, Size Bounds, object? Selected, Rect SelectedBounds) _geometry;
        /// <summary>
        /// Non-null only while the presenter sits inside the viewport, so OnLayout and Reveal treat
        /// it as the flag that hosting is active.
        /// </summary>
        private ItemsPresenter? _presenter;
        private bool _disposed;

        private bool Vertical => _tabs.TabStripPlacement is Dock.Left or Dock.Right;
        internal ScrollViewer Viewport => _viewport;
        internal bool Dragging { get; set; }

        internal event Action<TabItem, NavigationMethod>? TabRequested;

        internal TabPanelHeaderStrip(TabControl tabs)
        {
            _tabs = tabs;
            tabs.Padding = new Thickness(12, 0);
            ClipToBounds = true;

            _viewport = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                BringIntoViewOnFocusChange = false,
                Focusable = false,
            };

            OverflowButton = new TabHeaderOverflowButton(MenuEntries, SelectFromMenu) { IsVisible = false };
            Children.Add(_viewport);
            Children.Add(OverflowButton);
            Children.Add(_marker);
            // Spanning both tracks lets the marker's Area cover headers in the viewport cell as
            // well as the button cell.
            SetColumnSpan(_marker, 2);
            SetRowSpan(_marker, 2);
            ConfigureAxis();

            tabs.PreparingContainer += OnPreparingContainer;
            tabs.TemplateApplied += OnTemplateApplied;
            tabs.AttachedToVisualTree += OnAttached;
            tabs.DetachedFromVisualTree += OnDetached;
            tabs.PropertyChanged += OnTabsPropertyChanged;
            // Passing true for handled events means focus that a tab item already handled still
            // scrolls that tab into view.
            tabs.AddHandler(InputElement.GotFocusEvent, OnFocus, RoutingStrategies.Bubble, true);
            // AttachedToVisualTree will not fire for an attachment that has already happened, so
            // the layout hook is added here; OnAttached removes it before adding it, which
            // prevents a double subscription.
            if (tabs.IsAttachedToVisualTree()) tabs.LayoutUpdated += OnLayout;
        }

        internal TabHeaderOverflowButton OverflowButton { get; }

        internal int OverflowMode
        {
            get => _overflowMode;
            set
            {
                // The uint cast rejects negatives and values above 1 in one comparison; for
                // example, -1 becomes 4294967295.
                if ((uint)value > 1)
                    throw new ArgumentOutOfRangeException(nameof(value));
                if (_overflowMode == value) return;
                _overflowMode = value;
                _reveal = true;
                ConfigureAxis();
            }
        }

        /// <summary>
        /// Indexes are taken over all TabItems before hidden ones are filtered out, so the fallback
        /// label keeps the tab's full position. For example, the third TabItem has no caption and
        /// is labeled "Tab 2" even when the first tab is hidden.
        /// </summary>
        private IReadOnlyList<TabHeaderMenuEntry> MenuEntries() => _tabs.Items.OfType<TabItem>()
            .Select((item, index) => new { item, index })
            .Where(entry => entry.item.IsVisible)
            .Select(entry => new TabHeaderMenuEntry(
                entry.item,
                CaptionOf(entry.item) is { } caption && !string.IsNullOrWhiteSpace(caption) ? caption : "Tab " + entry.index,
                ReferenceEquals(entry.item, _tabs.SelectedItem)))
            .ToArray();

        private static string? CaptionOf(TabItem item) => ControlMethods.GetTabHeaderCaption(item)?.Text;

        private void SelectFromMenu(object? key, NavigationMethod method)
        {
            // Ignores any key that is not a TabItem that is currently visible and still in Items.
            if (_disposed || key is not TabItem item || !item.IsVisible || !_tabs.Items.Contains(item)) return;
            // A TabRequested subscriber takes over selection entirely; without one, the item is
            // selected and focused only if it is not already selected. In both cases the strip
            // scrolls to it.
            if (TabRequested is not null) TabRequested(item, method);
            else if (!ReferenceEquals(item, _tabs.SelectedItem))
            {
                _tabs.SelectedItem = item;
                item.Focus(method);
            }
            Reveal(item);
        }

        /// <summary>
        /// The content hosts' padding is cleared, and the strip leaves any previous host before
        /// being reinserted. The presenter's DockPanel index is reused for the strip so the dock
        /// order is unchanged. If the presenter's parent is not a DockPanel, the strip stays out of
        /// the tree with an empty viewport.
        /// </summary>
        private void OnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
        {
            foreach (string name in new[] { "PART_SelectedContentHost", "PART_SelectedContentHost2" })
                if (e.NameScope.Find<ContentPresenter>(name) is { } contentHost) contentHost.Padding = default;
            _viewport.Content = null;
            if (Parent is Panel oldHost) oldHost.Children.Remove(this);
            _presenter = e.NameScope.Find<ItemsPresenter>("PART_ItemsPresenter");
            if (_presenter?.Parent is not DockPanel host) return;
            int index = host.Children.IndexOf(_presenter);
            host.Children.Remove(_presenter);
            _viewport.Content = _presenter;
            host.Children.Insert(index, this);
            ConfigureAxis();
            _reveal = true;
        }

        private void OnPreparingContainer(object? sender, ContainerPreparedEventArgs e)
        {
            // Clears IsSelected when the item is its own container at that index but
            // IndexFromContainer cannot locate it yet.
            if (e.Container is TabItem item && _tabs.Items[e.Index] is TabItem canonical &&
                ReferenceEquals(canonical, item) && _tabs.IndexFromContainer(item) < 0)
                item.ClearValue(TabItem.IsSelectedProperty);
        }

        /// <summary>
        /// Rebuilds the grid along the strip's axis, with a star track for the viewport and an auto
        /// track for the button. Horizontally, the button sits in column 1 at width 26 with
        /// automatic height; vertically, it sits in row 1 at height 26.
        /// </summary>
        private void ConfigureAxis()
        {
            DockPanel.SetDock(this, _tabs.TabStripPlacement);
            ColumnDefinitions.Clear();
            RowDefinitions.Clear();
            if (Vertical)
            {
                RowDefinitions.Add(new RowDefinition(GridLength.Star));
                RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }
            else
            {
                ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            }
            SetColumn(OverflowButton, Vertical ? 0 : 1);
            SetRow(OverflowButton, Vertical ? 1 : 0);
            OverflowButton.Width = Vertical ? double.NaN : 26;
            OverflowButton.Height = Vertical ? 26 : double.NaN;
            // Hidden allows scrolling without visible bars, whereas Disabled constrains content to
            // the viewport, so only the axis of the strip scrolls, and only in mode 1.
            _viewport.HorizontalScrollBarVisibility = _overflowMode == 1 && !Vertical
                ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
            _viewport.VerticalScrollBarVisibility = _overflowMode == 1 && Vertical
                ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
            // Mode 0 hides the button, closes its menu and resets the offset so no header stays
            // scrolled off.
            if (_overflowMode == 0)
            {
                OverflowButton.IsVisible = false;
                OverflowButton.CloseMenu(true);
                _viewport.Offset = default;
            }
            InvalidateMeasure();
        }

        private void OnTabsPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // When the template is replaced, the old template's content hosts are emptied and the
            // presenter returns to its DockPanel.
            if (e.Property == TemplatedControl.TemplateProperty)
            {
                foreach (ContentPresenter host in _tabs.GetVisualDescendants().OfType<ContentPresenter>()
                    .Where(host => ReferenceEquals(host.TemplatedParent, _tabs) &&
                        host.Name is "PART_SelectedContentHost" or "PART_SelectedContentHost2"))
                {
                    host.Content = null;
                    host.UpdateChild();
                }
                RestorePresenter();
            }
            if (e.Property == TabControl.TabStripPlacementProperty) ConfigureAxis();
            if (e.Property == SelectingItemsControl.SelectedItemProperty) _reveal = true;
        }

        /// <summary>
        /// Reverses OnTemplateApplied by putting the presenter at the strip's index. Clearing
        /// _presenter makes OnLayout and Reveal return early afterwards.
        /// </summary>
        private void RestorePresenter()
        {
            if (_presenter is null || Parent is not DockPanel host) return;
            int index = host.Children.IndexOf(this);
            _viewport.Content = null;
            host.Children.Remove(this);
            host.Children.Insert(index, _presenter);
            _presenter = null;
        }

        private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            _tabs.LayoutUpdated -= OnLayout;
            _tabs.LayoutUpdated += OnLayout;
            _reveal = true;
        }

        private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            _tabs.LayoutUpdated -= OnLayout;
            OverflowButton.CloseMenu(false);
        }

        /// <summary>
        /// Runs on every layout pass of the tab control. Overflow compares the extent with the
        /// whole strip's length. For example, an extent of 500 against a strip of 400 shows the
        /// button. On a pass that toggles the button, the reveal waits, because _reveal stays set
        /// for the next pass after the viewport resizes.
        /// </summary>
        private void OnLayout(object? sender, EventArgs e)
        {
            if (_disposed || _presenter is null) return;
            var geometry = (_viewport.Extent, _viewport.Viewport, Bounds.Size, _tabs.SelectedItem,
                _tabs.SelectedItem is TabItem item ? item.Bounds : default);
            if (_geometry != geometry)
            {
                _geometry = geometry;
                _reveal = true;
            }
            double extent = Long(_viewport.Extent);
            bool overflow = _overflowMode == 1 && extent > Long(Bounds.Size) + Tolerance;
            OverflowButton.ReconcileMenu();
            if (OverflowButton.IsVisible != overflow)
            {
                OverflowButton.IsVisible = overflow;
                if (!overflow) OverflowButton.CloseMenu(true);
            }
            else if (_reveal && !Dragging)
            {
                _reveal = false;
                if (_tabs.SelectedItem is TabItem selected) Reveal(selected);
            }
        }

        private double Long(Size size) => Vertical ? size.Height : size.Width;
        private double Offset => Vertical ? _viewport.Offset.Y : _viewport.Offset.X;
        /// <summary>
        /// For example, an extent of 800 and a viewport of 300 give 500; the value never drops
        /// below zero.
        /// </summary>
        private double Maximum => Math.Max(0, Long(_viewport.Extent) - Long(_viewport.Viewport));

        private void SetOffset(double offset)
        {
            // Clamping keeps every caller, including drag scrolling, inside 0..Maximum.
            offset = Math.Clamp(offset, 0, Maximum);
            _viewport.Offset = Vertical ? new Vector(0, offset) : new Vector(offset, 0);
        }

        private void OnFocus(object? sender, FocusChangedEventArgs e)
        {
            if (e.Source is Visual visual && visual.GetSelfAndVisualAncestors().OfType<TabItem>().FirstOrDefault() is { } item
                && _tabs.Items.Contains(item)) Reveal(item);
        }

        /// <summary>
        /// Scrolls the least distance that shows the tab. The position is taken relative to the
        /// presenter, so it is in extent coordinates regardless of the current offset. For example,
        /// with a viewport of 300, an offset of 100 and a tab at 350 of size 80, the end at 430
        /// exceeds 400, so the offset becomes 130. A tab wider than the viewport, or one starting
        /// before the offset, is aligned to its start.
        /// </summary>
        internal void Reveal(TabItem item)
        {
            if (Dragging) return;
            if (_overflowMode != 1 || !item.IsVisible || _presenter is null) return;
            Point? point = item.TranslatePoint(new Point(0, 0), _presenter);
            double viewport = Long(_viewport.Viewport);
            if (point is null || viewport <= 0) return;
            double start = Vertical ? point.Value.Y : point.Value.X;
            double size = Long(item.Bounds.Size);
            if (size > viewport || start < Offset) SetOffset(start);
            else if (start + size > Offset + viewport) SetOffset(start + size - viewport);
        }

        /// <summary>
        /// The point is in tab control coordinates. The button's rectangle is clipped to the tab
        /// control, so only a point inside its visible part opens the menu.
        /// </summary>
        internal bool TryOpenMenuAt(Point point)
        {
            if (!OverflowButton.IsVisible) return false;
            Point? origin = OverflowButton.TranslatePoint(new Point(0, 0), _tabs);
            if (origin is null) return false;
            var bounds = new Rect(origin.Value, OverflowButton.Bounds.Size).Intersect(new Rect(_tabs.Bounds.Size));
            if (bounds.Width <= 0 || bounds.Height <= 0 || !bounds.Contains(point)) return false;
            OverflowButton.OpenMenu();
            return true;
        }

        /// <summary>
        /// Intersects the header with the viewport, both in tab control coordinates, so parts
        /// scrolled out are excluded; returns an empty rect if either cannot be translated.
        /// </summary>
        internal Rect VisibleHeaderBounds(TabItem item)
        {
            if (!item.IsVisible) return default;
            Point? start = item.TranslatePoint(new Point(0, 0), _tabs);
            Point? viewport = _viewport.TranslatePoint(new Point(0, 0), _tabs);
            if (start is null || viewport is null) return default;
            return new Rect(start.Value, item.Bounds.Size).Intersect(new Rect(viewport.Value, _viewport.Bounds.Size));
        }

        internal bool IsVertical => Vertical;

        /// <summary>
        /// Draws a bar 2 units thick centered on the header's leading edge, or on its trailing edge
        /// when after is set, shifted into strip coordinates. For example, horizontally with
        /// bounds.X at 150 and origin.X at 20, the bar spans x 129 to 131. Resetting Area first
        /// clears the marker for a null item or a header that is not visible.
        /// </summary>
        internal void MarkInsertion(TabItem item, bool after = false)
        {
            _marker.Area = default;
            if (item is not null && this.TranslatePoint(new Point(0, 0), _tabs) is { } origin)
            {
                Rect bounds = VisibleHeaderBounds(item);
                if (bounds.Width > 0 && bounds.Height > 0)
                    _marker.Area = Vertical
                        ? new Rect(bounds.X - origin.X, (after ? bounds.Bottom : bounds.Y) - origin.Y - 1, bounds.Width, 2)
                        : new Rect((after ? bounds.Right : bounds.X) - origin.X - 1, bounds.Y - origin.Y, 2, bounds.Height);
            }
            _marker.Brush = _tabs.Foreground;
            _marker.InvalidateVisual();
        }

        /// <summary>
        /// Within 22 units of the viewport's start edge, the offset moves 12 back; within 22 of the
        /// end edge, it moves 12 forward. For example, with a width of 300, a distance of 290
        /// exceeds 278, so the offset moves 12 forward. It returns false once clamping leaves the
        /// offset unchanged at either limit.
        /// </summary>
        internal bool ScrollDuringDrag(Point point)
        {
            if (_overflowMode != 1 ||
                _viewport.TranslatePoint(new Point(0, 0), _tabs) is not { } origin)
                return false;
            var bounds = new Rect(origin, _viewport.Bounds.Size);
            if (!bounds.Contains(point)) return false;
            double distance = Vertical ? point.Y - bounds.Y : point.X - bounds.X;
            double maximum = Vertical ? bounds.Height : bounds.Width;
            int direction = distance < 22 ? -12 : distance > maximum - 22 ? 12 : 0;
            double before = Offset;
            SetOffset(before + direction);
            return before != Offset;
        }

        /// <summary>
        /// Repeated calls do nothing. _disposed is set first so callbacks during teardown return
        /// early, and the presenter is restored before the handlers are removed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            RestorePresenter();
            _tabs.PreparingContainer -= OnPreparingContainer;
            _tabs.TemplateApplied -= OnTemplateApplied;
            _tabs.AttachedToVisualTree -= OnAttached;
            _tabs.DetachedFromVisualTree -= OnDetached;
            _tabs.LayoutUpdated -= OnLayout;
            _tabs.PropertyChanged -= OnTabsPropertyChanged;
            _tabs.RemoveHandler(InputElement.GotFocusEvent, OnFocus);
            OverflowButton.CloseMenu(false);
        }
    }
}

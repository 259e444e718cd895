/*
 * Renders the mobile designer's device simulator and keeps the scenario toolbar in step with the
 * view model. UpdateScenarioControls copies preset, orientation, window mode, keyboard, text
 * scale, zoom, direction and theme state into the toolbar controls. Render runs when the
 * presentation window becomes visible and rebuilds the editor surface from scratch each time. It
 * sizes and scales the bezel and screen, moves the measurement host onto the surface and evaluates
 * the arrangement. It then draws the content area, status bar, groups, footer rows, lock badges,
 * keyboard, direct-manipulation layer and lasso, in that order.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>The visual Mobile Page designer: a phone simulator embedding the real arrangement stack,
/// row/column containers and semantic controls.</summary>
public sealed partial class MobilePageDesignerView : UserControl
{
    private void UpdateScenarioControls()
    {
        // Without a view model there is no scenario to show, so the controls keep their current
        // values.
        if (_viewModel == null) return;
        var scenario = _viewModel.EditingScenario;
        // The flag is true only while these assignments run, so handlers that check it can tell
        // programmatic updates from user edits.
        _suppressScenarioControls = true;
        // A missing preset id or an unknown one leaves preset null, and the box then shows
        // "Custom".
        var preset = scenario.PresetId is { } presetId ? MobileDesignerScenarioPresets.Find(presetId) : null;
        _presetBox.SelectedDeviceName = preset?.DisplayName ?? "Custom";
        _orientationButton.IsChecked = _viewModel.IsLandscape;
        var landscape = _viewModel.IsLandscape;
        var isTablet = scenario.PresetId?.StartsWith("ipad", StringComparison.OrdinalIgnoreCase) == true;
        _orientationIcon.Symbol = isTablet ? "Tablet" : "Phone";
        // A phone icon is rotated 90 degrees in landscape and a tablet icon -90 degrees in
        // portrait, so the glyph always matches the current orientation.
        _orientationIcon.RenderTransform = new RotateTransform(isTablet
            ? (landscape ? 0 : -90)
            : (landscape ? 90 : 0));
        var orientationName = landscape ? "Switch to portrait" : "Switch to landscape";
        AutomationProperties.SetName(_orientationButton, orientationName);
        ToolTip.SetTip(_orientationButton, orientationName);
        // Only presets with at least one window mode enable the box, and "Full screen" always
        // comes first; for example, modes ["Split"] give ["Full screen", "Split"].
        var windowModes = preset?.WindowModes;
        _windowModeBox.IsEnabled = windowModes is { Count: > 0 };
        _windowModeBox.ItemsSource = windowModes is { Count: > 0 }
            ? new[] { "Full screen" }.Concat(windowModes.Select(mode => mode.ModeName)).ToArray()
            : new[] { "Full screen" };
        // Falls back to "Full screen" when there is no preset, no applied mode, or an applied mode
        // that is not in the list.
        _windowModeBox.SelectedItem = preset != null &&
                                       _viewModel.AppliedWindowMode.Length > 0 &&
                                       _windowModeBox.ItemsSource is IEnumerable<string> modeItems &&
                                       modeItems.Contains(_viewModel.AppliedWindowMode)
            ? _viewModel.AppliedWindowMode
            : "Full screen";
        _showKeyboardButton.IsChecked = _viewModel.IsKeyboardShown;
        ToolTip.SetTip(_showKeyboardButton, _viewModel.IsKeyboardShown ? "Hide keyboard" : "Show keyboard");
        _keyboardModeBox.SelectedItem = _viewModel.KeyboardPreviewLabel;
        _textScaleLabelBox.SelectedItem = _viewModel.CurrentTextScaleLabel;
        _zoomBox.SelectedItem = _viewModel.CurrentZoomLabel;
        // Index 1 is right-to-left, and every other direction maps to index 0.
        _directionBox.SelectedIndex = scenario.Direction == MobileLayoutDirection.RightToLeft ? 1 : 0;
        _lightPreviewButton.IsChecked = !scenario.IsDarkMode;
        _darkPreviewButton.IsChecked = scenario.IsDarkMode;
        _suppressScenarioControls = false;
    }

    private void ObservePresentationWindow(Window? window)
    {
        // Re-observing the same window returns early, so the handler is never subscribed twice;
        // passing null only detaches the old window.
        if (_presentationWindow == window) return;
        if (_presentationWindow != null)
            _presentationWindow.PropertyChanged -= OnPresentationWindowChanged;
        _presentationWindow = window;
        if (window != null)
            window.PropertyChanged += OnPresentationWindowChanged;
    }

    private void OnPresentationWindowChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // Only a change of IsVisible that leaves the window visible triggers a render; hiding the
        // window or changing other properties does not.
        if (args.Property == Visual.IsVisibleProperty &&
            _presentationWindow?.IsVisible == true)
            Render();
    }

    private void Render()
    {
        if (_viewModel == null) return;
        // A multi-scenario catalogue hosts one canvas per preview tab; only the selected scenario and
        // the active presentation window should claim the shared direct-manipulation drag stream.
        if (TopLevel.GetTopLevel(this) is Window { IsVisible: false }) return;
        // A non-empty load diagnostic is shown above the frame and does not stop rendering.
        var diagnostic = _viewModel.LoadDiagnostic;
        _diagnosticText.IsVisible = diagnostic.Length > 0;
        _diagnosticText.Text = diagnostic.Length == 0
            ? ""
            : "The saved layout could not be loaded: " + diagnostic;
        // With an invalid document the frame is hidden, but notices are still rendered.
        if (!_viewModel.HasValidDocument) _deviceFrame.IsVisible = false;
        else RenderViewport();
        RenderNotices();
    }
    private void RenderViewport()
    {
        _editorSurface.Children.Clear();
        _deviceFrame.IsVisible = true;
        var scenario = _viewModel!.EditingScenario;
        var isDark = scenario.IsDarkMode;
        // Negative viewport sizes are clamped to zero, so the scaled frame sizes below can never
        // be negative.
        var viewportWidth = Math.Max(0, scenario.ViewportWidth);
        var viewportHeight = Math.Max(0, scenario.ViewportHeight);
        var isTablet = scenario.PresetId?.StartsWith("ipad", StringComparison.OrdinalIgnoreCase) == true;
        // Tablets get a wider bezel and tighter screen corners. For example, a 390x844 phone
        // viewport gives a 414x868 bezel size.
        var bezel = isTablet ? 20.0 : 12.0;
        var screenRadius = isTablet ? 6.0 : 24.0;
        var bezelSize = new Size(viewportWidth + 2 * bezel, viewportHeight + 2 * bezel);
        _editorFrame.Background = new SolidColorBrush(isDark
            ? Color.FromRgb(0, 0, 0)
            : Color.FromRgb(242, 242, 247));
        // Re-attaches the surface if something else has replaced the frame's child.
        if (!ReferenceEquals(_editorFrame.Child, _editorSurface)) _editorFrame.Child = _editorSurface;
        double scale;
        // An explicit zoom percent skips fitting, so the scroller's current size does not matter
        // in that case.
        if (_viewModel.ZoomPercent is { } zoom)
            scale = MobilePageDesignerViewModel.ComputeDisplayScale(0, 0, 0, 0, zoom);
        else if (_editorScroller.Bounds.Width <= 48 || _editorScroller.Bounds.Height <= 48)
        {
            // While the workbench is being constructed or resized, the designer does not yet
            // have a useful area, so the device frame stays hidden until it has one.
            _deviceFrame.IsVisible = false;
            return;
        }
        else
        {
            // Fitting reserves 48 units on each axis. For example, a 500x900 scroller leaves
            // 452x852 in which to fit the 414x868 bezel size.
            var availableWidth = Math.Max(0, _editorScroller.Bounds.Width - 48);
            var availableHeight = Math.Max(0, _editorScroller.Bounds.Height - 48);
            scale = MobilePageDesignerViewModel.ComputeDisplayScale(
                availableWidth, availableHeight, bezelSize.Width, bezelSize.Height, zoomPercent: null);
        }
        // Rounding up keeps the screen from being a fraction smaller than the scaled viewport; for
        // example, 390 at scale 0.9 gives 351.
        _editorFrame.Width = Math.Ceiling(viewportWidth * scale);
        _editorFrame.Height = Math.Ceiling(viewportHeight * scale);
        // Border (2*scale) plus padding ((bezel-2)*scale) adds up to exactly bezel*scale on each
        // side, which matches the two scaled bezels added here.
        _deviceFrame.Width = _editorFrame.Width + 2 * bezel * scale;
        _deviceFrame.Height = _editorFrame.Height + 2 * bezel * scale;
        _deviceFrame.BorderThickness = new Thickness(2 * scale);
        _deviceFrame.Padding = new Thickness((bezel - 2) * scale);
        _deviceFrame.CornerRadius = new CornerRadius((screenRadius + bezel) * scale);
        _editorFrame.CornerRadius = new CornerRadius(screenRadius * scale);
        // Clipping to the rounded screen rectangle keeps content from drawing past the screen
        // corners.
        _editorFrame.Clip = new RectangleGeometry(
            new Rect(0, 0, _editorFrame.Width, _editorFrame.Height),
            screenRadius * scale,
            screenRadius * scale);
        // The surface stays at the logical viewport size and is scaled from its top-left corner,
        // so child controls are placed in unscaled viewport coordinates.
        _editorSurface.Width = viewportWidth;
        _editorSurface.Height = viewportHeight;
        _editorSurface.HorizontalAlignment = HorizontalAlignment.Left;
        _editorSurface.VerticalAlignment = VerticalAlignment.Top;
        _editorSurface.RenderTransform = new ScaleTransform(scale, scale);
        _editorSurface.RenderTransformOrigin = RelativePoint.TopLeft;
        var viewport = _editorScroller.Bounds;
        // The frame is centred only when it fits with its margins on both axes; otherwise it is
        // pinned top-left so any overflow extends right and down inside the scroller.
        if (viewport.Width > 0 || viewport.Height > 0)
        {
            var margin = _editorScaleHost.Margin;
            var centeredFits = _deviceFrame.Width + margin.Left + margin.Right <= viewport.Width &&
                               _deviceFrame.Height + margin.Top + margin.Bottom <= viewport.Height;
            _editorScaleHost.HorizontalAlignment = centeredFits
                ? HorizontalAlignment.Center
                : HorizontalAlignment.Left;
            _editorScaleHost.VerticalAlignment = centeredFits
                ? VerticalAlignment.Center
                : VerticalAlignment.Top;
        }
        // The host is taken out of any other Canvas first, because a control can have only one
        // parent. The Clear above has already removed it from this surface.
        var host = _viewModel.Measurements.Host;
        if (host.Parent is Canvas oldParent && oldParent != _editorSurface)
            oldParent.Children.Remove(host);
        Canvas.SetLeft(host, 0);
        Canvas.SetTop(host, 0);
        _editorSurface.Children.Add(host);
        // With no arrangement the host stays placed, but no content, groups or overlays are drawn.
        var arrangement = _viewModel.EvaluateEditingArrangement();
        if (arrangement == null) return;
        DrawContentArea(arrangement.Geometry.Padded);
        DrawStatusBar();
        var showBounds = _paletteDragActive || _viewModel.Session.SelectedControlIds.Count > 0 ||
                         _viewModel.Session.InsertionTarget != null;
        // compact is true only for the Portrait arrangement; DrawGroup then offsets group guides
        // by the group's scroll.
        DrawGroup(arrangement, arrangement.Primary, MobileLayoutGroupSlot.Primary, showBounds, arrangement.Geometry.Padded,
            arrangement.Arrangement == MobileLayoutArrangement.Portrait);
        DrawGroup(arrangement, arrangement.Secondary, MobileLayoutGroupSlot.Secondary, showBounds, arrangement.Geometry.Padded,
            arrangement.Arrangement == MobileLayoutArrangement.Portrait);
        if (_viewModel.Document?.FooterRowId is { } footerId)
        {
            // Draw either the preview's measured footer rows or the current model's footer rows,
            // so a nonempty footer never becomes invisible.
            DrawRows(arrangement.Footer?.Rows ?? arrangement.Rows.Where(row =>
                row.ControlId == footerId || _viewModel.Document!.IsInFooter(row.ControlId)));
        }

        // Lock badges come after all rows are drawn because they are found by scanning the drawn
        // blocks. The keyboard, manipulation handles and lasso are drawn last so they stack on
        // top.
        DrawLockBadges();
        DrawKeyboard();
        DrawDirectManipulation(arrangement);
        DrawLasso();
    }

    private void DrawLockBadges()
    {
        var document = _viewModel!.Document!;
        // Takes one block per Guid tag, the first drawn, and skips zero-sized blocks. ToArray
        // snapshots the list because badges are added to the same Children collection inside the
        // loop.
        foreach (var block in _editorSurface.Children.OfType<Border>().Where(block => block.Tag is Guid && block.Width > 0 && block.Height > 0).DistinctBy(block => block.Tag).ToArray())
        {
            var id = (Guid)block.Tag!;
            // An id counts as locked if a locked control, row or column has that id.
            var locked = document.Controls.TryGetValue(id, out var control) && control.IsDesignerLocked ||
                         document.Rows.TryGetValue(id, out var row) && row.IsDesignerLocked ||
                         document.Columns.TryGetValue(id, out var column) && column.IsDesignerLocked;
            if (!locked) continue;
            // Locks are card affordances, not payload contents. Badge the card itself and
            // leave child controls clickable instead of hit-testing a transparent card face.
            var badgeDiameter = Math.Min(18, Math.Min(block.Width, block.Height));
            var icon = DesignerToolbarIcons.CreateLockBadgeIcon();
            icon.Width = icon.Height = Math.Min(15, Math.Max(0, badgeDiameter - 2));
            // Recolours stroked and filled glyph shapes from the theme resource, while transparent
            // fills stay transparent.
            foreach (var glyph in ((Canvas)icon.Child!).Children.OfType<Shape>())
            {
                if (glyph.Stroke != null)
                    glyph.Bind(Shape.StrokeProperty, glyph.GetResourceObservable("DesignerLockedBadgeForeground"));
                if (glyph.Fill != null && glyph.Fill != Brushes.Transparent)
                    glyph.Bind(Shape.FillProperty, glyph.GetResourceObservable("DesignerLockedBadgeForeground"));
            }
            // The string tag keeps badges out of the Guid filter on later scans, and turning off
            // hit testing lets clicks reach the block beneath.
            var lockBadge = new Border
            {
                Name = "MobileDesignerLockBadge", Tag = id.ToString(), Width = badgeDiameter, Height = badgeDiameter,
                CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1), Child = icon, ClipToBounds = true,
                IsHitTestVisible = false
            };
            lockBadge.Bind(Border.BackgroundProperty, lockBadge.GetResourceObservable("DesignerLockedBadgeBackground"));
            lockBadge.Bind(Border.BorderBrushProperty, lockBadge.GetResourceObservable("DesignerLockedBadgeBorder"));
            // Places the badge in the top-right corner, 2 in from the right edge and up to 2 down.
            // For example, a 100x40 block at (10,20) gives an 18 badge at (90,22).
            Canvas.SetLeft(lockBadge, Canvas.GetLeft(block) + Math.Max(0, block.Width - badgeDiameter - 2));
            Canvas.SetTop(lockBadge, Canvas.GetTop(block) + Math.Min(2, Math.Max(0, block.Height - badgeDiameter)));
            _editorSurface.Children.Add(lockBadge);
        }
    }

    private void DrawGroup(MobileArrangementResult arrangement, MobileArrangedGroup? group,
        MobileLayoutGroupSlot slot, bool showBounds, MobileLayoutRect contentArea, bool compact)
    {
        var layoutDocument = _viewModel?.Document;
        // True only when the slot lists at least one id that is a row in the document.
        var hasControls = layoutDocument?.ControlIdsForSlot(slot).Any(id => layoutDocument.Rows.ContainsKey(id)) == true;
        // A slot is skipped entirely only when it has no arranged group, is not the insertion
        // target and has no rows.
        if (group == null && _viewModel!.Session.InsertionTarget?.Group != slot && !hasControls) return;
        var surface = _editorSurface;
        if (showBounds)
        {
            Border guide = new()
            {
                Name = $"{slot}GroupGuide", IsHitTestVisible = false,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Opacity = 0.8
            };
            guide.Bind(Border.BorderBrushProperty,
                guide.GetResourceObservable("DesignerControlBorder"));
            // Without an arranged group, the guide spans the whole content area.
            var groupBounds = group?.Bounds ?? contentArea;
            // In compact mode the guide follows the group's scroll; for example, Y 300 with scroll
            // 120 gives Y 180.
            if (compact && group != null)
                groupBounds = groupBounds with { Y = groupBounds.Y - group.ActualScroll };
            var visibleBounds = MobileContentGeometry.Clip(groupBounds, contentArea);
            // A guide that is clipped away is widened back to the content area when this slot is
            // the insertion target, so the drop target stays visible.
            if (visibleBounds.IsEmpty && _viewModel!.Session.InsertionTarget?.Group == slot)
                visibleBounds = contentArea;
            if (!visibleBounds.IsEmpty)
            {
                Place(surface, guide, visibleBounds);
                surface.Children.Add(guide);
                TextBlock label = new() { Text = $"{slot}", FontSize = 10, IsHitTestVisible = false };
                label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("SecondaryText"));
                Canvas.SetLeft(label, visibleBounds.X + 4);
                // The label sits 14 above the guide, clamped to the top of the surface.
                Canvas.SetTop(label, Math.Max(0, visibleBounds.Y - 14));
                surface.Children.Add(label);
            }
        }

        if (group != null) DrawRows(group.Rows);
        // Placeholders are drawn even when the group is null, so an empty slot still offers a drop
        // location.
        DrawEmptyRowPlaceholders(arrangement, slot);
    }
}

/*
 * Turns the mobile page designer into an interactive editor. It accepts palette and timer
 * drag-and-drop on the canvas and builds the toolbar rows for preview scenario settings, then
 * passes every toolbar change to the bound view model. Toolbar handlers do nothing while
 * `_suppressScenarioControls` is set or no view model is bound. The view model's layout,
 * selection, scenario and viewport events come back through `Bind`, which cancels pending
 * gestures, rebuilds the component shelf and re-renders. `Bind` detaches from the previous view
 * model before attaching to the new one, so a replaced model's events no longer reach this view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public sealed partial class MobilePageDesignerView : UserControl
{
    /// <summary>
    /// Toolbar and preview controls are held in readonly fields. `BuildScenarioRow` and
    /// `BuildPreviewOptions` attach handlers to these existing instances rather than creating new
    /// controls.
    /// </summary>
    private readonly MobileDevicePicker _presetBox;
    private readonly SystemSymbolIcon _orientationIcon;
    private readonly ToggleButton _orientationButton;
    private readonly ComboBox _windowModeBox;
    private readonly ToggleButton _showKeyboardButton;
    private readonly ComboBox _keyboardModeBox;
    private readonly ComboBox _textScaleLabelBox;
    private readonly SystemSymbolIcon _previewOptionsIcon;
    private readonly Button _previewOptionsButton;
    private readonly ContentControl _previewOptions;
    private readonly ComboBox _directionBox;
    private readonly RadioButton _lightPreviewButton;
    private readonly RadioButton _darkPreviewButton;
    private readonly TextBlock _diagnosticText;
    private readonly StackPanel _noticeList;
    private readonly Canvas _editorSurface;
    private readonly Border _editorFrame;
    private readonly Border _deviceFrame;
    private readonly Border _editorScaleHost;
    private readonly ScrollViewer _editorScroller;
    private readonly ComboBox _zoomBox;
    /// <summary>
    /// True while a palette drag over the canvas would be accepted as a copy. Each change of this
    /// flag triggers a `Render`.
    /// </summary>
    private bool _paletteDragActive;
    private System.Nullable<Point> _keyboardGrabOffset;
    private MobilePageDesignerViewModel? _viewModel;
    private Window? _presentationWindow;
    /// <summary>
    /// When set, each toolbar handler ignores its event, so control values changed while it is true
    /// are not sent to the view model.
    /// </summary>
    private bool _suppressScenarioControls;
    private Point? _lassoStart;
    private Point _lassoEnd;
    private IPointer? _lassoPointer;
    private Guid[]? _lassoOriginalSelection;
    private Border? _lasso;
    private const double DragThreshold = 4;
    internal const double ResizeHandleSize = 8;
    private GestureKind _gesture;
    private IPointer? _gesturePointer;
    private Point _gestureStart;
    private HashSet<Guid>? _movingIds;
    private MobileDesignerInsertionTarget? _reorderTarget;
    private bool _reorderTargetValid;
    private MobileResizeEdge _resizeEdge;
    private Guid _resizeId;
    private Guid[]? _resizeIds;
    private double _resizeStartWidth;
    private double _resizeStartHeight;
    private string? _resizeBadge;
    private Point _resizeBadgeAnchor;
    /// <summary>
    /// Insertion target last resolved during a palette drag. It is compared against each new
    /// candidate so that `Render` runs only when the target changes.
    /// </summary>
    private MobileDesignerInsertionTarget? _paletteTarget;

    // Timers are hidden runtime components, so reuse the non-visual authoring surface rather than
    // creating an imprecise visual drop slot. Dropping on the palette or preview inserts a normal
    // authored control that later becomes a non-visual component, exactly like clicking Timer.
    private void AcceptComponentDrops(Control target)
    {
        // Drag-over reports Copy only for a timer drag, and only when the document is valid and no
        // inspector edit is pending. Otherwise it reports None. The event is marked handled in
        // both cases.
        DragDrop.SetAllowDrop(target, true);
        target.AddHandler(DragDrop.DragOverEvent, (_, args) =>
        {
            args.DragEffects = IsTimerDrag(args) && _viewModel is { HasValidDocument: true, HasPendingInspectorEdit: false }
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            args.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        target.AddHandler(DragDrop.DropEvent, (_, args) =>
        {
            if (IsTimerDrag(args)) _viewModel?.AddControl("Timer");
            args.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Drag feedback and drops for palette controls on the canvas surface. Timer drags get the same
    /// validity check as in `AcceptComponentDrops`.
    /// </summary>
    private void AcceptPaletteDrops(Canvas surface)
    {
        DragDrop.SetAllowDrop(surface, true);
        surface.AddHandler(DragDrop.DragOverEvent, (_, eventArgs) =>
        {
            // Timer drags return early, so they never set `_paletteTarget` or `_paletteDragActive`
            // and draw no insertion indicator.
            if (IsTimerDrag(eventArgs))
            {
                eventArgs.DragEffects = _viewModel is { HasValidDocument: true, HasPendingInspectorEdit: false }
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;
                eventArgs.Handled = true;
                return;
            }
            // The position is taken relative to the surface, so it is in the same coordinate space
            // that the view model uses to resolve insertion targets.
            var preview = eventArgs.GetPosition(surface);
            if (eventArgs.DataTransfer.Contains(ControlTypeDragFormat) &&
                _viewModel?.CanInsertPaletteDrop(preview.X, preview.Y) == true)
            {
                eventArgs.DragEffects = DragDropEffects.Copy;
                // The payload may carry a suffix after a pipe; only the text before the first pipe
                // names the control type. For example, "Label|x" becomes "Label", and a missing
                // value falls back to "Button".
                var dragged = eventArgs.DataTransfer.TryGetValue(ControlTypeDragFormat) ?? "Button";
                var pipe = dragged.IndexOf('|');
                if (pipe >= 0) dragged = dragged[..pipe];
                var candidate = _viewModel.ResolveDropTarget(
                    preview.X, preview.Y, hit: null,
                    _viewModel.PaletteDraggedKindOf(dragged));
                // DragOver fires repeatedly as the pointer moves. Re-rendering only when the
                // resolved target differs keeps redraws to actual changes. `Equals` also handles a
                // null on either side.
                if (!Equals(candidate, _paletteTarget))
                {
                    _paletteTarget = candidate;
                    Render();
                }
            }
            else
            {
                // No `Render` is needed here. In this handler a target is set only together with
                // an active flag of true, so the flag check below re-renders when the drag stops
                // being accepted.
                eventArgs.DragEffects = DragDropEffects.None;
                _paletteTarget = null;
            }
            var active = eventArgs.DragEffects == DragDropEffects.Copy;
            if (_paletteDragActive != active)
            {
                _paletteDragActive = active;
                Render();
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Leaving the surface always clears the drag indicator state and redraws, whatever the
        // previous state was.
        surface.AddHandler(DragDrop.DragLeaveEvent, (_, _) =>
        {
            _paletteDragActive = false;
            _paletteTarget = null;
            Render();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        surface.AddHandler(DragDrop.DropEvent, (_, eventArgs) =>
        {
            // The dropped type is stripped of its pipe suffix the same way as during drag-over.
            // The drag state is cleared before insertion, so the following `Render` draws the new
            // control without a leftover insertion indicator.
            if (!eventArgs.DataTransfer.Contains(ControlTypeDragFormat)) return;
            var type = eventArgs.DataTransfer.TryGetValue(ControlTypeDragFormat) ?? "Button";
            var variant = type.IndexOf('|');
            if (variant >= 0) type = type[..variant];
            if (_viewModel is null) return;
            _paletteDragActive = false;
            _paletteTarget = null;
            var point = eventArgs.GetPosition(surface);
            _viewModel.InsertDroppedControl(type, point.X, point.Y);
            Render();
            eventArgs.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }
    /// <summary>
    /// The options toggle is added first and docked right. The wrap panel, added last, fills the
    /// remaining width as the `DockPanel`'s final child.
    /// </summary>
    private Control BuildScenarioRow()
    {
        var primary = new WrapPanel { Orientation = Orientation.Horizontal };
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) }; // spacing is between rows
        _previewOptionsButton.Content = _previewOptionsIcon;
        _previewOptionsButton.Bind(TemplatedControl.ForegroundProperty,
            _previewOptionsButton.GetResourceObservable("IconStroke"));
        AutomationProperties.SetName(_previewOptionsButton, "Show preview options");
        ToolTip.SetTip(_previewOptionsButton, "Show preview options");
        // Toggles the options panel. The chevron, the accessible name and the tooltip are updated
        // together so they always describe the next click.
        _previewOptionsButton.Click += (_, _) =>
        {
            var visible = !_previewOptions.IsVisible;
            _previewOptions.IsVisible = visible;
            _previewOptionsIcon.Symbol = visible ? "ChevronUp" : "ChevronDown";
            var name = visible ? "Hide preview options" : "Show preview options";
            AutomationProperties.SetName(_previewOptionsButton, name);
            ToolTip.SetTip(_previewOptionsButton, name);
        };
        DockPanel.SetDock(_previewOptionsButton, Dock.Right);
        row.Children.Add(_previewOptionsButton);
        row.Children.Add(primary);
        // The picker reports a display name, which is mapped back to a preset by exact
        // `DisplayName` match. The first match wins, and an unknown name is ignored.
        _presetBox.DeviceSelected += name =>
        {
            if (_suppressScenarioControls || _viewModel is null) return;
            var preset = MobilePageDesignerViewModel.AvailablePresets
                .FirstOrDefault(preset => preset.DisplayName == name);
            if (preset is not null) _viewModel.ApplyPreset(preset.PresetId);
        };
        _orientationButton.Click += (_, _) =>
        {
            if (!_suppressScenarioControls) _viewModel?.RotateEditingOrientation();
        };
        // The light and dark buttons are `RadioButton`s and share one styling loop. Each click
        // sends the fixed mode, not a toggled value.
        _lightPreviewButton.Content = DesignerToolbarIcons.CreateSunIcon(_lightPreviewButton);
        _darkPreviewButton.Content = DesignerToolbarIcons.CreateMoonIcon(_darkPreviewButton);
        foreach (var (button, name, tip) in new[]
        {
            (_lightPreviewButton, "Light preview", "Preview controls in light mode"),
            (_darkPreviewButton, "Dark preview", "Preview controls in dark mode"),
        })
        {
            button.Classes.Add("designerLayoutTool");
            AutomationProperties.SetName(button, name);
            ToolTip.SetTip(button, tip);
        }
        _lightPreviewButton.Click += (_, _) =>
        {
            if (!_suppressScenarioControls) _viewModel?.SetDarkMode(false);
        };
        _darkPreviewButton.Click += (_, _) =>
        {
            if (!_suppressScenarioControls) _viewModel?.SetDarkMode(true);
        };
        var previewMode = new StackPanel
        {
            Spacing = 2,
            Orientation = Orientation.Horizontal
        };
        previewMode.Children.Add(_lightPreviewButton);
        previewMode.Children.Add(_darkPreviewButton);
        // The keyboard flag is read from the button's checked state after the click. A null
        // (indeterminate) state counts as hidden.
        _showKeyboardButton.Click += (_, _) =>
        {
            if (!_suppressScenarioControls)
                _viewModel?.SetKeyboardShown(_showKeyboardButton.IsChecked == true);
        };
        AutomationProperties.SetName(_showKeyboardButton, "Show keyboard");
        ToolTip.SetTip(_showKeyboardButton, "Show keyboard");
        // The zoom combo shows only labels. On selection, the chosen label is matched back to its
        // `ZoomChoices` entry to get the scale passed to `SetZoom`.
        _zoomBox.ItemsSource = MobilePageDesignerViewModel.ZoomChoices.Select(choice => choice.Label).ToArray();
        AutomationProperties.SetName(_zoomBox, "Designer zoom");
        ToolTip.SetTip(_zoomBox, "Scale the designer preview. Fit shows the whole device in the available space.");
        _zoomBox.SelectionChanged += (_, _) =>
        {
            if (_suppressScenarioControls || _viewModel is null) return;
            if (_zoomBox.SelectedItem is string label)
            {
                var choice = MobilePageDesignerViewModel.ZoomChoices.FirstOrDefault(
                    choice => choice.Label == label);
                _viewModel.SetZoom(choice.Scale);
            }
        };
        // The right and bottom margins give spacing both between items and between wrapped lines
        // of the primary row.
        foreach (var control in new Control[]
        {
            _presetBox, _orientationButton, previewMode, _showKeyboardButton, _zoomBox
        })
        {
            control.Margin = new Thickness(0, 0, 8, 4);
            control.VerticalAlignment = VerticalAlignment.Center;
            primary.Children.Add(control);
        }
        return row;
    }

    /// <summary>
    /// Each selector's value is interpreted when it is selected: window mode needs a preset, text
    /// size maps a label to a token, and direction maps an index to an enum.
    /// </summary>
    private Control BuildPreviewOptions()
    {
        var options = new WrapPanel { Orientation = Orientation.Horizontal };
        _windowModeBox.SelectionChanged += (_, _) =>
        {
            // Window modes apply to a device preset, so nothing happens when the editing scenario
            // has no preset id.
            if (_suppressScenarioControls || _viewModel is null
                || _viewModel.EditingScenario.PresetId is not { } presetId) return;
            if (_windowModeBox.SelectedItem is string displayName)
            {
                // "Full screen" re-applies the plain preset, but only when a window mode is
                // currently applied (`AppliedWindowMode` is not empty). Any other name is passed
                // to `ApplyWindowMode` with the preset.
                if (displayName == "Full screen")
                {
                    if (_viewModel.AppliedWindowMode.Length > 0)
                        _viewModel.ApplyPreset(presetId);
                }
                else
                    _viewModel.ApplyWindowMode(presetId, displayName);
            }
        };
        options.Children.Add(Field("Window", _windowModeBox));
        // The selected display string itself is what reaches `SetKeyboardPreviewMode`.
        _keyboardModeBox.ItemsSource = new[] { "Docked keyboard", "Floating keyboard" };
        _keyboardModeBox.SelectionChanged += (_, _) =>
        {
            if (_suppressScenarioControls || _viewModel is null) return;
            if (_keyboardModeBox.SelectedItem is string displayName)
                _viewModel.SetKeyboardPreviewMode(displayName);
        };
        options.Children.Add(Field("Keyboard", _keyboardModeBox));
        _textScaleLabelBox.ItemsSource = MobilePageDesignerViewModel.TextScaleChoices
            .Select(choice => choice.Label).ToArray();
        _textScaleLabelBox.SelectionChanged += (_, _) =>
        {
            if (_suppressScenarioControls || _viewModel is null) return;
            if (_textScaleLabelBox.SelectedItem is string label)
            {
                var choice = MobilePageDesignerViewModel.TextScaleChoices.FirstOrDefault(
                    choice => choice.Label == label);
                _viewModel.SetTextScaleToken(choice.Token);
            }
        };
        options.Children.Add(Field("Text size", _textScaleLabelBox));
        _directionBox.ItemsSource = new[] { "Left to right", "Right to left" };
        _directionBox.SelectionChanged += (_, _) =>
        {
            if (_suppressScenarioControls || _viewModel is null) return;
            // Index 1 selects right-to-left. Any other index, including -1 when nothing is
            // selected, gives left-to-right.
            _viewModel.SetDirection(_directionBox.SelectedIndex == 1
                ? MobileLayoutDirection.RightToLeft : MobileLayoutDirection.LeftToRight);
        };
        options.Children.Add(Field("Reading direction", _directionBox));
        return options;
    }

    /// <summary>
    /// Wraps an input with a small caption in a horizontal stack. It also sets the input's vertical
    /// alignment.
    /// </summary>
    private static Control Field(string caption, Control input)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0) };
        stack.Children.Add(new TextBlock
        {
            Text = caption, VerticalAlignment = VerticalAlignment.Center, FontSize = 11,
            Margin = new Thickness(0, 0, 3, 0)
        });
        input.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(input);
        return stack;
    }

    /// <summary>
    /// Pending lasso and drag gestures are cancelled before the view model is swapped, because they
    /// refer to the old model's document.
    /// </summary>
    private void Bind()
    {
        CancelLasso();
        CancelDirectManipulation();
        if (_viewModel is not null)
        {
            // The outgoing model releases its presentation and loses every handler that was added
            // below, so it no longer drives this view.
            _viewModel.ReleasePresentation();
            _viewModel.LayoutChanged -= OnDocumentLayoutChanged;
            _viewModel.SelectionChanged -= OnSelectionChanged;
            _viewModel.ScenarioChanged -= OnScenarioChanged;
            _viewModel.ViewportChanged -= Render;
        }
        _viewModel = DataContext as MobilePageDesignerViewModel;
        // The shelf is rebuilt even when no model is bound, so it never keeps the previous model's
        // components.
        RebuildComponentShelf();
        if (_viewModel is null)
        {
            _editorSurface.Children.Clear();
            return;
        }
        _viewModel.LayoutChanged += OnDocumentLayoutChanged;
        _viewModel.SelectionChanged += OnSelectionChanged;
        _viewModel.ScenarioChanged += OnScenarioChanged;
        _viewModel.ViewportChanged += Render;
        // `OnScenarioChanged` syncs the toolbar controls to the new model's scenario before the
        // final render.
        OnScenarioChanged();
        Render();
    }

    private void OnScenarioChanged()
    {
        // A scenario switch invalidates the retained page, but it is a preview operation rather
        // than a document edit. Preserve selection and the surrounding designer state.
        CancelDirectManipulation();
        CancelLasso();
        UpdateScenarioControls();
        Render();
    }
    /// <summary>
    /// Unlike a scenario switch, a layout change can alter the components, so the shelf is rebuilt
    /// as well as cancelling gestures.
    /// </summary>
    private void OnDocumentLayoutChanged()
    {
        // Selection notifications can arrive while undo/inspector apply are still building the
        // replacement snapshot. Gesture state may name siblings or route hotspots that no longer
        // describe that strict document replacement, so discard it before moving the shelf.
        CancelDirectManipulation();
        CancelLasso();
        RebuildComponentShelf();
        Render();
    }

    private void OnSelectionChanged()
    {
        if (_viewModel is null) return;
        // Each shelf toggle carries its component id in `Tag`. Its checked state is refreshed from
        // the view model's selection before the canvas is redrawn.
        foreach (var button in _componentShelf.Children.OfType<ToggleButton>())
        {
            var id = (Guid)button.Tag!;
            button.IsChecked = _viewModel.IsSelected(id);
        }
        Render();
    }
}

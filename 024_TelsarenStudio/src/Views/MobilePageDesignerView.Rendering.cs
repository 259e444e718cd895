/*
 * Draws a mobile page layout on a scaled Canvas inside a device-shaped frame, and turns mouse
 * gestures on that canvas into view-model edits. Toolbar controls send scenario changes such as
 * preset, orientation, window mode, keyboard, text size, zoom, direction and theme to the view
 * model. UpdateScenarioControls writes the view model's state back to those controls while a
 * suppression flag is set, so their change handlers stay quiet. Render clears the canvas and
 * redraws everything on each call. Gesture, palette-drag and lasso fields are shared by the
 * pointer handlers and the drawing code, and the cancel methods reset them whenever the layout,
 * scenario or data context changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Cupertino.Themes;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.ViewModels;
using Telsaren.Mobile.Layout;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Shapes;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;

namespace Telsaren.Studio.Views;

public sealed partial class MobilePageDesignerView : UserControl
{
    /// <summary>
    /// In-process drag format for palette drags. Its string payload may carry a '|' suffix, which
    /// both the drag-over and drop handlers cut off before using the type name.
    /// </summary>
    private static readonly DataFormat<string> ControlTypeDragFormat =
        DataFormat.CreateInProcessFormat<string>("dev.telsaren.designer.controltype");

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
    /// True while a palette drag is over the canvas with a Copy effect. While it is set, group
    /// guides are shown, resize handles are hidden, and the palette insertion caret is drawn.
    /// </summary>
    private bool _paletteDragActive;
    /// <summary>
    /// Offset from the pointer to the floating keyboard's top-left corner, recorded on press. It is
    /// null whenever no keyboard drag is in progress, and the keyboard move and release handlers
    /// check it first.
    /// </summary>
    private Point? _keyboardGrabOffset;
    private MobilePageDesignerViewModel? _viewModel;
    private Window? _presentationWindow;
    /// <summary>
    /// Set only for the duration of UpdateScenarioControls. While it is set, the toolbar change and
    /// click handlers ignore the events caused by those programmatic writes, so values are not sent
    /// back to the view model.
    /// </summary>
    private bool _suppressScenarioControls;
    /// <summary>
    /// Non-null only while a lasso is in progress. Every lasso handler and LassoBounds depend on
    /// it, and CancelLasso sets it back to null.
    /// </summary>
    private Point? _lassoStart;
    private Point _lassoEnd;
    private IPointer? _lassoPointer;
    /// <summary>
    /// Snapshot of the selection taken when an additive lasso starts. It is joined with the lasso
    /// hits, so already-selected items stay selected. It is empty for a plain lasso, which clears
    /// the selection first.
    /// </summary>
    private Guid[] _lassoOriginalSelection = [];
    /// <summary>
    /// Movement in surface units that turns a pending press into a reorder drag. Both axes must
    /// stay under it for the press to remain pending.
    /// </summary>
    private const double DragThreshold = 4;
    /// <summary>
    /// Side length of the square resize handles. AddResizeHandle centres each handle on its anchor
    /// point by subtracting half of this value.
    /// </summary>
    internal const double ResizeHandleSize = 8;

    /// <summary>
    /// States of the gesture state machine. A press on a block moves it to ReorderPending, and
    /// crossing DragThreshold moves it to Reorder. A press on a resize handle moves it to Resize.
    /// Release or cancel always returns it to None.
    /// </summary>
    private enum GestureKind
    {
        None,
        ReorderPending,
        Reorder,
        Resize,
    }

    /// <summary>
    /// Left and Right handles change the preferred width of the selection. Bottom changes a
    /// canvas's preferred height or an image's maximum height.
    /// </summary>
    internal enum MobileResizeEdge
    {
        Left,
        Right,
        Bottom,
    }

    /// <summary>
    /// Tag placed on resize handles. Because it is not a Guid, the lasso hit test and the
    /// lock-badge scan, which both look for Guid tags, skip the handles.
    /// </summary>
    internal sealed record MobileResizeHandleTag(Guid ControlId, MobileResizeEdge Edge);

    /// <summary>
    /// Created lazily by DrawLasso. RenderViewport clears every canvas child, so the same lasso
    /// Border is added back after each redraw.
    /// </summary>
    private Border? _lasso;
    private GestureKind _gesture;
    private IPointer? _gesturePointer;
    private Point _gestureStart;
    /// <summary>
    /// Ids being reordered. During a Reorder gesture their blocks are drawn at 0.45 opacity.
    /// </summary>
    private HashSet<Guid> _movingIds = [];
    /// <summary>
    /// Last drop target resolved during a reorder drag, together with whether the view model
    /// accepts moving the selection there. The caret is drawn only when both are set.
    /// </summary>
    private MobileDesignerInsertionTarget? _reorderTarget;
    private bool _reorderTargetValid;
    private MobileResizeEdge _resizeEdge;
    private Guid _resizeId;
    /// <summary>
    /// Whole selection captured when a resize starts. Width previews apply to all of these ids,
    /// while the Bottom edge only ever acts on _resizeId.
    /// </summary>
    private Guid[] _resizeIds = [];
    /// <summary>
    /// Visible width and height of the resized control at press time. Drag deltas are added to
    /// these values.
    /// </summary>
    private double _resizeStartWidth, _resizeStartHeight;
    /// <summary>
    /// Text shown next to the pointer during a resize. An empty string means no badge is drawn.
    /// </summary>
    private string _resizeBadge = "";
    /// <summary>
    /// Last pointer position of a resize drag. DrawResizeBadge places the badge 10 units to the
    /// right of it and 24 units above it.
    /// </summary>
    private Point _resizeBadgeAnchor;

    /// <summary>
    /// Wires drag-over, drag-leave and drop on the canvas for palette items. Drag-over both decides
    /// the drop effect and tracks the insertion target that the caret shows. Drop hands the control
    /// type and drop point to the view model.
    /// </summary>
    private void AcceptPaletteDrops(Canvas surface)
    {
        DragDrop.SetAllowDrop(surface, true);
        surface.AddHandler(DragDrop.DragOverEvent, (_, eventArgs) =>
        {
            // A Copy effect needs both the palette format and the view model's approval of this
            // point. Anything else gets None and clears the target.
            var position = eventArgs.GetPosition(surface);
            if (eventArgs.DataTransfer.Contains(ControlTypeDragFormat)
                && _viewModel?.CanInsertPaletteDrop(position.X, position.Y) is true)
            {
                eventArgs.DragEffects = DragDropEffects.Copy;
                // A missing value falls back to "Button". Everything from the first '|' onward is
                // removed, so "Label|x" becomes "Label" before its drag kind is worked out.
                var draggedType = eventArgs.DataTransfer.TryGetValue(ControlTypeDragFormat) ?? "Button";
                var pipe = draggedType.IndexOf('|');
                if (pipe >= 0) draggedType = draggedType[..pipe];
                var target = _viewModel.ResolveDropTarget(position.X, position.Y, null, MobilePageDesignerViewModel.DraggedKindOf(draggedType));
                // The target is resolved with no moving set because nothing on the canvas is being
                // moved. The canvas is redrawn only when the target actually changes, which keeps
                // redraws rare while the pointer moves inside one slot.
                if (!Equals(target, _paletteTarget)) { _paletteTarget = target; Render(); }
            }
            else
            {
                eventArgs.DragEffects = DragDropEffects.None;
                _paletteTarget = null;
            }

            // Flipping this flag changes whether guides show and whether handles are hidden, so a
            // flip always triggers a redraw.
            var active = eventArgs.DragEffects == DragDropEffects.Copy;
            if (_paletteDragActive != active)
            {
                _paletteDragActive = active;
                Render();
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        // Leaving the canvas removes the caret and guides by clearing the palette state and
        // redrawing.
        surface.AddHandler(DragDrop.DragLeaveEvent, (_, _) =>
        {
            _paletteDragActive = false;
            _paletteTarget = null;
            Render();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        // Drops without the palette format are left unhandled for other handlers.
        surface.AddHandler(DragDrop.DropEvent, (_, eventArgs) =>
        {
            if (!eventArgs.DataTransfer.Contains(ControlTypeDragFormat))
                return;

            var draggedType = eventArgs.DataTransfer.TryGetValue(ControlTypeDragFormat) ?? "Button";
            var pipe = draggedType.IndexOf('|');
            if (pipe >= 0) draggedType = draggedType[..pipe];
            if (_viewModel is null)
                return;

            // Palette state is cleared before the insert so that the following Render draws no
            // leftover caret or guides.
            _paletteDragActive = false;
            _paletteTarget = null;
            var position = eventArgs.GetPosition(surface);
            _viewModel.InsertDroppedControl(draggedType, position.X, position.Y);
            Render();
            eventArgs.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// <summary>
    /// Target from the most recent palette drag-over. DrawDirectManipulation draws it as a caret,
    /// but only while _paletteDragActive is set.
    /// </summary>
    private MobileDesignerInsertionTarget? _paletteTarget;

    /// <summary>
    /// Builds the toolbar row: a DockPanel with the preview-options toggle docked on the right and
    /// a WrapPanel of scenario controls filling the rest. The handlers wired here send user changes
    /// to the view model. Each one returns early while _suppressScenarioControls is set.
    /// </summary>
    private Control BuildScenarioRow()
    {
        WrapPanel panel = new() { Orientation = Orientation.Horizontal };
        DockPanel host = new() { Margin = new(0, 8, 0, 0) };
        _previewOptionsButton.Content = _previewOptionsIcon;
        _previewOptionsButton.Bind(TemplatedControl.ForegroundProperty,
            _previewOptionsButton.GetResourceObservable("IconStroke"));
        AutomationProperties.SetName(_previewOptionsButton, "Show preview options");
        ToolTip.SetTip(_previewOptionsButton, "Show preview options");
        // Shows or hides the preview-options panel. The chevron, the accessible name and the
        // tooltip are switched in the same step so they always describe the next action.
        _previewOptionsButton.Click += (_, _) =>
        {
            var visible = !_previewOptions.IsVisible;
            _previewOptions.IsVisible = visible;
            _previewOptionsIcon.Symbol = visible
                ? "ChevronUp"
                : "ChevronDown";
            AutomationProperties.SetName(
                _previewOptionsButton,
                visible ? "Hide preview options" : "Show preview options");
            ToolTip.SetTip(
                _previewOptionsButton,
                visible ? "Hide preview options" : "Show preview options");
        };
        DockPanel.SetDock(_previewOptionsButton, Dock.Right);
        host.Children.Add(_previewOptionsButton);
        host.Children.Add(panel);
        // The picker reports a display name, which is matched against AvailablePresets by
        // DisplayName. A name with no match, such as the "Custom" label that
        // UpdateScenarioControls can set, changes nothing.
        _presetBox.DeviceSelected += name =>
        {
            if (_suppressScenarioControls || _viewModel is null)
                return;
            MobileDesignerScenarioPreset? preset = MobilePageDesignerViewModel.AvailablePresets
                .FirstOrDefault(preset => preset.DisplayName == name);
            if (preset is not null)
                _viewModel.ApplyPreset(preset.PresetId);
        };
        // Rotation is done by the view model. The toggle's checked state and icon are set from
        // IsLandscape by UpdateScenarioControls, not from the click itself.
        _orientationButton.Click += (_, _) =>
        {
            if (!_suppressScenarioControls)
                _viewModel?.RotateEditingOrientation();
        };
        _lightPreviewButton.Content = DesignerToolbarIcons.CreateSunIcon(_lightPreviewButton);
        _darkPreviewButton.Content = DesignerToolbarIcons.CreateMoonIcon(_darkPreviewButton);
        // Gives both theme buttons the same style class plus their own accessible name and
        // tooltip.
        foreach (var (button, text, tip) in
            new[]
            {
                (_lightPreviewButton, "Light preview", "Preview controls in light mode"),
                (_darkPreviewButton, "Dark preview", "Preview controls in dark mode"),
            })
        {
            button.Classes.Add("designerLayoutTool");
            AutomationProperties.SetName(button, text);
            ToolTip.SetTip(button, tip);
        }
        _lightPreviewButton.Click += (_, _) =>
        {
            if (!_suppressScenarioControls)
                _viewModel?.SetDarkMode(false);
        };
        _darkPreviewButton.Click += (_, _) =>
        {
            if (!_suppressScenarioControls)
                _viewModel?.SetDarkMode(true);
        };
        StackPanel darkModeControl = new() { Spacing = 2, Orientation = Orientation.Horizontal };
        darkModeControl.Children.Add(_lightPreviewButton);
        darkModeControl.Children.Add(_darkPreviewButton);
        // Sends the toggle's state after the click has flipped it. Only true counts as shown, so a
        // null state hides the keyboard.
        _showKeyboardButton.Click += (_, _) =>
        {
            if (!_suppressScenarioControls)
                _viewModel?.SetKeyboardShown(_showKeyboardButton.IsChecked == true);
        };
        AutomationProperties.SetName(_showKeyboardButton, "Show keyboard");
        ToolTip.SetTip(_showKeyboardButton, "Show keyboard");
        // The zoom box lists labels only. The selection handler looks the label up in ZoomChoices
        // again to get its percent.
        _zoomBox.ItemsSource = MobilePageDesignerViewModel.ZoomChoices.Select(
            choice => choice.Label).ToArray();
        AutomationProperties.SetName(_zoomBox, "Designer zoom");
        ToolTip.SetTip(_zoomBox,
            "Scale the designer preview. Fit shows the whole device in the available space.");
        _zoomBox.SelectionChanged += (_, _) =>
        {
            if (_suppressScenarioControls || _viewModel is null)
                return;
            if (_zoomBox.SelectedItem is string label
                && MobilePageDesignerViewModel.ZoomChoices.FirstOrDefault(
                    choice => choice.Label == label) is var (_, percent))
                _viewModel.SetZoom(percent);
        };
        // All toolbar items get the same right and bottom margin and are centred vertically, in
        // this left-to-right order.
        foreach (Control control in new Control[] { _presetBox, _orientationButton, darkModeControl, _showKeyboardButton, _zoomBox })
        {
            control.Margin = new(0, 0, 8, 4);
            control.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(control);
        }
        return host;
    }

    /// <summary>
    /// Builds the collapsible panel of preview options, each a captioned combo box. Every handler
    /// sends its value to the view model unless suppression is on or there is no view model.
    /// </summary>
    private Control BuildPreviewOptions()
    {
        WrapPanel panel = new() { Orientation = Orientation.Horizontal };
        _windowModeBox.SelectionChanged += (_, _) =>
        {
            if (_suppressScenarioControls || _viewModel is null)
                return;
            // Window modes exist only for a preset scenario, so a custom scenario ignores this
            // box.
            var presetId = _viewModel.EditingScenario.PresetId;
            if (presetId is null)
                return;
            if (_windowModeBox.SelectedItem is string name)
            {
                // "Full screen" means going back to the plain preset. The preset is re-applied
                // only if a window mode is currently applied, so selecting it when already full
                // screen does nothing. Any other name is applied as a window mode of the preset.
                if (name == "Full screen")
                {
                    if (_viewModel.AppliedWindowMode.Length > 0)
                        _viewModel.ApplyPreset(presetId);
                }
                else
                    _viewModel.ApplyWindowMode(presetId, name);
            }
        };
        panel.Children.Add(Field("Window", _windowModeBox));

        // The keyboard labels are passed to the view model as they are. UpdateScenarioControls
        // selects KeyboardPreviewLabel, which must match one of them.
        _keyboardModeBox.ItemsSource = new[] { "Docked keyboard", "Floating keyboard" };
        _keyboardModeBox.SelectionChanged += (_, _) =>
        {
            if (_suppressScenarioControls || _viewModel is null)
                return;
            if (_keyboardModeBox.SelectedItem is string label)
                _viewModel.SetKeyboardPreviewMode(label);
        };
        panel.Children.Add(Field("Keyboard", _keyboardModeBox));

        // Text sizes are shown by label and mapped back to their token through TextScaleChoices
        // when selected.
        _textScaleLabelBox.ItemsSource = MobilePageDesignerViewModel.TextScaleChoices.Select(
            choice => choice.Label).ToArray();
        _textScaleLabelBox.SelectionChanged += (_, _) =>
        {
            if (_suppressScenarioControls || _viewModel is null)
                return;
            if (_textScaleLabelBox.SelectedItem is string label
                && MobilePageDesignerViewModel.TextScaleChoices.FirstOrDefault(
                    choice => choice.Label == label) is var (_, token))
                _viewModel.SetTextScaleToken(token);
        };
        panel.Children.Add(Field("Text size", _textScaleLabelBox));

        // Index 1 is right to left. Any other index, including -1 when nothing is selected, maps
        // to left to right.
        _directionBox.ItemsSource = new[] { "Left to right", "Right to left" };
        _directionBox.SelectionChanged += (_, _) =>
        {
            if (_suppressScenarioControls || _viewModel is null)
                return;
            _viewModel.SetDirection(_directionBox.SelectedIndex == 1
                ? MobileLayoutDirection.RightToLeft
                : MobileLayoutDirection.LeftToRight);
        };
        panel.Children.Add(Field("Reading direction", _directionBox));
        return panel;
    }

    /// <summary>
    /// Puts a small caption to the left of an input, with a right margin so fields placed side by
    /// side in a WrapPanel stay apart.
    /// </summary>
    private static Control Field(string caption, Control input)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        panel.Margin = new(0, 0, 8, 0);
        panel.Children.Add(new TextBlock
        {
            Text = caption,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            Margin = new(0, 0, 3, 0),
        });
        input.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(input);
        return panel;
    }

    /// <summary>
    /// Runs when the data context changes. Gestures and the lasso are cancelled first because their
    /// state refers to the old view model's geometry. The old view model then releases its
    /// presentation and loses all four subscriptions, so it no longer drives this view.
    /// </summary>
    private void Bind()
    {
        CancelLasso();
        CancelDirectManipulation();
        if (_viewModel is not null)
        {
            _viewModel.ReleasePresentation();
            _viewModel.LayoutChanged -= OnDocumentLayoutChanged;
            _viewModel.SelectionChanged -= Render;
            _viewModel.ScenarioChanged -= OnScenarioChanged;
            _viewModel.ViewportChanged -= Render;
        }

        // A data context that is not this view model type leaves an empty canvas and no
        // subscriptions.
        _viewModel = DataContext as MobilePageDesignerViewModel;
        if (_viewModel is null)
        {
            _editorSurface.Children.Clear();
            return;
        }

        _viewModel.LayoutChanged += OnDocumentLayoutChanged;
        _viewModel.SelectionChanged += Render;
        _viewModel.ScenarioChanged += OnScenarioChanged;
        _viewModel.ViewportChanged += Render;
        // The controls are synced to the new scenario, which also redraws, and Render then runs
        // once more.
        OnScenarioChanged();
        Render();
    }

    /// <summary>
    /// A scenario change can move every block, so in-progress gestures and the lasso are dropped
    /// before the controls are synced and the canvas is redrawn.
    /// </summary>
    private void OnScenarioChanged()
    {
        CancelDirectManipulation();
        CancelLasso();
        UpdateScenarioControls();
        Render();
    }

    /// <summary>
    /// A layout change invalidates gesture targets and block positions, so direct manipulation and
    /// the lasso are cancelled before the redraw.
    /// </summary>
    private void OnDocumentLayoutChanged()
    {
        CancelDirectManipulation();
        CancelLasso();
        Render();
    }

    /// <summary>
    /// Copies the view model's scenario into every toolbar and option control. This is done with
    /// _suppressScenarioControls set, so the change events those writes raise are ignored instead
    /// of echoed back.
    /// </summary>
    private void UpdateScenarioControls()
    {
        if (_viewModel is null)
            return;
        MobileDesignerScenario scenario = _viewModel.EditingScenario;
        _suppressScenarioControls = true;
        // Only a preset id that MobileDesignerScenarioPresets can find names a device. No id or an
        // unknown id shows "Custom".
        MobileDesignerScenarioPreset? officialPreset = scenario.PresetId is { } presetId
            ? MobileDesignerScenarioPresets.Find(presetId)
            : null;
        _presetBox.SelectedDeviceName = officialPreset?.DisplayName ?? "Custom";
        _orientationButton.IsChecked = _viewModel.IsLandscape;
        // Preset ids starting with "ipad", in any letter case, get a tablet icon. The tablet glyph
        // is turned -90 degrees in portrait and left unturned in landscape, while the phone glyph
        // is turned 90 degrees in landscape, so each icon shows the current orientation.
        bool iPad = scenario.PresetId?.StartsWith("ipad",
            StringComparison.OrdinalIgnoreCase) == true;
        _orientationIcon.Symbol = iPad ? "Tablet" : "Phone";
        _orientationIcon.RenderTransform = new RotateTransform(
            iPad ? (_viewModel.IsLandscape ? 0 : -90) : (_viewModel.IsLandscape ? 90 : 0));
        var orientationName = _viewModel.IsLandscape ? "Switch to portrait" : "Switch to landscape";
        AutomationProperties.SetName(_orientationButton, orientationName);
        ToolTip.SetTip(_orientationButton, orientationName);
        // Window modes come only from the matched preset. The list always starts with "Full
        // screen", and the box is disabled when the preset offers no other modes.
        var hasWindowModes = officialPreset?.WindowModes is { Count: > 0 };
        _windowModeBox.IsEnabled = hasWindowModes == true;
        _windowModeBox.ItemsSource = hasWindowModes == true
            ? new[] { "Full screen" }.Concat(officialPreset!.WindowModes.Select(mode => mode.ModeName)).ToArray()
            : new[] { "Full screen" };
        // The applied mode is selected only when it appears in the list just built. Otherwise
        // "Full screen" is shown; for example, an applied mode the preset does not list shows
        // "Full screen".
        _windowModeBox.SelectedItem = officialPreset is not null && _viewModel.AppliedWindowMode.Length > 0
            && (_windowModeBox.ItemsSource as IEnumerable<string>)?.Contains(_viewModel.AppliedWindowMode) == true
            ? _viewModel.AppliedWindowMode
            : "Full screen";
        _showKeyboardButton.IsChecked = _viewModel.IsKeyboardShown;
        ToolTip.SetTip(
            _showKeyboardButton,
            _viewModel.IsKeyboardShown ? "Hide keyboard" : "Show keyboard");
        _keyboardModeBox.SelectedItem = _viewModel.KeyboardPreviewLabel;
        _textScaleLabelBox.SelectedItem = _viewModel.CurrentTextScaleLabel;
        _zoomBox.SelectedItem = _viewModel.CurrentZoomLabel;
        // Direction is shown by index: 1 for right to left, 0 otherwise. This matches the handler
        // in BuildPreviewOptions.
        _directionBox.SelectedIndex = scenario.Direction == MobileLayoutDirection.RightToLeft ? 1 : 0;
        _lightPreviewButton.IsChecked = !scenario.IsDarkMode;
        _darkPreviewButton.IsChecked = scenario.IsDarkMode;
        _suppressScenarioControls = false;
    }

    /// <summary>
    /// Keeps a PropertyChanged subscription on at most one window. Passing the same window is a
    /// no-op, so attaching twice does not subscribe twice.
    /// </summary>
    private void ObservePresentationWindow(Window? window)
    {
        if (ReferenceEquals(_presentationWindow, window))
            return;
        if (_presentationWindow is not null)
            _presentationWindow.PropertyChanged -= OnPresentationWindowChanged;
        _presentationWindow = window;
        if (window is not null)
            window.PropertyChanged += OnPresentationWindowChanged;
    }

    /// <summary>
    /// Render skips work while its window is hidden, so the canvas is redrawn as soon as the window
    /// becomes visible again.
    /// </summary>
    private void OnPresentationWindowChanged(object? sender,
        AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == IsVisibleProperty && _presentationWindow?.IsVisible == true)
            Render();
    }

    /// <summary>
    /// Entry point for every redraw. It does nothing without a view model or while inside a hidden
    /// Window, then updates the load diagnostic, the canvas and the notice list.
    /// </summary>
    private void Render()
    {
        if (_viewModel is null)
            return;
        if (TopLevel.GetTopLevel(this) is Window { IsVisible: false })
            return;

        var diagnostic = _viewModel.LoadDiagnostic;
        var hasDiagnostic = diagnostic.Length > 0;
        _diagnosticText.IsVisible = hasDiagnostic;
        _diagnosticText.Text = hasDiagnostic
            ? $"The saved layout could not be loaded: {diagnostic}"
            : "";
        // Without a valid document only the device frame is hidden. The diagnostic and notices are
        // still updated, so the load error stays visible.
        if (!_viewModel.HasValidDocument)
        {
            _deviceFrame.IsVisible = false;
        }
        else
        {
            RenderViewport();
        }

        RenderNotices();
    }

    /// <summary>
    /// Rebuilds the canvas from nothing. All children are removed, the device frame is sized for
    /// the current zoom, and then, in z-order, the measurement overlay, shaded unavailable areas,
    /// status or navigation bar, groups, lock badges, keyboard, caret or resize badge, and lasso
    /// are added.
    /// </summary>
    private void RenderViewport()
    {
        var surface = _editorSurface;
        surface.Children.Clear();
        _deviceFrame.IsVisible = true;
        var scenario = _viewModel!.EditingScenario;
        var isDark = scenario.IsDarkMode;
        // Negative viewport sizes are clamped to 0. The device outline adds a bezel on each side;
        // for example, a 390 by 844 phone viewport with a 12 bezel gives a 414 by 868 device.
        var width = Math.Max(0, scenario.ViewportWidth);
        var height = Math.Max(0, scenario.ViewportHeight);
        var iPad = scenario.PresetId?.StartsWith("ipad",
            StringComparison.OrdinalIgnoreCase) == true;
        // Presets whose id starts with "ipad" get a 20 bezel and a 6 screen radius. Every other
        // scenario gets a 12 bezel and a 24 screen radius.
        var bezel = iPad ? 20.0 : 12.0;
        var screenRadius = iPad ? 6.0 : 24.0;
        var deviceWidth = width + 2 * bezel;
        var deviceHeight = height + 2 * bezel;

        // The area behind the page is black in dark mode and light gray otherwise.
        _editorFrame.Background = new SolidColorBrush(
            isDark ? Color.FromRgb(0, 0, 0) : Color.FromRgb(242, 242, 247));
        if (!ReferenceEquals(_editorFrame.Child, surface))
            _editorFrame.Child = surface;

        var scroller = _editorScroller;
        var host = _editorScaleHost;
        double scale;
        // A fixed zoom percent does not depend on the scroller's size, so zeros are passed for the
        // space and device sizes. Fit needs the scroller to be over 48 in both directions; before
        // that, the device frame is hidden and drawing stops. Fit then measures the device against
        // the scroller size minus a 48 margin.
        if (_viewModel.ZoomPercent is { } percent)
            scale = MobilePageDesignerViewModel.ComputeDisplayScale(
                0, 0, 0, 0, percent);
        else if (scroller.Bounds.Width <= 48 || scroller.Bounds.Height <= 48)
        {
            _deviceFrame.IsVisible = false;
            return;
        }
        else
        {
            scale = MobilePageDesignerViewModel.ComputeDisplayScale(
                Math.Max(0, scroller.Bounds.Width - 48),
                Math.Max(0, scroller.Bounds.Height - 48),
                deviceWidth, deviceHeight, null);
        }
        // The screen frame is the viewport scaled and rounded up, and the device frame adds the
        // scaled bezel on each side. For example, width 390 at scale 0.5 gives 195, plus 2×12×0.5,
        // which is 207. The border of 2×scale plus padding of (bezel−2)×scale adds up to exactly
        // one scaled bezel.
        _editorFrame.Width = Math.Ceiling(width * scale);
        _editorFrame.Height = Math.Ceiling(height * scale);
        _deviceFrame.Width = _editorFrame.Width + 2 * bezel * scale;
        _deviceFrame.Height = _editorFrame.Height + 2 * bezel * scale;
        _deviceFrame.BorderThickness = new Thickness(2 * scale);
        _deviceFrame.Padding = new Thickness((bezel - 2) * scale);
        _deviceFrame.CornerRadius = new CornerRadius((screenRadius + bezel) * scale);
        _editorFrame.CornerRadius = new CornerRadius(screenRadius * scale);
        // Clips the canvas to the rounded screen corners so blocks and overlays never draw over
        // the bezel.
        _editorFrame.Clip = new RectangleGeometry(
            new Rect(0, 0, _editorFrame.Width, _editorFrame.Height),
            screenRadius * scale, screenRadius * scale);
        // The canvas keeps the unscaled viewport size and is scaled from its top-left corner.
        // Placement and pointer positions taken relative to the canvas therefore share the same
        // layout units at every zoom.
        surface.Width = width;
        surface.Height = height;
        surface.HorizontalAlignment = HorizontalAlignment.Left;
        surface.VerticalAlignment = VerticalAlignment.Top;
        surface.RenderTransform = new ScaleTransform(scale, scale);
        surface.RenderTransformOrigin = RelativePoint.TopLeft;

        // The device is centred when the whole device plus the host margins fits in the scroller.
        // Otherwise it is pinned top-left so scrolling can reach every edge. This runs only once
        // the scroller has a size.
        if (scroller.Bounds.Width > 0 || scroller.Bounds.Height > 0)
        {
            var insideScroller = _deviceFrame.Width + host.Margin.Left + host.Margin.Right
                    <= scroller.Bounds.Width
                && _deviceFrame.Height + host.Margin.Top + host.Margin.Bottom
                    <= scroller.Bounds.Height;
            host.HorizontalAlignment = insideScroller ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            host.VerticalAlignment = insideScroller ? VerticalAlignment.Center : VerticalAlignment.Top;
        }

        // The measurement overlay is a single control owned by the view model. A control can have
        // only one parent, so it is detached from any other canvas before being added here at the
        // origin. Being added first, it sits beneath everything drawn later.
        var overlayHost = _viewModel.Measurements.Host;
        if (overlayHost.Parent is Canvas previousOverlayParent && previousOverlayParent != surface)
            previousOverlayParent.Children.Remove(overlayHost);
        Canvas.SetLeft(overlayHost, 0);
        Canvas.SetTop(overlayHost, 0);
        surface.Children.Add(overlayHost);

        // With no arrangement, only the measurement overlay is left on the canvas.
        var result = _viewModel.EvaluateEditingArrangement();
        if (result is null)
            return;
        DrawContentArea(result.Geometry.Padded);
        DrawStatusBar();

        // Group guides show during a palette drag, while anything is selected, or while an
        // insertion target exists.
        var showBounds = _paletteDragActive
            || _viewModel.Session.SelectedControlIds.Count > 0
            || _viewModel.Session.InsertionTarget is not null;
        DrawGroup(result, result.Primary, MobileLayoutGroupSlot.Primary, showBounds,
            result.Geometry.Padded, result.Arrangement == MobileLayoutArrangement.Compact);
        DrawGroup(result, result.Secondary, MobileLayoutGroupSlot.Secondary, showBounds,
            result.Geometry.Padded, result.Arrangement == MobileLayoutArrangement.Compact);
        // Lock badges are drawn after both groups because they are found by scanning the block
        // Borders already on the canvas. The lasso comes last so it sits on top.
        DrawLockBadges();
        DrawKeyboard();
        DrawDirectManipulation(result);
        DrawLasso();
    }

    /// <summary>
    /// Adds a lock badge to the top-right of each locked block. Blocks are found as canvas Borders
    /// with a Guid tag and a positive size, keeping the first Border per id. The list is copied to
    /// an array first because badges are added to the same children collection during the loop.
    /// </summary>
    private void DrawLockBadges()
    {
        var document = _viewModel!.Document;
        foreach (var block in _editorSurface.Children.OfType<Border>()
            .Where(block => block.Tag is Guid && block.Width > 0 && block.Height > 0)
            .DistinctBy(block => block.Tag)
            .ToArray())
        {
            var id = (Guid)block.Tag!;
            // An id counts as locked if it is a locked control, a locked row or a locked column in
            // the document.
            var locked = (document.Controls.TryGetValue(id, out var control) && control.IsDesignerLocked)
                || (document.Rows.TryGetValue(id, out var row) && row.IsDesignerLocked)
                || (document.Columns.TryGetValue(id, out var column) && column.IsDesignerLocked);
            if (!locked)
                continue;
            // The badge is at most 18 and never larger than the block; the icon is 2 smaller,
            // capped at 15 and never below 0. For a 40 by 12 block the badge is 12, the icon is
            // 10, and the badge sits 26 from the block's left and 0 from its top.
            var idealSize = Math.Min(18, Math.Min(block.Width, block.Height));
            var size = Math.Min(15, Math.Max(0, idealSize - 2));
            var icon = DesignerToolbarIcons.CreateLockIcon();
            icon.Width = icon.Height = size;
            // Recolours the lock icon to the badge foreground: strokes that are set, and fills
            // that are set and not transparent, so open shapes stay open.
            foreach (var shape in ((Canvas)icon.Child!).Children.OfType<Shape>())
            {
                if (shape.Stroke is not null)
                    shape.Bind(Shape.StrokeProperty,
                        shape.GetResourceObservable("DesignerLockedBadgeForeground"));
                if (shape.Fill is not null && shape.Fill != Brushes.Transparent)
                    shape.Bind(Shape.FillProperty,
                        shape.GetResourceObservable("DesignerLockedBadgeForeground"));
            }
            // The badge's tag is a string, not a Guid, so later Guid-tag scans such as the lasso
            // hit test skip it.
            Border badge = new()
            {
                Name = "MobileDesignerLockBadge",
                Tag = id.ToString(),
                Width = idealSize,
                Height = idealSize,
                CornerRadius = new(3),
                BorderThickness = new(1),
                Child = icon,
                ClipToBounds = true,
                IsHitTestVisible = false,
            };
            badge.Bind(Border.BackgroundProperty,
                badge.GetResourceObservable("DesignerLockedBadgeBackground"));
            badge.Bind(Border.BorderBrushProperty,
                badge.GetResourceObservable("DesignerLockedBadgeBorder"));
            Canvas.SetLeft(badge, Canvas.GetLeft(block) + Math.Max(0, block.Width - idealSize - 2));
            Canvas.SetTop(badge, Canvas.GetTop(block) + Math.Min(2, Math.Max(0, block.Height - idealSize)));
            _editorSurface.Children.Add(badge);
        }
    }

    /// <summary>
    /// Draws one layout group: an optional dashed-in guide with its slot label, one transparent hit
    /// block per visible arranged item, resize handles on a selected leaf, and placeholders for
    /// empty rows. Every block is tagged with its id and calls OnControlPointerPressedAsync when
    /// pressed.
    /// </summary>
    private void DrawGroup(MobileArrangementResult arrangement, MobileArrangedGroup? group,
        MobileLayoutGroupSlot slot, bool showBounds, MobileLayoutRect contentArea, bool compact)
    {
        var layoutDocument = _viewModel?.Document;
        // canReveal is true when the slot lists any row id. Such a slot is still drawn without an
        // arranged group so its empty rows get placeholders.
        var canReveal = layoutDocument?.ControlIdsForSlot(slot).Any(
            id => layoutDocument.Rows.ContainsKey(id)) == true;
        // A group with nothing arranged, no insertion target in this slot and no rows to reveal
        // draws nothing at all.
        if (group is null && _viewModel!.Session.InsertionTarget?.Group != slot
            && !canReveal)
            return;

        var surface = _editorSurface;
        if (showBounds)
        {
            Border groupGuide = new()
            {
                Name = $"{slot}GroupGuide",
                IsHitTestVisible = false,
                BorderThickness = new(1),
                CornerRadius = new(4),
                Opacity = .8,
            };
            groupGuide.Bind(Border.BorderBrushProperty,
                groupGuide.GetResourceObservable("DesignerControlBorder"));
            // A missing group falls back to the whole content area. In compact layout the bounds
            // move up by the group's scroll, and the result is clipped to the content area.
            var groupBounds = group?.Bounds ?? contentArea;
            if (compact && group is not null)
                groupBounds = groupBounds with { Y = groupBounds.Y - group.ActualScroll };
            var clippedBounds = MobileContentGeometry.Clip(groupBounds, contentArea);
            // If clipping leaves nothing but this slot is the insertion target, the whole content
            // area is used so the drop zone stays visible.
            if (clippedBounds.IsEmpty && _viewModel!.Session.InsertionTarget?.Group == slot)
                clippedBounds = contentArea;
            if (!clippedBounds.IsEmpty)
            {
                Place(surface, groupGuide, clippedBounds);
                surface.Children.Add(groupGuide);
                TextBlock groupLabel = new()
                {
                    Text = $"{slot}",
                    FontSize = 10,
                    IsHitTestVisible = false,
                };
                groupLabel.Bind(TextBlock.ForegroundProperty,
                    groupLabel.GetResourceObservable("SecondaryText"));
                Canvas.SetLeft(groupLabel, clippedBounds.X + 4);
                // The slot label sits 14 above the guide, but never above the top of the canvas.
                Canvas.SetTop(groupLabel, Math.Max(0, clippedBounds.Y - 14));
                surface.Children.Add(groupLabel);
            }
        }

        // Without an arranged group there are no item blocks, only placeholders for empty rows.
        if (group is null)
        {
            DrawEmptyRowPlaceholders(arrangement, slot);
            return;
        }
        var document = _viewModel!.Document;

        // Each arranged item is classified in turn: an expander's content placeholder, a column, a
        // row inside a column, a top-level row, and finally a leaf control. Items with zero
        // visible width or height are skipped in every branch.
        foreach (var row in group.Rows)
        {
            // An empty placeholder under an expander is drawn as "expander content" under the
            // expander's own id and name, so clicking it selects the expander.
            if (row.IsPlaceholderRow && row.ParentRowId is { } placeholderParentId
                && document.Controls.TryGetValue(placeholderParentId, out var placeholderParent)
                && placeholderParent.IsExpander)
            {
                if (row.VisibleBounds.Width <= 0 || row.VisibleBounds.Height <= 0)
                    continue;
                DrawEmptyContainerPlaceholder(placeholderParent.Id, placeholderParent.Name,
                    "expander content", placeholderParent.IsDesignerLocked, row.VisibleBounds);
                continue;
            }

            if (document.Columns.TryGetValue(row.ControlId, out var column))
            {
                if (row.VisibleBounds.Width <= 0 || row.VisibleBounds.Height <= 0)
                    continue;
                if (row.IsPlaceholderRow)
                {
                    DrawEmptyContainerPlaceholder(
                        row.ControlId, column.Name, "column",
                        column.IsDesignerLocked, row.VisibleBounds);
                    continue;
                }
                var columnSelected = _viewModel.IsSelected(row.ControlId);
                Border columnBlock = new()
                {
                    Tag = row.ControlId,
                    Background = Brushes.Transparent,
                    BorderThickness = new(columnSelected ? 2 : 0),
                    CornerRadius = new(2),
                    Opacity = _gesture == GestureKind.Reorder && _movingIds.Contains(row.ControlId) ? .45 : 1,
                };
                columnBlock.Bind(Border.BorderBrushProperty,
                    columnBlock.GetResourceObservable("DesignerSelectionBorder"));
                ToolTip.SetTip(columnBlock,
                    $"{column.Name} (Column){(column.IsDesignerLocked ? " [locked]" : "")}");
                columnBlock.PointerPressed += async (_, args) =>
                    await OnControlPointerPressedAsync(columnBlock, row.ControlId, args);
                Place(surface, columnBlock, row.VisibleBounds);
                surface.Children.Add(columnBlock);
                continue;
            }
            if (document.Rows.TryGetValue(row.ControlId, out var designerRow))
            {
                // A row that is a cell of a column gets its own block, or an "empty row"
                // placeholder when it has no content.
                if (row.IsRowCell && row.ParentRowId is { } parentId && document.Columns.ContainsKey(parentId))
                {
                    if (row.IsPlaceholderRow)
                    {
                        if (row.VisibleBounds.Width <= 0 || row.VisibleBounds.Height <= 0)
                            continue;
                        DrawEmptyContainerPlaceholder(
                            row.ControlId, designerRow.Name, "row",
                            designerRow.IsDesignerLocked, row.VisibleBounds);
                        continue;
                    }
                    var nestedRowSelected = _viewModel.IsSelected(row.ControlId);
                    Border nestedBlock = new()
                    {
                        Tag = row.ControlId,
                        Background = Brushes.Transparent,
                        BorderThickness = new(nestedRowSelected ? 2 : 0),
                        CornerRadius = new(2),
                        Opacity = _gesture == GestureKind.Reorder && _movingIds.Contains(row.ControlId) ? .45 : 1,
                    };
                    nestedBlock.Bind(Border.BorderBrushProperty,
                        nestedBlock.GetResourceObservable("DesignerSelectionBorder"));
                    ToolTip.SetTip(nestedBlock,
                        $"{designerRow.Name} (Row){(designerRow.IsDesignerLocked ? " [locked]" : "")}");
                    nestedBlock.PointerPressed += async (_, args) =>
                        await OnControlPointerPressedAsync(nestedBlock, row.ControlId, args);
                    Place(surface, nestedBlock, row.VisibleBounds);
                    surface.Children.Add(nestedBlock);
                    continue;
                }
                // Only top-level rows that are neither cells nor placeholders get a block here.
                // Placeholder rows are drawn later by DrawEmptyRowPlaceholders, and cells of a
                // non-column parent draw nothing.
                if (!row.IsRowCell && !row.IsPlaceholderRow)
                {
                    var rowSelected = _viewModel.IsSelected(row.ControlId);
                    var bounds = row.VisibleBounds;
                    if (bounds.Width <= 0 || bounds.Height <= 0)
                        continue;
                    Border rowBlock = new()
                    {
                        Tag = row.ControlId,
                        Background = Brushes.Transparent,
                        BorderThickness = new(rowSelected ? 2 : 0),
                        CornerRadius = new(2),
                        Opacity = _gesture == GestureKind.Reorder && _movingIds.Contains(row.ControlId) ? .45 : 1,
                    };
                    rowBlock.Bind(Border.BorderBrushProperty,
                        rowBlock.GetResourceObservable("DesignerSelectionBorder"));
                    ToolTip.SetTip(rowBlock,
                        $"{designerRow.Name} (Row){(designerRow.IsDesignerLocked ? " [locked]" : "")}");
                    rowBlock.PointerPressed += async (_, args) =>
                        await OnControlPointerPressedAsync(rowBlock, row.ControlId, args);
                    Place(surface, rowBlock, bounds);
                    surface.Children.Add(rowBlock);
                }
                continue;
            }
            // Ids that are not controls in the document are skipped.
            if (!document.Controls.TryGetValue(row.ControlId, out var control))
                continue;
            var selected = _viewModel.IsSelected(row.ControlId);
            var visibleBounds = row.VisibleBounds;
            if (visibleBounds.Width <= 0 || visibleBounds.Height <= 0)
                continue;
            // Unselected hidden controls and unselected labels with empty Text get a dashed
            // outline so they can still be found. The border is 2 when selected, 1 for a visible
            // canvas control, and 0 otherwise.
            var isHidden = _viewModel.Measurements.IsHidden(control.Id);
            var badge = !selected && (isHidden
                || (control.Type == MobileLayoutControlType.Label
                    && MobileInitialProperties.ValueFor(control, "Text").Length == 0));
            Border block = new()
            {
                Tag = row.ControlId,
                Background = Brushes.Transparent,
                BorderThickness = new(selected ? 2 : !isHidden && control.Type == MobileLayoutControlType.Canvas ? 1 : 0),
                ClipToBounds = isHidden,
                Opacity = _gesture == GestureKind.Reorder && _movingIds.Contains(row.ControlId) ? .45 : 1,
            };
            block.Bind(Border.BorderBrushProperty,
                block.GetResourceObservable(selected ? "DesignerSelectionBorder" : "DesignerControlBorder"));
            if (badge)
            {
                Rectangle border = new()
                {
                    StrokeThickness = 1,
                    StrokeDashArray = [4, 3],
                    Fill = Brushes.Transparent,
                    IsHitTestVisible = false,
                };
                border.Bind(Shape.StrokeProperty, border.GetResourceObservable("DesignerControlBorder"));
                block.Child = border;
            }
            // For a hidden control, the dashed outline is moved into a Grid under a "[hidden]"
            // caption. The block clips so the caption cannot spill out of it.
            if (isHidden)
            {
                Grid hiddenContainer = new();
                if (block.Child is { } image)
                {
                    block.Child = null;
                    hiddenContainer.Children.Add(image);
                }
                TextBlock hidden = new()
                {
                    Text = $"{control.Name} ({control.Type}) [hidden]",
                    FontSize = 10,
                    IsHitTestVisible = false,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                hidden.Bind(TextBlock.ForegroundProperty,
                    hidden.GetResourceObservable("SecondaryText"));
                hiddenContainer.Children.Add(hidden);
                block.Child = hiddenContainer;
            }
            ToolTip.SetTip(block,
                $"{control.Name} ({control.Type}){(control.IsDesignerLocked ? " [locked]" : "")}{(isHidden ? " [hidden]" : "")}");
            block.PointerPressed += async (_, args) =>
                await OnControlPointerPressedAsync(block, row.ControlId, args);
            Place(surface, block, visibleBounds);
            surface.Children.Add(block);

            // Handles are added only to a selected leaf while no gesture or palette drag is
            // active. Being added after the block puts them on top of it for hit testing.
            if (selected && _gesture == GestureKind.None && !_paletteDragActive)
                AddResizeHandles(surface, document, visibleBounds, row.ControlId, control.Type);
        }

        // Empty-row placeholders are drawn after the arranged items of the group.
        DrawEmptyRowPlaceholders(arrangement, slot);

    }

    /// <summary>
    /// Draws a dashed "empty row" box for each frame that GroupItemFrames marks as a placeholder.
    /// Each such id is looked up with the Rows indexer, so it must be a row. The 44 minimum height
    /// keeps an empty row big enough to click and drop onto.
    /// </summary>
    private void DrawEmptyRowPlaceholders(MobileArrangementResult arrangement,
        MobileLayoutGroupSlot slot)
    {
        var document = _viewModel!.Document;
        if (document is null)
            return;
        var surface = _editorSurface;
        foreach (var item in MobileRowAuthoring.GroupItemFrames(document, arrangement, slot)
            .Where(frame => frame.IsPlaceholder))
        {
            var designerRow = document.Rows[item.Id];
            var selected = _viewModel.IsSelected(item.Id);
            Border placeholder = new()
            {
                Tag = item.Id,
                Background = Brushes.Transparent,
                BorderThickness = new(selected ? 1 : 0),
                CornerRadius = new(2),
                MinHeight = 44,
            };
            placeholder.Bind(Border.BorderBrushProperty,
                placeholder.GetResourceObservable(selected ? "DesignerSelectionBorder" : "DesignerControlBorder"));
            Grid content = new();
            // A selected placeholder shows a 1-wide selection border instead of the dashed
            // outline.
            if (!selected)
            {
                Rectangle border = new()
                {
                    StrokeThickness = 1,
                    StrokeDashArray = [4, 3],
                    Fill = Brushes.Transparent,
                    IsHitTestVisible = false,
                };
                border.Bind(Shape.StrokeProperty,
                    border.GetResourceObservable("DesignerControlBorder"));
                content.Children.Add(border);
            }
            TextBlock label = new()
            {
                Text = $"{designerRow.Name} (empty row)",
                FontSize = 10,
                IsHitTestVisible = false,
            };
            label.Bind(TextBlock.ForegroundProperty,
                label.GetResourceObservable("SecondaryText"));
            content.Children.Add(label);
            placeholder.Child = content;
            ToolTip.SetTip(placeholder,
                $"{designerRow.Name} (Row){(designerRow.IsDesignerLocked ? " [locked]" : "")}");
            placeholder.PointerPressed += async (_, args) =>
                await OnControlPointerPressedAsync(placeholder, item.Id, args);
            Place(surface, placeholder, item.Frame);
            surface.Children.Add(placeholder);
        }
    }

    /// <summary>
    /// Draws a dashed placeholder for an empty column, row or expander area. It is tagged with the
    /// container's id, so clicking it selects the container. kind must not be empty, because the
    /// tooltip capitalises its first character; for example, "expander content" becomes "Expander
    /// content".
    /// </summary>
    private void DrawEmptyContainerPlaceholder(Guid id,
        string name, string kind, bool locked, MobileLayoutRect bounds)
    {
        var surface = _editorSurface;
        var selected = _viewModel!.IsSelected(id);
        Border placeholder = new()
        {
            Tag = id,
            Background = Brushes.Transparent,
            BorderThickness = new(selected ? 1 : 0),
            CornerRadius = new(2),
        };
        placeholder.Bind(Border.BorderBrushProperty,
            placeholder.GetResourceObservable(selected ? "DesignerSelectionBorder" : "DesignerControlBorder"));
        Grid content = new();
        if (!selected)
        {
            Rectangle border = new()
            {
                StrokeThickness = 1,
                StrokeDashArray = [4, 3],
                Fill = Brushes.Transparent,
                IsHitTestVisible = false,
            };
            border.Bind(Shape.StrokeProperty,
                border.GetResourceObservable("DesignerControlBorder"));
            content.Children.Add(border);
        }
        TextBlock label = new()
        {
            Text = $"{name} (empty {kind})",
            FontSize = 10,
            IsHitTestVisible = false,
        };
        label.Bind(TextBlock.ForegroundProperty,
            label.GetResourceObservable("SecondaryText"));
        content.Children.Add(label);
        placeholder.Child = content;
        ToolTip.SetTip(placeholder,
            $"{name} ({char.ToUpperInvariant(kind[0])}{kind[1..]}){(locked ? " [locked]" : "")}");
        placeholder.PointerPressed += async (_, args) =>
            await OnControlPointerPressedAsync(placeholder, id, args);
        Place(surface, placeholder, bounds);
        surface.Children.Add(placeholder);
    }
    /// <summary>
    /// Shades the parts of the viewport outside the content area and outlines the content area.
    /// Content lying fully outside the viewport shades the whole viewport.
    /// </summary>
    private void DrawContentArea(MobileLayoutRect content)
    {
        void Shade(MobileLayoutRect rectangle)
        {
            if (rectangle.IsEmpty)
                return;
            Border shade = new()
            {
                Name = "MobileUnavailableArea",
                IsHitTestVisible = false,
            };
            shade.Bind(Border.BackgroundProperty,
                shade.GetResourceObservable("MobileDesignerUnavailableFill"));
            Place(_editorSurface, shade, rectangle);
            _editorSurface.Children.Add(shade);
        }

        var scenario = _viewModel!.EditingScenario;
        var viewport = new MobileLayoutRect(0, 0, scenario.ViewportWidth, scenario.ViewportHeight);
        var clipped = MobileContentGeometry.Clip(content, viewport);
        if (clipped.IsEmpty)
        {
            Shade(viewport);
            return;
        }
        // Top and bottom bands span the full width, and left and right bands fill the gap between
        // them. For a 390 by 844 viewport with content (16,47,358,763), the bands are 47 high at
        // the top, 34 at the bottom, and 16 wide on each side.
        Shade(new MobileLayoutRect(0, 0, viewport.Width, clipped.Y));
        Shade(new MobileLayoutRect(0, clipped.Bottom, viewport.Width,
            Math.Max(0, viewport.Height - clipped.Bottom)));
        Shade(new MobileLayoutRect(0, clipped.Y, clipped.X, clipped.Height));
        Shade(new MobileLayoutRect(clipped.Right, clipped.Y,
            Math.Max(0, viewport.Width - clipped.Right), clipped.Height));

        Border border = new() { Name = "MobileContentArea", BorderThickness = new(1), IsHitTestVisible = false };
        border.Bind(Border.BorderBrushProperty,
            border.GetResourceObservable("MobileDesignerContentBorder"));
        Place(_editorSurface, border, clipped);
        _editorSurface.Children.Add(border);
    }

    /// <summary>
    /// Draws a static status bar in the top safe inset. A scenario with a navigation-bar placement
    /// draws the side bar instead. The bar needs a top inset of at least 20 and a viewport at least
    /// 240 wide.
    /// </summary>
    private void DrawStatusBar()
    {
        MobileDesignerScenario scenario = _viewModel!.EditingScenario;
        if (scenario.NavigationBarPlacement != MobileNavigationBarPlacement.None)
        {
            DrawVerticalBar();
            return;
        }
        var height = Math.Min(scenario.SafeInsetTop, scenario.ViewportHeight);
        if (height < 20 || scenario.ViewportWidth < 240)
            return;

        Grid bar = new()
        {
            Name = "MobileStatusBar",
            ColumnDefinitions = new("*,Auto,*"),
            IsHitTestVisible = false,
            ClipToBounds = true,
        };
        var foreground = bar.GetResourceObservable(scenario.IsDarkMode
            ? "MobileDesignerStatusOnDark"
            : "MobileDesignerStatusOnLight");
        TextBlock Label(string text, string name)
        {
            TextBlock label = new()
            {
                Name = name,
                Text = text,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.Bind(TextBlock.ForegroundProperty, foreground);
            return label;
        }
        SystemSymbolIcon Symbol(string symbol, double width)
        {
            SystemSymbolIcon icon = new()
            {
                Symbol = symbol,
                Width = width,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center,
            };
            icon.Bind(TemplatedControl.ForegroundProperty, foreground);
            return icon;
        }

        StackPanel signal = new() { Orientation = Orientation.Horizontal, Spacing = 5 };
        signal.Children.Add(Label("Carrier", "MobileStatusCarrier"));
        signal.Children.Add(Symbol("WiFiMedium", 15));
        bar.Children.Add(signal);

        TextBlock clock = Label("9:41", "MobileStatusClock");
        clock.FontWeight = FontWeight.SemiBold;
        Grid.SetColumn(clock, 1);
        bar.Children.Add(clock);

        SystemSymbolIcon battery = Symbol("BatteryHigh", 25);
        battery.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(battery, 2);
        bar.Children.Add(battery);

        // The bar is 20 high, centred in the inset, and inset 24 from each side. With a 47 inset
        // its top is at 13.5.
        Place(_editorSurface, bar, new(24, (height - 20) / 2, scenario.ViewportWidth - 48, 20));
        _editorSurface.Children.Add(bar);
    }

    /// <summary>
    /// Draws the project's navigation in the side safe inset as a themed preview. The tab list, the
    /// selected tab and the page stacks come from the project's navigation root and the page being
    /// edited.
    /// </summary>
    private void DrawVerticalBar()
    {
        MobileDesignerScenario scenario = _viewModel!.EditingScenario;
        var right = scenario.NavigationBarPlacement == MobileNavigationBarPlacement.Right;
        // In left-to-right mode a right-side bar fills the trailing inset and a left-side bar the
        // leading inset; right-to-left mode swaps the two.
        var visibleWidth = scenario.Direction == MobileLayoutDirection.LeftToRight
            ? (right ? scenario.SafeInsetTrailing : scenario.SafeInsetLeading)
            : (right ? scenario.SafeInsetLeading : scenario.SafeInsetTrailing);

        var navigation = _viewModel.Project?.Metadata.MobileNavigation?.Root;
        // A TabBar root contributes its children as tabs, any other root is a single tab, and no
        // root means no tabs.
        List<MobileNavigationNode> tabs = navigation?.Kind == MobileNavigationNodeKind.TabBar
            ? navigation.Children
            : navigation is null ? [] : [navigation];
        var currentId = _viewModel.Document?.PageId;
        // The selected tab is the first one containing the current page. Otherwise it is the
        // root's initial tab, and if that is missing too, index 0.
        var selectedTab = tabs.FindIndex(node => NodeContainsSource(node, currentId));
        if (selectedTab < 0)
            selectedTab = Math.Max(0, tabs.FindIndex(node => node.Id == navigation?.InitialTabId));
        var stacks = tabs.Select(node => new MobileStackSnapshot(
            node.Id, node.Header,
            [new(Guid.Empty, currentId, "", 0)],
            MobileNavigationIcons.TryGetSymbol(node.Icon, out var symbol)
                ? new MobileTabIconSnapshot(symbol.Value, null) : null)).ToList();
        // Without tabs, one untitled stack holding the current page is still shown.
        if (stacks.Count == 0)
            stacks.Add(new(Guid.Empty, "", [new(Guid.Empty, currentId, "", 0)], null));

        // RootSource follows first children down to the first Page node and returns its source.
        Guid? RootSource(MobileNavigationNode node) =>
            node.Kind == MobileNavigationNodeKind.Page ? node.SourceId
                : node.Children.Count > 0 ? RootSource(node.Children[0]) : null;
        var selectedSource = tabs.Count > 0 ? RootSource(tabs[selectedTab]) : null;
        // When the selected tab starts at a different page, that page is placed under the current
        // one; for example, root A and current page B give the stack [A, B].
        if (selectedSource != currentId && selectedSource is not null)
        {
            var s = stacks[selectedTab];
            stacks[selectedTab] = s with
            {
                Pages = [new MobilePageSnapshot(Guid.Empty, selectedSource, "", 0), s.Pages[0]],
            };
        }

        MobilePreviewVerticalBar preview = new();
        // The preview is wrapped in a theme scope forced to the scenario's light or dark mode with
        // the Cupertino theme, so it does not follow the app's own theme. It ignores hits.
        ThemeVariantScope overlayHost = new()
        {
            Child = preview,
            IsHitTestVisible = false,
            RequestedThemeVariant = scenario.IsDarkMode
                ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light,
        };
        overlayHost.Styles.Add(new CupertinoTheme());
        preview.Present(new(stacks, selectedTab, navigation?.Kind == MobileNavigationNodeKind.TabBar,
                tabs.Any(node => node.Kind == MobileNavigationNodeKind.Stack)),
            scenario.PresetId == "iphone-duo",
            scenario.ViewportWidth > scenario.ViewportHeight);
        // The bar sits on the chosen edge, with its height running down to the bottom safe inset.
        Place(_editorSurface, overlayHost, new(
            right ? scenario.ViewportWidth - visibleWidth : 0, 0,
            visibleWidth, Math.Max(0, scenario.ViewportHeight - scenario.SafeInsetBottom)));
        _editorSurface.Children.Add(overlayHost);
    }

    /// <summary>
    /// Searches depth-first, returning true if the node or any descendant has the given source id.
    /// </summary>
    internal static bool NodeContainsSource(MobileNavigationNode node, Guid? source) =>
        node.SourceId == source || node.Children.Any(child => NodeContainsSource(child, source));

    /// <summary>
    /// Draws the keyboard preview at the scenario's keyboard rectangle. Nothing is drawn when the
    /// keyboard is unavailable or its height is not positive.
    /// </summary>
    private void DrawKeyboard()
    {
        var surface = _editorSurface;
        var scenario = _viewModel!.EditingScenario;
        if (scenario.KeyboardClassification == MobileKeyboardClassification.Unavailable
            || scenario.KeyboardHeight <= 0)
            return;
        // Only a floating keyboard takes hits. A docked one lets presses through to the blocks
        // underneath.
        Border keyboard = new()
        {
            Name = "MobileKeyboardPreview",
            IsHitTestVisible = scenario.KeyboardClassification == MobileKeyboardClassification.Floating,
            BorderThickness = new(1),
            Child = new TextBlock { Text = "Keyboard", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        keyboard.Bind(Border.BackgroundProperty,
            keyboard.GetResourceObservable("MobileDesignerKeyboardFill"));
        keyboard.Bind(Border.BorderBrushProperty,
            keyboard.GetResourceObservable("MobileDesignerContentBorder"));
        ((TextBlock)keyboard.Child).Bind(TextBlock.ForegroundProperty,
            keyboard.GetResourceObservable("DesignerControlText"));
        if (scenario.KeyboardClassification == MobileKeyboardClassification.Floating)
        {
            keyboard.Cursor = new(StandardCursorType.SizeAll);
            keyboard.PointerPressed += (_, eventArgs) =>
            {
                // Records where inside the keyboard the press landed and captures the pointer to
                // the canvas, so the canvas's keyboard move and release handlers drive the drag.
                _keyboardGrabOffset = eventArgs.GetPosition(surface)
                    - new Point(scenario.KeyboardX, scenario.KeyboardY);
                eventArgs.Pointer.Capture(surface);
                eventArgs.Handled = true;
            };
        }
        Place(surface, keyboard, new(scenario.KeyboardX, scenario.KeyboardY,
            scenario.KeyboardWidth, scenario.KeyboardHeight));
        surface.Children.Add(keyboard);
    }

    /// <summary>
    /// Rebuilds the notice list. Each notice becomes a button that asks the view model to select
    /// its control by position, and it is disabled when the notice has no control id.
    /// </summary>
    private void RenderNotices()
    {
        _noticeList.Children.Clear();
        foreach (var (notice, index) in _viewModel!.CurrentNotices
            .Select((notice, index) => (notice, index)))
        {
            var button = new Button
            {
                Content = notice.Text,
                FontSize = 11,
                Padding = new(4, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = notice.ControlId is not null,
            };
            button.Click += (_, _) => _viewModel?.SelectControlFromNotice(index);
            _noticeList.Children.Add(button);
        }
    }

    /// <summary>
    /// Positions a control at the rectangle's corner and sizes it, clamping negative sizes to 0.
    /// </summary>
    private static void Place(Canvas surface, Control control, MobileLayoutRect bounds)
    {
        Canvas.SetLeft(control, bounds.X);
        Canvas.SetTop(control, bounds.Y);
        control.Width = Math.Max(0, bounds.Width);
        control.Height = Math.Max(0, bounds.Height);
    }

    /// <summary>
    /// A context click is a right-button press, or on macOS a left-button press with Control held.
    /// </summary>
    private static bool IsContextClick(PointerPressedEventArgs args, Control target)
    {
        var point = args.GetCurrentPoint(target);
        return point.Properties.IsRightButtonPressed
               || (OperatingSystem.IsMacOS()
                   && point.Properties.IsLeftButtonPressed
                   && args.KeyModifiers.HasFlag(KeyModifiers.Control));
    }

    /// <summary>
    /// Ctrl, Shift or Meta makes a click add to or toggle the selection instead of replacing it.
    /// </summary>
    private static bool IsAdditive(KeyModifiers modifiers) =>
        (modifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0;

    /// <summary>
    /// Handles a press on any item block. A pending inspector edit swallows the press. Otherwise it
    /// opens the item's context menu, toggles or sets the selection, runs double-click activation,
    /// or arms a reorder drag. The event is always marked handled so the canvas does not also start
    /// a lasso.
    /// </summary>
    private async Task OnControlPointerPressedAsync(
        Control target, Guid id, PointerPressedEventArgs args)
    {
        if (_viewModel is null || _viewModel.HasPendingInspectorEdit)
        {
            args.Handled = true;
            return;
        }

        if (IsContextClick(args, target))
        {
            // A right-click on an unselected item selects it alone, while one on an
            // already-selected item keeps the multi-selection for the menu. The menu is attached
            // to the canvas before opening.
            if (!_viewModel.IsSelected(id))
                _viewModel.SelectControl(id);
            if (MobileControlEventActivation.CreateContextMenu(this, _viewModel, id) is { } menu)
            {
                _editorSurface.ContextMenu = menu;
                menu.Open(_editorSurface);
            }
        }
        else if (args.GetCurrentPoint(target).Properties.IsLeftButtonPressed)
        {
            // A plain click on an already-selected item keeps the selection, so several items can
            // be dragged together.
            if (IsAdditive(args.KeyModifiers))
                _viewModel.ToggleControlInSelection(id);
            else if (!_viewModel.IsSelected(id))
                _viewModel.SelectControl(id);
            // A non-additive double click runs activation and skips arming a drag.
            if (args.ClickCount >= 2 && !IsAdditive(args.KeyModifiers))
            {
                args.Handled = true;
                await MobileControlEventActivation.DoubleClickAsync(this, _viewModel, id);
                return;
            }
            ArmReorderDrag(id, args);
        }
        args.Handled = true;
    }

    /// <summary>
    /// Handles presses on the bare canvas only. Presses whose source is a block or overlay are
    /// ignored here. A right-click clears the selection and opens the page menu; a left press
    /// starts a lasso.
    /// </summary>
    private void OnSurfacePointerPressed(object? sender, PointerPressedEventArgs args)
    {
        if (!ReferenceEquals(args.Source, _editorSurface) || _viewModel is null
            || _viewModel.HasPendingInspectorEdit)
            return;

        if (IsContextClick(args, _editorSurface))
        {
            _viewModel.ClearSelection();
            if (MobileControlEventActivation.CreatePageContextMenu(this, _viewModel) is { } menu)
            {
                _editorSurface.ContextMenu = menu;
                menu.Open(_editorSurface);
            }
            args.Handled = true;
            return;
        }
        if (!args.GetCurrentPoint(_editorSurface).Properties.IsLeftButtonPressed)
            return;

        // An additive lasso keeps the current selection as its base. A plain lasso starts from
        // nothing. Either way the insertion target is cleared.
        _lassoOriginalSelection = IsAdditive(args.KeyModifiers)
            ? _viewModel.SelectedControlIds.ToArray()
            : [];
        if (!IsAdditive(args.KeyModifiers))
            _viewModel.ClearSelection();
        _viewModel.ClearInsertionTarget();
        _lassoStart = _lassoEnd = args.GetPosition(_editorSurface);
        _lassoPointer = args.Pointer;
        // Capturing to the canvas keeps move and release events coming while the pointer crosses
        // blocks or leaves the canvas.
        args.Pointer.Capture(_editorSurface);
        DrawLasso();
        args.Handled = true;
    }

    private void OnLassoPointerMoved(object? sender, PointerEventArgs args)
    {
        if (!_lassoStart.HasValue)
            return;
        UpdateLasso(args.GetPosition(_editorSurface));
        args.Handled = true;
    }

    private void OnLassoPointerReleased(object? sender, PointerReleasedEventArgs args)
    {
        if (!_lassoStart.HasValue)
            return;
        // The final position is applied before the lasso is ended, so the release point counts.
        UpdateLasso(args.GetPosition(_editorSurface));
        CancelLasso();
        args.Handled = true;
    }

    /// <summary>
    /// Turns the two lasso corners into a rectangle with positive size; for example, a start of
    /// (50,80) and an end of (20,100) give (20,80,30,20).
    /// </summary>
    private Rect LassoBounds => new(
        Math.Min(_lassoStart!.Value.X, _lassoEnd.X),
        Math.Min(_lassoStart.Value.Y, _lassoEnd.Y),
        Math.Abs(_lassoEnd.X - _lassoStart.Value.X),
        Math.Abs(_lassoEnd.Y - _lassoStart.Value.Y));

    /// <summary>
    /// Selects everything the lasso touches. That means every Guid-tagged Border whose canvas
    /// rectangle intersects it, joined with the original selection. The result is then filtered and
    /// ordered by the view model's selectable ids.
    /// </summary>
    private void UpdateLasso(Point position)
    {
        _lassoEnd = position;
        var rectangle = LassoBounds;
        var intersected = _editorSurface.Children.OfType<Border>()
            .Where(row => row.Tag is Guid
                && rectangle.Intersects(new Rect(Canvas.GetLeft(row), Canvas.GetTop(row),
                    row.Width, row.Height)))
            .Select(row => (Guid)row.Tag!)
            .ToHashSet();
        var selection = intersected
            .Concat(_lassoOriginalSelection)
            .ToHashSet();
        var bands = _viewModel?.SelectableItemIds.Where(selection.Contains).ToArray()
            ?? [];
        // The selection is pushed only when it differs in order or content. Each push leads to a
        // redraw, which would otherwise happen on every pointer move.
        if (_viewModel is not null
            && !_viewModel.SelectedControlIds.SequenceEqual(bands))
            _viewModel.SelectControls(bands);
        DrawLasso();
    }

    /// <summary>
    /// Places the lasso rectangle, creating it on first use. It is re-added when a redraw has
    /// removed it from the canvas.
    /// </summary>
    private void DrawLasso()
    {
        if (!_lassoStart.HasValue)
            return;
        if (_lasso is null)
        {
            _lasso = new()
            {
                Name = "MobileSelectionLasso",
                IsHitTestVisible = false,
                BorderThickness = new(1),
            };
            _lasso.Bind(Border.BorderBrushProperty,
                _lasso.GetResourceObservable("DesignerSelectionBorder"));
            _lasso.Bind(Border.BackgroundProperty,
                _lasso.GetResourceObservable("DesignerSelectionFill"));
        }
        var rectangle = LassoBounds;
        Canvas.SetLeft(_lasso, rectangle.X);
        Canvas.SetTop(_lasso, rectangle.Y);
        _lasso.Width = rectangle.Width;
        _lasso.Height = rectangle.Height;
        if (!_editorSurface.Children.Contains(_lasso))
            _editorSurface.Children.Add(_lasso);
    }

    /// <summary>
    /// The start and stored pointer are cleared before capture is released. If releasing capture
    /// triggers the capture-lost handler, the CancelLasso call it makes then finds nothing left to
    /// release.
    /// </summary>
    private void CancelLasso()
    {
        _lassoStart = null;
        if (_lasso is not null)
            _editorSurface.Children.Remove(_lasso);
        _lasso = null;
        var pointer = _lassoPointer;
        _lassoPointer = null;
        pointer?.Capture(null);
    }

    /// <summary>
    /// Enters the pending state, remembering the press point and pointer. The canvas captures the
    /// pointer so later moves reach the gesture handlers. The moving set is filled only once the
    /// drag actually starts.
    /// </summary>
    private void ArmReorderDrag(Guid id, PointerPressedEventArgs args)
    {
        if (_viewModel is null || _viewModel.HasPendingInspectorEdit) return;
        _gesture = GestureKind.ReorderPending;
        _gestureStart = args.GetPosition(_editorSurface);
        _gesturePointer = args.Pointer;
        _movingIds = [];
        _reorderTarget = null; _reorderTargetValid = false;
        args.Pointer.Capture(_editorSurface);
    }

    /// <summary>
    /// Advances the gesture on each pointer move: past the threshold a pending press becomes a
    /// reorder, a reorder updates its target, and a resize updates its preview.
    /// </summary>
    private void OnGesturePointerMoved(object? sender, PointerEventArgs args)
    {
        if (_gesture == GestureKind.None || _viewModel is null) return;
        var position = args.GetPosition(_editorSurface);
        switch (_gesture)
        {
            case GestureKind.ReorderPending:
                // Movement under 4 on both axes keeps the press pending; for example, (3,3) waits
                // while (4,0) starts the drag.
                if (Math.Abs(position.X - _gestureStart.X) < DragThreshold
                    && Math.Abs(position.Y - _gestureStart.Y) < DragThreshold)
                    return;
                // If the selection has nothing movable, the whole gesture is cancelled.
                if (!BeginReorderDrag())
                {
                    CancelDirectManipulation();
                    return;
                }
                UpdateReorderDrag(position);
                break;
            case GestureKind.Reorder:
                UpdateReorderDrag(position);
                break;
            case GestureKind.Resize:
                UpdateResizeDrag(position);
                break;
        }
        args.Handled = true;
    }

    /// <summary>
    /// Takes the movable ids from the view model. Returns false when there are none, and the caller
    /// then cancels.
    /// </summary>
    private bool BeginReorderDrag()
    {
        var moving = _viewModel!.SelectionMovingItems();
        if (moving.Count == 0) return false;
        _movingIds = new(moving);
        _gesture = GestureKind.Reorder;
        return true;
    }

    /// <summary>
    /// Works out what kind of thing is being dragged and asks the view model for a drop target at
    /// the pointer. It records whether the selection may move there, then redraws the caret and
    /// faded blocks.
    /// </summary>
    private void UpdateReorderDrag(Point position)
    {
        var document = _viewModel!.Document;
        if (document is null)
        {
            CancelDirectManipulation();
            return;
        }
        var hasRows = document.Rows.Keys.Any(_movingIds.Contains);
        var hasColumns = document.Columns.Keys.Any(_movingIds.Contains);
        var hasExpanders = document.Controls.Values.Any(
            control => control.IsExpander && _movingIds.Contains(control.Id));
        // Any two of rows, columns and expanders, or an expander dragged together with anything
        // else, count as Mixed. Otherwise the first present kind wins: Row, Column, Expander, then
        // Leaf. So a row plus a leaf is Row, and two leaves are Leaf.
        var draggedKind = (hasRows && hasColumns) || (hasRows && hasExpanders) || (hasColumns && hasExpanders)
            || (hasExpanders && _movingIds.Count > 1)
            ? MobilePageDesignerViewModel.MobileDraggedKind.Mixed
            : hasRows
                ? MobilePageDesignerViewModel.MobileDraggedKind.Row
                : hasColumns
                    ? MobilePageDesignerViewModel.MobileDraggedKind.Column
                    : hasExpanders
                        ? MobilePageDesignerViewModel.MobileDraggedKind.Expander
                        : MobilePageDesignerViewModel.MobileDraggedKind.Leaf;
        _reorderTarget = _viewModel.ResolveDropTarget(position.X, position.Y,
            _movingIds, draggedKind);
        _reorderTargetValid = _reorderTarget is not null
            && _viewModel.CanMoveSelectionTo(_reorderTarget);
        Render();
    }

    /// <summary>
    /// Ends the gesture on release. State is copied and reset to None before anything acts, so the
    /// redraw and any capture-lost callback see no active gesture. A press that never crossed the
    /// threshold ends with no edit.
    /// </summary>
    private void OnGesturePointerReleased(object? sender, PointerReleasedEventArgs args)
    {
        if (_gesture == GestureKind.None) return;
        var gesture = _gesture;
        var reorderTarget = _reorderTarget;
        var targetValid = _reorderTargetValid;
        _gesture = GestureKind.None;
        _reorderTarget = null; _reorderTargetValid = false;
        _movingIds = [];
        var pointer = _gesturePointer;
        _gesturePointer = null;
        pointer?.Capture(null);
        args.Handled = true;
        switch (gesture)
        {
            case GestureKind.Reorder:
                if (targetValid && reorderTarget is { } department)
                {
                    // The move method is chosen by the target's first set container, in the order
                    // column, expander, row, and otherwise the layout group.
                    var moved = department.ColumnId is { } columnId
                        ? _viewModel!.MoveSelectionWithinColumn(columnId,
                            department.BeforeControlId, department.AfterControlId)
                        : department.ExpanderId is { } expanderId
                        ? _viewModel!.MoveSelectionWithinExpander(expanderId,
                            department.BeforeControlId, department.AfterControlId)
                        : department.RowId is { } rowId
                        ? _viewModel!.MoveSelectionWithinRow(rowId,
                            department.BeforeControlId, department.AfterControlId)
                        : _viewModel!.MoveSelection(department.Group,
                            department.BeforeControlId, department.AfterControlId);
                    // A refused move that carries a rejection reason is shown in the main window's
                    // status text.
                    if (!moved && _viewModel.CommitRejection.Length > 0
                        && this.FindAncestorOfType<MainWindow>()?.DataContext is MainWindowViewModel window)
                        window.StatusText = _viewModel.CommitRejection;
                    break;
                }
                break;
            case GestureKind.Resize:
                CompleteResizeAt(args.GetPosition(_editorSurface));
                break;
        }
        Render();
    }

    /// <summary>
    /// Ends the sizing preview, then commits the final size. Only the badge text is rounded and
    /// clamped in this file; the committed value is the raw drag result with a minimum of 1.
    /// </summary>
    private void CompleteResizeAt(Point position)
    {
        var viewModel = _viewModel!;
        viewModel.EndSizingPreview();
        _resizeBadge = "";
        switch (_resizeEdge)
        {
            case MobileResizeEdge.Left:
            case MobileResizeEdge.Right:
                // Dragging the left edge leftward grows the width; for example, start width 100
                // with a press at x 200 and a release at 170 gives 130.
                var delta = _resizeEdge == MobileResizeEdge.Left
                    ? _gestureStart.X - position.X : position.X - _gestureStart.X;
                viewModel.SetSelectionPreferredWidth(
                    Math.Max(1, _resizeStartWidth + delta));
                break;
            case MobileResizeEdge.Bottom:
                var height = Math.Max(1, _resizeStartHeight + (position.Y - _gestureStart.Y));
                // A bottom drag sets a canvas's preferred height, or otherwise the maximum image
                // height of the selection.
                if (viewModel.Document?.Controls.TryGetValue(_resizeId, out var targetControl) == true
                    && targetControl.Type == MobileLayoutControlType.Canvas)
                    viewModel.SetCanvasPreferredHeight(_resizeId, height);
                else
                    viewModel.SetSelectionImageMaximumHeight(height);
                break;
        }
    }

    /// <summary>
    /// Ends any direct manipulation without committing. It is a no-op at None, which also stops
    /// repeated entry from capture-lost events. A resize's preview is ended and the canvas redrawn
    /// to clear the caret, badge and fading.
    /// </summary>
    private void CancelDirectManipulation()
    {
        if (_gesture == GestureKind.None) return;
        var resizing = _gesture == GestureKind.Resize;
        _gesture = GestureKind.None;
        _reorderTarget = null; _reorderTargetValid = false;
        _movingIds = [];
        _resizeBadge = "";
        var pointer = _gesturePointer;
        _gesturePointer = null;
        pointer?.Capture(null);
        if (resizing) _viewModel?.EndSizingPreview();
        Render();
    }


    /// <summary>
    /// Starts a resize from a handle. It needs a left press, no pending inspector edit and a loaded
    /// document, plus a selection of unlocked leaf controls only, the same rules AddResizeHandles
    /// uses. Any failed check returns without handling the event.
    /// </summary>
    private void OnResizeHandlePointerPressed(object? sender, PointerPressedEventArgs args)
    {
        if (_viewModel is not { } viewModel
            || sender is not Border { Tag: MobileResizeHandleTag tag }
            || !args.GetCurrentPoint(_editorSurface).Properties.IsLeftButtonPressed
            || viewModel.HasPendingInspectorEdit
            || viewModel.Document is not { } document)
            return;

        var selectedIds = viewModel.Session.SelectedControlIds;
        // The bottom handle works only when its control is the sole selection. A side handle on an
        // unselected control selects that control alone first.
        if (tag.Edge == MobileResizeEdge.Bottom)
        {
            if (selectedIds.Count != 1 || selectedIds[0] != tag.ControlId)
                return;
        }
        else if (!selectedIds.Contains(tag.ControlId))
        {
            viewModel.SelectControl(tag.ControlId);
            selectedIds = viewModel.Session.SelectedControlIds;
        }
        if (selectedIds.Any(id => document.Rows.ContainsKey(id) || document.Columns.ContainsKey(id))
            || selectedIds.Any(
                id => document.Controls.TryGetValue(id, out var selectedControl)
                    && selectedControl.IsExpander))
            return;

        if (selectedIds.Any(id => !document.Controls.TryGetValue(id, out var control)
            || control.IsDesignerLocked))
            return;
        // The starting size is taken from the control's current arranged bounds. If the control is
        // not arranged, or the view model refuses to start a preview, nothing begins.
        var result = viewModel.EvaluateEditingArrangement();
        var row = result?.Rows.FirstOrDefault(row => row.ControlId == tag.ControlId);
        if (row is null)
            return;
        if (!viewModel.BeginSizingPreview())
            return;

        _gesture = GestureKind.Resize;
        _resizeEdge = tag.Edge;
        _resizeId = tag.ControlId;
        _resizeIds = selectedIds.ToArray();
        _resizeStartWidth = row.VisibleBounds.Width;
        _resizeStartHeight = row.VisibleBounds.Height;
        _gestureStart = args.GetPosition(_editorSurface);
        _gesturePointer = args.Pointer;
        _resizeBadge = "";
        args.Pointer.Capture(_editorSurface);
        args.Handled = true;
    }

    /// <summary>
    /// Updates the live sizing preview and the badge text on each move. Widths apply to every id
    /// captured at the start; heights apply only to the handle's control.
    /// </summary>
    private void UpdateResizeDrag(Point position)
    {
        switch (_resizeEdge)
        {
            case MobileResizeEdge.Left:
            case MobileResizeEdge.Right:
                var delta = _resizeEdge == MobileResizeEdge.Left
                    ? _gestureStart.X - position.X : position.X - _gestureStart.X;
                var preferred = Math.Max(1, _resizeStartWidth + delta);
                _viewModel!.UpdateSizingPreviewWidth(_resizeIds, preferred);
                // The badge rounds and clamps to 44 through 1024, so a width of 30.4 shows "44 pt"
                // and one of 1500 shows "1024 pt".
                _resizeBadge = $"{Math.Clamp(Math.Round(preferred), 44, 1024)} pt";
                break;
            case MobileResizeEdge.Bottom:
                var height = Math.Max(1, _resizeStartHeight + (position.Y - _gestureStart.Y));
                var roundedHeight = Math.Clamp(Math.Round(height), 44, 1024);
                if (_viewModel!.Document?.Controls.TryGetValue(_resizeId, out var targetControl) == true
                    && targetControl.Type == MobileLayoutControlType.Canvas)
                {
                    _viewModel.UpdateSizingPreviewCanvasHeight(_resizeId, height);
                    _resizeBadge = $"{roundedHeight} pt";
                }
                else
                {
                    // Image heights are previewed as a maximum, and their badge reads "max" to
                    // mark the difference.
                    _viewModel!.UpdateSizingPreviewImageMaximumHeight(_resizeId, height);
                    _resizeBadge = $"max {roundedHeight} pt";
                }
                break;
        }
        _resizeBadgeAnchor = position;
        Render();
    }

    // ----- Overlay painting -----------------------------------------------

    private void DrawDirectManipulation(MobileArrangementResult result)
    {
        // The reorder caret takes precedence over the palette caret. The resize badge is drawn
        // only during a resize that has produced text.
        if (_viewModel?.Document is not { } document)
            return;
        if (_gesture == GestureKind.Reorder && _reorderTargetValid
            && _reorderTarget is { } target)
            DrawInsertionCaret(result, document, target);
        else if (_paletteDragActive && _paletteTarget is { } paletteTarget)
            DrawInsertionCaret(result, document, paletteTarget);

        if (_gesture == GestureKind.Resize && _resizeBadge.Length > 0)
            DrawResizeBadge();
    }

    private void DrawInsertionCaret(MobileArrangementResult result, MobileLayoutDocument document,
        MobileDesignerInsertionTarget target)
    {
        // True for right-to-left layouts. A row caret then goes on the anchor cell's right edge
        // instead of its left.
        var horizontal = _viewModel!.EditingScenario.Direction == MobileLayoutDirection.RightToLeft;
        MobileLayoutRect rectangle;
        // For a column, the caret is a 2-high line across the children's full width at the top of
        // the anchor child. The anchor is the child named by BeforeControlId, or the first child
        // when that is null or not found.
        if (target.ColumnId is { } columnId)
        {
            var children = result.Rows.Where(
                row => row.ParentRowId == columnId).ToArray();
            if (children.Length == 0)
                return;
            var anchor = target.BeforeControlId is { } before
                ? children.FirstOrDefault(child => child.ControlId == before)?.VisibleBounds ?? children[0].VisibleBounds
                : children[0].VisibleBounds;
            var left = children.Min(child => child.VisibleBounds.X);
            var right = children.Max(child => child.VisibleBounds.Right);
            rectangle = new(left - 1,
                anchor.Y - 1,
                right - left + 2, 2);
        }
        else if (target.ExpanderId is { } expanderId)
        {
            // For an expander, the caret is drawn the same way as for a column, using the
            // expander's children.
            var children = result.Rows.Where(
                row => row.ParentRowId == expanderId).ToArray();
            if (children.Length == 0)
                return;
            var anchor = target.BeforeControlId is { } before
                ? children.FirstOrDefault(child => child.ControlId == before)?.VisibleBounds ?? children[0].VisibleBounds
                : children[0].VisibleBounds;
            var left = children.Min(child => child.VisibleBounds.X);
            var right = children.Max(child => child.VisibleBounds.Right);
            rectangle = new(left - 1,
                anchor.Y - 1,
                right - left + 2, 2);
        }
        else if (target.RowId is { } rowId)
        {
            // For a row, the caret is a 2-wide vertical line at the anchor cell, reaching 2 beyond
            // the cells' top and bottom; cells spanning y 100 to 160 give a line from 98 that is
            // 64 high.
            var children = result.Rows.Where(row => row.ParentRowId == rowId).ToArray();
            if (children.Length == 0)
                return;
            var anchor = target.BeforeControlId is { } before
                ? children.FirstOrDefault(cell => cell.ControlId == before)?.VisibleBounds ?? children[0].VisibleBounds
                : children[0].VisibleBounds;
            var x = horizontal ? anchor.Right : anchor.X;
            var y = children.Min(cell => cell.VisibleBounds.Y);
            var bottom = children.Max(cell => cell.VisibleBounds.Bottom);
            rectangle = new(x - 1, y - 2, 2, bottom - y + 4);
        }
        else
        {
            // For a layout group, the caret is a horizontal line across the group at the top of
            // the item named by BeforeControlId. Without that item, it goes at the bottom of the
            // last non-empty frame, or at the group's top when there are none.
            var group = target.Group;
            var frames = MobileRowAuthoring.GroupItemFrames(document, result, group);
            var bounds = (group == MobileLayoutGroupSlot.Primary ? result.Primary : result.Secondary)?.Bounds
                ?? result.Geometry.Padded;
            var anchor = target.BeforeControlId is { } before
                ? frames.FirstOrDefault(frame => frame.Id == before && !frame.Frame.IsEmpty)?.Frame
                : null;
            var y = anchor is { } lane ? lane.Y : frames.Where(frame => !frame.Frame.IsEmpty).LastOrDefault()?.Frame.Bottom ?? bounds.Y;
            rectangle = new(bounds.X, y - 1, bounds.Width, 2);
        }
        Border caret = new()
        {
            Name = "MobileInsertionCaret",
            IsHitTestVisible = false,
        };
        caret.Bind(Border.BackgroundProperty,
            caret.GetResourceObservable("DesignerSelectionBorder"));
        Place(_editorSurface, caret, rectangle);
        _editorSurface.Children.Add(caret);
    }

    /// <summary>
    /// Shows the resize text 10 right of the pointer and 24 above it, never above the canvas top.
    /// </summary>
    private void DrawResizeBadge()
    {
        Border badge = new()
        {
            Name = "MobileResizeBadge",
            IsHitTestVisible = false,
            Padding = new(5, 1),
            CornerRadius = new(3),
        };
        badge.Bind(Border.BackgroundProperty,
            badge.GetResourceObservable("DesignerSelectionBorder"));
        TextBlock text = new() { Text = _resizeBadge, FontSize = 10 };
        text.Bind(TextBlock.ForegroundProperty,
            text.GetResourceObservable("DesignerBackgroundBrush"));
        badge.Child = text;
        Canvas.SetLeft(badge, _resizeBadgeAnchor.X + 10);
        Canvas.SetTop(badge, Math.Max(0, _resizeBadgeAnchor.Y - 24));
        _editorSurface.Children.Add(badge);
    }

    /// <summary>
    /// Adds resize handles around a selected leaf. Nothing is added while an inspector edit is
    /// pending or when the selection includes rows, columns, expanders, or unknown or locked ids.
    /// These checks match OnResizeHandlePointerPressed.
    /// </summary>
    private void AddResizeHandles(
        Canvas surface,
        MobileLayoutDocument document,
        MobileLayoutRect bounds,
        Guid id,
        MobileLayoutControlType type)
    {
        var selectedIds = _viewModel!.Session.SelectedControlIds;
        if (_viewModel.HasPendingInspectorEdit
            || selectedIds.Any(selectedId => document.Rows.ContainsKey(selectedId)
                || document.Columns.ContainsKey(selectedId))
            || selectedIds.Any(selectedId =>
                document.Controls.TryGetValue(selectedId, out var selectedControl)
                    && selectedControl.IsExpander)
            || selectedIds.Any(selectedId => !document.Controls.TryGetValue(selectedId, out var control)
                || control.IsDesignerLocked))
            return;

        // Side handles sit at the vertical middle of the left and right edges. A bottom handle is
        // added only for a lone selected image or canvas, at the middle of its bottom edge.
        var middleY = bounds.Y + bounds.Height / 2;
        var widthTarget = selectedIds.Count > 1 ? "selected controls" : "control";
        AddResizeHandle(surface, id, MobileResizeEdge.Left, bounds.X, middleY,
            $"Drag to resize {widthTarget} width — sets the preferred width");
        AddResizeHandle(surface, id, MobileResizeEdge.Right, bounds.Right, middleY,
            $"Drag to resize {widthTarget} width — sets the preferred width");
        if (selectedIds.Count == 1
            && (type == MobileLayoutControlType.Image || type == MobileLayoutControlType.Canvas))
            AddResizeHandle(surface, id, MobileResizeEdge.Bottom, bounds.X + bounds.Width / 2, bounds.Bottom,
                type == MobileLayoutControlType.Canvas
                    ? "Drag to resize the canvas height — sets the preferred height"
                    : "Drag to resize the image height — sets the maximum image height");
    }

    /// <summary>
    /// Adds one square handle centred on (x, y); for example, x 100 puts its left edge at 96. Its
    /// tag records the control and edge for the press handler.
    /// </summary>
    private void AddResizeHandle(
        Canvas surface,
        Guid id,
        MobileResizeEdge edge,
        double x,
        double y,
        string toolTip)
    {
        const double offset = ResizeHandleSize / 2;
        Border handle = new()
        {
            Name = $"Mobile{edge}ResizeHandle",
            Tag = new MobileResizeHandleTag(id, edge),
            Width = ResizeHandleSize,
            Height = ResizeHandleSize,
            CornerRadius = new(2),
            Cursor = new(edge == MobileResizeEdge.Bottom ? StandardCursorType.SizeNorthSouth : StandardCursorType.SizeWestEast),
        };
        handle.Bind(Border.BackgroundProperty,
            handle.GetResourceObservable("DesignerSelectionHandle"));
        ToolTip.SetTip(handle, toolTip);
        handle.PointerPressed += OnResizeHandlePointerPressed;
        Canvas.SetLeft(handle, x - offset);
        Canvas.SetTop(handle, y - offset);
        surface.Children.Add(handle);
    }

    private void OnViewPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        // Taking focus on any press lets keys such as Escape reach OnViewKeyDown.
        Focus();
    }

    private void OnViewDataContextChanged(object? sender, EventArgs args)
    {
        Bind();
    }

    private void OnScrollerSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        // A scroller size change can change the Fit scale, so the lasso is dropped and the canvas
        // redrawn.
        CancelLasso();
        Render();
    }

    private void OnViewSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        Render();
    }

    private void OnLassoCaptureLost(object? sender, PointerCaptureLostEventArgs args)
    {
        // Losing capture mid-lasso ends the lasso while keeping whatever it had selected.
        CancelLasso();
    }

    private void OnGestureCaptureLost(object? sender, PointerCaptureLostEventArgs args)
    {
        // Losing capture cancels a drag or resize without committing it.
        CancelDirectManipulation();
    }

    private void OnViewAttached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        // Starts watching the hosting window so the canvas redraws when the window is shown.
        ObservePresentationWindow(TopLevel.GetTopLevel(this) as Window);
        Render();
    }

    private void OnViewDetached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        // Stops watching the window, drops any in-progress lasso or gesture, and releases the view
        // model's presentation.
        ObservePresentationWindow(null);
        CancelLasso();
        CancelDirectManipulation();
        _viewModel?.ReleasePresentation();
    }

    private void OnViewKeyDown(object? sender, KeyEventArgs args)
    {
        // Escape cancels the gesture and the lasso, then clears the selection.
        if (args.Key == Key.Escape)
        {
            CancelDirectManipulation();
            CancelLasso();
            _viewModel?.ClearSelection();
            args.Handled = true;
        }
    }

    /// <summary>
    /// Moves the floating keyboard while it is grabbed, as long as the scenario still treats it as
    /// floating. The new corner is the pointer minus the grab offset; for example, a grab at
    /// (130,620) on a keyboard at (100,600) followed by a pointer at (200,500) gives (170,480).
    /// </summary>
    private void OnKeyboardPointerMoved(object? sender, PointerEventArgs eventArgs)
    {
        if (_keyboardGrabOffset is not { } offset
            || _viewModel?.EditingScenario.KeyboardClassification != MobileKeyboardClassification.Floating)
            return;
        var position = eventArgs.GetPosition(_editorSurface) - offset;
        _viewModel.MoveFloatingKeyboard(position.X, position.Y);
        eventArgs.Handled = true;
    }

    private void OnKeyboardPointerReleased(object? sender, PointerReleasedEventArgs eventArgs)
    {
        // Ends a keyboard drag: clears the offset and releases capture.
        if (!_keyboardGrabOffset.HasValue)
            return;
        _keyboardGrabOffset = null;
        eventArgs.Pointer.Capture(null);
        eventArgs.Handled = true;
    }

    private void OnKeyboardCaptureLost(object? sender, PointerCaptureLostEventArgs args)
    {
        // Losing capture ends a keyboard drag without moving it further.
        _keyboardGrabOffset = null;
    }

    /// <summary>
    /// Scrolls the page content under the pointer. This applies only to compact and side-by-side
    /// arrangements.
    /// </summary>
    private void OnSurfacePointerWheelChanged(object? sender, PointerWheelEventArgs eventArgs)
    {
        if (_viewModel is null || eventArgs.Delta.Y == 0)
            return;
        var result = _viewModel.EvaluateEditingArrangement();
        if (result is null
            || (result.Arrangement != MobileLayoutArrangement.Compact
                && result.Arrangement != MobileLayoutArrangement.SideBySide))
            return;
        var position = eventArgs.GetPosition(_editorSurface);
        // In side-by-side mode, a pointer at or right of the secondary group's left edge scrolls
        // the secondary group; otherwise the primary group scrolls. Compact mode uses its single
        // shared scroll.
        var slot = result.Arrangement == MobileLayoutArrangement.SideBySide
            && result.Secondary is { } secondary && position.X >= secondary.Bounds.X
            ? MobileLayoutGroupSlot.Secondary
            : MobileLayoutGroupSlot.Primary;
        var maximum = result.Arrangement == MobileLayoutArrangement.Compact
            ? result.CompactMaximumScroll
            : slot == MobileLayoutGroupSlot.Primary
                ? result.Primary?.MaximumScroll ?? 0
                : result.Secondary?.MaximumScroll ?? 0;
        var actual = result.Arrangement == MobileLayoutArrangement.Compact
            ? result.CompactActualScroll
            : slot == MobileLayoutGroupSlot.Primary
                ? result.Primary?.ActualScroll ?? 0
                : result.Secondary?.ActualScroll ?? 0;
        // Wheel events are ignored when there is nothing to scroll or the scroll is already at its
        // limit in the wheel's direction. A positive delta is ignored at 0, so it scrolls toward
        // the top.
        if (maximum <= 0
            || (eventArgs.Delta.Y > 0 && actual <= 0)
            || (eventArgs.Delta.Y < 0 && actual >= maximum))
            return;
        // One wheel notch of delta 1 asks the view model to scroll 48 units, with the delta's sign
        // passed through.
        _viewModel.ScrollEditingViewport(slot, eventArgs.Delta.Y * 48);
        eventArgs.Handled = true;
    }
}

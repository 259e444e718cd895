/*
 * Builds the mobile page designer's controls and wires up its event handlers. The design surface
 * is a Canvas nested in an editor frame, a device frame and a scale host with a 24 margin, all
 * inside a scroll viewer. Above it sit the scenario row, the preview options and the diagnostic
 * text; below it sit the component shelf and the notice list. After the layout is assembled, the
 * surface, the scroller and the view itself receive their pointer, key, size, DataContext and
 * visual-tree handlers.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Controls;

namespace Telsaren.Studio.Views;

// The view's constructor: the first commit's pieces hold every part of the view but the one that
// creates the controls they fill (its readonly fields) and hooks the handlers of MobilePageDesignerView.Rendering.cs.
public sealed partial class MobilePageDesignerView
{
    public MobilePageDesignerView()
    {
        Focusable = true;
        _presetBox = new MobileDevicePicker();
        _orientationIcon = new SystemSymbolIcon();
        _orientationButton = new ToggleButton { Content = _orientationIcon };
        _windowModeBox = new ComboBox();
        _showKeyboardButton = new ToggleButton { Content = "Keyboard" };
        _keyboardModeBox = new ComboBox();
        _textScaleLabelBox = new ComboBox();
        _previewOptionsIcon = new SystemSymbolIcon { Symbol = "ChevronDown" };
        _previewOptionsButton = new Button();
        _previewOptions = new ContentControl { IsVisible = false };
        _directionBox = new ComboBox();
        // Sharing one GroupName makes the light and dark previews exclusive of each other.
        _lightPreviewButton = new RadioButton { GroupName = "MobilePreviewAppearance" };
        _darkPreviewButton = new RadioButton { GroupName = "MobilePreviewAppearance" };
        _diagnosticText = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap };
        _noticeList = new StackPanel { Spacing = 2 };
        // A transparent background makes the empty canvas hit-testable, so presses on blank space
        // reach its handlers; ClipToBounds keeps placed controls from drawing outside the surface.
        _editorSurface = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        _editorFrame = new Border { Child = _editorSurface };
        _deviceFrame = new Border { Child = _editorFrame };
        _editorScaleHost = new Border { Child = _deviceFrame, Margin = new(24) };
        _editorScroller = new ScrollViewer
        {
            Content = _editorScaleHost,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        _zoomBox = new ComboBox();
        _componentShelf = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        _componentScroller = new ScrollViewer
        {
            Content = _componentShelf,
            IsVisible = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        // Built only after every field above is assigned, so the builders can use any of them.
        var scenarioRow = BuildScenarioRow();
        _previewOptions.Content = BuildPreviewOptions();
        var top = new StackPanel { Children = { scenarioRow, _previewOptions, _diagnosticText } };
        var bottom = new StackPanel { Children = { _componentScroller, _noticeList } };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // The editor scroller is the last child, so it fills the space the top and bottom stacks
        // leave.
        Content = new DockPanel { Children = { top, bottom, _editorScroller } };

        AcceptPaletteDrops(_editorSurface);
        _editorSurface.PointerPressed += OnSurfacePointerPressed;
        // Lasso, gesture and keyboard each subscribe their own move, release and capture-lost
        // handlers, so every pointer event on the surface reaches all three sets, in the order
        // they are subscribed here.
        _editorSurface.PointerMoved += OnLassoPointerMoved;
        _editorSurface.PointerReleased += OnLassoPointerReleased;
        _editorSurface.PointerCaptureLost += OnLassoCaptureLost;
        _editorSurface.PointerMoved += OnGesturePointerMoved;
        _editorSurface.PointerReleased += OnGesturePointerReleased;
        _editorSurface.PointerCaptureLost += OnGestureCaptureLost;
        _editorSurface.PointerMoved += OnKeyboardPointerMoved;
        _editorSurface.PointerReleased += OnKeyboardPointerReleased;
        _editorSurface.PointerCaptureLost += OnKeyboardCaptureLost;
        _editorSurface.PointerWheelChanged += OnSurfacePointerWheelChanged;
        // Size changes are watched separately on the scroller and on the view.
        _editorScroller.SizeChanged += OnScrollerSizeChanged;
        SizeChanged += OnViewSizeChanged;
        PointerPressed += OnViewPointerPressed;
        KeyDown += OnViewKeyDown;
        DataContextChanged += OnViewDataContextChanged;
        AttachedToVisualTree += OnViewAttached;
        DetachedFromVisualTree += OnViewDetached;
    }
}

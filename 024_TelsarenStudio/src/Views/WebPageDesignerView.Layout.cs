/*
 * Builds the whole visual tree of the web page designer in code and gives it to the view as its
 * content. Local helpers create styled toolbar buttons, stroked icons and resource-bound text.
 * Every element that other code must find by name is registered in one NameScope. The tree is a
 * DockPanel: a layout toolbar and a preview settings row are docked at the top, and a scrolling
 * preview area fills the rest with a mock browser window and a hidden component shelf. State comes
 * in through ReflectionBindings against the view's DataContext, and user actions go out through
 * event handlers on the view.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Telsaren.Studio.Views
{

    public partial class WebPageDesignerView : UserControl
    {
        /// <summary>
        /// Static, and takes the view explicitly. It sets view.Content and attaches the name scope
        /// only at the very end, so no lookup by name on the view can succeed until this method has
        /// returned.
        /// </summary>
        private static void BuildLayout(WebPageDesignerView view)
        {
            // Collects every named element. The scope is attached and completed only after the
            // whole tree is built, so all Register calls below must happen before the last two
            // lines of the method.
            var nameScope = new NameScope();

            // Setting Name alone does not enter an element into a scope when a tree is built in
            // code, so both steps are done together. Names must be unique within the scope, and
            // registering a second element under a name that is already taken fails.
            void Register(StyledElement element, string name)
            {
                element.Name = name;
                nameScope.Register(name, element);
            }

            // GetResourceObservable pushes a new value whenever the resource under the key changes
            // or is resolved again. The property therefore follows theme switches the way a
            // dynamic resource would, instead of keeping the value found at build time.
            void BindResource(Control control, AvaloniaProperty property, string key)
            {
                control.Bind(property, control.GetResourceObservable(key));
            }

            // Finds the nearest ancestor of the given type and reads its Foreground. An icon
            // placed inside a button therefore takes whatever foreground the button's styles give
            // it in each state, such as hover, pressed or checked.
            ReflectionBinding AncestorForeground(System.Type ancestorType) =>
                new ReflectionBinding("Foreground")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = ancestorType }
                };

            // The path keeps a fixed square size and is not stretched, so its geometry coordinates
            // are drawn at their own scale. Round caps and joins soften the ends and corners of
            // the thin strokes.
            Path StrokedIcon(string data, double size, double thickness, System.Type ancestorType)
            {
                var path = new Path
                {
                    Width = size,
                    Height = size,
                    Data = Geometry.Parse(data)
                };
                path.Bind(Shape.StrokeProperty, AncestorForeground(ancestorType));
                path.StrokeThickness = thickness;
                path.StrokeLineCap = PenLineCap.Round;
                path.StrokeJoin = PenLineJoin.Round;
                return path;
            }

            // The Viewbox scales the 18-unit path into 15 by 15, a factor of 15/18 ≈ 0.83, so the
            // 1.5 stroke draws at about 1.25 pixels. The stroke colour comes from the enclosing
            // RadioButton.
            Viewbox BreakpointGlyph(string data) => new Viewbox
            {
                Width = 15,
                Height = 15,
                Child = StrokedIcon(data, 18, 1.5, typeof(RadioButton))
            };

            // A Panel lays its children on top of one another, so the indicator ellipse is drawn
            // over the glyph in the same 15 by 15 box. Its look comes from the style class, and it
            // is visible only while the DataContext property named by distinctPath is true.
            Panel BreakpointContent(string data, string indicatorName, string distinctPath, string indicatorTip)
            {
                var panel = new Panel { Width = 15, Height = 15 };
                panel.Children.Add(BreakpointGlyph(data));
                var indicator = new Ellipse();
                Register(indicator, indicatorName);
                indicator.Classes.Add("designerLayoutDistinctIndicator");
                indicator.Bind(Visual.IsVisibleProperty, new ReflectionBinding(distinctPath));
                ToolTip.SetTip(indicator, indicatorTip);
                panel.Children.Add(indicator);
                return panel;
            }

            // Radio buttons that share a GroupName are mutually exclusive, so checking one
            // unchecks the others in the group. The tooltip is left to the caller.
            RadioButton LayoutRadio(string name, string groupName, string automationName)
            {
                var button = new RadioButton();
                Register(button, name);
                button.Classes.Add("designerLayoutTool");
                button.GroupName = groupName;
                AutomationProperties.SetName(button, automationName);
                return button;
            }

            // Generic so the caller keeps the concrete type it passed in, for example a
            // ToggleButton whose IsCheckedChanged event it then subscribes to. Any Button subclass
            // is accepted, and the same instance is returned.
            T LayoutTool<T>(T button, string name, string automationName, string tip) where T : Button
            {
                Register(button, name);
                button.Classes.Add("designerLayoutTool");
                AutomationProperties.SetName(button, automationName);
                ToolTip.SetTip(button, tip);
                return button;
            }

            // Adds only a style class; the size and colour of the separator come from styles.
            Border ToolSeparator()
            {
                var separator = new Border();
                separator.Classes.Add("designerLayoutToolSeparator");
                return separator;
            }

            // Returns the same TextBlock so a child assignment can wrap it inline, with the
            // foreground following the title text resource.
            TextBlock TitleText(TextBlock text)
            {
                BindResource(text, TextBlock.ForegroundProperty, "DesignerWindowTitleText");
                return text;
            }

            Border NavigationButton(string name, string iconName, string data, double opacity, double thickness, double iconWidth, double iconHeight)
            {
                var button = new Border { Width = 16, Height = 25, Opacity = opacity };
                Register(button, name);
                var icon = new Path { Data = Geometry.Parse(data) };
                Register(icon, iconName);
                BindResource(icon, Shape.StrokeProperty, "DesignerWindowTitleText");
                icon.StrokeThickness = thickness;
                icon.StrokeLineCap = PenLineCap.Round;
                icon.StrokeJoin = PenLineJoin.Round;
                icon.Stretch = Stretch.Uniform;
                icon.Width = iconWidth;
                icon.Height = iconHeight;
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                icon.VerticalAlignment = VerticalAlignment.Center;
                button.Child = icon;
                return button;
            }

            // A DockPanel fills its last child into the remaining space. The two top-docked hosts
            // are therefore added first and the scroller last.
            var root = new DockPanel();
            view.Content = root;
            BindResource(root, Panel.BackgroundProperty, "DesignerSurfaceBackground");

            // Layout toolbar
            var toolbarHost = new Border();
            DockPanel.SetDock(toolbarHost, Dock.Top);
            Register(toolbarHost, "LayoutToolbarHost");
            BindResource(toolbarHost, Border.BackgroundProperty, "DesignerSurfaceBackground");
            toolbarHost.Padding = new Thickness(8, 4, 8, 4);
            root.Children.Add(toolbarHost);

            var toolbar = new StackPanel();
            Register(toolbar, "LayoutToolbar");
            toolbar.Orientation = Orientation.Horizontal;
            toolbar.HorizontalAlignment = HorizontalAlignment.Center;
            toolbar.Spacing = 2;
            toolbarHost.Child = toolbar;

            var themeButtons = new StackPanel();
            Register(themeButtons, "ThemePreviewButtons");
            themeButtons.Orientation = Orientation.Horizontal;
            themeButtons.Spacing = 2;
            themeButtons.VerticalAlignment = VerticalAlignment.Center;
            toolbar.Children.Add(themeButtons);

            // Both theme radios use the WebThemePreview group, so only one of light or dark is
            // checked at a time.
            var themeLight = LayoutRadio("ThemeLightButton", "WebThemePreview", "Light preview");
            // Checked before the handler is attached, so setting the starting state does not run
            // OnThemePreviewChecked during construction.
            themeLight.IsChecked = true;
            // Both radios share this handler. IsCheckedChanged fires for the radio losing its
            // check as well as for the one gaining it.
            themeLight.IsCheckedChanged += view.OnThemePreviewChecked;
            ToolTip.SetTip(themeLight, "Preview controls in light mode");
            themeButtons.Children.Add(themeLight);

            var themeDark = LayoutRadio("ThemeDarkButton", "WebThemePreview", "Dark preview");
            themeDark.IsCheckedChanged += view.OnThemePreviewChecked;
            ToolTip.SetTip(themeDark, "Preview controls in dark mode");
            themeButtons.Children.Add(themeDark);

            toolbar.Children.Add(ToolSeparator());

            var breakpointButtons = new StackPanel();
            Register(breakpointButtons, "BreakpointButtons");
            breakpointButtons.Orientation = Orientation.Horizontal;
            breakpointButtons.Spacing = 2;
            breakpointButtons.VerticalAlignment = VerticalAlignment.Center;
            toolbar.Children.Add(breakpointButtons);

            // All four breakpoint radios share the WebBreakpoint group and the OnBreakpointChecked
            // handler. The handler receives a change for the button being unchecked as well as for
            // the one being checked.
            var compact = LayoutRadio("CompactBreakpointButton", "WebBreakpoint", "Compact viewport");
            compact.IsCheckedChanged += view.OnBreakpointChecked;
            ToolTip.SetTip(compact, "Compact viewport (390 px, 4 columns)");
            // Replaces the radio's text content with the device glyph plus the distinct-layout
            // indicator. The indicator is registered under its own name for each breakpoint.
            compact.Content = BreakpointContent(
                "M 6,1 L 12,1 Q 13,1 13,2 L 13,16 Q 13,17 12,17 L 6,17 Q 5,17 5,16 L 5,2 Q 5,1 6,1 Z M 8,14.5 L 10,14.5",
                "CompactLayoutDistinctIndicator", "CompactLayoutIsDistinct",
                "Compact is the only breakpoint using this layout.");
            breakpointButtons.Children.Add(compact);

            var medium = LayoutRadio("MediumBreakpointButton", "WebBreakpoint", "Medium viewport");
            // Medium starts checked. As with the theme radios, the value is set before the handler
            // is attached, so construction raises no breakpoint change.
            medium.IsChecked = true;
            medium.IsCheckedChanged += view.OnBreakpointChecked;
            ToolTip.SetTip(medium, "Medium viewport (768 px, 8 columns)");
            medium.Content = BreakpointContent(
                "M 4,2 L 14,2 Q 15,2 15,3 L 15,15 Q 15,16 14,16 L 4,16 Q 3,16 3,15 L 3,3 Q 3,2 4,2 Z M 8,13.5 L 10,13.5",
                "MediumLayoutDistinctIndicator", "MediumLayoutIsDistinct",
                "Medium is the only breakpoint using this layout.");
            breakpointButtons.Children.Add(medium);

            var wide = LayoutRadio("WideBreakpointButton", "WebBreakpoint", "Wide viewport");
            wide.IsCheckedChanged += view.OnBreakpointChecked;
            ToolTip.SetTip(wide, "Wide viewport (1280 px, 12 columns)");
            wide.Content = BreakpointContent(
                "M 2,3 L 16,3 Q 17,3 17,4 L 17,12 Q 17,13 16,13 L 2,13 Q 1,13 1,12 L 1,4 Q 1,3 2,3 Z M 9,13 L 9,16 M 5,16 L 13,16",
                "WideLayoutDistinctIndicator", "WideLayoutIsDistinct",
                "Wide is the only breakpoint using this layout.");
            breakpointButtons.Children.Add(wide);

            // Unlike the other three, this radio gets only the bare glyph, with no distinct-layout
            // indicator and no tooltip. It is shown only while ExtraWideAvailable is true.
            var extraWide = LayoutRadio("ExtraWideBreakpointButton", "WebBreakpoint", "Extra wide viewport");
            extraWide.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ExtraWideAvailable"));
            extraWide.IsCheckedChanged += view.OnBreakpointChecked;
            extraWide.Content = BreakpointGlyph("M 1,5 L 17,5 L 17,12 L 1,12 Z M 9,12 L 9,15 M 6,15 L 12,15");
            breakpointButtons.Children.Add(extraWide);

            toolbar.Children.Add(ToolSeparator());

            // Uses Click rather than IsCheckedChanged, so OnLockSelectionClick runs only for user
            // clicks and not when code sets IsChecked.
            var lockSelection = LayoutTool(new ToggleButton(), "LockSelectionButton", "Lock controls",
                "Lock or unlock placement edits for the selected controls");
            lockSelection.Click += view.OnLockSelectionClick;
            toolbar.Children.Add(lockSelection);

            // Also handled on Click, so setting IsChecked in code does not reach
            // OnMouseDragLockSelectionClick.
            var mouseDragLock = LayoutTool(new ToggleButton(), "MouseDragLockSelectionButton", "Mouse drag lock",
                "Lock or unlock mouse dragging for the selected controls");
            mouseDragLock.Click += view.OnMouseDragLockSelectionClick;
            toolbar.Children.Add(mouseDragLock);

            var measurements = LayoutTool(new ToggleButton(), "MeasurementsButton", "Show grid measurements",
                "Show grid measurements while dragging or resizing");
            // Set to false before the handler is attached, so the starting state raises nothing.
            measurements.IsChecked = false;
            measurements.IsCheckedChanged += view.OnMeasurementsChecked;
            toolbar.Children.Add(measurements);

            var tabOrder = LayoutTool(new ToggleButton(), "TabOrderButton", "Edit Tab order",
                "Edit keyboard Tab order: click controls in the desired sequence");
            // Reacts to IsCheckedChanged, so any change to IsChecked, whether by click or by code,
            // reaches OnTabOrderChecked.
            tabOrder.IsCheckedChanged += view.OnTabOrderChecked;
            toolbar.Children.Add(tabOrder);

            // A plain Button with no checked state; each click is a one-shot action.
            var resetTabOrder = LayoutTool(new Button(), "ResetTabOrderButton", "Reset Tab order",
                "Reset the page to automatic browser Tab order");
            resetTabOrder.Click += view.OnResetTabOrderClick;
            toolbar.Children.Add(resetTabOrder);

            toolbar.Children.Add(ToolSeparator());

            // A one-shot action handled on Click.
            var fillWidth = LayoutTool(new Button(), "FillWidthButton", "Fill width",
                "Fill unlocked selected controls to their grid surface width at this breakpoint");
            fillWidth.Click += view.OnFillWidthClick;
            toolbar.Children.Add(fillWidth);

            // Has no Click handler of its own. Its Button.Flyout opens the menu on click.
            var layoutActions = LayoutTool(new Button(), "BreakpointLayoutActionsButton", "Layout actions…",
                "Layout actions: copy the current responsive layout to other breakpoints");
            // Opens below the button, aligned to its right edge.
            var layoutActionsFlyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };

            var copyToCompact = new MenuItem { Header = "Copy current layout to Compact" };
            // Each copy item's IsEnabled follows its own Can… property on the DataContext, so
            // which targets are available is decided outside this view.
            copyToCompact.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanCopyCurrentLayoutToCompact"));
            copyToCompact.Click += view.OnCopyLayoutToCompactClick;
            layoutActionsFlyout.Items.Add(copyToCompact);

            var copyToMedium = new MenuItem { Header = "Copy current layout to Medium" };
            copyToMedium.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanCopyCurrentLayoutToMedium"));
            copyToMedium.Click += view.OnCopyLayoutToMediumClick;
            layoutActionsFlyout.Items.Add(copyToMedium);

            var copyToWide = new MenuItem { Header = "Copy current layout to Wide" };
            copyToWide.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanCopyCurrentLayoutToWide"));
            copyToWide.Click += view.OnCopyLayoutToWideClick;
            layoutActionsFlyout.Items.Add(copyToWide);

            var copyToExtraWide = new MenuItem { Header = "Copy current layout to Extra wide" };
            // The extra-wide items are visible only while ExtraWideAvailable is true. The copy
            // item also has its own enabled flag, while customise and reset have none and are
            // enabled whenever they are shown.
            copyToExtraWide.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ExtraWideAvailable"));
            copyToExtraWide.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanCopyCurrentLayoutToExtraWide"));
            copyToExtraWide.Click += view.OnCopyLayoutToExtraWideClick;
            layoutActionsFlyout.Items.Add(copyToExtraWide);

            var customiseExtraWide = new MenuItem { Header = "Customise Extra wide" };
            customiseExtraWide.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ExtraWideAvailable"));
            customiseExtraWide.Click += view.OnCustomiseExtraWideClick;
            layoutActionsFlyout.Items.Add(customiseExtraWide);

            var resetExtraWide = new MenuItem { Header = "Reset to Wide" };
            resetExtraWide.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ExtraWideAvailable"));
            resetExtraWide.Click += view.OnResetExtraWideClick;
            layoutActionsFlyout.Items.Add(resetExtraWide);

            // Sets the all-breakpoints action apart from the items that target a single
            // breakpoint.
            layoutActionsFlyout.Items.Add(new Separator());

            var applyToAll = new MenuItem { Header = "Apply current layout to all breakpoints" };
            applyToAll.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanApplyCurrentLayoutToAllBreakpoints"));
            applyToAll.Click += view.OnApplyCurrentLayoutToAllBreakpointsClick;
            layoutActionsFlyout.Items.Add(applyToAll);

            layoutActions.Flyout = layoutActionsFlyout;
            // The stroke follows the foreground of the enclosing Button. At 15 units with
            // thickness 1.2 and no Viewbox, the geometry is drawn at its own coordinates.
            layoutActions.Content = StrokedIcon(
                "M 1,1 L 6,1 L 6,6 L 1,6 Z M 9,1 L 14,1 L 14,6 L 9,6 Z M 1,9 L 6,9 L 6,14 L 1,14 Z M 9,10 L 11.5,13 L 14,10",
                15, 1.2, typeof(Button));
            toolbar.Children.Add(layoutActions);

            // Preview size and zoom
            var previewSettingsHost = new Border();
            // Docked to the top like the toolbar host. It sits below the toolbar because DockPanel
            // stacks top-docked children in the order they are added.
            DockPanel.SetDock(previewSettingsHost, Dock.Top);
            previewSettingsHost.Padding = new Thickness(8, 0, 8, 4);
            root.Children.Add(previewSettingsHost);

            // A WrapPanel lets the settings flow onto further lines when the area is narrower than
            // all of them, centred horizontally.
            var previewSettings = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            previewSettingsHost.Child = previewSettings;

            var extraWideState = new TextBlock();
            // Both text and visibility come from the DataContext, so the label is hidden while
            // ExtraWideAvailable is false.
            extraWideState.Bind(TextBlock.TextProperty, new ReflectionBinding("ExtraWideState"));
            extraWideState.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ExtraWideAvailable"));
            extraWideState.VerticalAlignment = VerticalAlignment.Center;
            extraWideState.Margin = new Thickness(0, 0, WebButtonHorizontalPadding, 0);
            previewSettings.Children.Add(extraWideState);

            previewSettings.Children.Add(new TextBlock
            {
                Text = "Width (CSS px)",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            var previewWidthEditor = new NumericUpDown();
            Register(previewWidthEditor, "PreviewWidthEditor");
            // Unlike height and zoom, width has no binding. Changes reach the view only through
            // OnPreviewWidthChanged, and the editor can be found by the name PreviewWidthEditor.
            previewWidthEditor.ValueChanged += view.OnPreviewWidthChanged;
            // NumericUpDown keeps its value within Minimum and Maximum, here 1 to 7680. With
            // Increment 1 and FormatString "0", it steps and shows whole pixels.
            previewWidthEditor.Minimum = 1m;
            previewWidthEditor.Maximum = 7680m;
            previewWidthEditor.Increment = 1m;
            previewWidthEditor.FormatString = "0";
            previewWidthEditor.Width = 100;
            previewWidthEditor.Margin = new Thickness(0, 0, WebButtonHorizontalPadding, 0);
            AutomationProperties.SetName(previewWidthEditor, "Preview viewport width in CSS pixels");
            previewSettings.Children.Add(previewWidthEditor);

            var previewHeightLabel = new TextBlock();
            Register(previewHeightLabel, "PreviewHeightLabel");
            previewHeightLabel.Text = "Preview viewport height";
            previewHeightLabel.VerticalAlignment = VerticalAlignment.Center;
            ToolTip.SetTip(previewHeightLabel, "Changes only the designer preview height and does not modify the project.");
            previewSettings.Children.Add(previewHeightLabel);

            var previewHeightEditor = new NumericUpDown();
            Register(previewHeightEditor, "PreviewHeightEditor");
            // Two-way, so edits write back to PreviewHeight and changes to PreviewHeight update
            // the editor. The range is 240 to 2160 in steps of 50, so one step up from 240 gives
            // 290.
            previewHeightEditor.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("PreviewHeight") { Mode = BindingMode.TwoWay });
            previewHeightEditor.Minimum = 240m;
            previewHeightEditor.Maximum = 2160m;
            previewHeightEditor.Increment = 50m;
            previewHeightEditor.FormatString = "0";
            previewHeightEditor.Width = 100;
            AutomationProperties.SetName(previewHeightEditor, "Preview viewport height");
            previewHeightEditor.Margin = new Thickness(8, 0, WebButtonHorizontalPadding, 0);
            ToolTip.SetTip(previewHeightEditor, "Changes only the designer preview height and does not modify the project.");
            previewSettings.Children.Add(previewHeightEditor);

            var fitPreview = new ToggleButton();
            Register(fitPreview, "FitPreviewButton");
            fitPreview.Content = "Fit to view";
            // Two-way bound to FitPreviewToView, so the toggle and the DataContext stay in step in
            // both directions.
            fitPreview.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("FitPreviewToView") { Mode = BindingMode.TwoWay });
            fitPreview.Margin = new Thickness(0, 0, WebButtonHorizontalPadding, 0);
            previewSettings.Children.Add(fitPreview);

            // Visible only while fitting is on. No text is assigned here; the block can be found
            // by the name FitPreviewScale.
            var fitPreviewScale = new TextBlock();
            Register(fitPreviewScale, "FitPreviewScale");
            fitPreviewScale.Bind(Visual.IsVisibleProperty, new ReflectionBinding("FitPreviewToView"));
            fitPreviewScale.VerticalAlignment = VerticalAlignment.Center;
            fitPreviewScale.Margin = new Thickness(0, 0, WebButtonHorizontalPadding, 0);
            previewSettings.Children.Add(fitPreviewScale);

            previewSettings.Children.Add(new TextBlock
            {
                Text = "Zoom (%)",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            var previewZoomEditor = new NumericUpDown();
            Register(previewZoomEditor, "PreviewZoomEditor");
            // The percentage is bound two-way to PreviewZoom and kept between 10 and 200. It steps
            // by 10, so one step up from 100 gives 110.
            previewZoomEditor.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("PreviewZoom") { Mode = BindingMode.TwoWay });
            previewZoomEditor.Minimum = 10m;
            previewZoomEditor.Maximum = 200m;
            previewZoomEditor.Increment = 10m;
            previewZoomEditor.FormatString = "0";
            // Uses the ComponentShelfItemWidth constant for its width rather than the 100 used by
            // the other two editors.
            previewZoomEditor.Width = ComponentShelfItemWidth;
            AutomationProperties.SetName(previewZoomEditor, "Preview zoom percentage");
            previewSettings.Children.Add(previewZoomEditor);

            // Preview surface
            var surfaceScroller = new ScrollViewer();
            Register(surfaceScroller, "SurfaceScroller");
            surfaceScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            surfaceScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Turned off so that focusing the preview surface, or a control on it, does not scroll
            // the viewer by itself.
            surfaceScroller.BringIntoViewOnFocusChange = false;
            // Left and top content alignment keeps the preview at the top-left corner when it is
            // smaller than the viewport, instead of centring it.
            surfaceScroller.HorizontalContentAlignment = HorizontalAlignment.Left;
            surfaceScroller.VerticalContentAlignment = VerticalAlignment.Top;
            root.Children.Add(surfaceScroller);

            var previewHost = new Panel();
            Register(previewHost, "PreviewHost");
            // An equal DesignerPreviewIconSize margin on every side leaves a band around the
            // preview inside the scrolled area.
            previewHost.Margin = new Thickness(DesignerPreviewIconSize, DesignerPreviewIconSize, DesignerPreviewIconSize, DesignerPreviewIconSize);
            // A non-null background makes empty parts of the host take part in hit testing. A
            // Panel without a background does not.
            previewHost.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            surfaceScroller.Content = previewHost;

            // LayoutTransformControl applies its transform during layout, so a scale changes the
            // size the scroller measures and the scroll bars match the transformed preview. No
            // transform is set here.
            var previewTransform = new LayoutTransformControl();
            Register(previewTransform, "PreviewTransform");
            previewTransform.HorizontalAlignment = HorizontalAlignment.Left;
            previewHost.Children.Add(previewTransform);

            // Stacks the browser frame above the component shelf, and the transform scales both
            // together.
            var previewStack = new StackPanel();
            previewTransform.Child = previewStack;

            var browserFrame = new Border();
            Register(browserFrame, "BrowserFrame");
            browserFrame.HorizontalAlignment = HorizontalAlignment.Left;
            browserFrame.VerticalAlignment = VerticalAlignment.Top;
            BindResource(browserFrame, Border.BackgroundProperty, "DesignerWindowBackground");
            BindResource(browserFrame, Border.BorderBrushProperty, "DesignerWindowBorder");
            browserFrame.BorderThickness = new Thickness(1);
            browserFrame.CornerRadius = new CornerRadius(8);
            // Clips children to the frame, so content on the surface does not paint outside the
            // window outline.
            browserFrame.ClipToBounds = true;
            previewStack.Children.Add(browserFrame);

            var browserDock = new DockPanel();
            browserFrame.Child = browserDock;

            var browserChrome = new Border();
            Register(browserChrome, "BrowserChrome");
            browserChrome.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowPageChrome"));
            DockPanel.SetDock(browserChrome, Dock.Top);
            // 64 is the sum of the two chrome rows: 26 for the tab row plus 38 for the navigation
            // bar.
            browserChrome.Height = 64;
            BindResource(browserChrome, Border.BackgroundProperty, "DesignerWindowTitleBar");
            BindResource(browserChrome, Border.BorderBrushProperty, "DesignerWindowBorder");
            browserChrome.BorderThickness = new Thickness(0, 0, 0, 1);
            // The chrome is decorative. With hit testing off, neither it nor its children are
            // targets for pointer input.
            browserChrome.IsHitTestVisible = false;
            browserDock.Children.Add(browserChrome);

            var chromeGrid = new Grid { RowDefinitions = new RowDefinitions("26,38") };
            browserChrome.Child = chromeGrid;

            // Three columns: the dots in the first Auto column, the tab in the star column and the
            // new-tab glyph in the last Auto column.
            var tabRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(10, 4, 10, 0)
            };
            Grid.SetRow(tabRow, 0);
            chromeGrid.Children.Add(tabRow);

            var windowDots = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(windowDots, 0);
            // Three fixed 9 by 9 dots. A corner radius of 5 exceeds half of 9, so each dot is
            // drawn fully round.
            windowDots.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = new ImmutableSolidColorBrush(0xFFFF5F57u) });
            windowDots.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = new ImmutableSolidColorBrush(0xFFFEBC2Eu) });
            windowDots.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = new ImmutableSolidColorBrush(0xFF28C840u) });
            tabRow.Children.Add(windowDots);

            var browserTab = new Border();
            Grid.SetColumn(browserTab, 1);
            Register(browserTab, "BrowserTab");
            // A fixed width of 170 and left alignment stop the tab from stretching across the star
            // column. Long page names are cut off with an ellipsis.
            browserTab.Width = 170;
            browserTab.HorizontalAlignment = HorizontalAlignment.Left;
            browserTab.Margin = new Thickness(14, 0, 0, 0);
            browserTab.Padding = new Thickness(8, 2, 8, 2);
            BindResource(browserTab, Border.BackgroundProperty, "DesignerWindowBackground");
            BindResource(browserTab, Border.BorderBrushProperty, "DesignerWindowBorder");
            // There is no bottom border, so the tab runs into the navigation bar below, whose
            // background uses the same resource.
            browserTab.BorderThickness = new Thickness(1, 1, 1, 0);
            browserTab.CornerRadius = new CornerRadius(5, 5, 0, 0);
            tabRow.Children.Add(browserTab);

            var browserTabText = new TextBlock();
            Register(browserTabText, "BrowserTabText");
            browserTabText.Bind(TextBlock.TextProperty, new ReflectionBinding("PageName"));
            browserTabText.FontSize = 10;
            browserTabText.TextTrimming = TextTrimming.CharacterEllipsis;
            browserTabText.VerticalAlignment = VerticalAlignment.Center;
            browserTab.Child = TitleText(browserTabText);

            var newTabButton = new TextBlock();
            Grid.SetColumn(newTabButton, 2);
            Register(newTabButton, "BrowserNewTabButton");
            newTabButton.Text = "+";
            newTabButton.FontSize = 15;
            newTabButton.Opacity = 0.55;
            newTabButton.VerticalAlignment = VerticalAlignment.Center;
            tabRow.Children.Add(TitleText(newTabButton));

            var navigationBar = new Border();
            Grid.SetRow(navigationBar, 1);
            Register(navigationBar, "BrowserNavigationBar");
            BindResource(navigationBar, Border.BackgroundProperty, "DesignerWindowBackground");
            chromeGrid.Children.Add(navigationBar);

            // Three columns with 8 of spacing between them: the buttons, the URL bar in the star
            // column and the menu glyph.
            var navigationGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 8,
                Margin = new Thickness(10, 5, 10, 7)
            };
            navigationBar.Child = navigationGrid;

            var navigationButtons = new StackPanel();
            Grid.SetColumn(navigationButtons, 0);
            Register(navigationButtons, "BrowserNavigationButtons");
            navigationButtons.Height = 25;
            navigationButtons.Orientation = Orientation.Horizontal;
            navigationButtons.Spacing = 4;
            navigationButtons.VerticalAlignment = VerticalAlignment.Center;
            navigationGrid.Children.Add(navigationButtons);

            // Back and forward use an icon box 7 wide, with its height taken from
            // WebButtonHorizontalPadding. Reload uses a 14 by 14 box, and each button gets its own
            // opacity.
            navigationButtons.Children.Add(NavigationButton("BrowserBackButton", "BrowserBackIcon",
                "M 8,1 L 2,7 L 8,13", 0.45, 1.6, 7, WebButtonHorizontalPadding));
            navigationButtons.Children.Add(NavigationButton("BrowserForwardButton", "BrowserForwardIcon",
                "M 2,1 L 8,7 L 2,13", 0.28, 1.6, 7, WebButtonHorizontalPadding));
            navigationButtons.Children.Add(NavigationButton("BrowserReloadButton", "BrowserReloadIcon",
                "M 13,6 C 12.2,2.6 8.8,0.5 5.3,1.4 C 1.8,2.3 -0.1,5.9 1,9.3 C 2.1,12.7 5.7,14.5 9.1,13.4 C 11.2,12.7 12.7,11.2 13.4,9 M 13,6 L 13,1 M 13,6 L 8,6",
                0.55, 1.5, 14, 14));

            // Its height of 25 matches navigationButtons, so both line up in the row.
            var urlBar = new Border();
            Grid.SetColumn(urlBar, 1);
            Register(urlBar, "BrowserUrlBar");
            urlBar.Height = 25;
            urlBar.Padding = new Thickness(9, 3, 9, 3);
            urlBar.VerticalAlignment = VerticalAlignment.Center;
            BindResource(urlBar, Border.BackgroundProperty, "DesignerWindowBackground");
            BindResource(urlBar, Border.BorderBrushProperty, "DesignerWindowBorder");
            urlBar.BorderThickness = new Thickness(1);
            urlBar.CornerRadius = new CornerRadius(5);
            navigationGrid.Children.Add(urlBar);

            var urlContent = new StackPanel();
            Register(urlContent, "BrowserUrlContent");
            urlContent.Orientation = Orientation.Horizontal;
            urlContent.Spacing = 5;
            urlContent.VerticalAlignment = VerticalAlignment.Center;
            urlBar.Child = urlContent;

            var urlPreviewText = new TextBlock();
            Register(urlPreviewText, "BrowserUrlPreviewText");
            urlPreviewText.Text = "Preview";
            urlPreviewText.FontSize = 10;
            urlPreviewText.FontWeight = FontWeight.SemiBold;
            urlPreviewText.Opacity = 0.65;
            urlPreviewText.VerticalAlignment = VerticalAlignment.Center;
            urlContent.Children.Add(TitleText(urlPreviewText));

            var urlSeparatorText = new TextBlock();
            Register(urlSeparatorText, "BrowserUrlSeparatorText");
            urlSeparatorText.Text = "/";
            urlSeparatorText.FontSize = 10;
            urlSeparatorText.Opacity = 0.35;
            urlSeparatorText.VerticalAlignment = VerticalAlignment.Center;
            urlContent.Children.Add(TitleText(urlSeparatorText));

            // Has the same PageName binding as the tab text, so the tab and the URL bar show the
            // same name.
            var urlPageText = new TextBlock();
            Register(urlPageText, "BrowserUrlPageText");
            urlPageText.Bind(TextBlock.TextProperty, new ReflectionBinding("PageName"));
            urlPageText.FontSize = 10;
            urlPageText.Opacity = 0.65;
            urlPageText.VerticalAlignment = VerticalAlignment.Center;
            urlPageText.TextTrimming = TextTrimming.CharacterEllipsis;
            urlContent.Children.Add(TitleText(urlPageText));

            var menuButton = new TextBlock();
            Grid.SetColumn(menuButton, 2);
            Register(menuButton, "BrowserMenuButton");
            menuButton.Text = "⋮";
            menuButton.FontSize = 15;
            menuButton.Opacity = 0.5;
            menuButton.VerticalAlignment = VerticalAlignment.Center;
            navigationGrid.Children.Add(TitleText(menuButton));

            // Being a Canvas, the surface places its children by absolute coordinates. Added last
            // to browserDock, it fills the space under the chrome, or the whole frame while the
            // chrome is hidden and takes no space.
            var previewSurface = new Canvas();
            Register(previewSurface, "PreviewSurface");
            // A non-null background lets clicks on empty areas hit the surface, Focusable lets it
            // take keyboard focus, and AllowDrop lets it receive drag-and-drop events.
            previewSurface.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            previewSurface.Focusable = true;
            DragDrop.SetAllowDrop(previewSurface, true);
            browserDock.Children.Add(previewSurface);

            // Starts hidden. It sits left-aligned below the browser frame, with a margin of 8
            // above it.
            var componentShelf = new Border();
            Register(componentShelf, "ComponentShelf");
            componentShelf.HorizontalAlignment = HorizontalAlignment.Left;
            componentShelf.Margin = new Thickness(0, 8, 0, 0);
            componentShelf.IsVisible = false;
            componentShelf.CornerRadius = new CornerRadius(4);
            componentShelf.Padding = new Thickness(8, 6, 8, 6);
            previewStack.Children.Add(componentShelf);

            // Wraps items onto new rows as the shelf narrows. No items are added to it here.
            var componentShelfPanel = new WrapPanel();
            Register(componentShelfPanel, "ComponentShelfPanel");
            componentShelfPanel.Orientation = Orientation.Horizontal;
            componentShelf.Child = componentShelfPanel;

            // Attaching the scope to the view makes registered names resolvable from it. Complete
            // comes last, after every Register call, because a completed scope takes no further
            // registrations.
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }
    }
}

/*
 * Builds the web page designer view's control tree in code: a layout toolbar, preview size and
 * zoom settings, a mock browser frame, and a canvas that accepts drag and drop.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    /// <summary>
    /// Named registers each element in the local nameScope, which is attached to this view and
    /// completed only after the whole tree is assigned to Content.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        T Named<T>(string name, T element) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        void BindResource(Control target, AvaloniaProperty property, string resourceKey) =>
            target.Bind(property, target.GetResourceObservable(resourceKey));

        Binding ParentForeground<TAncestor>() => new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TAncestor) }
        };

        Border ToolSeparator()
        {
            var separator = new Border();
            separator.Classes.Add("designerLayoutToolSeparator");
            return separator;
        }

        T LayoutTool<T>(string name, string automationName, string tip) where T : Button, new()
        {
            var tool = Named(name, new T());
            tool.Classes.Add("designerLayoutTool");
            AutomationProperties.SetName(tool, automationName);
            ToolTip.SetTip(tool, tip);
            return tool;
        }

        Viewbox DeviceIcon(string geometry)
        {
            var icon = new Path
            {
                Width = 18,
                Height = 18,
                Data = Geometry.Parse(geometry),
                StrokeThickness = 1.5,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round
            };
            icon.Bind(Shape.StrokeProperty, ParentForeground<RadioButton>());
            return new Viewbox { Width = 15, Height = 15, Child = icon };
        }

        Panel BreakpointIcon(string geometry, string indicatorName, string distinctProperty, string indicatorTip)
        {
            var indicator = Named(indicatorName, new Ellipse());
            indicator.Classes.Add("designerLayoutDistinctIndicator");
            indicator.Bind(Visual.IsVisibleProperty, new Binding(distinctProperty));
            ToolTip.SetTip(indicator, indicatorTip);
            return new Panel { Width = 15, Height = 15, Children = { DeviceIcon(geometry), indicator } };
        }

        RadioButton BreakpointButton(string name, bool isChecked, string automationName, Control content)
        {
            var button = Named(name, new RadioButton { GroupName = "WebBreakpoint", Content = content });
            button.Classes.Add("designerLayoutTool");
            if (isChecked)
                button.IsChecked = true;
            button.IsCheckedChanged += OnBreakpointChecked;
            AutomationProperties.SetName(button, automationName);
            return button;
        }

        MenuItem LayoutAction(string header, string? enabledWhen, bool extraWideOnly, EventHandler<RoutedEventArgs> onClick)
        {
            var item = new MenuItem { Header = header };
            if (extraWideOnly)
                item.Bind(Visual.IsVisibleProperty, new Binding("ExtraWideAvailable"));
            if (enabledWhen != null)
                item.Bind(InputElement.IsEnabledProperty, new Binding(enabledWhen));
            item.Click += onClick;
            return item;
        }

        TextBlock ChromeText(string name, double fontSize, double opacity)
        {
            var text = Named(name, new TextBlock { FontSize = fontSize, Opacity = opacity, VerticalAlignment = VerticalAlignment.Center });
            BindResource(text, TextBlock.ForegroundProperty, "DesignerWindowTitleText");
            return text;
        }

        Border BrowserNavigationButton(string name, string iconName, double opacity, string geometry, double thickness, double iconWidth, double iconHeight)
        {
            var icon = Named(iconName, new Path
            {
                Data = Geometry.Parse(geometry),
                StrokeThickness = thickness,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform,
                Width = iconWidth,
                Height = iconHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            BindResource(icon, Shape.StrokeProperty, "DesignerWindowTitleText");
            return Named(name, new Border { Width = 16, Height = 25, Opacity = opacity, Child = icon });
        }

        Border WindowDot(uint color) => new Border
        {
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(5),
            Background = new ImmutableSolidColorBrush(color)
        };

        // Theme preview
        var themeLightButton = Named("ThemeLightButton", new RadioButton { GroupName = "WebThemePreview", IsChecked = true });
        themeLightButton.Classes.Add("designerLayoutTool");
        themeLightButton.IsCheckedChanged += OnThemePreviewChecked;
        AutomationProperties.SetName(themeLightButton, "Light preview");
        ToolTip.SetTip(themeLightButton, "Preview controls in light mode");

        var themeDarkButton = Named("ThemeDarkButton", new RadioButton { GroupName = "WebThemePreview" });
        themeDarkButton.Classes.Add("designerLayoutTool");
        themeDarkButton.IsCheckedChanged += OnThemePreviewChecked;
        AutomationProperties.SetName(themeDarkButton, "Dark preview");
        ToolTip.SetTip(themeDarkButton, "Preview controls in dark mode");

        var themePreviewButtons = Named("ThemePreviewButtons", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { themeLightButton, themeDarkButton }
        });

        // Breakpoints
        var compactBreakpointButton = BreakpointButton("CompactBreakpointButton", false, "Compact viewport",
            BreakpointIcon("M 6,1 L 12,1 Q 13,1 13,2 L 13,16 Q 13,17 12,17 L 6,17 Q 5,17 5,16 L 5,2 Q 5,1 6,1 Z M 8,14.5 L 10,14.5",
                "CompactLayoutDistinctIndicator", "CompactLayoutIsDistinct", "Compact is the only breakpoint using this layout."));
        ToolTip.SetTip(compactBreakpointButton, "Compact viewport (390 px, 4 columns)");

        var mediumBreakpointButton = BreakpointButton("MediumBreakpointButton", true, "Medium viewport",
            BreakpointIcon("M 4,2 L 14,2 Q 15,2 15,3 L 15,15 Q 15,16 14,16 L 4,16 Q 3,16 3,15 L 3,3 Q 3,2 4,2 Z M 8,13.5 L 10,13.5",
                "MediumLayoutDistinctIndicator", "MediumLayoutIsDistinct", "Medium is the only breakpoint using this layout."));
        ToolTip.SetTip(mediumBreakpointButton, "Medium viewport (768 px, 8 columns)");

        var wideBreakpointButton = BreakpointButton("WideBreakpointButton", false, "Wide viewport",
            BreakpointIcon("M 2,3 L 16,3 Q 17,3 17,4 L 17,12 Q 17,13 16,13 L 2,13 Q 1,13 1,12 L 1,4 Q 1,3 2,3 Z M 9,13 L 9,16 M 5,16 L 13,16",
                "WideLayoutDistinctIndicator", "WideLayoutIsDistinct", "Wide is the only breakpoint using this layout."));
        ToolTip.SetTip(wideBreakpointButton, "Wide viewport (1280 px, 12 columns)");

        var extraWideBreakpointButton = BreakpointButton("ExtraWideBreakpointButton", false, "Extra wide viewport",
            DeviceIcon("M 1,5 L 17,5 L 17,12 L 1,12 Z M 9,12 L 9,15 M 6,15 L 12,15"));
        extraWideBreakpointButton.Bind(Visual.IsVisibleProperty, new Binding("ExtraWideAvailable"));

        var breakpointButtons = Named("BreakpointButtons", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { compactBreakpointButton, mediumBreakpointButton, wideBreakpointButton, extraWideBreakpointButton }
        });

        // Selection and layout tools
        var lockSelectionButton = LayoutTool<ToggleButton>("LockSelectionButton", "Lock controls",
            "Lock or unlock placement edits for the selected controls");
        lockSelectionButton.Click += OnLockSelectionClick;

        var mouseDragLockSelectionButton = LayoutTool<ToggleButton>("MouseDragLockSelectionButton", "Mouse drag lock",
            "Lock or unlock mouse dragging for the selected controls");
        mouseDragLockSelectionButton.Click += OnMouseDragLockSelectionClick;

        var measurementsButton = LayoutTool<ToggleButton>("MeasurementsButton", "Show grid measurements",
            "Show grid measurements while dragging or resizing");
        measurementsButton.IsChecked = false;
        measurementsButton.IsCheckedChanged += OnMeasurementsChecked;

        var tabOrderButton = LayoutTool<ToggleButton>("TabOrderButton", "Edit Tab order",
            "Edit keyboard Tab order: click controls in the desired sequence");
        tabOrderButton.IsCheckedChanged += OnTabOrderChecked;

        var resetTabOrderButton = LayoutTool<Button>("ResetTabOrderButton", "Reset Tab order",
            "Reset the page to automatic browser Tab order");
        resetTabOrderButton.Click += OnResetTabOrderClick;

        var fillWidthButton = LayoutTool<Button>("FillWidthButton", "Fill width",
            "Fill unlocked selected controls to their grid surface width at this breakpoint");
        fillWidthButton.Click += OnFillWidthClick;

        var layoutActionsFlyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        layoutActionsFlyout.Items.Add(LayoutAction("Copy current layout to Compact", "CanCopyCurrentLayoutToCompact", false, OnCopyLayoutToCompactClick));
        layoutActionsFlyout.Items.Add(LayoutAction("Copy current layout to Medium", "CanCopyCurrentLayoutToMedium", false, OnCopyLayoutToMediumClick));
        layoutActionsFlyout.Items.Add(LayoutAction("Copy current layout to Wide", "CanCopyCurrentLayoutToWide", false, OnCopyLayoutToWideClick));
        layoutActionsFlyout.Items.Add(LayoutAction("Copy current layout to Extra wide", "CanCopyCurrentLayoutToExtraWide", true, OnCopyLayoutToExtraWideClick));
        layoutActionsFlyout.Items.Add(LayoutAction("Customise Extra wide", null, true, OnCustomiseExtraWideClick));
        layoutActionsFlyout.Items.Add(LayoutAction("Reset to Wide", null, true, OnResetExtraWideClick));
        layoutActionsFlyout.Items.Add(new Separator());
        layoutActionsFlyout.Items.Add(LayoutAction("Apply current layout to all breakpoints", "CanApplyCurrentLayoutToAllBreakpoints", false, OnApplyCurrentLayoutToAllBreakpointsClick));

        var layoutActionsIcon = new Path
        {
            Width = 15,
            Height = 15,
            Data = Geometry.Parse("M 1,1 L 6,1 L 6,6 L 1,6 Z M 9,1 L 14,1 L 14,6 L 9,6 Z M 1,9 L 6,9 L 6,14 L 1,14 Z M 9,10 L 11.5,13 L 14,10"),
            StrokeThickness = 1.2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        layoutActionsIcon.Bind(Shape.StrokeProperty, ParentForeground<Button>());

        var layoutActionsButton = LayoutTool<Button>("BreakpointLayoutActionsButton", "Layout actions…",
            "Layout actions: copy the current responsive layout to other breakpoints");
        layoutActionsButton.Flyout = layoutActionsFlyout;
        layoutActionsButton.Content = layoutActionsIcon;

        var layoutToolbarHost = Named("LayoutToolbarHost", new Border
        {
            Padding = new Thickness(8, 4, 8, 4),
            Child = Named("LayoutToolbar", new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 2,
                Children =
                {
                    themePreviewButtons,
                    ToolSeparator(),
                    breakpointButtons,
                    ToolSeparator(),
                    lockSelectionButton,
                    mouseDragLockSelectionButton,
                    measurementsButton,
                    tabOrderButton,
                    resetTabOrderButton,
                    ToolSeparator(),
                    fillWidthButton,
                    layoutActionsButton
                }
            })
        });
        DockPanel.SetDock(layoutToolbarHost, Dock.Top);
        BindResource(layoutToolbarHost, Border.BackgroundProperty, "DesignerSurfaceBackground");

        // Preview viewport settings
        var extraWideStateText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, WebButtonHorizontalPadding, 0)
        };
        extraWideStateText.Bind(TextBlock.TextProperty, new Binding("ExtraWideState"));
        extraWideStateText.Bind(Visual.IsVisibleProperty, new Binding("ExtraWideAvailable"));

        var widthLabel = new TextBlock
        {
            Text = "Width (CSS px)",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };

        var previewWidthEditor = Named("PreviewWidthEditor", new NumericUpDown());
        previewWidthEditor.ValueChanged += OnPreviewWidthChanged;
        previewWidthEditor.Minimum = 1;
        previewWidthEditor.Maximum = 7680;
        previewWidthEditor.Increment = 1;
        previewWidthEditor.FormatString = "0";
        previewWidthEditor.Width = 100;
        previewWidthEditor.Margin = new Thickness(0, 0, WebButtonHorizontalPadding, 0);
        AutomationProperties.SetName(previewWidthEditor, "Preview viewport width in CSS pixels");

        var previewHeightLabel = Named("PreviewHeightLabel", new TextBlock
        {
            Text = "Preview viewport height",
            VerticalAlignment = VerticalAlignment.Center
        });
        ToolTip.SetTip(previewHeightLabel, "Changes only the designer preview height and does not modify the project.");

        var previewHeightEditor = Named("PreviewHeightEditor", new NumericUpDown());
        previewHeightEditor.Bind(NumericUpDown.ValueProperty, new Binding("PreviewHeight") { Mode = BindingMode.TwoWay });
        previewHeightEditor.Minimum = 240;
        previewHeightEditor.Maximum = 2160;
        previewHeightEditor.Increment = 50;
        previewHeightEditor.FormatString = "0";
        previewHeightEditor.Width = 100;
        AutomationProperties.SetName(previewHeightEditor, "Preview viewport height");
        previewHeightEditor.Margin = new Thickness(8, 0, WebButtonHorizontalPadding, 0);
        ToolTip.SetTip(previewHeightEditor, "Changes only the designer preview height and does not modify the project.");

        var fitPreviewButton = Named("FitPreviewButton", new ToggleButton { Content = "Fit to view" });
        fitPreviewButton.Bind(ToggleButton.IsCheckedProperty, new Binding("FitPreviewToView") { Mode = BindingMode.TwoWay });
        fitPreviewButton.Margin = new Thickness(0, 0, WebButtonHorizontalPadding, 0);

        var fitPreviewScale = Named("FitPreviewScale", new TextBlock());
        fitPreviewScale.Bind(Visual.IsVisibleProperty, new Binding("FitPreviewToView"));
        fitPreviewScale.VerticalAlignment = VerticalAlignment.Center;
        fitPreviewScale.Margin = new Thickness(0, 0, WebButtonHorizontalPadding, 0);

        var zoomLabel = new TextBlock
        {
            Text = "Zoom (%)",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };

        var previewZoomEditor = Named("PreviewZoomEditor", new NumericUpDown());
        previewZoomEditor.Bind(NumericUpDown.ValueProperty, new Binding("PreviewZoom") { Mode = BindingMode.TwoWay });
        previewZoomEditor.Minimum = 10;
        previewZoomEditor.Maximum = 200;
        previewZoomEditor.Increment = 10;
        previewZoomEditor.FormatString = "0";
        previewZoomEditor.Width = ComponentShelfItemWidth;
        AutomationProperties.SetName(previewZoomEditor, "Preview zoom percentage");

        var previewSettingsHost = new Border
        {
            Padding = new Thickness(8, 0, 8, 4),
            Child = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    extraWideStateText,
                    widthLabel,
                    previewWidthEditor,
                    previewHeightLabel,
                    previewHeightEditor,
                    fitPreviewButton,
                    fitPreviewScale,
                    zoomLabel,
                    previewZoomEditor
                }
            }
        };
        DockPanel.SetDock(previewSettingsHost, Dock.Top);

        // Browser chrome: title row
        var browserTabText = ChromeText("BrowserTabText", 10, 1);
        browserTabText.Bind(TextBlock.TextProperty, new Binding("PageName"));
        browserTabText.TextTrimming = TextTrimming.CharacterEllipsis;

        var browserTab = Named("BrowserTab", new Border
        {
            Width = 170,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(14, 0, 0, 0),
            Padding = new Thickness(8, 2, 8, 2),
            BorderThickness = new Thickness(1, 1, 1, 0),
            CornerRadius = new CornerRadius(5, 5, 0, 0),
            Child = browserTabText
        });
        Grid.SetColumn(browserTab, 1);
        BindResource(browserTab, Border.BackgroundProperty, "DesignerWindowBackground");
        BindResource(browserTab, Border.BorderBrushProperty, "DesignerWindowBorder");

        var browserNewTabButton = ChromeText("BrowserNewTabButton", 15, 0.55);
        browserNewTabButton.Text = "+";
        Grid.SetColumn(browserNewTabButton, 2);

        var windowDots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { WindowDot(0xFFFF5F57), WindowDot(0xFFFEBC2E), WindowDot(0xFF28C840) }
        };
        Grid.SetColumn(windowDots, 0);

        var titleRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            Margin = new Thickness(10, 4, 10, 0),
            Children = { windowDots, browserTab, browserNewTabButton }
        };
        Grid.SetRow(titleRow, 0);

        // Browser chrome: navigation row
        var browserNavigationButtons = Named("BrowserNavigationButtons", new StackPanel
        {
            Height = 25,
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                BrowserNavigationButton("BrowserBackButton", "BrowserBackIcon", 0.45,
                    "M 8,1 L 2,7 L 8,13", 1.6, 7, WebButtonHorizontalPadding),
                BrowserNavigationButton("BrowserForwardButton", "BrowserForwardIcon", 0.28,
                    "M 2,1 L 8,7 L 2,13", 1.6, 7, WebButtonHorizontalPadding),
                BrowserNavigationButton("BrowserReloadButton", "BrowserReloadIcon", 0.55,
                    "M 13,6 C 12.2,2.6 8.8,0.5 5.3,1.4 C 1.8,2.3 -0.1,5.9 1,9.3 C 2.1,12.7 5.7,14.5 9.1,13.4 C 11.2,12.7 12.7,11.2 13.4,9 M 13,6 L 13,1 M 13,6 L 8,6",
                    1.5, 14, 14)
            }
        });
        Grid.SetColumn(browserNavigationButtons, 0);

        var browserUrlPreviewText = ChromeText("BrowserUrlPreviewText", 10, 0.65);
        browserUrlPreviewText.Text = "Preview";
        browserUrlPreviewText.FontWeight = FontWeight.SemiBold;

        var browserUrlSeparatorText = ChromeText("BrowserUrlSeparatorText", 10, 0.35);
        browserUrlSeparatorText.Text = "/";

        var browserUrlPageText = ChromeText("BrowserUrlPageText", 10, 0.65);
        browserUrlPageText.Bind(TextBlock.TextProperty, new Binding("PageName"));
        browserUrlPageText.TextTrimming = TextTrimming.CharacterEllipsis;

        var browserUrlBar = Named("BrowserUrlBar", new Border
        {
            Height = 25,
            Padding = new Thickness(9, 3, 9, 3),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Child = Named("BrowserUrlContent", new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { browserUrlPreviewText, browserUrlSeparatorText, browserUrlPageText }
            })
        });
        Grid.SetColumn(browserUrlBar, 1);
        BindResource(browserUrlBar, Border.BackgroundProperty, "DesignerWindowBackground");
        BindResource(browserUrlBar, Border.BorderBrushProperty, "DesignerWindowBorder");

        var browserMenuButton = ChromeText("BrowserMenuButton", 15, 0.5);
        browserMenuButton.Text = "⋮";
        Grid.SetColumn(browserMenuButton, 2);

        var browserNavigationBar = Named("BrowserNavigationBar", new Border
        {
            Child = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8,
                Margin = new Thickness(10, 5, 10, 7),
                Children = { browserNavigationButtons, browserUrlBar, browserMenuButton }
            }
        });
        Grid.SetRow(browserNavigationBar, 1);
        BindResource(browserNavigationBar, Border.BackgroundProperty, "DesignerWindowBackground");

        var browserChrome = Named("BrowserChrome", new Border
        {
            Height = 64,
            BorderThickness = new Thickness(0, 0, 0, 1),
            IsHitTestVisible = false,
            Child = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(new GridLength(26, GridUnitType.Pixel)),
                    new RowDefinition(new GridLength(38, GridUnitType.Pixel))
                },
                Children = { titleRow, browserNavigationBar }
            }
        });
        browserChrome.Bind(Visual.IsVisibleProperty, new Binding("ShowPageChrome"));
        DockPanel.SetDock(browserChrome, Dock.Top);
        BindResource(browserChrome, Border.BackgroundProperty, "DesignerWindowTitleBar");
        BindResource(browserChrome, Border.BorderBrushProperty, "DesignerWindowBorder");

        // Design surface
        var previewSurface = Named("PreviewSurface", new Canvas
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            Focusable = true
        });
        DragDrop.SetAllowDrop(previewSurface, true);

        var browserFrame = Named("BrowserFrame", new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = new DockPanel { Children = { browserChrome, previewSurface } }
        });
        BindResource(browserFrame, Border.BackgroundProperty, "DesignerWindowBackground");
        BindResource(browserFrame, Border.BorderBrushProperty, "DesignerWindowBorder");

        var componentShelf = Named("ComponentShelf", new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
            IsVisible = false,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 8, 6),
            Child = Named("ComponentShelfPanel", new WrapPanel { Orientation = Orientation.Horizontal })
        });

        var surfaceScroller = Named("SurfaceScroller", new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BringIntoViewOnFocusChange = false,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            Content = Named("PreviewHost", new Panel
            {
                Margin = new Thickness(DesignerPreviewIconSize),
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                Children =
                {
                    Named("PreviewTransform", new LayoutTransformControl
                    {
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = new StackPanel { Children = { browserFrame, componentShelf } }
                    })
                }
            })
        });

        var root = new DockPanel
        {
            Children = { layoutToolbarHost, previewSettingsHost, surfaceScroller }
        };
        BindResource(root, Panel.BackgroundProperty, "DesignerSurfaceBackground");
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}

/*
 * Builds the designer view's visual tree in code: a platform toolbar row above a scrolling,
 * drop-enabled design surface. That surface holds a theme-scoped preview of a menu bar, a window
 * frame and a shelf. Named elements are registered in a name scope attached to the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    private Border PlatformToolbarHost;
    private StackPanel PlatformToolbar;
    private Panel DesignSurface;
    private ThemeVariantScope DesignerPreviewThemeScope;
    private Border MacMenuBarPreview;
    private StackPanel MacMenuBarItems;
    private Border WindowFrame;
    private Border TitleBar;
    private Border MenuBarPreview;
    private StackPanel MenuBarItems;
    private Border ToolbarPreview;
    private Canvas DesignerCanvas;
    private Border ShelfBorder;
    private WrapPanel ShelfPanel;

    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Focusable = true;

        PlatformToolbar = new StackPanel
        {
            Name = "PlatformToolbar",
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 2
        };
        nameScope.Register("PlatformToolbar", PlatformToolbar);

        PlatformToolbarHost = new Border
        {
            Name = "PlatformToolbarHost",
            Padding = new Thickness(8, 4, 8, 4),
            Child = PlatformToolbar
        };
        nameScope.Register("PlatformToolbarHost", PlatformToolbarHost);
        Grid.SetRow(PlatformToolbarHost, 0);
        BindResource(PlatformToolbarHost, Border.BackgroundProperty, "DesignerSurfaceBackground");

        // Preview of the macOS application menu bar shown above the window frame.
        var macMenuBarLabel = new TextBlock
        {
            Text = "Menu Bar",
            FontSize = 10,
            Opacity = 0.4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, ChildHostDropHighlightBottomInset, 0)
        };
        DockPanel.SetDock(macMenuBarLabel, Dock.Left);

        MacMenuBarItems = new StackPanel
        {
            Name = "MacMenuBarItems",
            Orientation = Orientation.Horizontal,
            Spacing = 0
        };
        nameScope.Register("MacMenuBarItems", MacMenuBarItems);

        MacMenuBarPreview = new Border
        {
            Name = "MacMenuBarPreview",
            IsVisible = false,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new DockPanel
            {
                Margin = new Thickness(6, 3, 6, 3),
                Children = { macMenuBarLabel, MacMenuBarItems }
            }
        };
        nameScope.Register("MacMenuBarPreview", MacMenuBarPreview);
        BindResource(MacMenuBarPreview, Border.BackgroundProperty, "DesignerWindowBackground");
        BindResource(MacMenuBarPreview, Border.BorderBrushProperty, "DesignerWindowBorder");

        // The previewed window: title bar, menu bar, toolbar and the control canvas.
        TitleBar = new Border { Name = "TitleBar" };
        nameScope.Register("TitleBar", TitleBar);
        DockPanel.SetDock(TitleBar, Dock.Top);
        BindResource(TitleBar, Border.BackgroundProperty, "DesignerWindowTitleBar");

        MenuBarItems = new StackPanel
        {
            Name = "MenuBarItems",
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            Margin = new Thickness(4, 2, 4, 2)
        };
        nameScope.Register("MenuBarItems", MenuBarItems);

        MenuBarPreview = new Border
        {
            Name = "MenuBarPreview",
            IsVisible = false,
            Height = ToolbarIconButtonWidth,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = MenuBarItems
        };
        nameScope.Register("MenuBarPreview", MenuBarPreview);
        DockPanel.SetDock(MenuBarPreview, Dock.Top);
        BindResource(MenuBarPreview, Border.BackgroundProperty, "DesignerWindowBackground");
        BindResource(MenuBarPreview, Border.BorderBrushProperty, "DesignerWindowBorder");

        ToolbarPreview = new Border
        {
            Name = "ToolbarPreview",
            IsVisible = false,
            Height = 48,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        nameScope.Register("ToolbarPreview", ToolbarPreview);
        DockPanel.SetDock(ToolbarPreview, Dock.Top);

        DesignerCanvas = new Canvas
        {
            Name = "DesignerCanvas",
            Background = Brushes.Transparent
        };
        nameScope.Register("DesignerCanvas", DesignerCanvas);

        WindowFrame = new Border
        {
            Name = "WindowFrame",
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = new DockPanel
            {
                Children = { TitleBar, MenuBarPreview, ToolbarPreview, DesignerCanvas }
            }
        };
        nameScope.Register("WindowFrame", WindowFrame);
        BindResource(WindowFrame, Border.BorderBrushProperty, "DesignerWindowBorder");
        BindResource(WindowFrame, Border.BackgroundProperty, "DesignerWindowBackground");

        // Shelf for items that are not placed inside the window.
        ShelfPanel = new WrapPanel
        {
            Name = "ShelfPanel",
            Orientation = Orientation.Horizontal
        };
        nameScope.Register("ShelfPanel", ShelfPanel);

        var shelfInner = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 8, 6),
            Child = ShelfPanel
        };
        BindResource(shelfInner, Border.BackgroundProperty, "DesignerWindowBackground");
        BindResource(shelfInner, Border.BorderBrushProperty, "DesignerWindowBorder");

        ShelfBorder = new Border
        {
            Name = "ShelfBorder",
            IsVisible = false,
            Margin = new Thickness(0, 8, 0, 0),
            Child = shelfInner
        };
        nameScope.Register("ShelfBorder", ShelfBorder);
        BindResource(ShelfBorder, Border.BackgroundProperty, "DesignerSurfaceBackground");

        DesignerPreviewThemeScope = new ThemeVariantScope
        {
            Name = "DesignerPreviewThemeScope",
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Spacing = 0,
                Children = { MacMenuBarPreview, WindowFrame, ShelfBorder }
            }
        };
        nameScope.Register("DesignerPreviewThemeScope", DesignerPreviewThemeScope);

        DesignSurface = new Panel
        {
            Name = "DesignSurface",
            MinWidth = DefaultDesignSurfaceMinWidth,
            MinHeight = DefaultDesignSurfaceMinHeight,
            Margin = new Thickness(DesignerPreviewIconSize),
            Background = Brushes.Transparent,
            Children = { DesignerPreviewThemeScope }
        };
        nameScope.Register("DesignSurface", DesignSurface);
        DragDrop.SetAllowDrop(DesignSurface, true);

        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = DesignSurface
        };
        Grid.SetRow(scrollViewer, 1);

        var root = new Border
        {
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children = { PlatformToolbarHost, scrollViewer }
            }
        };
        BindResource(root, Border.BackgroundProperty, "DesignerSurfaceBackground");

        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static void BindResource(Control control, AvaloniaProperty property, string resourceKey)
    {
        // Binding to the resource observable, rather than reading the value once, lets brushes
        // follow later resource changes such as theme switches.
        control.Bind(property, control.GetResourceObservable(resourceKey));
    }
}

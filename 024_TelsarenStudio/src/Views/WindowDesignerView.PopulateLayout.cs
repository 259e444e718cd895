/*
 * Builds the window designer's whole control tree in code and registers its named parts in one
 * NameScope, so the rest of the view can look them up by name once this has run. A two-row grid
 * puts a centred platform toolbar above a scrolling design surface. On that surface a theme-scoped
 * stack holds, top to bottom, a detached menu-bar strip, the previewed window frame and a shelf;
 * the strip and the shelf start hidden. Inside the frame a DockPanel stacks a title bar, an
 * in-window menu bar and a toolbar above the canvas that holds the designed controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    private void PopulateLayout()
    {
        // One scope collects every named element, and it is attached to this view only after the
        // whole tree is built.
        var nameScope = new NameScope();

        // Lets the designer take keyboard focus and so receive key events.
        Focusable = true;

        // Assigning Content replaces whatever tree the view held, so each call builds the designer
        // from scratch.
        var rootBorder = new Border();
        BindResource(rootBorder, Border.BackgroundProperty, "DesignerSurfaceBackground");
        Content = rootBorder;

        // Row 0 takes the toolbar's own height and row 1 takes all the height that remains, for
        // the scrolling surface.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(0.0, GridUnitType.Auto)),
                new RowDefinition(new GridLength(1.0, GridUnitType.Star))
            }
        };
        rootBorder.Child = grid;

        var platformToolbarHost = new Border
        {
            Name = "PlatformToolbarHost",
            Padding = new Thickness(8.0, 4.0, 8.0, 4.0)
        };
        Grid.SetRow(platformToolbarHost, 0);
        BindResource(platformToolbarHost, Border.BackgroundProperty, "DesignerSurfaceBackground");
        // Registration, not the Name property, is what puts an element in this scope, so every
        // named part is registered as well.
        nameScope.Register("PlatformToolbarHost", platformToolbarHost);
        grid.Children.Add(platformToolbarHost);

        var platformToolbar = new StackPanel
        {
            Name = "PlatformToolbar",
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 2.0
        };
        nameScope.Register("PlatformToolbar", platformToolbar);
        platformToolbarHost.Child = platformToolbar;

        // Auto shows a scroll bar only when the surface outgrows the visible area, for example
        // while a window larger than the viewport is being designed.
        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(scrollViewer, 1);
        grid.Children.Add(scrollViewer);

        // The minimum size keeps the surface, and so the drop target, at least that large even
        // when it is empty. A transparent brush, unlike no brush, makes empty areas hit-testable,
        // so pointer and drag-drop events reach them.
        var designSurface = new Panel
        {
            Name = "DesignSurface",
            MinWidth = DefaultDesignSurfaceMinWidth,
            MinHeight = DefaultDesignSurfaceMinHeight,
            Margin = new Thickness(DesignerPreviewIconSize, DesignerPreviewIconSize, DesignerPreviewIconSize, DesignerPreviewIconSize),
            Background = new ImmutableSolidColorBrush(Colors.Transparent)
        };
        // Marks the surface as a drop target for drag-and-drop.
        DragDrop.SetAllowDrop(designSurface, true);
        nameScope.Register("DesignSurface", designSurface);
        scrollViewer.Content = designSurface;

        // Gives the preview its own theme variant, separate from the surrounding designer.
        var previewThemeScope = new ThemeVariantScope
        {
            Name = "DesignerPreviewThemeScope"
        };
        nameScope.Register("DesignerPreviewThemeScope", previewThemeScope);
        designSurface.Children.Add(previewThemeScope);

        // Left and Top alignment make the stack size to its content instead of stretching over the
        // surface, so the window preview keeps its own size at the surface's top-left.
        var previewStack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Spacing = 0.0
        };
        previewThemeScope.Child = previewStack;

        // Sits outside the window frame, above it in the stack. It starts hidden; MenuBarPreview
        // is the in-window bar.
        var macMenuBarPreview = new Border
        {
            Name = "MacMenuBarPreview",
            IsVisible = false,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(4.0),
            Margin = new Thickness(0.0, 0.0, 0.0, 6.0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        BindResource(macMenuBarPreview, Border.BackgroundProperty, "DesignerWindowBackground");
        BindResource(macMenuBarPreview, Border.BorderBrushProperty, "DesignerWindowBorder");
        nameScope.Register("MacMenuBarPreview", macMenuBarPreview);
        previewStack.Children.Add(macMenuBarPreview);

        // The inner margin keeps the label and the items clear of the strip's rounded border.
        var macMenuBarDock = new DockPanel
        {
            Margin = new Thickness(6.0, 3.0, 6.0, 3.0)
        };
        macMenuBarPreview.Child = macMenuBarDock;

        var macMenuBarLabel = new TextBlock
        {
            Text = "Menu Bar",
            FontSize = 10.0,
            Opacity = 0.4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0.0, 0.0, ChildHostDropHighlightBottomInset, 0.0)
        };
        DockPanel.SetDock(macMenuBarLabel, Dock.Left);
        macMenuBarDock.Children.Add(macMenuBarLabel);

        var macMenuBarItems = new StackPanel
        {
            Name = "MacMenuBarItems",
            Orientation = Orientation.Horizontal,
            Spacing = 0.0
        };
        nameScope.Register("MacMenuBarItems", macMenuBarItems);
        // As the last DockPanel child, the items panel fills the width to the right of the docked
        // label.
        macMenuBarDock.Children.Add(macMenuBarItems);

        // ClipToBounds cuts off any child that reaches past the frame, as a real window would.
        var windowFrame = new Border
        {
            Name = "WindowFrame",
            BorderThickness = new Thickness(1.0),
            ClipToBounds = true
        };
        BindResource(windowFrame, Border.BorderBrushProperty, "DesignerWindowBorder");
        BindResource(windowFrame, Border.BackgroundProperty, "DesignerWindowBackground");
        nameScope.Register("WindowFrame", windowFrame);
        previewStack.Children.Add(windowFrame);

        // Top-docked children stack in insertion order: title bar, then menu bar, then toolbar.
        var windowDock = new DockPanel();
        windowFrame.Child = windowDock;

        var titleBar = new Border
        {
            Name = "TitleBar"
        };
        DockPanel.SetDock(titleBar, Dock.Top);
        BindResource(titleBar, Border.BackgroundProperty, "DesignerWindowTitleBar");
        nameScope.Register("TitleBar", titleBar);
        windowDock.Children.Add(titleBar);

        // Starts hidden. Its height reuses ToolbarIconButtonWidth, and its bottom-only border
        // separates it from the toolbar and canvas below.
        var menuBarPreview = new Border
        {
            Name = "MenuBarPreview",
            IsVisible = false,
            Height = ToolbarIconButtonWidth,
            BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        DockPanel.SetDock(menuBarPreview, Dock.Top);
        BindResource(menuBarPreview, Border.BackgroundProperty, "DesignerWindowBackground");
        BindResource(menuBarPreview, Border.BorderBrushProperty, "DesignerWindowBorder");
        nameScope.Register("MenuBarPreview", menuBarPreview);
        windowDock.Children.Add(menuBarPreview);

        var menuBarItems = new StackPanel
        {
            Name = "MenuBarItems",
            Orientation = Orientation.Horizontal,
            Spacing = 0.0,
            Margin = new Thickness(4.0, 2.0, 4.0, 2.0)
        };
        nameScope.Register("MenuBarItems", menuBarItems);
        menuBarPreview.Child = menuBarItems;

        // Fixed at 48 units high. The transparent background makes its empty parts receive clicks
        // instead of letting them pass to whatever lies behind.
        var toolbarPreview = new Border
        {
            Name = "ToolbarPreview",
            IsVisible = false,
            Height = 48.0,
            Background = new ImmutableSolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0.0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        DockPanel.SetDock(toolbarPreview, Dock.Top);
        nameScope.Register("ToolbarPreview", toolbarPreview);
        windowDock.Children.Add(toolbarPreview);

        // A transparent background rather than none, so clicks on empty canvas areas are delivered
        // to the canvas.
        var designerCanvas = new Canvas
        {
            Name = "DesignerCanvas",
            Background = new ImmutableSolidColorBrush(Colors.Transparent)
        };
        nameScope.Register("DesignerCanvas", designerCanvas);
        // Added last on purpose: DockPanel fills its last child with the space left, so the canvas
        // takes everything below the Top-docked bars. Anything added after it would take that
        // space instead.
        windowDock.Children.Add(designerCanvas);

        // Starts hidden and sits below the window frame, 8 units under it.
        var shelfBorder = new Border
        {
            Name = "ShelfBorder",
            IsVisible = false,
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
        };
        BindResource(shelfBorder, Border.BackgroundProperty, "DesignerSurfaceBackground");
        nameScope.Register("ShelfBorder", shelfBorder);
        previewStack.Children.Add(shelfBorder);

        // The outer border supplies the surface colour and the gap, and this inner one draws the
        // rounded, padded frame around the shelf items.
        var shelfInnerBorder = new Border
        {
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(4.0),
            Padding = new Thickness(8.0, 6.0, 8.0, 6.0)
        };
        BindResource(shelfInnerBorder, Border.BackgroundProperty, "DesignerWindowBackground");
        BindResource(shelfInnerBorder, Border.BorderBrushProperty, "DesignerWindowBorder");
        shelfBorder.Child = shelfInnerBorder;

        // A WrapPanel lets shelf items flow onto a new line when they exceed the frame's width.
        var shelfPanel = new WrapPanel
        {
            Name = "ShelfPanel",
            Orientation = Orientation.Horizontal
        };
        nameScope.Register("ShelfPanel", shelfPanel);
        shelfInnerBorder.Child = shelfPanel;

        // All Register calls must come before Complete, since a completed NameScope takes no
        // further registrations. Setting the scope on this control makes the registered names
        // resolvable from it.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}

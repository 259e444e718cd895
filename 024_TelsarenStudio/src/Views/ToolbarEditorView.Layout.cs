/*
 * Builds the toolbar designer's visual tree in code. A header spans all three columns. Below it
 * sit the editing pane, a 4-pixel splitter and the inspector. Named controls go through Register,
 * which gives each a Name and records it in one NameScope that is attached to the view and
 * completed only after every control exists. Theme brushes are bound by BindResource. All command
 * buttons share CreateCommandButton for label, icon, accessible name and tooltip.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Controls;

namespace Telsaren.Studio.Views;

/// <summary>
/// Toolbar designer: command bar, preview with width slider and the
/// ordered item list on the left, inspector on the right.
/// </summary>
public partial class ToolbarEditorView : UserControl, IMenuToolbarClipboardEditor
{
    /// <summary>
    /// Each field starts as null! and is assigned in InitializeComponent, so reading one before
    /// that call yields null.
    /// </summary>
    internal Grid EditorLayoutGrid = null!;
    internal CommandBar ActionCommandBar = null!;
    internal CommandBarButton ShowToolbarPropertiesCommand = null!;
    internal CommandBarButton AddButtonItemCommand = null!;
    internal CommandBarButton AddToggleItemCommand = null!;
    internal CommandBarButton AddMenuItemCommand = null!;
    internal CommandBarButton AddSplitButtonItemCommand = null!;
    internal CommandBarButton AddSegmentedButtonItemCommand = null!;
    internal CommandBarButton AddLabelItemCommand = null!;
    internal CommandBarButton AddSearchFieldItemCommand = null!;
    internal CommandBarButton AddSeparatorItemCommand = null!;
    internal CommandBarButton AddFixedSpaceItemCommand = null!;
    internal CommandBarButton AddFlexibleSpaceItemCommand = null!;
    internal CommandBarButton DeleteToolbarItemCommand = null!;
    internal CommandBarButton MoveToolbarItemEarlierCommand = null!;
    internal CommandBarButton MoveToolbarItemLaterCommand = null!;
    internal Slider PreviewWidthSlider = null!;
    internal TextBlock PreviewWidthText = null!;
    internal CheckBox ShowOverflowCheckBox = null!;
    internal Border PreviewBorder = null!;
    internal Border OrderedItemsBorder = null!;
    internal StackPanel ItemRows = null!;
    internal StackPanel InspectorPanel = null!;

    /// <summary>
    /// Registrations all happen before the scope is attached and completed at the end, so name
    /// lookups see the full set.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Focusable = true;

        // Root layout: header row over the editor area; columns are the
        // editing pane, the splitter and the inspector.
        EditorLayoutGrid = Register(nameScope, "EditorLayoutGrid", new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
        });
        Content = EditorLayoutGrid;
        BindResource(EditorLayoutGrid, Panel.BackgroundProperty, "MenuEditorSurfaceBackground");
        EditorLayoutGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 420 });
        EditorLayoutGrid.ColumnDefinitions.Add(new ColumnDefinition(4, GridUnitType.Pixel));
        EditorLayoutGrid.ColumnDefinitions.Add(new ColumnDefinition(DefaultInspectorWidth, GridUnitType.Pixel) { MinWidth = MinInspectorWidth });

        // Header
        var headerBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 10, 12, 10),
        };
        EditorLayoutGrid.Children.Add(headerBorder);
        Grid.SetRow(headerBorder, 0);
        Grid.SetColumnSpan(headerBorder, 3);
        BindResource(headerBorder, Border.BorderBrushProperty, "MenuEditorBorder");
        BindResource(headerBorder, Border.BackgroundProperty, "MenuEditorHeaderBackground");
        var headerText = new TextBlock
        {
            Text = "Toolbar Designer",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
        };
        headerBorder.Child = headerText;
        BindResource(headerText, TextBlock.ForegroundProperty, "MenuEditorText");

        // Editing pane
        var editorGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            Margin = new Thickness(12),
        };
        EditorLayoutGrid.Children.Add(editorGrid);
        Grid.SetRow(editorGrid, 1);
        Grid.SetColumn(editorGrid, 0);

        ActionCommandBar = Register(nameScope, "ActionCommandBar", new CommandBar
        {
            Margin = new Thickness(0, 0, 0, 6),
            Background = Brushes.Transparent,
            DefaultLabelPosition = CommandBarDefaultLabelPosition.Right,
            IsDynamicOverflowEnabled = true,
            OverflowButtonVisibility = CommandBarOverflowButtonVisibility.Auto,
        });
        editorGrid.Children.Add(ActionCommandBar);
        Grid.SetRow(ActionCommandBar, 0);
        AutomationProperties.SetName(ActionCommandBar, "Toolbar designer commands");

        var commands = ActionCommandBar.PrimaryCommands;
        ShowToolbarPropertiesCommand = CreateCommandButton(nameScope, "ShowToolbarPropertiesCommand",
            "Toolbar Properties", "Toolbar Properties", "Edit toolbar properties", "Settings");
        commands.Add(ShowToolbarPropertiesCommand);
        commands.Add(new CommandBarSeparator());
        AddButtonItemCommand = CreateCommandButton(nameScope, "AddButtonItemCommand",
            "Button", "Add Button", "Add a button", "Button");
        commands.Add(AddButtonItemCommand);
        AddToggleItemCommand = CreateCommandButton(nameScope, "AddToggleItemCommand",
            "Toggle", "Add Toggle", "Add a toggle button", "CheckboxChecked");
        commands.Add(AddToggleItemCommand);
        AddMenuItemCommand = CreateCommandButton(nameScope, "AddMenuItemCommand",
            "Menu", "Add Menu", "Add a menu button", "Menu");
        commands.Add(AddMenuItemCommand);
        AddSplitButtonItemCommand = CreateCommandButton(nameScope, "AddSplitButtonItemCommand",
            "Split Button", "Add Split Button", "Add a split button", "Split");
        commands.Add(AddSplitButtonItemCommand);
        AddSegmentedButtonItemCommand = CreateCommandButton(nameScope, "AddSegmentedButtonItemCommand",
            "Segmented Button", "Add Segmented Button", "Add segmented button", "GridView");
        commands.Add(AddSegmentedButtonItemCommand);
        AddLabelItemCommand = CreateCommandButton(nameScope, "AddLabelItemCommand",
            "Label", "Add Label", "Add label", "Info");
        commands.Add(AddLabelItemCommand);
        AddSearchFieldItemCommand = CreateCommandButton(nameScope, "AddSearchFieldItemCommand",
            "Search Field", "Add Search Field", "Add search field", "Search");
        commands.Add(AddSearchFieldItemCommand);
        AddSeparatorItemCommand = CreateCommandButton(nameScope, "AddSeparatorItemCommand",
            "Separator", "Add Separator", "Add a separator", "Divider");
        commands.Add(AddSeparatorItemCommand);
        AddFixedSpaceItemCommand = CreateCommandButton(nameScope, "AddFixedSpaceItemCommand",
            "Fixed Space", "Add Fixed Space", "Add fixed space", "FixedWidth");
        commands.Add(AddFixedSpaceItemCommand);
        AddFlexibleSpaceItemCommand = CreateCommandButton(nameScope, "AddFlexibleSpaceItemCommand",
            "Flexible Space", "Add Flexible Space", "Add flexible space", "HorizontalResize");
        commands.Add(AddFlexibleSpaceItemCommand);
        commands.Add(new CommandBarSeparator());
        DeleteToolbarItemCommand = CreateCommandButton(nameScope, "DeleteToolbarItemCommand",
            "Delete", "Delete", "Delete the selected toolbar item", "Delete");
        commands.Add(DeleteToolbarItemCommand);
        MoveToolbarItemEarlierCommand = CreateCommandButton(nameScope, "MoveToolbarItemEarlierCommand",
            "Earlier", "Move Earlier", "Move the selected toolbar item earlier", "Up");
        commands.Add(MoveToolbarItemEarlierCommand);
        MoveToolbarItemLaterCommand = CreateCommandButton(nameScope, "MoveToolbarItemLaterCommand",
            "Later", "Move Later", "Move the selected toolbar item later", "Down");
        commands.Add(MoveToolbarItemLaterCommand);

        // Preview width row
        var previewOptionsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,220,Auto,*"),
            ColumnSpacing = 10,
            Margin = new Thickness(0, 6, 0, 8),
        };
        editorGrid.Children.Add(previewOptionsGrid);
        Grid.SetRow(previewOptionsGrid, 1);

        var previewWidthLabel = new TextBlock
        {
            Text = "Preview width",
            VerticalAlignment = VerticalAlignment.Center,
        };
        previewOptionsGrid.Children.Add(previewWidthLabel);
        BindResource(previewWidthLabel, TextBlock.ForegroundProperty, "MenuEditorSecondaryText");

        PreviewWidthSlider = Register(nameScope, "PreviewWidthSlider", new Slider
        {
            Minimum = MinPreviewWidth,
            Maximum = MinPreviewWidth,
            TickFrequency = 20,
        });
        previewOptionsGrid.Children.Add(PreviewWidthSlider);
        Grid.SetColumn(PreviewWidthSlider, 1);

        PreviewWidthText = Register(nameScope, "PreviewWidthText", new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        });
        previewOptionsGrid.Children.Add(PreviewWidthText);
        Grid.SetColumn(PreviewWidthText, 2);
        BindResource(PreviewWidthText, TextBlock.ForegroundProperty, "MenuEditorSecondaryText");

        ShowOverflowCheckBox = Register(nameScope, "ShowOverflowCheckBox", new CheckBox
        {
            Content = "Show overflow preview",
            HorizontalAlignment = HorizontalAlignment.Right,
            IsChecked = false,
        });
        previewOptionsGrid.Children.Add(ShowOverflowCheckBox);
        Grid.SetColumn(ShowOverflowCheckBox, 3);

        // Preview surface
        var previewHost = new StackPanel { Spacing = 6 };
        editorGrid.Children.Add(previewHost);
        Grid.SetRow(previewHost, 2);
        PreviewBorder = Register(nameScope, "PreviewBorder", new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        });
        previewHost.Children.Add(PreviewBorder);

        // Ordered items list
        OrderedItemsBorder = Register(nameScope, "OrderedItemsBorder", new Border
        {
            Margin = new Thickness(0, 10, 0, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
        });
        editorGrid.Children.Add(OrderedItemsBorder);
        Grid.SetRow(OrderedItemsBorder, 3);
        BindResource(OrderedItemsBorder, Border.BorderBrushProperty, "MenuEditorBorder");
        BindResource(OrderedItemsBorder, Border.BackgroundProperty, "MenuEditorPanelBackground");

        var orderedItemsGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
        };
        OrderedItemsBorder.Child = orderedItemsGrid;

        var orderedItemsHeader = new TextBlock
        {
            Text = "Ordered Items — drag a row to reorder",
            Padding = new Thickness(10, 8, 10, 8),
            FontWeight = FontWeight.SemiBold,
        };
        orderedItemsGrid.Children.Add(orderedItemsHeader);
        Grid.SetRow(orderedItemsHeader, 0);
        BindResource(orderedItemsHeader, TextBlock.ForegroundProperty, "MenuEditorText");

        var itemRowsScroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        orderedItemsGrid.Children.Add(itemRowsScroller);
        Grid.SetRow(itemRowsScroller, 1);
        ItemRows = Register(nameScope, "ItemRows", new StackPanel());
        itemRowsScroller.Content = ItemRows;

        // Splitter between the editing pane and the inspector
        var splitter = new GridSplitter
        {
            Width = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ResizeDirection = GridResizeDirection.Columns,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            Cursor = new Cursor(StandardCursorType.SizeWestEast),
        };
        EditorLayoutGrid.Children.Add(splitter);
        Grid.SetRow(splitter, 1);
        Grid.SetColumn(splitter, 1);
        BindResource(splitter, TemplatedControl.BackgroundProperty, "SplitterBackground");

        // Inspector
        var inspectorBorder = new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0),
        };
        EditorLayoutGrid.Children.Add(inspectorBorder);
        Grid.SetRow(inspectorBorder, 1);
        Grid.SetColumn(inspectorBorder, 2);
        BindResource(inspectorBorder, Border.BorderBrushProperty, "MenuEditorBorder");
        BindResource(inspectorBorder, Border.BackgroundProperty, "MenuEditorInspectorBackground");

        var inspectorScroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        inspectorBorder.Child = inspectorScroller;
        InspectorPanel = Register(nameScope, "InspectorPanel", new StackPanel
        {
            Margin = new Thickness(12),
            Spacing = 8,
        });
        inspectorScroller.Content = InspectorPanel;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static T Register<T>(NameScope nameScope, string name, T element)
        where T : StyledElement
    {
        // Name and the scope key are the same string, so the property and lookups by name agree.
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    private static CommandBarButton CreateCommandButton(
        NameScope nameScope,
        string name,
        string label,
        string automationName,
        string tip,
        string symbol)
    {
        var button = Register(nameScope, name, new CommandBarButton
        {
            Label = label,
            Icon = new SystemSymbolIconElement
            {
                Symbol = symbol,
                Width = 14,
                Height = 14,
            },
        });
        AutomationProperties.SetName(button, automationName);
        ToolTip.SetTip(button, tip);
        // Keeps the tooltip visible even while the button is disabled.
        ToolTip.SetShowOnDisabled(button, true);
        return button;
    }

    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        // The resource observable supplies the current value and again on each change, so brushes
        // follow theme switches.
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}

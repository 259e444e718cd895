/*
 * Builds the debugger panel's visual tree in code: a top toolbar holding a target selector and a
 * command bar, a notice shown while the displayed pause is stale, and a lower area that splits the
 * call stack from three stacked inspector panels. Controls bind to view-model properties by name
 * through reflection bindings. Toolbar commands go through FromRoot, which reads the view's own
 * DataContext rather than the element's inherited one. Named controls are registered in one
 * NameScope, which is attached and completed only after the whole tree exists. List and tree rows
 * come from the Build… row builders, wrapped by DeferredContent so that each item gets a fresh
 * control.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using Telsaren.Studio.Controls;
using Telsaren.Studio.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Telsaren.Studio.Views;

/// <summary>
/// Console-attached debugger toolbar and lower panel.
/// </summary>
/// <remarks>
/// The execution and stepping commands are shown only while
/// ShowDebuggerControlsInPanel is set on the data context.
/// </remarks>
public partial class DebuggerPanelView : UserControl
{
    /// <summary>
    /// The root registers itself in the scope before any child is built, and the child builders
    /// register into that same scope through Named. SetNameScope and Complete run last so that the
    /// scope is sealed only after every registration. The "stale" style dims any Grid carrying that
    /// class; CreateDebugViews toggles the class. The toolbar and the notice dock to the top, and
    /// the debug views are added last so that they take the remaining space.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();
        Name = "DebugPanelRoot";
        scope.Register("DebugPanelRoot", this);

        Styles.Add(new Style(x => x.OfType<Grid>().Class("stale"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.55) }
        });

        var root = new DockPanel();
        Content = root;

        root.Children.Add(CreateToolbar(scope));
        root.Children.Add(CreateStaleNotice());
        root.Children.Add(CreateDebugViews());

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Returns a two-row grid with the target selector in row 0 and the command bar in row 1; both
    /// rows size to their content.
    /// </summary>
    private Grid CreateToolbar(INameScope scope)
    {
        var toolbar = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        DockPanel.SetDock(toolbar, Dock.Top);

        var targetSelector = Named(scope, new ComboBox
        {
            Width = 220,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(4),
        }, "DebugTargetSelector");
        Grid.SetRow(targetSelector, 0);
        // The selector hides when there is only one target to choose. SelectedDebugTarget is
        // two-way, so picking an entry writes the target back to the view model.
        targetSelector.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasMultipleDebugTargets"));
        targetSelector.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("DebugTargets"));
        targetSelector.Bind(SelectingItemsControl.SelectedItemProperty,
            new ReflectionBinding("SelectedDebugTarget") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(targetSelector, "Debug target");
        ToolTip.SetTip(targetSelector, "Choose the application or Worker process to inspect and step");
        // Each target entry is drawn by BuildPausableItem. DeferredContent builds a new row
        // control for every item.
        targetSelector.ItemTemplate = new DataTemplate { Content = DeferredContent(BuildPausableItem) };
        toolbar.Children.Add(targetSelector);

        // With dynamic overflow enabled, commands that do not fit the available width move into
        // the overflow menu. The overflow button appears only when something has moved there.
        var commandBar = Named(scope, new CommandBar
        {
            Margin = new Thickness(4),
            Background = Brushes.Transparent,
            DefaultLabelPosition = CommandBarDefaultLabelPosition.Right,
            IsDynamicOverflowEnabled = true,
            OverflowButtonVisibility = CommandBarOverflowButtonVisibility.Auto,
        }, "DebuggerCommandBar");
        Grid.SetRow(commandBar, 1);
        AutomationProperties.SetName(commandBar, "Debugger commands");

        // Continue is enabled only while IsPaused is true, and Pause only while it is false, so at
        // most one of the two is usable at a time.
        commandBar.PrimaryCommands.Add(CreateCommandButton(scope, "ContinueDebuggerCommand", "Continue",
            "Continue execution (F5)", "ContinueExecutionCommand", FromRoot("IsPaused"), "Play"));
        commandBar.PrimaryCommands.Add(CreateCommandButton(scope, "PauseDebuggerCommand", "Pause",
            "Pause execution", "PauseCommand", FromRoot("!IsPaused"), "Pause"));
        commandBar.PrimaryCommands.Add(CreateCommandSeparator(scope, "DebuggerSteppingSeparator"));
        // Step Over, Step Into and Step Out all share the single CanStep flag for their enabled
        // state.
        commandBar.PrimaryCommands.Add(CreateCommandButton(scope, "StepOverDebuggerCommand", "Step Over",
            "Step over (F10)", "StepOverCommand", FromRoot("CanStep"), "StepOver"));
        commandBar.PrimaryCommands.Add(CreateCommandButton(scope, "StepIntoDebuggerCommand", "Step Into",
            "Step into (F11)", "StepIntoCommand", FromRoot("CanStep"), "StepInto"));
        commandBar.PrimaryCommands.Add(CreateCommandButton(scope, "StepOutDebuggerCommand", "Step Out",
            "Step out (Shift+F11)", "StepOutCommand", FromRoot("CanStep"), "StepOut"));
        commandBar.PrimaryCommands.Add(CreateCommandSeparator(scope, "DebuggerStopSeparator"));
        // Passing null skips the IsEnabled binding, so whether Stop is usable depends only on the
        // bound command.
        commandBar.PrimaryCommands.Add(CreateCommandButton(scope, "StopDebuggerCommand", "Stop",
            "Stop debugging (Shift+F5)", "StopCommand", null, "Cancel"));

        // Toggles are built without the ShowDebuggerControlsInPanel visibility binding, so they
        // stay visible even when the execution and stepping buttons are hidden. Break on
        // Exceptions is two-way, so clicking it writes BreakOnException straight back to the view
        // model.
        var breakOnExceptions = CreateCommandToggle(scope, "BreakOnExceptionsDebuggerCommand",
            "Break on Exceptions", "Pause where a runtime exception originates", "Bug");
        breakOnExceptions.Label = "Exceptions";
        breakOnExceptions.Bind(ToggleButton.IsCheckedProperty, FromRoot("BreakOnException", BindingMode.TwoWay));
        commandBar.PrimaryCommands.Add(breakOnExceptions);

        var variablesToggle = CreateCommandToggle(scope, "VariablesDebuggerCommand",
            "Variables", "Show variables", "ListView");
        variablesToggle.Label = "Variables";
        // The checked state follows IsDebuggerVariablesViewVisible one-way, and a click runs
        // ShowDebuggerVariablesCommand instead of writing through the binding. The Watches and
        // Watchpoints toggles below follow the same pattern.
        variablesToggle.Bind(Button.CommandProperty, FromRoot("ShowDebuggerVariablesCommand"));
        variablesToggle.Bind(ToggleButton.IsCheckedProperty, FromRoot("IsDebuggerVariablesViewVisible", BindingMode.OneWay));
        commandBar.PrimaryCommands.Add(variablesToggle);

        var watchesToggle = CreateCommandToggle(scope, "WatchesDebuggerCommand",
            "Watches", "Show watched expressions", "Search");
        // Unlike the fixed "Variables" label, this label comes from the view model's
        // WatchesToggleText, so its text can change at runtime.
        watchesToggle.Bind(CommandBarToggleButton.LabelProperty, FromRoot("WatchesToggleText"));
        watchesToggle.Bind(Button.CommandProperty, FromRoot("ShowDebuggerWatchesCommand"));
        watchesToggle.Bind(ToggleButton.IsCheckedProperty, FromRoot("IsDebuggerWatchesViewVisible", BindingMode.OneWay));
        commandBar.PrimaryCommands.Add(watchesToggle);

        var watchpointsToggle = CreateCommandToggle(scope, "WatchpointsDebuggerCommand",
            "Watchpoints", "Show watchpoints", "Visible");
        watchpointsToggle.Bind(CommandBarToggleButton.LabelProperty, FromRoot("WatchpointsToggleText"));
        watchpointsToggle.Bind(Button.CommandProperty, FromRoot("ShowDebuggerWatchpointsCommand"));
        watchpointsToggle.Bind(ToggleButton.IsCheckedProperty, FromRoot("IsDebuggerWatchpointsViewVisible", BindingMode.OneWay));
        commandBar.PrimaryCommands.Add(watchpointsToggle);

        toolbar.Children.Add(commandBar);
        return toolbar;
    }

    /// <summary>
    /// The banner shows only while IsDebugSnapshotStale is true. It reads the inherited
    /// DataContext, not FromRoot.
    /// </summary>
    private static Border CreateStaleNotice()
    {
        var notice = new TextBlock
        {
            Text = "Showing the last pause — values update at the next pause",
            FontSize = 11,
        };
        BindResource(notice, TextBlock.ForegroundProperty, "SecondaryText");
        AutomationProperties.SetName(notice, "Last pause notice");

        var border = new Border { Padding = new Thickness(8, 3, 8, 3), Child = notice };
        DockPanel.SetDock(border, Dock.Top);
        BindResource(border, Border.BackgroundProperty, "FindBarBackground");
        border.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDebugSnapshotStale"));
        return border;
    }

    /// <summary>
    /// The columns "*,4,2*" give the call stack one third and the inspectors two thirds of the
    /// width left after the 4-pixel splitter. For example, at 604 pixels wide, 600 remain, split
    /// 200 and 400.
    /// </summary>
    private Grid CreateDebugViews()
    {
        var views = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,2*") };
        // While the snapshot is stale, the negated binding disables the whole lower area. The
        // "stale" class then applies the 0.55 opacity style.
        views.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!IsDebugSnapshotStale"));
        views.BindClass("stale", new ReflectionBinding("IsDebugSnapshotStale"), null);

        var callStackList = new ListBox
        {
            FontSize = 11,
            ItemTemplate = new DataTemplate { Content = DeferredContent(BuildSourceLocation) },
        };
        callStackList.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("CallStack"));
        // Selecting a row moves SelectedCallStackIndex, and the Tapped handler reacts to taps on
        // the list.
        callStackList.Bind(SelectingItemsControl.SelectedIndexProperty, new ReflectionBinding("SelectedCallStackIndex"));
        callStackList.Tapped += OnCallStackTapped;
        BindResource(callStackList, TemplatedControl.FontFamilyProperty, "EditorCodeFontFamily");

        // The header docks to the top and the list, added last, fills the rest of the panel.
        var callStackPanel = new DockPanel { Children = { CreateSectionHeader("Call Stack"), callStackList } };
        Grid.SetColumn(callStackPanel, 0);
        views.Children.Add(callStackPanel);

        var splitter = new GridSplitter { Width = 4 };
        Grid.SetColumn(splitter, 1);
        BindResource(splitter, TemplatedControl.BackgroundProperty, "SplitterBackground");
        views.Children.Add(splitter);

        // All three inspector panels sit in the same single grid cell and overlap. Each panel has
        // its own visibility flag, so which panels show depends entirely on those view-model
        // flags.
        var inspectors = new Grid
        {
            Children = { CreateVariablesPanel(), CreateWatchesPanel(), CreateWatchpointsPanel() }
        };
        Grid.SetColumn(inspectors, 2);
        views.Children.Add(inspectors);

        return views;
    }

    private DockPanel CreateVariablesPanel()
    {
        // TreeDataTemplate pulls each node's Children as its sub-items, so nested locals expand to
        // any depth. Every level uses the same BuildVariableRow row.
        var localsTree = new TreeView
        {
            FontSize = 11,
            ItemTemplate = new TreeDataTemplate
            {
                ItemsSource = new ReflectionBinding("Children"),
                Content = DeferredContent(BuildVariableRow),
            },
        };
        localsTree.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Locals"));
        BindResource(localsTree, TemplatedControl.FontFamilyProperty, "EditorCodeFontFamily");

        var variablesPanel = new DockPanel { Children = { CreateSectionHeader("Variables"), localsTree } };
        variablesPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDebuggerVariablesViewVisible"));
        return variablesPanel;
    }

    private DockPanel CreateWatchesPanel()
    {
        // The header puts the title in the star column and "Clear all" in the auto column. The
        // button is enabled only while HasWatches is true.
        var watchesTitle = new TextBlock
        {
            Text = "Watches",
            FontWeight = FontWeight.Bold,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(watchesTitle, 0);

        var clearWatchesButton = new Button
        {
            Content = "Clear all",
            Padding = new Thickness(5, 1, 5, 1),
            MinHeight = 0,
            FontSize = 11,
        };
        Grid.SetColumn(clearWatchesButton, 1);
        clearWatchesButton.Bind(Button.CommandProperty, new ReflectionBinding("ClearWatchesCommand"));
        clearWatchesButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("HasWatches"));

        var watchesHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(4, 0, 4, 2),
            Children = { watchesTitle, clearWatchesButton },
        };
        DockPanel.SetDock(watchesHeader, Dock.Top);

        // The expression box binds two-way to WatchExpressionText. The add button beside it
        // depends on CanAddWatch, which the view model computes.
        var watchExpressionBox = CreateCodeTextBox("WatchExpressionText", "Expression");
        Grid.SetColumn(watchExpressionBox, 0);

        var addWatchButton = CreateAddButton("AddWatchCommand", "CanAddWatch", "Add watch");
        Grid.SetColumn(addWatchButton, 1);

        var watchInput = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(4, 0, 4, 4),
            ColumnSpacing = 4,
            Children = { watchExpressionBox, addWatchButton },
        };
        DockPanel.SetDock(watchInput, Dock.Top);

        // Rows are chosen by DataType rather than one ItemTemplate. Top-level watch entries draw
        // with BuildWatchRow, and child nodes of type LocalVariableEntry draw as variable rows.
        var watchesTree = new TreeView { FontSize = 11 };
        watchesTree.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Watches"));
        watchesTree.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasWatches"));
        BindResource(watchesTree, TemplatedControl.FontFamilyProperty, "EditorCodeFontFamily");
        watchesTree.DataTemplates.Add(new TreeDataTemplate
        {
            DataType = typeof(WatchExpressionEntry),
            ItemsSource = new ReflectionBinding("Children"),
            Content = DeferredContent(BuildWatchRow),
        });
        watchesTree.DataTemplates.Add(new TreeDataTemplate
        {
            DataType = typeof(LocalVariableEntry),
            ItemsSource = new ReflectionBinding("Children"),
            Content = DeferredContent(BuildVariableRow),
        });

        // The empty notice and the tree share one cell and use opposite HasWatches bindings, so
        // exactly one of them shows.
        var watchesContent = new Grid
        {
            Children = { CreateEmptyNotice("No watched expressions configured.", "!HasWatches"), watchesTree }
        };

        // Children dock in order: header, then input, and the content grid, added last, fills what
        // remains.
        var watchesPanel = new DockPanel { Children = { watchesHeader, watchInput, watchesContent } };
        watchesPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDebuggerWatchesViewVisible"));
        return watchesPanel;
    }

    private DockPanel CreateWatchpointsPanel()
    {
        var expressionBox = CreateCodeTextBox("WatchpointExpressionText", "Expression");
        Grid.SetColumn(expressionBox, 0);

        var expectedValueBox = CreateCodeTextBox("WatchpointExpectedValueText", "Break when equal to");
        Grid.SetColumn(expectedValueBox, 1);

        var addWatchpointButton = CreateAddButton("AddWatchpointCommand", "CanAddWatchpoint", "Add watchpoint");
        Grid.SetColumn(addWatchpointButton, 2);

        // The two "*" columns split the width left after the add button equally between the
        // expression box and the expected-value box.
        var watchpointInput = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
            Margin = new Thickness(4, 0, 4, 4),
            ColumnSpacing = 4,
            Children = { expressionBox, expectedValueBox, addWatchpointButton },
        };
        DockPanel.SetDock(watchpointInput, Dock.Top);

        // Each watchpoint is drawn by BuildWatchpointRow. The list and the empty notice below
        // toggle on opposite HasWatchpoints values.
        var watchpointsList = new ListBox
        {
            FontSize = 11,
            ItemTemplate = new DataTemplate { Content = DeferredContent(BuildWatchpointRow) },
        };
        watchpointsList.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Watchpoints"));
        watchpointsList.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasWatchpoints"));
        BindResource(watchpointsList, TemplatedControl.FontFamilyProperty, "EditorCodeFontFamily");

        var watchpointsContent = new Grid
        {
            Children = { CreateEmptyNotice("No watchpoints configured.", "!HasWatchpoints"), watchpointsList }
        };

        var watchpointsPanel = new DockPanel
        {
            Children = { CreateSectionHeader("Watchpoints"), watchpointInput, watchpointsContent }
        };
        watchpointsPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDebuggerWatchpointsViewVisible"));
        return watchpointsPanel;
    }

    /// <summary>
    /// Names and registers the button, sets its automation name and tooltip, and binds its command
    /// through FromRoot. The tooltip still shows when the button is disabled, so users can see why
    /// an action is unavailable.
    /// </summary>
    private CommandBarButton CreateCommandButton(INameScope scope, string name, string label, string tip,
        string commandPath, ReflectionBinding? isEnabled, string symbol)
    {
        var button = Named(scope, new CommandBarButton { Label = label, Icon = CreateSymbolIcon(symbol) }, name);
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, tip);
        ToolTip.SetShowOnDisabled(button, true);
        button.Bind(Button.CommandProperty, FromRoot(commandPath));
        if (isEnabled is not null)
            button.Bind(InputElement.IsEnabledProperty, isEnabled);
        // This visibility binding is what limits the execution and stepping commands to panels
        // where ShowDebuggerControlsInPanel is set.
        button.Bind(Visual.IsVisibleProperty, FromRoot("ShowDebuggerControlsInPanel"));
        return button;
    }

    /// <summary>
    /// Separators share the command buttons' visibility flag, so they disappear together with the
    /// commands around them.
    /// </summary>
    private CommandBarSeparator CreateCommandSeparator(INameScope scope, string name)
    {
        var separator = Named(scope, new CommandBarSeparator(), name);
        separator.Bind(Visual.IsVisibleProperty, FromRoot("ShowDebuggerControlsInPanel"));
        return separator;
    }

    /// <summary>
    /// Builds only the icon, name, automation name and tooltip. Callers bind the command, the label
    /// and the checked state themselves.
    /// </summary>
    private static CommandBarToggleButton CreateCommandToggle(INameScope scope, string name,
        string automationName, string tip, string symbol)
    {
        var toggle = Named(scope, new CommandBarToggleButton { Icon = CreateSymbolIcon(symbol) }, name);
        AutomationProperties.SetName(toggle, automationName);
        ToolTip.SetTip(toggle, tip);
        ToolTip.SetShowOnDisabled(toggle, true);
        return toggle;
    }

    /// <summary>
    /// Every toolbar icon is a 14 by 14 system symbol chosen by its symbol name.
    /// </summary>
    private static SystemSymbolIconElement CreateSymbolIcon(string symbol) =>
        new() { Symbol = symbol, Width = 14, Height = 14 };

    /// <summary>
    /// Docks to the top so that the list or tree added after it in a DockPanel fills the remaining
    /// space.
    /// </summary>
    private static TextBlock CreateSectionHeader(string text)
    {
        var header = new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.Bold,
            FontSize = 11,
            Margin = new Thickness(4, 0, 0, 2),
        };
        DockPanel.SetDock(header, Dock.Top);
        return header;
    }

    /// <summary>
    /// Centred text whose visibility binds to the given path; callers pass a negated path such as
    /// "!HasWatches".
    /// </summary>
    private static TextBlock CreateEmptyNotice(string text, string visibilityPath)
    {
        var notice = new TextBlock
        {
            Text = text,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        notice.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
        BindResource(notice, TextBlock.ForegroundProperty, "SecondaryText");
        return notice;
    }

    /// <summary>
    /// Two-way text binding in the editor font, so typed expressions reach the view model as they
    /// are entered.
    /// </summary>
    private static TextBox CreateCodeTextBox(string textPath, string placeholder)
    {
        var textBox = new TextBox { PlaceholderText = placeholder, FontSize = 11 };
        textBox.Bind(TextBox.TextProperty, new ReflectionBinding(textPath) { Mode = BindingMode.TwoWay });
        BindResource(textBox, TemplatedControl.FontFamilyProperty, "EditorCodeFontFamily");
        return textBox;
    }

    private static Button CreateAddButton(string commandPath, string canAddPath, string tip)
    {
        // The geometry draws two crossing 12-unit strokes centred at 7,7, forming a plus sign.
        // Uniform stretch scales it to 10 by 10.
        var plus = new Path
        {
            Data = Geometry.Parse("M 7,1 L 7,13 M 1,7 L 13,7"),
            StrokeThickness = 1.5,
            Stretch = Stretch.Uniform,
            Width = 10,
            Height = 10,
        };
        // A Path draws only with a stroke brush, so the IconStroke resource is what makes the plus
        // visible.
        BindResource(plus, Shape.StrokeProperty, "IconStroke");

        var button = new Button
        {
            Padding = new Thickness(6, 2, 6, 2),
            MinWidth = 28,
            Content = plus,
        };
        button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
        button.Bind(InputElement.IsEnabledProperty, new ReflectionBinding(canAddPath));
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Prefixes the path with DataContext and uses this view as the source, so the binding reads
    /// the view's own data context. A leading "!" is kept in front: "!IsPaused" becomes
    /// "!DataContext.IsPaused", and "CanStep" becomes "DataContext.CanStep".
    /// </summary>
    private ReflectionBinding FromRoot(string path, BindingMode mode = BindingMode.Default)
    {
        var fullPath = path.StartsWith('!')
            ? "!DataContext." + path[1..]
            : "DataContext." + path;
        return new ReflectionBinding(fullPath) { Source = this, Mode = mode };
    }

    /// <summary>
    /// Binds to a resource observable instead of a one-time lookup, so the value follows the
    /// resource when it changes, for example on a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Sets the element's Name and registers the same name in the scope, so lookups by name resolve
    /// to this instance.
    /// </summary>
    private static T Named<T>(INameScope scope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// The service provider argument is ignored. Every call to the returned function builds a new
    /// control with its own NameScope, so template items never share control instances.
    /// </summary>
    private static Func<IServiceProvider?, object?> DeferredContent(Func<Control> build) =>
        _ => new TemplateResult<Control>(build(), new NameScope());
}

/*
 * Builds the method editor's visual tree in code rather than markup: a three-row grid holding a
 * collapsible metadata panel, a row splitter, and a docked area with the code editor.
 * InitializeComponent creates one name scope, and each Build method constructs its controls,
 * registers the ones kept in fields under their own names, and returns a subtree for the caller to
 * attach. Shown text, toggle states and row visibility come from reflection bindings by property
 * path against the DataContext, so the view model decides which rows appear. Brushes come from
 * resource-key observables, so they follow resource changes. The name scope is attached and
 * completed only after every Build call has registered its elements.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class MethodEditorView : UserControl, IEditorLineNavigator
{
    /// <summary>
    /// Assigned during InitializeComponent; the null-forgiving initializers only silence nullable
    /// warnings, so these fields must not be read before InitializeComponent has run.
    /// </summary>
    private Grid MethodEditorLayout = null!;
    private Expander MethodMetadataPanel = null!;
    private Grid MethodMetadataHeader = null!;
    private TextBlock MethodSignatureHeader = null!;
    private TextBlock MethodNameLabel = null!;
    private TextBox MethodNameField = null!;
    private SystemSymbolIconElement MethodParametersValidationIcon = null!;
    private TypeAutoCompleteBox ExtendsTypeField = null!;
    private TextBox ParametersField = null!;
    private TextBlock ParamGhostText = null!;
    private Popup ParamCompletionPopup = null!;
    private ListBox ParamCompletionList = null!;
    private TextBlock MethodParametersValidationText = null!;
    private TypeAutoCompleteBox ReturnTypeField = null!;
    private TextBox DescriptionField = null!;
    private TextBlock EventSignatureHeaderTitle = null!;
    private TextBlock EventSignatureHeaderSubtitle = null!;
    private CheckBox EventHandlerAsyncCheckBox = null!;
    private TelsarenCodeEditor CodeEditor = null!;

    /// <summary>
    /// Row 0 (Auto) holds the metadata panel, row 1 (Auto) the splitter and row 2 (Star, at least
    /// 120 high) the editor dock. Each builder sets its own Grid.Row, so the order of the Add calls
    /// does not decide placement.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        MethodEditorLayout = Register(nameScope, new Grid(), "MethodEditorLayout");
        MethodEditorLayout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        MethodEditorLayout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        MethodEditorLayout.RowDefinitions.Add(new RowDefinition(GridLength.Star) { MinHeight = 120 });
        Content = MethodEditorLayout;

        MethodEditorLayout.Children.Add(BuildMetadataPanel(nameScope));
        MethodEditorLayout.Children.Add(BuildMetadataSplitter());
        MethodEditorLayout.Children.Add(BuildEditorDock(nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Creates the Expander in row 0 and fills its header and body. The returned instance is also
    /// kept in MethodMetadataPanel for use elsewhere in the class.
    /// </summary>
    private Expander BuildMetadataPanel(INameScope nameScope)
    {
        MethodMetadataPanel = Register(nameScope, new Expander
        {
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "MethodMetadataPanel");
        Grid.SetRow(MethodMetadataPanel, 0);
        // Two view-model flags control the panel: one whether it is expanded and the other whether
        // it is shown at all.
        BindTo(MethodMetadataPanel, Expander.IsExpandedProperty, "IsMethodPanelExpanded");
        BindTo(MethodMetadataPanel, IsVisibleProperty, "IsMethodMetadataPanelVisible");

        MethodMetadataPanel.Header = BuildMetadataHeader(nameScope);
        MethodMetadataPanel.Content = BuildMetadataContent(nameScope);
        return MethodMetadataPanel;
    }

    /// <summary>
    /// The header grid has columns 100, star and Auto but no row definitions, so every child sits
    /// in the single row. The signature text spans the first two columns, which are the same cells
    /// as the name label and name field.
    /// </summary>
    private Grid BuildMetadataHeader(INameScope nameScope)
    {
        MethodMetadataHeader = Register(nameScope, new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("100,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "MethodMetadataHeader");

        MethodSignatureHeader = Register(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "MethodSignatureHeader");
        Grid.SetColumnSpan(MethodSignatureHeader, 2);
        MethodMetadataHeader.Children.Add(MethodSignatureHeader);

        MethodNameLabel = Register(nameScope, CreateLabel("Name:"), "MethodNameLabel");
        MethodMetadataHeader.Children.Add(MethodNameLabel);

        MethodNameField = Register(nameScope, new TextBox(), "MethodNameField");
        Grid.SetColumn(MethodNameField, 1);
        MethodMetadataHeader.Children.Add(MethodNameField);

        // Sits in the Auto column, so it takes no width while hidden. Its visibility flag and
        // tooltip message are the same ones bound to the validation text under the parameters
        // field, so both indicators appear and disappear together.
        MethodParametersValidationIcon = Register(nameScope, new SystemSymbolIconElement
        {
            Symbol = "Error",
            Width = 14,
            Height = 14,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, "MethodParametersValidationIcon");
        Grid.SetColumn(MethodParametersValidationIcon, 2);
        BindResource(MethodParametersValidationIcon, TemplatedControl.ForegroundProperty, "StatusErrorText");
        BindTo(MethodParametersValidationIcon, IsVisibleProperty, "HasMethodParametersValidationError");
        BindTo(MethodParametersValidationIcon, ToolTip.TipProperty, "MethodParametersValidationMessage");
        MethodMetadataHeader.Children.Add(MethodParametersValidationIcon);

        return MethodMetadataHeader;
    }

    /// <summary>
    /// Rows Auto and star: the stacked fields take their natural height and the description row
    /// gets whatever height the expander gives beyond that.
    /// </summary>
    private Grid BuildMetadataContent(INameScope nameScope)
    {
        var contentGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 8,
            Margin = new Thickness(4, 0, 4, 4),
        };

        var fieldsPanel = new StackPanel { Spacing = 8 };
        Grid.SetRow(fieldsPanel, 0);
        contentGrid.Children.Add(fieldsPanel);

        // Fixed top-to-bottom order: extends type, receiver, parameters, return type and options,
        // then the advanced section. Each row hides itself through its own visibility binding.
        fieldsPanel.Children.Add(BuildExtendsTypeRow(nameScope));
        fieldsPanel.Children.Add(BuildReceiverRow());
        fieldsPanel.Children.Add(BuildParametersRow(nameScope));
        fieldsPanel.Children.Add(BuildReturnTypeRow(nameScope));
        fieldsPanel.Children.Add(BuildAdvancedSection());

        contentGrid.Children.Add(BuildDescriptionRow(nameScope));
        return contentGrid;
    }

    /// <summary>
    /// Shown only while IsExtensionMethodSelected is true, the same flag that controls the receiver
    /// row, so the two rows appear as a pair.
    /// </summary>
    private Grid BuildExtendsTypeRow(INameScope nameScope)
    {
        var row = CreateFieldGrid();
        BindTo(row, IsVisibleProperty, "IsExtensionMethodSelected");
        row.Children.Add(CreateLabel("Extends Type:"));

        ExtendsTypeField = Register(nameScope, new TypeAutoCompleteBox { PlaceholderText = "String" }, "ExtendsTypeField");
        Grid.SetColumn(ExtendsTypeField, 1);
        BindTo(ExtendsTypeField, TypeAutoCompleteBox.TextProperty, "MethodExtendsType");
        row.Children.Add(ExtendsTypeField);

        return row;
    }

    /// <summary>
    /// Static because it keeps no field reference. The receiver TextBox is reached only through its
    /// binding.
    /// </summary>
    private static Grid BuildReceiverRow()
    {
        var row = CreateFieldGrid();
        BindTo(row, IsVisibleProperty, "IsExtensionMethodSelected");
        row.Children.Add(CreateLabel("Receiver:"));

        var receiverField = new TextBox { PlaceholderText = "value" };
        Grid.SetColumn(receiverField, 1);
        // LostFocus makes the binding write MethodExtendsName once, when the field loses focus,
        // instead of on every keystroke.
        BindTo(receiverField, TextBox.TextProperty,
            new ReflectionBinding("MethodExtendsName") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
        row.Children.Add(receiverField);

        return row;
    }

    /// <summary>
    /// Two rows: row 0 holds a Panel that stacks the TextBox, the ghost text and the popup in one
    /// cell; row 1 holds the validation message under the field in the same column. The label is
    /// top-aligned so it stays level with the field when the message appears.
    /// </summary>
    private Grid BuildParametersRow(INameScope nameScope)
    {
        var row = CreateFieldGrid();
        row.RowDefinitions = new RowDefinitions("Auto,Auto");
        BindTo(row, IsVisibleProperty, "IsParametersVisible");
        row.Children.Add(CreateTopLabel("Parameters:"));

        var parametersHost = new Panel();
        Grid.SetColumn(parametersHost, 1);
        row.Children.Add(parametersHost);

        ParametersField = Register(nameScope, new TextBox
        {
            AcceptsReturn = false,
            MinHeight = 28,
            FontSize = 13,
            PlaceholderText = "e.g. name As String, age As Integer",
        }, "ParametersField");
        // OneWay: the field shows MethodParametersText, but typing does not write back through
        // this binding.
        BindTo(ParametersField, TextBox.TextProperty,
            new ReflectionBinding("MethodParametersText") { Mode = BindingMode.OneWay });
        parametersHost.Children.Add(ParametersField);

        // Overlays the TextBox in the same Panel cell. Hit testing is off so clicks pass through
        // to the TextBox. It starts hidden and has no binding here, so it appears only when code
        // sets it.
        ParamGhostText = Register(nameScope, new TextBlock
        {
            IsHitTestVisible = false,
            IsVisible = false,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        }, "ParamGhostText");
        BindResource(ParamGhostText, TextBlock.ForegroundProperty, "GhostTextForeground");
        parametersHost.Children.Add(ParamGhostText);

        // The style class lets this list share the look defined for type auto-complete popups.
        ParamCompletionList = Register(nameScope, new ListBox { BorderThickness = new Thickness(0) }, "ParamCompletionList");
        ParamCompletionList.Classes.Add("typeAutoCompletePopup");

        var completionBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = ParamCompletionList,
        };
        BindResource(completionBorder, Border.BorderBrushProperty, "FindBarBorder");
        BindResource(completionBorder, Border.BackgroundProperty, "FindBarBackground");

        // Opens below the parameters TextBox, aligned to its left edge. Light dismiss closes it on
        // an outside click, and the overlay layer keeps it inside the window's visual tree.
        ParamCompletionPopup = Register(nameScope, new Popup
        {
            IsLightDismissEnabled = true,
            ShouldUseOverlayLayer = true,
            PlacementTarget = ParametersField,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Child = completionBorder,
        }, "ParamCompletionPopup");
        parametersHost.Children.Add(ParamCompletionPopup);

        // Row 1, column 1: wraps under the input at a smaller size and uses the same error flag
        // and message as the header icon.
        MethodParametersValidationText = Register(nameScope, new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        }, "MethodParametersValidationText");
        Grid.SetRow(MethodParametersValidationText, 1);
        Grid.SetColumn(MethodParametersValidationText, 1);
        BindTo(MethodParametersValidationText, TextBlock.TextProperty, "MethodParametersValidationMessage");
        BindResource(MethodParametersValidationText, TextBlock.ForegroundProperty, "StatusErrorText");
        BindTo(MethodParametersValidationText, IsVisibleProperty, "HasMethodParametersValidationError");
        row.Children.Add(MethodParametersValidationText);

        return row;
    }

    /// <summary>
    /// The label text and the placeholder are bound, so the same row can show a different caption
    /// per member kind. The label and the type box are hidden for constructors and destructors, but
    /// the scope box and option toggles in the same panel stay subject to their own flags.
    /// </summary>
    private Grid BuildReturnTypeRow(INameScope nameScope)
    {
        var row = CreateFieldGrid();

        var typeLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindTo(typeLabel, TextBlock.TextProperty, "TypeFieldLabel");
        // A leading "!" in the binding path negates the boolean, so this is visible exactly when
        // IsConstructorOrDestructor is false.
        BindTo(typeLabel, IsVisibleProperty, "!IsConstructorOrDestructor");
        row.Children.Add(typeLabel);

        var optionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(optionsPanel, 1);
        row.Children.Add(optionsPanel);

        ReturnTypeField = Register(nameScope, new TypeAutoCompleteBox
        {
            Width = 220,
            VerticalAlignment = VerticalAlignment.Center,
        }, "ReturnTypeField");
        BindTo(ReturnTypeField, TypeAutoCompleteBox.TextProperty, "MethodReturnType");
        BindTo(ReturnTypeField, TypeAutoCompleteBox.PlaceholderTextProperty, "TypeFieldWatermark");
        BindTo(ReturnTypeField, IsVisibleProperty, "!IsConstructorOrDestructor");
        optionsPanel.Children.Add(ReturnTypeField);

        var scopeLabel = new TextBlock
        {
            Text = "Scope:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 6, 0),
        };
        BindTo(scopeLabel, IsVisibleProperty, "IsScopeVisible");
        optionsPanel.Children.Add(scopeLabel);

        var scopeBox = new ComboBox
        {
            Width = 128,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // ItemsSource supplies the choices and SelectedItem carries the current scope. Both are
        // bound, so the selection must be one of the MethodScopeOptions items to show as selected.
        BindTo(scopeBox, SelectingItemsControl.SelectedItemProperty, "MethodScope");
        BindTo(scopeBox, ItemsControl.ItemsSourceProperty, "MethodScopeOptions");
        BindTo(scopeBox, IsVisibleProperty, "IsScopeVisible");
        optionsPanel.Children.Add(scopeBox);

        // Each option check box has its own checked and visibility paths. The left margin is 16
        // for the first two and 12 for the rest, which gives a slightly wider gap after the scope
        // box.
        optionsPanel.Children.Add(CreateOptionCheckBox("Extension Method", 16, "IsExtensionMethodSelected", "IsExtensionMethodToggleVisible"));
        optionsPanel.Children.Add(CreateOptionCheckBox("Shared", 16, "IsMethodShared", "IsMethodSharedToggleVisible"));
        optionsPanel.Children.Add(CreateOptionCheckBox("Override", 12, "IsMethodOverride", "IsMethodOverrideToggleVisible"));

        // Besides hiding, Abstract can be shown but disabled. The tooltip is bound to the reason
        // text so the user can see why it is unavailable.
        var abstractBox = CreateOptionCheckBox("Abstract", 12, "IsMethodAbstract", "IsMethodAbstractToggleVisible");
        BindTo(abstractBox, IsEnabledProperty, "IsMethodAbstractEnabled");
        BindTo(abstractBox, ToolTip.TipProperty, "IsMethodAbstractDisabledReason");
        optionsPanel.Children.Add(abstractBox);

        // Three check boxes bind IsMethodAsync: this one, the one in the advanced section and the
        // one in the event header. Each has its own visibility flag, and checking any of them
        // changes the others.
        optionsPanel.Children.Add(CreateOptionCheckBox("Async", 12, "IsMethodAsync", "IsAsyncVisible"));

        return row;
    }

    /// <summary>
    /// A header toggle plus a field stack. IsMethodAdvancedPanelExpanded drives the toggle's
    /// checked state, the visibility of the fields and which chevron is shown, so all three stay in
    /// step through the one property.
    /// </summary>
    private static StackPanel BuildAdvancedSection()
    {
        var section = new StackPanel { Spacing = 8 };
        BindTo(section, IsVisibleProperty, "IsMethodAdvancedSectionVisible");

        // The custom template replaces the default button chrome with a bare content presenter, so
        // the toggle looks like a full-width header bar.
        var advancedToggle = new ToggleButton
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Template = new FuncControlTemplate<ToggleButton>(CreateAdvancedToggleTemplate),
        };
        BindTo(advancedToggle, ToggleButton.IsCheckedProperty, "IsMethodAdvancedPanelExpanded");
        BindResource(advancedToggle, TemplatedControl.BackgroundProperty, "StatusBarBackground");
        BindResource(advancedToggle, TemplatedControl.ForegroundProperty, "EditorForeground");

        var toggleContent = CreateFieldGrid();
        toggleContent.MinHeight = 32;

        var advancedLabel = new TextBlock
        {
            Text = "Advanced",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(advancedLabel, TextBlock.ForegroundProperty, "EditorForeground");
        toggleContent.Children.Add(advancedLabel);
        // Two chevrons share column 1 with opposite visibility paths. The first geometry points
        // down while collapsed, and the second points up while expanded.
        toggleContent.Children.Add(CreateChevron("M 0,0 L 4,4 L 8,0", "!IsMethodAdvancedPanelExpanded"));
        toggleContent.Children.Add(CreateChevron("M 0,4 L 4,0 L 8,4", "IsMethodAdvancedPanelExpanded"));
        advancedToggle.Content = toggleContent;
        section.Children.Add(advancedToggle);

        var advancedFields = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0),
        };
        BindTo(advancedFields, IsVisibleProperty, "IsMethodAdvancedPanelExpanded");
        section.Children.Add(advancedFields);

        // An Async row inside the advanced fields, shown only when IsExtensionMethodAsyncVisible
        // is true. It writes the same IsMethodAsync as the options-row check box.
        var asyncRow = CreateFieldGrid();
        BindTo(asyncRow, IsVisibleProperty, "IsExtensionMethodAsyncVisible");
        asyncRow.Children.Add(CreateLabel("Async:"));
        var asyncBox = new CheckBox();
        Grid.SetColumn(asyncBox, 1);
        BindTo(asyncBox, ToggleButton.IsCheckedProperty, "IsMethodAsync");
        asyncRow.Children.Add(asyncBox);
        advancedFields.Children.Add(asyncRow);

        var genericsRow = CreateFieldGrid();
        BindTo(genericsRow, IsVisibleProperty, "IsMethodTypeParametersVisible");
        genericsRow.Children.Add(CreateLabel("Generics:"));
        var genericsField = new TextBox { PlaceholderText = "e.g. T As Comparable" };
        Grid.SetColumn(genericsField, 1);
        BindTo(genericsField, TextBox.TextProperty, "MethodTypeParametersText");
        genericsRow.Children.Add(genericsField);
        advancedFields.Children.Add(genericsRow);

        // The only advanced row without its own visibility binding, so it shows whenever the
        // advanced fields are expanded.
        var deprecatedRow = CreateFieldGrid();
        deprecatedRow.Children.Add(CreateLabel("Deprecated:"));
        var deprecatedBox = new CheckBox();
        Grid.SetColumn(deprecatedBox, 1);
        BindTo(deprecatedBox, ToggleButton.IsCheckedProperty, "MemberIsDeprecated");
        deprecatedRow.Children.Add(deprecatedBox);
        advancedFields.Children.Add(deprecatedRow);

        // The label wraps because its text is longer than the 100-wide label column. The message
        // box stays between 52 and 80 high and is enabled only when
        // IsMemberDeprecationMessageEnabled is true.
        var deprecationRow = CreateFieldGrid();
        var deprecationLabel = CreateTopLabel("Deprecation message:");
        deprecationLabel.TextWrapping = TextWrapping.Wrap;
        deprecationRow.Children.Add(deprecationLabel);
        var deprecationField = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 52,
            MaxHeight = 80,
            PlaceholderText = "(optional)",
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(deprecationField, 1);
        BindTo(deprecationField, TextBox.TextProperty, "MemberDeprecationMessage");
        BindTo(deprecationField, IsEnabledProperty, "IsMemberDeprecationMessageEnabled");
        deprecationRow.Children.Add(deprecationField);
        advancedFields.Children.Add(deprecationRow);

        return section;
    }

    /// <summary>
    /// Placed in row 1 of the content grid, the star row. Vertical stretch lets the TextBox grow
    /// with the expander, while top content alignment keeps the text at the top of a tall box.
    /// </summary>
    private Grid BuildDescriptionRow(INameScope nameScope)
    {
        var row = CreateFieldGrid();
        Grid.SetRow(row, 1);
        row.Children.Add(CreateTopLabel("Description:"));

        DescriptionField = Register(nameScope, new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 52,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            PlaceholderText = "(optional)",
            TextWrapping = TextWrapping.Wrap,
        }, "DescriptionField");
        Grid.SetColumn(DescriptionField, 1);
        BindTo(DescriptionField, TextBox.TextProperty, "MemberDescription");
        row.Children.Add(DescriptionField);

        return row;
    }

    /// <summary>
    /// Sits in the 4-high Auto row 1. PreviousAndNext resizes row 0 (metadata) and row 2 (editor),
    /// and row 2's 120 minimum limits how far the split can move.
    /// </summary>
    private static GridSplitter BuildMetadataSplitter()
    {
        var splitter = new GridSplitter
        {
            Height = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
        };
        Grid.SetRow(splitter, 1);
        BindResource(splitter, TemplatedControl.BackgroundProperty, "SplitterBackground");
        BindTo(splitter, IsVisibleProperty, "IsMethodMetadataSplitterVisible");
        return splitter;
    }

    /// <summary>
    /// Two optional headers are docked to the top, and the code editor is added last so the
    /// DockPanel lets it fill the remaining space. Adding another child after the editor would make
    /// that child the filler instead.
    /// </summary>
    private DockPanel BuildEditorDock(INameScope nameScope)
    {
        var dock = new DockPanel();
        Grid.SetRow(dock, 2);

        var eventHeader = new Border { Padding = new Thickness(8, 6, 8, 6) };
        DockPanel.SetDock(eventHeader, Dock.Top);
        BindTo(eventHeader, IsVisibleProperty, "IsEventHandler");
        BindResource(eventHeader, Border.BackgroundProperty, "StatusBarBackground");

        // Two columns and two rows: title over subtitle on the left, and the Async check box in
        // the Auto column on the right.
        var eventGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 12,
        };
        eventHeader.Child = eventGrid;

        EventSignatureHeaderTitle = Register(nameScope, new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        }, "EventSignatureHeaderTitle");
        Grid.SetRow(EventSignatureHeaderTitle, 0);
        Grid.SetColumn(EventSignatureHeaderTitle, 0);
        BindTo(EventSignatureHeaderTitle, TextBlock.TextProperty, "EventHandlerTitle");
        eventGrid.Children.Add(EventSignatureHeaderTitle);

        EventSignatureHeaderSubtitle = Register(nameScope, new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        }, "EventSignatureHeaderSubtitle");
        Grid.SetRow(EventSignatureHeaderSubtitle, 1);
        Grid.SetColumn(EventSignatureHeaderSubtitle, 0);
        BindTo(EventSignatureHeaderSubtitle, TextBlock.TextProperty, "EventHandlerSubtitle");
        BindResource(EventSignatureHeaderSubtitle, TextBlock.ForegroundProperty, "SecondaryText");
        eventGrid.Children.Add(EventSignatureHeaderSubtitle);

        EventHandlerAsyncCheckBox = Register(nameScope, new CheckBox
        {
            Content = "Async",
            VerticalAlignment = VerticalAlignment.Center,
        }, "EventHandlerAsyncCheckBox");
        Grid.SetRow(EventHandlerAsyncCheckBox, 0);
        // Spans both rows so the check box is centered vertically against the title and subtitle
        // together.
        Grid.SetRowSpan(EventHandlerAsyncCheckBox, 2);
        Grid.SetColumn(EventHandlerAsyncCheckBox, 1);
        BindTo(EventHandlerAsyncCheckBox, ToggleButton.IsCheckedProperty, "IsMethodAsync");
        BindTo(EventHandlerAsyncCheckBox, IsVisibleProperty, "IsEventHandlerAsyncToggleVisible");
        eventGrid.Children.Add(EventHandlerAsyncCheckBox);

        dock.Children.Add(eventHeader);

        // A second top band, shown only for a computed accessor. It holds just a bound title with
        // no controls.
        var accessorHeader = new Border { Padding = new Thickness(8, 6, 8, 6) };
        DockPanel.SetDock(accessorHeader, Dock.Top);
        BindTo(accessorHeader, IsVisibleProperty, "IsComputedAccessorSelected");
        BindResource(accessorHeader, Border.BackgroundProperty, "StatusBarBackground");

        var accessorTitle = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        BindTo(accessorTitle, TextBlock.TextProperty, "ComputedAccessorTitle");
        accessorHeader.Child = accessorTitle;
        dock.Children.Add(accessorHeader);

        // Shown only when IsMethodBodyVisible is true. When it is hidden, nothing else fills the
        // dock's remaining space.
        CodeEditor = Register(nameScope, new TelsarenCodeEditor(), "CodeEditor");
        BindTo(CodeEditor, IsVisibleProperty, "IsMethodBodyVisible");
        dock.Children.Add(CodeEditor);

        return dock;
    }

    /// <summary>
    /// Template factory for the advanced toggle. It returns one ContentPresenter named
    /// PART_ContentPresenter, with each template binding forwarding the toggle's content,
    /// background, border thickness, padding and alignments. Without these bindings, the header
    /// content and the resource background set on the toggle would not show.
    /// </summary>
    private static Control CreateAdvancedToggleTemplate(ToggleButton toggle, INameScope scope)
    {
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        presenter.Bind(ContentPresenter.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        return presenter;
    }

    /// <summary>
    /// Draws a small stroked chevron from path data and shows it in column 1 only while visiblePath
    /// is true. Uniform stretch keeps the aspect ratio: the 8-by-4 geometry in a 12-by-8 box scales
    /// by min(12/8, 8/4) = 1.5 and renders 12 by 6.
    /// </summary>
    private static Path CreateChevron(string data, string visiblePath)
    {
        var chevron = new Path
        {
            Data = Geometry.Parse(data),
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 12,
            Height = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(chevron, 1);
        BindResource(chevron, Shape.StrokeProperty, "IconStroke");
        BindTo(chevron, IsVisibleProperty, visiblePath);
        return chevron;
    }

    /// <summary>
    /// Builds an option check box with the given caption and left margin, binding its checked state
    /// and its visibility to the two paths.
    /// </summary>
    private static CheckBox CreateOptionCheckBox(string content, double leftMargin, string checkedPath, string visiblePath)
    {
        var checkBox = new CheckBox
        {
            Content = content,
            Margin = new Thickness(leftMargin, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindTo(checkBox, ToggleButton.IsCheckedProperty, checkedPath);
        BindTo(checkBox, IsVisibleProperty, visiblePath);
        return checkBox;
    }

    /// <summary>
    /// Shared two-column layout: a fixed 100-wide label column and a star column for the field.
    /// Rows built this way line up with each other and with the header grid's first column.
    /// </summary>
    private static Grid CreateFieldGrid()
    {
        return new Grid { ColumnDefinitions = new ColumnDefinitions("100,*") };
    }

    /// <summary>
    /// Label for single-line fields, centered vertically in column 0.
    /// </summary>
    private static TextBlock CreateLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 0);
        return label;
    }

    /// <summary>
    /// Label for multi-line or stacked fields. It is top-aligned and pushed down 6 so it stays at
    /// the top of the row instead of drifting to the middle of a tall editor.
    /// </summary>
    private static TextBlock CreateTopLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0),
        };
        Grid.SetColumn(label, 0);
        return label;
    }

    /// <summary>
    /// Sets Name and registers the element under that same name, so the two always match. It
    /// returns the element with its own type, so the caller can assign the result straight to a
    /// typed field.
    /// </summary>
    private static T Register<T>(INameScope nameScope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Wraps the path in a ReflectionBinding with default settings; the overload below is used when
    /// mode or update trigger must change.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path)
    {
        BindTo(target, property, new ReflectionBinding(path));
    }

    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, ReflectionBinding binding)
    {
        target.Bind(property, binding);
    }

    /// <summary>
    /// Binds the property to an observable of the resource looked up from this element, so the
    /// value updates when the resource under resourceKey changes.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}

/*
 * Builds the whole method editor view in code and sets it as the control's content. The root is a
 * three-row grid: a collapsible metadata expander on top, a row splitter in the middle, and a dock
 * panel at the bottom holding optional event-handler and accessor bars above the code editor.
 * Nearly every control's text, check state and visibility is bound by reflection path to the
 * DataContext, so the view model decides which rows and toggles appear. Theme brushes come from
 * resource lookups. Controls given a name are registered in one NameScope, which is attached to
 * the view and completed at the very end.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Controls;
using Telsaren.Studio.ViewModels;
using Avalonia.Threading;

namespace Telsaren.Studio.Views;

public partial class MethodEditorView : UserControl, IEditorLineNavigator
{
    /// <summary>
    /// Creates a new tree and a new name scope on each call and replaces Content with the result.
    /// Every Named call must happen before the scope is completed at the bottom.
    /// </summary>
    private void BuildLayout()
    {
        // Collects every named element built below. Avalonia rejects registrations after Complete,
        // so all Named calls must come before the last line of this method.
        var nameScope = new NameScope();

        // Sets the element's Name and registers it in the shared scope, then returns it so a
        // constructor can be wrapped inline. Each name must be unique within this scope.
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        // ReflectionBinding resolves the path at run time against the DataContext. A leading "!"
        // in the path negates a boolean, as in "!IsConstructorOrDestructor". The binding mode is
        // the target property's default unless a binding sets its own.
        static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path) =>
            target.Bind(property, new ReflectionBinding(path));

        // Binds to a resource observable rather than reading the resource once, so the property
        // follows later changes to that resource.
        static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
            target.Bind(property, target.GetResourceObservable(key));

        // Two-column row: a fixed 100-pixel label column and a star column that takes the
        // remaining width. This keeps every labeled field aligned at the same x offset.
        static Grid LabeledRow() => new Grid { ColumnDefinitions = new ColumnDefinitions("100,*") };

        // Places the label in column 0, vertically centred against a single-line field.
        static TextBlock Label(string text)
        {
            var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, 0);
            return label;
        }

        // Top-aligned variant with a 6-pixel top margin, used beside multi-line or multi-row
        // content where centring would put the label mid-height.
        static TextBlock TopLabel(string text)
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

        // Builds a modifier check box whose check state and visibility come from two separate
        // view-model paths. The left margin spaces it from the previous item in the horizontal
        // modifiers strip.
        static CheckBox ToggleCheckBox(string content, double leftMargin, string checkedPath, string visiblePath)
        {
            var checkBox = new CheckBox
            {
                Content = content,
                Margin = new Thickness(leftMargin, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindTo(checkBox, ToggleButton.IsCheckedProperty, checkedPath);
            BindTo(checkBox, Visual.IsVisibleProperty, visiblePath);
            return checkBox;
        }

        // Parses the path data and stretches it uniformly into a 12×8 box. It is right-aligned in
        // column 1 with an 8-pixel right margin. Both chevrons go into the same cell with opposite
        // visibility paths, so exactly one shows for a given boolean value.
        static Avalonia.Controls.Shapes.Path Chevron(string data, string visiblePath)
        {
            var chevron = new Avalonia.Controls.Shapes.Path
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
            BindResource(chevron, Avalonia.Controls.Shapes.Path.StrokeProperty, "IconStroke");
            BindTo(chevron, Visual.IsVisibleProperty, visiblePath);
            return chevron;
        }

        // Row 0 (Auto) holds the metadata expander, row 1 (Auto) the splitter, and row 2 (star)
        // the body. The 120-pixel minimum on row 2 keeps the editor from collapsing when the
        // metadata panel grows or the splitter is dragged down.
        var layout = Named(new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") }, "MethodEditorLayout");
        layout.RowDefinitions[2].MinHeight = 120;

        // Method metadata panel
        var metadataPanel = Named(new Expander
        {
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "MethodMetadataPanel");
        Grid.SetRow(metadataPanel, 0);
        // Expanded state and visibility both come from the view model, so collapsing or hiding the
        // metadata panel is driven there.
        BindTo(metadataPanel, Expander.IsExpandedProperty, "IsMethodPanelExpanded");
        BindTo(metadataPanel, Visual.IsVisibleProperty, "IsMethodMetadataPanelVisible");
        layout.Children.Add(metadataPanel);

        // The header reuses the 100-pixel label column, adds a star column for the name field, and
        // adds an Auto column that sizes to the validation icon.
        var header = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("100,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "MethodMetadataHeader");
        metadataPanel.Header = header;

        // Spans columns 0 and 1 of the header's single row, the same cells the name label and name
        // field occupy. It has no text or binding here and is reachable by its name.
        var signatureHeader = Named(new TextBlock { TextWrapping = TextWrapping.Wrap }, "MethodSignatureHeader");
        Grid.SetColumnSpan(signatureHeader, 2);
        header.Children.Add(signatureHeader);

        var nameLabel = Named(new TextBlock { Text = "Name:", VerticalAlignment = VerticalAlignment.Center }, "MethodNameLabel");
        Grid.SetColumn(nameLabel, 0);
        header.Children.Add(nameLabel);

        // Has no binding here; it is registered by name.
        var nameField = Named(new TextBox(), "MethodNameField");
        Grid.SetColumn(nameField, 1);
        header.Children.Add(nameField);

        // Sits in the Auto column and shows only while a parameters validation error exists. Its
        // tooltip carries the same message as the text under the parameters field.
        var validationIcon = Named(new SystemSymbolIconElement
        {
            Symbol = "Error",
            Width = 14,
            Height = 14,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, "MethodParametersValidationIcon");
        Grid.SetColumn(validationIcon, 2);
        BindResource(validationIcon, TemplatedControl.ForegroundProperty, "StatusErrorText");
        BindTo(validationIcon, Visual.IsVisibleProperty, "HasMethodParametersValidationError");
        BindTo(validationIcon, ToolTip.TipProperty, "MethodParametersValidationMessage");
        header.Children.Add(validationIcon);

        // Row 0 holds the stacked fields and row 1 (star) holds the description. Extra height
        // given to the expander content therefore goes to the description box.
        var metadataContent = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 8,
            Margin = new Thickness(4, 0, 4, 4),
        };
        metadataPanel.Content = metadataContent;

        var fieldsPanel = new StackPanel { Spacing = 8 };
        Grid.SetRow(fieldsPanel, 0);
        metadataContent.Children.Add(fieldsPanel);

        // Extension method target type
        var extendsTypeRow = LabeledRow();
        // The extends-type and receiver rows share the IsExtensionMethodSelected flag, so they
        // appear and disappear together when the extension toggle changes.
        BindTo(extendsTypeRow, Visual.IsVisibleProperty, "IsExtensionMethodSelected");
        extendsTypeRow.Children.Add(Label("Extends Type:"));
        var extendsTypeField = Named(new TypeAutoCompleteBox { PlaceholderText = "String" }, "ExtendsTypeField");
        Grid.SetColumn(extendsTypeField, 1);
        BindTo(extendsTypeField, TypeAutoCompleteBox.TextProperty, "MethodExtendsType");
        extendsTypeRow.Children.Add(extendsTypeField);
        fieldsPanel.Children.Add(extendsTypeRow);

        // Extension method receiver name
        var receiverRow = LabeledRow();
        BindTo(receiverRow, Visual.IsVisibleProperty, "IsExtensionMethodSelected");
        receiverRow.Children.Add(Label("Receiver:"));
        var receiverField = new TextBox { PlaceholderText = "value" };
        Grid.SetColumn(receiverField, 1);
        // UpdateSourceTrigger.LostFocus pushes the receiver name to MethodExtendsName only when
        // the box loses focus, not on every keystroke.
        receiverField.Bind(TextBox.TextProperty, new ReflectionBinding("MethodExtendsName")
        {
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
        });
        receiverRow.Children.Add(receiverField);
        fieldsPanel.Children.Add(receiverRow);

        // Parameters
        var parametersRow = LabeledRow();
        // A second grid row lets the validation message sit directly under the parameters field in
        // column 1, while the label stays in row 0.
        parametersRow.RowDefinitions = new RowDefinitions("Auto,Auto");
        BindTo(parametersRow, Visual.IsVisibleProperty, "IsParametersVisible");
        parametersRow.Children.Add(TopLabel("Parameters:"));

        // A plain Panel stacks its children in one cell, so the field, the ghost text and the
        // popup overlay each other.
        var parametersHost = new Panel();
        Grid.SetColumn(parametersHost, 1);
        parametersRow.Children.Add(parametersHost);

        var parametersField = Named(new TextBox
        {
            AcceptsReturn = false,
            MinHeight = 28,
            FontSize = 13,
            PlaceholderText = "e.g. name As String, age As Integer",
        }, "ParametersField");
        // OneWay means the view model can set the text, but typing in the field is not written
        // back through this binding.
        parametersField.Bind(TextBox.TextProperty, new ReflectionBinding("MethodParametersText")
        {
            Mode = BindingMode.OneWay,
        });
        parametersHost.Children.Add(parametersField);

        // Not hit-testable, so clicks pass through to the TextBox underneath. It starts hidden and
        // nothing here makes it visible; it is reachable by its name.
        var paramGhostText = Named(new TextBlock
        {
            IsHitTestVisible = false,
            IsVisible = false,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        }, "ParamGhostText");
        BindResource(paramGhostText, TextBlock.ForegroundProperty, "GhostTextForeground");
        parametersHost.Children.Add(paramGhostText);

        // Anchored to the parameters field's bottom-left edge. Light dismiss closes it on a click
        // outside. ShouldUseOverlayLayer draws it in the window's overlay layer instead of a
        // separate top-level window.
        var paramCompletionPopup = Named(new Popup
        {
            IsLightDismissEnabled = true,
            ShouldUseOverlayLayer = true,
            PlacementTarget = parametersField,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
        }, "ParamCompletionPopup");
        var completionBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
        };
        BindResource(completionBorder, Border.BorderBrushProperty, "FindBarBorder");
        BindResource(completionBorder, Border.BackgroundProperty, "FindBarBackground");
        var paramCompletionList = Named(new ListBox { BorderThickness = new Thickness(0) }, "ParamCompletionList");
        // The style class lets styles written for type autocomplete popups apply to this list as
        // well.
        paramCompletionList.Classes.Add("typeAutoCompletePopup");
        completionBorder.Child = paramCompletionList;
        paramCompletionPopup.Child = completionBorder;
        parametersHost.Children.Add(paramCompletionPopup);

        var parametersValidationText = Named(new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        }, "MethodParametersValidationText");
        // Row 1, column 1 places the message under the parameters field. It uses the same
        // visibility flag and message as the header icon, so the two always show together.
        Grid.SetRow(parametersValidationText, 1);
        Grid.SetColumn(parametersValidationText, 1);
        BindTo(parametersValidationText, TextBlock.TextProperty, "MethodParametersValidationMessage");
        BindResource(parametersValidationText, TextBlock.ForegroundProperty, "StatusErrorText");
        BindTo(parametersValidationText, Visual.IsVisibleProperty, "HasMethodParametersValidationError");
        parametersRow.Children.Add(parametersValidationText);
        fieldsPanel.Children.Add(parametersRow);

        // Return type, scope and modifiers
        var returnTypeRow = LabeledRow();
        // Its text comes from TypeFieldLabel. The "!" path hides it, together with the return type
        // box, when the method is a constructor or destructor.
        var typeFieldLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(typeFieldLabel, 0);
        BindTo(typeFieldLabel, TextBlock.TextProperty, "TypeFieldLabel");
        BindTo(typeFieldLabel, Visual.IsVisibleProperty, "!IsConstructorOrDestructor");
        returnTypeRow.Children.Add(typeFieldLabel);

        // A horizontal strip in column 1 holding the return type box, scope picker and modifier
        // toggles. Each item hides on its own flag, and the rest close up because hidden children
        // take no space in a StackPanel.
        var modifiersPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(modifiersPanel, 1);
        returnTypeRow.Children.Add(modifiersPanel);

        var returnTypeField = Named(new TypeAutoCompleteBox
        {
            Width = 220,
            VerticalAlignment = VerticalAlignment.Center,
        }, "ReturnTypeField");
        BindTo(returnTypeField, TypeAutoCompleteBox.TextProperty, "MethodReturnType");
        // The placeholder is bound too, so the hint text can change with the kind of member being
        // edited.
        BindTo(returnTypeField, TypeAutoCompleteBox.PlaceholderTextProperty, "TypeFieldWatermark");
        BindTo(returnTypeField, Visual.IsVisibleProperty, "!IsConstructorOrDestructor");
        modifiersPanel.Children.Add(returnTypeField);

        var scopeLabel = new TextBlock
        {
            Text = "Scope:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 6, 0),
        };
        BindTo(scopeLabel, Visual.IsVisibleProperty, "IsScopeVisible");
        modifiersPanel.Children.Add(scopeLabel);

        var scopeBox = new ComboBox
        {
            Width = 128,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Both the selected scope and the list of choices come from the view model. Scope label
        // and picker share the IsScopeVisible flag.
        BindTo(scopeBox, SelectingItemsControl.SelectedItemProperty, "MethodScope");
        BindTo(scopeBox, ItemsControl.ItemsSourceProperty, "MethodScopeOptions");
        BindTo(scopeBox, Visual.IsVisibleProperty, "IsScopeVisible");
        modifiersPanel.Children.Add(scopeBox);

        // The first two toggles get a 16-pixel left margin and the later ones 12.
        modifiersPanel.Children.Add(ToggleCheckBox("Extension Method", 16, "IsExtensionMethodSelected", "IsExtensionMethodToggleVisible"));
        modifiersPanel.Children.Add(ToggleCheckBox("Shared", 16, "IsMethodShared", "IsMethodSharedToggleVisible"));
        modifiersPanel.Children.Add(ToggleCheckBox("Override", 12, "IsMethodOverride", "IsMethodOverrideToggleVisible"));

        var abstractCheckBox = ToggleCheckBox("Abstract", 12, "IsMethodAbstract", "IsMethodAbstractToggleVisible");
        // Beyond visibility, this toggle can be disabled. Its tooltip is bound to the text
        // explaining why.
        BindTo(abstractCheckBox, InputElement.IsEnabledProperty, "IsMethodAbstractEnabled");
        BindTo(abstractCheckBox, ToolTip.TipProperty, "IsMethodAbstractDisabledReason");
        modifiersPanel.Children.Add(abstractCheckBox);

        // IsMethodAsync is also bound by the Async check box in the advanced panel and by the one
        // in the event-handler bar. All three reflect the same value, each shown under its own
        // visibility flag.
        modifiersPanel.Children.Add(ToggleCheckBox("Async", 12, "IsMethodAsync", "IsAsyncVisible"));
        fieldsPanel.Children.Add(returnTypeRow);

        // Advanced section
        var advancedSection = new StackPanel { Spacing = 8 };
        // Hides the whole advanced block, toggle included. IsMethodAdvancedPanelExpanded
        // separately controls whether the inner panel is shown.
        BindTo(advancedSection, Visual.IsVisibleProperty, "IsMethodAdvancedSectionVisible");
        fieldsPanel.Children.Add(advancedSection);

        var advancedToggle = new ToggleButton
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        BindTo(advancedToggle, ToggleButton.IsCheckedProperty, "IsMethodAdvancedPanelExpanded");
        BindResource(advancedToggle, TemplatedControl.BackgroundProperty, "StatusBarBackground");
        BindResource(advancedToggle, TemplatedControl.ForegroundProperty, "EditorForeground");
        // Replaces the toggle button's chrome with a bare ContentPresenter that passes through
        // only content, background, padding and horizontal content alignment. The button has no
        // checked or pressed look of its own, so the chevrons show its state. The presenter is
        // registered in the template's own scope, not the view's.
        advancedToggle.Template = new FuncControlTemplate<ToggleButton>((toggle, scope) =>
        {
            var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            return presenter.RegisterInNameScope(scope);
        });

        var advancedHeader = LabeledRow();
        advancedHeader.MinHeight = 32;
        var advancedTitle = new TextBlock
        {
            Text = "Advanced",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(advancedTitle, 0);
        BindResource(advancedTitle, TextBlock.ForegroundProperty, "EditorForeground");
        advancedHeader.Children.Add(advancedTitle);
        // A V shape pointing down, shown while collapsed. The next chevron points up and shows
        // while expanded.
        advancedHeader.Children.Add(Chevron("M 0,0 L 4,4 L 8,0", "!IsMethodAdvancedPanelExpanded"));
        advancedHeader.Children.Add(Chevron("M 0,4 L 4,0 L 8,4", "IsMethodAdvancedPanelExpanded"));
        advancedToggle.Content = advancedHeader;
        advancedSection.Children.Add(advancedToggle);

        var advancedPanel = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0),
        };
        // Bound to the same flag as the toggle's IsChecked, so clicking the header shows or hides
        // these rows.
        BindTo(advancedPanel, Visual.IsVisibleProperty, "IsMethodAdvancedPanelExpanded");
        advancedSection.Children.Add(advancedPanel);

        var asyncRow = LabeledRow();
        // The Async row inside the advanced panel has its own visibility flag, separate from
        // IsAsyncVisible on the modifiers strip.
        BindTo(asyncRow, Visual.IsVisibleProperty, "IsExtensionMethodAsyncVisible");
        asyncRow.Children.Add(Label("Async:"));
        var asyncCheckBox = new CheckBox();
        Grid.SetColumn(asyncCheckBox, 1);
        BindTo(asyncCheckBox, ToggleButton.IsCheckedProperty, "IsMethodAsync");
        asyncRow.Children.Add(asyncCheckBox);
        advancedPanel.Children.Add(asyncRow);

        var genericsRow = LabeledRow();
        BindTo(genericsRow, Visual.IsVisibleProperty, "IsMethodTypeParametersVisible");
        genericsRow.Children.Add(Label("Generics:"));
        var genericsField = new TextBox { PlaceholderText = "e.g. T As Comparable" };
        Grid.SetColumn(genericsField, 1);
        BindTo(genericsField, TextBox.TextProperty, "MethodTypeParametersText");
        genericsRow.Children.Add(genericsField);
        advancedPanel.Children.Add(genericsRow);

        // Has no visibility binding, so it appears whenever the advanced panel is expanded.
        var deprecatedRow = LabeledRow();
        deprecatedRow.Children.Add(Label("Deprecated:"));
        var deprecatedCheckBox = new CheckBox();
        Grid.SetColumn(deprecatedCheckBox, 1);
        BindTo(deprecatedCheckBox, ToggleButton.IsCheckedProperty, "MemberIsDeprecated");
        deprecatedRow.Children.Add(deprecatedCheckBox);
        advancedPanel.Children.Add(deprecatedRow);

        var deprecationMessageRow = LabeledRow();
        var deprecationMessageLabel = TopLabel("Deprecation message:");
        deprecationMessageLabel.TextWrapping = TextWrapping.Wrap;
        deprecationMessageRow.Children.Add(deprecationMessageLabel);
        // Multi-line with a height between 52 and 80 pixels. Longer messages scroll inside the box
        // instead of growing the panel.
        var deprecationMessageField = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 52,
            MaxHeight = 80,
            PlaceholderText = "(optional)",
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(deprecationMessageField, 1);
        BindTo(deprecationMessageField, TextBox.TextProperty, "MemberDeprecationMessage");
        // Enabled only when the view model allows it, while the text stays visible.
        BindTo(deprecationMessageField, InputElement.IsEnabledProperty, "IsMemberDeprecationMessageEnabled");
        deprecationMessageRow.Children.Add(deprecationMessageField);
        advancedPanel.Children.Add(deprecationMessageRow);

        // Description
        var descriptionRow = LabeledRow();
        // Goes in the star row of metadataContent, so the description box absorbs extra vertical
        // space.
        Grid.SetRow(descriptionRow, 1);
        descriptionRow.Children.Add(TopLabel("Description:"));
        var descriptionField = Named(new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 52,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            PlaceholderText = "(optional)",
            TextWrapping = TextWrapping.Wrap,
        }, "DescriptionField");
        Grid.SetColumn(descriptionField, 1);
        BindTo(descriptionField, TextBox.TextProperty, "MemberDescription");
        descriptionRow.Children.Add(descriptionField);
        metadataContent.Children.Add(descriptionRow);

        // Splitter between metadata and body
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
        BindTo(splitter, Visual.IsVisibleProperty, "IsMethodMetadataSplitterVisible");
        layout.Children.Add(splitter);

        // Body
        var bodyPanel = new DockPanel();
        Grid.SetRow(bodyPanel, 2);
        layout.Children.Add(bodyPanel);

        var eventHandlerBar = new Border { Padding = new Thickness(8, 6, 8, 6) };
        DockPanel.SetDock(eventHandlerBar, Dock.Top);
        BindTo(eventHandlerBar, Visual.IsVisibleProperty, "IsEventHandler");
        BindResource(eventHandlerBar, Border.BackgroundProperty, "StatusBarBackground");
        // The title sits in row 0 and the subtitle in row 1 of the star column. The async check
        // box spans both rows in the Auto column, so it stays beside the text however it wraps.
        var eventHandlerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 12,
        };
        eventHandlerBar.Child = eventHandlerGrid;

        var eventTitle = Named(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        }, "EventSignatureHeaderTitle");
        Grid.SetRow(eventTitle, 0);
        Grid.SetColumn(eventTitle, 0);
        BindTo(eventTitle, TextBlock.TextProperty, "EventHandlerTitle");
        eventHandlerGrid.Children.Add(eventTitle);

        var eventSubtitle = Named(new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        }, "EventSignatureHeaderSubtitle");
        Grid.SetRow(eventSubtitle, 1);
        Grid.SetColumn(eventSubtitle, 0);
        BindTo(eventSubtitle, TextBlock.TextProperty, "EventHandlerSubtitle");
        BindResource(eventSubtitle, TextBlock.ForegroundProperty, "SecondaryText");
        eventHandlerGrid.Children.Add(eventSubtitle);

        var eventAsyncCheckBox = Named(new CheckBox
        {
            Content = "Async",
            VerticalAlignment = VerticalAlignment.Center,
        }, "EventHandlerAsyncCheckBox");
        Grid.SetRow(eventAsyncCheckBox, 0);
        Grid.SetRowSpan(eventAsyncCheckBox, 2);
        Grid.SetColumn(eventAsyncCheckBox, 1);
        BindTo(eventAsyncCheckBox, ToggleButton.IsCheckedProperty, "IsMethodAsync");
        BindTo(eventAsyncCheckBox, Visual.IsVisibleProperty, "IsEventHandlerAsyncToggleVisible");
        eventHandlerGrid.Children.Add(eventAsyncCheckBox);
        bodyPanel.Children.Add(eventHandlerBar);

        var accessorBar = new Border { Padding = new Thickness(8, 6, 8, 6) };
        DockPanel.SetDock(accessorBar, Dock.Top);
        // Shown only when a computed accessor is selected. Its single text block shows the
        // accessor title.
        BindTo(accessorBar, Visual.IsVisibleProperty, "IsComputedAccessorSelected");
        BindResource(accessorBar, Border.BackgroundProperty, "StatusBarBackground");
        var accessorTitle = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        BindTo(accessorTitle, TextBlock.TextProperty, "ComputedAccessorTitle");
        accessorBar.Child = accessorTitle;
        bodyPanel.Children.Add(accessorBar);

        var codeEditor = Named(new TelsarenCodeEditor(), "CodeEditor");
        // Added last so it fills the dock panel. It is hidden when IsMethodBodyVisible is false,
        // leaving any visible bars alone in the body area.
        BindTo(codeEditor, Visual.IsVisibleProperty, "IsMethodBodyVisible");
        bodyPanel.Children.Add(codeEditor);

        Content = layout;

        // Attaches the scope to the view so named controls can be found from it. Complete then
        // seals the scope, so no further names can be registered.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}

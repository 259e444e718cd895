/*
 * Builds the web page designer's property inspector as controls created in code, rebuilt from the
 * view model whenever the selection or design state changes. Subscribe attaches to the view model
 * found in DataContext and detaches from any earlier one. Selection, image catalogue and selected
 * property-change events post Rebuild at background priority. Rebuild clears the panel and
 * per-build state, then picks one builder: multi-selection, component, page summary or single
 * control. Each builder appends headers and editor rows whose change handlers call view model
 * setters, and the next Rebuild reflects the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web.Controls;
using SkiaSharp;

namespace Telsaren.Studio.Views;

/// <summary>Property inspector for web control selection.</summary>
public partial class WebControlInspectorView : UserControl, IInspectorSectionExpansion
{
    /// <summary>Shared label width for left-aligned inspector property rows.</summary>
    internal const double InspectorLabelColumnWidth = 140d;

    /// <summary>
    /// Holds the XAML PropertyPanel; assigned in the constructor, which is why PropertyPanelView
    /// can use the null-forgiving operator.
    /// </summary>
    private StackPanel? _panel;
    /// <summary>
    /// The view model currently subscribed to; null when DataContext is another type or after
    /// detaching from the visual tree.
    /// </summary>
    private Telsaren.Studio.ViewModels.WebPageDesignerViewModel? _vm;
    /// <summary>
    /// Id of the control the last Rebuild showed, compared in Rebuild to decide whether focus
    /// should be kept.
    /// </summary>
    private Guid? _inspectedControlId;
    private StackPanel? _sectionRows;
    private string _sectionRole = "";
    /// <summary>
    /// Rebuild does not clear this map, so its entries outlive each rebuild, unlike the section
    /// list and role below.
    /// </summary>
    private readonly Dictionary<string, bool> _sectionExpansion = [];
    private readonly List<InspectorVisualContract.Section> _sections = [];
    /// <summary>
    /// Slot drag fields are reset by ClearSlotDragState at the start of every Rebuild, so a pending
    /// drag never carries over into a rebuilt panel.
    /// </summary>
    private SlotDragTarget? _slotDragSource;
    private PointerPressedEventArgs? _slotDragTriggerEvent;
    private Point _slotDragStartPoint;
    private long _slotDragPressTimestamp;
    private bool _isSlotDragPending;
    private Border? _slotDropHighlight;
    private const double SlotDragThreshold = 4;
    private const long SlotDragHoldMs = 120;
    private const string NumericExpressionValidationMessage = "Invalid. Enter a number or arithmetic expression within the allowed range";
    internal StackPanel PropertyPanelView => _panel!;

    /// <summary>
    /// Delegates to the view model and so requires a subscribed view model; with _vm null the call
    /// throws.
    /// </summary>
    internal WebColourEditTransaction CreateColourEditTransaction(
        IReadOnlyList<Telsaren.Studio.ViewModels.WebDesignerItemViewModel> controls,
        string propertyName)
        => _vm!.BeginColourEdit(controls, propertyName);

    public WebControlInspectorView()
    {
        InitializeComponent();
        _panel = PropertyPanel;
        // A theme change rebuilds at once rather than through the dispatcher, so rows are
        // recreated for the new theme.
        ActualThemeVariantChanged += (_, _) => Rebuild();
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Subscribe returns early when _vm already is DataContext, so calling it from both
        // OnLoaded and OnDataContextChanged never attaches handlers twice.
        Subscribe();
        Rebuild();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Nulling _vm after unsubscribing lets a later OnLoaded subscribe again, because the
        // ReferenceEquals guard in Subscribe then fails.
        if (_vm is not null)
        {
            _vm.SelectionChanged -= OnSelectionChanged;
            _vm.ImageAssetCatalogueChanged -= OnImageAssetCatalogueChanged;
            _vm.PropertyChanged -= OnThemePropertyChanged;
            _vm = null;
        }

        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        Subscribe();
        Rebuild();
    }

    private void Subscribe()
    {
        // Same instance means the handlers are already attached.
        if (ReferenceEquals(_vm, DataContext))
            return;

        if (_vm is not null)
        {
            _vm.SelectionChanged -= OnSelectionChanged;
            _vm.ImageAssetCatalogueChanged -= OnImageAssetCatalogueChanged;
            _vm.PropertyChanged -= OnThemePropertyChanged;
        }

        _vm = DataContext as Telsaren.Studio.ViewModels.WebPageDesignerViewModel;
        // Forgetting the inspected id means the first Rebuild for a new view model never keeps
        // focus from the old one.
        _inspectedControlId = null;
        if (_vm is not null)
        {
            _vm.SelectionChanged += OnSelectionChanged;
            _vm.ImageAssetCatalogueChanged += OnImageAssetCatalogueChanged;
            _vm.PropertyChanged += OnThemePropertyChanged;
        }
    }

    /// <summary>
    /// Posting defers the rebuild until after the raising code returns, so the panel is not torn
    /// down while the view model is still inside the event.
    /// </summary>
    private void OnSelectionChanged() =>
        Dispatcher.UIThread.Post(Rebuild, DispatcherPriority.Background);

    private void OnImageAssetCatalogueChanged() =>
        Dispatcher.UIThread.Post(Rebuild, DispatcherPriority.Background);

    private void OnThemePropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only these two property names affect inspector content; all other property changes are
        // ignored.
        if (args.PropertyName is "ThemeTokens" or "ExtraWideState")
            Dispatcher.UIThread.Post(Rebuild, DispatcherPriority.Background);
    }

    private void Rebuild()
    {
        if (_panel is null || _vm is null)
            return;

        var inspectedControlId = _vm.SelectedControl?.Id;
        // A focus scope is created only when the same non-null control is inspected again, for
        // example previous id A and current id A; if the previous id was B or nothing is selected,
        // the scope is null, and using disposes it when Rebuild ends.
        using var focusScope = inspectedControlId is not null && inspectedControlId == _inspectedControlId
            ? new InspectorFocusScope(_panel)
            : null;
        _inspectedControlId = inspectedControlId;
        // Every piece of per-build state is reset before any builder runs, so builders start from
        // an empty panel.
        ClearSlotDragState();
        ClearSlotDropHighlight();
        _panel.Children.Clear();
        _sectionRows = null;
        _sections.Clear();
        _sectionRole = "";

        // The order matters: a multi-selection wins over a selected component, which wins over the
        // page summary and single-control views.
        if (_vm.SelectedControls.Count > 1)
        {
            BuildMultiSelection();
            return;
        }

        var selectedComponent = _vm.SelectedComponent;
        if (selectedComponent is not null)
        {
            BuildComponent(selectedComponent);
            return;
        }

        var control = _vm.SelectedControl;
        if (control is null)
        {
            BuildPageSummary();
            return;
        }

        BuildSingleControl(control);
    }

    private void BuildPageSummary()
    {
        AddHeader(_vm!.PageName);
        if (!_vm.IsContainerDefinition && !_vm.IsNavigationDefinition)
        {
            AddSectionHeader("Layout");

            // SelectedIndex is cast to and from WebPageWidth, so the order of the two items must
            // match the enum's underlying values.
            var widthCombo = new ComboBox
            {
                Name = "PageWidth",
                ItemsSource = new[] { "Contained", "Full width" },
                SelectedIndex = (int)_vm.Document.PageWidth,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            widthCombo.SelectionChanged += (_, _) =>
            {
                // SelectedIndex is -1 when nothing is selected, and that case is skipped.
                if (widthCombo.SelectedIndex >= 0)
                    _vm.SetPageWidth((WebPageWidth)widthCombo.SelectedIndex);
            };
            RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow("Page width", widthCombo, false, InspectorLabelColumnWidth));
        }

        // Navigation definitions skip this whole block; container definitions only get the Layout
        // header from it, with no extra-wide editors.
        if (!_vm.IsNavigationDefinition)
        {
        if (_vm.IsContainerDefinition)
        {
            AddSectionHeader("Layout");
        }
        else
        {
            var extraWideEnabled = InspectorVisualContract.CreateCheckBox(_vm.Document.ExtraWideEnabled, false);
            extraWideEnabled.Name = "ExtraWideEnabled";
            extraWideEnabled.IsCheckedChanged += (_, _) => _vm.SetExtraWideEnabled(extraWideEnabled.IsChecked == true);
            RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow("Extra wide layout", extraWideEnabled, false, InspectorLabelColumnWidth));

            // Limits are the same 1025–7679 range stated in the tooltip.
            var threshold = new NumericUpDown
            {
                Name = "ExtraWideThreshold",
                Minimum = 1025,
                Maximum = 7679,
                Increment = 1,
                FormatString = "0",
                Value = _vm.Document.ExtraWideThreshold,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            ToolTip.SetTip(threshold, "Extra wide breakpoint in browser viewport CSS pixels (1025–7679).");
            threshold.ValueChanged += (_, _) =>
            {
                // Only whole values reach the view model; a cleared box gives null and a fraction
                // such as 1200.5 fails the Truncate check, so both are ignored.
                if (threshold.Value is { } value && value == Math.Truncate(value))
                    _vm.SetExtraWideThreshold((int)value);
            };
            RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow("Extra wide at (px)", threshold, false, InspectorLabelColumnWidth));
            AddSubtext("Uses browser viewport width. Page width independently controls the available space.");
        }

        // The arrangement row appears when extra wide is available or already customised;
        // Customise is enabled only when available and not yet customised, and Reset only when
        // customised.
        if (_vm.ExtraWideAvailable || _vm.Document.ExtraWideCustomised)
        {
            AddReadOnlyRow("Arrangement", _vm.ExtraWideState);
            var actions = new StackPanel { Spacing = 8 };
            var custom = new Button { Content = "Customise Extra wide", IsEnabled = _vm.ExtraWideAvailable && !_vm.Document.ExtraWideCustomised };
            custom.Click += (_, _) => _vm.CustomiseExtraWide();
            var reset = new Button { Content = "Reset to Wide", IsEnabled = _vm.Document.ExtraWideCustomised };
            reset.Click += (_, _) => _vm.ResetExtraWide();
            actions.Children.Add(custom);
            actions.Children.Add(reset);
            RowsTarget.Children.Add(actions);
        }
        }
        // Container definitions get no navigation assignment.
        if (!_vm.IsContainerDefinition)
            AddNavigationAssignment();

        AddSubtext("No control selected.");
        AddSubtext(_vm!.IsContainerDefinition ? "Select a control in the container to edit its name, text, and behaviour." : "Select a control on the page to edit its name, text, and behaviour.");
    }

    private void BuildComponent(WebComponentItemViewModel timer)
    {
        // The role is set before any section header is added, marking the panel as either the
        // audio player or the timer layout.
        _sectionRole = timer.Model.IsAudioPlayer ? "audioPlayer" : "timer";
        AddHeader(timer.Type);
        AddSectionHeader("Identity");
        TextBox? nameBox = null;
        nameBox = AddTextRow(
            "Name",
            timer.Name,
            commitText =>
            {
                // With semantic rename the typed text is used as is; otherwise it is normalised by
                // TelsarenIdentifierNameRules with the component's type as second argument.
                var committed = _vm?.UsesSemanticRename == true
                    ? commitText
                    : TelsarenIdentifierNameRules.Normalise(commitText, timer.Type);
                // An unchanged name, a refused rename or a missing view model all restore the box
                // to the component's current name.
                if (committed.Equals(timer.Name, StringComparison.Ordinal)
                    || _vm?.RequestControlRename(timer.Name, committed, component: true) != true)
                {
                    // nameBox is already assigned here because the commit callback only runs after
                    // AddTextRow has returned.
                    nameBox!.Text = timer.Name;
                    return;
                }

                nameBox!.Text = committed;
            });
        // Escape discards the edit by restoring the stored name and marks the key handled.
        nameBox.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape)
            {
                nameBox.Text = timer.Name;
                args.Handled = true;
            }
        };
        AddReadOnlyRow("Type", timer.Type);

        if (timer.Model.IsAudioPlayer)
        {
            AddSectionHeader("AudioPlayer");
            AddTextRow("Resource Name", timer.Model.ResourceName,
                value => _vm!.SetComponentProperty(timer, "ResourceName", value));
            // Volume is limited to the 0 to 1 range.
            AddDoubleRow("Volume", timer.Model.Volume, 0, 1,
                value => _vm!.SetComponentProperty(timer, "Volume", value));
            AddBoolRow("Loop", value => _vm!.SetComponentProperty(timer, "Loop", value), timer.Model.Loop);
            return;
        }

        AddSectionHeader("Timer");
        // Interval must be at least 1 millisecond.
        AddIntegerRow("Interval", timer.IntervalMilliseconds, 1, int.MaxValue,
            value => _vm!.SetComponentProperty(timer, "Interval", value), "milliseconds");
        AddBoolRow("Auto Start",
            value => _vm!.SetComponentProperty(timer, "StartsAutomatically", value),
            timer.StartsAutomatically);
    }

    private void BuildMultiSelection()
    {
        _sectionRole = "multi";
        AddHeader($"{_vm!.SelectedControls.Count} controls selected");
        AddSubtext("Selection edits apply to every selected control.");
        AddSectionHeader("Placement");
        AddHeightModeRow();

        // Snapshotting into an array keeps the filtering below on one fixed set of controls.
        var selected = _vm.SelectedControls.ToArray();
        // Only properties that every selected control offers with the same name, editor kind,
        // value kind and enum values are shown, so one editor value applies to all. Segments and
        // list-box column editors are excluded because they hold
        // per-control structures.
        var properties = selected[0].EditableProperties
            .Where(d => d.Name is not ("Segments" or "Thresholds") || selected[0].Type != "MeterBar")
            .Where(d => d.Name != "Segments")
            .Where(d => !IsListBoxColumnSchemaProperty(d))
            .Where(d => selected.All(control => control.EditableProperties.Any(candidate =>
                candidate.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase)
                && candidate.EditorKind == d.EditorKind
                && candidate.ValueKind == d.ValueKind
                && candidate.AllowedEnumValues.SequenceEqual(d.AllowedEnumValues, StringComparer.Ordinal))))
            .ToArray();
        // When the selected types differ, sharedType is null and grouping proceeds without a
        // common type.
        var sharedType = selected.All(control => control.Type == selected[0].Type) ? selected[0].Type : null;
        foreach (var section in GroupByInspectorSection(properties, sharedType, selected))
        {
            AddSectionHeader(section.Key);
            foreach (var descriptor in section)
                AddMultiPropertyRow(selected, descriptor);
        }
    }

    private void AddHeightModeRow()
    {
        // Distinct height modes decide the initial choice: two Fixed controls give "Fixed", while
        // one Fixed and one FillRemaining give two modes and no selection.
        var mode = _vm!.SelectedControls.Select(c => c.HeightMode).Distinct().ToArray();
        var selectedMode = mode.Length == 1 ? mode[0] == WebHeightMode.Fixed ? "Fixed" : "Fill remaining" : null;
        var combo = InspectorVisualContract.CreateComboBox(new[] { "Fixed", "Fill remaining" }, selectedMode);
        // One locked control disables the height editor for the whole selection.
        combo.IsEnabled = _vm.SelectedControls.All(c => !c.IsLocked);
        combo.SelectionChanged += (_, _) =>
        {
            // The view model applies the chosen mode to the selected controls as a group.
            if (combo.SelectedItem is string value)
                _vm.SetSelectedHeightMode(value == "Fill remaining" ? WebHeightMode.FillRemaining : WebHeightMode.Fixed);
        };
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow("Height", combo, false, InspectorLabelColumnWidth));
        AddSubtext("Row Span is the minimum height. Fill remaining uses spare height in the page or parent slot at this breakpoint.");
    }

    private void BuildSingleControl(Telsaren.Studio.ViewModels.WebDesignerItemViewModel control)
    {
        // The role marks the panel as showing one control.
        _sectionRole = "control";
        AddHeader(control.Model.DeclaredType);
        AddSectionHeader("Identity");
        TextBox? nameBox = null;
        nameBox = AddTextRow(
            "Name",
            control.Name,
            commitText =>
            {
                var committed = _vm?.UsesSemanticRename == true
                    ? commitText
                    : TelsarenIdentifierNameRules.Normalise(commitText, "Control");
                if (committed.Equals(control.Name, StringComparison.Ordinal)
                    || _vm?.RequestControlRename(control.Name, committed, component: false) != true)
                {
                    nameBox!.Text = control.Name;
                    return;
                }

                nameBox!.Text = committed;
            });
        // Escape discards the edit by restoring the stored name and marks the key handled.
        nameBox.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape)
            {
                nameBox.Text = control.Name;
                args.Handled = true;
            }
        };
        nameBox.Tag = control;
        AddReadOnlyRow("Type", control.Model.DeclaredType);

        // Null is passed as the selection because only one control is shown.
        foreach (var section in GroupByInspectorSection(control.EditableProperties, control.Type, null))
        {
            AddSectionHeader(section.Key);
            // Tab and page collection editors are added ahead of the section's ordinary property
            // rows.
            if (section.Key.Equals("Tabs", StringComparison.Ordinal))
                AddTabCollectionEditor(control);
            if (section.Key.Equals("Pages", StringComparison.Ordinal))
                AddPageCollectionEditor(control);

            // For a ListBox, the Columns section is replaced by the column editor, and continue
            // skips its property rows and the accessibility check.
            if (control.Type.Equals("ListBox", StringComparison.OrdinalIgnoreCase)
                && section.Key.Equals("Columns", StringComparison.Ordinal))
            {
                AddListBoxColumnEditor(control);
                continue;
            }

            foreach (var descriptor in section)
                AddPropertyRow(control, descriptor);

            if (section.Key.Equals("Accessibility", StringComparison.Ordinal))
            {
                // Each accessibility diagnostic string becomes its own subtext line; an empty list
                // gives a single message instead.
                var diagnostics = _vm!.AccessibilityDiagnostics(control);
                if (diagnostics.Count == 0)
                {
                    AddSubtext("No accessibility issues detected.");
                }
                else
                {
                    foreach (var diagnostic in diagnostics)
                        AddSubtext(diagnostic);
                }
            }
        }

        // The per-page navigation editor is not shown while editing a navigation definition
        // itself.
        if (control.Type == "NavigationBar" && !_vm!.IsNavigationDefinition)
            AddNavigationEditor(control);

        // Navigation definitions end here with no placement section, because assigned pages show
        // them as a full-width header.
        if (_vm!.IsNavigationDefinition)
        {
            AddSubtext("Assigned pages display this design as a full-width header. Choose each page's current item in its Navigation inspector.");
            return;
        }

        AddSectionHeader("Placement");
        AddHeightModeRow();
        // Placement values belong to the current breakpoint, which is shown read-only so the
        // edited breakpoint is clear.
        AddReadOnlyRow("Breakpoint", Telsaren.Studio.ViewModels.WebPageDesignerViewModel.BreakpointDisplayName(_vm.CurrentBreakpoint));
        // Row, Row Span, Column and Column Span each get their own placement editor row.
        AddPlacementRow("Row", WebPlacementEditField.Row);
        AddPlacementRow("Row Span", WebPlacementEditField.RowSpan);
        AddPlacementRow("Column", WebPlacementEditField.Column);
        AddPlacementRow("Column Span", WebPlacementEditField.ColumnSpan);
    }
}

/*
 * Builds the inspector's editor rows by recording them, not by creating Avalonia controls
 * directly. Each Add method packs its inputs into a row-specific arguments record. It wraps that
 * record in a DesktopInspectorEditorBinding tagged with the method's own name, then passes it to
 * Record together with the same name, an id and a label. Rows driven by an InspectorField take
 * their id, label and model member from that field. The other rows use a fixed string as both id
 * and label, or use a caller-supplied key. The only member that does not record anything is
 * OpenProjectBuiltInTextSettings, which forwards to the view.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Views;

internal sealed partial class DesktopInspectorCatalogue
{
    /// <summary>
    /// The field's Label goes into the arguments, while its Id and ModelMember go to Record. The
    /// optional limits, multiline flag, live property name and validator pass through unchanged, so
    /// their defaults (0, false, null) reach the row as they are.
    /// </summary>
    private void AddStringRow(InspectorField field, string value, System.Action<string> setter, bool multiline = false, string? livePropertyName = null, int maximumLength = 0, System.Func<string, string?>? validator = null) =>
        Record("AddStringRow", field.Id, field.Label, new DesktopInspectorEditorBinding<StringRowArguments>("AddStringRow", new StringRowArguments(field.Label, value, setter, multiline, livePropertyName, maximumLength, validator)), field.ModelMember);
    /// <summary>
    /// The multi-selection form of the string row. Instead of one value and setter, it carries the
    /// selected controls with a per-control getter and setter. It has no live property name
    /// parameter, unlike the single-control row.
    /// </summary>
    private void AddMultiStringRow(InspectorField field, IReadOnlyList<DesignerControlViewModel> controls, System.Func<DesignerControlViewModel, string> getter, System.Action<DesignerControlViewModel, string> setter, bool multiline = false, int maximumLength = 0, System.Func<string, string?>? validator = null) =>
        Record("AddMultiStringRow", field.Id, field.Label, new DesktopInspectorEditorBinding<MultiStringRowArguments>("AddMultiStringRow", new MultiStringRowArguments(field.Label, controls, getter, setter, multiline, maximumLength, validator)), field.ModelMember);
    /// <summary>
    /// This is not field based, so the caller's id and label go to Record directly. Only the copy
    /// stored in the arguments passes through InspectorPresentation.Label. The row has no setter
    /// and no model member.
    /// </summary>
    private void AddReadOnlyRow(string id, string label, string value) =>
        Record("AddReadOnlyRow", id, label, new DesktopInspectorEditorBinding<ReadOnlyRowArguments>("AddReadOnlyRow", new ReadOnlyRowArguments(InspectorPresentation.Label(label), value)));
    /// <summary>
    /// The optional valueReader is carried only by this single-control numeric row. The
    /// multi-control variant below reads through its per-control getter instead.
    /// </summary>
    private void AddNumericRow(InspectorField field, double value, System.Action<double> setter, string? livePropertyName = null, bool allowNegative = false, bool isEnabled = true, System.Func<double>? valueReader = null) =>
        Record("AddNumericRow", field.Id, field.Label, new DesktopInspectorEditorBinding<NumericRowArguments>("AddNumericRow", new NumericRowArguments(field.Label, value, setter, livePropertyName, allowNegative, isEnabled, valueReader)), field.ModelMember);
    /// <summary>
    /// This mirrors AddNumericRow for a selection of controls, using a getter and a setter per
    /// control. It keeps the negative-value and enabled flags but has no valueReader.
    /// </summary>
    private void AddMultiNumericRow(InspectorField field, IReadOnlyList<DesignerControlViewModel> controls, System.Func<DesignerControlViewModel, double> getter, System.Action<DesignerControlViewModel, double> setter, string? livePropertyName = null, bool allowNegative = false, bool isEnabled = true) =>
        Record("AddMultiNumericRow", field.Id, field.Label, new DesktopInspectorEditorBinding<MultiNumericRowArguments>("AddMultiNumericRow", new MultiNumericRowArguments(field.Label, controls, getter, setter, livePropertyName, allowNegative, isEnabled)), field.ModelMember);
    /// <summary>
    /// This is the only row that also gives Record a tooltip. It passes null for the choices slot
    /// first so that the tooltip lands in the following parameter. The coercer, undo commit and
    /// validator are carried only in the arguments record.
    /// </summary>
    private void AddMultiDoubleRow(InspectorField field, IReadOnlyList<DesignerControlViewModel> controls, System.Func<DesignerControlViewModel, double> getter, System.Action<DesignerControlViewModel, double> setter, string? watermark = null, string? tooltip = null, System.Func<double, double>? valueCoercer = null, System.Action<double>? commitWithUndo = null, System.Func<double, string?>? validator = null) =>
        Record("AddMultiDoubleRow", field.Id, field.Label, new DesktopInspectorEditorBinding<MultiDoubleRowArguments>("AddMultiDoubleRow", new MultiDoubleRowArguments(field.Label, controls, getter, setter, watermark, tooltip, valueCoercer, commitWithUndo, validator)), field.ModelMember, null, tooltip);
    /// <summary>
    /// The optional commitWithUndo callback travels with the per-control getter and setter inside
    /// the arguments.
    /// </summary>
    private void AddMultiFontNameRow(InspectorField field, IReadOnlyList<DesignerControlViewModel> controls, System.Func<DesignerControlViewModel, string> getter, System.Action<DesignerControlViewModel, string> setter, System.Action<string>? commitWithUndo = null) =>
        Record("AddMultiFontNameRow", field.Id, field.Label, new DesktopInspectorEditorBinding<MultiFontNameRowArguments>("AddMultiFontNameRow", new MultiFontNameRowArguments(field.Label, controls, getter, setter, commitWithUndo)), field.ModelMember);
    /// <summary>
    /// When no view model is subscribed, the null-conditional operator passes null for the project
    /// rather than throwing here.
    /// </summary>
    private void OpenProjectBuiltInTextSettings() => _view.OpenProjectBuiltInTextSettings(_subscribedVm?.Project);
    /// <summary>
    /// The fixed string doubles as both the id and the label. The whole tab view model is handed to
    /// the row instead of a single value and setter.
    /// </summary>
    private void AddWindowBackgroundColourRow(ItemTabViewModel vm) =>
        Record("AddWindowBackgroundColourRow", "WindowBackgroundColourRow", "WindowBackgroundColourRow", new DesktopInspectorEditorBinding<WindowBackgroundColourRowArguments>("AddWindowBackgroundColourRow", new WindowBackgroundColourRowArguments(vm)));
    /// <summary>
    /// This is the single-control border colour row. The multi-selection counterpart below uses its
    /// own id and arguments type.
    /// </summary>
    private void AddShapeBorderColourRow(DesignerControlViewModel control) =>
        Record("AddShapeBorderColourRow", "ShapeBorderColourRow", "ShapeBorderColourRow", new DesktopInspectorEditorBinding<ShapeBorderColourRowArguments>("AddShapeBorderColourRow", new ShapeBorderColourRowArguments(control)));
    private void AddMultiShapeBorderColourRow(IReadOnlyList<DesignerControlViewModel> controls) =>
        Record("AddMultiShapeBorderColourRow", "MultiShapeBorderColourRow", "MultiShapeBorderColourRow", new DesktopInspectorEditorBinding<MultiShapeBorderColourRowArguments>("AddMultiShapeBorderColourRow", new MultiShapeBorderColourRowArguments(controls)));
    /// <summary>
    /// The row receives the whole control rather than a getter and setter, so reading and writing
    /// the selected time is left to the row's arguments.
    /// </summary>
    private void AddSingleTimePickerSelectedTimeRow(DesignerControlViewModel control) =>
        Record("AddSingleTimePickerSelectedTimeRow", "SingleTimePickerSelectedTimeRow", "SingleTimePickerSelectedTimeRow", new DesktopInspectorEditorBinding<SingleTimePickerSelectedTimeRowArguments>("AddSingleTimePickerSelectedTimeRow", new SingleTimePickerSelectedTimeRowArguments(control)));
    private void AddMultiTimePickerSelectedTimeRow(IReadOnlyList<DesignerControlViewModel> controls) =>
        Record("AddMultiTimePickerSelectedTimeRow", "MultiTimePickerSelectedTimeRow", "MultiTimePickerSelectedTimeRow", new DesktopInspectorEditorBinding<MultiTimePickerSelectedTimeRowArguments>("AddMultiTimePickerSelectedTimeRow", new MultiTimePickerSelectedTimeRowArguments(controls)));
    /// <summary>
    /// The caller's label serves as the row id as well. Only the stored copy is passed through
    /// InspectorPresentation.Label.
    /// </summary>
    private void AddMultiLabelMultilineRow(string label, IReadOnlyList<DesignerControlViewModel> controls) =>
        Record("AddMultiLabelMultilineRow", label, label, new DesktopInspectorEditorBinding<MultiLabelMultilineRowArguments>("AddMultiLabelMultilineRow", new MultiLabelMultilineRowArguments(InspectorPresentation.Label(label), controls)));
    private void AddMultiLocaleRow(IReadOnlyList<DesignerControlViewModel> controls) =>
        Record("AddMultiLocaleRow", "MultiLocaleRow", "MultiLocaleRow", new DesktopInspectorEditorBinding<MultiLocaleRowArguments>("AddMultiLocaleRow", new MultiLocaleRowArguments(controls)));
    /// <summary>
    /// This follows the same pattern as the multiline row above: the raw label is used as id and
    /// label, and the presented label goes into the arguments.
    /// </summary>
    private void AddMultiLabelTextColourRow(string label, IReadOnlyList<DesignerControlViewModel> controls) =>
        Record("AddMultiLabelTextColourRow", label, label, new DesktopInspectorEditorBinding<MultiLabelTextColourRowArguments>("AddMultiLabelTextColourRow", new MultiLabelTextColourRowArguments(InspectorPresentation.Label(label), controls)));
    private void AddMultiLockingWidget(IReadOnlyList<DesignerControlViewModel> controls) =>
        Record("AddMultiLockingWidget", "MultiLockingWidget", "MultiLockingWidget", new DesktopInspectorEditorBinding<MultiLockingWidgetArguments>("AddMultiLockingWidget", new MultiLockingWidgetArguments(controls)));
    private void AddRadioButtonGroupNameRow(IReadOnlyList<DesignerControlViewModel> controls) =>
        Record("AddRadioButtonGroupNameRow", "RadioButtonGroupNameRow", "RadioButtonGroupNameRow", new DesktopInspectorEditorBinding<RadioButtonGroupNameRowArguments>("AddRadioButtonGroupNameRow", new RadioButtonGroupNameRowArguments(controls)));
    /// <summary>
    /// The id, label and model member are fixed literals here rather than values read from an
    /// InspectorField, even though the id uses the "control." field-key form.
    /// </summary>
    private void AddMultiSplitterOrientationRow(IReadOnlyList<DesignerControlViewModel> controls) =>
        Record("AddMultiSplitterOrientationRow", "control.Orientation", "Orientation", new DesktopInspectorEditorBinding<MultiSplitterOrientationRowArguments>("AddMultiSplitterOrientationRow", new MultiSplitterOrientationRowArguments(controls)), "Orientation");
    private void AddMultiVerticalTextAlignmentRow(IReadOnlyList<DesignerControlViewModel> controls)
    {
        // The vertical alignment field is fetched by key, so its id, label, model member and
        // choices all come from that field definition.
        var verticalField = Field("control.VerticalTextAlignment");
        // The choices are copied into one array, and that same array instance is handed to both
        // the arguments record and Record.
        var choices = verticalField.Choices.ToArray();
        // This is the only Record call in this group that passes the choices argument.
        Record("AddMultiVerticalTextAlignmentRow", verticalField.Id, verticalField.Label, new DesktopInspectorEditorBinding<MultiVerticalTextAlignmentRowArguments>("AddMultiVerticalTextAlignmentRow", new MultiVerticalTextAlignmentRowArguments(verticalField.Label, controls, choices)), verticalField.ModelMember, choices);
    }
    /// <summary>
    /// The list editors below each take a single control and record under a fixed string used as
    /// both id and label.
    /// </summary>
    private void AddTabListEditor(DesignerControlViewModel control) =>
        Record("AddTabListEditor", "TabListEditor", "TabListEditor", new DesktopInspectorEditorBinding<TabListEditorArguments>("AddTabListEditor", new TabListEditorArguments(control)));
    private void AddRowListEditor(DesignerControlViewModel control) =>
        Record("AddRowListEditor", "RowListEditor", "RowListEditor", new DesktopInspectorEditorBinding<RowListEditorArguments>("AddRowListEditor", new RowListEditorArguments(control)));
    private void AddSegmentedButtonItemsEditor(DesignerControlViewModel c) =>
        Record("AddSegmentedButtonItemsEditor", "SegmentedButtonItemsEditor", "SegmentedButtonItemsEditor", new DesktopInspectorEditorBinding<SegmentedButtonItemsEditorArguments>("AddSegmentedButtonItemsEditor", new SegmentedButtonItemsEditorArguments(c)));
    /// <summary>
    /// livePropertyName acts as the id and as the model member. The integer value and setter are
    /// stored alongside the presented label.
    /// </summary>
    private void AddWindowSizeConstraintRow(string label, int value, string livePropertyName, System.Action<int> setter) =>
        Record("AddWindowSizeConstraintRow", livePropertyName, label, new DesktopInspectorEditorBinding<WindowSizeConstraintRowArguments>("AddWindowSizeConstraintRow", new WindowSizeConstraintRowArguments(InspectorPresentation.Label(label), value, livePropertyName, setter)), livePropertyName);
    /// <summary>
    /// The id is built from the role, so each ThemeColourRole yields its own id, such as
    /// "gauge-colour:" followed by the role's name. The label passes through unchanged, and no
    /// model member is given.
    /// </summary>
    private void AddGaugeColourRow(string label, IReadOnlyList<DesignerControlViewModel> controls, System.Func<DesignerControlViewModel, int?> get, System.Action<DesignerControlViewModel, int?> set, ThemeColourRole role) =>
        Record("AddGaugeColourRow", $"gauge-colour:{role}", label, new DesktopInspectorEditorBinding<GaugeColourRowArguments>("AddGaugeColourRow", new GaugeColourRowArguments(label, controls, get, set, role)));
    /// <summary>
    /// One flag picks both strings. true records "meter.thresholds" with the label "Thresholds",
    /// and false records "meter.segments" with the label "Segments". The flag is also stored in the
    /// arguments for the editor.
    /// </summary>
    private void AddMeterCollectionEditor(IReadOnlyList<DesignerControlViewModel> controls, bool thresholds) =>
        Record("AddMeterCollectionEditor", thresholds ? "meter.thresholds" : "meter.segments", thresholds ? "Thresholds" : "Segments", new DesktopInspectorEditorBinding<MeterCollectionEditorArguments>("AddMeterCollectionEditor", new MeterCollectionEditorArguments(controls, thresholds)));
    /// <summary>
    /// propertyName is used as both the id and the model member. The label goes to Record and the
    /// arguments as given, without InspectorPresentation.Label.
    /// </summary>
    private void AddRangeDoubleRow(string label, string propertyName, DesignerControlViewModel control, System.Func<DesignerControlViewModel, double> getter, System.Action<DesignerControlViewModel, double> setter) =>
        Record("AddRangeDoubleRow", propertyName, label, new DesktopInspectorEditorBinding<RangeDoubleRowArguments>("AddRangeDoubleRow", new RangeDoubleRowArguments(label, propertyName, control, getter, setter)), propertyName);
    /// <summary>
    /// This is the multi-selection form of the range row. It uses the same id and model member from
    /// propertyName, with per-control getter and setter.
    /// </summary>
    private void AddMultiRangeDoubleRow(string label, string propertyName, IReadOnlyList<DesignerControlViewModel> controls, System.Func<DesignerControlViewModel, double> getter, System.Action<DesignerControlViewModel, double> setter) =>
        Record("AddMultiRangeDoubleRow", propertyName, label, new DesktopInspectorEditorBinding<MultiRangeDoubleRowArguments>("AddMultiRangeDoubleRow", new MultiRangeDoubleRowArguments(label, propertyName, controls, getter, setter)), propertyName);
    /// <summary>
    /// The splitter control is the only input. The section records under a fixed string used as
    /// both id and label.
    /// </summary>
    private void AddSplitterManagedControlsSection(DesignerControlViewModel splitter)
        => Record("AddSplitterManagedControlsSection", "SplitterManagedControlsSection", "SplitterManagedControlsSection", new DesktopInspectorEditorBinding<SplitterManagedControlsSectionArguments>("AddSplitterManagedControlsSection", new SplitterManagedControlsSectionArguments(splitter)));
}

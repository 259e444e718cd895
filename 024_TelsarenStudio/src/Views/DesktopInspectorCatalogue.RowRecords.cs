/*
 * Turns inspector row requests into recorded catalogue entries rather than drawing editors
 * directly. Each row method packs its inputs into a typed arguments object, wraps it in a
 * DesktopInspectorEditorBinding named after the row kind, and passes it to Record with a row id, a
 * label and, where there is one, the model member, help text and choice list. Values are captured
 * when the row is recorded. Setters and getters are stored for later and run only when an editor
 * reads or commits. AddVideoPlayerRows and the Markdown helpers build on the simpler row methods,
 * and single-control Markdown edits go through _view.CommitInheritedAwareDesignerProperty.
 */
namespace Telsaren.Studio.Views;

using System.Linq;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;

// Catalogue helpers for ControlInspectorView.
internal sealed partial class DesktopInspectorCatalogue
{
    /// <summary>
    /// Adds a VideoPlayer section header, then rows that edit every control in the selection
    /// together. commitWithUndo is left null on every multi row here, so those bindings carry only
    /// the per-control getter and setter.
    /// </summary>
    internal void AddVideoPlayerRows(
        System.Collections.Generic.IReadOnlyList<DesignerControlViewModel> controls)
    {
        AddSectionHeader("VideoPlayer");
        // Builds the resource choice list from the first source that is available. That is the
        // GetProjectResourceNames delegate if it is set and returns a non-null list, otherwise the
        // relative paths of the project's resource files, otherwise nothing. Each control's
        // current name is added so that a value missing from the project still appears. An empty
        // entry is put first, and case-insensitive Distinct keeps the first spelling it meets.
        // Example: project ["b.mp4","A.mp4"] and a control holding "a.mp4" give "", "b.mp4",
        // "A.mp4", "a.mp4". The last of these is dropped as a duplicate of "A.mp4", and sorting
        // yields ["", "A.mp4", "b.mp4"].
        var videoResourceNames = (_subscribedVm?.GetProjectResourceNames?.Invoke()
            ?? _subscribedVm?.Project?.ResourceFiles.Select(file => file.RelativePath)
            ?? System.Array.Empty<string>())
            .Concat(controls.Select(c => c.VideoResourceName))
            .Prepend(string.Empty)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, System.StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The computed name array serves both as the editor's options and as the recorded choices
        // (see AddMultiComboRow).
        AddMultiComboRow(
            Field("control.VideoResourceName"),
            controls,
            c => c.VideoResourceName,
            videoResourceNames,
            (c, v) => c.VideoResourceName = v);
        // Each bool row reads the flag from every selected control through the getter and writes
        // it back through the per-control setter.
        AddMultiBoolRow(
            Field("control.VideoAutoPlay"),
            controls,
            c => c.VideoAutoPlay,
            (c, v) => c.VideoAutoPlay = v,
            commitWithUndo: null);
        AddMultiBoolRow(
            Field("control.VideoShowControls"),
            controls,
            c => c.VideoShowControls,
            (c, v) => c.VideoShowControls = v,
            commitWithUndo: null);
        AddMultiBoolRow(
            Field("control.VideoLoop"),
            controls,
            c => c.VideoLoop,
            (c, v) => c.VideoLoop = v,
            commitWithUndo: null);
        AddMultiBoolRow(
            Field("control.VideoMuted"),
            controls,
            c => c.VideoMuted,
            (c, v) => c.VideoMuted = v,
            commitWithUndo: null);
        // Volume edits pass through DesignerControlViewModel.NormaliseVideoVolume as the value
        // coercer, and no validator or watermark is set.
        AddMultiDoubleRow(
            Field("control.VideoVolume"),
            controls,
            c => c.VideoVolume,
            (c, v) => c.VideoVolume = v,
            commitWithUndo: null,
            watermark: null,
            valueCoercer: DesignerControlViewModel.NormaliseVideoVolume,
            validator: null);
        // The stretch options are a fixed list of four strings, and the chosen string is what the
        // setter assigns to each control.
        AddMultiComboRow(
            Field("control.VideoStretch"),
            controls,
            c => c.VideoStretch,
            new[] { "None", "Fill", "Uniform", "UniformToFill" },
            (c, v) => c.VideoStretch = v);
        // Records an action row rather than a property row. It passes the subscribed view model's
        // project, which is null when there is no subscribed view model, to
        // _view.OpenProjectBuiltInTextSettings.
        AddCommandRow(
            "VideoPlayerLocaliseControls",
            "Localise controls...",
            "Translate this project's VideoPlayer transport text in Project Settings.",
            () => _view.OpenProjectBuiltInTextSettings(_subscribedVm?.Project));
    }

    /// <summary>
    /// Wraps the single control in a one-element collection so that it shares AddDesignerColourRow
    /// with multi-selection. All sixteen rows use a 184-wide label column instead of the default
    /// 140, to fit the longer colour names.
    /// </summary>
    internal void AddMarkdownColourRows(DesignerControlViewModel control)
    {
        AddDesignerColourRow("BackgroundColour", [control], nameof(DesignerControlViewModel.BackgroundColour), labelColumnWidth: 184);
        AddDesignerColourRow("BorderColour", [control], nameof(DesignerControlViewModel.BorderColour), labelColumnWidth: 184);
        AddDesignerColourRow("TextColour", [control], nameof(DesignerControlViewModel.TextColour), labelColumnWidth: 184);
        AddDesignerColourRow("HeadingColour", [control], nameof(DesignerControlViewModel.HeadingColour), labelColumnWidth: 184);
        AddDesignerColourRow("LinkColour", [control], nameof(DesignerControlViewModel.LinkColour), labelColumnWidth: 184);
        AddDesignerColourRow("VisitedLinkColour", [control], nameof(DesignerControlViewModel.VisitedLinkColour), labelColumnWidth: 184);
        AddDesignerColourRow("StrongColour", [control], nameof(DesignerControlViewModel.StrongColour), labelColumnWidth: 184);
        AddDesignerColourRow("EmphasisColour", [control], nameof(DesignerControlViewModel.EmphasisColour), labelColumnWidth: 184);
        AddDesignerColourRow("InlineCodeTextColour", [control], nameof(DesignerControlViewModel.InlineCodeTextColour), labelColumnWidth: 184);
        AddDesignerColourRow("InlineCodeBackgroundColour", [control], nameof(DesignerControlViewModel.InlineCodeBackgroundColour), labelColumnWidth: 184);
        AddDesignerColourRow("CodeBlockBackgroundColour", [control], nameof(DesignerControlViewModel.CodeBlockBackgroundColour), labelColumnWidth: 184);
        AddDesignerColourRow("CodeBlockBorderColour", [control], nameof(DesignerControlViewModel.CodeBlockBorderColour), labelColumnWidth: 184);
        AddDesignerColourRow("BlockquoteBorderColour", [control], nameof(DesignerControlViewModel.BlockquoteBorderColour), labelColumnWidth: 184);
        AddDesignerColourRow("BlockquoteTextColour", [control], nameof(DesignerControlViewModel.BlockquoteTextColour), labelColumnWidth: 184);
        AddDesignerColourRow("RuleColour", [control], nameof(DesignerControlViewModel.RuleColour), labelColumnWidth: 184);
        AddDesignerColourRow("SelectionColour", [control], nameof(DesignerControlViewModel.SelectionColour), labelColumnWidth: 184);
    }

    /// <summary>
    /// Records the same sixteen colour rows in the same order as AddMarkdownColourRows, but across
    /// the whole selection. If a row is added or reordered in one method, the other needs the same
    /// change.
    /// </summary>
    internal void AddMultiMarkdownColourRows(System.Collections.Generic.IReadOnlyList<DesignerControlViewModel> controls)
    {
        AddDesignerColourRow("BackgroundColour", controls, nameof(DesignerControlViewModel.BackgroundColour), labelColumnWidth: 184);
        AddDesignerColourRow("BorderColour", controls, nameof(DesignerControlViewModel.BorderColour), labelColumnWidth: 184);
        AddDesignerColourRow("TextColour", controls, nameof(DesignerControlViewModel.TextColour), labelColumnWidth: 184);
        AddDesignerColourRow("HeadingColour", controls, nameof(DesignerControlViewModel.HeadingColour), labelColumnWidth: 184);
        AddDesignerColourRow("LinkColour", controls, nameof(DesignerControlViewModel.LinkColour), labelColumnWidth: 184);
        AddDesignerColourRow("VisitedLinkColour", controls, nameof(DesignerControlViewModel.VisitedLinkColour), labelColumnWidth: 184);
        AddDesignerColourRow("StrongColour", controls, nameof(DesignerControlViewModel.StrongColour), labelColumnWidth: 184);
        AddDesignerColourRow("EmphasisColour", controls, nameof(DesignerControlViewModel.EmphasisColour), labelColumnWidth: 184);
        AddDesignerColourRow("InlineCodeTextColour", controls, nameof(DesignerControlViewModel.InlineCodeTextColour), labelColumnWidth: 184);
        AddDesignerColourRow("InlineCodeBackgroundColour", controls, nameof(DesignerControlViewModel.InlineCodeBackgroundColour), labelColumnWidth: 184);
        AddDesignerColourRow("CodeBlockBackgroundColour", controls, nameof(DesignerControlViewModel.CodeBlockBackgroundColour), labelColumnWidth: 184);
        AddDesignerColourRow("CodeBlockBorderColour", controls, nameof(DesignerControlViewModel.CodeBlockBorderColour), labelColumnWidth: 184);
        AddDesignerColourRow("BlockquoteBorderColour", controls, nameof(DesignerControlViewModel.BlockquoteBorderColour), labelColumnWidth: 184);
        AddDesignerColourRow("BlockquoteTextColour", controls, nameof(DesignerControlViewModel.BlockquoteTextColour), labelColumnWidth: 184);
        AddDesignerColourRow("RuleColour", controls, nameof(DesignerControlViewModel.RuleColour), labelColumnWidth: 184);
        AddDesignerColourRow("SelectionColour", controls, nameof(DesignerControlViewModel.SelectionColour), labelColumnWidth: 184);
    }

    /// <summary>
    /// The bool value is a snapshot taken now. Later edits reach the model only through the setter,
    /// and the row id, label and member all come from the InspectorField.
    /// </summary>
    private void AddBoolRow(InspectorField field, bool value, System.Action<bool> setter)
    {
        Record(
            nameof(AddBoolRow),
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<BoolRowArguments>(
                nameof(AddBoolRow),
                new BoolRowArguments(field.Label, value, setter)),
            member: field.ModelMember);
    }

    /// <summary>
    /// Plain bounded integer row. The min and max bounds travel in the arguments, and
    /// livePropertyName is optional and forwarded unchanged.
    /// </summary>
    private void AddBoundedIntegerRow(
        InspectorField field,
        int value,
        int min,
        int max,
        System.Action<int> setter,
        string? livePropertyName = null)
    {
        Record(
            nameof(AddBoundedIntegerRow),
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<BoundedIntegerRowArguments>(
                nameof(AddBoundedIntegerRow),
                new BoundedIntegerRowArguments(field.Label, value, min, max, setter, livePropertyName)),
            member: field.ModelMember);
    }

    /// <summary>
    /// The overload with a watermark is recorded under the distinct kind
    /// "AddBoundedIntegerRow.Hint" and uses its own arguments type. That lets it be told apart from
    /// the plain overload, which has the same name.
    /// </summary>
    private void AddBoundedIntegerRow(
        InspectorField field,
        int value,
        string watermark,
        int min,
        int max,
        System.Action<int> setter,
        string? livePropertyName = null)
    {
        Record(
            nameof(AddBoundedIntegerRow) + ".Hint",
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<BoundedIntegerRowArgumentsHint>(
                nameof(AddBoundedIntegerRow) + ".Hint",
                new BoundedIntegerRowArgumentsHint(field.Label, value, watermark, min, max, setter, livePropertyName)),
            member: field.ModelMember);
    }

    /// <summary>
    /// Uses a fixed string as both id and label and records no model member. Everything the editor
    /// needs is the control itself.
    /// </summary>
    private void AddButtonBackgroundColourRow(DesignerControlViewModel control)
    {
        Record(
            nameof(AddButtonBackgroundColourRow),
            "ButtonBackgroundColourRow",
            "ButtonBackgroundColourRow",
            new DesktopInspectorEditorBinding<ButtonBackgroundColourRowArguments>(
                nameof(AddButtonBackgroundColourRow),
                new ButtonBackgroundColourRowArguments(control)));
    }

    /// <summary>
    /// Records under the kind "AddIntegerOverrideRow" rather than this method's own name, with a
    /// range of 0 to int.MaxValue.
    /// </summary>
    private void AddButtonCornerRadiusRow(System.Collections.Generic.IReadOnlyList<DesignerControlViewModel> controls)
    {
        var field = Field("control.ButtonCornerRadius");
        Record(
            "AddIntegerOverrideRow",
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<IntegerOverrideRowArguments>(
                "AddIntegerOverrideRow",
                new IntegerOverrideRowArguments(
                    label: field.Label,
                    modelMember: field.ModelMember,
                    min: 0,
                    max: int.MaxValue,
                    help: "Enter a whole number in logical pixels. Zero draws square corners.",
                    readDistinctValues: () => System.Linq.Enumerable
                        .Select(controls, control => control.ButtonCornerRadius)
                        .Distinct()
                        .ToArray(),
                    setter: radius =>
                    {
                        // Applies one radius to the whole selection in a single view-model call
                        // instead of setting each control. When no view model is subscribed,
                        // nothing happens.
                        _subscribedVm?.ChangeDesignerButtonCornerRadius(controls, radius);
                    })),
            member: field.ModelMember,
            help: "Enter a whole number in logical pixels. Zero draws square corners.");
    }

    /// <summary>
    /// The property string serves as both the row id and the label, so each dialog-role property
    /// gets its own row.
    /// </summary>
    private void AddButtonDialogRoleRow(
        System.Collections.Generic.IReadOnlyList<DesignerControlViewModel> controls,
        string property)
    {
        Record(
            nameof(AddButtonDialogRoleRow),
            property,
            property,
            new DesktopInspectorEditorBinding<ButtonDialogRoleRowArguments>(
                nameof(AddButtonDialogRoleRow),
                new ButtonDialogRoleRowArguments(controls, property)));
    }

    /// <summary>
    /// Fixed id and label with no model member, in the same way as the other single-control widget
    /// rows.
    /// </summary>
    private void AddButtonSymbolRow(DesignerControlViewModel c)
    {
        Record(
            nameof(AddButtonSymbolRow),
            "ButtonSymbolRow",
            "ButtonSymbolRow",
            new DesktopInspectorEditorBinding<ButtonSymbolRowArguments>(
                nameof(AddButtonSymbolRow),
                new ButtonSymbolRowArguments(c)));
    }

    /// <summary>
    /// Fixed id and label. The arguments hold only the control.
    /// </summary>
    private void AddButtonTextColourRow(DesignerControlViewModel control)
    {
        Record(
            nameof(AddButtonTextColourRow),
            "ButtonTextColourRow",
            "ButtonTextColourRow",
            new DesktopInspectorEditorBinding<ButtonTextColourRowArguments>(
                nameof(AddButtonTextColourRow),
                new ButtonTextColourRowArguments(control)));
    }

    /// <summary>
    /// The options array is passed twice: once to the editor and once to Record as the row's
    /// choices.
    /// </summary>
    private void AddComboRow(InspectorField field, string value, string[] options, System.Action<string> setter)
    {
        Record(
            nameof(AddComboRow),
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<ComboRowArguments>(
                nameof(AddComboRow),
                new ComboRowArguments(field.Label, value, options, setter)),
            member: field.ModelMember,
            choices: options);
    }

    /// <summary>
    /// Command rows have no model member. The action is stored and runs only when the row is
    /// invoked.
    /// </summary>
    private void AddCommandRow(string id, string label, string toolTip, System.Action action)
    {
        Record(
            nameof(AddCommandRow),
            id,
            label,
            new DesktopInspectorEditorBinding<CommandRowArguments>(
                nameof(AddCommandRow),
                new CommandRowArguments(label, toolTip, action)));
    }

    /// <summary>
    /// Takes the item tab view model instead of a designer control, with a fixed id and label.
    /// </summary>
    private void AddContainerBackgroundColourRow(ItemTabViewModel vm)
    {
        Record(
            nameof(AddContainerBackgroundColourRow),
            "ContainerBackgroundColourRow",
            "ContainerBackgroundColourRow",
            new DesktopInspectorEditorBinding<ContainerBackgroundColourRowArguments>(
                nameof(AddContainerBackgroundColourRow),
                new ContainerBackgroundColourRowArguments(vm)));
    }

    /// <summary>
    /// The resolved property's Name supplies both the id and the label.
    /// </summary>
    private void AddCustomInspectorBehaviourRow(
        DesignerControlViewModel control,
        ResolvedInspectorProperty property)
    {
        Record(
            nameof(AddCustomInspectorBehaviourRow),
            property.Name,
            property.Name,
            new DesktopInspectorEditorBinding<CustomInspectorBehaviourRowArguments>(
                nameof(AddCustomInspectorBehaviourRow),
                new CustomInspectorBehaviourRowArguments(control, property)));
    }

    /// <summary>
    /// The date is passed on as the given string, and no parsing or checking happens here.
    /// </summary>
    private void AddDateRow(InspectorField field, string isoDate, System.Action<string> setter)
    {
        Record(
            nameof(AddDateRow),
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<DateRowArguments>(
                nameof(AddDateRow),
                new DateRowArguments(field.Label, isoDate, setter)),
            member: field.ModelMember);
    }

    /// <summary>
    /// The property name is both the row id and the recorded member, while the visible label goes
    /// through InspectorPresentation.Label. The picker options default to view 0, palette 0,
    /// components hidden and exact RGBA hex tooltips.
    /// </summary>
    private void AddDesignerColourRow(
        string label,
        System.Collections.Generic.IReadOnlyList<DesignerControlViewModel> controls,
        string propertyName,
        int pickerSelectedView = 0,
        int pickerPalette = 0,
        bool pickerShowsComponents = false,
        ColourPaletteToolTipMode pickerToolTipMode = ColourPaletteToolTipMode.ExactRgbaHex,
        double labelColumnWidth = 140)
    {
        Record(
            nameof(AddDesignerColourRow),
            propertyName,
            label,
            new DesktopInspectorEditorBinding<DesignerColourRowArguments>(
                nameof(AddDesignerColourRow),
                new DesignerColourRowArguments(
                    InspectorPresentation.Label(label, false),
                    controls,
                    propertyName,
                    pickerSelectedView,
                    pickerPalette,
                    pickerShowsComponents,
                    pickerToolTipMode,
                    labelColumnWidth)),
            member: propertyName);
    }

    private void AddDesignerSuperRow(DesignerControlViewModel control)
    {
        Record(
            nameof(AddDesignerSuperRow),
            "DesignerSuperRow",
            "DesignerSuperRow",
            new DesktopInspectorEditorBinding<DesignerSuperRowArguments>(
                nameof(AddDesignerSuperRow),
                new DesignerSuperRowArguments(control)));
    }

    /// <summary>
    /// The tooltip doubles as the recorded help text. The coercer and validator are optional and
    /// are forwarded as given.
    /// </summary>
    private void AddDoubleRow(
        InspectorField field,
        double value,
        System.Action<double> setter,
        string? watermark = null,
        string? tooltip = null,
        System.Func<double, double>? valueCoercer = null,
        System.Func<double, string?>? validator = null)
    {
        Record(
            nameof(AddDoubleRow),
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<DoubleRowArguments>(
                nameof(AddDoubleRow),
                new DoubleRowArguments(
                    field.Label,
                    value,
                    setter,
                    watermark,
                    tooltip,
                    valueCoercer,
                    validator)),
            member: field.ModelMember,
            help: tooltip);
    }

    /// <summary>
    /// The mixed flag is forwarded so the editor can show that the selected values differ.
    /// </summary>
    private void AddFontNameRow(InspectorField field, string value, System.Action<string> setter, bool mixed = false)
    {
        Record(
            nameof(AddFontNameRow),
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<FontNameRowArguments>(
                nameof(AddFontNameRow),
                new FontNameRowArguments(field.Label, value, setter, mixed)),
            member: field.ModelMember);
    }

    /// <summary>
    /// Every hint row is recorded with the same id and label, "HintRow", and only the arguments
    /// carry the text.
    /// </summary>
    private void AddHintRow(string text)
    {
        Record(
            nameof(AddHintRow),
            "HintRow",
            "HintRow",
            new DesktopInspectorEditorBinding<HintRowArguments>(
                nameof(AddHintRow),
                new HintRowArguments(text)));
    }

    /// <summary>
    /// The row id is "control." followed by the property name, for example "control.Wrap", but the
    /// recorded member is the bare property name. The getter and setter are stored for the editor
    /// to call.
    /// </summary>
    private void AddInheritedAwareBoolRow(
        string label,
        DesignerControlViewModel control,
        string propertyName,
        System.Func<bool> getter,
        System.Action<bool> setter)
    {
        Record(
            nameof(AddInheritedAwareBoolRow),
            $"control.{propertyName}",
            label,
            new DesktopInspectorEditorBinding<InheritedAwareBoolRowArguments>(
                nameof(AddInheritedAwareBoolRow),
                new InheritedAwareBoolRowArguments(
                    InspectorPresentation.Label(label, false),
                    control,
                    propertyName,
                    getter,
                    setter)),
            member: propertyName);
    }

    /// <summary>
    /// Fixed id and label. The arguments hold only the control.
    /// </summary>
    private void AddLabelTextColourRow(DesignerControlViewModel control)
    {
        Record(
            nameof(AddLabelTextColourRow),
            "LabelTextColourRow",
            "LabelTextColourRow",
            new DesktopInspectorEditorBinding<LabelTextColourRowArguments>(
                nameof(AddLabelTextColourRow),
                new LabelTextColourRowArguments(control)));
    }

    /// <summary>
    /// Fixed id and label with no model member.
    /// </summary>
    private void AddListBoxColumnHeaderEditor(DesignerControlViewModel control)
    {
        Record(
            nameof(AddListBoxColumnHeaderEditor),
            "ListBoxColumnHeaderEditor",
            "ListBoxColumnHeaderEditor",
            new DesktopInspectorEditorBinding<ListBoxColumnHeaderEditorArguments>(
                nameof(AddListBoxColumnHeaderEditor),
                new ListBoxColumnHeaderEditorArguments(control)));
    }

    /// <summary>
    /// Locale value and mixed flag are forwarded unchanged, with the id, label and member taken
    /// from the field.
    /// </summary>
    private void AddLocaleRow(
        InspectorField field,
        string value,
        System.Action<string> setter,
        bool mixed = false)
    {
        Record(
            nameof(AddLocaleRow),
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<LocaleRowArguments>(
                nameof(AddLocaleRow),
                new LocaleRowArguments(field.Label, value, setter, mixed)),
            member: field.ModelMember);
    }

    /// <summary>
    /// Fixed id and label with no model member.
    /// </summary>
    private void AddLockingWidget(DesignerControlViewModel control)
    {
        Record(
            nameof(AddLockingWidget),
            "LockingWidget",
            "LockingWidget",
            new DesktopInspectorEditorBinding<LockingWidgetArguments>(
                nameof(AddLockingWidget),
                new LockingWidgetArguments(control)));
    }

    /// <summary>
    /// Reads the current value once for display. On commit, the new value goes to
    /// _view.CommitInheritedAwareDesignerProperty along with the member name, a getter that reads
    /// the control again at commit time, and a setter bound to this control.
    /// </summary>
    private void AddMarkdownBoolRow(
        DesignerControlViewModel control,
        InspectorField field,
        System.Func<DesignerControlViewModel, bool> getter,
        System.Action<DesignerControlViewModel, bool> setter)
    {
        AddBoolRow(field, getter(control), value =>
            _view.CommitInheritedAwareDesignerProperty(control, field.ModelMember, () => getter(control), next => setter(control, next), value));
    }

    /// <summary>
    /// Same commit routing as AddMarkdownBoolRow for double values. The optional coercer is
    /// forwarded, and the watermark, tooltip and validator are left at their defaults.
    /// </summary>
    private void AddMarkdownDoubleRow(
        DesignerControlViewModel control,
        InspectorField field,
        System.Func<DesignerControlViewModel, double> getter,
        System.Action<DesignerControlViewModel, double> setter,
        System.Func<double, double>? valueCoercer)
    {
        AddDoubleRow(
            field,
            getter(control),
            value => _view.CommitInheritedAwareDesignerProperty(
                control,
                field.ModelMember,
                () => getter(control),
                next => setter(control, next),
                value),
            valueCoercer: valueCoercer);
    }

    /// <summary>
    /// Same commit routing for integers. The minimum and maximum become the bounds of the plain
    /// AddBoundedIntegerRow overload, and no live property name is given.
    /// </summary>
    private void AddMarkdownIntegerRow(
        DesignerControlViewModel control,
        InspectorField field,
        System.Func<DesignerControlViewModel, int> getter,
        System.Action<DesignerControlViewModel, int> setter,
        int minimum,
        int maximum)
    {
        AddBoundedIntegerRow(
            field,
            getter(control),
            minimum,
            maximum,
            value => _view.CommitInheritedAwareDesignerProperty(
                control,
                field.ModelMember,
                () => getter(control),
                next => setter(control, next),
                value));
    }

    /// <summary>
    /// Same commit routing for strings. The multiline flag is forwarded to AddStringRow.
    /// </summary>
    private void AddMarkdownStringRow(
        DesignerControlViewModel control,
        InspectorField field,
        System.Func<DesignerControlViewModel, string> getter,
        System.Action<DesignerControlViewModel, string> setter,
        bool multiline = false)
    {
        AddStringRow(field, getter(control), value =>
            _view.CommitInheritedAwareDesignerProperty(control, field.ModelMember, () => getter(control), next => setter(control, next), value), multiline);
    }

    /// <summary>
    /// Stores the getter and setter rather than a single value, so the editor can read and write
    /// each control in the list. commitWithUndo is optional.
    /// </summary>
    private void AddMultiBoolRow(
        InspectorField field,
        System.Collections.Generic.IReadOnlyList<DesignerControlViewModel> controls,
        System.Func<DesignerControlViewModel, bool> getter,
        System.Action<DesignerControlViewModel, bool> setter,
        System.Action<bool>? commitWithUndo = null)
    {
        Record(
            nameof(AddMultiBoolRow),
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<MultiBoolRowArguments>(
                nameof(AddMultiBoolRow),
                new MultiBoolRowArguments(field.Label, controls, getter, setter, commitWithUndo)),
            member: field.ModelMember);
    }

    /// <summary>
    /// Multi-control integer row with the min and max bounds forwarded. The optional single-value
    /// watermark goes into the arguments unchanged.
    /// </summary>
    private void AddMultiBoundedIntegerRow(
        InspectorField field,
        System.Collections.Generic.IReadOnlyList<DesignerControlViewModel> controls,
        System.Func<DesignerControlViewModel, int> getter,
        System.Action<DesignerControlViewModel, int> setter,
        int min,
        int max,
        string? singleValueWatermark = null)
    {
        Record(
            nameof(AddMultiBoundedIntegerRow),
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<MultiBoundedIntegerRowArguments>(
                nameof(AddMultiBoundedIntegerRow),
                new MultiBoundedIntegerRowArguments(
                    field.Label,
                    controls,
                    getter,
                    setter,
                    min,
                    max,
                    singleValueWatermark)),
            member: field.ModelMember);
    }

    /// <summary>
    /// propertyName is optional in the signature but required in practice.
    /// </summary>
    private void AddMultiColourRow(
        string label,
        System.Collections.Generic.IReadOnlyList<DesignerControlViewModel> controls,
        int pickerSelectedView = 0,
        int pickerPalette = 0,
        bool pickerShowsComponents = false,
        ColourPaletteToolTipMode pickerToolTipMode = ColourPaletteToolTipMode.ExactRgbaHex,
        double labelColumnWidth = 140,
        string? propertyName = null)
    {
        // Throws InvalidOperationException before anything is recorded if no property name is
        // given. The name then becomes the row id, the member and part of the arguments.
        var modelMember = propertyName
            ?? throw new System.InvalidOperationException("Colour metadata requires an authored-member binding.");
        Record(
            nameof(AddMultiColourRow),
            modelMember,
            label,
            new DesktopInspectorEditorBinding<MultiColourRowArguments>(
                nameof(AddMultiColourRow),
                new MultiColourRowArguments(
                    InspectorPresentation.Label(label, false),
                    controls,
                    pickerSelectedView,
                    pickerPalette,
                    pickerShowsComponents,
                    pickerToolTipMode,
                    labelColumnWidth,
                    modelMember)),
            member: modelMember);
    }

    /// <summary>
    /// Like AddComboRow but for a selection. The getter and setter act per control, and the options
    /// are also recorded as the row's choices.
    /// </summary>
    private void AddMultiComboRow(
        InspectorField field,
        System.Collections.Generic.IReadOnlyList<DesignerControlViewModel> controls,
        System.Func<DesignerControlViewModel, string> getter,
        string[] options,
        System.Action<DesignerControlViewModel, string> setter)
    {
        Record(
            nameof(AddMultiComboRow),
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<MultiComboRowArguments>(
                nameof(AddMultiComboRow),
                new MultiComboRowArguments(field.Label, controls, getter, options, setter)),
            member: field.ModelMember,
            choices: options);
    }

    /// <summary>
    /// The date strings are read and written per control through the stored getter and setter, with
    /// no conversion here.
    /// </summary>
    private void AddMultiDateRow(
        InspectorField field,
        System.Collections.Generic.IReadOnlyList<DesignerControlViewModel> controls,
        System.Func<DesignerControlViewModel, string> getter,
        System.Action<DesignerControlViewModel, string> setter)
    {
        Record(
            nameof(AddMultiDateRow),
            field.Id,
            field.Label,
            new DesktopInspectorEditorBinding<MultiDateRowArguments>(
                nameof(AddMultiDateRow),
                new MultiDateRowArguments(field.Label, controls, getter, setter)),
            member: field.ModelMember);
    }
}

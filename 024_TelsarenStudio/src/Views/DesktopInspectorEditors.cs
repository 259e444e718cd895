/*
 * Maps string editor ids to typed render callbacks for the control inspector. The static
 * constructor fills one shared dictionary once, pairing each id with the argument type it expects.
 * Validate checks a binding against that table: the id must be registered, the argument type must
 * match, and integer bounds must not be inverted. Render looks the id up again, recovers the typed
 * callback and runs it against the supplied view. The dictionary is written only by the private
 * Register, which is called only from the static constructor, so after type initialisation the
 * table is only read.
 */
#pragma warning disable TelsarenAccess

using System.Linq;

namespace Telsaren.Studio.Views;

/// <summary>
/// Registry of the desktop inspector editors. The registry is keyed by the exact editor id
/// and records the argument type each editor declares.
/// <para>
/// Editor callbacks run against the <see cref="ControlInspectorView"/> passed to
/// <see cref="Render{T}"/>. The registry itself contains no event subscriptions, owns no
/// async work, and retains no control, window, or shell reference.
/// </para>
/// </summary>
internal static class DesktopInspectorEditors
{
    /// <summary>
    /// Arguments holds the typeof(T) captured at registration. Render holds the
    /// Action&lt;ControlInspectorView, T&gt; widened to Delegate, so callbacks with different T can
    /// share one dictionary. Render&lt;T&gt; recovers the typed form with a pattern match.
    /// </summary>
    private sealed record Registration(Type Arguments, Delegate Render);

    /// <summary>
    /// Ordinal comparison makes ids case- and culture-sensitive, so "header" and "Header" would be
    /// two different editors.
    /// </summary>
    private static readonly Dictionary<string, Registration> Editors =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Builds a new HashSet on every access, so callers get a snapshot they cannot use to change
    /// Editors. Each read costs a copy of all keys.
    /// </summary>
    internal static IReadOnlySet<string> Ids => Editors.Keys.ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Runs once before the class is first used. If Register throws on a duplicate id here, type
    /// initialisation fails and every later use of the class raises TypeInitializationException
    /// rather than the original InvalidOperationException.
    /// </summary>
    static DesktopInspectorEditors()
    {
        // Most ids are the name of the ControlInspectorView method they call. The @get and @set
        // forms are verbatim identifiers because get and set are contextual keywords.
        Register<GaugeColourRowArguments>("AddGaugeColourRow", static (view, args) =>
            view.AddGaugeColourRow(args.label, args.controls, args.@get, args.@set, args.role));
        Register<MeterCollectionEditorArguments>("AddMeterCollectionEditor", static (view, args) =>
            view.AddMeterCollectionEditor(args.controls, args.thresholds));
        Register<RangeDoubleRowArguments>("AddRangeDoubleRow", static (view, args) =>
            view.AddRangeDoubleRow(args.label, args.propertyName, args.control, args.getter, args.setter));
        Register<MultiRangeDoubleRowArguments>("AddMultiRangeDoubleRow", static (view, args) =>
            view.AddMultiRangeDoubleRow(args.label, args.propertyName, args.controls, args.getter, args.setter));

        // This id is lower-case and its argument type is plain string, not a record, so a matching
        // binding must declare typeof(string).
        Register<string>("header", static (view, text) => view.AddHeader(text));
        Register<BoolRowArguments>("AddBoolRow", static (view, args) =>
            view.AddBoolRow(args.label, args.value, args.setter));
        Register<BoundedIntegerRowArguments>("AddBoundedIntegerRow", static (view, args) =>
            view.AddBoundedIntegerRow(
                args.label, args.value, args.min, args.max, args.setter, args.livePropertyName));
        // The ".Hint" suffix gives a second id for the AddBoundedIntegerRow overload that also
        // takes a watermark. Dictionary keys must be unique, so two overloads cannot share one id.
        Register<BoundedIntegerRowArgumentsHint>("AddBoundedIntegerRow.Hint", static (view, args) =>
            view.AddBoundedIntegerRow(
                args.label, args.value, args.watermark, args.min, args.max,
                args.setter, args.livePropertyName));
        // The whole record is passed through rather than being unpacked into separate arguments.
        Register<IntegerOverrideRowArguments>("AddIntegerOverrideRow", static (view, args) =>
            view.AddIntegerOverrideRow(args));
        Register<ButtonBackgroundColourRowArguments>(
            "AddButtonBackgroundColourRow",
            static (view, args) => view.AddButtonBackgroundColourRow(args.control));
        Register<ButtonDialogRoleRowArguments>("AddButtonDialogRoleRow", static (view, args) =>
            view.AddButtonDialogRoleRow(args.controls, args.property));
        Register<ButtonSymbolRowArguments>(
            "AddButtonSymbolRow",
            static (view, args) => view.AddButtonSymbolRow(args.c));
        Register<ButtonTextColourRowArguments>(
            "AddButtonTextColourRow",
            static (view, args) => view.AddButtonTextColourRow(args.control));
        Register<ComboRowArguments>("AddComboRow", static (view, args) =>
            view.AddComboRow(args.label, args.value, args.options, args.setter));
        Register<CommandRowArguments>("AddCommandRow", static (view, args) =>
            view.AddCommandRow(args.label, args.toolTip, args.action));
        Register<ContainerBackgroundColourRowArguments>("AddContainerBackgroundColourRow",
            static (view, args) => view.AddContainerBackgroundColourRow(args.vm));
        Register<CustomInspectorBehaviourRowArguments>(
            "AddCustomInspectorBehaviourRow",
            static (view, args) => view.AddCustomInspectorBehaviourRow(args.control, args.property));
        Register<DateRowArguments>("AddDateRow", static (view, args) =>
            view.AddDateRow(args.label, args.isoDate, args.setter));
        Register<DesignerColourRowArguments>("AddDesignerColourRow", static (view, args) =>
            view.AddDesignerColourRow(
                args.label, args.controls, args.propertyName,
                args.pickerSelectedView, args.pickerPalette,
                args.pickerShowsComponents, args.pickerToolTipMode,
                args.labelColumnWidth));
        Register<DesignerSuperRowArguments>(
            "AddDesignerSuperRow",
            static (view, args) => view.AddDesignerSuperRow(args.control));
        // The optional watermark, tooltip, coercer and validator members are forwarded as they
        // are. The registry does not inspect them.
        Register<DoubleRowArguments>("AddDoubleRow", static (view, args) =>
            view.AddDoubleRow(
                args.label, args.value, args.setter, args.watermark,
                args.tooltip, args.valueCoercer, args.validator));
        Register<FontNameRowArguments>("AddFontNameRow", static (view, args) =>
            view.AddFontNameRow(args.label, args.value, args.setter, args.mixed));
        Register<HintRowArguments>(
            "AddHintRow",
            static (view, args) => view.AddHintRow(args.text));
        Register<InheritedAwareBoolRowArguments>(
            "AddInheritedAwareBoolRow",
            static (view, args) => view.AddInheritedAwareBoolRow(
                args.label, args.control, args.propertyName, args.getter, args.setter));
        Register<LabelTextColourRowArguments>(
            "AddLabelTextColourRow",
            static (view, args) => view.AddLabelTextColourRow(args.control));
        Register<ListBoxColumnHeaderEditorArguments>(
            "AddListBoxColumnHeaderEditor",
            static (view, args) => view.AddListBoxColumnHeaderEditor(args.control));
        Register<LocaleRowArguments>("AddLocaleRow", static (view, args) =>
            view.AddLocaleRow(args.label, args.value, args.setter, args.mixed));
        Register<LockingWidgetArguments>(
            "AddLockingWidget",
            static (view, args) => view.AddLockingWidget(args.control));
        // commitWithUndo is forwarded unchanged. How a multi-control edit is committed is decided
        // by the view method, not here.
        Register<MultiBoolRowArguments>("AddMultiBoolRow", static (view, args) =>
            view.AddMultiBoolRow(args.label, args.controls, args.getter, args.setter, args.commitWithUndo));
        Register<MultiBoundedIntegerRowArguments>("AddMultiBoundedIntegerRow", static (view, args) =>
            view.AddMultiBoundedIntegerRow(
                args.label, args.controls, args.getter, args.setter,
                args.min, args.max, args.singleValueWatermark));
        Register<MultiColourRowArguments>("AddMultiColourRow", static (view, args) =>
            view.AddMultiColourRow(
                args.label, args.controls,
                args.pickerSelectedView, args.pickerPalette,
                args.pickerShowsComponents, args.pickerToolTipMode,
                args.labelColumnWidth, args.propertyName));
        Register<MultiComboRowArguments>("AddMultiComboRow", static (view, args) =>
            view.AddMultiComboRow(args.label, args.controls, args.getter, args.options, args.setter));
        Register<MultiDateRowArguments>("AddMultiDateRow", static (view, args) =>
            view.AddMultiDateRow(args.label, args.controls, args.getter, args.setter));
        Register<MultiDoubleRowArguments>("AddMultiDoubleRow", static (view, args) =>
            view.AddMultiDoubleRow(
                args.label, args.controls, args.getter, args.setter,
                args.watermark, args.tooltip, args.valueCoercer, args.commitWithUndo, args.validator));
        Register<MultiFontNameRowArguments>("AddMultiFontNameRow", static (view, args) =>
            view.AddMultiFontNameRow(
                args.label, args.controls, args.getter, args.setter, args.commitWithUndo));
        Register<MultiLabelMultilineRowArguments>(
            "AddMultiLabelMultilineRow",
            static (view, args) => view.AddMultiLabelMultilineRow(args.label, args.controls));
        Register<MultiLabelTextColourRowArguments>("AddMultiLabelTextColourRow",
            static (view, args) => view.AddMultiLabelTextColourRow(args.label, args.controls));
        Register<MultiVerticalTextAlignmentRowArguments>("AddMultiVerticalTextAlignmentRow",
            static (view, args) => view.AddMultiVerticalTextAlignmentRow(
                args.label, args.controls, args.choices));
        Register<MultiLocaleRowArguments>(
            "AddMultiLocaleRow",
            static (view, args) => view.AddMultiLocaleRow(args.controls));
        Register<MultiLockingWidgetArguments>(
            "AddMultiLockingWidget",
            static (view, args) => view.AddMultiLockingWidget(args.controls));
        Register<MultiNumericRowArguments>("AddMultiNumericRow", static (view, args) =>
            view.AddMultiNumericRow(
                args.label, args.controls, args.getter, args.setter,
                args.livePropertyName, args.allowNegative, args.isEnabled));
        Register<MultiShapeBorderColourRowArguments>(
            "AddMultiShapeBorderColourRow",
            static (view, args) => view.AddMultiShapeBorderColourRow(args.controls));
        Register<MultiSplitterOrientationRowArguments>(
            "AddMultiSplitterOrientationRow",
            static (view, args) => view.AddMultiSplitterOrientationRow(args.controls));
        Register<MultiStringRowArguments>("AddMultiStringRow", static (view, args) =>
            view.AddMultiStringRow(
                args.label, args.controls, args.getter, args.setter,
                args.multiline, args.maximumLength, args.validator));
        Register<MultiTimePickerSelectedTimeRowArguments>("AddMultiTimePickerSelectedTimeRow",
            static (view, args) => view.AddMultiTimePickerSelectedTimeRow(args.controls));
        // valueReader is forwarded as well as the setter. It is the only single-value row here
        // that passes a reader delegate.
        Register<NumericRowArguments>("AddNumericRow", static (view, args) =>
            view.AddNumericRow(
                args.label, args.value, args.setter, args.livePropertyName,
                args.allowNegative, args.isEnabled, args.valueReader));
        Register<RadioButtonGroupNameRowArguments>("AddRadioButtonGroupNameRow",
            static (view, args) => view.AddRadioButtonGroupNameRow(args.controls));
        Register<ReadOnlyRowArguments>(
            "AddReadOnlyRow",
            static (view, args) => view.AddReadOnlyRow(args.label, args.value));
        Register<RowListEditorArguments>(
            "AddRowListEditor",
            static (view, args) => view.AddRowListEditor(args.control));
        Register<SegmentedButtonItemsEditorArguments>("AddSegmentedButtonItemsEditor",
            static (view, args) => view.AddSegmentedButtonItemsEditor(args.c));
        Register<ShapeBorderColourRowArguments>(
            "AddShapeBorderColourRow",
            static (view, args) => view.AddShapeBorderColourRow(args.control));
        Register<SingleTimePickerSelectedTimeRowArguments>("AddSingleTimePickerSelectedTimeRow",
            static (view, args) => view.AddSingleTimePickerSelectedTimeRow(args.control));
        Register<SplitterManagedControlsSectionArguments>("AddSplitterManagedControlsSection",
            static (view, args) => view.AddSplitterManagedControlsSection(args.splitter));
        Register<StringRowArguments>("AddStringRow", static (view, args) =>
            view.AddStringRow(
                args.label, args.value, args.setter, args.multiline,
                args.livePropertyName, args.maximumLength, args.validator));
        Register<TabListEditorArguments>(
            "AddTabListEditor",
            static (view, args) => view.AddTabListEditor(args.control));
        Register<WindowBackgroundColourRowArguments>("AddWindowBackgroundColourRow",
            static (view, args) => view.AddWindowBackgroundColourRow(args.vm));
        // Registration order has no effect on lookup, since entries are found by key. Adding an
        // editor only needs an id that has not been used yet.
        Register<WindowSizeConstraintRowArguments>(
            "AddWindowSizeConstraintRow",
            static (view, args) => view.AddWindowSizeConstraintRow(
                args.label, args.value, args.livePropertyName, args.setter));
    }

    /// <summary>
    /// TryAdd returns false when the id already exists, so the first registration stays in place
    /// and the duplicate is rejected with an exception. The stored type is exactly typeof(T), which
    /// Validate later compares with !=.
    /// </summary>
    private static void Register<T>(
        string id,
        Action<ControlInspectorView, T> render)
    {
        // Without TryAdd, a dictionary indexer would silently overwrite an earlier editor with the
        // same id.
        if (!Editors.TryAdd(id, new Registration(typeof(T), render)))
            throw new InvalidOperationException($"Duplicate inspector editor '{id}'.");
    }

    /// <summary>
    /// Runs three checks in order and throws at the first that fails: unknown id, wrong argument
    /// type, then inverted bounds. For example, a binding with EditorId "AddBoolRow" and
    /// ArgumentType typeof(string) fails the second check with "requires 'BoolRowArguments',
    /// received 'String'".
    /// </summary>
    internal static void Validate(IDesktopInspectorEditorBinding binding)
    {
        if (!Editors.TryGetValue(binding.EditorId, out var registration))
        {
            throw new InvalidOperationException(
                $"Unregistered inspector editor '{binding.EditorId}'.");
        }

        // The comparison is exact, so a derived or interface type does not match the registered
        // record type. The message uses Type.Name, which omits the namespace.
        if (registration.Arguments != binding.ArgumentType)
        {
            throw new InvalidOperationException(
                $"Inspector editor '{binding.EditorId}' requires '{registration.Arguments.Name}', " +
                $"received '{binding.ArgumentType.Name}'.");
        }

        // The bounds check covers only bindings that are DesktopInspectorEditorBinding<T> for one
        // of the four integer-range records. Any other binding, including other implementations of
        // the interface carrying those records, falls to the default arm and yields false.
        var inverted = binding switch
        {
            DesktopInspectorEditorBinding<BoundedIntegerRowArguments> bounded =>
                bounded.Arguments.min > bounded.Arguments.max,
            DesktopInspectorEditorBinding<BoundedIntegerRowArgumentsHint> bounded =>
                bounded.Arguments.min > bounded.Arguments.max,
            DesktopInspectorEditorBinding<IntegerOverrideRowArguments> bounded =>
                bounded.Arguments.min > bounded.Arguments.max,
            DesktopInspectorEditorBinding<MultiBoundedIntegerRowArguments> bounded =>
                bounded.Arguments.min > bounded.Arguments.max,
            _ => false
        };
        if (inverted)
        {
            throw new InvalidOperationException(
                $"Inspector editor '{binding.EditorId}' has invalid bounds: minimum exceeds maximum.");
        }
    }

    /// <summary>
    /// The stored delegate must be usable as Action&lt;ControlInspectorView, T&gt;. Calling with an
    /// unrelated T therefore throws instead of passing wrongly typed arguments to the view. An
    /// unknown id and a type mismatch produce the same message.
    /// </summary>
    internal static void Render<T>(
        string id,
        ControlInspectorView view,
        T arguments)
    {
        // The || short-circuits, so the pattern match runs only after a registration has been
        // found. The match also binds the typed callback used below.
        if (!Editors.TryGetValue(id, out var registration) ||
            registration.Render is not Action<ControlInspectorView, T> render)
        {
            throw new InvalidOperationException(
                $"Inspector editor '{id}' has an incompatible binding for '{typeof(T).Name}'.");
        }

        // The callback runs synchronously on the caller's thread. Any exception thrown by the view
        // method reaches the caller unchanged.
        render(view, arguments);
    }
}

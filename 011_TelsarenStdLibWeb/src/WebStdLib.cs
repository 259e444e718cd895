/*
 * Builds the server-side VM surface for Web controls. Register first prepares the session, then
 * defines enum selector classes, then creates one runtime class per control descriptor with its
 * events, extra fields, property accessors and constructor, and finally adds hand-written native
 * methods for Canvas, Control, choice lists, tabs, group boxes and page panels. Every native
 * callback closes over the one WebRuntimeSession passed to Register, reads and writes that
 * session's per-instance WebControlState, and queues property patches or control events through
 * it. Property setters turn a VM value into a WebPropertyValue with FromVmValue, send it through a
 * type-specific normaliser, and patch only members whose content changed; getters go the other way
 * through ToVmValue.
 */
using System.Runtime;

using System.Globalization;
using System.Text;

using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.VM;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.PDFViewer;
using Telsaren.StdLib.Web.ComboBox;
using Telsaren.StdLib.Web.TagField;
using Telsaren.StdLib.Web.ListBox;
using Telsaren.StdLib.Web.Chart;
using Telsaren.StdLib.Web.TreeView;
using Telsaren.StdLib.Web.NavigationBar;
using Telsaren.StdLib.Web.MarkdownViewer;

namespace Telsaren.StdLib.Web;

/// <summary>Registers Telsaren Web's compiler-visible intrinsic catalogue.</summary>
public static class WebStdLib
{
    /// <summary>Registers every WebStdLib intrinsic in the supplied VM.</summary>
    public static void Register(VM.VM vm, WebRuntimeSession session)
    {
        // The session is captured by every callback registered below, so a null is rejected before
        // anything is registered.
        System.ArgumentNullException.ThrowIfNull(vm);
        System.ArgumentNullException.ThrowIfNull(session);
        session.InitialiseKeyboard();
        // Each enum member's value is its position in the list, so list order is part of the
        // runtime contract: for ButtonStyle, Primary is 0, Secondary 1 and Destructive 2.
        RegisterEnum(vm, "NavigationBarCollapseMode", WebNavigationBarApi.CollapseModes);
        RegisterEnum(vm, "ButtonStyle", ["Primary", "Secondary", "Destructive"]);
        // TextAlignment gives each value two spellings so horizontal and vertical wording both
        // work: Left and Top are 0, Centre and Middle 1, Right and Bottom 2.
        RegisterAliasedEnum(vm, "TextAlignment", [("Left", 0), ("Centre", 1), ("Right", 2), ("Top", 0), ("Middle", 1), ("Bottom", 2)]);
        RegisterEnum(vm, "LineDash", ["Solid", "Dashed", "Dotted", "DashDot"]);
        RegisterEnum(vm, "Orientation", ["Horizontal", "Vertical"]);
        RegisterEnum(vm, "ImageStretch", ["None", "Fill", "Uniform", "UniformToFill"]);
        RegisterEnum(vm, "SelectionMode", ["Single", "Multiple"]);
        RegisterEnum(vm, "MouseCursor", ["Default", "Arrow", "IBeam", "Hand", "Crosshair", "SizeNS", "SizeWE", "SizeAll", "Wait", "No", "None"]);
        RegisterEnum(vm, "MouseButton", ["Left", "Right", "Middle"]);
        RegisterEnum(vm, "ChartType", ["Bar", "HorizontalBar", "Line", "Pie", "Doughnut", "Scatter", "StackedBar", "StackedHorizontalBar"]);
        RegisterEnum(vm, "PDFZoomMode", WebPdfViewerProtocol.ZoomModeNames);
        RegisterEnum(vm, "PDFViewerError", WebPdfViewerProtocol.ErrorNames);
        RegisterEnum(vm, "SymbolPosition", ["Leading", "Trailing", "Above", "Below"]);
        // SystemSymbol members follow the order of SystemSymbolRegistry.All, so a symbol's ordinal
        // is its index in that registry.
        RegisterEnum(vm, "SystemSymbol", new List<string>(SystemSymbolRegistry.All.Select(definition => definition.Name)));
        // Classes are created in descriptor order, and a descriptor's base must already be
        // registered for GetRuntimeClass to find it; a descriptor listed before its base makes
        // registration throw InvalidOperationException.
        foreach (var descriptor in WebControlDescriptors.All)
        {
            var runtimeClass = new TelsarenClass(descriptor.TypeName)
            {
                IsAbstract = descriptor.IsAbstract,
            };
            // Object is the implicit root, so only a non-Object base needs an explicit InheritFrom
            // link.
            if (!descriptor.BaseTypeName.Equals("Object", StringComparison.Ordinal))
            {
                runtimeClass.InheritFrom(GetRuntimeClass(vm, descriptor.BaseTypeName));
            }
            foreach (var eventDescriptor in descriptor.DeclaredEvents)
            {
                runtimeClass.DeclareEvent(eventDescriptor.Name);
            }
            // SegmentedButton and NavigationBar get extra $-prefixed fields that start as Nothing.
            if (descriptor.TypeName == "SegmentedButton")
            {
                runtimeClass.AddDeclaredField("$segmentedTags", VM.Value.NothingValue);
                runtimeClass.AddDeclaredField("$segmentedIcons", VM.Value.NothingValue);
            }
            if (descriptor.TypeName == "NavigationBar")
            {
                runtimeClass.AddDeclaredField("$navigationChildren", VM.Value.NothingValue);
            }
            // The class is registered before its properties and constructor are registered against
            // the same type name.
            vm.RegisterBuiltInClass(runtimeClass);
            // Only language-visible, non-Object-valued properties get native accessors; ToVmValue
            // and FromVmValue have no Object conversion.
            foreach (var property in descriptor.DeclaredProperties.Where(property => property.IsLanguageVisible && property.ValueKind != WebControlValueKind.Object))
            {
                RegisterProperty(vm, session, descriptor.TypeName, property);
            }
            // Abstract descriptors and ContainerControl get no native constructor, so
            // InitialiseControl is not run for them through this path.
            if (descriptor is { IsAbstract: false, TypeName: not "ContainerControl" })
            {
                RegisterConstructor(vm, session, descriptor.TypeName);
            }
        }
        session.InitialiseCanvasGraphicsRecorder();
        // For native methods the receiver is args[0] and the declared arity counts only the
        // remaining arguments, so this zero-argument Refresh reads just the receiver.
        vm.RegisterNativeMethod("Canvas", "Refresh", 0, (vm, args) =>
        {
            session.EnqueueCanvasRefresh(args[0].AsObject);
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod("Canvas", "Refresh", 4, (vm, args) =>
        {
            // The region is checked like the client Canvas's; the whole Canvas is repainted.
            RequireFiniteDouble(args[1], "x");
            RequireFiniteDouble(args[2], "y");
            // x and y are validated first, so a non-finite x is reported before a bad size; both
            // sizes must be finite and greater than zero, so a width of 0 fails while 0.5 passes.
            if (RequireFiniteDouble(args[3], "width") <= 0 || RequireFiniteDouble(args[4], "height") <= 0)
            {
                throw new RuntimeError("Canvas.Refresh width and height must be positive.", SourceLocation.None, ErrorCategory.InvalidArgument);
            }
            // After validation the same whole-canvas refresh is queued as in the zero-argument
            // form.
            session.EnqueueCanvasRefresh(args[0].AsObject);
            return VM.Value.NothingValue;
        });
        // Backdrop reads and writes go straight to the session's canvas state, with the VM value
        // handed over as received.
        vm.RegisterNativeProperty("Canvas", "Backdrop", (vm, args) => session.GetCanvasBackdrop(args[0].AsObject));
        vm.RegisterNativePropertySetter("Canvas", "Backdrop", (vm, args) =>
        {
            session.SetCanvasBackdrop(args[0].AsObject, args[1]);
            return VM.Value.NothingValue;
        });
        vm.RegisterNativePropertySetter("Canvas", "BackdropAssetName", (vm, args) =>
        {
            // Anything other than a String raises TypeMismatch from inside the argument
            // expression, before the session is called.
            session.SetCanvasBackdropAssetName(args[0].AsObject, args[1].IsString ? args[1].AsString
                : throw new RuntimeError("Canvas.BackdropAssetName requires a String.", SourceLocation.None, ErrorCategory.TypeMismatch));
            return VM.Value.NothingValue;
        });
        // Each foreach iteration has its own name variable, so every getter lambda asks
        // GetCanvasMetric for the metric it was registered under.
        foreach (string name in new[] { "Width", "Height", "ScaleFactor" })
        {
            vm.RegisterNativeProperty("Canvas", name, (vm, args) => VM.Value.Dbl(session.GetCanvasMetric(args[0].AsObject, name)));
        }
        // Width and Height have both a metric getter above and a layout-override setter here; the
        // setters accept only finite Doubles.
        foreach (string name in new[] { "Left", "Top", "Width", "Height" })
        {
            vm.RegisterNativePropertySetter("Canvas", name, (vm, args) =>
            {
                session.SetCanvasLayoutOverride(args[0].AsObject, name, RequireFiniteDouble(args[1], name));
                return VM.Value.NothingValue;
            });
        }
        vm.RegisterNativeMethod("Canvas", "ToPicture", 0, (vm, args) => session.CanvasToPicture(args[0].AsObject));
        vm.RegisterNativeMethod("Control", "SetFocus", 0, (vm, args) =>
        {
            session.RequestControlFocus(args[0].AsObject);
            return VM.Value.NothingValue;
        });
        // A control with no stored Tag reads as the empty string rather than Nothing.
        vm.RegisterNativeProperty("Control", "Tag", (vm, args) => args[0].AsObject.LookupField("Tag") ?? VM.Value.Str(""));
        vm.RegisterNativePropertySetter("Control", "Tag", (vm, args) =>
        {
            // The length limit comes from WebRuntimeSession.MaximumControlTagLength; a non-String
            // or an over-long String is rejected before the instance is touched.
            if (!args[1].IsString || args[1].AsString.Length > WebRuntimeSession.MaximumControlTagLength)
            {
                throw new RuntimeError("Control.Tag requires a String of at most 256 characters.", SourceLocation.None, ErrorCategory.TypeMismatch);
            }
            var instance = args[0].AsObject;
            // When the instance has a Boolean $initialising field that is false, the call returns
            // without storing the Tag; with no such field, or any other value, the Tag is stored.
            if (instance.LookupField("$initialising") is { IsBool: true, AsBool: false })
            {
                return VM.Value.NothingValue;
            }
            instance.SetField("Tag", args[1]);
            return VM.Value.NothingValue;
        });
        // Parent links are held by the session; a control without one yields Nothing.
        vm.RegisterNativeProperty("Control", "Parent", (vm, args) => session.GetParent(args[0].AsObject) is { } parent ? VM.Value.Obj(parent) : VM.Value.NothingValue);
        vm.RegisterNativeMethod("Control", "Refresh", 0, (vm, args) =>
        {
            session.RequestControlRefresh(args[0].AsObject);
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod("SearchField", "Clear", 0, (vm, args) =>
        {
            session.RequestSearchFieldClear(args[0].AsObject);
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod("FileUploader", "Cancel", 0, (vm, args) =>
        {
            session.CancelUploadsForControl(args[0].AsObject);
            return VM.Value.NothingValue;
        });
        // RadioButtonGroup and PopupMenu share the same row-list methods; PopupMenu then gains
        // per-row enabled flags.
        RegisterChoiceControl(vm, session, "RadioButtonGroup");
        // The remaining control families register their own native members against the same
        // session.
        WebSegmentedButton.Register(vm, session);
        WebRadialGauge.Register(vm, session);
        WebMeterBar.Register(vm, session);
        RegisterChoiceControl(vm, session, "PopupMenu");
        RegisterPopupMenuRowEnabled(vm, session);
        WebComboBoxMethods.Register(vm, session);
        WebTagFieldMethods.Register(vm, session);
        WebListBoxMethods.Register(vm, session);
        WebChartMethods.Register(vm, session);
        WebTreeViewMethods.Register(vm, session);
        WebNavigationBarMethods.Register(vm, session);
        WebPdfViewerMethods.Register(vm, session);
        WebMarkdownViewerMethods.Register(vm, session);
        RegisterTabPanel(vm, session);
        // GroupBox, ContainerControl and PagePanel retain independent composition seams.
        RegisterChildInspection(vm, session, "GroupBox");
        RegisterChildInspection(vm, session, "ContainerControl");
        RegisterGroupBox(vm, session);
        RegisterPagePanel(vm, session);
    }

    /// <summary>Validates one retained Canvas command scalar.</summary>
    private static double RequireFiniteDouble(VM.Value value, string name)
    {
        // Only a Double value passes; an Integer is rejected rather than widened, as are NaN and
        // both infinities.
        if (!value.IsDouble || !double.IsFinite(value.AsDouble))
        {
            throw new RuntimeError("Canvas.Refresh " + name + " must be a finite Double.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
        return value.AsDouble;
    }

    private static double RequirePositiveDouble(VM.Value value, string name)
    {
        double result = RequireFiniteDouble(value, name);
        if (result <= 0)
        {
            throw new RuntimeError("Canvas.Refresh " + name + " must be positive.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
        return result;
    }

    /// <summary>Registers an immutable selector class with ordinal-valued members.</summary>
    private static void RegisterEnum(VM.VM vm, string name, IReadOnlyList<string> members)
    {
        // Enum classes are abstract and flagged IsEnum, and their members are read as shared
        // properties rather than created as instances.
        var runtimeClass = new TelsarenClass(name)
        {
            IsAbstract = true,
            IsEnum = true,
        };
        vm.RegisterBuiltInClass(runtimeClass);
        for (int index = 0; index < members.Count; index++)
        {
            // The loop index is copied because a for variable is shared by all iterations;
            // capturing index directly would make every member return members.Count.
            int value = index;
            vm.RegisterNativeSharedProperty(name, members[index], (_, _) => VM.Value.Int(value));
        }
    }

    /// <summary>Registers an enum whose authored spellings intentionally share one retained value.</summary>
    private static void RegisterAliasedEnum(
        VM.VM vm,
        string name,
        IReadOnlyList<(string Name, long Value)> members)
    {
        var runtimeClass = new TelsarenClass(name)
        {
            IsAbstract = true,
            IsEnum = true,
        };
        vm.RegisterBuiltInClass(runtimeClass);
        // Unlike RegisterEnum, values come from the list itself, so several names can share one
        // number and gaps are allowed.
        foreach (var member in members)
        {
            long value = member.Value;
            vm.RegisterNativeSharedProperty(name, member.Name, (_, _) => VM.Value.Int(value));
        }
    }

    /// <summary>
    /// Looks the class up among the VM's globals; a missing name, or a global that is not a class,
    /// aborts registration.
    /// </summary>
    private static TelsarenClass GetRuntimeClass(VM.VM vm, string name) =>
        vm.TryGetGlobal(name, out var value) && value.IsClass
            ? value.AsClass
            : throw new InvalidOperationException($"The intrinsic '{name}' runtime class is unavailable.");

    /// <summary>Registers validated server access to one authored presentation value.</summary>
    private static void RegisterProperty(VM.VM vm, WebRuntimeSession session, string declaringType, WebControlPropertyDescriptor property)
    {
        // The getter reads through GetOrCreateState, so reading a property on a fresh instance
        // creates its state rather than failing.
        vm.RegisterNativeProperty(declaringType, property.Name, (vm, args) =>
        {
            var state = session.GetOrCreateState(args[0].AsObject);
            return ToVmValue(state.GetProperty(property.Name), property);
        });
        // Readonly properties stop after the getter, so they get no native setter.
        if (property.IsReadonly)
        {
            return;
        }

        vm.RegisterNativePropertySetter(declaringType, property.Name, (vm, args) =>
        {
            var instance = args[0].AsObject;
            var state = session.GetOrCreateState(instance);
            // If the state's type differs from the declaring type, ignoring case, it is
            // reinitialised for that type before the value is converted against it.
            if (!state.Type.Equals(declaringType, StringComparison.OrdinalIgnoreCase))
            {
                state.Initialise(declaringType);
            }
            // Conversion and range validation happen before any branch, so every path below gets a
            // WebPropertyValue of the descriptor's kind; a wrong VM type raises TypeMismatch here.
            var value = FromVmValue(args[1], state.Type, property);
            // The when guard covers the whole type list: rangeProperty is set only for one of
            // these types together with a name IsRangeProperty accepts, such as Slider.Increment
            // or ProgressBar.Indeterminate; other properties of these types fall through to the
            // general path.
            string? rangeProperty = state.Type switch
            {
                "Slider" or "ProgressBar" or "Gauge" or "RadialGauge" or "MeterBar"
                    or "VectorGauge" or "CircularGauge" or "NumericGauge"
                    or "SevenSegmentDisplay" or "MagnitudeIndicator"
                    or "EnergyIndicator"
                    or "RangeSelector" when IsRangeProperty(state.Type, property.Name)
                        => property.Name,
                _ => null,
            };
            if (rangeProperty is not null)
            {
                // Range members are reconciled together, so the general store and patch below are
                // skipped.
                SetRangeProperty(session, instance, state, property, value);
                return VM.Value.NothingValue;
            }
            // Date and time members follow the same pattern, each family kept consistent by its
            // own normaliser instead of the general path.
            if (state.Type is "DatePicker" or "DateField" && IsDateProperty(property.Name))
            {
                SetDateProperty(session, instance, state, property, value);
                return VM.Value.NothingValue;
            }
            if (state.Type is "TimePicker" or "TimeField" && IsTimeProperty(property.Name))
            {
                SetTimeProperty(session, instance, state, property, value);
                return VM.Value.NothingValue;
            }
            // NumericTextField number settings go to SetNumericProperty, which clamps Value again
            // whenever a bound changes.
            if (state.Type is "NumericTextField" && IsNumericTextFieldProperty(property.Name))
            {
                SetNumericProperty(session, instance, state, property, value);
                return VM.Value.NothingValue;
            }
            // Text selection on number fields is rejected before the general text-selection branch
            // below can handle it.
            if (state.Type == "NumericTextField" && IsTextSelectionProperty(property.Name))
            {
                throw new RuntimeError(state.Type + "." + property.Name + " is machine-owned. Use the number field's exact value properties.", SourceLocation.None, ErrorCategory.General);
            }
            // SearchField is a bounded text control but not a selectable one, so it reaches this
            // branch only to be rejected; TextField and TextArea selections go to
            // SetTextSelectionProperty.
            if (IsBoundedTextControl(state.Type) && IsTextSelectionProperty(property.Name))
            {
                if (!IsSelectableTextControl(state.Type))
                {
                    throw new RuntimeError("SearchField." + property.Name + " is not available. Use TextField or TextArea for explicit text selection.", SourceLocation.None, ErrorCategory.General);
                }
                SetTextSelectionProperty(session, instance, state, property, value);
                return VM.Value.NothingValue;
            }
            // For TextField and TextArea, Text and the character limit are reconciled together:
            // the text is cut to the limit when the limit is positive, and selection start and
            // length are clamped into the result. Example: Text "Hello" with
            // MaximumCharactersAllowed set to 3 keeps "Hel", and a stored selection start of 4
            // becomes 3 with length 0.
            if (IsSelectableTextControl(state.Type) && (property.Name == "Text" || property.Name == "MaximumCharactersAllowed" || property.Name == "SelectionStart" || property.Name == "SelectionLength"))
            {
                // checked casts turn an Int64 outside the int range into an OverflowException
                // instead of a wrapped value.
                int maximumAllowed = checked((int)(property.Name == "MaximumCharactersAllowed" ? value.IntegerValue : state.GetProperty("MaximumCharactersAllowed").IntegerValue));
                string text = property.Name == "Text" ? value.StringValue : state.GetProperty("Text").StringValue;
                // A limit of zero or less means no limit, so the text stays whole.
                if (maximumAllowed > 0 && text.Length > maximumAllowed)
                {
                    text = text[..maximumAllowed];
                }
                int selectionStart = System.Math.Clamp(checked((int)(property.Name == "SelectionStart" ? value.IntegerValue : state.GetProperty("SelectionStart").IntegerValue)), 0, text.Length);
                int selectionLength = System.Math.Clamp(checked((int)(property.Name == "SelectionLength" ? value.IntegerValue : state.GetProperty("SelectionLength").IntegerValue)), 0, text.Length - selectionStart);
                state.SetProperty("Text", WebPropertyValue.String(text, property.Name == "TextColour" ? 7 : 65536));
                state.SetProperty("MaximumCharactersAllowed", WebPropertyValue.Integer(maximumAllowed));
                if (!IsBoundedTextControl(state.Type))
                {
                    state.SetProperty("SelectionStart", WebPropertyValue.Integer(selectionStart));
                    state.SetProperty("SelectionLength", WebPropertyValue.Integer(selectionLength));
                    state.SetProperty("SelectedText", WebPropertyValue.String(text[selectionStart..(selectionStart + selectionLength)], 65536));
                }
                session.RecalculateTextFieldMetrics(instance, state);
                // Only members whose content changed are patched; MaximumCharactersAllowed is
                // stored but not patched in this branch.
                if (IsBoundedTextControl(state.Type))
                {
                    SetStateIfChanged(session, instance, state, "Text", state.GetProperty("Text"));
                    SetStateIfChanged(session, instance, state, "SelectionStart", state.GetProperty("SelectionStart"));
                    SetStateIfChanged(session, instance, state, "SelectionLength", state.GetProperty("SelectionLength"));
                    SetStateIfChanged(session, instance, state, "SelectedText", state.GetProperty("SelectedText"));
                }
                return VM.Value.NothingValue;
            }
            // A non-String value becomes "" and fails the length rule, as does an empty mask; a
            // mask of 1 to 64 characters must also parse under InputMaskGrammar.
            if (state.Type == "TextField" && property.Name == "InputMask")
            {
                string mask = value.Kind == WebControlValueKind.String ? value.StringValue : "";
                if (mask.Length is < 1 or > 64)
                {
                    throw new RuntimeError("TextField.InputMask must contain from 1 to 64 total template slots.", SourceLocation.None, ErrorCategory.InvalidArgument);
                }
                try
                {
                    // The parse result is discarded; parsing serves as validation, and its
                    // ArgumentException message becomes the runtime error's text.
                    _ = InputMaskGrammar.Parse(mask);
                    value = WebPropertyValue.String(mask, 64);
                }
                catch (ArgumentException exception)
                {
                    throw new RuntimeError(exception.Message, SourceLocation.None, ErrorCategory.InvalidArgument);
                }
            }
            // While the control has an active FSM, IsTransparent goes to the backing appearance
            // instead of being patched; any other property set in that state is recorded as an
            // active appearance mutation and then carries on normally.
            bool retainDirectAppearance = session.HasActiveFsm(state) && property.Name is "IsTransparent";
            if (!retainDirectAppearance && session.HasActiveFsm(state))
            {
                WebRuntimeSession.RecordActiveAppearanceMutation("active FSM control", state.Type, property.Name);
            }
            // From here the value is stored first, dependent state is synchronised next, and then
            // exactly one of a backing-appearance update, a full refresh or a property patch
            // follows.
            state.SetProperty(property.Name, value);
            // The is pattern binds to property.Name, so this reads as TextArea together with one
            // of the three names.
            if (state.Type == "TextArea" && property.Name is "Text" or "ReadOnly" or "WordWrap")
            {
                session.SynchroniseTextAreaCursorState(state);
            }
            session.RecalculateTextFieldMetrics(instance, state);
            // Visibility and transparency changes refresh the whole control rather than sending a
            // single property patch.
            if (property.Name is "IsVisible" or "IsTransparent")
            {
                if (retainDirectAppearance)
                {
                    session.SetSupportBackingAppearance(instance, property.Name, value.BooleanValue);
                    return VM.Value.NothingValue;
                }

                session.RequestControlRefresh(instance);
                return VM.Value.NothingValue;
            }
            // Every other property produces one patch for the instance through the session.
            session.EnqueuePropertyPatchForActiveControl(instance, property.Name, value);
            return VM.Value.NothingValue;
        });
    }

    /// <summary>
    /// Each method resolves state through RequireChoiceState, so calling one on a control whose
    /// state has another type resets that state to the choice type first.
    /// </summary>
    private static void RegisterChoiceControl(VM.VM vm, WebRuntimeSession session, string typeName)
    {
        vm.RegisterNativeMethod(typeName, "AddRow", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, typeName);
            // The new row is appended to a copy and the whole list revalidated, so a row that
            // breaks the Web string-list limits fails with InvalidArgument and nothing is stored.
            // AddRow returns the new row's index, e.g. 3 when three rows already existed.
            var values = ValidateChoiceRows(state.GetProperty("Rows").StringListValue.Append(args[1].AsString));
            state.SetProperty("Rows", WebPropertyValue.StringList(values, false));
            session.EnqueueChoiceStatePatches(state);
            int index = values.Count - 1;
            session.EnqueueControlEvent(args[0].AsObject, session.GetOrCreateState(args[0].AsObject).Type, "ChoiceCollectionChanged", [VM.Value.Int(index)]);
            return VM.Value.Int(index);
        });
        vm.RegisterNativeMethod(typeName, "AddRowAt", 2, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, typeName);
            var rows = state.GetProperty("Rows").StringListValue;
            // checked makes an index outside the int range throw OverflowException rather than
            // wrap into range.
            int index = checked((int)args[1].AsInt);
            if (index < 0 || index > rows.Count)
            {
                throw new RuntimeError(typeName + ".AddRowAt index must be between 0 and RowCount.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            // Inserting at index RowCount appends the row. The selection stays on its row.
            var values = ValidateChoiceRows(rows.Take(index).Append(args[1].AsString).Concat(rows.Skip(index)));
            long selected = state.GetProperty("SelectedRowIndex").IntegerValue;
            // Example: rows a,b,c with b selected (1); inserting x at 1 gives a,x,b,c and
            // selection 2. No selection (-1) stays -1, because -1 is never at or past a valid
            // index.
            state.UpdateChoiceState(values, selected >= index ? selected + 1 : selected);
            session.EnqueueChoiceStatePatches(state);
            session.EnqueueControlEvent(args[0].AsObject, typeName, "ChoiceCollectionChanged", VM.Value.Int(index));
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod(typeName, "RemoveRow", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, typeName);
            var rows = state.GetProperty("Rows").StringListValue;
            int index = checked((int)args[1].AsInt);
            if (index < 0 || index >= rows.Count)
            {
                throw new RuntimeError(typeName + ".RemoveRow index is outside the retained rows.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            // The selected text is captured first so ValueChanged fires only when removal changes
            // it, not when only the index shifts.
            string previousSelection = state.GetProperty("SelectedRowText").StringValue;
            var values = ValidateChoiceRows(rows.Take(index).Concat(rows.Skip(index + 1)));
            // A removed selected row leaves no selection; a selection after it moves up with its row.
            long selected = state.GetProperty("SelectedRowIndex").IntegerValue;
            // Example with rows a,b,c and c selected (2): removing row 0 gives b,c with selection
            // 1, while removing row 2 gives -1.
            state.UpdateChoiceState(values, selected == index ? -1 : selected > index ? selected - 1 : selected);
            session.EnqueueChoiceStatePatches(state);
            session.EnqueueControlEvent(args[0].AsObject, typeName, "ChoiceCollectionChanged", VM.Value.Int(index));
            string selectedText = state.GetProperty("SelectedRowText").StringValue;
            if (!selectedText.Equals(previousSelection, StringComparison.Ordinal))
            {
                session.EnqueueControlEvent(args[0].AsObject, typeName, "ValueChanged", VM.Value.Str(selectedText));
            }
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod(typeName, "RemoveAllRows", 0, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, typeName);
            string previousSelection = state.GetProperty("SelectedRowText").StringValue;
            // Clearing always raises ChoiceCollectionChanged, but ValueChanged only when some row
            // text was selected, with the empty string as its argument.
            state.UpdateChoiceState(Array.Empty<string>(), -1);
            session.EnqueueChoiceStatePatches(state);
            session.EnqueueControlEvent(args[0].AsObject, typeName, "ChoiceCollectionChanged", VM.Value.NothingValue);
            if (previousSelection.Length != 0)
            {
                session.EnqueueControlEvent(args[0].AsObject, typeName, "ValueChanged", VM.Value.Str(""));
            }
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod(typeName, "RowTextAt", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, typeName);
            var rows = state.GetProperty("Rows").StringListValue;
            int index = checked((int)args[1].AsInt);
            if (index < 0 || index >= rows.Count)
            {
                throw new RuntimeError(typeName + ".RowTextAt index is outside the retained rows.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            // RowTextAt only reads; it queues no patch and raises no event.
            return VM.Value.Str(rows[index]);
        });
    }

    private static void RegisterPopupMenuRowEnabled(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativeMethod("PopupMenu", "RowEnabled", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "PopupMenu");
            int index = checked((int)args[1].AsInt);
            if (index < 0 || index >= state.ChoiceRows.Count)
            {
                throw new RuntimeError("PopupMenu.RowEnabled index is outside the retained rows.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            // Rows past the end of ChoiceRowEnabled count as enabled, so a shorter mask leaves the
            // trailing rows enabled.
            return VM.Value.Bool(index >= state.ChoiceRowEnabled.Count || state.ChoiceRowEnabled[index]);
        });
        vm.RegisterNativeMethod("PopupMenu", "SetRowEnabled", 2, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "PopupMenu");
            int index = checked((int)args[1].AsInt);
            // The Boolean is checked before the index, so a wrong type is reported even when the
            // index is out of range.
            if (!args[2].IsBool)
            {
                throw new RuntimeError("PopupMenu.SetRowEnabled requires a Boolean.", SourceLocation.None, ErrorCategory.TypeMismatch);
            }
            var rows = state.ChoiceRows;
            if (index < 0 || index >= rows.Count)
            {
                throw new RuntimeError("PopupMenu.SetRowEnabled index is outside the retained rows.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            // Builds a full-length mask, filling missing entries with true, so UpdateChoiceState
            // gets one flag per row.
            var enabled = rows.Select((_, row) => row >= state.ChoiceRowEnabled.Count || state.ChoiceRowEnabled[row]).ToArray();
            // Setting a row to the state it already has returns early with no patch.
            if (enabled[index] == args[2].AsBool)
            {
                return VM.Value.NothingValue;
            }
            enabled[index] = args[2].AsBool;
            // When the selected row is disabled, the selection moves to the first enabled row.
            long selected = state.GetProperty("SelectedRowIndex").IntegerValue;
            if (selected == index && !enabled[index])
            {
                // Array.IndexOf gives -1 when no row is enabled, leaving no selection. Example:
                // flags true,false,true with row 0 selected; disabling row 0 moves the selection
                // to 2.
                selected = Array.IndexOf(enabled, true);
            }
            state.UpdateChoiceState(rows, selected, enabled);
            session.EnqueueChoiceStatePatches(state);
            return VM.Value.NothingValue;
        });
    }

    private static void RegisterTabPanel(VM.VM vm, WebRuntimeSession session)
    {
        // Tabs are the TabPanel state's own: captions, stable ids, hidden and non-closable masks.
        WebControlState Tabs(VM.Value receiver) => RequireChoiceState(session, receiver.AsObject, "TabPanel");
        // Publish queues all five tab properties after any change, not just the one that changed,
        // and dereferences state.Instance, so the state must already be bound to an instance.
        void Publish(WebControlState state)
        {
            foreach (var name in new[] { "TabCaptions", "HiddenTabMask", "NonClosableTabMask", "SelectedTabIndex", "TabRevision" })
                session.EnqueuePropertyPatchForActiveControl(state.Instance!, name, state.GetProperty(name));
        }
        vm.RegisterNativeMethod("TabPanel", "MoveTab", 2, (vm, args) =>
        {
            var state = Tabs(args[0]);
            // Script-driven moves pass userInitiated false; the return value is SelectedTabIndex
            // as it stands after MoveTab.
            session.MoveTab(state, args[1].AsInt, args[2].AsInt, userInitiated: false);
            return VM.Value.Int(state.GetProperty("SelectedTabIndex").IntegerValue);
        });
        vm.RegisterNativeMethod("TabPanel", "TabClosable", 1, (vm, args) => VM.Value.Bool(Tabs(args[0]).TabClosable(args[1].AsInt)));
        vm.RegisterNativeMethod("TabPanel", "SetTabClosable", 2, (vm, args) =>
        {
            var state = Tabs(args[0]);
            // SetTabClosable's result gates the update: only when it returns true is the revision
            // advanced and the tab set republished.
            if (state.SetTabClosable(args[1].AsInt, args[2].IsTruthy))
            {
                state.AdvanceTabRevision();
                Publish(state);
            }
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod("TabPanel", "TabVisible", 1, (vm, args) => VM.Value.Bool(Tabs(args[0]).TabVisible(args[1].AsInt)));
        vm.RegisterNativeMethod("TabPanel", "TabID", 1, (vm, args) => VM.Value.Str(Tabs(args[0]).TabId(args[1].AsInt)));
        vm.RegisterNativeMethod("TabPanel", "TabIndexFromID", 1, (vm, args) => VM.Value.Int(Tabs(args[0]).TabIndexFromId(args[1].AsString)));
        vm.RegisterNativeMethod("TabPanel", "TabVisible", 2, (vm, args) =>
        {
            var state = Tabs(args[0]);
            if (!args[2].IsBool)
            {
                throw new RuntimeError("TabPanel.SetTabVisible requires an existing 0-based tab index and a Boolean.", SourceLocation.None, ErrorCategory.InvalidArgument);
            }
            // The two-argument TabVisible is the setter form; when the state call returns true the
            // tabs are published and ChoiceCollectionChanged is raised, and this path leaves
            // TabRevision as it was.
            if (state.TabVisible(args[1].AsInt, args[2].AsBool))
            {
                Publish(state);
                session.EnqueueControlEvent(args[0].AsObject, "TabPanel", "ChoiceCollectionChanged", VM.Value.NothingValue);
            }
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod("TabPanel", "TabCaption", 1, (vm, args) =>
        {
            var state = Tabs(args[0]);
            // The index is validated before the caption is read, so a bad index fails in
            // RequireTabIndex.
            state.RequireTabIndex(args[1].AsInt);
            return VM.Value.Str(state.TabCaption(args[1].AsInt));
        });
        vm.RegisterNativeMethod("TabPanel", "SetTabCaption", 2, (vm, args) =>
        {
            var state = Tabs(args[0]);
            if (state.SetTabCaption(args[1].AsInt, args[2].AsString))
            {
                state.AdvanceTabRevision();
                Publish(state);
            }
            return VM.Value.NothingValue;
        });
        vm.RegisterNativeMethod("TabPanel", "Controls", 1, (vm, args) =>
        {
            var state = Tabs(args[0]);
            // RequireTabIndex both validates and returns the index, and the slot's children are
            // copied into a list before the snapshot is built.
            return session.CreateControlsSnapshot(state.SlotChildren(state.RequireTabIndex(args[1].AsInt)).ToList());
        });
    }

    private static void RegisterChildInspection(VM.VM vm, WebRuntimeSession session, string type)
    {
        // The snapshot is built from a copied list of the children held in state, not from the
        // live collection.
        vm.RegisterNativeMethod(type, "Controls", 0, (vm, args) =>
            session.CreateControlsSnapshot(session.GetOrCreateState(args[0].AsObject).Children.ToList()));
        vm.RegisterNativeMethod(type, "FindControl", 1, (vm, args) =>
            ToControlResult(session.FindControl(args[0].AsObject, args[1].AsString)));
        vm.RegisterNativeMethod(type, "FindControlByTag", 1, (vm, args) =>
        {
            var state = session.GetOrCreateState(args[0].AsObject);
            string tag = args[1].AsString;
            // The tag is passed on as the VM value itself; matching is left to the session's
            // FindControlByTag.
            return ToControlResult(session.FindControlByTag(state.Instance!, args[1]));
        });
    }

    /// <summary>
    /// A missing control maps to Nothing so scripts can test the result.
    /// </summary>
    private static VM.Value ToControlResult(VM.TelsarenInstance? control) => control is null ? VM.Value.NothingValue : VM.Value.Obj(control);

    /// <summary>Registers visibility-aware grouping with presentation overrides.</summary>
    private static void RegisterGroupBox(VM.VM vm, WebRuntimeSession session)
    {
        // Each setter's flag follows its colour name, so HasBorderColour writes
        // HasBorderColourOverride and HasCaptionColour writes HasCaptionColourOverride; name is
        // declared inside the loop so each lambda keeps its own.
        string[] colourProperties = ["BorderColour", "CaptionColour"];
        for (int index = 0; index < colourProperties.Length; index++)
        {
            string name = colourProperties[index];
            vm.RegisterNativePropertySetter("GroupBox", "Has" + name, (vm, args) =>
            {
                // RequireChoiceState is used here for its reset to the GroupBox type; no rows are
                // read or written.
                var state = RequireChoiceState(session, args[0].AsObject, "GroupBox");
                if (!args[1].IsBool)
                {
                    throw new RuntimeError("GroupBox.Has" + name + " requires a Boolean.", SourceLocation.None, ErrorCategory.InvalidArgument);
                }
                state.SetProperty(name == "BorderColour" ? "HasBorderColourOverride" : "HasCaptionColourOverride", WebPropertyValue.Boolean(args[1].AsBool));
                session.EnqueueChoiceStatePatches(state);
                return VM.Value.NothingValue;
            });
        }
        // Clears both override flags and republishes, whatever their previous values.
        vm.RegisterNativeMethod("GroupBox", "ResetColourOverrides", 0, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "GroupBox");
            state.SetProperty("HasBorderColourOverride", WebPropertyValue.Boolean(false));
            state.SetProperty("HasCaptionColourOverride", WebPropertyValue.Boolean(false));
            session.EnqueueChoiceStatePatches(state);
            return VM.Value.NothingValue;
        });
    }

    private static void RegisterPagePanel(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativeMethod("PagePanel", "Controls", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "PagePanel");
            int index = checked((int)args[1].AsInt);
            // Pages are counted from zero, so valid indexes run from 0 to PageCount minus 1.
            if (index < 0 || index >= state.PageCount)
            {
                throw new RuntimeError("PagePanel.Controls page index is outside the authored pages.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            }
            return session.CreateControlsSnapshot(state.SlotChildren(index).ToList());
        });
        vm.RegisterNativeMethod("PagePanel", "FindControl", 1, (vm, args) =>
            ToControlResult(session.FindControl(RequireChoiceState(session, args[0].AsObject, "PagePanel").Instance!, args[1].AsString)));
        vm.RegisterNativeMethod("PagePanel", "FindControlByTag", 1, (vm, args) =>
        {
            var state = RequireChoiceState(session, args[0].AsObject, "PagePanel");
            string tag = args[1].AsString;
            return ToControlResult(session.FindControlByTag(state.Instance!, args[1]));
        });
    }

    private static WebControlState RequireChoiceState(WebRuntimeSession session, VM.TelsarenInstance instance, string typeName)
    {
        var state = session.GetOrCreateState(instance);
        // Rows are a native state seam rather than a backing-control field.
        // This is deliberately correct for uninitialised controls: subsequent
        // backing-control initialisation must observe the retained choices.
        if (!state.Type.Equals(typeName, StringComparison.OrdinalIgnoreCase))
        {
            state.Initialise(typeName);
        }
        return state;
    }

    /// <summary>
    /// WebPropertyValue.StringList enforces the row limits; its ArgumentOutOfRangeException becomes
    /// an InvalidArgument runtime error carrying the original message, and the list held by the
    /// built value is returned.
    /// </summary>
    private static IReadOnlyList<string> ValidateChoiceRows(IEnumerable<string> rows)
    {
        try
        {
            return WebPropertyValue.StringList(rows, false).StringListValue;
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new RuntimeError("Choice rows exceed the Web limit: " + exception.Message, SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    private static void EnqueueChoiceSelectionPatchIfChanged(WebRuntimeSession session, VM.TelsarenInstance instance, long oldSelection, long newSelection)
    {
        if (oldSelection == newSelection)
        {
            return;
        }

        session.EnqueuePropertyPatchForActiveControl(instance, "SelectedRowIndex", WebPropertyValue.Integer(newSelection));
    }

    /// <summary>Coerces the NumericTextField settings that have documented value ranges.</summary>
    private static WebPropertyValue CoerceNumericTextFieldSetting(WebControlPropertyDescriptor property, WebPropertyValue value)
    {
        // Increment and DecimalPlaces are coerced into range rather than rejected, and other
        // settings pass through untouched; this runs inside FromVmValue, before IsValid checks the
        // result.
        if (property.Name.Equals("Increment", StringComparison.OrdinalIgnoreCase))
        {
            return WebPropertyValue.Double(WebNumericValueRules.CoerceIncrement(value.DoubleValue));
        }
        if (property.Name.Equals("DecimalPlaces", StringComparison.OrdinalIgnoreCase))
        {
            return WebPropertyValue.Integer(WebNumericValueRules.CoerceDecimalPlaces(value.IntegerValue));
        }
        return value;
    }

    private static bool IsBoundedTextControl(string type) => type.Equals("TextField", StringComparison.OrdinalIgnoreCase)
        || type.Equals("TextArea", StringComparison.OrdinalIgnoreCase)
        || type.Equals("SearchField", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// TextField and TextArea are both bounded and selectable, while SearchField is only bounded;
    /// that difference is what sends SearchField selection calls to the rejection above.
    /// </summary>
    private static bool IsSelectableTextControl(string type) => type.Equals("TextField", StringComparison.OrdinalIgnoreCase)
        || type.Equals("TextArea", StringComparison.OrdinalIgnoreCase);

    /// <summary>Normalises the complete numeric range before retaining a setting change.</summary>
    private static void SetNumericProperty(
        WebRuntimeSession session,
        VM.TelsarenInstance instance,
        WebControlState state,
        WebControlPropertyDescriptor changedProperty,
        WebPropertyValue changedValue)
    {
        // SetIfChanged always stores the property that was explicitly assigned but queues a patch
        // only when its content differs from what was held before; every other member is both
        // stored and patched only when it differs.
        void SetIfChanged(string propertyName, WebPropertyValue value)
        {
            var current = state.GetProperty(propertyName);
            if (propertyName.Equals(changedProperty.Name, StringComparison.OrdinalIgnoreCase))
            {
                // These automatic settings were changed deliberately, even when the
                // value equals the previous value.
                state.SetProperty(propertyName, value);
            }

            // current was read before the store, so even the changed property is compared against
            // its previous value.
            if (current.ContentEquals(value))
            {
                return;
            }
            if (!propertyName.Equals(changedProperty.Name, StringComparison.OrdinalIgnoreCase))
            {
                state.SetProperty(propertyName, value);
            }
            session.EnqueuePropertyPatchForActiveControl(instance, propertyName, value);
        }

        // Each setting comes from the new value when it is the one being changed and from state
        // otherwise, so one normalisation pass covers every member.
        double minimum = changedProperty.Name.Equals("Minimum", StringComparison.OrdinalIgnoreCase)
            ? changedValue.DoubleValue
            : state.GetProperty("Minimum").DoubleValue;
        double maximum = changedProperty.Name.Equals("Maximum", StringComparison.OrdinalIgnoreCase)
            ? changedValue.DoubleValue
            : state.GetProperty("Maximum").DoubleValue;
        double increment = changedProperty.Name.Equals("Increment", StringComparison.OrdinalIgnoreCase)
            ? changedValue.DoubleValue
            : state.GetProperty("Increment").DoubleValue;
        int precision = changedProperty.Name.Equals("DecimalPlaces", StringComparison.OrdinalIgnoreCase)
            ? checked((int)changedValue.IntegerValue)
            : checked((int)state.GetProperty("DecimalPlaces").IntegerValue);
        double value = changedProperty.Name.Equals("Value", StringComparison.OrdinalIgnoreCase)
            ? changedValue.DoubleValue
            : state.GetProperty("Value").DoubleValue;

        // Only the bound being changed pushes the other: Minimum set to 15 with Maximum 10 raises
        // Maximum to 15, while Maximum set to 5 with Minimum 10 lowers Minimum to 5. Value is then
        // passed through WebNumericValueRules.Clamp with the resulting bounds.
        if (changedProperty.Name.Equals("Minimum", StringComparison.OrdinalIgnoreCase) && minimum > maximum)
        {
            maximum = minimum;
        }
        else if (changedProperty.Name.Equals("Maximum", StringComparison.OrdinalIgnoreCase) && maximum < minimum)
        {
            minimum = maximum;
        }

        double clampedValue = WebNumericValueRules.Clamp(value, minimum, maximum);
        // Patches go out in a fixed order, bounds before Value, and the presentation settings are
        // run through the same helper so an explicit assignment of any of them is still stored.
        SetIfChanged("Minimum", WebPropertyValue.Double(minimum));
        SetIfChanged("Maximum", WebPropertyValue.Double(maximum));
        SetIfChanged("Increment", WebPropertyValue.Double(increment));
        SetIfChanged("DecimalPlaces", WebPropertyValue.Integer(precision));
        SetIfChanged("Value", WebPropertyValue.Double(clampedValue));
        SetIfChanged("PlaceholderText", changedProperty.Name.Equals("PlaceholderText", StringComparison.OrdinalIgnoreCase)
            ? changedValue
            : state.GetProperty("PlaceholderText"));
        SetIfChanged("ReadOnly", changedProperty.Name.Equals("ReadOnly", StringComparison.OrdinalIgnoreCase)
            ? changedValue
            : state.GetProperty("ReadOnly"));
        SetIfChanged("UseGroupingSeparators", changedProperty.Name.Equals("UseGroupingSeparators", StringComparison.OrdinalIgnoreCase)
            ? changedValue
            : state.GetProperty("UseGroupingSeparators"));
        SetIfChanged("HasUpDownButtons", changedProperty.Name.Equals("HasUpDownButtons", StringComparison.OrdinalIgnoreCase)
            ? changedValue
            : state.GetProperty("HasUpDownButtons"));
        SetIfChanged("TextAlignment", changedProperty.Name.Equals("TextAlignment", StringComparison.OrdinalIgnoreCase)
            ? changedValue
            : state.GetProperty("TextAlignment"));
        SetIfChanged("TextColour", changedProperty.Name.Equals("TextColour", StringComparison.OrdinalIgnoreCase)
            ? changedValue
            : state.GetProperty("TextColour"));
    }

    private static bool IsTextSelectionProperty(string propertyName) => propertyName.Equals("SelectionStart", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("SelectionLength", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("SelectedText", StringComparison.OrdinalIgnoreCase);

    /// <summary>Synchronises range and bounded-selection Indicator scalars as one lifecycle seam.</summary>
    private static void SetRangeProperty(
        WebRuntimeSession session,
        VM.TelsarenInstance instance,
        WebControlState state,
        WebControlPropertyDescriptor changedProperty,
        WebPropertyValue changedValue)
    {
        // The three range scalars are gathered the same way, new value for the changed one and
        // state for the rest, and NormaliseRange is told whether Maximum was the member changed.
        double value = changedProperty.Name == "Value" ? changedValue.DoubleValue : state.GetProperty("Value").DoubleValue;
        double minimum = changedProperty.Name == "Minimum" ? changedValue.DoubleValue : state.GetProperty("Minimum").DoubleValue;
        double maximum = changedProperty.Name == "Maximum" ? changedValue.DoubleValue : state.GetProperty("Maximum").DoubleValue;
        var (valueResult, minimumResult, maximumResult) = WebPickerValueRules.NormaliseRange(
            value,
            minimum,
            maximum,
            changedProperty.Name == "Maximum");
        // Slider values are adjusted further with the increment through NormaliseSliderValue;
        // other types keep the range result.
        double slider = state.Type == "Slider"
            ? WebPickerValueRules.NormaliseSliderValue(valueResult, minimumResult, maximumResult, changedProperty.Name == "Increment" ? changedValue.DoubleValue : state.GetProperty("Increment").DoubleValue)
            : valueResult;
        // Patches are queued bounds first, then Increment for Slider, then Value, then
        // Indeterminate for ProgressBar, each only when its content changed.
        SetStateIfChanged(session, instance, state, "Minimum", WebPropertyValue.Double(minimumResult));
        SetStateIfChanged(session, instance, state, "Maximum", WebPropertyValue.Double(maximumResult));
        if (state.Type == "Slider")
        {
            SetStateIfChanged(session, instance, state, "Increment", changedProperty.Name == "Increment" ? changedValue : state.GetProperty("Increment"));
        }
        SetStateIfChanged(session, instance, state, "Value", WebPropertyValue.Double(slider));
        if (state.Type == "ProgressBar")
        {
            SetStateIfChanged(session, instance, state, "Indeterminate", changedProperty.Name == "Indeterminate" ? changedValue : state.GetProperty("Indeterminate"));
        }
    }

    /// <summary>Synchronises DatePicker and DateField scalars as one retained invariant.</summary>
    private static void SetDateProperty(
        WebRuntimeSession session,
        VM.TelsarenInstance instance,
        WebControlState state,
        WebControlPropertyDescriptor changedProperty,
        WebPropertyValue changedValue)
    {
        // Value picks the incoming string for the changed member and the stored string for the
        // others.
        string Value(string propertyName) => changedProperty.Name == propertyName ? changedValue.StringValue : state.GetProperty(propertyName).StringValue;
        // The last argument tells NormaliseDateRange whether DisplayDateEnd was the member
        // changed.
        var (selected, start, end) = WebPickerValueRules.NormaliseDateRange(
            Value("SelectedDate"),
            Value("DisplayDateStart"),
            Value("DisplayDateEnd"),
            changedProperty.Name == "DisplayDateEnd");
        SetStateIfChanged(session, instance, state, "SelectedDate", WebPropertyValue.Date(selected));
        SetStateIfChanged(session, instance, state, "DisplayDateStart", WebPropertyValue.Date(start));
        SetStateIfChanged(session, instance, state, "DisplayDateEnd", WebPropertyValue.Date(end));
    }

    /// <summary>Synchronises TimePicker and TimeField scalars as one retained invariant.</summary>
    private static void SetTimeProperty(
        WebRuntimeSession session,
        VM.TelsarenInstance instance,
        WebControlState state,
        WebControlPropertyDescriptor changedProperty,
        WebPropertyValue changedValue)
    {
        // MinuteIncrement and UseSeconds are kept as given; only SelectedTime is rewritten by
        // NormaliseTime, and each of the three is patched only on change.
        string selected = changedProperty.Name == "SelectedTime" ? changedValue.StringValue : state.GetProperty("SelectedTime").StringValue;
        int minuteIncrement = checked((int)(changedProperty.Name == "MinuteIncrement" ? changedValue.IntegerValue : state.GetProperty("MinuteIncrement").IntegerValue));
        bool useSeconds = changedProperty.Name == "UseSeconds" ? changedValue.BooleanValue : state.GetProperty("UseSeconds").BooleanValue;
        selected = WebPickerValueRules.NormaliseTime(selected, minuteIncrement, useSeconds);
        SetStateIfChanged(session, instance, state, "MinuteIncrement", WebPropertyValue.Integer(minuteIncrement));
        SetStateIfChanged(session, instance, state, "UseSeconds", WebPropertyValue.Boolean(useSeconds));
        SetStateIfChanged(session, instance, state, "SelectedTime", WebPropertyValue.Time(selected));
    }

    private static bool IsTextFieldType(string typeName) => typeName.Equals("TextField", StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<InputMaskGrammar.MaskSlot> ActiveTextFieldMask(WebControlState state)
    {
        if (!IsTextFieldType(state.Type))
        {
            return [];
        }
        string mask = state.GetProperty("InputMask").StringValue;
        return string.IsNullOrEmpty(mask) ? [] : InputMaskGrammar.Parse(mask);
    }

    /// <summary>Identifies the API names handled by the TextField number family props.</summary>
    private static bool IsNumericTextFieldProperty(string propertyName) => propertyName.Equals("Value", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("Minimum", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("Maximum", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("Increment", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("DecimalPlaces", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("PlaceholderText", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("ReadOnly", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("UseGroupingSeparators", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("HasUpDownButtons", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("TextAlignment", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("TextColour", StringComparison.OrdinalIgnoreCase);

    /// <summary>Identifies a range or picker presentation API directly owned by the native constructors.</summary>
    private static bool IsRangeProperty(string typeName, string propertyName) => propertyName.Equals("Minimum", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("Maximum", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("Value", StringComparison.OrdinalIgnoreCase)
        || (typeName.Equals("Slider", StringComparison.OrdinalIgnoreCase)
            && propertyName.Equals("Increment", StringComparison.OrdinalIgnoreCase))
        || (typeName.Equals("ProgressBar", StringComparison.OrdinalIgnoreCase)
            && propertyName.Equals("Indeterminate", StringComparison.OrdinalIgnoreCase));

    private static bool IsDateProperty(string propertyName) => propertyName.Equals("SelectedDate", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("DisplayDateStart", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("DisplayDateEnd", StringComparison.OrdinalIgnoreCase);

    private static bool IsTimeProperty(string propertyName) => propertyName.Equals("SelectedTime", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("MinuteIncrement", StringComparison.OrdinalIgnoreCase)
        || propertyName.Equals("UseSeconds", StringComparison.OrdinalIgnoreCase);

    private static void SetTextSelectionProperty(
        WebRuntimeSession session,
        VM.TelsarenInstance instance,
        WebControlState state,
        WebControlPropertyDescriptor changedProperty,
        WebPropertyValue changedValue)
    {
        // The stored selection is clamped into the current text first, so stale values can't index
        // past its end.
        string text = state.GetProperty("Text").StringValue;
        int selectionStart = Math.Clamp(checked((int)state.GetProperty("SelectionStart").IntegerValue), 0, text.Length);
        int selectionLength = Math.Clamp(checked((int)state.GetProperty("SelectionLength").IntegerValue), 0, text.Length - selectionStart);
        if (changedProperty.Name.Equals("SelectionStart", StringComparison.OrdinalIgnoreCase))
        {
            // Moving the start clamps the existing length to what remains after it: in 10
            // characters with length 5, moving the start to 8 leaves length 2.
            selectionStart = Math.Clamp(checked((int)changedValue.IntegerValue), 0, text.Length);
            selectionLength = Math.Clamp(selectionLength, 0, text.Length - selectionStart);
        }
        else if (changedProperty.Name.Equals("SelectionLength", StringComparison.OrdinalIgnoreCase))
        {
            selectionLength = Math.Clamp(checked((int)changedValue.IntegerValue), 0, text.Length - selectionStart);
        }
        else
        {
            // Any other name here is SelectedText, which replaces the selected range. Capacity is
            // the room the limit leaves once the selection is removed: "abcdef" with 2 characters
            // selected from index 2 and a limit of 6 leaves 2, so "XYZ" is cut to "XY" and the
            // text becomes "abXYef".
            string replacement = changedValue.StringValue;
            int maximumAllowed = checked((int)state.GetProperty("MaximumCharactersAllowed").IntegerValue);
            // Math.Max keeps capacity at zero when the remaining text already exceeds the limit; a
            // limit of zero or less allows the whole replacement.
            int capacity = maximumAllowed <= 0 ? replacement.Length : Math.Max(0, maximumAllowed - (text.Length - selectionLength));
            if (replacement.Length > capacity)
            {
                replacement = replacement[..capacity];
            }
            text = string.Concat(text.AsSpan(0, selectionStart), replacement, text.AsSpan(selectionStart + selectionLength));
            // The inserted text becomes the new selection, starting where the old one began.
            selectionLength = replacement.Length;
            SetStateIfChanged(session, instance, state, "Text", WebPropertyValue.String(text, 65536));
        }

        SetStateIfChanged(session, instance, state, "SelectionStart", WebPropertyValue.Integer(selectionStart));
        SetStateIfChanged(session, instance, state, "SelectionLength", WebPropertyValue.Integer(selectionLength));
        // SelectedText is always derived again from the final text and range so the three members
        // agree.
        SetStateIfChanged(session, instance, state, "SelectedText", WebPropertyValue.String(text[selectionStart..(selectionStart + selectionLength)], 65536));
    }

    private static void SynchroniseTextSelectionState(WebRuntimeSession session, VM.TelsarenInstance instance, WebControlState state)
    {
        string text = state.GetProperty("Text").StringValue;
        int selectionStart = Math.Clamp(checked((int)state.GetProperty("SelectionStart").IntegerValue), 0, text.Length);
        int selectionLength = Math.Clamp(checked((int)state.GetProperty("SelectionLength").IntegerValue), 0, text.Length - selectionStart);
        SetStateIfChanged(session, instance, state, "SelectionStart", WebPropertyValue.Integer(selectionStart));
        SetStateIfChanged(session, instance, state, "SelectionLength", WebPropertyValue.Integer(selectionLength));
        SetStateIfChanged(session, instance, state, "SelectedText", WebPropertyValue.String(text[selectionStart..(selectionStart + selectionLength)], 65536));
    }

    private static void SetStateIfChanged(
        WebRuntimeSession session,
        VM.TelsarenInstance instance,
        WebControlState state,
        string propertyName,
        WebPropertyValue value)
    {
        // ContentEquals compares values, so assigning an equal value neither writes state nor
        // queues a patch.
        if (state.GetProperty(propertyName).ContentEquals(value))
        {
            return;
        }
        state.SetProperty(propertyName, value);
        session.EnqueuePropertyPatchForActiveControl(instance, propertyName, value);
    }

    /// <summary>Registers a server-owned design constructor.</summary>
    private static void RegisterConstructor(VM.VM vm, WebRuntimeSession session, string typeName) =>
        vm.RegisterNativeMethod(typeName, "Constructor", 0, (_, args) =>
        {
            // The instance is initialised for this type, then its state records the VM and
            // registers a finalizer that releases the state's native values using the VM the
            // finalizer receives.
            var instance = args[0].AsObject;
            session.InitialiseControl(instance, typeName);
            var state = session.GetOrCreateState(instance);
            state.Vm = vm;
            state.RegisterFinalizer(instance, (finalizerVm, _) => state.ReleaseNativeValues(finalizerVm));
            return VM.Value.NothingValue;
        });

    /// <summary>Converts a retained scalar into a VM value observable by a handler.</summary>
    private static VM.Value ToVmValue(WebPropertyValue value, WebControlPropertyDescriptor property) => value.Kind switch
    {
        WebControlValueKind.String => VM.Value.Str(value.StringValue),
        WebControlValueKind.Boolean => VM.Value.Bool(value.BooleanValue),
        WebControlValueKind.Integer => VM.Value.Int(value.IntegerValue),
        WebControlValueKind.Double => VM.Value.Dbl(value.DoubleValue),
        WebControlValueKind.Colour => VM.Value.Colour(WebColourToArgb(value.StringValue)),
        WebControlValueKind.Date => VM.Value.DateTime(ParseWebDate(value.StringValue, property.Name)),
        WebControlValueKind.Time => VM.Value.DateTime(ParseWebTime(value.StringValue)),
        WebControlValueKind.Enum => VM.Value.Int(value.IntegerValue),
        WebControlValueKind.IntegerList => ToVmIntegerArray(value.IntegerListValue),
        _ => throw new InvalidOperationException($"Web value kind '{value.Kind}' does not yet have a server VM representation."),
    };

    /// <summary>Converts a non-negative retained chart value set into an owned Telsaren array.</summary>
    private static VM.Value ToVmIntegerArray(IReadOnlyList<long> values)
    {
        // The array is sized up front and filled in list order.
        var array = new TelsarenArray(values.Count);
        foreach (long value in values)
        {
            array.Add(VM.Value.Int(value));
        }
        return VM.Value.Array(array);
    }

    /// <summary>Converts a closed-world Telsaren value to a retained scalar.</summary>
    private static WebPropertyValue FromVmValue(VM.Value value, string typeName, WebControlPropertyDescriptor property)
    {
        try
        {
            // Each kind accepts only its matching VM type, so an Integer is not widened to a
            // Double; an Enum must be an index into AllowedEnumValues, e.g. 0 to 2 for three
            // allowed values. Anything else raises TypeMismatch.
            WebPropertyValue result = property.ValueKind switch
            {
                WebControlValueKind.String when value.IsString => WebPropertyValue.String(value.AsString, property.MaximumStringLength),
                WebControlValueKind.Boolean when value.IsBool => WebPropertyValue.Boolean(value.AsBool),
                WebControlValueKind.Integer when value.IsInt => WebPropertyValue.Integer(value.AsInt),
                WebControlValueKind.Double when value.IsDouble => WebPropertyValue.Double(value.AsDouble),
                WebControlValueKind.Colour when value.IsColour => WebPropertyValue.Colour(ArgbToWebColour(value.AsColour)),
                WebControlValueKind.Date when value.IsDateTime => WebPropertyValue.Date(FormatWebDate(value.AsDateTime, property)),
                WebControlValueKind.Time when value.IsDateTime => WebPropertyValue.Time(FormatWebTime(value.AsDateTime)),
                WebControlValueKind.Enum when value.IsInt && value.AsInt >= 0 && value.AsInt < property.AllowedEnumValues.Count =>
                    WebPropertyValue.Enum(property.AllowedEnumValues[(int)value.AsInt], property.AllowedEnumValues),
                _ => throw TypeMismatch(typeName, property),
            };
            if (typeName.Equals("NumericTextField", StringComparison.OrdinalIgnoreCase))
            {
                result = CoerceNumericTextFieldSetting(property, result);
            }
            // IsValid checks the final, possibly coerced, value against the descriptor's permitted
            // range.
            if (!property.IsValid(result))
            {
                throw new RuntimeError($"{typeName}.{property.Name} is outside its permitted Web value range.", SourceLocation.None, ErrorCategory.InvalidArgument);
            }
            return result;
        }
        catch (ArgumentOutOfRangeException)
        {
            // Limits enforced inside the WebPropertyValue factories surface as
            // ArgumentOutOfRangeException and become InvalidArgument errors; RuntimeErrors thrown
            // inside the try pass through unchanged.
            throw new RuntimeError($"{typeName}.{property.Name} exceeds its Web value limit.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }
    }

    /// <summary>
    /// The message names the descriptor's value kind, e.g. "Slider.Value requires a Double value."
    /// </summary>
    private static RuntimeError TypeMismatch(string typeName, WebControlPropertyDescriptor property) =>
        new($"{typeName}.{property.Name} requires a {property.ValueKind} value.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>Converts Nothing or a generated control projection to its exact server authority.</summary>
    private static TelsarenInstance? FromControlReferenceValue(VM.Value value, string typeName, WebControlPropertyDescriptor property)
    {
        if (value.IsNothing)
        {
            return null;
        }
        if (!value.IsObject || !IsControlClass(((TelsarenObject)value.AsObject).Class))
        {
            throw TypeMismatch(typeName, property);
        }
        return value.AsObject;
    }

    private static bool IsControlClass(TelsarenClass klass)
    {
        for (var current = klass; current is not null; current = current.Superclass)
        {
            if (current.Name.Equals("Control", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static RuntimeError InvalidReference(string typeName, WebControlPropertyDescriptor property, string reason) =>
        new($"{typeName}.{property.Name} {reason}.", SourceLocation.None, ErrorCategory.InvalidArgument);

    /// <summary>Converts generated #RRGGBBAA to Telsaren's ALPHA-in-high-byte Colour.</summary>
    private static long WebColourToArgb(string value)
    {
        // Hex pairs are read at fixed offsets after the leading #, so the text has to be #RRGGBB
        // or #RRGGBBAA; the seven-character form gets full alpha. Example: "#33669980" puts 0x80
        // in the top byte.
        byte red = Convert.ToByte(value.Substring(1, 2), 16);
        byte green = Convert.ToByte(value.Substring(3, 2), 16);
        byte blue = Convert.ToByte(value.Substring(5, 2), 16);
        byte alpha = value.Length == 9 ? Convert.ToByte(value.Substring(7, 2), 16) : (byte)0xFF;
        // The result is built as a uint and widens to a non-negative long, so a 0xFF alpha does
        // not make the value negative.
        return ((uint)alpha << 24) | ((uint)red << 16) | ((uint)green << 8) | blue;
    }

    /// <summary>Parses a retained picker value as a Date without any time component.</summary>
    private static DateTime ParseWebDate(string value, string propertyName) => value.Length == 0
        ? (propertyName.Equals("DisplayDateEnd", StringComparison.OrdinalIgnoreCase) ? DateTime.MaxValue : DateTime.MinValue)
        : DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);

    /// <summary>Parses a retained picker value as a time projected onto one fixed date.</summary>
    private static DateTime ParseWebTime(string value)
    {
        // An empty time reads as DateTime.MinValue, which FormatWebTime turns back into the empty
        // string.
        if (value.Length == 0)
        {
            return DateTime.MinValue;
        }
        TimeOnly time = TimeOnly.ParseExact(value, ["HH:mm", "HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None);
        // The time is placed on today's date, so only the time of day carries meaning; the date
        // part depends on when the value is read.
        return DateTime.Today.Add(time.ToTimeSpan());
    }

    /// <summary>Serialises a Date boundary in canonical YYYY-MM-DD form.</summary>
    private static string FormatWebDate(DateTime value, WebControlPropertyDescriptor property) => value == DateTime.MinValue && property.AllowsEmptyValue
        ? ""
        : value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Serialises a Time value using seconds only when retained.</summary>
    private static string FormatWebTime(DateTime value) => value == DateTime.MinValue
        ? ""
        : value.ToString(value.Second == 0 ? "HH:mm" : "HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Converts Telsaren Colour ALPHA/packed RGB encoding to generated lowercase #RRGGBBAA.</summary>
    private static string ArgbToWebColour(long value)
    {
        // Truncating to uint keeps the low 32 bits that hold the packed colour.
        uint packed = (uint)value;
        byte alpha = (byte)(packed >> 24);
        byte red = (byte)(packed >> 16);
        byte green = (byte)(packed >> 8);
        byte blue = (byte)packed;
        // Fully opaque colours drop the alpha pair, so 0xFF336699 becomes "#336699" and 0x80336699
        // becomes "#33669980", matching the two lengths WebColourToArgb reads.
        return alpha == 0xFF
            ? $"#{red:X2}{green:X2}{blue:X2}"
            : $"#{red:X2}{green:X2}{blue:X2}{alpha:X2}";
    }
}

/*
 * Exposes native ListBox state objects to Telsaren scripts as abstract built-in classes, such as
 * selections, rows, row requests, data changes and cell hits, with native properties, methods and
 * shared methods. Register must run once per VM after RuntimeException exists, because it derives
 * the script-side InvalidOperationException from it. Script instances are created only through
 * Create, which attaches the native state in the weak States table. Every accessor later recovers
 * that state through Get. Every registered callback runs inside Guard, so native argument, state
 * and overflow failures reach scripts as RuntimeError instead of raw .NET exceptions.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.ListBox;

/// <summary>
/// VM value bridge for host-neutral ListBox supervisor state.
/// </summary>
internal static class WebListBoxValues
{
    /// <summary>
    /// Maps each script instance to its native state object. ConditionalWeakTable lets an entry
    /// disappear with its instance, so no explicit removal is needed. Create always adds to a newly
    /// built instance, so Add never sees a duplicate key.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, object> States = new();

    /// <summary>
    /// Registers the exception class, the abstract ListBox classes, the three enums and all
    /// members. Members are bound by class name, so the classes must be registered first.
    /// </summary>
    public static void Register(VM.VM vm)
    {
        // Gives Guard's InvalidOperationException mapping a script class of the same name to
        // raise, derived from RuntimeException.
        var exception = new TelsarenClass("InvalidOperationException");
        if (!vm.TryGetGlobal("RuntimeException", out var runtimeExceptionValue) || !runtimeExceptionValue.IsClass)
            throw new InvalidOperationException("The RuntimeException class is unavailable.");
        exception.InheritFrom(runtimeExceptionValue.AsClass);
        vm.RegisterBuiltInClass(exception);
        // Every class here is abstract, so scripts cannot construct them and instances come only
        // from Create with attached state.
        foreach (var name in new[]
        {
            "ListBoxRow", "ListBoxSelection", "ListBoxRowRange", "ListBoxRowsRequest",
            "ListBoxDataChange", "ListBoxDataChangeRequest", "ListBoxCellHit", "ListBoxRangeIterable"
        })
            vm.RegisterBuiltInClass(new TelsarenClass(name) { IsAbstract = true });
        RegisterEnum("ListBoxCellType", new[] { "Normal", "CheckBox", "Editable" });
        RegisterEnum("ListBoxSortDirection", new[] { "None", "Ascending", "Descending" });
        // Kind reports the numeric value of WebListBoxDataChangeKind, while these shared members
        // report list positions. The two agree only while ChangeKinds lists names in the enum's
        // numeric order.
        RegisterEnum("ListBoxDataChangeKind", WebListBoxApi.ChangeKinds);

        Property("ListBoxSelection", "Count", value => Value.Int(Get<WebListBoxSelection>(value).Count));
        Shared("ListBoxSelection", "Empty", 0, _ => Selection(vm, WebListBoxSelection.Empty));
        // In shared methods args[0] is the first script argument, because there is no receiver.
        Shared("ListBoxSelection", "All", 1, args => Selection(vm, WebListBoxSelection.All(args[0].AsInt)));
        Shared("ListBoxSelection", "Range", 2, args => Selection(vm, WebListBoxSelection.Range(args[0].AsInt, args[1].AsInt)));
        // In instance methods args[0] is the receiver and the declared count excludes it, so
        // Contains(5) reads 5 from args[1].
        Method("ListBoxSelection", "Contains", 1, args => Value.Bool(Get<WebListBoxSelection>(args[0]).Contains(args[1].AsInt)));
        Method("ListBoxSelection", "IndexAt", 1, args => Value.Int(Get<WebListBoxSelection>(args[0]).IndexAt(args[1].AsInt)));
        Method("ListBoxSelection", "Slice", 2, args => Integers(vm, Get<WebListBoxSelection>(args[0]).Slice(args[1].AsInt, args[2].AsInt)));
        Method("ListBoxSelection", "Including", 2, args => Selection(vm, Get<WebListBoxSelection>(args[0]).Including(args[1].AsInt, args[2].AsInt)));
        Method("ListBoxSelection", "Excluding", 2, args => Selection(vm, Get<WebListBoxSelection>(args[0]).Excluding(args[1].AsInt, args[2].AsInt)));
        // Ranges returns an iterable that wraps the same selection state. Each iteration then
        // enumerates the selection's ranges afresh and wraps every range lazily as a
        // ListBoxRowRange.
        Method("ListBoxSelection", "Ranges", 0, args => Create(vm, "ListBoxRangeIterable", Get<WebListBoxSelection>(args[0])));
        Method("ListBoxRangeIterable", "GetIterator", 0, args => vm.CreateIterator(Get<WebListBoxSelection>(args[0]).Ranges.Select(range => Create(vm, "ListBoxRowRange", range)).GetEnumerator(), args[0]));
        Property("ListBoxRowRange", "FirstRow", value => Value.Int(Get<WebListBoxRowRange>(value).FirstRow));
        Property("ListBoxRowRange", "LastRow", value => Value.Int(Get<WebListBoxRowRange>(value).LastRow));
        Property("ListBoxCellHit", "Row", value => Value.Int(Get<WebListBoxCellHit>(value).Row));
        Property("ListBoxCellHit", "Column", value => Value.Int(Get<WebListBoxCellHit>(value).Column));
        Property("ListBoxCellHit", "X", value => Value.Dbl(Get<WebListBoxCellHit>(value).X));
        Property("ListBoxCellHit", "Y", value => Value.Dbl(Get<WebListBoxCellHit>(value).Y));
        Property("ListBoxCellHit", "Width", value => Value.Dbl(Get<WebListBoxCellHit>(value).Width));
        Property("ListBoxCellHit", "Height", value => Value.Dbl(Get<WebListBoxCellHit>(value).Height));
        Property("ListBoxRow", "Key", value => Value.Str(Get<WebListBoxRow>(value).Key));
        Property("ListBoxRow", "CellCount", value => Value.Int(Get<WebListBoxRow>(value).CellCount));
        Property("ListBoxRow", "Tag", value => Get<WebListBoxRow>(value).Tag);
        // The setter returns the assigned tag as the expression value. It runs through Guard so a
        // receiver without row state becomes a script error.
        vm.RegisterNativePropertySetter("ListBoxRow", "Tag", (_, args) =>
        {
            var receiver = args[0];
            var tag = args[1];
            return Guard(() => { Get<WebListBoxRow>(receiver).Tag = tag; return tag; });
        });
        // Column rejects negative indexes and values above int.MaxValue before the row sees them.
        Method("ListBoxRow", "CellTextAt", 1, args => Value.Str(Get<WebListBoxRow>(args[0]).Text(Column(args[1]))));
        Method("ListBoxRow", "CellChecked", 1, args => Value.Bool(Get<WebListBoxRow>(args[0]).Checked(Column(args[1]))));
        Method("ListBoxRow", "CellTagAt", 1, args => Get<WebListBoxRow>(args[0]).CellTag(Column(args[1])));
        // Type returns null for a cell with no explicit type. GetValueOrDefault turns that into 0,
        // which is the ordinal of Normal in ListBoxCellType.
        Method("ListBoxRow", "CellTypeAt", 1, args => Value.Int((long)Get<WebListBoxRow>(args[0]).Type(Column(args[1])).GetValueOrDefault()));
        Method("ListBoxRow", "SetCellText", 2, args => { Get<WebListBoxRow>(args[0]).SetText(Column(args[1]), args[2].AsString); return Value.NothingValue; });
        Method("ListBoxRow", "SetCellChecked", 2, args => { Get<WebListBoxRow>(args[0]).SetChecked(Column(args[1]), args[2].AsBool); return Value.NothingValue; });
        Method("ListBoxRow", "SetCellTag", 2, args => { Get<WebListBoxRow>(args[0]).SetCellTag(Column(args[1]), args[2]); return Value.NothingValue; });
        // The type number goes through Column, so it only has to be non-negative and fit in an
        // int. The CellType range check is not applied here.
        Method("ListBoxRow", "SetCellType", 2, args => { Get<WebListBoxRow>(args[0]).SetType(Column(args[1]), (WebListBoxCellType)Column(args[2])); return Value.NothingValue; });
        // Passing null removes the cell's explicit type, so CellTypeAt afterwards reports 0.
        Method("ListBoxRow", "ClearCellType", 1, args => { Get<WebListBoxRow>(args[0]).SetType(Column(args[1]), null); return Value.NothingValue; });
        Method("ListBoxRow", "PaintValue", 1, args => Value.Str(Get<WebListBoxRow>(args[0]).PaintValue(args[1].AsString)));
        Method("ListBoxRow", "SetPaintValue", 2, args => { Get<WebListBoxRow>(args[0]).SetPaintValue(args[1].AsString, args[2].AsString); return Value.NothingValue; });
        Property("ListBoxRowsRequest", "FirstRow", value => Value.Int(Get<WebListBoxRowsRequest>(value).FirstRow));
        Property("ListBoxRowsRequest", "RowCount", value => Value.Int(Get<WebListBoxRowsRequest>(value).RowCount));
        Property("ListBoxRowsRequest", "TotalRowCount", value => Value.Int(Get<WebListBoxRowsRequest>(value).TotalRowCount));
        Property("ListBoxRowsRequest", "SortedColumnIndex", value => Value.Int(Get<WebListBoxRowsRequest>(value).SortedColumnIndex));
        Property("ListBoxRowsRequest", "SortAscending", value => Value.Bool(Get<WebListBoxRowsRequest>(value).SortAscending));
        Property("ListBoxRowsRequest", "CancellationToken", value => NativeCancellationToken.Create(vm, Get<WebListBoxRowsRequest>(value).CancellationToken));
        // The second argument must be a script array. Strings converts each element with AsString,
        // and the new row comes back wrapped as a ListBoxRow without a finalizer.
        Method("ListBoxRowsRequest", "AddRow", 2, args => Create(vm, "ListBoxRow", Get<WebListBoxRowsRequest>(args[0]).AddRow(args[1].AsString, Strings(args[2]))));
        Method("ListBoxRowsRequest", "Fail", 1, args => { Get<WebListBoxRowsRequest>(args[0]).Fail(args[1].AsString); return Value.NothingValue; });
        // The local helpers are passed as delegates so RegisterChanges wraps its members in Guard
        // the same way.
        RegisterChanges(vm, Method, Property, Shared);

        // Registers an abstract enum class whose members are shared properties returning their
        // zero-based position. For example, ListBoxSortDirection.Descending yields 2.
        void RegisterEnum(string name, IReadOnlyList<string> members)
        {
            vm.RegisterBuiltInClass(new TelsarenClass(name) { IsAbstract = true, IsEnum = true });
            for (var ordinal = 0; ordinal < members.Count; ordinal++)
            {
                // The for-loop variable is shared by every iteration, so without this copy every
                // closure would return members.Count.
                var current = ordinal;
                vm.RegisterNativeSharedProperty(name, members[ordinal], (_, _) => Value.Int(current));
            }
        }

        // Wraps a getter so it receives only the receiver value and its failures are translated by
        // Guard.
        void Property(string type, string name, Func<Value, Value> get) =>
            vm.RegisterNativeProperty(type, name, (_, args) =>
            {
                var receiver = args[0];
                return Guard(() => get(receiver));
            });

        void Method(string type, string name, int count, Func<Value[], Value> invoke) =>
            vm.RegisterNativeMethod(type, name, count, (_, args) =>
            {
                // Copies the arguments into an array the lambda can capture and index after
                // registration-time code has returned.
                var copy = args.ToArray();
                return Guard(() => invoke(copy));
            });

        void Shared(string type, string name, int count, Func<Value[], Value> invoke) =>
            vm.RegisterNativeSharedMethod(type, name, count, (_, args) =>
            {
                var copy = args.ToArray();
                return Guard(() => invoke(copy));
            });
    }

    /// <summary>
    /// Registers the data-change members on the script classes and builds the shared factories.
    /// Each factory fills the fields its kind does not use with -1, an empty string, false,
    /// default, Normal or null.
    /// </summary>
    private static void RegisterChanges(
        VM.VM vm,
        Action<string, string, int, Func<Value[], Value>> method,
        Action<string, string, Func<Value, Value>> property,
        Action<string, string, int, Func<Value[], Value>> shared)
    {
        property("ListBoxDataChange", "Kind", value => Value.Int((long)Get<WebListBoxDataChange>(value).Kind));
        property("ListBoxDataChange", "Index", value => Value.Int(Get<WebListBoxDataChange>(value).Index));
        property("ListBoxDataChange", "Column", value => Value.Int(Get<WebListBoxDataChange>(value).Column));
        property("ListBoxDataChange", "BeforeRow", value => Value.Int(Get<WebListBoxDataChange>(value).BeforeRow));
        property("ListBoxDataChange", "Cells", value => StringArray(vm, Get<WebListBoxDataChange>(value).Cells));
        property("ListBoxDataChange", "Text", value => Value.Str(Get<WebListBoxDataChange>(value).Text));
        property("ListBoxDataChange", "Checked", value => Value.Bool(Get<WebListBoxDataChange>(value).Checked));
        property("ListBoxDataChange", "Ascending", value => Value.Bool(Get<WebListBoxDataChange>(value).Ascending));
        property("ListBoxDataChange", "Tag", value => Get<WebListBoxDataChange>(value).Tag);
        property("ListBoxDataChange", "CellType", value => Value.Int((long)Get<WebListBoxDataChange>(value).CellType));
        property("ListBoxDataChange", "Rows", value => Selection(vm, Get<WebListBoxDataChange>(value).Rows));
        // Insert(index, cells) requires a non-negative index and an array of strings. Index,
        // Column and BeforeRow stay -1.
        shared("ListBoxDataChange", "Insert", 2, args => Change(vm, new WebListBoxDataChange(WebListBoxDataChangeKind.Insert, NonNegative(args[0]), -1, -1, Strings(args[1]), "", false, false, default, WebListBoxCellType.Normal, null)));
        shared("ListBoxDataChange", "Remove", 1, args => Change(vm, new WebListBoxDataChange(WebListBoxDataChangeKind.Remove, -1, -1, -1, null, "", false, false, default, WebListBoxCellType.Normal, Get<WebListBoxSelection>(args[0]))));
        shared("ListBoxDataChange", "Clear", 0, _ => Change(vm, new WebListBoxDataChange(WebListBoxDataChangeKind.Clear, -1, -1, -1, null, "", false, false, default, WebListBoxCellType.Normal, null)));
        // Example: SetText(3, 1, "x") gives a change with Kind SetText, Index 3, Column 1, Text
        // "x", and all other fields at their placeholders.
        shared("ListBoxDataChange", "SetText", 3, args => Change(vm, new WebListBoxDataChange(WebListBoxDataChangeKind.SetText, NonNegative(args[0]), Column(args[1]), -1, null, args[2].AsString, false, false, default, WebListBoxCellType.Normal, null)));
        shared("ListBoxDataChange", "SetChecked", 3, args => Change(vm, new WebListBoxDataChange(WebListBoxDataChangeKind.SetChecked, NonNegative(args[0]), Column(args[1]), -1, null, "", args[2].AsBool, false, default, WebListBoxCellType.Normal, null)));
        shared("ListBoxDataChange", "SetRowTag", 2, args => Change(vm, new WebListBoxDataChange(WebListBoxDataChangeKind.SetRowTag, NonNegative(args[0]), -1, -1, null, "", false, false, args[1], WebListBoxCellType.Normal, null)));
        shared("ListBoxDataChange", "SetCellTag", 3, args => Change(vm, new WebListBoxDataChange(WebListBoxDataChangeKind.SetCellTag, NonNegative(args[0]), Column(args[1]), -1, null, "", false, false, args[2], WebListBoxCellType.Normal, null)));
        // Unlike SetCellType on a row, this factory validates the number with CellType, so
        // undeclared enum values are rejected.
        shared("ListBoxDataChange", "SetCellType", 3, args => Change(vm, new WebListBoxDataChange(WebListBoxDataChangeKind.SetCellType, NonNegative(args[0]), Column(args[1]), -1, null, "", false, false, default, CellType(args[2]), null)));
        shared("ListBoxDataChange", "ClearCellType", 2, args => Change(vm, new WebListBoxDataChange(WebListBoxDataChangeKind.ClearCellType, NonNegative(args[0]), Column(args[1]), -1, null, "", false, false, default, WebListBoxCellType.Normal, null)));
        // Reorder(rows, before) keeps the rows as a selection and stores the non-negative target
        // in BeforeRow, leaving Index at -1.
        shared("ListBoxDataChange", "Reorder", 2, args => Change(vm, new WebListBoxDataChange(WebListBoxDataChangeKind.Reorder, -1, -1, NonNegative(args[1]), null, "", false, false, default, WebListBoxCellType.Normal, Get<WebListBoxSelection>(args[0]))));
        shared("ListBoxDataChange", "Sort", 2, args => Change(vm, new WebListBoxDataChange(WebListBoxDataChangeKind.Sort, -1, Column(args[0]), -1, null, "", false, args[1].AsBool, default, WebListBoxCellType.Normal, null)));
        // Each read wraps the request's change again in a new script instance, retaining its tag
        // once more through Change.
        property("ListBoxDataChangeRequest", "Change", value => Change(vm, Get<WebListBoxDataChangeRequest>(value).Change));
        property("ListBoxDataChangeRequest", "Selection", value => Selection(vm, Get<WebListBoxDataChangeRequest>(value).Selection));
        property("ListBoxDataChangeRequest", "TotalRowCount", value => Value.Int(Get<WebListBoxDataChangeRequest>(value).TotalRowCount));
        property("ListBoxDataChangeRequest", "CancellationToken", value => NativeCancellationToken.Create(vm, Get<WebListBoxDataChangeRequest>(value).CancellationToken));
        method("ListBoxDataChangeRequest", "Accept", 0, args => { Get<WebListBoxDataChangeRequest>(args[0]).Accept(); return Value.NothingValue; });
        // Accept is registered with 0 and 2 arguments, and the VM picks the overload by argument
        // count. The two-argument form passes an integer and a selection.
        method("ListBoxDataChangeRequest", "Accept", 2, args => { Get<WebListBoxDataChangeRequest>(args[0]).Accept(args[1].AsInt, Get<WebListBoxSelection>(args[2])); return Value.NothingValue; });
        method("ListBoxDataChangeRequest", "Reject", 1, args => { Get<WebListBoxDataChangeRequest>(args[0]).Reject(args[1].AsString); return Value.NothingValue; });
    }

    /// <summary>
    /// Looks up the class by its global name, tracks the new instance with the VM, and attaches the
    /// state. It registers a finalizer only when a dispose action is given. It throws
    /// InvalidOperationException if the name is not a registered class, for example when Register
    /// has not run.
    /// </summary>
    public static Value Create(VM.VM vm, string type, object state, Action? dispose = null)
    {
        if (!vm.TryGetGlobal(type, out var classValue) || !classValue.IsClass)
            throw new InvalidOperationException($"Missing runtime type {type}.");
        var instance = new TelsarenInstance(classValue.AsClass);
        vm.TrackInstance(instance);
        States.Add(instance, state);
        if (dispose is not null)
            vm.RegisterNativeFinalizer(instance, (_, _) => dispose());
        return Value.Obj(instance);
    }
    public static Value Selection(VM.VM vm, WebListBoxSelection selection) => Create(vm, "ListBoxSelection", selection);
    public static Value CellHit(VM.VM vm, WebListBoxCellHit hit) => Create(vm, "ListBoxCellHit", hit);
    /// <summary>
    /// Rows get a finalizer that disposes the native row when the script instance is finalized.
    /// </summary>
    public static Value Row(VM.VM vm, WebListBoxRow row) => Create(vm, "ListBoxRow", row, row.Dispose);
    public static Value Change(VM.VM vm, WebListBoxDataChange change)
    {
        // The tag is retained before wrapping and released by the instance's finalizer. If Create
        // throws, the catch releases it at once, so each retain is matched by exactly one release.
        vm.RetainValueForNativeStorage(change.Tag);
        try { return Create(vm, "ListBoxDataChange", change, () => vm.ReleaseValueFromNativeStorage(change.Tag)); }
        catch { vm.ReleaseValueFromNativeStorage(change.Tag); throw; }
    }
    /// <summary>
    /// Fails with InvalidOperationException when the value is not an object, has no attached state,
    /// or carries state of another type. Guard then raises it as the script
    /// InvalidOperationException.
    /// </summary>
    public static T Get<T>(Value value)
    {
        if (!value.IsObject || !States.TryGetValue(value.AsObject, out var state) || state is not T typed)
            throw new InvalidOperationException("The ListBox value has not been initialised.");
        return typed;
    }
    /// <summary>
    /// The checked cast throws OverflowException above int.MaxValue, for example at 2147483648.
    /// Guard turns that into a general script error.
    /// </summary>
    public static int Column(Value value) => checked((int)NonNegative(value));
    /// <summary>
    /// Returns the script integer as a long. Negative values throw ArgumentOutOfRangeException,
    /// which Guard handles as an ArgumentException.
    /// </summary>
    private static long NonNegative(Value value)
    {
        var number = value.AsInt;
        ArgumentOutOfRangeException.ThrowIfNegative(number, nameof(number));
        return number;
    }
    /// <summary>
    /// Accepts only numbers that name a declared WebListBoxCellType member. Any other non-negative
    /// number throws ArgumentOutOfRangeException.
    /// </summary>
    private static WebListBoxCellType CellType(Value value)
    {
        var number = Column(value);
        if (!Enum.IsDefined((WebListBoxCellType)number)) throw new ArgumentOutOfRangeException(nameof(value));
        return (WebListBoxCellType)number;
    }
    /// <summary>
    /// Each element is converted with AsString, so the result matches the array's length and order.
    /// </summary>
    public static string[] Strings(Value value) => value.AsArray.Select(item => item.AsString).ToArray();
    public static Value StringArray(VM.VM vm, IEnumerable<string> values) => vm.CreateArray(values.Select(Value.Str).ToList());
    public static Value Integers(VM.VM vm, IEnumerable<long> values) => vm.CreateArray(values.Select(Value.Int).ToList());
    /// <summary>
    /// Converts the expected native failures into RuntimeError with no source location. Any other
    /// exception type propagates unchanged.
    /// </summary>
    public static Value Guard(Func<Value> action)
    {
        try { return action(); }
        catch (WebListBoxBatchBudgetException error) { throw new RuntimeError(error.Message, Telsaren.Compiler.SourceLocation.None, ErrorCategory.General) { HostPayload = error }; }
        catch (ArgumentException error) { throw new RuntimeError(error.Message, Telsaren.Compiler.SourceLocation.None, ErrorCategory.General); }
        catch (InvalidOperationException error) { throw new RuntimeError(error.Message, Telsaren.Compiler.SourceLocation.None, ErrorCategory.General, "InvalidOperationException"); }
        catch (OverflowException error) { throw new RuntimeError(error.Message, Telsaren.Compiler.SourceLocation.None, ErrorCategory.General); }
    }
}

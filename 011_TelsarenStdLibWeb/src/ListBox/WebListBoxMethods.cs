/*
 * Connects the script-level ListBox object to a per-instance WebListBoxData that is kept in the
 * web session state. Register installs native properties, setters and methods, and every one of
 * them resolves its receiver through GetData. GetData creates the data on first use and wires
 * callbacks that enqueue invalidation patches and control events. Virtual rows and data changes
 * call the script's single RowsRequested or DataChangeRequested handler through InvokeProvider.
 * The async methods return a VM task from StartTask that completes once; values passed into native
 * storage stay retained until that completion releases them.
 */
using Telsaren.Compiler;
using Telsaren.VM;
namespace Telsaren.StdLib.Web.ListBox;

internal static class WebListBoxMethods
{
    /// <summary>
    /// Registers members under "ListBox" with an argument count that excludes the receiver in
    /// args[0]. One name can be registered at several counts, as AddRow, SelectRow, Refresh and
    /// ColumnVisible are. The local helpers at the end capture vm and session.
    /// </summary>
    public static void Register(Telsaren.VM.VM vm, WebRuntimeSession session)
    {
        WebListBoxValues.Register(vm);
        // Calling Data here forces GetData to create and wire the list's state when the object is
        // constructed, and the receiver is returned unchanged.
        Function("Constructor", 0, args => { Data(args[0]); return args[0]; });
        Property("ColumnCount", data => Value.Int(data.Columns.Count));
        Setter("ColumnCount", (data, value) => data.SetColumnCount(value.AsInt));
        Property("RowHeight", data => Value.Int(data.RowHeight));
        Setter("RowHeight", (data, value) => data.SetRowHeight(value.AsInt));
        Property("HeaderHeight", data => Value.Int(data.HeaderHeight));
        Setter("HeaderHeight", (data, value) => data.SetHeaderHeight(value.AsInt));
        Property("FrozenColumnCount", data => Value.Int(data.FrozenColumnCount));
        Setter("FrozenColumnCount", (data, value) => data.SetFrozenColumnCount(value.AsInt));
        Property("ScrollX", data => Value.Int(data.ScrollX));
        Setter("ScrollX", (data, value) => data.SetScrollX(value.AsInt));
        Property("ScrollY", data => Value.Int(data.ScrollY));
        Setter("ScrollY", (data, value) => data.SetScrollY(value.AsInt));
        Property("ColumnWidths", data => Value.Str(data.ColumnWidths));
        Setter("ColumnWidths", (data, value) => data.SetColumnWidths(value.AsString));
        Property("RowCount", data => Value.Int(data.RowCount));
        Property("SelectedRowCount", data => Value.Int(data.Selection.Count));
        Property("SelectedRowIndex", data => Value.Int(data.Selection.First));
        // MaterialiseSelection expands every selected range into individual indexes, so this can
        // be large; it throws when the count exceeds Array.MaxLength.
        Property("SelectedRowIndexes", data => WebListBoxValues.Integers(vm, MaterialiseSelection(data.Selection)));
        Property("Selection", data => WebListBoxValues.Selection(vm, data.Selection));
        // Gives an empty string when there are no columns or the first selected row is not
        // resident (ResidentRow returns null); otherwise gives the text of cell 0.
        Property("SelectedRowText", data => Value.Str(data.Columns.Count == 0 ? "" : data.ResidentRow(data.Selection.First)?.Text(0) ?? ""));
        Property("SelectionMode", data => Value.Int(data.Multiple ? 1 : 0));
        // A string value selects multiple mode only for "Multiple" in any case, and any other
        // string selects single mode. An integer must be 0 or 1, and anything else throws.
        Setter("SelectionMode", (data, value) => { if (value.IsString) data.SetMultiple(value.AsString.Equals("Multiple", StringComparison.OrdinalIgnoreCase)); else if (value.AsInt is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(value)); else data.SetMultiple(value.AsInt == 1); });
        // An index in range replaces the selection with that single row; -1, or any index at or
        // past RowCount, clears the selection.
        Setter("SelectedRowIndex", (data, value) => data.SetSelection(value.AsInt >= 0 && value.AsInt < data.RowCount ? WebListBoxSelection.Range(value.AsInt, value.AsInt) : WebListBoxSelection.Empty));
        Property("TopVisibleRowIndex", data => Value.Int(data.TopVisibleRowIndex));
        Setter("TopVisibleRowIndex", (data, value) => data.ScrollToRow(value.AsInt));
        Property("SortedColumnIndex", data => Value.Int(data.SortedColumn));
        Property("SortAscending", data => Value.Bool(data.SortAscending));
        // Encodes 0 when no column is sorted (SortedColumn below zero), 1 for ascending and 2 for
        // descending.
        Property("SortDirection", data => Value.Int(data.SortedColumn < 0 ? 0 : data.SortAscending ? 1 : 2));
        Property("IsVirtual", data => Value.Bool(data.IsVirtual));
        Property("IsLoading", data => Value.Bool(data.IsLoading));
        Property("LoadError", data => Value.Str(data.LoadError));
        Property("Width", data => Value.Int(data.Width));
        Property("Height", data => Value.Int(data.Height));
        Function("AddRow", 0, args => Value.Int(Data(args[0]).AddRow(Array.Empty<string>())));
        // An array argument becomes one string per cell; any other value becomes a one-cell row
        // holding its string form.
        Function("AddRow", 1, args => Value.Int(Data(args[0]).AddRow(args[1].IsArray ? WebListBoxValues.Strings(args[1]) : [args[1].AsString])));
        Action("InsertRow", 2, args => Data(args[0]).InsertRow(args[1].AsInt, WebListBoxValues.Strings(args[2])));
        // Unlike InsertRow, which takes an array of cell texts, this inserts a row with a single
        // cell.
        Action("AddRowAt", 2, args => Data(args[0]).InsertRow(args[1].AsInt, [args[2].AsString]));
        Action("RemoveRow", 1, args => Data(args[0]).RemoveRow(args[1].AsInt));
        Action("RemoveAllRows", 0, args => Data(args[0]).ClearRows());
        Function("RowTextAt", 1, args => Value.Str(Data(args[0]).Columns.Count == 0 ? "" : Data(args[0]).ResidentRow(args[1].AsInt)?.Text(0) ?? ""));
        // A row that is not resident yields Nothing instead of throwing.
        Function("RowTag", 1, args => Data(args[0]).ResidentRow(args[1].AsInt)?.Tag ?? Value.NothingValue);
        Action("SetRowTag", 2, args => Data(args[0]).EditRow(args[1].AsInt, row => row.Tag = args[2]));
        Function("CellTextAt", 2, args => Cell(args, (row, column) => Value.Str(row.Text(column)), Value.Str("")));
        Function("CellChecked", 2, args => Cell(args, (row, column) => Value.Bool(row.Checked(column)), Value.False));
        Function("CellTagAt", 2, args => Cell(args, (row, column) => row.CellTag(column), Value.NothingValue));
        Function("CellTypeAt", 2, args => Value.Int((long)Data(args[0]).CellType(args[1].AsInt, args[2].AsInt)));
        StatefulCellAction("SetCellText", (row, column, value) => row.SetText(column, value.AsString));
        StatefulCellAction("SetCellChecked", (row, column, value) => row.SetChecked(column, value.AsBool));
        StatefulCellAction("SetCellTag", (row, column, value) => row.SetCellTag(column, value));
        // CellType validation runs inside the edit, so an invalid type with an out-of-range column
        // is ignored without an error.
        StatefulCellAction("SetCellType", (row, column, value) => row.SetType(column, CellType(value)));
        // Setting the type to null clears the cell's own type. An out-of-range column index is
        // ignored.
        Action("ClearCellType", 2, args => Data(args[0]).EditRow(args[1].AsInt, row => { if (args[2].AsInt >= 0 && args[2].AsInt < row.CellCount) row.SetType((int)args[2].AsInt, null); }));
        Function("ColumnTag", 1, args => Data(args[0]).Column(args[1].AsInt)?.Tag ?? Value.NothingValue);
        Action("SetColumnTag", 2, args => Data(args[0]).SetColumnTag(args[1].AsInt, args[2]));
        Function("ColumnType", 1, args => Value.Int((long)(Data(args[0]).Column(args[1].AsInt)?.Type ?? WebListBoxCellType.Normal)));
        // The type is validated before ChangeColumn, so an invalid type throws whether or not the
        // column exists.
        Action("SetColumnType", 2, args => { var type = CellType(args[2]); Data(args[0]).ChangeColumn(args[1].AsInt, column => column.Type = type); });
        Function("HeaderText", 1, args => Value.Str(Data(args[0]).Column(args[1].AsInt)?.Header ?? ""));
        // The limit counts UTF-8 bytes, not characters: 30000 characters that take three bytes
        // each make 90000 bytes and are rejected.
        Action("SetHeaderText", 2, args => { if (System.Text.Encoding.UTF8.GetByteCount(args[2].AsString) > 65536) throw new ArgumentOutOfRangeException("text"); Data(args[0]).ChangeColumn(args[1].AsInt, column => column.Header = args[2].AsString); });
        Function("ColumnVisible", 1, args => Value.Bool(Data(args[0]).Column(args[1].AsInt)?.Visible ?? false));
        Action("ColumnVisible", 2, args => Data(args[0]).SetColumnVisible(args[1].AsInt, args[2].AsBool));
        Function("ColumnTextAlignment", 1, args => Value.Int(Data(args[0]).Column(args[1].AsInt)?.Alignment ?? 0));
        // Out-of-range alignments are clamped, not rejected: -5 becomes 0 and 7 becomes 2.
        Action("ColumnTextAlignment", 2, args => Data(args[0]).ChangeColumn(args[1].AsInt, column => column.Alignment = (int)Math.Clamp(args[2].AsInt, 0L, 2L)));
        Action("Sort", 2, args => { var data = Data(args[0]); data.Sort(WebListBoxValues.Column(args[1]), args[2].AsBool); });
        Action("ClearSort", 0, args => Data(args[0]).ClearSort());
        Action("ClearSelection", 0, args => Data(args[0]).SetSelection(WebListBoxSelection.Empty));
        Action("DeselectAll", 0, args => Data(args[0]).SetSelection(WebListBoxSelection.Empty));
        // An index outside 0..RowCount-1 leaves the selection as it is.
        Action("DeselectRow", 1, args => { var data = Data(args[0]); var index = args[1].AsInt; if (index >= 0 && index < data.RowCount) data.SetSelection(data.Selection.Excluding(index, index)); });
        // In single-selection mode this does nothing.
        Action("SelectAll", 0, args => { var data = Data(args[0]); if (data.Multiple) data.SetSelection(WebListBoxSelection.All(data.RowCount)); });
        Action("SelectRow", 1, args => Select(Data(args[0]), args[1].AsInt, false));
        Action("SelectRow", 2, args => Select(Data(args[0]), args[1].AsInt, args[2].AsBool));
        Action("SetSelection", 1, args => Data(args[0]).SetSelection(WebListBoxValues.Get<WebListBoxSelection>(args[1])));
        Function("SelectedRowIndex", 1, args => Value.Int(Data(args[0]).Selection.IndexAt(args[1].AsInt)));
        Function("SelectedIndexes", 2, args => WebListBoxValues.Integers(vm, Data(args[0]).Selection.Slice(args[1].AsInt, args[2].AsInt)));
        Action("ScrollToRow", 1, args => Data(args[0]).ScrollToRow(args[1].AsInt));
        Function("RowAtPoint", 2, args => Value.Int(Data(args[0]).RowAtPoint(args[1].AsNumber, args[2].AsNumber)));
        Function("CellAtPoint", 2, args => { var hit = Data(args[0]).CellAtPoint(args[1].AsNumber, args[2].AsNumber); return hit is { } value ? WebListBoxValues.CellHit(vm, value) : Value.NothingValue; });
        Action("Refresh", 0, args => Data(args[0]).Refresh());
        // All four region values must be finite, and width and height (args 3 and 4) must not be
        // negative. After validation the whole list is refreshed.
        Action("Refresh", 4, args => { for (var index = 1; index <= 4; index++) if (!double.IsFinite(args[index].AsDouble)) throw new ArgumentOutOfRangeException("region"); if (args[3].AsDouble < 0 || args[4].AsDouble < 0) throw new ArgumentOutOfRangeException("region"); Data(args[0]).Refresh(); });
        Action("RefreshRow", 1, args => { var data = Data(args[0]); if (args[1].AsInt >= 0 && args[1].AsInt < data.RowCount) data.Refresh(); });
        // A full refresh happens when at least one index is in range. An empty array, or one with
        // only out-of-range indexes, does nothing.
        Action("RefreshRows", 1, args => { var data = Data(args[0]); if (args[1].AsArray.Any(value => value.AsInt >= 0 && value.AsInt < data.RowCount)) data.Refresh(); });
        Function("PaintValue", 2, args => Value.Str(Data(args[0]).ResidentRow(args[1].AsInt)?.PaintValue(args[2].AsString) ?? ""));
        Action("SetPaintValue", 3, args => Data(args[0]).EditRow(args[1].AsInt, row => row.SetPaintValue(args[2].AsString, args[3].AsString)));
        // The handler check comes first, so the list is not switched to virtual rows unless
        // exactly one RowsRequested handler is attached.
        Action("UseVirtualRows", 1, args => { RequireHandler(args[0], "RowsRequested"); Data(args[0]).UseVirtualRows(args[1].AsInt); });
        Action("UseStoredRows", 0, args => Data(args[0]).UseStoredRows());
        Action("ReloadRows", 1, args => { RequireHandler(args[0], "RowsRequested"); Data(args[0]).ReloadRows(args[1].AsInt); });
        Action("InvalidateRows", 2, args => Data(args[0]).InvalidateRows(args[1].AsInt, args[2].AsInt));
        // The read range is validated before the task exists, so a bad range throws at the call.
        // Errors reported later fault the task instead, and on success the loaded rows become a
        // script array.
        Function("ReadRowsAsync", 2, args => { Data(args[0]).ValidateReadOperation(args[1].AsInt, args[2].AsInt); return StartTask(vm, args[0], complete => Data(args[0]).ReadRows(args[1].AsInt, args[2].AsInt, (rows, error) => { if (error is not null) complete(Value.NothingValue, error); else complete(vm.CreateArray(rows.Select(row => WebListBoxValues.Row(vm, row)).ToList()), null); })); });
        // args[1] is passed as the owned argument, so the change value stays retained until the
        // task completes.
        Function("ApplyDataChangeAsync", 1, args => { RequireHandler(args[0], "DataChangeRequested"); var change = WebListBoxValues.Get<WebListBoxDataChange>(args[1]); Data(args[0]).ValidateChangeOperation(change); return StartTask(vm, args[0], complete => Data(args[0]).ApplyDataChange(change, (accepted, error) => complete(Value.Bool(accepted), error)), args[1]); });
        WebListBoxData Data(Value receiver) => GetData(vm, session, receiver.AsObject);
        // The receiver is read outside Guard, and only the getter's work runs inside it.
        void Property(string name, Func<WebListBoxData, Value> get) => vm.RegisterNativeProperty("ListBox", name, (_, args) => { var receiver = args[0]; return WebListBoxValues.Guard(() => get(Data(receiver))); });
        // A setter returns the assigned value as the expression's result.
        void Setter(string name, Action<WebListBoxData, Value> set) => vm.RegisterNativePropertySetter("ListBox", name, (_, args) => { var receiver = args[0]; var value = args[1]; return WebListBoxValues.Guard(() => { set(Data(receiver), value); return value; }); });
        void Action(string name, int count, Action<Value[]> body) => Function(name, count, args => { body(args); return Value.NothingValue; });
        // The arguments are copied into an array that the body's closures capture, including
        // EditRow callbacks and the deferred begin action in StartTask.
        void Function(string name, int count, Func<Value[], Value> body) => vm.RegisterNativeMethod("ListBox", name, count, (callerVm, rawArgs) => { var args = rawArgs.ToArray(); return WebListBoxValues.Guard(() => body(args)); });
        // Cell edits go through EditRow, and a column outside the row's CellCount is skipped
        // without an error.
        void StatefulCellAction(string name, Action<WebListBoxRow, int, Value> edit) => Action(name, 3, args => { var data = Data(args[0]); var column = args[2].AsInt; data.EditRow(args[1].AsInt, row => { if (column >= 0 && column < row.CellCount) edit(row, (int)column, args[3]); }); });
        // Returns the fallback when the column does not exist or the row is not resident, and only
        // then reads the cell.
        Value Cell(Value[] args, Func<WebListBoxRow, int, Value> get, Value fallback) { var data = Data(args[0]); var column = args[2].AsInt; if (data.Column(column) is null) return fallback; var row = data.ResidentRow(args[1].AsInt); return row is null ? fallback : get(row, (int)column); }
    }

    /// <summary>
    /// Creates the list data on the first request for an instance and caches it in the session
    /// state, so later calls get the same object. The first call also marks the state as a ListBox
    /// if it is not one yet.
    /// </summary>
    internal static WebListBoxData GetData(Telsaren.VM.VM vm, WebRuntimeSession session, TelsarenInstance instance)
    {
        var state = session.GetOrCreateState(instance);
        if (state.ListBoxData is not null) return state.ListBoxData;
        if (!state.IsListBox)
            state.Initialise("ListBox");
        var receiver = Value.Obj(instance);
        // Invalidation always enqueues a patch, while SelectionChanged is raised only when this
        // instance is the active control.
        var data = new WebListBoxData(vm.RetainValueForNativeStorage, vm.ReleaseValueFromNativeStorage,
            () => session.EnqueueCommandPatchForActiveControl(instance, WebPatchOperationKind.InvalidateListBox),
            () => { if (session.IsActiveControl(instance)) session.EnqueueControlEvent(instance, "ListBox", "SelectionChanged", null); });
        state.ListBoxData = data;
        // The finalizer disposes the data when the script object is collected.
        vm.RegisterNativeFinalizer(instance, (_, _) => data.Dispose());
        // Holds the handlers that InvokeProvider is running right now; IsExecutingProvider checks
        // it, which lets the data tell when it is being called from inside a provider.
        var activeProviders = new List<Value>();
        data.IsExecutingProvider = () => vm.IsExecutingEventHandlerForHost(receiver, activeProviders);
        data.RequestRows = (request, complete) => InvokeProvider(vm, activeProviders, receiver, "RowsRequested", WebListBoxValues.Create(vm, "ListBoxRowsRequest", request), complete, request.CancellationToken);
        data.RequestDataChange = (request, complete) => InvokeProvider(vm, activeProviders, receiver, "DataChangeRequested", WebListBoxValues.Create(vm, "ListBoxDataChangeRequest", request), complete, request.CancellationToken);
        data.RowsLoaded = (first, count) => session.EnqueueControlEvent(instance, "ListBox", "RowsLoaded", Value.Int(first), Value.Int(count));
        data.DataLoadFailed = message => session.EnqueueControlEvent(instance, "ListBox", "DataLoadFailed", Value.Str(message));
        data.DataChanged = (change, selection) =>
        {
            // Text and checkbox changes raise CellEdited with the row index and column.
            if (change.Kind is WebListBoxDataChangeKind.SetText or WebListBoxDataChangeKind.SetChecked)
                session.EnqueueControlEvent(instance, "ListBox", "CellEdited", Value.Int(change.Index), Value.Int(change.Column));
            // Every change kind other than Reorder ends here.
            if (change.Kind != WebListBoxDataChangeKind.Reorder)
                return;
            session.EnqueueControlEvent(instance, "ListBox", "RowsReordered", WebListBoxValues.Selection(vm, change.RowSelection!), Value.Int(change.BeforeRow));
            // RowsDragReordered needs the fully expanded index list, so it is built only when a
            // handler is attached.
            if (HandlerCount(receiver, "RowsDragReordered") > 0)
                session.EnqueueControlEvent(instance, "ListBox", "RowsDragReordered", WebListBoxValues.Integers(vm, MaterialiseSelection(change.RowSelection!)), Value.Int(change.BeforeRow));
        };
        return data;
    }

    /// <summary>
    /// Calls the named provider handler with a request and reports the outcome through complete
    /// once. The handler and request stay retained, and the handler stays listed in
    /// activeProviders, until that report.
    /// </summary>
    private static void InvokeProvider(Telsaren.VM.VM vm, List<Value> activeProviders, Value receiver, string name, Value request, Action<Exception?> complete, CancellationToken cancellation)
    {
        // A missing or duplicated handler is reported through complete instead of being thrown to
        // the caller.
        try { RequireHandler(receiver, name); } catch (Exception error) { complete(error); return; }
        var field = EventRuntimeNames.EventField("ListBox", name);
        receiver.AsObject.TryGetField(field, out var container);
        // RequireHandler has confirmed that exactly one handler exists, so index 0 is that
        // handler.
        var handler = container.AsArray[0];
        activeProviders.Add(handler);
        vm.RetainValueForNativeStorage(handler);
        vm.RetainValueForNativeStorage(request);
        var finished = false;
        void Finish(Exception? error)
        {
            // The finished flag makes later completions do nothing, so complete runs once and each
            // retained value is released once.
            if (finished) return;
            finished = true;
            activeProviders.Remove(handler);
            // A RuntimeError that carries a WebListBoxBatchBudgetException payload is passed on as
            // the payload itself. The releases sit in finally, so they happen even if complete
            // throws.
            try { complete(error is RuntimeError { HostPayload: WebListBoxBatchBudgetException payload } ? payload : error); }
            finally
            {
                vm.ReleaseValueFromNativeStorage(request);
                vm.ReleaseValueFromNativeStorage(handler);
            }
        }

        // Hosted web execution runs the handler asynchronously, and a cancelled run is reported as
        // an OperationCanceledException for the given token.
        if (vm.IsHostedWebExecution || vm.HostedWebWorkAvailable is not null)
        {
            vm.BeginInvokeEventForHostedWeb(receiver, "ListBox", name, [request], (_, error, cancelled) => Finish(cancelled ? new OperationCanceledException(cancellation) : error), cancellation);
            return;
        }

        // Otherwise the handler runs synchronously, and any exception it throws is caught and
        // passed to Finish.
        Exception? synchronousError = null;
        try { vm.InvokeEventForHost(receiver, "ListBox", name, [request], default); }
        catch (Exception error) { synchronousError = error; }
        Finish(synchronousError);
    }

    /// <summary>
    /// Creates a host task and returns it at once, while begin runs later from the VM callback
    /// queue.
    /// </summary>
    private static Value StartTask(Telsaren.VM.VM vm, Value receiver, Action<Action<Value, Exception?>> begin, Value ownedArgument = default)
    {
        var task = vm.CreateTaskForHost();
        var taskValue = Value.Task(task);
        // The task, receiver and owned argument are retained until Complete releases them; the
        // default owned argument is retained and released the same way.
        vm.RetainValueForNativeStorage(taskValue); vm.RetainValueForNativeStorage(receiver); vm.RetainValueForNativeStorage(ownedArgument);
        // The pending async operation registered here is balanced by the CompletePendingAsyncOp
        // call in Complete's finally block.
        vm.RegisterPendingAsyncOp();
        vm.EnqueueCallback(_ =>
        {
            var completed = false;
            // The completed flag makes only the first result or error count.
            void Complete(Value result, Exception? error)
            {
                if (completed) return;
                completed = true;
                try
                {
                    // Cancellation cancels the task, any other error faults it, and a result is
                    // retained before completing it.
                    if (error is OperationCanceledException) { task.Cancel(); return; }
                    if (error is not null) { task.Fault(ToRuntimeError(error)); return; }
                    vm.RetainValueForNativeStorage(result); task.Complete(result);
                }
                finally
                {
                    vm.CompletePendingAsyncOp(); vm.ReleaseValueFromNativeStorage(ownedArgument); vm.ReleaseValueFromNativeStorage(receiver); vm.ReleaseValueFromNativeStorage(taskValue);
                }
            }
            // An exception from begin completes the task with that error only if nothing has
            // completed it yet; after completion the exception propagates.
            try { begin(Complete); } catch (Exception error) when (!completed) { Complete(Value.NothingValue, error); }
        });
        return taskValue;
    }

    /// <summary>
    /// Argument and overflow exceptions map to InvalidArgument; InvalidOperationException keeps its
    /// type name as the error's extra tag.
    /// </summary>
    private static RuntimeError ToRuntimeError(Exception error)
        => error as RuntimeError ?? new RuntimeError(error.Message, SourceLocation.None, error is ArgumentException or OverflowException ? ErrorCategory.InvalidArgument : ErrorCategory.General, error is InvalidOperationException ? "InvalidOperationException" : null);

    private static int HandlerCount(Value receiver, string name)
        => receiver.AsObject.TryGetField(EventRuntimeNames.EventField("ListBox", name), out var container) && container.IsArray ? container.AsArray.Count : 0;

    private static void RequireHandler(Value receiver, string name)
    {
        var count = HandlerCount(receiver, name);
        // Zero handlers and two or more handlers both throw.
        if (count != 1) throw new InvalidOperationException($"ListBox requires exactly one {name} handler.");
    }

    private static WebListBoxCellType CellType(Value value)
    {
        var raw = value.AsInt;
        // Accepts only 0, 1 or 2, which cast directly to the cell type enum.
        return raw is < 0 or > 2 ? throw new ArgumentOutOfRangeException(nameof(value)) : (WebListBoxCellType)raw;
    }

    private static void Select(WebListBoxData data, long index, bool add)
    {
        // An out-of-range index leaves the selection unchanged.
        if (index < 0 || index >= data.RowCount) return;
        // Adding to the selection works only in multiple mode; otherwise the row replaces the
        // whole selection.
        data.SetSelection(add && data.Multiple ? data.Selection.Including(index, index) : WebListBoxSelection.Range(index, index));
    }

    /// <summary>
    /// This is an iterator, so the size check runs when enumeration starts, not when the method is
    /// called.
    /// </summary>
    private static IEnumerable<long> MaterialiseSelection(WebListBoxSelection selection)
    {
        if (selection.Count > Array.MaxLength)
            throw new InvalidOperationException("The selected-index array exceeds the runtime allocation range. Use Selection or SelectedIndexes to read bounded slices.");
        foreach (var range in selection.Ranges)
            for (var index = range.FirstRow; index <= range.LastRow; index++) yield return index;
    }
}

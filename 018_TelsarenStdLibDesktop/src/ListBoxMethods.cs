/*
 * Implements the script ListBox on an Avalonia DataGrid. Each row is a ListBoxRowData, and the
 * columns bind to its cells through index paths such as "[0]". The rows live in an observable list
 * that serves as the grid's ItemsSource. ListBoxState holds the grid, rows, headers, column
 * settings and the selection the programme has accepted. Every script method and property goes
 * through Method, Property or Read, which find the receiver's state and run the body synchronously
 * on the UI thread. Row edits and selection writes run inside ListBoxSelectionMethods'
 * programmatic scope, and BuildColumns recreates all columns whenever headers, column count or
 * widths change.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>One ListBox row: its cells, read by the grid's columns as [0], [1], …, and its tag.</summary>
internal sealed class ListBoxRowData : INotifyPropertyChanged
{
    /// <summary>
    /// A row may hold fewer cells than the grid has columns; the indexer fills the gap with "".
    /// </summary>
    private readonly List<string> _cells;

    /// <summary>
    /// The cells are copied into the row's own list, so growth through SetCell never touches the
    /// caller's sequence.
    /// </summary>
    internal ListBoxRowData(IEnumerable<string> cells) => _cells = cells.ToList();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// For example, a row added with two cells in a three-column grid shows an empty third cell.
    /// </summary>
    public string this[int column] => column < _cells.Count ? _cells[column] : "";

    /// <summary>
    /// Holds a VM value; SetRowTag retains the new tag and releases the old one.
    /// </summary>
    internal Value Tag { get; set; } = Value.NothingValue;

    /// <summary>
    /// Grows the row with empty cells as needed: setting column 3 on the row ["a"] gives ["a", "",
    /// "", text].
    /// </summary>
    internal void SetCell(int column, string text)
    {
        while (_cells.Count <= column) _cells.Add("");
        _cells[column] = text;
        // "Item[]" is the name bindings listen on for indexer changes, so every "[n]" cell binding
        // on this row re-reads its value.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}

/// <summary>
/// The native side of a ListBox: the grid, its rows, and the selection the programme has accepted
/// (EffectiveSelection), with the bookkeeping ListBoxSelectionMethods keeps while a
/// SelectionChanging handler decides.
/// </summary>
internal sealed class ListBoxState : ControlState
{
    internal ListBoxState(VM.VM vm, TelsarenInstance instance, DataGrid grid)
    {
        Vm = vm;
        Instance = instance;
        DataGrid = grid;
    }

    internal VM.VM Vm { get; }
    internal TelsarenInstance Instance { get; }
    internal DataGrid DataGrid { get; }
    /// <summary>
    /// An observable collection, so inserts and removals show in the grid without resetting
    /// ItemsSource.
    /// </summary>
    internal AvaloniaList<ListBoxRowData> Rows { get; } = [];
    internal List<string> Headers { get; } = [];
    /// <summary>
    /// The row indexes that RowSelected, SelectedRowIndex, SelectedRowIndexes and Text report; this
    /// list can differ from what the grid shows selected at that moment.
    /// </summary>
    internal List<int> EffectiveSelection { get; set; } = [];
    internal ListBoxSelectionDecision? PendingSelectionDecision { get; set; }
    internal Queue<Action> DeferredSelectionWrites { get; } = new();
    internal bool IsRestoringRejectedSelection { get; set; }
    internal bool IsSynchronisingColumnOrder { get; set; }
    internal int ProgrammaticSelectionDepth { get; set; }
    internal int UserSelectionGestureDepth { get; set; }
    internal long SelectionRevision { get; set; }
    /// <summary>
    /// Never below 1: the setter clamps it, and Insert raises it to fit a row with more cells.
    /// </summary>
    internal int ColumnCount { get; set; } = 1;
    /// <summary>
    /// Comma-separated widths, turned into column lengths by ParseWidth.
    /// </summary>
    internal string ColumnWidths { get; set; } = "";
}

/// <summary>The ListBox control on a DataGrid: rows, cells, headers, columns and the selection.</summary>
internal static class ListBoxMethods
{
    internal static void Register(VM.VM vm)
    {
        var listBox = new TelsarenClass("ListBox");
        vm.TryGetGlobal("Control", out var control);
        listBox.InheritFrom(control.AsClass);
        // The events must be declared before the class is registered, so scripts can attach
        // handlers to them.
        foreach (var eventName in new[] { "SelectionChanged", "SelectionChanging", "CellPressed", "CellDoublePressed" })
            listBox.DeclareEvent(eventName);
        vm.RegisterBuiltInClass(listBox);
        ListBoxSelectionChangingDataMethods.Register(vm);

        vm.RegisterNativeMethod("ListBox", "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            var state = Dispatcher.UIThread.Invoke(() => Create(v, instance));
            ControlMethods.AttachWithEvents(v, instance, state);
            return Value.NothingValue;
        });
        // Takes an array, with strings used as-is and other values converted through ToString, or
        // a single string. Returns the new row's index, which is the old row count.
        Method(vm, "AddRow", 1, (state, args) => Value.Int(Insert(state, state.Rows.Count, args[1].IsArray
            ? args[1].AsArray.Select(cell => cell.IsString ? cell.AsString : cell.ToString()).ToArray()
            : [ControlMethods.RequireStringPropertyValue(args[1], "ListBox", "text")])));
        // The bound is count + 1, so the index may equal the row count and append the row.
        Method(vm, "InsertRow", 2, (state, args) =>
        {
            Insert(state, RequireIndex(args[1], state.Rows.Count + 1, "row"), [ControlMethods.RequireStringPropertyValue(args[2], "ListBox", "text")]);
            return Value.NothingValue;
        });
        Method(vm, "RemoveRowAt", 1, (state, args) =>
        {
            var index = RequireIndex(args[1], state.Rows.Count, "row");
            // Removing a row can change the grid's selection, so the removal runs inside the
            // programmatic-selection scope.
            using (ListBoxSelectionMethods.EnterProgrammaticSelection(state)) state.Rows.RemoveAt(index);
            return Value.NothingValue;
        });
        Method(vm, "RemoveAllRows", 0, (state, _) =>
        {
            using (ListBoxSelectionMethods.EnterProgrammaticSelection(state)) state.Rows.Clear();
            return Value.NothingValue;
        });
        // The column bound is int.MaxValue, so any non-negative column is accepted, and columns
        // past the row's cells read "".
        Method(vm, "CellTextAt", 2, (state, args) =>
            Value.Str(state.Rows[RequireIndex(args[1], state.Rows.Count, "row")][RequireIndex(args[2], int.MaxValue, "column")]));
        Method(vm, "SetCellText", 3, (state, args) =>
        {
            state.Rows[RequireIndex(args[1], state.Rows.Count, "row")].SetCell(RequireIndex(args[2], int.MaxValue, "column"),
                ControlMethods.RequireStringPropertyValue(args[3], "ListBox", "text"));
            return Value.NothingValue;
        });
        Method(vm, "RowTagAt", 1, (state, args) => state.Rows[RequireIndex(args[1], state.Rows.Count, "row")].Tag);
        Method(vm, "SetRowTag", 2, (state, args) =>
        {
            var row = state.Rows[RequireIndex(args[1], state.Rows.Count, "row")];
            // The new tag is retained before the old one is released, so setting the same value
            // again does not release it first.
            state.Vm.RetainValueForNativeStorage(args[2]);
            state.Vm.ReleaseValueFromNativeStorage(row.Tag);
            row.Tag = args[2];
            return Value.NothingValue;
        });
        Method(vm, "HeaderText", 1, (state, args) =>
        {
            var column = RequireIndex(args[1], int.MaxValue, "column");
            return Value.Str(column < state.Headers.Count ? state.Headers[column] : "");
        });
        Method(vm, "SetHeaderText", 2, (state, args) =>
        {
            var column = RequireIndex(args[1], int.MaxValue, "column");
            while (state.Headers.Count <= column) state.Headers.Add("");
            state.Headers[column] = ControlMethods.RequireStringPropertyValue(args[2], "ListBox", "text");
            BuildColumns(state);
            return Value.NothingValue;
        });
        // Checks the accepted selection, not the grid's live one.
        Method(vm, "RowSelected", 1, (state, args) => Value.Bool(state.EffectiveSelection.Contains(RequireIndex(args[1], state.Rows.Count, "row"))));
        Method(vm, "SelectRow", 1, (state, args) =>
        {
            var row = RequireIndex(args[1], state.Rows.Count, "row");
            // In multiple mode the row is added to the accepted selection, and Apply later drops
            // duplicates; in single mode it replaces the selection.
            Select(state, state.DataGrid.SelectionMode == DataGridSelectionMode.Extended ? [.. state.EffectiveSelection, row] : [row]);
            return Value.NothingValue;
        });
        Method(vm, "DeselectAll", 0, (state, _) =>
        {
            Select(state, []);
            return Value.NothingValue;
        });
        // Read-only: no setter is registered.
        vm.RegisterNativeProperty("ListBox", "RowCount", (_, args) => Read(args[0], state => Value.Int(state.Rows.Count)));
        Property(vm, "ColumnCount", state => Value.Int(state.ColumnCount), (state, value) =>
        {
            // The long is cast to int, and values below 1 become 1.
            state.ColumnCount = Math.Max(1, (int)ControlMethods.RequireIntPropertyValue(value, "ListBox", "ColumnCount"));
            BuildColumns(state);
        });
        Property(vm, "ColumnWidths", state => Value.Str(state.ColumnWidths), (state, value) =>
        {
            state.ColumnWidths = ControlMethods.RequireStringPropertyValue(value, "ListBox", "ColumnWidths");
            BuildColumns(state);
        });
        // Reads the first accepted row, or -1 when none is selected.
        Property(vm, "SelectedRowIndex", state => Value.Int(state.EffectiveSelection.Count > 0 ? state.EffectiveSelection[0] : -1), (state, value) =>
        {
            var row = (int)ControlMethods.RequireIntPropertyValue(value, "ListBox", "SelectedRowIndex");
            // -1 is allowed and clears the selection.
            if (row < -1 || row >= state.Rows.Count)
                throw new RuntimeError($"ListBox row {row} is out of range.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
            Select(state, row < 0 ? [] : [row]);
        });
        vm.RegisterNativeProperty("ListBox", "SelectedRowIndexes", (v, args) =>
        {
            // The copy is taken on the UI thread, and the script array is built from it
            // afterwards.
            var rows = Read(args[0], state => state.EffectiveSelection.ToList());
            return v.CreateArray(rows.Select(index => Value.Int(index)).ToList());
        });
        Property(vm, "Text", state => Value.Str(state.EffectiveSelection.Count > 0 ? state.Rows[state.EffectiveSelection[0]][0] : ""), (state, value) =>
        {
            var text = ControlMethods.RequireStringPropertyValue(value, "ListBox", "Text");
            // Empty text clears the selection. Otherwise the first row whose first cell matches
            // exactly is selected, and no match also clears the selection.
            var row = text.Length == 0 ? -1 : state.Rows.ToList().FindIndex(r => r[0] == text);
            Select(state, row < 0 ? [] : [row]);
        });
        Property(vm, "SelectionMode", state => DesktopEnumMethods.ValueOf("SelectionMode",
            state.DataGrid.SelectionMode == DataGridSelectionMode.Extended ? "Multiple" : "Single"), (state, value) =>
        {
            // SelectionMode is SegmentedButtonMethods' enum: Single 0, Multiple 1; the designer writes the name.
            var multiple = value.IsString ? value.AsString.Equals("Multiple", StringComparison.OrdinalIgnoreCase) : value.IsInt && value.AsInt == 1;
            // Changing the mode does not rewrite the accepted selection here.
            state.DataGrid.SelectionMode = multiple ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single;
        });
        Flag(vm, "HasHeaders", g => g.HeadersVisibility != DataGridHeadersVisibility.None,
            (g, on) => g.HeadersVisibility = on ? DataGridHeadersVisibility.Column : DataGridHeadersVisibility.None);
        // Reads true for any non-default thickness; on sets a thickness of 1.
        Flag(vm, "HasBorder", g => g.BorderThickness != default, (g, on) => g.BorderThickness = on ? new Thickness(1) : default);
        Flag(vm, "GridLinesVisible", g => g.GridLinesVisibility != DataGridGridLinesVisibility.None,
            (g, on) => g.GridLinesVisibility = on ? DataGridGridLinesVisibility.All : DataGridGridLinesVisibility.None);
        Flag(vm, "AllowColumnReorder", g => g.CanUserReorderColumns, (g, on) => g.CanUserReorderColumns = on);
        Flag(vm, "AllowColumnResize", g => g.CanUserResizeColumns, (g, on) => g.CanUserResizeColumns = on);
        Flag(vm, "ColumnSortable", g => g.CanUserSortColumns, (g, on) => g.CanUserSortColumns = on);
        // Reads only the left side; a write clamps negatives to 0 and sets all four sides.
        Property(vm, "BorderThickness", state => Value.Int((long)state.DataGrid.BorderThickness.Left),
            (state, value) => state.DataGrid.BorderThickness = new Thickness(Math.Max(0, ControlMethods.RequireIntPropertyValue(value, "ListBox", "BorderThickness"))));
        Property(vm, "BorderColour", state => ControlMethods.ColourValue(state.DataGrid.BorderBrush, Avalonia.Media.Colors.Black),
            (state, value) => state.DataGrid.BorderBrush = new Avalonia.Media.SolidColorBrush(ControlMethods.RequireColourPropertyValue(value, "ListBox", "BorderColour")));
        // An automatic (NaN) height reads as 0, but writes are clamped to at least 1, so writing 0
        // reads back as 1.
        Property(vm, "RowHeight", state => Value.Int(double.IsNaN(state.DataGrid.RowHeight) ? 0 : (long)state.DataGrid.RowHeight),
            (state, value) => state.DataGrid.RowHeight = Math.Max(1, ControlMethods.RequireIntPropertyValue(value, "ListBox", "RowHeight")));
        Property(vm, "HeaderHeight", state => Value.Int(double.IsNaN(state.DataGrid.ColumnHeaderHeight) ? 0 : (long)state.DataGrid.ColumnHeaderHeight),
            (state, value) => state.DataGrid.ColumnHeaderHeight = Math.Max(1, ControlMethods.RequireIntPropertyValue(value, "ListBox", "HeaderHeight")));
    }

    /// <summary>The rows the grid shows selected now, in row order.</summary>
    internal static List<int> ReadLiveSelectedRowIndexes(ListBoxState state, DataGrid grid) =>
        grid.SelectedItems.OfType<ListBoxRowData>().Select(row => state.Rows.IndexOf(row)).Where(index => index >= 0).Order().ToList();

    private static ListBoxState Create(VM.VM vm, TelsarenInstance instance)
    {
        var grid = new DataGrid
        {
            Width = 100, Height = 100,
            AutoGenerateColumns = false, IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            CanUserReorderColumns = true, CanUserResizeColumns = true, CanUserSortColumns = false,
            BorderThickness = new Thickness(1),
        };
        // Applies ControlMethods' explicit-size handling to the grid, so its 100 by 100 default
        // size is kept.
        ControlMethods.AllowExplicitSize(grid);
        DesktopRuntimeTheme.ApplyDataGridBandHeightStyles(grid);
        var state = new ListBoxState(vm, instance, grid) { AvaloniaControl = grid };
        // Binding to the state's list makes the script's row edits appear directly in the grid.
        grid.ItemsSource = state.Rows;
        BuildColumns(state);
        // Every grid selection change, from the user or from code, is passed to
        // ListBoxSelectionMethods.
        grid.SelectionChanged += (_, _) => ListBoxSelectionMethods.HandleNativeSelectionChanged(vm, instance, state, grid);
        grid.CellPointerPressed += (_, e) =>
        {
            // Rows whose data is not one of this list box's rows are ignored.
            var row = e.Row.DataContext is ListBoxRowData data ? state.Rows.IndexOf(data) : -1;
            if (row < 0) return;
            // DisplayIndex is the on-screen position, so after the user reorders columns it can
            // differ from the cell index the column binds to.
            var column = e.Column.DisplayIndex;
            // A click count of two or more queues CellDoublePressed instead of CellPressed; both
            // pass the row and column.
            ControlMethods.QueueEvent(vm, instance, e.PointerPressedEventArgs.ClickCount >= 2 ? "CellDoublePressed" : "CellPressed", Value.Int(row), Value.Int(column));
        };
        return state;
    }

    /// <summary>One text column a ColumnCount, headed by its header text, sized by ColumnWidths; on the UI thread.</summary>
    private static void BuildColumns(ListBoxState state)
    {
        // Split always yields at least one entry, so an empty setting gives one empty width, which
        // ParseWidth turns into 1*. For example, "100, 30%, x" gives 100 px, 30* and 1*.
        var widths = state.ColumnWidths.Split(',', StringSplitOptions.TrimEntries);
        // Rebuilding recreates every column, so widths the user dragged and any column order the
        // user changed are lost.
        state.DataGrid.Columns.Clear();
        for (var column = 0; column < state.ColumnCount; column++)
        {
            state.DataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = column < state.Headers.Count ? state.Headers[column] : "",
                Binding = new Binding($"[{column}]"),
                Width = column < widths.Length ? ParseWidth(widths[column]) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        }
    }

    /// <summary>
    /// A percentage becomes a star weight, not a share of the width: "30%,70%" splits the space in
    /// a 30 to 70 ratio. A plain number is pixels, parsed with the invariant culture so "1.5"
    /// always uses a dot, and anything else becomes 1*.
    /// </summary>
    private static DataGridLength ParseWidth(string width)
    {
        if (width.EndsWith('%') && double.TryParse(width[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
            return new DataGridLength(percent, DataGridLengthUnitType.Star);
        if (double.TryParse(width, NumberStyles.Float, CultureInfo.InvariantCulture, out var pixels))
            return new DataGridLength(pixels);
        return new DataGridLength(1, DataGridLengthUnitType.Star);
    }

    private static int Insert(ListBoxState state, int index, string[] cells)
    {
        using (ListBoxSelectionMethods.EnterProgrammaticSelection(state)) state.Rows.Insert(index, new ListBoxRowData(cells));
        // Columns widen to fit the longest row but never shrink: adding ["a","b","c"] to a
        // one-column list makes ColumnCount 3.
        if (cells.Length > state.ColumnCount)
        {
            state.ColumnCount = cells.Length;
            BuildColumns(state);
        }
        return index;
    }

    /// <summary>Selects the rows as the programme asks; while a SelectionChanging handler decides, the write waits for it.</summary>
    private static void Select(ListBoxState state, List<int> rows)
    {
        // Writes the selection to the grid inside the programmatic scope.
        void Apply()
        {
            using (ListBoxSelectionMethods.EnterProgrammaticSelection(state))
            {
                if (state.DataGrid.SelectionMode == DataGridSelectionMode.Extended)
                {
                    state.DataGrid.SelectedItems.Clear();
                    // Duplicates are dropped and rows are added in order, so [5, 2, 5] selects
                    // rows 2 and 5.
                    foreach (var row in rows.Distinct().Order()) state.DataGrid.SelectedItems.Add(state.Rows[row]);
                }
                else state.DataGrid.SelectedItem = rows.Count > 0 ? state.Rows[rows[^1]] : null;
            }
        }
        // If ListBoxSelectionMethods queues the write while a SelectionChanging handler decides,
        // Apply runs later; otherwise it runs now.
        if (!ListBoxSelectionMethods.TryDeferWriteWhileDeciding(state, Apply)) Apply();
    }

    /// <summary>
    /// count is an exclusive upper bound; a non-integer value is reported as -1 in the error.
    /// </summary>
    private static int RequireIndex(Value value, int count, string what) =>
        value.IsInt && value.AsInt >= 0 && value.AsInt < count
            ? (int)value.AsInt
            : throw new RuntimeError($"ListBox {what} {(value.IsInt ? value.AsInt : -1)} is out of range.", SourceLocation.None, ErrorCategory.IndexOutOfRange);

    /// <summary>
    /// Throws when the receiver has no state or its state is not a ListBoxState.
    /// </summary>
    private static ListBoxState State(Value receiver) =>
        ControlMethods.RequireState(receiver) as ListBoxState ?? throw new RuntimeError("The list box has not been initialised.", SourceLocation.None);

    /// <summary>
    /// The state is resolved on the calling thread, and the body runs on the UI thread while the
    /// caller waits for its result.
    /// </summary>
    private static T Read<T>(Value receiver, Func<ListBoxState, T> read)
    {
        var state = State(receiver);
        return Dispatcher.UIThread.Invoke(() => read(state));
    }

    /// <summary>A ListBox method run on the UI thread with the receiver's state and the call's arguments.</summary>
    private static void Method(VM.VM vm, string name, int arity, Func<ListBoxState, Value[], Value> body) =>
        vm.RegisterNativeMethod("ListBox", name, arity, (_, span) =>
        {
            // The span is copied to an array because a span cannot be captured by the lambda
            // passed to the UI thread.
            var args = span.ToArray();
            return Read(args[0], state => body(state, args));
        });

    private static void Property(VM.VM vm, string name, Func<ListBoxState, Value> get, Action<ListBoxState, Value> set)
    {
        vm.RegisterNativeProperty("ListBox", name, (_, args) => Read(args[0], get));
        vm.RegisterNativePropertySetter("ListBox", name, (_, span) =>
        {
            // The value is taken out of the span before the lambda for the same reason; the setter
            // returns the value it assigned.
            var value = span[1];
            return Read(span[0], state =>
            {
                set(state, value);
                return value;
            });
        });
    }

    /// <summary>
    /// Boolean grid properties: the value is checked as a bool before it is applied to the grid.
    /// </summary>
    private static void Flag(VM.VM vm, string name, Func<DataGrid, bool> get, Action<DataGrid, bool> set) =>
        Property(vm, name, state => Value.Bool(get(state.DataGrid)),
            (state, value) => set(state.DataGrid, ControlMethods.RequireBoolPropertyValue(value, "ListBox", name)));
}

/*
 * Exposes a ListBox class and its helper types to the Telsaren VM for client-side scripts. The
 * values come from the drawing snapshot that the runtime context holds for each control. Register
 * declares the class, its client-handled events and two enum-like types. It then binds native
 * properties and methods that read the snapshot through Row and Column. Every snapshot read goes
 * through a local helper that throws when the control has no snapshot, so those members work only
 * while one is set. The Refresh methods only call RequestRefresh on the control's context entry.
 */
using System;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.VM;

namespace Telsaren.WebCanvas.Client;

internal static class WebListBoxClientRuntime
{
    public static void Register(VM.VM vm, WebCanvasClientRuntimeContext context, TelsarenClass controlClass)
    {
        var listBox = new TelsarenClass("ListBox");
        listBox.InheritFrom(controlClass);
        // Only descriptor members marked as client-side AddHandler become declared events on this
        // class.
        foreach (var member in WebControlApiDescriptors.Find("ListBox").Members.Where(member => member.Kind == WebApiMemberKind.AddHandler && member.ExecutionSide == WebApiExecutionSide.Client))
        {
            listBox.DeclareEvent(member.Name);
        }

        vm.RegisterBuiltInClass(listBox);
        vm.RegisterNativeMethod("ListBox", "Constructor", 0, (_, args) =>
        {
            // Creates the context entry for the new instance; Snapshot and RefreshAll later look
            // it up with context.Get.
            context.Create(args[0].AsObject);
            return Value.NothingValue;
        });
        var hit = new TelsarenClass("ListBoxCellHit")
        {
            IsAbstract = true,
        };
        vm.RegisterBuiltInClass(hit);
        vm.RegisterBuiltInClass(new TelsarenClass("ListBoxCellType")
        {
            IsAbstract = true,
            IsEnum = true,
        });
        // Each iteration deconstructs into fresh variables, so every getter returns its own
        // ordinal, e.g. CheckBox yields 1.
        foreach (var (name, ordinal) in new[] { ("Normal", 0), ("CheckBox", 1), ("Editable", 2) })
        {
            vm.RegisterNativeSharedProperty("ListBoxCellType", name, (_, _) => Value.Int(ordinal));
        }

        vm.RegisterBuiltInClass(new TelsarenClass("ListBoxSortDirection")
        {
            IsAbstract = true,
            IsEnum = true,
        });
        // These ordinals are what the SortDirection property below computes: 0 when no column is
        // sorted, else 1 or 2.
        foreach (var (name, ordinal) in new[] { ("None", 0), ("Ascending", 1), ("Descending", 2) })
        {
            vm.RegisterNativeSharedProperty("ListBoxSortDirection", name, (_, _) => Value.Int(ordinal));
        }

        vm.RegisterNativeMethod("ListBox", "Constructor", 0, (_, _) => Value.NothingValue);
        // Resolves the snapshot for the ListBox in a call's first argument; a null snapshot
        // becomes an InvalidArgument RuntimeError instead of a null dereference.
        WebListBoxClientSnapshot Snapshot(Value value) => context.Get(value.AsObject).ListBoxSnapshot ??
            throw Invalid("ListBox drawing values are available only during a client callback.");
        foreach (var name in new[] { "Row", "Column", "X", "Y", "Width", "Height" })
        {
            // Reads the "$"-prefixed fields that CellAtPoint writes; a receiver that is not an
            // instance yields False instead of throwing.
            vm.RegisterNativeProperty("ListBoxCellHit", name, (_, args) => args[0].AsObject is TelsarenInstance instance ? instance.GetField("$" + name) : Value.False);
        }

        void Property(string name, Func<WebListBoxClientSnapshot, Value> read) =>
            vm.RegisterNativeProperty("ListBox", name, (_, args) => read(Snapshot(args[0])));
        // The count passed to Method excludes the receiver, which arrives as args[0]; CellTextAt
        // with count 2 reads row and column from args[1] and args[2].
        void Method(string name, int count, Func<Value[], Value> invoke) =>
            vm.RegisterNativeMethod("ListBox", name, count, (_, args) => invoke([.. args]));
        // Row returns null and Column returns -1 for indexes outside the declared counts, so those
        // reads yield the missing value, while in-range indexes absent from the snapshot throw
        // inside Row or Column.
        Value Cell(Value[] args, Func<WebListBoxClientRow, int, Value> get, Value missing)
        {
            var snapshot = Snapshot(args[0]);
            var row = Row(snapshot, args[1].AsInt);
            var column = Column(snapshot, args[2].AsInt);
            return row is not null && column >= 0 ? get(row, column) : missing;
        }

        Property("RowCount", snapshot => Value.Int((long)snapshot.RowCount));
        Property("ColumnCount", snapshot => Value.Int(snapshot.ColumnCount));
        Property("RowHeight", snapshot => Value.Int(snapshot.RowHeight));
        Property("HeaderHeight", snapshot => Value.Int(snapshot.HeaderHeight));
        Property("FrozenColumnCount", snapshot => Value.Int(snapshot.FrozenColumnCount));
        // Math.Round defaults to banker's rounding, so a width of 10.5 reports 10 and 11.5 reports
        // 12.
        Property("Width", snapshot => Value.Int((long)Math.Round(snapshot.ControlWidth)));
        Property("Height", snapshot => Value.Int((long)Math.Round(snapshot.ControlHeight)));
        Property("SelectedRowCount", snapshot => Value.Int((long)snapshot.SelectedRowCount));
        Property("SelectedRowIndex", snapshot => Value.Int(snapshot.SelectedRowIndex));
        // Reads the first logical column; a negative SelectedRowIndex makes Row return null and
        // the text empty.
        Property("SelectedRowText", snapshot =>
        {
            var row = Row(snapshot, snapshot.SelectedRowIndex);
            var column = Column(snapshot, 0);
            return Value.Str(row is null || column < 0 ? "" : row.Cells[column]);
        });
        Property("TopVisibleRowIndex", snapshot => Value.Int(snapshot.TopVisibleRowIndex));
        Property("SortedColumnIndex", snapshot => Value.Int(snapshot.SortedColumnIndex));
        Property("SortAscending", snapshot => Value.Bool(snapshot.SortAscending));
        // SortedColumnIndex -1 gives None (0); otherwise SortAscending picks 1 or 2.
        Property("SortDirection", snapshot => Value.Int(snapshot.SortedColumnIndex < 0 ? 0 : snapshot.SortAscending ? 1 : 2));
        Property("ScrollX", snapshot => Value.Int(snapshot.ScrollX));
        Property("ScrollY", snapshot => Value.Int(snapshot.ScrollY));
        Property("IsVirtual", snapshot => Value.Bool(snapshot.IsVirtual));
        Property("IsLoading", snapshot => Value.Bool(snapshot.IsLoading));
        Property("LoadError", snapshot => Value.Str(snapshot.LoadError));

        Method("CellTextAt", 2, args => Cell(args, (row, column) => Value.Str(row.Cells[column]), Value.Str("")));
        Method("CellChecked", 2, args => Cell(args, (row, column) => Value.Bool(row.Checks[column]), Value.False));
        Method("CellTypeAt", 2, args => Cell(args, (row, column) => Value.Int(row.Types[column]), Value.Int(0)));
        // Reuses Cell with column 0, so a row's text is its first logical column's text.
        Method("RowTextAt", 1, args => Cell([args[0], args[1], Value.Int(0)], (row, column) => Value.Str(row.Cells[column]), Value.Str("")));
        Method("PaintValue", 2, args =>
        {
            var row = Row(Snapshot(args[0]), args[1].AsInt);
            // Keys match ignoring case; with no match FirstOrDefault gives a default pair whose
            // null Value becomes an empty string, as does a row outside RowCount.
            return Value.Str(row?.Paint.FirstOrDefault(pair => pair.Key.Equals(args[2].AsString, StringComparison.OrdinalIgnoreCase)).Value ?? "");
        });

        foreach (var (name, invoke) in new (string, Func<WebListBoxClientColumn?, Value>)[]
        {
            ("ColumnType", column => Value.Int(column?.Type ?? 0)),
            ("HeaderText", column => Value.Str(column?.Header ?? "")),
            ("ColumnTextAlignment", column => Value.Int(column?.Alignment ?? 0)),
            ("ColumnVisible", column => Value.Bool(column?.Visible ?? false)),
        })
        {
            Method(name, 1, args =>
            {
                var snapshot = Snapshot(args[0]);
                var column = Column(snapshot, args[1].AsInt);
                // Column returns a position in snapshot.Columns rather than the logical index, so
                // the list is indexed by that position.
                return invoke(column >= 0 ? snapshot.Columns[column] : null);
            });
        }

        Method("CellAtPoint", 2, args =>
        {
            var hitResult = Snapshot(args[0]).CellAtPoint(args[1].AsNumber, args[2].AsNumber);
            // A point outside every cell returns Nothing to the script rather than a hit object.
            if (hitResult is null)
            {
                return Value.NothingValue;
            }

            // Builds a ListBoxCellHit whose fields back the Row, Column, X, Y, Width and Height
            // properties registered above.
            var instance = new TelsarenInstance(hit);
            vm.TrackInstance(instance);
            instance.SetField("$Row", Value.Int(hitResult.Row));
            instance.SetField("$Column", Value.Int(hitResult.Column));
            instance.SetField("$X", Value.Dbl(hitResult.X));
            instance.SetField("$Y", Value.Dbl(hitResult.Y));
            instance.SetField("$Width", Value.Dbl(hitResult.Width));
            instance.SetField("$Height", Value.Dbl(hitResult.Height));
            return Value.Obj(instance);
        });
        Method("RowAtPoint", 2, args => Value.Int(Snapshot(args[0]).RowAtPoint(args[1].AsNumber, args[2].AsNumber)));
        // Every refresh overload, whatever its arguments, requests a redraw of the whole control.
        Method("Refresh", 0, RefreshAll);
        Method("Refresh", 4, RefreshAll);
        Method("RefreshRow", 1, RefreshAll);
        Method("RefreshRows", 1, RefreshAll);
        Value RefreshAll(Value[] args)
        {
            context.Get(args[0].AsObject).RequestRefresh();
            return Value.NothingValue;
        }
    }

    /// <summary>
    /// Errors carry no source location and are categorised as InvalidArgument.
    /// </summary>
    private static RuntimeError Invalid(string message) => new(message, SourceLocation.None, ErrorCategory.InvalidArgument);

    /// <summary>
    /// Returns null for indexes outside 0..RowCount-1 but throws for an in-range row missing from
    /// Rows; with RowCount 1000 and only rows 40 to 60 in the snapshot, 1000 gives null while 500
    /// throws.
    /// </summary>
    internal static WebListBoxClientRow Row(WebListBoxClientSnapshot snapshot, long index)
    {
        if (index < 0 || index >= snapshot.RowCount)
        {
            return null;
        }

        return snapshot.Rows.FirstOrDefault(row => row.Index == index) ??
            throw Invalid("The row is outside the current ListBox drawing snapshot. Supply visible drawing data with PaintValue.");
    }

    /// <summary>
    /// Returns the list position of the entry whose Index equals column, or -1 outside
    /// 0..ColumnCount-1; with ColumnCount 8 and Columns holding indexes 3 and 5, column 5 maps to 1
    /// and column 4 throws.
    /// </summary>
    internal static int Column(WebListBoxClientSnapshot snapshot, long column)
    {
        if (column < 0 || column >= snapshot.ColumnCount)
        {
            return -1;
        }

        for (var index = 0; index < snapshot.Columns.Count; index++)
        {
            if (snapshot.Columns[index].Index == column)
            {
                return index;
            }
        }

        throw Invalid("The column is outside the current ListBox drawing snapshot.");
    }
}

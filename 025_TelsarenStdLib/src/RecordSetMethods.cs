/*
 * Wraps a DatabaseResultSetSnapshot as a script RecordSet. CreateInstance attaches a
 * RecordSetState to a new native instance. Every registered member finds that state again with
 * GetState, checks with Open that it is not closed, and reads the snapshot at the state's Row. The
 * column members turn a name or an index into a field ordinal, and Column and ColumnAt build
 * DatabaseColumn objects for the current row.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The script RecordSet: a snapshot of a query's rows with a cursor that starts on the first row.
/// AfterLastRow is True once MoveToNextRow has passed the last row (at once for no rows).
/// </summary>
internal static class RecordSetMethods
{
    /// <summary>
    /// Row is the cursor and starts at 0. Close sets Snapshot to null, and every later member
    /// except Close then reports a closed RecordSet.
    /// </summary>
    private sealed class RecordSetState(DatabaseResultSetSnapshot snapshot)
    {
        public DatabaseResultSetSnapshot? Snapshot = snapshot;
        public int Row;
    }

    /// <summary>
    /// Weakly keyed, so the state lives as long as the script object does.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, RecordSetState> StateTable = new();

    public static Value CreateInstance(ITelsarenExecution execution, IDatabaseResultSet resultSet)
        => CreateInstance(execution, DatabaseResultSetSnapshot.FromProvider(resultSet));

    public static Value CreateInstance(ITelsarenExecution execution, DatabaseResultSetSnapshot snapshot)
    {
        var instance = execution.CreateNativeInstance("RecordSet");
        // AddOrUpdate replaces any state the instance already has.
        StateTable.AddOrUpdate(instance.AsObject, new RecordSetState(snapshot));
        return instance;
    }

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod("RecordSet", "MoveToNextRow", 0, (_, args) =>
        {
            var state = GetState(args);
            var snapshot = Open(state);
            // Row stops at RowCount and never goes further. With 2 rows: the first call moves 0→1
            // and returns True, the second moves 1→2 and returns False, and later calls stay at 2
            // and return False.
            if (state.Row < snapshot.RowCount) state.Row++;
            return Value.Bool(state.Row < snapshot.RowCount);
        });
        vm.RegisterNativeProperty("RecordSet", "AfterLastRow", (_, args) =>
        {
            var state = GetState(args);
            // True at once for an empty result, because Row 0 is not below a RowCount of 0.
            return Value.Bool(state.Row >= Open(state).RowCount);
        });
        vm.RegisterNativeProperty("RecordSet", "RowCount", (_, args) => Value.Int(Open(GetState(args)).RowCount));
        vm.RegisterNativeProperty("RecordSet", "ColumnCount", (_, args) => Value.Int(Open(GetState(args)).FieldCount));
        vm.RegisterNativeMethod("RecordSet", "Column", 1, (execution, args) =>
        {
            var state = GetState(args);
            var name = args[1].AsString;
            // How a name matches a column is decided by the snapshot's TryGetOrdinal.
            if (!Open(state).TryGetOrdinal(name, out var ordinal))
                throw DatabaseRuntimeErrors.Make($"The RecordSet has no column named '{name}'.");
            return CreateColumn(execution, state, ordinal);
        });
        vm.RegisterNativeMethod("RecordSet", "ColumnAt", 1, (execution, args) =>
        {
            var state = GetState(args);
            return CreateColumn(execution, state, Ordinal(state, args[1]));
        });
        vm.RegisterNativeMethod("RecordSet", "ColumnName", 1, (_, args) =>
        {
            var state = GetState(args);
            return Value.Str(Open(state).GetName(Ordinal(state, args[1])));
        });
        vm.RegisterNativeMethod("RecordSet", "ColumnType", 1, (_, args) =>
        {
            var state = GetState(args);
            return Value.Int((int)Open(state).GetColumnType(Ordinal(state, args[1])));
        });
        vm.RegisterNativeMethod("RecordSet", "ColumnNativeType", 1, (_, args) =>
        {
            var state = GetState(args);
            return Value.Str(Open(state).GetColumnNativeType(Ordinal(state, args[1])));
        });
        vm.RegisterNativeProperty("RecordSet", "ColumnNames", (execution, args) =>
        {
            var snapshot = Open(GetState(args));
            var names = new Value[snapshot.FieldCount];
            for (var i = 0; i < names.Length; i++) names[i] = Value.Str(snapshot.GetName(i));
            return execution.CreateArray(names);
        });
        vm.RegisterNativeMethod("RecordSet", "Close", 0, (_, args) =>
        {
            // Only the snapshot is dropped. The state stays, so later calls get the closed error,
            // and a second Close changes nothing.
            GetState(args).Snapshot = null;
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// A RecordSet object made in any way other than through CreateInstance has no entry and is
    /// refused.
    /// </summary>
    private static RecordSetState GetState(ReadOnlySpan<Value> args)
        => args[0].IsObject && StateTable.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw DatabaseRuntimeErrors.Make("RecordSet has not been created by a database query.");

    private static DatabaseResultSetSnapshot Open(RecordSetState state)
        => state.Snapshot ?? throw DatabaseRuntimeErrors.Make("RecordSet is closed.");

    private static int Ordinal(RecordSetState state, Value index)
    {
        var count = Open(state).FieldCount;
        var ordinal = index.AsIntegral;
        // With no columns the message reads 0..-1, and every index is out of range.
        if (ordinal < 0 || ordinal >= count)
            throw new RuntimeError($"Column index {ordinal} out of bounds (0..{count - 1}).",
                SourceLocation.None, ErrorCategory.IndexOutOfRange);
        return (int)ordinal;
    }

    private static Value CreateColumn(ITelsarenExecution execution, RecordSetState state, int ordinal)
    {
        var snapshot = Open(state);
        // Reading a column on an empty result, or after the cursor has passed the last row, raises
        // an error instead of returning a value.
        if (state.Row >= snapshot.RowCount)
            throw DatabaseRuntimeErrors.Make("The RecordSet has no current row.");
        return DatabaseColumnMethods.CreateInstance(execution, snapshot.GetColumn(state.Row, ordinal));
    }
}

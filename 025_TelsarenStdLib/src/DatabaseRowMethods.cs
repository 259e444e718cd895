using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The columns of a DatabaseRow in the order they were first assigned; assigning a column again
/// replaces its value and keeps its place.
/// </summary>
internal sealed class DatabaseRowState
{
    private readonly List<string> _names = [];
    private readonly Dictionary<string, DatabaseParameterValue> _values = new(StringComparer.OrdinalIgnoreCase);

    public int ColumnCount => _names.Count;
    public IReadOnlyList<string> ColumnNames => _names;

    public void Set(string name, DatabaseParameterValue value)
    {
        if (!_values.ContainsKey(name)) _names.Add(name);
        _values[name] = value;
    }

    /// <summary>The values in column order, copied so later assignments do not reach them.</summary>
    public DatabaseParameterValue[] OrderedValues() => _names.Select(name => _values[name]).ToArray();
}

/// <summary>The script DatabaseRow that AddRow inserts.</summary>
internal static class DatabaseRowMethods
{
    private static readonly ConditionalWeakTable<TelsarenInstance, DatabaseRowState> StateTable = new();

    public static DatabaseRowState? TryGetState(TelsarenInstance row)
        => StateTable.TryGetValue(row, out var state) ? state : null;

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod("DatabaseRow", "Constructor", 0, (_, args) =>
        {
            StateTable.AddOrUpdate(args[0].AsObject, new DatabaseRowState());
            return Value.NothingValue;
        });
        // Column(name) sets NULL; Column(name, value) binds the value as a parameter would.
        vm.RegisterNativeMethod("DatabaseRow", "Column", 1, (_, args) =>
        {
            State(args).Set(args[1].AsString, new DatabaseParameterValue(DatabaseParameterKind.Null, null));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("DatabaseRow", "Column", 2, (_, args) =>
        {
            State(args).Set(args[1].AsString, DatabaseParameterValue.FromValue(args[2]));
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("DatabaseRow", "ColumnCount", (_, args) => Value.Int(State(args).ColumnCount));
        vm.RegisterNativeProperty("DatabaseRow", "ColumnNames", (execution, args)
            => execution.CreateArray(State(args).ColumnNames.Select(Value.Str).ToArray()));
    }

    private static DatabaseRowState State(ReadOnlySpan<Value> args)
        => TryGetState(args[0].AsObject) ?? throw DatabaseRuntimeErrors.Make("DatabaseRow has not been constructed.");
}

/*
 * Ties a native database prepared statement to a script PreparedStatement instance. CreateInstance
 * stores the owning connection in a field and maps the instance to the statement in a weak table;
 * a finalizer disposes the statement. Bind and BindNull need only the statement, while SelectSQL
 * and ExecuteSQL first check that the owner connection is still usable. Database calls run inside
 * DatabaseRuntimeErrors.Wrap with the statement's query text.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The script PreparedStatement returned by Prepare. "$connection" holds the database it came
/// from; it must still be connected when the statement runs.
/// </summary>
internal static class PreparedStatementMethods
{
    /// <summary>
    /// Entries are keyed weakly on the instance, so the table does not keep it alive. A
    /// PreparedStatement built without Prepare has no entry here.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, IDatabasePreparedStatement> StateTable = new();

    public static Value CreateInstance(ITelsarenExecution execution, IDatabasePreparedStatement statement, Value owner)
    {
        var instance = execution.CreateNativeInstance("PreparedStatement");
        instance.AsObject.SetField("$connection", owner);
        StateTable.AddOrUpdate(instance.AsObject, statement);
        // Disposes the statement and then drops the entry, so any later lookup fails in Statement.
        execution.RegisterNativeFinalizer(instance.AsObject, (_, finalised) =>
        {
            if (StateTable.TryGetValue(finalised, out var pending)) pending.Dispose();
            StateTable.Remove(finalised);
        });
        return instance;
    }

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod("PreparedStatement", "Bind", 2, (_, args) =>
        {
            var statement = Statement(args);
            var index = Index(statement, args[1]);
            var value = DatabaseParameterValue.FromValue(args[2]);
            DatabaseRuntimeErrors.Wrap(() => { statement.Bind(index, value); return 0; }, statement.Query);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("PreparedStatement", "BindNull", 1, (_, args) =>
        {
            var statement = Statement(args);
            var index = Index(statement, args[1]);
            DatabaseRuntimeErrors.Wrap(() => { statement.BindNull(index); return 0; }, statement.Query);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("PreparedStatement", "SelectSQL", 0, (execution, args) =>
        {
            var statement = Runnable(args);
            return DatabaseRuntimeErrors.Wrap(() => RecordSetMethods.CreateInstance(execution, statement.Select()), statement.Query);
        });
        vm.RegisterNativeMethod("PreparedStatement", "ExecuteSQL", 0, (_, args) =>
        {
            var statement = Runnable(args);
            DatabaseRuntimeErrors.Wrap(() => { statement.Execute(); return 0; }, statement.Query);
            return Value.NothingValue;
        });
    }

    private static IDatabasePreparedStatement Statement(ReadOnlySpan<Value> args)
        => args[0].IsObject && StateTable.TryGetValue(args[0].AsObject, out var statement)
            ? statement
            : throw DatabaseRuntimeErrors.Make("PreparedStatement has not been created by Prepare.");

    private static IDatabasePreparedStatement Runnable(ReadOnlySpan<Value> args)
    {
        var statement = Statement(args);
        // A missing or non-object "$connection" field is reported as not connected, before the
        // connection itself is checked.
        if (!args[0].AsObject.TryGetField("$connection", out var owner) || !owner.IsObject)
            throw DatabaseRuntimeErrors.Make("Database is not connected.", statement.Query, 0, true);
        DatabaseConnectionMethods.EnsureStatementConnection(owner.AsObject, statement.Query);
        return statement;
    }

    private static int Index(IDatabasePreparedStatement statement, Value index)
    {
        // Indexes are zero-based and are checked before the cast to int, so the cast never changes
        // an accepted value. With 3 parameters, 0..2 pass; with none, every index fails and the
        // message shows (0..-1).
        var value = index.AsIntegral;
        if (value < 0 || value >= statement.ParameterCount)
            throw new RuntimeError($"Parameter index {value} out of bounds (0..{statement.ParameterCount - 1}).",
                SourceLocation.None, ErrorCategory.IndexOutOfRange);
        return (int)value;
    }
}

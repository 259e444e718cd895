/*
 * Helpers shared by the database natives read typed constructor arguments, attach a new connection
 * state to the object under construction, and turn SelectSQL and ExecuteSQL arguments into
 * parameter values. The DatabaseConnectionMethods part finds an instance's state in StateTable and
 * runs parameterised SQL, either at once or as an async operation. Both paths read the SQL text
 * and parameters and validate them before any database work starts.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;
using static Telsaren.StdLib.DatabaseRuntimeErrors;

namespace Telsaren.StdLib;

/// <summary>
/// Argument reading for the database constructors, and the binding of a new connection state to
/// the instance under construction (args[0] of a native constructor).
/// </summary>
internal static class DatabaseValues
{
    /// <summary>
    /// Wrap hands the state to DatabaseConnectionMethods.Initialise for the instance in args[0] and
    /// answers Nothing as the constructor's result.
    /// </summary>
    public static Value Wrap(
        ITelsarenExecution execution,
        ReadOnlySpan<Value> args,
        DatabaseConnectionState state)
    {
        DatabaseConnectionMethods.Initialise(execution, args[0].AsObject, state);
        return Value.NothingValue;
    }

    public static string GetString(Value value, string parameterName)
        => value.IsString
            ? value.AsString
            : throw new RuntimeError($"{parameterName} must be a String, not {value.TypeName}.",
                SourceLocation.None, ErrorCategory.TypeMismatch);

    public static long GetInteger(Value value, string parameterName)
        => value.IsIntegral
            ? value.AsIntegral
            : throw new RuntimeError($"{parameterName} must be an Integer, not {value.TypeName}.",
                SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>A database path: a String, or a FileSystemItem whose path is used.</summary>
    public static string GetPath(Value value, string parameterName)
    {
        // A FileSystemItem is recognised by a String $path field on the object; any other value,
        // including an object without that field, must itself be a String.
        if (value.IsObject && value.AsObject.TryGetField("$path", out var path) && path.IsString)
            return path.AsString;
        return GetString(value, parameterName);
    }

    /// <summary>The parameter values of SelectSQL/ExecuteSQL: loose arguments, or one Array.</summary>
    public static DatabaseParameterValue[] GetParameters(ReadOnlySpan<Value> values)
    {
        // Only a call with exactly one Array argument is spread out: a three-element Array gives
        // three parameters, while the loose arguments 1 and "x" give two, and an Array beside
        // other arguments stays a single parameter.
        if (values.Length == 1 && values[0].IsArray)
            return values[0].AsArray.Select(DatabaseParameterValue.FromValue).ToArray();
        var parameters = new DatabaseParameterValue[values.Length];
        for (var i = 0; i < values.Length; i++)
            parameters[i] = DatabaseParameterValue.FromValue(values[i]);
        return parameters;
    }
}

internal static partial class DatabaseConnectionMethods
{
    private static DatabaseConnectionState GetState(ReadOnlySpan<Value> args, string className)
    {
        // State is looked up by the instance object, so an empty argument list, or an object whose
        // constructor never stored a state, raises the not-constructed error.
        if (args.Length > 0 && args[0].IsObject && StateTable.TryGetValue(args[0].AsObject, out var state))
            return state;
        throw DatabaseRuntimeErrors.Make($"{className} has not been constructed.");
    }

    /// <summary>
    /// When the SQL text is supplied it is passed along to the error raised for a non-String.
    /// </summary>
    private static string Str(Value value, string className, string? sql = null)
        => value.IsString
            ? value.AsString
            : throw DatabaseRuntimeErrors.Make($"{className} expects a String, not {value.TypeName}.", sql);

    private static Value SelectSqlWithParameters(ITelsarenExecution execution, ReadOnlySpan<Value> args, string className)
    {
        // The checks run in order: connection, SQL text, parameters, then ValidateParameterValues
        // against the SQL, so a bad connection or a mismatched parameter list fails before the
        // query runs. args[2..] are the values after the receiver and the SQL.
        var connection = GetConnectedConnection(args, className);
        var sql = Str(args[1], className);
        var parameters = DatabaseValues.GetParameters(args[2..]);
        ValidateParameterValues(sql, parameters);
        // The query runs inside Wrap, which is also given the SQL text, and the returned snapshot
        // becomes a RecordSet.
        return Wrap(() => RecordSetMethods.CreateInstance(execution,
            SelectSnapshotWithParameters(connection, sql, parameters)), sql);
    }

    private static Value ExecuteSqlWithParameters(ITelsarenExecution execution, ReadOnlySpan<Value> args, string className)
    {
        var connection = GetConnectedConnection(args, className);
        var sql = Str(args[1], className);
        var parameters = DatabaseValues.GetParameters(args[2..]);
        ValidateParameterValues(sql, parameters);
        // Any result of the statement is discarded; the script call always answers Nothing.
        Wrap(() => { ExecuteWithParameters(connection, sql, parameters); return Value.NothingValue; }, sql);
        return Value.NothingValue;
    }

    private static Value SelectSqlWithParametersAsync(ITelsarenExecution execution, ReadOnlySpan<Value> args, string className)
    {
        // The async form takes only the state here, and the connected connection is fetched inside
        // the operation when it runs. The SQL and parameters are read first because the args span
        // cannot be captured by the lambdas.
        var state = GetState(args, className);
        var sql = Str(args[1], className);
        var parameters = DatabaseValues.GetParameters(args[2..]);
        ValidateParameterValues(sql, parameters);
        // The first delegate produces a DatabaseResultSetSnapshot typed as object; the second,
        // given the owning execution, casts it back and builds the RecordSet.
        return StartAsyncOperation(execution, args, state,
            () => Wrap(() => SelectSnapshotWithParameters(GetConnectedConnection(state), sql, parameters), sql),
            static (owner, result) => RecordSetMethods.CreateInstance(owner, (DatabaseResultSetSnapshot)result!));
    }

    private static Value ExecuteSqlWithParametersAsync(ITelsarenExecution execution, ReadOnlySpan<Value> args, string className)
    {
        var state = GetState(args, className);
        var sql = Str(args[1], className);
        var parameters = DatabaseValues.GetParameters(args[2..]);
        ValidateParameterValues(sql, parameters);
        // The execute operation yields null, and its completion step answers Nothing.
        return StartAsyncOperation(execution, args, state,
            () => Wrap(() => { ExecuteWithParameters(GetConnectedConnection(state), sql, parameters); return (object?)null; }, sql),
            static (_, _) => Value.NothingValue);
    }
}

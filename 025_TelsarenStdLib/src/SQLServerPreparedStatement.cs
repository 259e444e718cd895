/*
 * Wraps a SqlCommand whose placeholders have been rewritten into numbered parameters, so callers
 * can bind values by zero-based index and run it again and again. Every parameter starts as an
 * untyped null (Variant holding DBNull), and Bind gives it a concrete SqlDbType chosen from the
 * value kind. Before each run the owning connection enlists the command in its current transaction
 * and fills in types for parameters that are still null. Execute then resets all parameters to
 * null, while Select keeps the bindings. The statement owns the command and disposes it once.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Telsaren.StdLib;

internal sealed class SQLServerPreparedStatement : IDatabasePreparedStatement
{
    private readonly SQLServerDatabaseConnection _owner;
    private readonly SqlCommand _command;
    private bool _disposed;

    public SQLServerPreparedStatement(SQLServerDatabaseConnection owner, SqlCommand command, string query)
    {
        _owner = owner;
        _command = command;
        Query = query;

        var (rewrittenSql, parameterCount) = DatabaseSql.RewritePlaceholders(query);
        _command.CommandText = rewrittenSql;
        // Placeholders are named @p0, @p1, ... in the order they appear.
        for (int i = 0; i < parameterCount; i++)
        {
            // Variant with DBNull is the exact state ApplyParameterTypeHints looks for, so
            // parameters left unbound can still receive a type suggested by the server.
            _command.Parameters.Add(new SqlParameter($"@p{i}", SqlDbType.Variant) { Value = DBNull.Value });
        }
    }

    public string Query { get; }
    public int ParameterCount => _command.Parameters.Count;

    public void Bind(int index, DatabaseParameterValue value)
    {
        EnsureNotDisposed();
        // The index is zero-based and follows placeholder order, so index 0 is @p0.
        SqlParameter parameter = _command.Parameters[index];
        switch (value.Kind)
        {
            case DatabaseParameterKind.Null:
                // Binding a null goes back to Variant so that the type hint step can choose a
                // concrete type before execution.
                parameter.SqlDbType = SqlDbType.Variant;
                parameter.Value = DBNull.Value;
                break;
            case DatabaseParameterKind.String:
                parameter.SqlDbType = SqlDbType.NVarChar;
                parameter.Value = value.Value;
                break;
            case DatabaseParameterKind.Integer:
                parameter.SqlDbType = SqlDbType.BigInt;
                parameter.Value = value.Value;
                break;
            case DatabaseParameterKind.Double:
                parameter.SqlDbType = SqlDbType.Float;
                parameter.Value = value.Value;
                break;
            case DatabaseParameterKind.Decimal:
                parameter.SqlDbType = SqlDbType.Decimal;
                parameter.Value = value.Value;
                break;
            case DatabaseParameterKind.Boolean:
                parameter.SqlDbType = SqlDbType.Bit;
                parameter.Value = value.Value;
                break;
            case DatabaseParameterKind.Blob:
                parameter.SqlDbType = SqlDbType.VarBinary;
                parameter.Value = value.Value;
                break;
            case DatabaseParameterKind.DateTime:
                parameter.SqlDbType = SqlDbType.DateTime2;
                parameter.Value = value.Value;
                break;
            default:
                throw new DatabaseProviderException($"Unsupported parameter kind: {value.Kind}.", Query);
        }
    }

    public void BindNull(int index)
    {
        EnsureNotDisposed();
        _command.Parameters[index].SqlDbType = SqlDbType.Variant;
        _command.Parameters[index].Value = DBNull.Value;
    }

    public IDatabaseResultSet Select()
    {
        EnsureNotDisposed();
        return SQLServerDatabaseErrors.Wrap<IDatabaseResultSet>(() =>
        {
            // Both steps run again before every execution because a transaction may have started
            // or ended since the last run.
            _owner.ApplyCurrentTransaction(_command);
            _owner.ApplyParameterTypeHints(_command);
            var reader = _command.ExecuteReader();
            // No owner is passed, so disposing the result set disposes only the reader and the
            // command can be used again afterwards. Select does not go through ExecuteAndRecord,
            // so the change counters stay as they were.
            return new SQLServerResultSet(reader, null, Query);
        }, Query);
    }

    public void Execute()
    {
        EnsureNotDisposed();
        SQLServerDatabaseErrors.Wrap(() =>
        {
            _owner.ApplyCurrentTransaction(_command);
            _owner.ApplyParameterTypeHints(_command);
            _owner.ExecuteAndRecord(_command);
            // The reset happens only after a successful execution, so if ExecuteAndRecord throws
            // the earlier bindings are still in place.
            ResetParameters();
        }, Query);
    }

    public void Dispose()
    {
        // Guarded so a second Dispose does nothing, and after Dispose every other member throws
        // through EnsureNotDisposed.
        if (_disposed) return;
        _command.Dispose();
        _disposed = true;
    }

    private void ResetParameters()
    {
        foreach (SqlParameter parameter in _command.Parameters)
        {
            // Types are reset together with values, so the next run does not carry over a type
            // from the previous binding.
            parameter.SqlDbType = SqlDbType.Variant;
            parameter.Value = DBNull.Value;
        }
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
        {
            throw new DatabaseProviderException("PreparedStatement is closed.", Query);
        }
    }
}

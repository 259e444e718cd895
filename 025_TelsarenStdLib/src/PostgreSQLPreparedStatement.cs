/*
 * Holds one Npgsql command created by PostgreSQLDatabaseConnection.Prepare and reruns it with
 * values bound by position. The constructor rewrites the placeholders and creates one parameter
 * per placeholder. Bind and BindNull fill parameters; Execute reports row counts to the owning
 * connection and clears the bindings afterwards, while Select keeps them. Every public method
 * except Dispose throws once the statement is disposed.
 */
using System;
using Npgsql;

namespace Telsaren.StdLib;

internal sealed class PostgreSQLPreparedStatement : IDatabasePreparedStatement
{
    private readonly PostgreSQLDatabaseConnection _owner;
    private readonly NpgsqlCommand _command;
    private bool _disposed;

    public PostgreSQLPreparedStatement(PostgreSQLDatabaseConnection owner, NpgsqlCommand command, string query)
    {
        _owner = owner;
        _command = command;
        Query = query;

        var (rewritten, parameterCount) = DatabaseSql.RewritePlaceholders(query);
        _command.CommandText = rewritten;

        // Parameters are named @p0, @p1 and so on and start as NULL, so an unbound placeholder
        // sends NULL.
        for (var i = 0; i < parameterCount; i++)
        {
            _command.Parameters.Add(new NpgsqlParameter($"@p{i}", DBNull.Value));
        }
    }

    public string Query { get; }
    public int ParameterCount => _command.Parameters.Count;

    public void Bind(int index, DatabaseParameterValue value)
    {
        EnsureNotDisposed();
        // The index is a zero-based position in Parameters, and an out-of-range index fails here
        // outside Wrap.
        var parameter = _command.Parameters[index];
        // Every supported kind passes its raw value through for Npgsql to map from its runtime
        // type; an unknown kind raises instead of binding.
        parameter.Value = value.Kind switch
        {
            DatabaseParameterKind.Null => DBNull.Value,
            DatabaseParameterKind.String => value.Value!,
            DatabaseParameterKind.Integer => value.Value!,
            DatabaseParameterKind.Double => value.Value!,
            DatabaseParameterKind.Decimal => value.Value!,
            DatabaseParameterKind.Boolean => value.Value!,
            DatabaseParameterKind.Blob => value.Value!,
            DatabaseParameterKind.DateTime => value.Value!,
            _ => throw new DatabaseProviderException(
                $"Unsupported parameter kind: {value.Kind}.",
                Query,
                0,
                null,
                null,
                false)
        };
    }

    public void BindNull(int index)
    {
        EnsureNotDisposed();
        _command.Parameters[index].Value = DBNull.Value;
    }

    public IDatabaseResultSet Select()
    {
        EnsureNotDisposed();
        return PostgreSQLDatabaseErrors.Wrap<IDatabaseResultSet>(() =>
            new PostgreSQLResultSet(_command.ExecuteReader(), null, Query), Query);
    }

    public void Execute()
    {
        EnsureNotDisposed();
        PostgreSQLDatabaseErrors.Wrap(() =>
        {
            var affectedRows = _command.ExecuteNonQuery();
            _owner.RecordExecution(_command, affectedRows);
            // Runs only after a successful execution, so bound values survive a failed Execute but
            // never carry into the next successful run.
            ResetParameters();
        }, Query);
    }

    public void Dispose()
    {
        // Repeated Dispose calls are ignored.
        if (_disposed) return;
        _command.Dispose();
        _disposed = true;
    }

    private void ResetParameters()
    {
        foreach (NpgsqlParameter p in _command.Parameters)
        {
            p.Value = DBNull.Value;
        }
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
        {
            throw new DatabaseProviderException(
                "PreparedStatement is closed.",
                Query,
                0,
                null,
                null,
                false);
        }
    }
}

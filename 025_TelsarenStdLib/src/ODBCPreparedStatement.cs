/*
 * Wraps one OdbcCommand for repeated execution with positional parameters. The constructor adds
 * one DBNull parameter, named p0, p1 and so on, for each placeholder that
 * DatabaseSql.CountPlaceholders finds. Before each run the owner's current transaction is
 * attached, so a statement prepared before BeginTransaction still runs inside it. Execute reports
 * affected rows to the owner and then resets every parameter to DBNull, so values must be bound
 * again before the next execution. Select leaves bound values in place.
 */
using System.Data.Odbc;

namespace Telsaren.StdLib;

internal sealed class ODBCPreparedStatement : IDatabasePreparedStatement
{
    private readonly ODBCDatabaseConnection _owner;
    private readonly OdbcCommand _command;
    private bool _disposed;

    public ODBCPreparedStatement(ODBCDatabaseConnection owner, OdbcCommand command, string query)
    {
        _owner = owner;
        _command = command;
        Query = query;
        int count = DatabaseSql.CountPlaceholders(query);
        for (int i = 0; i < count; i++)
            _command.Parameters.Add(new OdbcParameter($"p{i}", DBNull.Value));
    }

    public string Query { get; }

    public int ParameterCount => _command.Parameters.Count;

    public void Bind(int index, DatabaseParameterValue value)
    {
        EnsureNotDisposed();
        // index is zero-based and matches placeholder order. An index at or beyond ParameterCount
        // fails in the parameter collection.
        var param = _command.Parameters[index];
        // Every listed kind except Null passes Value through unchanged. Any unlisted kind throws
        // an error carrying the query text.
        param.Value = value.Kind switch
        {
            DatabaseParameterKind.Null => DBNull.Value,
            DatabaseParameterKind.String => value.Value,
            DatabaseParameterKind.Integer => value.Value,
            DatabaseParameterKind.Double => value.Value,
            DatabaseParameterKind.Decimal => value.Value,
            DatabaseParameterKind.Boolean => value.Value,
            DatabaseParameterKind.Blob => value.Value,
            DatabaseParameterKind.DateTime => value.Value,
            _ => throw new DatabaseProviderException($"Unsupported parameter kind: {value.Kind}.", Query)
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
        return ODBCDatabaseErrors.Wrap<IDatabaseResultSet>(() =>
        {
            _owner.ApplyCurrentTransaction(_command);
            // Passing a null owner means the result set disposes only its reader, so the command
            // stays usable until this statement is disposed.
            return new ODBCResultSet(_command.ExecuteReader(), null, Query);
        }, Query);
    }

    public void Execute()
    {
        EnsureNotDisposed();
        ODBCDatabaseErrors.Wrap(() =>
        {
            _owner.ApplyCurrentTransaction(_command);
            int affected = _command.ExecuteNonQuery();
            _owner.RecordExecution(affected);
            // Runs only after a successful execution; after a failure the bound values remain.
            ResetParameters();
        }, Query);
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
            return;
        _command.Dispose();
        _disposed = true;
    }

    private void ResetParameters()
    {
        foreach (OdbcParameter p in _command.Parameters)
            p.Value = DBNull.Value;
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
            throw new DatabaseProviderException("PreparedStatement is closed.", Query);
    }
}

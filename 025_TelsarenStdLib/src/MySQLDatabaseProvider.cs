/*
 * Implements the database provider contracts over MySqlConnector. The provider makes a connection
 * object from a connection string, and that object opens a MySqlConnection, builds commands and
 * tracks the open transaction and row counts. Every database call goes through
 * MySQLDatabaseErrors.Wrap, which turns MySQL failures into DatabaseProviderException and flags
 * the ones that point to a lost connection. Prepared statements keep a single prepared command and
 * report their row counts back to the connection that made them. Result sets wrap a data reader
 * and, for ad hoc queries, also own and dispose the command that produced it.
 */
using MySqlConnector;
using System.Data;
using System.Data.Common;

namespace Telsaren.StdLib;

/// <summary>
/// MySQL provider backed by MySqlConnector.
/// </summary>
internal sealed class MySQLDatabaseProvider : IDatabaseProvider
{
    public string Name => "MySQL";

    public IDatabaseConnection CreateConnection(string path) => new MySQLDatabaseConnection(path);
}

internal sealed class MySQLDatabaseConnection : IDatabaseConnection
{
    private readonly string _connectionString;
    private MySqlConnection? _connection;
    private MySqlTransaction? _transaction;
    private long _lastRowId;
    private long _changes;
    private long _totalChanges;

    public MySQLDatabaseConnection(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// False both before Open and after Close, when the field is null, and also while a connection
    /// object exists but is not in the Open state.
    /// </summary>
    public bool IsConnected =>
        _connection?.State == System.Data.ConnectionState.Open;
    public bool HasActiveTransaction => _transaction is not null;
    public long LastRowId => _lastRowId;
    public long Changes => _changes;
    public long TotalChanges => _totalChanges;

    public void Open(DatabaseConnectionOptions options)
    {
        if (IsConnected)
            throw new DatabaseProviderException("Database is already connected.",
                SafeConnectionDescription());
        // Only a positive timeout overrides the connection string; for example, 30 sets both the
        // connect timeout and the default command timeout to 30 seconds, while 0 keeps whatever
        // the string already says.
        MySQLDatabaseErrors.Wrap(() =>
        {
            var builder = new MySqlConnectionStringBuilder(_connectionString);
            if (options.TimeoutSeconds > 0)
            {
                builder.ConnectionTimeout = (uint)options.TimeoutSeconds;
                builder.DefaultCommandTimeout = (uint)options.TimeoutSeconds;
            }
            // Disposes any connection object left in a non-open state, so a reopen does not leak
            // the old one.
            Close();
            _connection = new MySqlConnection(builder.ConnectionString);
            _connection.Open();
        }, SafeConnectionDescription());
    }

    public void Close()
    {
        // The transaction is rolled back and released before the connection closes; a failing
        // rollback is ignored so that the connection still gets closed.
        if (_transaction is not null)
        {
            try { _transaction.Rollback(); } catch { /* close is best-effort cleanup */ }
            _transaction.Dispose();
            _transaction = null;
        }
        if (_connection is null) return;
        _connection.Close();
        _connection.Dispose();
        _connection = null;
    }

    public IDatabaseResultSet Select(string sql) => MySQLDatabaseErrors.Wrap(() =>
    {
        var command = CreateCommand(sql);
        // The result set takes ownership of the command and disposes it along with the reader; if
        // ExecuteReader throws, the command is disposed here and the error goes on to Wrap.
        try { return new MySQLResultSet(command.ExecuteReader(), command, sql); }
        catch { command.Dispose(); throw; }
    }, sql);

    public void Execute(string sql) => MySQLDatabaseErrors.Wrap(() =>
    {
        using var command = CreateCommand(sql);
        var affectedRows = command.ExecuteNonQuery();
        RecordExecution(command, affectedRows);
    }, sql);

    public IDatabasePreparedStatement Prepare(string sql) => MySQLDatabaseErrors.Wrap(() =>
    {
        var command = CreateCommand(sql);
        try { return new MySQLPreparedStatement(this, command, sql); }
        catch { command.Dispose(); throw; }
    }, sql);

    public void BeginTransaction() => MySQLDatabaseErrors.Wrap(() =>
    {
        // Commands created from now on are enlisted through CreateCommand, and prepared statements
        // pick the transaction up at each execution.
        _transaction = GetConnection().BeginTransaction();
    });

    public void CommitTransaction() => MySQLDatabaseErrors.Wrap(() =>
    {
        _transaction!.Commit();
        _transaction.Dispose();
        _transaction = null;
    });

    public void RollbackTransaction() => MySQLDatabaseErrors.Wrap(() =>
    {
        _transaction!.Rollback();
        _transaction.Dispose();
        _transaction = null;
    });

    public bool TableExists(string tableName) => MySQLDatabaseErrors.Wrap(() =>
    {
        // Limited to the current schema and to base tables, so views and tables in other databases
        // report false; the name is passed as a parameter rather than spliced into the SQL.
        using var command = CreateCommand("""
SELECT 1
FROM information_schema.tables
WHERE table_schema = DATABASE()
  AND table_type = 'BASE TABLE'
  AND table_name = @name
LIMIT 1
""");
        command.Parameters.AddWithValue("@name", tableName);
        return command.ExecuteScalar() is not null;
    }, tableName);

    public IReadOnlyList<string> Tables() => MySQLDatabaseErrors.Wrap(() =>
    {
        using var command = CreateCommand("""
SELECT table_name
FROM information_schema.tables
WHERE table_schema = DATABASE()
  AND table_type = 'BASE TABLE'
ORDER BY table_name
""");
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read())
            values.Add(reader.GetString(0));
        return values;
    });

    public IDatabaseResultSet TableColumns(string tableName) => MySQLDatabaseErrors.Wrap(() =>
    {
        var command = CreateCommand("""
SELECT ordinal_position - 1 AS cid,
       column_name AS name,
       column_type AS type,
       CASE WHEN is_nullable = 'NO' THEN 1 ELSE 0 END AS `notnull`,
       column_default AS dflt_value,
       CASE WHEN column_key = 'PRI' THEN 1 ELSE 0 END AS pk
FROM information_schema.columns
WHERE table_schema = DATABASE()
  AND table_name = @tableName
ORDER BY ordinal_position
""");
        command.Parameters.AddWithValue("@tableName", tableName);
        try { return new MySQLResultSet(command.ExecuteReader(), command, tableName); }
        catch { command.Dispose(); throw; }
    }, tableName);

    /// <summary>
    /// Doubles each embedded backtick, so a name such as a`b becomes `a``b`.
    /// </summary>
    public string QuoteIdentifier(string identifier) =>
        "`" + identifier.Replace("`", "``") + "`";

    public string QuoteTableName(string tableName)
    {
        var dot = tableName.IndexOf('.');
        // Only the first dot splits: "db.t" becomes `db`.`t` and "a.b.c" becomes `a`.`b.c`, while
        // a leading or trailing dot, as in ".t" or "t.", quotes the whole string as one
        // identifier.
        if (dot <= 0 || dot >= tableName.Length - 1) return QuoteIdentifier(tableName);
        return QuoteIdentifier(tableName[..dot]) + "." + QuoteIdentifier(tableName[(dot + 1)..]);
    }

    public void Dispose() => Close();

    internal void RecordExecution(MySqlCommand command, int affectedRows)
    {
        // ExecuteNonQuery can report a negative count for statements that affect no rows; it is
        // clamped to 0 so TotalChanges only grows.
        _changes = affectedRows > 0 ? affectedRows : 0;
        _totalChanges += _changes;
        // LAST_INSERT_ID() is connection-scoped in MySQL. Preserve the previous
        // row id when a non-insert statement reports zero, matching SQLite's
        // last-insert-rowid behavior instead of treating UPDATE as “no id”.
        if (command.LastInsertedId > 0)
            _lastRowId = command.LastInsertedId;
    }

    /// <summary>
    /// Assigns null when no transaction is open, so a prepared command does not keep using a
    /// transaction that has since been committed or rolled back.
    /// </summary>
    internal void ApplyCurrentTransaction(MySqlCommand command) =>
        command.Transaction = _transaction;

    /// <summary>
    /// Raised as a connection failure both before the first Open and after Close or Dispose.
    /// </summary>
    private MySqlConnection GetConnection() =>
        _connection ??
        throw new DatabaseProviderException("Database is not connected.",
            isConnectionFailure: true);

    private MySqlCommand CreateCommand(string sql)
    {
        var command = GetConnection().CreateCommand();
        command.CommandText = sql;
        if (_transaction is not null)
            command.Transaction = _transaction;
        return command;
    }

    /// <summary>
    /// Built only from server, port and database, for example "host:3306/shop", so other parts of
    /// the connection string stay out of error messages; an unparsable string yields a fixed label.
    /// </summary>
    private string SafeConnectionDescription()
    {
        try
        {
            var builder = new MySqlConnectionStringBuilder(_connectionString);
            var database = string.IsNullOrWhiteSpace(builder.Database) ? "" : "/" + builder.Database;
            return $"{builder.Server}:{builder.Port}{database}";
        }
        catch
        {
            return "MySQL connection";
        }
    }
}

/// <summary>
/// Wraps one command that is prepared once at construction and run many times; the connection that
/// created it receives its row counts and supplies the current transaction.
/// </summary>
internal sealed class MySQLPreparedStatement : IDatabasePreparedStatement
{
    private readonly MySQLDatabaseConnection _owner;
    private readonly MySqlCommand _command;
    private bool _disposed;

    public MySQLPreparedStatement(
        MySQLDatabaseConnection owner,
        MySqlCommand command,
        string query)
    {
        _owner = owner;
        _command = command;
        Query = query;

        // Each placeholder counted in the query gets a parameter named @p0, @p1 and so on,
        // starting as DBNull, so Bind index 0 sets @p0.
        var (rewritten, count) = DatabaseSql.RewritePlaceholders(query);
        _command.CommandText = rewritten;
        for (var i = 0; i < count; i++)
            _command.Parameters.Add(new MySqlParameter($"@p{i}", DBNull.Value));
        _command.Prepare();
    }

    public string Query { get; }
    public int ParameterCount => _command.Parameters.Count;

    public void Bind(int index, DatabaseParameterValue value)
    {
        EnsureNotDisposed();
        var parameter = _command.Parameters[index];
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
            _ => throw new DatabaseProviderException($"Unsupported parameter kind: {value.Kind}.", Query),
        };
    }

    public void BindNull(int index)
    {
        EnsureNotDisposed();
        _command.Parameters[index].Value = DBNull.Value;
    }

    /// <summary>
    /// The result set is given no owner, so disposing it closes only the reader and the statement
    /// keeps its command for later runs.
    /// </summary>
    public IDatabaseResultSet Select()
    {
        EnsureNotDisposed();
        return MySQLDatabaseErrors.Wrap(() =>
        {
            _owner.ApplyCurrentTransaction(_command);
            var reader = _command.ExecuteReader();
            return new MySQLResultSet(reader, null, Query);
        }, Query);
    }

    public void Execute()
    {
        EnsureNotDisposed();
        MySQLDatabaseErrors.Wrap(() =>
        {
            _owner.ApplyCurrentTransaction(_command);
            var affectedRows = _command.ExecuteNonQuery();
            _owner.RecordExecution(_command, affectedRows);

            // After each Execute every value goes back to DBNull, so the next run must bind its
            // parameters again or send NULLs.
            ResetParameters();
        }, Query);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _command.Dispose();
        _disposed = true;
    }

    private void ResetParameters()
    {
        foreach (MySqlParameter parameter in _command.Parameters)
            parameter.Value = DBNull.Value;
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
            throw new DatabaseProviderException("PreparedStatement is closed.", Query);
    }
}

internal sealed class MySQLResultSet : IDatabaseResultSet
{
    private readonly MySqlDataReader _reader;
    /// <summary>
    /// The command to dispose along with the reader for one-off queries; null when a prepared
    /// statement keeps the command.
    /// </summary>
    private readonly IDisposable? _owner;
    private readonly string _query;
    private bool _disposed;

    public MySQLResultSet(MySqlDataReader reader, IDisposable? owner, string query)
    {
        _reader = reader;
        _owner = owner;
        _query = query;
    }

    public int FieldCount
    {
        get { EnsureNotDisposed(); return _reader.FieldCount; }
    }

    public bool Read()
    {
        EnsureNotDisposed();
        return MySQLDatabaseErrors.Wrap(() => _reader.Read(), _query);
    }

    public string GetName(int ordinal)
    {
        EnsureNotDisposed();
        return _reader.GetName(ordinal);
    }

    public DatabaseColumnType GetColumnType(int ordinal)
    {
        EnsureNotDisposed();
        return DatabaseColumnTypeMapper.FromProvider(
            GetColumnNativeType(ordinal), TryGetFieldType(ordinal));
    }

    public string GetColumnNativeType(int ordinal)
    {
        EnsureNotDisposed();
        return _reader.GetDataTypeName(ordinal) ?? "";
    }

    public bool TryGetOrdinal(string name, out int ordinal)
    {
        EnsureNotDisposed();
        try
        {
            ordinal = _reader.GetOrdinal(name);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
        {
            ordinal = -1;
            return false;
        }
    }

    public DatabaseColumnValue GetColumn(int ordinal)
    {
        EnsureNotDisposed();
        // A database NULL comes back as a null value with the null flag set, so callers never see
        // DBNull.Value.
        var isNull = _reader.IsDBNull(ordinal);
        return new DatabaseColumnValue(
            isNull ? null : _reader.GetValue(ordinal),
            _reader.GetName(ordinal),
            isNull);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _reader.Dispose();
        _owner?.Dispose();
        _disposed = true;
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
            throw new DatabaseProviderException("RecordSet is closed.", _query);
    }

    /// <summary>
    /// A null field type leaves the type mapper with only the native type name reported by the
    /// server.
    /// </summary>
    private Type? TryGetFieldType(int ordinal)
    {
        try { return _reader.GetFieldType(ordinal); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        { return null; }
    }
}

internal static class MySQLDatabaseErrors
{
    /// <summary>
    /// An exception that is already a DatabaseProviderException is rethrown unchanged, so nested
    /// Wrap calls do not wrap it twice; MySQL errors keep their error number, and exception types
    /// not listed here pass through untouched.
    /// </summary>
    public static T Wrap<T>(Func<T> action, string? query = null)
    {
        try { return action(); }
        catch (DatabaseProviderException) { throw; }
        catch (MySqlException ex)
        {
            throw new DatabaseProviderException(ex.Message, query, ex.Number, ex,
                isConnectionFailure: IsConnectionFailure(ex));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or TimeoutException)
        {
            throw new DatabaseProviderException(ex.Message, query, inner: ex);
        }
    }

    /// <summary>
    /// Adapts a void action to the generic overload through a dummy int result, so both overloads
    /// share one set of catch rules.
    /// </summary>
    public static void Wrap(Action action, string? query = null)
    { Wrap<int>(() => { action(); return 0; }, query); }

    internal static bool IsConnectionFailure(MySqlException ex)
    {
        return IsConnectionFailure(ex.SqlState, ex.ErrorCode, ex);
    }

    internal static bool IsConnectionFailure(
        string? sqlState,
        MySqlErrorCode errorCode,
        Exception? exception = null)
    {
        // SQL state and network causes are checked first; the server error code is consulted only
        // when neither marks the error as a connection failure.
        var connectionFailure = DatabaseConnectionFailure.HasConnectionSqlState(sqlState) ||
                                DatabaseConnectionFailure.HasNetworkCause(exception);
        if (connectionFailure) return true;
        return errorCode switch
        {
            MySqlErrorCode.ConnectionCountError => true, // 1040 Too many connections.
            >= MySqlErrorCode.BadHost and <= MySqlErrorCode.HandshakeError => true, // 1042-1043.
            MySqlErrorCode.ServerShutdown => true, // 1053.
            MySqlErrorCode.NormalShutdown => true, // 1077.
            MySqlErrorCode.AbortingConnection => true, // 1152.
            MySqlErrorCode.NewAbortingConnection => true, // 1184.
            MySqlErrorCode.TooManyUserConnections => true, // 1203.
            _ => false,
        };
    }
}

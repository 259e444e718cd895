/*
 * Backs the script-level MySQLDatabase class with a MySqlConnector implementation of the shared
 * database interfaces. MySQLDatabaseMethods registers two constructors that produce a connection
 * string, and MySQLDatabaseProvider turns that string into a MySQLDatabaseConnection, which must
 * be opened before any query runs. The connection creates commands bound to its current
 * transaction. Select and TableColumns hand the command to a MySQLResultSet that disposes it,
 * while Prepare hands it to a MySQLPreparedStatement that keeps it for repeated runs and reports
 * row counts and insert ids back through RecordExecution. Most driver calls go through
 * MySQLDatabaseErrors.Wrap, which turns driver, socket and argument failures into
 * DatabaseProviderException.
 */
using System.Net.Sockets;
using MySqlConnector;

namespace Telsaren.StdLib;

internal sealed class MySQLDatabaseConnection : IDatabaseConnection
{
    /// <summary>
    /// UsesMariaDbCachedMetadata compares against this value, so a MariaDB server at 10.6.0 or
    /// later turns off server-side prepares.
    /// </summary>
    private static readonly Version MariaDbCachedMetadataVersion = new(10, 6);
    private readonly string _connectionString;
    private MySqlConnection? _connection;
    private MySqlTransaction? _transaction;
    /// <summary>
    /// Set once per Open from the server version string and passed to each MySQLPreparedStatement
    /// created afterwards.
    /// </summary>
    private bool _useServerPrepare;
    /// <summary>
    /// _lastRowId keeps the last positive insert id across statements. _changes holds the latest
    /// statement's count, and _totalChanges holds the running sum since construction.
    /// </summary>
    private long _lastRowId;
    private long _changes;
    private long _totalChanges;

    public MySQLDatabaseConnection(string connectionString) => _connectionString = connectionString;
    /// <summary>
    /// False when the connection was never opened or after Close, because a null connection makes
    /// the comparison false.
    /// </summary>
    public bool IsConnected => _connection?.State == System.Data.ConnectionState.Open;
    public bool HasActiveTransaction => _transaction != null;
    public long LastRowId => _lastRowId;
    public long Changes => _changes;
    public long TotalChanges => _totalChanges;

    public void Open(DatabaseConnectionOptions options)
    {
        // A second Open is refused before the connection string is parsed, so the existing
        // connection stays in place.
        if (IsConnected)
            throw new DatabaseProviderException(
                "Database is already connected.", SafeConnectionDescription());

        MySQLDatabaseErrors.Wrap(() =>
        {
            var builder = new MySqlConnectionStringBuilder(_connectionString);
            // A zero or negative timeout leaves the connection-string defaults untouched. A
            // positive value sets both the connect timeout and the per-command timeout to that
            // many seconds.
            if (options.TimeoutSeconds > 0)
            {
                builder.ConnectionTimeout = (uint)options.TimeoutSeconds;
                builder.DefaultCommandTimeout = (uint)options.TimeoutSeconds;
            }

            _connection = new MySqlConnection(builder.ConnectionString);
            _connection.Open();
            // Server-side prepares are skipped on MariaDB servers that use cached result metadata (10.6 and later).
            _useServerPrepare = !UsesMariaDbCachedMetadata(_connection.ServerVersion);
        }, SafeConnectionDescription());
    }

    /// <summary>
    /// Example traces: "5.5.5-10.11.6-MariaDB" loses its prefix, is cut to "10.11.6" and gives
    /// true. "10.5.20-MariaDB" is cut to "10.5.20" and gives false. "8.0.36" has neither the prefix
    /// nor "MariaDB" and gives false.
    /// </summary>
    internal static bool UsesMariaDbCachedMetadata(string serverVersion)
    {
        var span = serverVersion.AsSpan();
        const string mariaDb55Prefix = "5.5.5-";
        // When the prefix is present it is stripped, and the rest counts as MariaDB without the
        // name being checked.
        if (span.StartsWith(mariaDb55Prefix, StringComparison.Ordinal))
            span = span[mariaDb55Prefix.Length..];
        else if (!span.Contains("MariaDB".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return false;

        // Everything from the first dash on is dropped, so only the numeric part is parsed.
        var dash = span.IndexOf('-');
        if (dash >= 0)
            span = span[..dash];
        // A version string that cannot be parsed counts as using cached metadata, so server
        // prepares are switched off for it.
        return !Version.TryParse(span, out var version) || version >= MariaDbCachedMetadataVersion;
    }

    public void Close()
    {
        // Any open transaction is rolled back before the connection closes. A failing rollback is
        // ignored, so Close still releases the connection.
        if (_transaction != null)
        {
            try { _transaction.Rollback(); } catch { }
            _transaction.Dispose();
            _transaction = null;
        }

        // Close on a connection that was never opened, or is already closed, returns here, so
        // Dispose can run more than once.
        if (_connection == null) return;
        _connection.Close();
        _connection.Dispose();
        _connection = null;
    }

    public IDatabaseResultSet Select(string sql)
    {
        return MySQLDatabaseErrors.Wrap(() =>
        {
            var command = CreateCommand(sql);
            try
            {
                // The reader and the command both pass to the result set, which disposes them. The
                // catch disposes the command only when the reader could not be created.
                return new MySQLResultSet(command.ExecuteReader(), command, sql);
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }, sql);
    }

    public void Execute(string sql)
    {
        MySQLDatabaseErrors.Wrap(() =>
        {
            using var command = CreateCommand(sql);
            var affected = command.ExecuteNonQuery();
            // RecordExecution updates the change counters and the insert id from this run before
            // the command is disposed.
            RecordExecution(command, affected);
        }, sql);
    }

    public IDatabasePreparedStatement Prepare(string sql)
    {
        return MySQLDatabaseErrors.Wrap(() =>
        {
            var command = CreateCommand(sql);
            try
            {
                // The statement constructor rewrites the SQL and may prepare on the server, so a
                // failure there lands in the catch and disposes the command.
                return new MySQLPreparedStatement(this, command, sql, _useServerPrepare);
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }, sql);
    }

    public void BeginTransaction()
    {
        // Goes through GetConnection, so beginning without an open connection raises the
        // not-connected error. Commands created afterwards pick up the transaction in
        // CreateCommand.
        MySQLDatabaseErrors.Wrap(() => { _transaction = GetConnection().BeginTransaction(); });
    }

    public void CommitTransaction()
    {
        MySQLDatabaseErrors.Wrap(() =>
        {
            // The field is cleared only after a successful commit. If Commit throws, the
            // transaction stays stored, and Close later tries to roll it back.
            _transaction!.Commit();
            _transaction.Dispose();
            _transaction = null;
        });
    }

    public void RollbackTransaction()
    {
        MySQLDatabaseErrors.Wrap(() =>
        {
            _transaction!.Rollback();
            _transaction.Dispose();
            _transaction = null;
        });
    }

    public bool TableExists(string tableName)
    {
        return MySQLDatabaseErrors.Wrap(() =>
        {
            // Matches only base tables in the connection's current schema, so views give false.
            // The name is bound as a parameter, and ExecuteScalar yields null when no row matches.
            using var command = CreateCommand(
                "SELECT 1\r\n" +
                "FROM information_schema.tables\r\n" +
                "WHERE table_schema = DATABASE()\r\n" +
                "  AND table_type = 'BASE TABLE'\r\n" +
                "  AND table_name = @name\r\n" +
                "LIMIT 1");
            command.Parameters.AddWithValue("@name", tableName);
            return command.ExecuteScalar() != null;
        }, tableName);
    }

    public IReadOnlyList<string> Tables()
    {
        return MySQLDatabaseErrors.Wrap<IReadOnlyList<string>>(() =>
        {
            // Names come back sorted by table_name. An empty schema gives an empty list.
            using var command = CreateCommand(
                "SELECT table_name\r\n" +
                "FROM information_schema.tables\r\n" +
                "WHERE table_schema = DATABASE()\r\n" +
                "  AND table_type = 'BASE TABLE'\r\n" +
                "ORDER BY table_name");
            using var reader = command.ExecuteReader();
            var tables = new List<string>();
            while (reader.Read())
                tables.Add(reader.GetString(0));
            return tables;
        });
    }

    public IDatabaseResultSet TableColumns(string tableName)
    {
        return MySQLDatabaseErrors.Wrap(() =>
        {
            var command = CreateCommand(
                "SELECT ordinal_position - 1 AS cid,\r\n" +
                "       column_name AS name,\r\n" +
                "       column_type AS type,\r\n" +
                "       CASE WHEN is_nullable = 'NO' THEN 1 ELSE 0 END AS `notnull`,\r\n" +
                "       column_default AS dflt_value,\r\n" +
                "       CASE WHEN column_key = 'PRI' THEN 1 ELSE 0 END AS pk\r\n" +
                "FROM information_schema.columns\r\n" +
                "WHERE table_schema = DATABASE()\r\n" +
                "  AND table_name = @tableName\r\n" +
                "ORDER BY ordinal_position");
            command.Parameters.AddWithValue("@tableName", tableName);
            try
            {
                // The result set owns this command, so disposing the result set also disposes the
                // command.
                return new MySQLResultSet(command.ExecuteReader(), command, tableName);
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }, tableName);
    }

    public string QuoteIdentifier(string identifier)
    {
        // Backticks inside the name are doubled, so a`b becomes `a``b`.
        return "`" + identifier.Replace("`", "``") + "`";
    }

    public string QuoteTableName(string tableName)
    {
        // Only the first dot splits, and only when text lies on both sides of it. "shop.users"
        // gives `shop`.`users`, "a.b.c" gives `a`.`b.c`, and ".users" or "users." is quoted whole
        // as one identifier.
        var separator = tableName.IndexOf('.');
        return separator is > 0 and var dot && dot < tableName.Length - 1
            ? $"{QuoteIdentifier(tableName[..dot])}.{QuoteIdentifier(tableName[(dot + 1)..])}"
            : QuoteIdentifier(tableName);
    }

    public void Dispose() => Close();

    internal void RecordExecution(MySqlCommand command, int affectedRows)
    {
        // A negative count from ExecuteNonQuery is stored as 0 and adds nothing to the total. The
        // insert id replaces the stored one only when it is positive, so a later UPDATE leaves
        // LastRowId at the earlier insert.
        _changes = affectedRows > 0 ? affectedRows : 0;
        _totalChanges += _changes;
        if (command.LastInsertedId > 0)
            _lastRowId = command.LastInsertedId;
    }

    internal void ApplyCurrentTransaction(MySqlCommand command)
    {
        // Assigns even a null transaction, so a prepared statement reused after a commit or
        // rollback no longer refers to the finished transaction.
        command.Transaction = _transaction;
    }

    private MySqlConnection GetConnection()
    {
        // Passes true in the position that the MySqlException path fills from IsConnectionFailure,
        // so a missing connection is reported like a connection failure.
        return _connection ?? throw new DatabaseProviderException(
            "Database is not connected.", null, 0, null, null, true);
    }

    private MySqlCommand CreateCommand(string sql)
    {
        var command = GetConnection().CreateCommand();
        command.CommandText = sql;
        // Commands capture the transaction that is current when they are created. Prepared
        // statements refresh it before each run through ApplyCurrentTransaction.
        if (_transaction != null)
            command.Transaction = _transaction;
        return command;
    }

    private string SafeConnectionDescription()
    {
        try
        {
            var builder = new MySqlConnectionStringBuilder(_connectionString);
            // Only server, port and database go into the description, e.g. "db.local:3306/shop". A
            // connection string that cannot be parsed falls back to a fixed label.
            var database = string.IsNullOrWhiteSpace(builder.Database) ? "" : "/" + builder.Database;
            return $"{builder.Server}:{builder.Port}{database}";
        }
        catch
        {
            return "MySQL connection";
        }
    }
}

internal sealed class MySQLDatabaseProvider : IDatabaseProvider
{
    public string Name => "MySQL";

    /// <summary>
    /// The argument is used unchanged as the MySQL connection string.
    /// </summary>
    public IDatabaseConnection CreateConnection(string path) => new MySQLDatabaseConnection(path);
}

internal sealed class MySQLPreparedStatement : IDatabasePreparedStatement
{
    private readonly MySQLDatabaseConnection _owner;
    private readonly MySqlCommand _command;
    private bool _disposed;

    public MySQLPreparedStatement(
        MySQLDatabaseConnection owner,
        MySqlCommand command,
        string query,
        bool useServerPrepare)
    {
        _owner = owner;
        _command = command;
        Query = query;
        // RewritePlaceholders returns the rewritten SQL and a placeholder count. One parameter per
        // placeholder is added, named @p0 through @p(count-1), and each starts as NULL, so unbound
        // positions run as NULL.
        var (sql, count) = DatabaseSql.RewritePlaceholders(query);
        _command.CommandText = sql;
        for (var i = 0; i < count; i++)
            _command.Parameters.Add(new MySqlParameter($"@p{i}", DBNull.Value));
        // The server-side prepare happens only when the connection chose it at Open. Otherwise the
        // command text is sent on each run.
        if (useServerPrepare)
            _command.Prepare();
    }

    public string Query { get; }
    public int ParameterCount => _command.Parameters.Count;

    public void Bind(int index, DatabaseParameterValue value)
    {
        EnsureNotDisposed();
        // The index addresses parameters in placeholder order, starting at 0.
        var parameter = _command.Parameters[index];
        // Each supported kind passes its stored value through unchanged, and only Null becomes
        // DBNull. Any other kind raises an error that names the kind.
        object? converted = value.Kind switch
        {
            DatabaseParameterKind.Null => DBNull.Value,
            DatabaseParameterKind.String or
                DatabaseParameterKind.Integer or
                DatabaseParameterKind.Double or
                DatabaseParameterKind.Decimal or
                DatabaseParameterKind.Boolean or
                DatabaseParameterKind.Blob or
                DatabaseParameterKind.DateTime => value.Value,
            _ => throw new DatabaseProviderException(
                $"Unsupported parameter kind: {value.Kind}.", Query)
        };
        parameter.Value = converted;
    }

    public void BindNull(int index)
    {
        EnsureNotDisposed();
        _command.Parameters[index].Value = DBNull.Value;
    }

    public IDatabaseResultSet Select()
    {
        EnsureNotDisposed();
        return MySQLDatabaseErrors.Wrap(() =>
        {
            // The current transaction is read again before each run, because the statement may
            // outlive the transaction that existed when it was prepared.
            _owner.ApplyCurrentTransaction(_command);
            // With a null owner, disposing the result set leaves the command open, since the
            // statement reuses it until its own Dispose.
            return (IDatabaseResultSet)new MySQLResultSet(_command.ExecuteReader(), null, Query);
        }, Query);
    }

    public void Execute()
    {
        EnsureNotDisposed();
        MySQLDatabaseErrors.Wrap(() =>
        {
            _owner.ApplyCurrentTransaction(_command);
            var affected = _command.ExecuteNonQuery();
            _owner.RecordExecution(_command, affected);
            // After a successful Execute, every parameter goes back to NULL, so the next run needs
            // fresh binds. Select keeps the bound values.
            ResetParameters();
        }, Query);
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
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
    /// Holds the command for result sets created by the connection, and null for those from a
    /// prepared statement.
    /// </summary>
    private readonly IDisposable? _owner;
    private readonly string? _query;
    private bool _disposed;

    public MySQLResultSet(MySqlDataReader reader, IDisposable? owner, string? query)
    {
        _reader = reader;
        _owner = owner;
        _query = query;
    }

    public int FieldCount
    {
        get
        {
            EnsureNotDisposed();
            return MySQLDatabaseErrors.Wrap(() => _reader.FieldCount, _query);
        }
    }

    public bool Read()
    {
        EnsureNotDisposed();
        return MySQLDatabaseErrors.Wrap(() => _reader.Read(), _query);
    }

    public string GetName(int ordinal)
    {
        EnsureNotDisposed();
        return MySQLDatabaseErrors.Wrap(() => _reader.GetName(ordinal), _query);
    }

    public DatabaseColumnType GetColumnType(int ordinal)
    {
        EnsureNotDisposed();
        // Combines the driver's type name with the .NET field type. TryGetFieldType supplies null
        // when the driver cannot report one.
        return DatabaseColumnTypeMapper.FromProvider(
            GetColumnNativeType(ordinal),
            TryGetFieldType(ordinal));
    }

    public string GetColumnNativeType(int ordinal)
    {
        EnsureNotDisposed();
        return MySQLDatabaseErrors.Wrap(() => _reader.GetDataTypeName(ordinal) ?? "", _query);
    }

    public bool TryGetOrdinal(string name, out int ordinal)
    {
        EnsureNotDisposed();
        // An unknown name gives false and -1 instead of an exception. This lookup is not wrapped,
        // so other driver errors pass through unchanged.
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
        return MySQLDatabaseErrors.Wrap(() =>
        {
            // A NULL column yields a null value with the isNull flag set, so callers need not
            // compare against DBNull.
            var isNull = _reader.IsDBNull(ordinal);
            return new DatabaseColumnValue(
                isNull ? null : _reader.GetValue(ordinal),
                _reader.GetName(ordinal),
                isNull);
        }, _query);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The reader is disposed before its owning command.
        _reader.Dispose();
        _owner?.Dispose();
        _disposed = true;
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
            throw new DatabaseProviderException("RecordSet is closed.", _query);
    }

    private Type? TryGetFieldType(int ordinal)
    {
        try { return _reader.GetFieldType(ordinal); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }
}

internal static class MySQLDatabaseErrors
{
    /// <summary>
    /// Translates driver failures for every wrapped call. Unlisted exception types escape
    /// unchanged.
    /// </summary>
    public static T Wrap<T>(Func<T> action, string? query = null)
    {
        try
        {
            return action();
        }
        catch (DatabaseProviderException)
        {
            // An exception that is already translated passes through untouched, so nested wraps
            // keep the first query text and flags.
            throw;
        }
        catch (MySqlException ex)
        {
            // MySQL errors keep the server error number and are checked with IsConnectionFailure.
            throw new DatabaseProviderException(
                ex.Message,
                query,
                ex.Number,
                ex,
                null,
                IsConnectionFailure(ex));
        }
        catch (SocketException ex)
        {
            // Socket errors always count as connection failures, with error number 0.
            throw new DatabaseProviderException(ex.Message, query, 0, ex, null, true);
        }
        catch (Exception ex) when (ex is
            ArgumentException or
            IndexOutOfRangeException or
            InvalidOperationException or
            TimeoutException)
        {
            // Argument, index, state and timeout errors become provider errors with number 0 and
            // no connection-failure argument.
            throw new DatabaseProviderException(ex.Message, query, 0, ex);
        }
    }

    /// <summary>
    /// Adapts void work to the generic overload by returning a dummy 0.
    /// </summary>
    public static void Wrap(Action action, string? query = null) =>
        Wrap<int>(() => { action(); return 0; }, query);

    internal static bool IsConnectionFailure(MySqlException ex) =>
        IsConnectionFailure(ex.SqlState, ex.ErrorCode, ex);

    /// <summary>
    /// True when the SQLSTATE marks a connection problem, when DatabaseConnectionFailure finds a
    /// network cause in the exception, or when the driver code is one of the listed connect,
    /// handshake, shutdown, abort or connection-limit errors.
    /// </summary>
    internal static bool IsConnectionFailure(string? sqlState, MySqlErrorCode errorCode, Exception? exception = null) =>
        DatabaseConnectionFailure.HasConnectionSqlState(sqlState) ||
        DatabaseConnectionFailure.HasNetworkCause(exception) ||
        errorCode is MySqlErrorCode.ConnectionCountError
            or MySqlErrorCode.UnableToConnectToHost
            or MySqlErrorCode.HandshakeError
            or MySqlErrorCode.ServerShutdown
            or MySqlErrorCode.NormalShutdown
            or MySqlErrorCode.AbortingConnection
            or MySqlErrorCode.NewAbortingConnection
            or MySqlErrorCode.TooManyUserConnections;
}

/// <summary>
/// Script-facing MySQLDatabase class (MySQL and MariaDB): a connection string, or host, port,
/// database, user and password, over the shared Database members.
/// </summary>
internal static class MySQLDatabaseMethods
{
    private const string ClassName = "MySQLDatabase";
    /// <summary>
    /// One provider instance is shared by all MySQLDatabase objects. Each connection state carries
    /// its own connection string.
    /// </summary>
    private static readonly IDatabaseProvider Provider = new MySQLDatabaseProvider();

    public static void Register(VM.VM vm) => Register(new VM.VmNativeRegistry(vm));

    internal static void Register(VM.IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod(ClassName, "Constructor", 1, (e, a) =>
        {
            // The one-argument constructor takes a[1] as a complete connection string.
            var connectionString = DatabaseValues.GetString(a[1], "ConnectionString");
            return DatabaseValues.Wrap(e, a, new DatabaseConnectionState(Provider, connectionString, Describe(connectionString)));
        });
        vm.RegisterNativeMethod(ClassName, "Constructor", 5, (e, a) =>
        {
            // The five-argument constructor builds the connection string from host, port,
            // database, user and password. The checked cast makes a negative or oversized port
            // throw OverflowException.
            var connectionString = new MySqlConnectionStringBuilder
            {
                Server = DatabaseValues.GetString(a[1], "Host"),
                Port = checked((uint)DatabaseValues.GetInteger(a[2], "Port")),
                Database = DatabaseValues.GetString(a[3], "DatabaseName"),
                UserID = DatabaseValues.GetString(a[4], "UserName"),
                Password = DatabaseValues.GetString(a[5], "Password")
            }.ConnectionString;
            return DatabaseValues.Wrap(e, a, new DatabaseConnectionState(Provider, connectionString, Describe(connectionString)));
        });
        // The shared Database members are registered under the same class name after the two
        // constructors.
        DatabaseConnectionMethods.Register(vm, ClassName);
    }

    private static string Describe(string connectionString)
    {
        try
        {
            var builder = new MySqlConnectionStringBuilder(connectionString);
            // A blank server shows as "localhost", e.g. "localhost:3306/shop". A string the
            // builder rejects gives the fixed label.
            return $"{(string.IsNullOrWhiteSpace(builder.Server) ? "localhost" : builder.Server)}:{builder.Port}/{builder.Database}";
        }
        catch (ArgumentException)
        {
            return "MySQL connection";
        }
    }
}

/*
 * Registers the SQLiteDatabase class and implements its connection, prepared statement and result
 * set on Microsoft.Data.Sqlite. A constructor builds a DatabaseConnectionState over a provider;
 * the provider creates SQLiteDatabaseConnection objects, which must be opened before any query,
 * since every command comes from GetConnection. While a transaction is active, each new command is
 * enlisted in it. Result sets own their reader and, for ad hoc queries, their command. All
 * SqliteException failures are turned into DatabaseProviderException by SQLiteDatabaseErrors,
 * tagged with the query or table name.
 */
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class SQLiteDatabaseMethods
{
    private static readonly IDatabaseProvider Provider = new SQLiteDatabaseProvider();

    public static void Register(VM.VM vm)
    {
        Register(new VM.VmNativeRegistry(vm));
    }

    internal static void Register(IExecutionNativeRegistry vm)
    {
        // The desktop path uses the shared static provider with no path check, so the authorizer
        // is never installed.
        Register(vm, path => new DatabaseConnectionState(Provider, path));
    }

    internal static void RegisterMobile(VM.VM vm)
    {
        // The policy and provider are built on each constructor call, and a missing storage-path
        // object fails the construction with a runtime error. The script's path is resolved
        // through the policy, and the same policy's check is handed to the authorizer.
        Register(new VM.VmNativeRegistry(vm), path =>
        {
            var policy = new MobileSQLiteDatabasePolicy(vm.MobileStoragePaths
                ?? throw DatabaseRuntimeErrors.Make("The Mobile host did not supply storage paths."));
            var provider = new SQLiteDatabaseProvider(policy.AllowsSqlPath);
            return new DatabaseConnectionState(provider, policy.Resolve(path));
        });
    }

    private static void Register(IExecutionNativeRegistry vm, Func<string, DatabaseConnectionState> createState)
    {
        // The zero-argument constructor passes an empty path through the same factory, so on
        // Mobile it still goes through policy.Resolve.
        vm.RegisterNativeMethod("SQLiteDatabase", "Constructor", 0, (e, a) => DatabaseValues.Wrap(e, a, createState("")));
        vm.RegisterNativeMethod("SQLiteDatabase", "Constructor", 1, (e, a) =>
            DatabaseValues.Wrap(e, a, createState(DatabaseValues.GetPath(a[1], "Path"))));
        DatabaseConnectionMethods.Register(vm, "SQLiteDatabase");
    }
}

internal sealed class SQLiteDatabaseProvider : IDatabaseProvider
{
    private readonly Func<string, bool>? _allowsSqlPath;

    public SQLiteDatabaseProvider(Func<string, bool>? allowsSqlPath = null) => _allowsSqlPath = allowsSqlPath;

    public string Name => "SQLite";

    public IDatabaseConnection CreateConnection(string path) => new SQLiteDatabaseConnection(path, _allowsSqlPath);
}

internal sealed class SQLiteDatabaseConnection : IDatabaseConnection
{
    private readonly string _path;
    private Microsoft.Data.Sqlite.SqliteConnection? _connection;
    private Microsoft.Data.Sqlite.SqliteTransaction? _transaction;
    private readonly Func<string, bool>? _allowsSqlPath;

    public SQLiteDatabaseConnection(string path, Func<string, bool>? allowsSqlPath = null) => (_path, _allowsSqlPath) = (path, allowsSqlPath);

    public bool IsConnected => _connection?.State == System.Data.ConnectionState.Open;

    public bool HasActiveTransaction => _transaction != null;

    public long LastRowId => ExecuteScalarLong("SELECT last_insert_rowid()");

    public long Changes => ExecuteScalarLong("SELECT changes()");

    public long TotalChanges => ExecuteScalarLong("SELECT total_changes()");

    public void Open(DatabaseConnectionOptions options)
    {
        // After a Close, _connection is null and IsConnected is false, so the same object can be
        // opened again.
        if (IsConnected) throw new DatabaseProviderException("Database is already connected.", _path);

        // Pooling is off, so Close releases the SQLite handle instead of keeping it in a pool.
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = _path,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        var connectionString = builder.ToString();

        SQLiteDatabaseErrors.Wrap(() =>
        {
            _connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString);
            _connection.Open();
            if (_allowsSqlPath != null)
            {
                // Restrict dynamically selected files, including
                // ATTACH/VACUUM. Configuration PRAGMAs remain available but
                // may not select a database filename after connection.
                int rc = SQLitePCL.raw.sqlite3_set_authorizer(_connection.Handle, Authorize, null);
                if (rc != SQLitePCL.raw.SQLITE_OK)
                    throw new DatabaseProviderException(
                        "Could not configure Mobile database path access.", _path, rc);
            }

            // Sets how long SQLite waits on a locked database, from the options, before failing
            // with a busy error.
            using var timeout = CreateCommand($"PRAGMA busy_timeout = {options.TimeoutMilliseconds}");
            timeout.ExecuteNonQuery();

            if (options.WriteAheadLogging)
            {
                using var wal = CreateCommand("PRAGMA journal_mode = WAL");
                wal.ExecuteNonQuery();
            }
        }, _path);
    }

    public void Close()
    {
        // A pending transaction is rolled back before the connection goes, and errors from that
        // rollback are ignored. This makes Close safe to call more than once or on a never-opened
        // object.
        if (_transaction is not null)
        {
            try { _transaction.Rollback(); }
            catch { /* Closing an active connection will discard the transaction. */ }
            _transaction.Dispose();
            _transaction = null;
        }

        if (_connection is null) return;

        _connection.Close();
        _connection.Dispose();
        _connection = null;
    }

    public IDatabaseResultSet Select(string sql)
    {
        return SQLiteDatabaseErrors.Wrap(() =>
        {
            // On success the result set owns the command and disposes it with the reader; only a
            // failed ExecuteReader disposes it here.
            var command = CreateCommand(sql);
            try
            {
                return (IDatabaseResultSet)new SQLiteResultSet(command.ExecuteReader(), command);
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
        SQLiteDatabaseErrors.Wrap(() =>
        {
            using var command = CreateCommand(sql);
            command.ExecuteNonQuery();
        }, sql);
    }

    public IDatabasePreparedStatement Prepare(string sql)
    {
        return SQLiteDatabaseErrors.Wrap(() =>
        {
            // The prepared statement keeps this command, and with it whatever transaction was
            // active at this moment. A failure in its constructor, such as a Prepare error,
            // disposes the command.
            var command = CreateCommand(sql);
            try
            {
                return new SQLitePreparedStatement(command, sql);
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }, sql);
    }

    /// <summary>
    /// Throws "not connected" before any transaction exists. The new transaction is then attached
    /// to every later command.
    /// </summary>
    public void BeginTransaction() => SQLiteDatabaseErrors.Wrap(() => _transaction = GetConnection().BeginTransaction());

    public void CommitTransaction() => SQLiteDatabaseErrors.Wrap(() =>
    {
        // An active transaction is required. Clearing the field afterwards stops later commands
        // being enlisted in a finished transaction.
        _transaction!.Commit();
        _transaction.Dispose();
        _transaction = null;
    });

    public void RollbackTransaction() => SQLiteDatabaseErrors.Wrap(() =>
    {
        _transaction!.Rollback();
        _transaction.Dispose();
        _transaction = null;
    });

    public bool TableExists(string tableName)
    {
        return SQLiteDatabaseErrors.Wrap(() =>
        {
            using var command = CreateCommand("SELECT 1 FROM sqlite_master WHERE type='table' AND name=@name");
            // The name is bound as a parameter; ExecuteScalar returns null when no row matches,
            // which gives false.
            command.Parameters.AddWithValue("@name", tableName);
            return command.ExecuteScalar() != null;
        }, tableName);
    }

    public IReadOnlyList<string> Tables()
    {
        return SQLiteDatabaseErrors.Wrap<IReadOnlyList<string>>(() =>
        {
            // Names come back sorted by SQLite, so the list is alphabetical.
            using var command = CreateCommand("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name");
            using var reader = command.ExecuteReader();
            var names = new List<string>();
            while (reader.Read()) names.Add(reader.GetString(0));
            return names;
        });
    }

    public IDatabaseResultSet TableColumns(string tableName)
    {
        return SQLiteDatabaseErrors.Wrap(() =>
        {
            var command = CreateCommand("PRAGMA table_info(" + QuoteIdentifier(tableName) + ")");
            try
            {
                return (IDatabaseResultSet)new SQLiteResultSet(command.ExecuteReader(), command);
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }, tableName);
    }

    public void Dispose() => Close();

    private Microsoft.Data.Sqlite.SqliteConnection GetConnection() =>
        _connection ?? throw new DatabaseProviderException("Database is not connected.", null, 0, null, null, true);

    private Microsoft.Data.Sqlite.SqliteCommand CreateCommand(string sql)
    {
        var command = GetConnection().CreateCommand();
        command.CommandText = sql;
        if (_transaction is not null) command.Transaction = _transaction;
        return command;
    }

    private int Authorize(
        object? _, int action, string? first, string? second, string? database, string? trigger)
    {
        try
        {
            var dynamicDatabase =
                action == SQLitePCL.raw.SQLITE_ATTACH ||
                (action == SQLitePCL.raw.SQLITE_PRAGMA &&
                 second is not null &&
                 (string.Equals(first, "temp_store_directory", StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(first, "data_store_directory", StringComparison.OrdinalIgnoreCase)));
            if (dynamicDatabase && !_allowsSqlPath!(action == SQLitePCL.raw.SQLITE_ATTACH ? first! : second!))
                return SQLitePCL.raw.SQLITE_DENY;
        }
        catch
        {
            return SQLitePCL.raw.SQLITE_DENY;
        }

        return SQLitePCL.raw.SQLITE_OK;
    }

    private long ExecuteScalarLong(string sql)
    {
        return SQLiteDatabaseErrors.Wrap(() =>
        {
            using var command = CreateCommand(sql);
            // LastRowId, Changes and TotalChanges all come through here. They need an open
            // connection and run inside any active transaction.
            return Convert.ToInt64(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        }, sql);
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote.
    /// </summary>
    public string QuoteIdentifier(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    public string QuoteTableName(string tableName) => QuoteIdentifier(tableName);
}

internal sealed class SQLitePreparedStatement : IDatabasePreparedStatement
{
    private readonly Microsoft.Data.Sqlite.SqliteCommand _command;
    private bool _disposed;

    public SQLitePreparedStatement(Microsoft.Data.Sqlite.SqliteCommand command, string query)
    {
        _command = command;
        Query = query;
        // Query keeps the caller's text while the command runs the rewritten one. Each placeholder
        // becomes @p0, @p1 and so on, preset to NULL so unbound ones read as NULL; two
        // placeholders give @p0 and @p1.
        var (sql, count) = RewritePlaceholders(query);
        _command.CommandText = sql;
        for (var i = 0; i < count; i++)
            _command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter($"@p{i}", DBNull.Value));
        _command.Prepare();
    }

    public string Query { get; }

    /// <summary>
    /// Counts the parameters created from the rewritten query, not the ones bound so far.
    /// </summary>
    public int ParameterCount => _command.Parameters.Count;

    public void Bind(int index, DatabaseParameterValue value)
    {
        EnsureNotDisposed();
        // The index is zero-based into the @p parameters; an out-of-range index fails in the
        // collection, outside SQLiteDatabaseErrors.
        var parameter = _command.Parameters[index];
        parameter.Value = value.Kind switch
        {
            DatabaseParameterKind.Null => DBNull.Value,
            DatabaseParameterKind.String => value.Value!,
            DatabaseParameterKind.Integer => value.Value!,
            DatabaseParameterKind.Double => value.Value!,
            DatabaseParameterKind.Decimal => ((decimal)value.Value!)
                .ToString(System.Globalization.CultureInfo.InvariantCulture),
            DatabaseParameterKind.Boolean => (bool)value.Value! ? 1L : 0L,
            DatabaseParameterKind.Blob => value.Value!,
            DatabaseParameterKind.DateTime => value.Value!,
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
        // The result set gets no owner, so disposing it leaves this reusable command open. Bound
        // values stay set after a Select.
        return SQLiteDatabaseErrors.Wrap(() => new SQLiteResultSet(_command.ExecuteReader(), null), Query);
    }

    public void Execute()
    {
        EnsureNotDisposed();
        SQLiteDatabaseErrors.Wrap(() =>
        {
            _command.ExecuteNonQuery();
            // After a successful execute, every parameter returns to NULL, so each run must be
            // bound again.
            ResetParameters();
        }, Query);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _command.Dispose();
        _disposed = true;
    }

    internal static (string Sql, int Count) RewritePlaceholders(string sql)
    {
        return DatabaseSql.RewritePlaceholders(sql);
    }

    private void ResetParameters()
    {
        foreach (Microsoft.Data.Sqlite.SqliteParameter p in _command.Parameters)
            p.Value = DBNull.Value;
    }

    private void EnsureNotDisposed()
    {
        if (_disposed) throw new DatabaseProviderException("PreparedStatement is closed.", Query);
    }
}

internal sealed class SQLiteResultSet : IDatabaseResultSet
{
    private readonly Microsoft.Data.Sqlite.SqliteDataReader _reader;
    private readonly IDisposable? _owner;
    private bool _disposed;

    /// <summary>
    /// The owner, when given, is disposed right after the reader.
    /// </summary>
    public SQLiteResultSet(Microsoft.Data.Sqlite.SqliteDataReader reader, IDisposable? owner)
    {
        _reader = reader;
        _owner = owner;
    }

    public int FieldCount
    {
        get
        {
            EnsureNotDisposed();
            return _reader.FieldCount;
        }
    }

    public bool Read()
    {
        EnsureNotDisposed();
        return SQLiteDatabaseErrors.Wrap(() => _reader.Read());
    }

    public string GetName(int ordinal)
    {
        EnsureNotDisposed();
        return _reader.GetName(ordinal);
    }

    public DatabaseColumnType GetColumnType(int ordinal)
    {
        EnsureNotDisposed();
        // Combines the declared column type name with the .NET field type; the field type is null
        // when the reader cannot report it.
        return DatabaseColumnTypeMapper.FromProvider(GetColumnNativeType(ordinal), TryGetFieldType(ordinal));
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
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException)
        {
            ordinal = -1;
            return false;
        }
    }

    public DatabaseColumnValue GetColumn(int ordinal)
    {
        EnsureNotDisposed();
        // The null check comes first, so a NULL column carries a null value with isNull set
        // instead of DBNull.
        var isNull = _reader.IsDBNull(ordinal);
        return new DatabaseColumnValue(
            isNull ? null : _reader.GetValue(ordinal),
            _reader.GetName(ordinal),
            isNull);
    }

    private void EnsureNotDisposed()
    {
        if (_disposed) throw new DatabaseProviderException("RecordSet is closed.");
    }

    private Type? TryGetFieldType(int ordinal)
    {
        try { return _reader.GetFieldType(ordinal); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;

        // The reader is closed before its owning command is disposed; a second Dispose does
        // nothing.
        _reader.Dispose();
        _owner?.Dispose();
        _disposed = true;
    }
}

internal static class SQLiteDatabaseErrors
{
    public static T Wrap<T>(Func<T> action, string? query = null)
    {
        try
        {
            return action();
        }
        catch (DatabaseProviderException)
        {
            throw;
        }
        catch (Microsoft.Data.Sqlite.SqliteException exception)
        {
            // Keeps SQLite's message and error code with the query text; any other exception type
            // propagates as is.
            throw new DatabaseProviderException(
                exception.Message,
                query,
                exception.SqliteErrorCode,
                exception);
        }
    }

    /// <summary>
    /// The void form runs the action inside the generic one and discards a dummy result.
    /// </summary>
    public static void Wrap(Action action, string? query = null)
        => Wrap(() => { action(); return 0; }, query);
}

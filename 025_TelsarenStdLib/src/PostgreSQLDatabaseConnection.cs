/*
 * Runs SQL against PostgreSQL through one Npgsql connection and at most one tracked transaction,
 * turning provider errors into DatabaseProviderException through PostgreSQLDatabaseErrors.Wrap.
 * Open must succeed before any query, because every command comes from CreateCommand, which throws
 * when no connection exists and attaches the current transaction if one is open. Select,
 * TableColumns and Prepare hand their command to a result set or prepared statement that then
 * disposes it. Execute and prepared-statement Execute both report row counts through
 * RecordExecution, which keeps the change counters and LastRowId. Close rolls back any open
 * transaction before releasing the connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Npgsql;

namespace Telsaren.StdLib;

internal sealed class PostgreSQLDatabaseConnection : IDatabaseConnection
{
    /// <summary>
    /// Kept so Open can rebuild it with timeouts and so SafeConnectionDescription can derive a
    /// description for errors.
    /// </summary>
    private readonly string _connectionString;
    private NpgsqlConnection? _connection;
    private NpgsqlTransaction? _transaction;
    /// <summary>
    /// Starts at 0 and changes only when an INSERT that changed rows is followed by a readable
    /// lastval().
    /// </summary>
    private long _lastRowId;
    private long _changes;
    /// <summary>
    /// Sum of every recorded change count; Close does not reset it, so it spans reopenings of the
    /// same object.
    /// </summary>
    private long _totalChanges;

    public PostgreSQLDatabaseConnection(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// False before Open and after Close, since _connection is null then, and also while an
    /// existing connection is not in the Open state.
    /// </summary>
    public bool IsConnected => _connection?.State == System.Data.ConnectionState.Open;
    public bool HasActiveTransaction => _transaction != null;
    public long LastRowId => _lastRowId;
    public long Changes => _changes;
    public long TotalChanges => _totalChanges;

    public void Open(DatabaseConnectionOptions options)
    {
        // Only a connection in the Open state blocks a second Open; the error text uses the host
        // description rather than the connection string.
        if (IsConnected)
        {
            throw new DatabaseProviderException(
                "Database is already connected.",
                SafeConnectionDescription(),
                0,
                null,
                null,
                false);
        }

        PostgreSQLDatabaseErrors.Wrap(() =>
        {
            var builder = new NpgsqlConnectionStringBuilder(_connectionString);
            // Zero or negative keeps whatever Timeout and Command Timeout the connection string
            // already has; 30 sets both the connect and command limits to 30 seconds.
            if (options.TimeoutSeconds > 0)
            {
                builder.Timeout = options.TimeoutSeconds;
                builder.CommandTimeout = options.TimeoutSeconds;
            }

            _connection = new NpgsqlConnection(builder.ConnectionString);
            _connection.Open();
        }, SafeConnectionDescription());
    }

    public void Close()
    {
        // Pending work is discarded, never committed, when the connection is closed.
        if (_transaction != null)
        {
            try
            {
                _transaction.Rollback();
            }
            catch
            {
                // Close() must be total: ignore errors during shutdown of a broken transaction.
            }

            _transaction.Dispose();
            _transaction = null;
        }

        // Calling Close again, or before Open, stops here after the transaction step.
        if (_connection == null) return;

        _connection.Close();
        _connection.Dispose();
        _connection = null;
    }

    public IDatabaseResultSet Select(string sql)
    {
        return PostgreSQLDatabaseErrors.Wrap(() =>
        {
            var command = CreateCommand(sql);
            try
            {
                // The returned result set owns the command and disposes it with the reader; the
                // command is disposed here only when ExecuteReader fails.
                return new PostgreSQLResultSet(command.ExecuteReader(), command, sql);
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
        PostgreSQLDatabaseErrors.Wrap(() =>
        {
            using var command = CreateCommand(sql);
            var affectedRows = command.ExecuteNonQuery();
            RecordExecution(command, affectedRows);
        }, sql);
    }

    public IDatabasePreparedStatement Prepare(string sql)
    {
        return PostgreSQLDatabaseErrors.Wrap(() =>
        {
            var command = CreateCommand(sql);
            try
            {
                // The statement constructor rewrites the command text and owns the command
                // afterwards; if construction throws, the command is disposed here.
                return new PostgreSQLPreparedStatement(this, command, sql);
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
        PostgreSQLDatabaseErrors.Wrap(() =>
        {
            // Commands created after this call get the transaction attached in CreateCommand.
            _transaction = GetConnection().BeginTransaction();
        });
    }

    public void CommitTransaction()
    {
        PostgreSQLDatabaseErrors.Wrap(() =>
        {
            // The transaction is cleared even when Commit fails, since a failed commit leaves it
            // completed and unusable.
            try
            {
                _transaction!.Commit();
            }
            finally
            {
                _transaction?.Dispose();
                _transaction = null;
            }
        });
    }

    public void RollbackTransaction()
    {
        PostgreSQLDatabaseErrors.Wrap(() =>
        {
            try
            {
                _transaction!.Rollback();
            }
            finally
            {
                _transaction?.Dispose();
                _transaction = null;
            }
        });
    }

    public bool TableExists(string tableName)
    {
        // Without a schema, to_regclass resolves the name through the search path, and quote_ident
        // makes it match exactly as written instead of being case-folded or split; relkind 'r' and
        // 'p' limit matches to ordinary and partitioned tables, so views return false.
        var name = PostgreSQLTableName.Parse(tableName);
        var sql = name.Schema == null
            ? "SELECT 1\r\nFROM pg_catalog.pg_class c\r\nWHERE c.oid = pg_catalog.to_regclass(pg_catalog.quote_ident(@tableName))\r\n  AND c.relkind IN ('r', 'p')\r\nLIMIT 1"
            : "SELECT 1\r\nFROM pg_catalog.pg_class c\r\nJOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace\r\nWHERE n.nspname = @schemaName\r\n  AND c.relname = @tableName\r\n  AND c.relkind IN ('r', 'p')\r\nLIMIT 1";
        return PostgreSQLDatabaseErrors.Wrap(() =>
        {
            using var cmd = CreateCommand(sql);
            AddTableNameParameters(cmd, name);
            // ExecuteScalar yields null when no row matches, so any returned row means the table
            // exists.
            return cmd.ExecuteScalar() != null;
        }, tableName);
    }

    public IReadOnlyList<string> Tables()
    {
        return PostgreSQLDatabaseErrors.Wrap<IReadOnlyList<string>>(() =>
        {
            // Lists only tables in current_schema(), sorted by name, using the same relkind filter
            // as TableExists.
            using var cmd = CreateCommand(
                "SELECT c.relname\r\nFROM pg_catalog.pg_class c\r\nJOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace\r\nWHERE n.nspname = current_schema()\r\n  AND c.relkind IN ('r', 'p')\r\nORDER BY c.relname");
            using var reader = cmd.ExecuteReader();
            var tables = new List<string>();
            while (reader.Read()) tables.Add(reader.GetString(0));
            return tables;
        });
    }

    public IDatabaseResultSet TableColumns(string tableName)
    {
        var name = PostgreSQLTableName.Parse(tableName);
        var sqlCondition = name.Schema == null ? "c.oid = pg_catalog.to_regclass(pg_catalog.quote_ident(@tableName))" : "n.nspname = @schemaName AND c.relname = @tableName";
        // The columns come out as cid counting from 0 (attnum 1 becomes 0), notnull and pk as 0 or
        // 1, and dflt_value as default-expression text; attnum > 0 drops system columns,
        // attisdropped drops removed ones, and unnesting conkey marks every column of a composite
        // primary key.
        var sql = "SELECT a.attnum - 1 AS cid,\r\n       a.attname AS name,\r\n       pg_catalog.format_type(a.atttypid, a.atttypmod) AS type,\r\n       CASE WHEN a.attnotnull THEN 1 ELSE 0 END AS notnull,\r\n       pg_catalog.pg_get_expr(ad.adbin, ad.adrelid) AS dflt_value,\r\n       CASE WHEN pk.attnum IS NULL THEN 0 ELSE 1 END AS pk\r\nFROM pg_catalog.pg_attribute a\r\nJOIN pg_catalog.pg_class c ON c.oid = a.attrelid\r\nJOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace\r\nLEFT JOIN pg_catalog.pg_attrdef ad ON ad.adrelid = a.attrelid AND ad.adnum = a.attnum\r\nLEFT JOIN (\r\n    SELECT conrelid, unnest(conkey) AS attnum\r\n    FROM pg_catalog.pg_constraint\r\n    WHERE contype = 'p'\r\n) pk ON pk.conrelid = a.attrelid AND pk.attnum = a.attnum\r\nWHERE " + sqlCondition + "\r\n  AND c.relkind IN ('r', 'p')\r\n  AND a.attnum > 0\r\n  AND NOT a.attisdropped\r\nORDER BY a.attnum";

        return PostgreSQLDatabaseErrors.Wrap(() =>
        {
            var command = CreateCommand(sql);
            AddTableNameParameters(command, name);
            try
            {
                // The table name, not the catalog SQL, becomes the query text shown in errors.
                return new PostgreSQLResultSet(command.ExecuteReader(), command, tableName);
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }, tableName);
    }

    /// <summary>
    /// Embedded double quotes are doubled, so my"col becomes "my""col"; quoting also keeps the
    /// identifier's case.
    /// </summary>
    public string QuoteIdentifier(string identifier)
        => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    public string QuoteTableName(string tableName)
    {
        var name = PostgreSQLTableName.Parse(tableName);
        // When Parse yields a schema, each part is quoted on its own and joined with a dot, so the
        // dot is not taken as part of one identifier.
        return name.Schema == null
            ? QuoteIdentifier(name.Name)
            : QuoteIdentifier(name.Schema) + "." + QuoteIdentifier(name.Name);
    }

    public void Dispose()
    {
        Close();
    }

    /// <summary>
    /// Called by Execute here and by PostgreSQLPreparedStatement.Execute. Changes is overwritten
    /// each call: a count of -1 stores 0 and leaves TotalChanges unchanged, while a count of 3
    /// stores 3 and adds 3.
    /// </summary>
    internal void RecordExecution(NpgsqlCommand command, int affectedRows)
    {
        _changes = affectedRows > 0 ? affectedRows : 0;
        _totalChanges += _changes;

        // Only text beginning with INSERT, after leading whitespace and in any case, triggers
        // lastval(), so a statement starting with WITH never updates LastRowId.
        if (_changes > 0 && IsInsertCommand(command.CommandText))
        {
            TryUpdateLastRowId();
        }
    }

    private NpgsqlConnection GetConnection()
    {
        if (_connection == null)
        {
            // The final true flags this like the connection failures that Wrap reports.
            throw new DatabaseProviderException(
                "Database is not connected.",
                null,
                0,
                null,
                null,
                true);
        }

        return _connection;
    }

    private NpgsqlCommand CreateCommand(string sql)
    {
        var command = GetConnection().CreateCommand();
        command.CommandText = sql;
        // Without this, commands would run outside the transaction begun by BeginTransaction.
        if (_transaction != null) command.Transaction = _transaction;
        return command;
    }

    private void TryUpdateLastRowId()
    {
        try
        {
            // Uses CreateCommand so the query runs on the same session and transaction as the
            // insert; errors other than SQLSTATE 55000 propagate to the caller's Wrap.
            using var command = CreateCommand("SELECT lastval()");
            var value = command.ExecuteScalar();
            if (value != null && value is not DBNull)
            {
                _lastRowId = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
        }
        catch (PostgresException e) when (e.SqlState == "55000")
        {
            // No sequence value is available in this session, so the last row id stays unchanged.
        }
    }

    private static void AddTableNameParameters(NpgsqlCommand cmd, PostgreSQLTableName name)
    {
        if (name.Schema != null)
        {
            cmd.Parameters.AddWithValue("@schemaName", name.Schema);
        }

        cmd.Parameters.AddWithValue("@tableName", name.Name);
    }

    private static bool IsInsertCommand(string sql)
        => sql.TrimStart().StartsWith("INSERT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Formats host:port/database, so Host=db1;Port=5432;Database=app gives db1:5432/app and a
    /// blank host shows as localhost; if the string cannot be parsed, fixed text is returned so
    /// building an error message cannot itself throw.
    /// </summary>
    private string SafeConnectionDescription()
    {
        try
        {
            var builder = new NpgsqlConnectionStringBuilder(_connectionString);
            var host = string.IsNullOrWhiteSpace(builder.Host) ? "localhost" : builder.Host;
            var database = string.IsNullOrWhiteSpace(builder.Database) ? "" : "/" + builder.Database;
            return $"{host}:{builder.Port}{database}";
        }
        catch
        {
            return "PostgreSQL connection";
        }
    }
}

/*
 * Implements the connection interface over System.Data.Odbc, holding one OdbcConnection and at
 * most one OdbcTransaction reference per instance. Every command created here picks up the
 * configured timeout and the current transaction. Select hands the reader and its command to
 * ODBCResultSet, which disposes both. Prepare hands the command to ODBCPreparedStatement, which
 * calls back into ApplyCurrentTransaction and RecordExecution. Schema lookups call GetSchema with
 * restrictions first and, when the driver rejects them, filter the unrestricted collection in
 * memory. Open must come before any other call, because GetConnection throws while no connection
 * is held.
 */
using System.Data;
using System.Data.Odbc;

namespace Telsaren.StdLib;

internal sealed class ODBCDatabaseConnection : IDatabaseConnection
{
    private readonly string _connectionString;
    private OdbcConnection? _connection;
    private OdbcTransaction? _transaction;
    /// <summary>
    /// Rows affected by the most recent Execute, clamped to zero by RecordExecution; _totalChanges
    /// is the running sum of these values across all executions.
    /// </summary>
    private long _changes;
    private long _totalChanges;
    /// <summary>
    /// Zero means CreateCommand leaves CommandTimeout at the provider default.
    /// </summary>
    private int _commandTimeoutSeconds;

    public ODBCDatabaseConnection(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// False before Open, after Close, and whenever the driver reports any state other than Open.
    /// </summary>
    public bool IsConnected => _connection?.State == ConnectionState.Open;

    public bool HasActiveTransaction => _transaction != null;

    public long LastRowId => 0;

    public long Changes => _changes;

    public long TotalChanges => _totalChanges;

    public void Open(DatabaseConnectionOptions options)
    {
        // The error carries the described form of the connection string from
        // SafeConnectionDescription, not the raw string.
        if (IsConnected)
            throw new DatabaseProviderException("Database is already connected.", SafeConnectionDescription());

        ODBCDatabaseErrors.Wrap(() =>
        {
            // A zero or negative timeout is stored as 0, so commands keep the provider default.
            // For example, -5 becomes 0, and 30 stays 30.
            _commandTimeoutSeconds = options.TimeoutSeconds > 0 ? options.TimeoutSeconds : 0;
            var connection = new OdbcConnection(_connectionString);
            connection.Open();
            // The field is assigned only after Open succeeds, so a failed open leaves IsConnected
            // false and Open can be called again.
            _connection = connection;
        }, SafeConnectionDescription());
    }

    public void Close()
    {
        // A pending transaction is rolled back before the connection closes. Rollback errors are
        // swallowed so that Close still releases the connection.
        if (_transaction != null)
        {
            try { _transaction.Rollback(); }
            catch { }
            _transaction.Dispose();
            _transaction = null;
        }

        // A never-opened or already closed instance returns here, so Close and Dispose can be
        // called repeatedly.
        if (_connection == null)
            return;

        _connection.Close();
        _connection.Dispose();
        _connection = null;
    }

    public IDatabaseResultSet Select(string sql)
    {
        return ODBCDatabaseErrors.Wrap(() =>
        {
            // On success the command is not disposed here; ODBCResultSet receives it as its owner
            // and disposes it along with the reader.
            var command = CreateCommand(sql);
            try
            {
                return new ODBCResultSet(command.ExecuteReader(), command, sql);
            }
            catch
            {
                // When ExecuteReader throws, no result set owns the command, so it is released
                // here before the error reaches Wrap.
                command.Dispose();
                throw;
            }
        }, sql);
    }

    public void Execute(string sql)
    {
        ODBCDatabaseErrors.Wrap(() =>
        {
            // The command is disposed as soon as ExecuteNonQuery returns; only the affected-row
            // count outlives it.
            using var command = CreateCommand(sql);
            int affected = command.ExecuteNonQuery();
            RecordExecution(affected);
        }, sql);
    }

    public IDatabasePreparedStatement Prepare(string sql)
    {
        return ODBCDatabaseErrors.Wrap(() =>
        {
            // Ownership of the command passes to the prepared statement, which disposes it in its
            // own Dispose.
            var command = CreateCommand(sql);
            try
            {
                return new ODBCPreparedStatement(this, command, sql);
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }, sql);
    }

    /// <summary>
    /// Commands created afterwards enlist through CreateCommand. Prepared statements enlist through
    /// ApplyCurrentTransaction each time they run.
    /// </summary>
    public void BeginTransaction()
        => ODBCDatabaseErrors.Wrap(() => _transaction = GetConnection().BeginTransaction(), null);

    public void CommitTransaction()
        => ODBCDatabaseErrors.Wrap(() => { _transaction!.Commit(); _transaction.Dispose(); _transaction = null; }, null);

    /// <summary>
    /// The finally block clears the field even when Rollback throws, so the connection leaves the
    /// transaction state either way.
    /// </summary>
    public void RollbackTransaction()
        => ODBCDatabaseErrors.Wrap(() => { try { _transaction!.Rollback(); } finally { _transaction?.Dispose(); _transaction = null; } }, null);

    public bool TableExists(string tableName)
    {
        return ODBCDatabaseErrors.Wrap(() =>
        {
            // Matching works in two stages. First, restricted Tables rows are compared through
            // Matches. If none match, each user-table name from Tables() is parsed and compared.
            var requested = ODBCTableName.Parse(tableName);
            var rows = LoadTableRows(requested);
            foreach (DataRow row in rows.Rows)
            {
                if (ODBCTableName.FromSchemaRow(row).Matches(requested))
                    return true;
            }

            return Tables().Any(name => requested.Matches(ODBCTableName.Parse(name)));
        }, tableName);
    }

    public IReadOnlyList<string> Tables()
    {
        return ODBCDatabaseErrors.Wrap(() =>
        {
            // Only rows whose TABLE_TYPE is empty, TABLE or BASE TABLE are kept. The
            // case-insensitive SortedSet sorts the names and collapses ones differing only in
            // case, so "Orders" and "orders" yield one entry.
            var schema = GetConnection().GetSchema("Tables");
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in schema.Rows)
            {
                if (!IsUserTable(row))
                    continue;

                var name = GetString(row, "TABLE_NAME");
                if (!string.IsNullOrWhiteSpace(name))
                    names.Add(name);
            }

            return names.ToList();
        }, null);
    }

    public IDatabaseResultSet TableColumns(string tableName)
    {
        return ODBCDatabaseErrors.Wrap(() =>
        {
            var requested = ODBCTableName.Parse(tableName);
            var columns = LoadColumnRows(requested);
            var primaryKeyColumns = LoadPrimaryKeyColumns(requested);
            var rows = new List<DatabaseColumnValue[]>();
            // Counts kept rows, and is used as cid when ORDINAL_POSITION is missing or unreadable.
            // For example, the third kept row gets 2.
            int fallbackOrdinal = 0;

            foreach (DataRow row in columns.Rows)
            {
                var columnName = GetString(row, "COLUMN_NAME");
                if (string.IsNullOrWhiteSpace(columnName))
                    continue;

                // ORDINAL_POSITION is turned from 1-based into a 0-based cid, so 3 becomes 2.
                // Values below 1 clamp to 0.
                long cid = TryGetLong(row, "ORDINAL_POSITION", out var ordinalPosition)
                    ? Math.Max(0, ordinalPosition - 1)
                    : fallbackOrdinal;
                // TYPE_NAME is preferred. DATA_TYPE, converted with ToString, is used only when
                // TYPE_NAME is blank.
                string type = GetString(row, "TYPE_NAME");
                if (string.IsNullOrWhiteSpace(type))
                    type = GetString(row, "DATA_TYPE");

                // Values are stored by position, so this order must match the six columns declared
                // in ODBCInMemoryResultSet.ForTableColumns. notnull is 1 only when IsNullable
                // returns false.
                rows.Add(new DatabaseColumnValue[]
                {
                    Column("cid", cid),
                    Column("name", columnName),
                    Column("type", type),
                    Column("notnull", IsNullable(row) ? 0L : 1L),
                    Column("dflt_value", GetNullableValue(row, "COLUMN_DEFAULT")),
                    Column("pk", primaryKeyColumns.Contains(columnName) ? 1L : 0L)
                });
                fallbackOrdinal++;
            }

            return ODBCInMemoryResultSet.ForTableColumns(rows);
        }, tableName);
    }

    /// <summary>
    /// Wraps the identifier in double quotes and doubles any embedded quote, so a"b becomes "a""b".
    /// QuoteTableName applies this to the whole string, so dbo.users becomes one quoted identifier.
    /// </summary>
    public string QuoteIdentifier(string identifier)
        => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    public string QuoteTableName(string tableName)
        => QuoteIdentifier(tableName);

    public void Dispose()
        => Close();

    internal void ApplyCurrentTransaction(OdbcCommand command)
        => command.Transaction = _transaction;

    /// <summary>
    /// Negative counts, such as the -1 ADO.NET returns when no row count applies, are recorded as 0
    /// and add nothing to the total.
    /// </summary>
    internal void RecordExecution(int affectedRows)
    {
        _changes = affectedRows > 0 ? affectedRows : 0;
        _totalChanges += _changes;
    }

    private OdbcConnection GetConnection()
        => _connection ?? throw new DatabaseProviderException("Database is not connected.", null, 0, null, null, true);

    /// <summary>
    /// The timeout is set only when positive, and the current transaction is attached when one
    /// exists.
    /// </summary>
    private OdbcCommand CreateCommand(string sql)
    {
        var command = GetConnection().CreateCommand();
        command.CommandText = sql;
        if (_commandTimeoutSeconds > 0)
            command.CommandTimeout = _commandTimeoutSeconds;
        if (_transaction != null)
            command.Transaction = _transaction;
        return command;
    }

    private string SafeConnectionDescription()
        => ODBCConnectionStringDescription.Describe(_connectionString);

    private DataTable LoadTableRows(ODBCTableName requested)
    {
        try
        {
            // If the driver throws one of these four exception types for the restricted query, the
            // full Tables collection is filtered in memory with Matches instead.
            return GetConnection().GetSchema("Tables", requested.ToRestrictions(includeColumn: false));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or OdbcException)
        {
            return FilterRows(GetConnection().GetSchema("Tables"), row => ODBCTableName.FromSchemaRow(row).Matches(requested));
        }
    }

    private DataTable LoadColumnRows(ODBCTableName requested)
    {
        try
        {
            // An empty restricted result also falls through to the in-memory filter. Exceptions
            // from that unrestricted call are not caught here and reach Wrap.
            var schema = GetConnection().GetSchema("Columns", requested.ToRestrictions(includeColumn: true));
            if (schema.Rows.Count > 0)
                return schema;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or OdbcException)
        {
        }

        return FilterRows(GetConnection().GetSchema("Columns"), row => ODBCTableName.FromSchemaRow(row).Matches(requested));
    }

    private HashSet<string> LoadPrimaryKeyColumns(ODBCTableName requested)
    {
        // Keys from the IndexColumns and Indexes collections are unioned into one case-insensitive
        // set. A collection the driver cannot supply adds nothing.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        TryAddPrimaryKeyColumns(columns, requested, "IndexColumns");
        TryAddPrimaryKeyColumns(columns, requested, "Indexes");
        return columns;
    }

    private void TryAddPrimaryKeyColumns(HashSet<string> names, ODBCTableName requested, string collectionName)
    {
        DataTable schema;
        try
        {
            // A failure of one of these types means this collection contributes no key columns; it
            // does not fail TableColumns.
            schema = GetConnection().GetSchema(collectionName, requested.ToRestrictions(false));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or OdbcException)
        {
            return;
        }

        foreach (DataRow row in schema.Rows)
        {
            if (!ODBCTableName.FromSchemaRow(row).Matches(requested))
                continue;

            // Rows without a readable PRIMARY_KEY column are skipped, so on such drivers no
            // indexed column counts as a key.
            if (!TryGetBool(row, "PRIMARY_KEY", out bool isPrimaryKey) || !isPrimaryKey)
                continue;

            var columnName = GetString(row, "COLUMN_NAME");
            if (!string.IsNullOrWhiteSpace(columnName))
                names.Add(columnName);
        }
    }

    private static DataTable FilterRows(DataTable source, Func<DataRow, bool> predicate)
    {
        // Clone copies the column structure without rows and ImportRow copies each matching row,
        // so name lookups via FindColumn work on the result as on the source.
        var target = source.Clone();
        foreach (DataRow row in source.Rows)
        {
            if (predicate(row))
                target.ImportRow(row);
        }

        return target;
    }

    private static bool IsUserTable(DataRow row)
    {
        string type = GetString(row, "TABLE_TYPE");
        return string.IsNullOrWhiteSpace(type)
            || type.Equals("TABLE", StringComparison.OrdinalIgnoreCase)
            || type.Equals("BASE TABLE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing or null IS_NULLABLE counts as nullable. Strings NO, FALSE and 0 (any case) mean
    /// not nullable, numbers mean nullable when nonzero, and any other type counts as nullable.
    /// </summary>
    private static bool IsNullable(DataRow row)
    {
        object? value = GetNullableValue(row, "IS_NULLABLE");
        if (value == null)
            return true;
        return value switch
        {
            bool b => b,
            string s => !s.Equals("NO", StringComparison.OrdinalIgnoreCase)
                && !s.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                && !s.Equals("0", StringComparison.OrdinalIgnoreCase),
            int i => i != 0,
            long l => l != 0,
            short s => s != 0,
            byte b => b != 0,
            _ => true
        };
    }

    /// <summary>
    /// The decimal cast truncates toward zero, so 3.9 yields 3. Types not listed, such as double,
    /// return false.
    /// </summary>
    private static bool TryGetLong(DataRow row, string columnName, out long value)
    {
        switch (GetNullableValue(row, columnName))
        {
            case long l:
                value = l;
                return true;
            case int i:
                value = i;
                return true;
            case short s:
                value = s;
                return true;
            case byte b:
                value = b;
                return true;
            case decimal d:
                value = (long)d;
                return true;
            case string s when long.TryParse(s, out var parsed):
                value = parsed;
                return true;
            default:
                value = 0;
                return false;
        }
    }

    /// <summary>
    /// Any string value counts as readable; it is true only for TRUE, YES or 1, so "N" reads as
    /// false. Types other than bool, int, long and string return false.
    /// </summary>
    private static bool TryGetBool(DataRow row, string columnName, out bool value)
    {
        switch (GetNullableValue(row, columnName))
        {
            case bool b:
                value = b;
                return true;
            case int i:
                value = i != 0;
                return true;
            case long l:
                value = l != 0;
                return true;
            case string s:
                value = s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || s.Equals("YES", StringComparison.OrdinalIgnoreCase)
                    || s.Equals("1", StringComparison.OrdinalIgnoreCase);
                return true;
            default:
                value = false;
                return false;
        }
    }

    /// <summary>
    /// A missing column and a DBNull value both give "".
    /// </summary>
    private static string GetString(DataRow row, string columnName)
        => GetNullableValue(row, columnName)?.ToString() ?? "";

    private static object? GetNullableValue(DataRow row, string columnName)
    {
        var column = FindColumn(row.Table, columnName);
        if (column == null)
            return null;
        var value = row[column];
        return value == DBNull.Value ? null : value;
    }

    /// <summary>
    /// Case-insensitive linear search where the first match wins, so "table_name" finds a
    /// TABLE_NAME column.
    /// </summary>
    private static DataColumn? FindColumn(DataTable table, string columnName)
    {
        foreach (DataColumn column in table.Columns)
        {
            if (column.ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                return column;
        }

        return null;
    }

    /// <summary>
    /// IsNull is derived from the value itself, so a missing schema value yields a null column.
    /// </summary>
    private static DatabaseColumnValue Column(string name, object? value)
        => new(value, name, value == null);
}

/*
 * Wraps one SQL Server connection behind IDatabaseConnection, holding at most one open transaction
 * plus counters for the last inserted identity and the rows changed. Open builds the connection
 * and remembers a command timeout, and afterwards every command comes from CreateCommand, which
 * applies that timeout and enlists the current transaction. Select, Prepare and TableColumns hand
 * their command to the returned object and dispose it themselves only if building that object
 * fails. Prepared statements call back into ApplyCurrentTransaction, ApplyParameterTypeHints and
 * ExecuteAndRecord, so their runs share this connection's transaction and change counters.
 * Metadata queries read the sys catalog views, and unqualified names use the caller's default
 * schema.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Telsaren.StdLib;

internal sealed class SQLServerDatabaseConnection : IDatabaseConnection
{
    private readonly string _connectionString;
    private SqlConnection? _connection;
    private SqlTransaction? _transaction;
    /// <summary>
    /// Set only by ExecuteInsertAndCaptureIdentity when SCOPE_IDENTITY() is not NULL, so an insert
    /// into a table without an identity column leaves the previous value in place.
    /// </summary>
    private long _lastRowId;
    /// <summary>
    /// Rows affected by the latest ExecuteAndRecord call, never negative; _totalChanges is the
    /// running sum of these values.
    /// </summary>
    private long _changes;
    private long _totalChanges;
    /// <summary>
    /// Zero means commands keep SqlClient's default timeout, because CreateCommand and the describe
    /// call only override it when this is positive.
    /// </summary>
    private int _commandTimeoutSeconds;

    public SQLServerDatabaseConnection(string connectionString)
    {
        _connectionString = connectionString;
    }

    public bool IsConnected => _connection?.State == ConnectionState.Open;
    public bool HasActiveTransaction => _transaction != null;
    public long LastRowId => _lastRowId;
    public long Changes => _changes;
    public long TotalChanges => _totalChanges;

    public void Open(DatabaseConnectionOptions options)
    {
        // Refuses a second Open so an already open connection is not overwritten and left
        // undisposed.
        if (IsConnected)
        {
            throw new DatabaseProviderException("Database is already connected.", SafeConnectionDescription());
        }

        SQLServerDatabaseErrors.Wrap(() =>
        {
            var builder = new SqlConnectionStringBuilder(_connectionString);
            // One value drives both limits: TimeoutSeconds 15 gives ConnectTimeout 15 and a
            // 15-second timeout on every command, while 0 or less keeps the connection string's
            // ConnectTimeout and the default command timeout.
            if (options.TimeoutSeconds > 0)
            {
                builder.ConnectTimeout = options.TimeoutSeconds;
                _commandTimeoutSeconds = options.TimeoutSeconds;
            }
            else
            {
                _commandTimeoutSeconds = 0;
            }

            var connection = new SqlConnection(builder.ConnectionString);
            connection.Open();
            // Stored only after Open succeeds, so a failed open leaves _connection null and
            // IsConnected false.
            _connection = connection;
        }, SafeConnectionDescription());
    }

    public void Close()
    {
        // A pending transaction is rolled back before the connection closes, and rollback errors
        // are swallowed so that closing still goes ahead.
        if (_transaction != null)
        {
            try { _transaction.Rollback(); } catch { /* best-effort */ }
            _transaction.Dispose();
            _transaction = null;
        }

        // Returning here makes Close, and Dispose through it, harmless to call repeatedly.
        if (_connection == null) return;

        _connection.Close();
        _connection.Dispose();
        _connection = null;
    }

    public IDatabaseResultSet Select(string sql)
    {
        // The result set owns the command and disposes it together with the reader; the catch
        // covers only the case where ExecuteReader or the constructor throws.
        return SQLServerDatabaseErrors.Wrap(() =>
        {
            SqlCommand command = CreateCommand(sql);
            try
            {
                return new SQLServerResultSet(command.ExecuteReader(), command, sql);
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
        // Goes through ExecuteAndRecord so ad hoc INSERTs update LastRowId and the change counters
        // just like prepared ones.
        SQLServerDatabaseErrors.Wrap(() =>
        {
            using SqlCommand command = CreateCommand(sql);
            ExecuteAndRecord(command);
        }, sql);
    }

    public IDatabasePreparedStatement Prepare(string sql)
    {
        // The statement takes over the command and rewrites its text and parameters, so the
        // command is disposed here only if that constructor throws.
        return SQLServerDatabaseErrors.Wrap(() =>
        {
            SqlCommand command = CreateCommand(sql);
            try
            {
                return new SQLServerPreparedStatement(this, command, sql);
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
        // Commands created afterwards get this transaction from CreateCommand, and existing
        // prepared statements pick it up on their next run through ApplyCurrentTransaction.
        SQLServerDatabaseErrors.Wrap(() => { _transaction = GetConnection().BeginTransaction(); });
    }

    public void CommitTransaction()
    {
        SQLServerDatabaseErrors.Wrap(() =>
        {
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
        SQLServerDatabaseErrors.Wrap(() =>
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
        var name = SQLServerTableName.Parse(tableName);
        // Schema and table names travel as parameters, and only the schema filter changes, so an
        // unqualified name is checked against SCHEMA_NAME(), the caller's default schema.
        var sql = name.Schema == null
            ? """
              SELECT 1
              FROM sys.tables t
              JOIN sys.schemas s ON s.schema_id = t.schema_id
              WHERE s.name = SCHEMA_NAME()
                AND t.name = @tableName
              """
            : """
              SELECT 1
              FROM sys.tables t
              JOIN sys.schemas s ON s.schema_id = t.schema_id
              WHERE s.name = @schemaName
                AND t.name = @tableName
              """;

        return SQLServerDatabaseErrors.Wrap(() =>
        {
            using SqlCommand command = CreateCommand(sql);
            AddTableNameParameters(command, name);
            // ExecuteScalar returns null when the query yields no row, which is the "not found"
            // case.
            return command.ExecuteScalar() != null;
        }, tableName);
    }

    public IReadOnlyList<string> Tables()
    {
        // Lists only tables in the caller's default schema, sorted by name and without schema
        // prefixes.
        return SQLServerDatabaseErrors.Wrap<IReadOnlyList<string>>(() =>
        {
            using SqlCommand command = CreateCommand("""
                SELECT t.name
                FROM sys.tables t
                JOIN sys.schemas s ON s.schema_id = t.schema_id
                WHERE s.name = SCHEMA_NAME()
                ORDER BY t.name
                """);
            using SqlDataReader reader = command.ExecuteReader();
            var tables = new List<string>();
            while (reader.Read())
            {
                tables.Add(reader.GetString(0));
            }

            return tables;
        });
    }

    public IDatabaseResultSet TableColumns(string tableName)
    {
        var name = SQLServerTableName.Parse(tableName);
        var tableFilter = name.Schema == null
            ? "s.name = SCHEMA_NAME() AND t.name = @tableName"
            : "s.name = @schemaName AND t.name = @tableName";

        // The rows have the columns cid, name, type, notnull, dflt_value and pk: cid is zero-based
        // (column_id 1 gives 0), notnull is 1 for non-nullable columns, and pk is 1 for columns in
        // the primary key index. Only one of the two fixed filters is interpolated, and the names
        // go in as parameters.
        var sql = $"""
                   SELECT c.column_id - 1 AS cid,
                          c.name AS name,
                          TYPE_NAME(c.user_type_id) AS type,
                          CASE WHEN c.is_nullable = 0 THEN 1 ELSE 0 END AS notnull,
                          dc.definition AS dflt_value,
                          CASE WHEN pk.column_id IS NULL THEN 0 ELSE 1 END AS pk
                   FROM sys.columns c
                   JOIN sys.tables t ON t.object_id = c.object_id
                   JOIN sys.schemas s ON s.schema_id = t.schema_id
                   LEFT JOIN sys.default_constraints dc
                     ON dc.parent_object_id = c.object_id
                    AND dc.parent_column_id = c.column_id
                   LEFT JOIN (
                       SELECT ic.object_id, ic.column_id
                       FROM sys.indexes i
                       JOIN sys.index_columns ic
                         ON ic.object_id = i.object_id
                        AND ic.index_id = i.index_id
                       WHERE i.is_primary_key = 1
                   ) pk
                     ON pk.object_id = c.object_id
                    AND pk.column_id = c.column_id
                   WHERE {tableFilter}
                   ORDER BY c.column_id
                   """;

        return SQLServerDatabaseErrors.Wrap(() =>
        {
            SqlCommand command = CreateCommand(sql);
            AddTableNameParameters(command, name);
            try
            {
                return new SQLServerResultSet(command.ExecuteReader(), command, tableName);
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
        // Closing brackets are doubled, so a]b becomes [a]]b].
        return $"[{identifier.Replace("]", "]]")}]";
    }

    public string QuoteTableName(string tableName)
    {
        var name = SQLServerTableName.Parse(tableName);
        // Each part is quoted separately: if Parse yields schema dbo and name Users, the result is
        // [dbo].[Users].
        return name.Schema == null
            ? QuoteIdentifier(name.Name)
            : $"{QuoteIdentifier(name.Schema)}.{QuoteIdentifier(name.Name)}";
    }

    public void Dispose() => Close();

    /// <summary>
    /// Prepared commands are created once but may run before, during or after a transaction, so
    /// each run sets this again to the current transaction, or to none.
    /// </summary>
    internal void ApplyCurrentTransaction(SqlCommand command)
    {
        command.Transaction = _transaction;
    }

    /// <summary>
    /// Gives types to parameters that are still untyped nulls by asking
    /// sys.sp_describe_undeclared_parameters about the command text and applying each suggested
    /// type and size. It returns at once when no such null is present, and any failure of the
    /// describe call leaves every parameter exactly as bound.
    /// </summary>
    internal void ApplyParameterTypeHints(SqlCommand command)
    {
        if (command.Parameters.Count == 0 || !HasUntypedNullParameter(command))
        {
            return;
        }

        try
        {
            using SqlCommand describeCommand = GetConnection().CreateCommand();
            describeCommand.CommandType = CommandType.StoredProcedure;
            describeCommand.CommandText = "sys.sp_describe_undeclared_parameters";
            describeCommand.Parameters.Add(new SqlParameter("@tsql", SqlDbType.NVarChar, -1) { Value = command.CommandText });
            if (_commandTimeoutSeconds > 0)
            {
                describeCommand.CommandTimeout = _commandTimeoutSeconds;
            }

            // On a connection with a pending local transaction, SqlClient rejects commands whose
            // Transaction is not set, so the describe call must be enlisted as well.
            if (_transaction != null)
            {
                describeCommand.Transaction = _transaction;
            }

            using SqlDataReader reader = describeCommand.ExecuteReader();
            int nameOrdinal = reader.GetOrdinal("name");
            int suggestedTypeOrdinal = reader.GetOrdinal("suggested_system_type_name");
            while (reader.Read())
            {
                string name = reader.GetString(nameOrdinal);
                // Names the command does not contain are skipped.
                if (!command.Parameters.Contains(name))
                {
                    continue;
                }

                SqlParameter parameter = command.Parameters[name];
                // Only nulls are touched, so values bound by Bind keep the type it chose.
                if (parameter.Value != DBNull.Value)
                {
                    continue;
                }

                // A missing suggestion matches no switch arm and contains no parentheses, so the
                // parameter keeps its existing type and size.
                string suggestedType = reader.IsDBNull(suggestedTypeOrdinal) ? "" : reader.GetString(suggestedTypeOrdinal);
                ApplyTypeHint(parameter, suggestedType);
            }
        }
        catch (SqlException)
        {
            // Type hints are optional; keep the parameters as they were bound.
        }
        catch (InvalidOperationException)
        {
        }
        catch (ArgumentException)
        {
        }
    }

    internal void ExecuteAndRecord(SqlCommand command)
    {
        // The choice depends only on the leading keyword: a statement starting with WITH, for
        // example, takes the ExecuteNonQuery path and does not update LastRowId.
        int affectedRows = IsInsertCommand(command.CommandText)
            ? ExecuteInsertAndCaptureIdentity(command)
            : command.ExecuteNonQuery();
        // Reached only when execution succeeded, so failures leave the counters untouched.
        RecordExecution(affectedRows);
    }

    private void RecordExecution(int affectedRows)
    {
        // ExecuteNonQuery reports -1 for statements that affect no rows, such as DDL, so -1 is
        // recorded as 0 changes and the total stays the same.
        _changes = affectedRows > 0 ? affectedRows : 0;
        _totalChanges += _changes;
    }

    private int ExecuteInsertAndCaptureIdentity(SqlCommand command)
    {
        // Keep parameterized INSERTs and capture the inserted identity with SCOPE_IDENTITY(),
        // together with the row count of the original statement.
        string originalSql = command.CommandText;
        // @@ROWCOUNT is read right after the original statement, before the final SELECT resets
        // it, and SCOPE_IDENTITY() sees only identities generated in this batch.
        command.CommandText = $"""
                               DECLARE @__telsaren_rows_affected int;
                               {originalSql};
                               SET @__telsaren_rows_affected = @@ROWCOUNT;
                               SELECT CONVERT(bigint, SCOPE_IDENTITY()) AS __telsaren_last_row_id,
                                      @__telsaren_rows_affected AS __telsaren_rows_affected;
                               """;
        try
        {
            using SqlDataReader reader = command.ExecuteReader();
            int? rowsAffected = null;
            // The original statement may produce its own result sets, for example through an
            // OUTPUT clause, so every result set is walked and only the one with the capture
            // columns is read.
            do
            {
                if (IsIdentityCaptureResult(reader))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            _lastRowId = Convert.ToInt64(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (!reader.IsDBNull(1))
                        {
                            rowsAffected = Convert.ToInt32(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                }
                else
                {
                    // Skip result sets produced before the identity result set.
                    while (reader.Read()) { }
                }
            }
            while (reader.NextResult());

            // If no capture row was read, RecordsAffected is used instead, and negative values are
            // clamped to 0.
            return rowsAffected ?? Math.Max(reader.RecordsAffected, 0);
        }
        finally
        {
            // Restoring the text matters for prepared statements: otherwise the next run would
            // wrap the already wrapped batch, which starts with DECLARE and would no longer be
            // seen as an INSERT.
            command.CommandText = originalSql;
        }
    }

    private SqlConnection GetConnection()
    {
        // Only null is checked here, which covers both never opened and already closed; a non-null
        // connection is returned whatever its State.
        if (_connection == null)
        {
            throw new DatabaseProviderException("Database is not connected.", null, 0, null, null, true);
        }

        return _connection;
    }

    /// <summary>
    /// This is the one factory for commands on this connection, so the timeout and the current
    /// transaction are applied in a single place.
    /// </summary>
    private SqlCommand CreateCommand(string sql)
    {
        SqlCommand command = GetConnection().CreateCommand();
        command.CommandText = sql;
        if (_commandTimeoutSeconds > 0)
        {
            command.CommandTimeout = _commandTimeoutSeconds;
        }

        if (_transaction != null)
        {
            command.Transaction = _transaction;
        }

        return command;
    }

    /// <summary>
    /// Gives only server and database for error messages, leaving out every other connection string
    /// key: DataSource db1 with catalog App gives db1/App, an empty data source gives localhost,
    /// and a string that cannot be parsed gives the fixed text.
    /// </summary>
    private string SafeConnectionDescription()
    {
        try
        {
            var builder = new SqlConnectionStringBuilder(_connectionString);
            string source = string.IsNullOrWhiteSpace(builder.DataSource) ? "localhost" : builder.DataSource;
            string database = string.IsNullOrWhiteSpace(builder.InitialCatalog) ? "" : "/" + builder.InitialCatalog;
            return source + database;
        }
        catch
        {
            return "SQL Server connection";
        }
    }

    private static void AddTableNameParameters(SqlCommand cmd, SQLServerTableName name)
    {
        if (name.Schema != null)
        {
            cmd.Parameters.AddWithValue("@schemaName", name.Schema);
        }

        cmd.Parameters.AddWithValue("@tableName", name.Name);
    }

    private static bool IsInsertCommand(string sql) =>
        sql.TrimStart().StartsWith("INSERT", StringComparison.OrdinalIgnoreCase);

    private static bool HasUntypedNullParameter(SqlCommand command)
    {
        foreach (SqlParameter parameter in command.Parameters)
        {
            // Null values are bound as SqlDbType.Variant and carry no concrete type.
            if (parameter.Value == DBNull.Value && parameter.SqlDbType == SqlDbType.Variant)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps the suggested type onto SqlDbType and leaves unknown names unchanged, with numeric
    /// mapped to Decimal. For example, nvarchar(50) gives NVarChar with Size 50, and varchar(max)
    /// gives VarChar with Size -1.
    /// </summary>
    private static void ApplyTypeHint(SqlParameter parameter, string typeName)
    {
        string normalized = ExtractBaseTypeName(typeName);
        parameter.SqlDbType = normalized switch
        {
            "bigint" => SqlDbType.BigInt,
            "binary" => SqlDbType.Binary,
            "bit" => SqlDbType.Bit,
            "char" => SqlDbType.Char,
            "date" => SqlDbType.Date,
            "datetime" => SqlDbType.DateTime,
            "datetime2" => SqlDbType.DateTime2,
            "datetimeoffset" => SqlDbType.DateTimeOffset,
            "decimal" => SqlDbType.Decimal,
            "float" => SqlDbType.Float,
            "image" => SqlDbType.Image,
            "int" => SqlDbType.Int,
            "money" => SqlDbType.Money,
            "nchar" => SqlDbType.NChar,
            "ntext" => SqlDbType.NText,
            "numeric" => SqlDbType.Decimal,
            "nvarchar" => SqlDbType.NVarChar,
            "real" => SqlDbType.Real,
            "smalldatetime" => SqlDbType.SmallDateTime,
            "smallint" => SqlDbType.SmallInt,
            "smallmoney" => SqlDbType.SmallMoney,
            "text" => SqlDbType.Text,
            "time" => SqlDbType.Time,
            "tinyint" => SqlDbType.TinyInt,
            "uniqueidentifier" => SqlDbType.UniqueIdentifier,
            "varbinary" => SqlDbType.VarBinary,
            "varchar" => SqlDbType.VarChar,
            "xml" => SqlDbType.Xml,
            _ => parameter.SqlDbType,
        };

        if (TryExtractSize(typeName, out int size))
        {
            parameter.Size = size;
        }
    }

    private static string ExtractBaseTypeName(string typeName)
    {
        // The surrounding brackets and any argument list are removed, so " NVARCHAR(50) " becomes
        // nvarchar.
        string trimmed = typeName.Trim().Trim('[', ']');
        int parenIndex = trimmed.IndexOf('(');
        if (parenIndex >= 0)
        {
            trimmed = trimmed[..parenIndex];
        }

        return trimmed.Trim().ToLowerInvariant();
    }

    private static bool TryExtractSize(string typeName, out int size)
    {
        size = 0;
        int open = typeName.IndexOf('(');
        int close = typeName.IndexOf(')', open + 1);
        // Without an opening parenthesis open is -1, and without a closing one after it close is
        // -1, so either case gives no size.
        if (open < 0 || close <= open)
        {
            return false;
        }

        string args = typeName[(open + 1)..close].Trim();
        if (args.Equals("max", StringComparison.OrdinalIgnoreCase))
        {
            size = -1;
            return true;
        }

        if (args.Contains(',', StringComparison.Ordinal))
        {
            // decimal/numeric(p,s): do not apply a lossy size hint.
            return false;
        }

        // NumberStyles.None rejects signs and spaces inside the parentheses, so only plain digits
        // such as 50 become a size.
        return int.TryParse(args, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out size);
    }

    /// <summary>
    /// The capture result is recognised by its two column names and not by its position, because
    /// result sets from the original statement may come first.
    /// </summary>
    private static bool IsIdentityCaptureResult(SqlDataReader reader) =>
        reader.FieldCount >= 2 &&
        string.Equals(reader.GetName(0), "__telsaren_last_row_id", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(reader.GetName(1), "__telsaren_rows_affected", StringComparison.OrdinalIgnoreCase);
}

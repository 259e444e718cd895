/*
 * Drives the database classes end to end. Most tests run script text through StdLibProgramme and
 * compare the printed output; the others call the provider layer and the SQL placeholder helpers
 * directly. RoundTrip builds one script that drops, creates, fills, queries and drops a named
 * table, so each provider test differs only in its constructor text and its own table name.
 * Failing cases use StdLibProgramme.Run and check the interpreter result and the last error
 * message instead of the output. The server-backed tests need the local PostgreSQL and MariaDB
 * instances to be running.
 */
namespace Telsaren.StdLib.Tests;

/// <summary>
/// A table created, a row inserted with bound values and read back, through each provider's
/// script class. PostgreSQL and MariaDB run on localhost as .ci/run starts them (user, password
/// and database "telsaren"); ODBC goes through unixODBC's SQLite3 driver.
/// </summary>
public sealed class DatabaseJobTests
{
    /// <summary>
    /// The table is dropped first with IF EXISTS so that a table left by an earlier failed run does
    /// not block CREATE. The two Print arguments come out space-separated, which is why the callers
    /// expect "7 seven". The loop stops at AfterLastRow, so an empty result prints nothing and the
    /// equality check fails.
    /// </summary>
    private static string RoundTrip(string constructor, string table) => $"""
        Var db As New {constructor}
        db.Connect()
        db.ExecuteSQL("DROP TABLE IF EXISTS {table}")
        db.ExecuteSQL("CREATE TABLE {table} (id INTEGER, name VARCHAR(20))")
        db.ExecuteSQL("INSERT INTO {table} (id, name) VALUES (?, ?)", 7, "seven")
        Var rs As RecordSet = db.SelectSQL("SELECT id, name FROM {table} WHERE id = ?", 7)
        While Not rs.AfterLastRow
          Print(rs.Column("id").IntegerValue, rs.Column("name").StringValue)
          rs.MoveToNextRow()
        Wend
        db.ExecuteSQL("DROP TABLE {table}")
        db.Close()
        """;

    [Fact]
    public void SQLiteRoundTrip()
    {
        // A fresh file name on each run keeps repeated or parallel runs from sharing a database,
        // and the finally block deletes the file even when the assertion fails.
        var file = Path.Combine(Path.GetTempPath(), $"telsaren-sqlite-{Guid.NewGuid():N}.db");
        try
        {
            // The path is wrapped in escaped quotes so that it arrives in the script as a string
            // literal.
            Assert.Equal("7 seven", StdLibProgramme.Output(RoundTrip($"SQLiteDatabase(New FileSystemItem(\"{file}\"))", "job_sqlite")));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void PostgreSQLRoundTrip()
        => Assert.Equal("7 seven", StdLibProgramme.Output(RoundTrip(
            "PostgreSQLDatabase(\"localhost\", 5432, \"telsaren\", \"telsaren\", \"telsaren\")", "job_postgresql")));

    [Fact]
    public void MariaDBRoundTrip()
        => Assert.Equal("7 seven", StdLibProgramme.Output(RoundTrip(
            "MySQLDatabase(\"127.0.0.1\", 3306, \"telsaren\", \"telsaren\", \"telsaren\")", "job_mariadb")));

    /// <summary>Timeout is set before Connect, as its help text says.</summary>
    [Fact]
    public void MariaDBTimeoutSetBeforeConnect()
        => Assert.Equal("1", StdLibProgramme.Output("""
            Var db As New MySQLDatabase("127.0.0.1", 3306, "telsaren", "telsaren", "telsaren")
            db.Timeout = Duration.FromSeconds(5)
            db.Connect()
            Print(db.SelectSQL("SELECT 1 AS one").Column("one").IntegerValue)
            db.Close()
            """));

    [Fact]
    public void ODBCRoundTrip()
    {
        var file = Path.Combine(Path.GetTempPath(), $"telsaren-odbc-{Guid.NewGuid():N}.db");
        try
        {
            // ODBC takes a single connection string that names the SQLite3 driver and uses the
            // temporary file as the database.
            Assert.Equal("7 seven", StdLibProgramme.Output(RoundTrip(
                $"ODBCDatabase(\"Driver=SQLite3;Database={file}\")", "job_odbc")));
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// The row goes in through a DatabaseRow instead of SQL and is read back through a prepared
    /// statement. Bind's first argument is the zero-based placeholder index. ColumnAt(0) and
    /// Column("name") read the same row, one by position and one by name.
    /// </summary>
    [Fact]
    public void AddRowAndPreparedStatementReadBack()
        => Assert.Equal("2 two", StdLibProgramme.Output("""
            Var db As New SQLiteDatabase()
            db.Connect()
            db.ExecuteSQL("CREATE TABLE t (id INTEGER, name TEXT)")
            Var row As New DatabaseRow()
            row.Column("id", 2)
            row.Column("name", "two")
            db.AddRow("t", row)
            Var statement As PreparedStatement = db.Prepare("SELECT id, name FROM t WHERE id = ?")
            statement.Bind(0, 2)
            Var rs As RecordSet = statement.SelectSQL()
            Print(rs.ColumnAt(0).IntegerValue, rs.Column("name").StringValue)
            """));

    /// <summary>The Async forms run on the connection's operation queue and resume the script.</summary>
    [Fact]
    public void AsyncCallsRunInOrderOnTheOperationQueue()
        => Assert.Equal("3", StdLibProgramme.Output("""
            Async Sub Go()
              Var db As New SQLiteDatabase()
              Await db.ConnectAsync()
              Await db.ExecuteSQLAsync("CREATE TABLE t (id INTEGER)")
              Await db.ExecuteSQLAsync("INSERT INTO t VALUES (?)", 3)
              Var rs As RecordSet = Await db.SelectSQLAsync("SELECT id FROM t")
              Print(rs.Column("id").IntegerValue)
            End Sub
            Go()
            """));

    [Fact]
    public void BindingOutsideThePlaceholdersIsAnIndexError()
    {
        // Run returns the interpreter result and the VM, not just the output, so the error that
        // stopped the script can be inspected.
        var (result, _, vm) = StdLibProgramme.Run("""
            Var db As New SQLiteDatabase()
            db.Connect()
            Var statement As PreparedStatement = db.Prepare("SELECT ?")
            statement.Bind(1, 5)
            """);
        Assert.NotEqual(Telsaren.VM.InterpretResult.Ok, result);
        // The statement has one placeholder, so 0 is the only valid index and the message gives
        // the range as 0..0.
        Assert.Contains("Parameter index 1 out of bounds (0..0)", vm.LastError?.Message);
    }

    [Fact]
    public void BoundValuesMustMatchThePlaceholders()
    {
        var (result, _, vm) = StdLibProgramme.Run("""
            Var db As New SQLiteDatabase()
            db.Connect()
            db.ExecuteSQL("SELECT ?, ?", 1)
            """);
        Assert.NotEqual(Telsaren.VM.InterpretResult.Ok, result);
        // Two placeholders with one value fail at the ExecuteSQL call, and both counts appear in
        // the message.
        Assert.Contains("2 '?' placeholders but 1 parameter value was supplied", vm.LastError?.Message);
    }

    [Fact]
    public void PlaceholdersInsideLiteralsAndCommentsAreNotCounted()
    {
        // RewritePlaceholders returns the rewritten text and a count. The ? marks inside single
        // quotes, inside double quotes and after -- up to the newline are left as they are. Only
        // the last one becomes @p0, so the count is 1.
        Assert.Equal(("SELECT '?', \"?\" -- ?\n, @p0", 1), DatabaseSql.RewritePlaceholders("SELECT '?', \"?\" -- ?\n, ?"));
        Assert.Equal(2, DatabaseSql.CountPlaceholders("INSERT INTO t VALUES (?, /* ? */ ?)"));
    }

    /// <summary>The provider layer under the script classes: bound values, snapshot, table lookups.</summary>
    [Theory]
    [InlineData("SQLite", ":memory:")]
    [InlineData("PostgreSQL", "Host=localhost;Username=telsaren;Password=telsaren;Database=telsaren")]
    [InlineData("MySQL", "Server=127.0.0.1;User ID=telsaren;Password=telsaren;Database=telsaren")]
    [InlineData("ODBC", "Driver=SQLite3;Database={temp}")]
    public void ProviderRoundTripWithBoundValues(string providerName, string path)
    {
        // Any name other than the first three falls through to ODBC, which is the fourth data row.
        IDatabaseProvider provider = providerName switch
        {
            "SQLite" => new SQLiteDatabaseProvider(),
            "PostgreSQL" => new PostgreSQLDatabaseProvider(),
            "MySQL" => new MySQLDatabaseProvider(),
            _ => new ODBCDatabaseProvider()
        };
        // Only the ODBC row contains {temp}. For the other rows this file name is never created,
        // and File.Delete in finally does nothing for a file that does not exist.
        var file = Path.Combine(Path.GetTempPath(), $"telsaren-provider-{Guid.NewGuid():N}.db");
        using var connection = provider.CreateConnection(path.Replace("{temp}", file));
        try
        {
            connection.Open(new DatabaseConnectionOptions(5000, 10, false));
            connection.Execute("DROP TABLE IF EXISTS provider_check");
            connection.Execute("CREATE TABLE provider_check (id INTEGER, name VARCHAR(20))");
            // The prepared insert sits in its own using block, so it is disposed before the select
            // runs.
            using (var insert = connection.Prepare("INSERT INTO provider_check (id, name) VALUES (?, ?)"))
            {
                insert.Bind(0, new DatabaseParameterValue(DatabaseParameterKind.Integer, 7L));
                // The name contains both kinds of quote, so it has to survive binding unchanged to
                // match on the way back.
                insert.Bind(1, new DatabaseParameterValue(DatabaseParameterKind.String, "it's \"quoted\""));
                insert.Execute();
            }

            // FromProvider copies the provider's result into a snapshot that is read by row and
            // column index, here row 0.
            var rows = DatabaseResultSetSnapshot.FromProvider(connection.Select("SELECT id, name FROM provider_check"));
            Assert.Equal(1, rows.RowCount);
            // Convert.ToInt64 accepts whichever integer type the provider returns for an INTEGER
            // column.
            Assert.Equal(7L, Convert.ToInt64(rows.GetColumn(0, 0).RawValue));
            Assert.Equal("it's \"quoted\"", rows.GetColumn(0, 1).RawValue);
            Assert.True(connection.TableExists("provider_check"));
            connection.Execute("DROP TABLE provider_check");
        }
        finally
        {
            // Close runs even when an assertion fails, before the using declaration disposes the
            // connection.
            connection.Close();
            File.Delete(file);
        }
    }

    /// <summary>An unqualified name is matched as written, so a quoted mixed-case table is found.</summary>
    [Fact]
    public void PostgreSQLMixedCaseTableLookedUp()
    {
        using var connection = new PostgreSQLDatabaseProvider().CreateConnection(
            "Host=localhost;Username=telsaren;Password=telsaren;Database=telsaren");
        connection.Open(new DatabaseConnectionOptions(5000, 10, false));
        connection.Execute("DROP TABLE IF EXISTS \"MixedCase\"");
        // Quoting keeps the mixed case of the name, whereas PostgreSQL folds unquoted identifiers
        // to lower case.
        connection.Execute("CREATE TABLE \"MixedCase\" (id INTEGER)");
        try
        {
            // The lookup receives the name without quotes, so a match shows that it is compared
            // exactly as written.
            Assert.True(connection.TableExists("MixedCase"));
            // TableColumns gives one row per column, and this table has only id.
            Assert.Equal(1, DatabaseResultSetSnapshot.FromProvider(connection.TableColumns("MixedCase")).RowCount);
        }
        finally
        {
            connection.Execute("DROP TABLE \"MixedCase\"");
        }
    }

    /// <summary>A commit the server refuses ends the transaction, so the connection is usable again.</summary>
    [Fact]
    public void PostgreSQLRefusedCommitEndsTheTransaction()
    {
        using var connection = new PostgreSQLDatabaseProvider().CreateConnection(
            "Host=localhost;Username=telsaren;Password=telsaren;Database=telsaren");
        connection.Open(new DatabaseConnectionOptions(5000, 10, false));
        connection.Execute("DROP TABLE IF EXISTS deferred_check");
        // The UNIQUE check is deferred, so each INSERT of a duplicate id is accepted and the clash
        // surfaces only at commit.
        connection.Execute("CREATE TABLE deferred_check (n SERIAL, id INTEGER UNIQUE DEFERRABLE INITIALLY DEFERRED)");
        connection.BeginTransaction();
        connection.Execute("INSERT INTO deferred_check (id) VALUES (1)");
        connection.Execute("INSERT INTO deferred_check (id) VALUES (1)");
        // The deferred check fails here, so CommitTransaction is the call that throws.
        Assert.Throws<DatabaseProviderException>(connection.CommitTransaction);
        // No transaction remains open after the refused commit, which is what lets the final DROP
        // run on the same connection.
        Assert.False(connection.HasActiveTransaction);
        connection.Execute("DROP TABLE deferred_check");
    }
}

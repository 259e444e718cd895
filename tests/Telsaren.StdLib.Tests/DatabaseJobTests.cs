namespace Telsaren.StdLib.Tests;

/// <summary>
/// A table created, a row inserted with bound values and read back, through each provider's
/// script class. PostgreSQL and MariaDB run on localhost as .ci/run starts them (user, password
/// and database "telsaren"); ODBC goes through unixODBC's SQLite3 driver.
/// </summary>
public sealed class DatabaseJobTests
{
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
        => Assert.Equal("7 seven", StdLibProgramme.Output(RoundTrip("SQLiteDatabase(\":memory:\")", "job_sqlite")));

    [Fact]
    public void PostgreSQLRoundTrip()
        => Assert.Equal("7 seven", StdLibProgramme.Output(RoundTrip(
            "PostgreSQLDatabase(\"localhost\", 5432, \"telsaren\", \"telsaren\", \"telsaren\")", "job_postgresql")));

    [Fact]
    public void MariaDBRoundTrip()
        => Assert.Equal("7 seven", StdLibProgramme.Output(RoundTrip(
            "MySQLDatabase(\"127.0.0.1\", 3306, \"telsaren\", \"telsaren\", \"telsaren\")", "job_mariadb")));

    [Fact]
    public void ODBCRoundTrip()
    {
        var file = Path.Combine(Path.GetTempPath(), $"telsaren-odbc-{Guid.NewGuid():N}.db");
        try
        {
            Assert.Equal("7 seven", StdLibProgramme.Output(RoundTrip(
                $"ODBCDatabase(\"Driver=SQLite3;Database={file}\")", "job_odbc")));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void BoundValuesMustMatchThePlaceholders()
    {
        var (result, _, vm) = StdLibProgramme.Run("""
            Var db As New SQLiteDatabase(":memory:")
            db.Connect()
            db.ExecuteSQL("SELECT ?, ?", 1)
            """);
        Assert.NotEqual(Telsaren.VM.InterpretResult.Ok, result);
        Assert.Contains("2 '?' placeholders but 1 parameter value was supplied", vm.LastError?.Message);
    }

    [Fact]
    public void PlaceholdersInsideLiteralsAndCommentsAreNotCounted()
    {
        Assert.Equal(("SELECT '?', \"?\" -- ?\n, @p0", 1), DatabaseSql.RewritePlaceholders("SELECT '?', \"?\" -- ?\n, ?"));
        Assert.Equal(2, DatabaseSql.CountPlaceholders("INSERT INTO t VALUES (?, /* ? */ ?)"));
    }
}

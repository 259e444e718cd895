using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// A database engine behind the script database classes (SQLite, PostgreSQL, MySQL, ODBC,
/// SQL Server). Name is the engine name used in messages and defaults.
/// </summary>
internal interface IDatabaseProvider
{
    string Name { get; }
    IDatabaseConnection CreateConnection(string path);
}

/// <summary>One open or closable connection of a provider.</summary>
internal interface IDatabaseConnection : IDisposable
{
    bool IsConnected { get; }
    bool HasActiveTransaction { get; }
    long LastRowId { get; }
    long Changes { get; }
    long TotalChanges { get; }
    void Open(DatabaseConnectionOptions options);
    void Close();
    IDatabaseResultSet Select(string sql);
    void Execute(string sql);
    IDatabasePreparedStatement Prepare(string sql);
    void BeginTransaction();
    void CommitTransaction();
    void RollbackTransaction();
    bool TableExists(string tableName);
    IReadOnlyList<string> Tables();
    IDatabaseResultSet TableColumns(string tableName);
    string QuoteIdentifier(string identifier);
    string QuoteTableName(string tableName);
}

/// <summary>A statement whose '?' placeholders are bound by zero-based index.</summary>
internal interface IDatabasePreparedStatement : IDisposable
{
    string Query { get; }
    int ParameterCount { get; }
    void Bind(int index, DatabaseParameterValue value);
    void BindNull(int index);
    IDatabaseResultSet Select();
    void Execute();
}

/// <summary>A forward-only reader over the rows of a query.</summary>
internal interface IDatabaseResultSet : IDisposable
{
    int FieldCount { get; }
    bool Read();
    string GetName(int ordinal);
    DatabaseColumnType GetColumnType(int ordinal);
    string GetColumnNativeType(int ordinal);
    bool TryGetOrdinal(string name, out int ordinal);
    DatabaseColumnValue GetColumn(int ordinal);
}

/// <summary>
/// SQLite reads TimeoutMilliseconds (its busy timeout); the other providers read TimeoutSeconds.
/// </summary>
internal readonly record struct DatabaseConnectionOptions(
    int TimeoutMilliseconds,
    int TimeoutSeconds,
    bool WriteAheadLogging);

/// <summary>The script-visible column categories, in the order DatabaseColumnType lists them.</summary>
internal enum DatabaseColumnType
{
    Unknown,
    Boolean,
    Integer,
    Double,
    Decimal,
    String,
    DateTime,
    Blob
}

internal readonly record struct DatabaseColumnMetadata(string Name, DatabaseColumnType Type, string NativeType);

/// <summary>One column of the current row: the provider's raw value (null when IsNull).</summary>
internal readonly record struct DatabaseColumnValue(object? RawValue, string Name, bool IsNull);

internal enum DatabaseParameterKind
{
    Null,
    String,
    Integer,
    Double,
    Decimal,
    Boolean,
    Blob,
    DateTime
}

/// <summary>
/// A value bound to a placeholder. Value holds string, long, double, decimal, bool, byte[] or
/// DateTime according to Kind, and null for Null.
/// </summary>
internal readonly record struct DatabaseParameterValue(DatabaseParameterKind Kind, object? Value)
{
    public static DatabaseParameterValue FromValue(Value value)
    {
        if (value.IsNothing) return new(DatabaseParameterKind.Null, null);
        if (value.IsBool) return new(DatabaseParameterKind.Boolean, value.AsBool);
        if (value.IsString) return new(DatabaseParameterKind.String, value.AsString);
        if (value.IsDouble) return new(DatabaseParameterKind.Double, value.AsDouble);
        if (value.IsDecimal) return new(DatabaseParameterKind.Decimal, value.AsDecimal);
        if (value.IsDateTime) return new(DatabaseParameterKind.DateTime, value.AsDateTime);
        if (value.IsIntegral) return new(DatabaseParameterKind.Integer, value.AsIntegral);
        throw DatabaseRuntimeErrors.Make($"A {value.TypeName} value cannot be bound as a SQL parameter.");
    }
}

/// <summary>
/// A provider failure: the driver's message, the SQL (or connection description) it ran, the
/// driver's error number, its SQLSTATE, and whether the connection itself was lost.
/// </summary>
internal sealed class DatabaseProviderException : Exception
{
    public DatabaseProviderException(
        string message,
        string? query = null,
        long errorCode = 0,
        Exception? exception = null,
        string? sqlState = null,
        bool isConnectionFailure = false,
        string? providerExceptionType = null)
        : base(message, exception)
    {
        ProviderExceptionType = providerExceptionType;
        Query = query;
        ErrorCode = errorCode;
        SqlState = sqlState;
        IsConnectionFailure = isConnectionFailure;
    }

    public string? Query { get; }
    public long ErrorCode { get; }
    public string? SqlState { get; }
    public bool IsConnectionFailure { get; }
    public string? ProviderExceptionType { get; }
}

internal static class DatabaseConnectionFailure
{
    /// <summary>SQLSTATE class 08 is "connection exception"; 57P01..57P03 are server shutdowns.</summary>
    public static bool HasConnectionSqlState(string? sqlState)
        => sqlState is { Length: 5 }
           && (sqlState.StartsWith("08", StringComparison.Ordinal) || sqlState is "57P01" or "57P02" or "57P03");

    public static bool HasNetworkCause(Exception exception)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is SocketException or System.IO.IOException or TimeoutException)
                return true;
        }

        return false;
    }
}

/// <summary>Finds the '?' placeholders of a statement outside literals, quoted names and comments.</summary>
internal static class DatabaseSql
{
    public static int CountPlaceholders(string sql) => RewritePlaceholders(sql).Count;

    /// <summary>Rewrites each placeholder to @p0, @p1 … in order of appearance.</summary>
    public static (string Sql, int Count) RewritePlaceholders(string sql)
    {
        var result = new StringBuilder(sql.Length + 16);
        var count = 0;
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            if (c is '\'' or '"' or '`' or '[')
            {
                var close = c == '[' ? ']' : c;
                var end = sql.IndexOf(close, i + 1);
                end = end < 0 ? sql.Length - 1 : end;
                result.Append(sql, i, end - i + 1);
                i = end;
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                var end = sql.IndexOf('\n', i);
                end = end < 0 ? sql.Length - 1 : end;
                result.Append(sql, i, end - i + 1);
                i = end;
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                end = end < 0 ? sql.Length - 1 : end + 1;
                result.Append(sql, i, end - i + 1);
                i = end;
            }
            else if (c == '?')
            {
                result.Append("@p").Append(count++);
            }
            else
            {
                result.Append(c);
            }
        }

        return (result.ToString(), count);
    }
}

/// <summary>Builds the DatabaseException runtime errors that scripts catch.</summary>
internal static class DatabaseRuntimeErrors
{
    public static RuntimeError Make(
        string message,
        string? query = null,
        long errorCode = 0,
        bool isConnectionFailure = false,
        string? providerCode = null,
        Exception? innerException = null)
    {
        var error = new RuntimeError(message, SourceLocation.None, ErrorCategory.Database)
        {
            ExtraFields = new Dictionary<string, Value>
            {
                ["ErrorCode"] = Value.Int(errorCode),
                ["Query"] = Value.Str(query ?? ""),
                ["ProviderCode"] = Value.Str(providerCode ?? ""),
                ["IsConnectionFailure"] = Value.Bool(isConnectionFailure)
            },
            HostPayload = innerException
        };
        return error;
    }

    public static RuntimeError FromProvider(DatabaseProviderException exception)
        => Make(exception.Message, exception.Query, exception.ErrorCode, exception.IsConnectionFailure,
            exception.SqlState, exception);

    /// <summary>Runs a provider call and turns its failure into a DatabaseException.</summary>
    public static T Wrap<T>(Func<T> action, string? query = null)
    {
        try
        {
            return action();
        }
        catch (DatabaseProviderException exception)
        {
            throw FromProvider(exception);
        }
    }
}

/// <summary>The schema-qualified table names of PostgreSQL ("schema.table") and SQL Server.</summary>
internal readonly record struct PostgreSQLTableName(string? Schema, string Name)
{
    public static PostgreSQLTableName Parse(string tableName)
    {
        var (schema, name) = SqlTableNames.Split(tableName, '"', '"');
        return new(schema, name);
    }
}

internal readonly record struct SQLServerTableName(string? Schema, string Name)
{
    public static SQLServerTableName Parse(string tableName)
    {
        var (schema, name) = SqlTableNames.Split(tableName, '[', ']');
        return new(schema, name);
    }
}

/// <summary>An ODBC catalog.schema.table name, matched against the driver's schema rows.</summary>
internal readonly record struct ODBCTableName(string? Catalog, string? Schema, string Name)
{
    public static ODBCTableName Parse(string tableName)
    {
        var parts = SqlTableNames.SplitAll(tableName, '"', '"');
        return parts.Count switch
        {
            >= 3 => new(parts[^3], parts[^2], parts[^1]),
            2 => new(null, parts[0], parts[1]),
            _ => new(null, null, parts.Count == 1 ? parts[0] : tableName)
        };
    }

    public static ODBCTableName FromSchemaRow(System.Data.DataRow row)
    {
        string? Field(string column)
            => row.Table.Columns.Contains(column) && row[column] is string text && text.Length > 0 ? text : null;
        return new(Field("TABLE_CAT"), Field("TABLE_SCHEM"), Field("TABLE_NAME") ?? "");
    }

    /// <summary>A part the request leaves out matches any value.</summary>
    public bool Matches(ODBCTableName requested)
        => string.Equals(Name, requested.Name, StringComparison.OrdinalIgnoreCase)
           && (requested.Schema == null || string.Equals(Schema, requested.Schema, StringComparison.OrdinalIgnoreCase))
           && (requested.Catalog == null || string.Equals(Catalog, requested.Catalog, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Restrictions for GetSchema: catalog, schema and table, then the column (for Columns) or
    /// the table type (for Tables), both left open.
    /// </summary>
    public string?[] ToRestrictions(bool includeColumn) => [Catalog, Schema, Name, null];
}

internal static class SqlTableNames
{
    public static (string? Schema, string Name) Split(string tableName, char open, char close)
    {
        var parts = SplitAll(tableName, open, close);
        return parts.Count >= 2 ? (parts[^2], parts[^1]) : (null, parts.Count == 1 ? parts[0] : tableName);
    }

    /// <summary>Splits on dots outside quotes and removes the quoting of each part.</summary>
    public static List<string> SplitAll(string tableName, char open, char close)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < tableName.Length; i++)
        {
            var c = tableName[i];
            if (!quoted && c == open) { quoted = true; continue; }
            if (quoted && c == close)
            {
                if (i + 1 < tableName.Length && tableName[i + 1] == close) { current.Append(c); i++; continue; }
                quoted = false;
                continue;
            }

            if (!quoted && c == '.') { parts.Add(current.ToString()); current.Clear(); continue; }
            current.Append(c);
        }

        parts.Add(current.ToString());
        return parts;
    }
}

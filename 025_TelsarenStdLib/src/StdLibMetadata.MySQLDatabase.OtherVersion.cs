/*
 * Declares to the compiler's built-in type registry what scripts may call on MySQLDatabase:
 * constructors, connection control, query and command overloads, prepared statements,
 * transactions, change counters and schema lookups. Each entry pairs a member name with parameter
 * descriptors, a result TypeSymbol and a help string. No SQL runs here; only the registry r is
 * written to. Two shared helpers add their members under the same type name in the middle of the
 * sequence.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// The type name literal "MySQLDatabase" appears in every call and in both helper calls, so
    /// renaming the type means changing each of them together.
    /// </summary>
    private static void RegisterMySQLDatabaseMembers(BuiltInTypeRegistry r)
    {
        // Two Constructor entries differ only by parameter list. One takes a whole connection
        // string; the other takes five separate parts, with port as Integer. Per the help text,
        // both yield an object that is not yet open, so Connect must follow.
        r.RegisterMethod("MySQLDatabase", "Constructor", new List<ParameterDescriptor>
        {
            Param("connectionString", TypeSymbol.String),
        }, TypeSymbol.MySQLDatabase, false, "Creates a MySQL or MariaDB database from a connection string. Call Connect to open.");

        r.RegisterMethod("MySQLDatabase", "Constructor", new List<ParameterDescriptor>
        {
            Param("host", TypeSymbol.String),
            Param("port", TypeSymbol.Integer),
            Param("databaseName", TypeSymbol.String),
            Param("userName", TypeSymbol.String),
            Param("password", TypeSymbol.String),
        }, TypeSymbol.MySQLDatabase, false, "Creates a MySQL or MariaDB database connection. Call Connect to open.");

        r.RegisterMethod("MySQLDatabase", "Connect", new List<ParameterDescriptor>(), TypeSymbol.Void, false,
            "Opens the database connection.");

        // Passing the type name makes these helpers register their members under MySQLDatabase,
        // alongside the ones declared here.
        RegisterAsyncDatabaseMembers(r, "MySQLDatabase");
        RegisterRowInsertMembers(r, "MySQLDatabase");

        r.RegisterMethod("MySQLDatabase", "Close", new List<ParameterDescriptor>(), TypeSymbol.Void, false,
            "Closes the database connection and releases resources. Safe to call more than once.");

        r.RegisterProperty("MySQLDatabase", "IsConnected", TypeSymbol.Boolean, isReadable: true, isWritable: false, "True if the database connection is currently open.");
        // Timeout is the only writable property in this list. Its help text says it must be set
        // before Connect. It also says a Duration is rounded up to whole seconds, so 1.2 seconds
        // becomes 2.
        r.RegisterProperty("MySQLDatabase", "Timeout", TypeSymbol.Duration, isReadable: true, isWritable: true,
            "The connection and command timeout (default 15 seconds, rounded up to provider seconds). Set before calling Connect.");

        r.RegisterMethod("MySQLDatabase", "SelectSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String),
        }, TypeSymbol.RecordSet, false, "Executes a SELECT query and returns a RecordSet.");

        // SelectSQL has three shapes: SQL alone, SQL plus variadic args, and SQL plus an Object
        // array. In the last two, values bind to ? placeholders by position, so the first value
        // fills the first ?.
        r.RegisterMethod("MySQLDatabase", "SelectSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String),
            ParamArrayParam("args"),
        }, TypeSymbol.RecordSet, false, "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");

        r.RegisterMethod("MySQLDatabase", "SelectSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String),
            ArrayParam("parameters", TypeSymbol.Object),
        }, TypeSymbol.RecordSet, false, "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");

        // ExecuteSQL mirrors the three SelectSQL shapes but returns Void. Affected row counts are
        // read afterwards through Changes and LastRowID.
        r.RegisterMethod("MySQLDatabase", "ExecuteSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String),
        }, TypeSymbol.Void, false, "Executes a non-query SQL command (INSERT, UPDATE, DELETE, CREATE, etc.).");

        r.RegisterMethod("MySQLDatabase", "ExecuteSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String),
            ParamArrayParam("args"),
        }, TypeSymbol.Void, false, "Executes a non-query SQL command, binding each argument to a ? placeholder in order.");

        r.RegisterMethod("MySQLDatabase", "ExecuteSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String),
            ArrayParam("parameters", TypeSymbol.Object),
        }, TypeSymbol.Void, false, "Executes a non-query SQL command, binding each value in the parameter array to a ? placeholder in order.");

        // Prepare takes only the SQL text; values are supplied later through the returned
        // PreparedStatement.
        r.RegisterMethod("MySQLDatabase", "Prepare", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String),
        }, TypeSymbol.PreparedStatement, false, "Pre-compiles an SQL statement for repeated execution with bound parameters.");

        // The transaction methods take no arguments and return Void. Their help text implies
        // calling Begin first, then either Commit or Rollback.
        r.RegisterMethod("MySQLDatabase", "BeginTransaction", new List<ParameterDescriptor>(), TypeSymbol.Void, false, "Begins a new transaction.");
        r.RegisterMethod("MySQLDatabase", "CommitTransaction", new List<ParameterDescriptor>(), TypeSymbol.Void, false, "Commits the current transaction.");
        r.RegisterMethod("MySQLDatabase", "RollbackTransaction", new List<ParameterDescriptor>(), TypeSymbol.Void, false, "Rolls back the current transaction.");

        // These counters are registered read-only, so scripts can observe them but not set them.
        // Changes covers only the last statement, while TotalChanges accumulates since the
        // connection was opened through this object.
        r.RegisterProperty("MySQLDatabase", "LastRowID", TypeSymbol.Integer, isReadable: true, isWritable: false, "The row ID of the last successful INSERT.");
        r.RegisterProperty("MySQLDatabase", "Changes", TypeSymbol.Integer, isReadable: true, isWritable: false, "The number of rows changed by the last INSERT, UPDATE, or DELETE.");
        r.RegisterProperty("MySQLDatabase", "TotalChanges", TypeSymbol.Integer, isReadable: true, isWritable: false, "The total number of rows changed since the connection was opened through this object.");

        r.RegisterMethod("MySQLDatabase", "TableExists", new List<ParameterDescriptor>
        {
            Param("tableName", TypeSymbol.String),
        }, TypeSymbol.Boolean, false, "Returns True if a table with the given name exists in the current database.");

        // Tables builds its result type with ArrayOf over String, whereas TableColumns returns a
        // RecordSet describing each column.
        r.RegisterMethod("MySQLDatabase", "Tables", new List<ParameterDescriptor>(), TypeSymbol.ArrayOf(TypeSymbol.String), false,
            "Returns an Array(Of String) of table names in the current database.");

        r.RegisterMethod("MySQLDatabase", "TableColumns", new List<ParameterDescriptor>
        {
            Param("tableName", TypeSymbol.String),
        }, TypeSymbol.RecordSet, false, "Returns a RecordSet describing the columns of the given table.");
    }
}

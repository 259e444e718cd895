/*
 * Registers the compile-time signatures of the MySQLDatabase standard library type, meaning its
 * constructors, methods and properties, in a BuiltInTypeRegistry. Each entry pairs a member name
 * with its parameter list, result TypeSymbol, static flag and help text. Only metadata is recorded
 * here, so any behaviour the help text promises is up to whatever code runs these members.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Static metadata for standard library types and their members.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Every entry is keyed by the literal type name "MySQLDatabase", so a typo in that string
    /// would file the member under a different type. Every method, the constructors included, is
    /// registered with isStatic: false.
    /// </summary>
    private static void RegisterMySQLDatabaseMembers(BuiltInTypeRegistry r)
    {
        // MySQLDatabase can be constructed directly from a connection string or from its individual fields.
        r.RegisterMethod("MySQLDatabase", "Constructor", [
            Param("connectionString", TypeSymbol.String)
        ], TypeSymbol.MySQLDatabase, isStatic: false, description: "Creates a MySQL or MariaDB database from a connection string. Call Connect to open.");

        // This second Constructor overload differs from the first by arity: five parameters
        // against one. A call such as MySQLDatabase("db", 3306, "app", "u", "p") matches it, and
        // the port is typed Integer.
        r.RegisterMethod("MySQLDatabase", "Constructor", [
            Param("host", TypeSymbol.String),
            Param("port", TypeSymbol.Integer),
            Param("databaseName", TypeSymbol.String),
            Param("userName", TypeSymbol.String),
            Param("password", TypeSymbol.String)
        ], TypeSymbol.MySQLDatabase, isStatic: false, description: "Creates a MySQL or MariaDB database connection. Call Connect to open.");

        // Connect takes no arguments and returns Void, because the connection details come from
        // the constructor. The help texts expect the order construct, set Timeout if needed, then
        // Connect.
        r.RegisterMethod("MySQLDatabase", "Connect", [], TypeSymbol.Void, isStatic: false, description: "Opens the database connection.");
        // The helper receives the type name, so the asynchronous members it registers are attached
        // to MySQLDatabase rather than to a fixed type.
        RegisterAsyncDatabaseMembers(r, "MySQLDatabase");
        // The row-insert members are added the same way, by passing the type name to a helper.
        RegisterRowInsertMembers(r, "MySQLDatabase");
        // The repeat-call promise in the Close help text is only description. This entry records
        // nothing more than the name, the empty parameter list and the Void result.
        r.RegisterMethod("MySQLDatabase", "Close", [], TypeSymbol.Void, isStatic: false, description: "Closes the database connection and releases resources. Safe to call more than once.");

        // IsConnected is read-only, so scripts can query it but not assign it.
        r.RegisterProperty("MySQLDatabase", "IsConnected", TypeSymbol.Boolean, isReadOnly: true, description: "True if the database connection is currently open.");
        // Timeout is writable. The 15-second default and the rounding are stated only in the help
        // text and are not enforced by this entry.
        r.RegisterProperty("MySQLDatabase", "Timeout", TypeSymbol.Duration, isReadOnly: false, description: "The connection and command timeout (default 15 seconds, rounded up to provider seconds). Set before calling Connect.");

        // MySQLDatabase.SelectSQL(sql)
        r.RegisterMethod("MySQLDatabase", "SelectSQL", [
            Param("sql", TypeSymbol.String)
        ], TypeSymbol.RecordSet, isStatic: false, description: "Executes a SELECT query and returns a RecordSet.");

        // MySQLDatabase.SelectSQL(sql, ParamArray args)
        r.RegisterMethod("MySQLDatabase", "SelectSQL", [
            Param("sql", TypeSymbol.String),
            ParamArrayParam("args")
        ], TypeSymbol.RecordSet, isStatic: false, description: "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");

        // MySQLDatabase.SelectSQL(sql, parameters Array(Of Object))
        r.RegisterMethod("MySQLDatabase", "SelectSQL", [
            Param("sql", TypeSymbol.String),
            ArrayParam("parameters", TypeSymbol.Object)
        ], TypeSymbol.RecordSet, isStatic: false, description: "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");

        // MySQLDatabase.ExecuteSQL(sql)
        r.RegisterMethod("MySQLDatabase", "ExecuteSQL", [
            Param("sql", TypeSymbol.String)
        ], TypeSymbol.Void, isStatic: false, description: "Executes a non-query SQL command (INSERT, UPDATE, DELETE, CREATE, etc.).");

        // MySQLDatabase.ExecuteSQL(sql, ParamArray args)
        r.RegisterMethod("MySQLDatabase", "ExecuteSQL", [
            Param("sql", TypeSymbol.String),
            ParamArrayParam("args")
        ], TypeSymbol.Void, isStatic: false, description: "Executes a non-query SQL command, binding each argument to a ? placeholder in order.");

        // MySQLDatabase.ExecuteSQL(sql, parameters Array(Of Object))
        r.RegisterMethod("MySQLDatabase", "ExecuteSQL", [
            Param("sql", TypeSymbol.String),
            ArrayParam("parameters", TypeSymbol.Object)
        ], TypeSymbol.Void, isStatic: false, description: "Executes a non-query SQL command, binding each value in the parameter array to a ? placeholder in order.");

        // MySQLDatabase.Prepare(sql)
        r.RegisterMethod("MySQLDatabase", "Prepare", [
            Param("sql", TypeSymbol.String)
        ], TypeSymbol.PreparedStatement, isStatic: false, description: "Pre-compiles an SQL statement for repeated execution with bound parameters.");

        // MySQLDatabase transactions
        r.RegisterMethod("MySQLDatabase", "BeginTransaction", [], TypeSymbol.Void, isStatic: false, description: "Begins a new transaction.");
        // CommitTransaction and RollbackTransaction take no transaction handle. They act on the
        // current transaction, which the help texts tie to a preceding BeginTransaction.
        r.RegisterMethod("MySQLDatabase", "CommitTransaction", [], TypeSymbol.Void, isStatic: false, description: "Commits the current transaction.");
        // Rollback is registered with the same shape as commit: no parameters and a Void result.
        r.RegisterMethod("MySQLDatabase", "RollbackTransaction", [], TypeSymbol.Void, isStatic: false, description: "Rolls back the current transaction.");

        // MySQLDatabase properties
        r.RegisterProperty("MySQLDatabase", "LastRowID", TypeSymbol.Integer, isReadOnly: true, description: "The row ID of the last successful INSERT.");
        // According to these descriptions, Changes reflects only the last statement, while
        // TotalChanges accumulates. For example, an UPDATE touching 3 rows followed by a DELETE of
        // 2 would leave Changes at 2 and TotalChanges at 5.
        r.RegisterProperty("MySQLDatabase", "Changes", TypeSymbol.Integer, isReadOnly: true, description: "The number of rows changed by the last INSERT, UPDATE, or DELETE.");
        // TotalChanges is read-only like Changes. Its text limits the count to changes made
        // through this object since the connection was opened.
        r.RegisterProperty("MySQLDatabase", "TotalChanges", TypeSymbol.Integer, isReadOnly: true, description: "The total number of rows changed since the connection was opened through this object.");

        // MySQLDatabase methods
        r.RegisterMethod("MySQLDatabase", "TableExists", [
            Param("tableName", TypeSymbol.String)
        ], TypeSymbol.Boolean, isStatic: false, description: "Returns True if a table with the given name exists in the current database.");

        // Tables returns a plain string array built with TypeSymbol.ArrayOf, whereas column
        // details come back as a RecordSet.
        r.RegisterMethod("MySQLDatabase", "Tables", [], TypeSymbol.ArrayOf(TypeSymbol.String), isStatic: false, description: "Returns an Array(Of String) of table names in the current database.");

        // TableColumns takes the same tableName parameter as TableExists but returns a RecordSet,
        // with one set of fields per column.
        r.RegisterMethod("MySQLDatabase", "TableColumns", [
            Param("tableName", TypeSymbol.String)
        ], TypeSymbol.RecordSet, isStatic: false, description: "Returns a RecordSet describing the columns of the given table.");
    }
}

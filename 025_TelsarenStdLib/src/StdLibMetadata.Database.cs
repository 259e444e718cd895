/*
 * Registers the Database type's members (methods and properties, each with parameter list, result
 * type and help text) into the BuiltInTypeRegistry it is given. Async members and row-insert
 * members come from shared helpers called with the same type name. SelectSQL and ExecuteSQL are
 * each registered three times under one name: SQL only, SQL plus a param-array of arguments, and
 * SQL plus an Object array.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>Central standard library metadata.</summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Holds no state of its own; everything it does goes into r, so which registry is passed
    /// decides where these members appear.
    /// </summary>
    private static void RegisterDatabaseMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Database", "Connect", new(), TypeSymbol.Void, false,
            "Opens the database connection.");
        // These helpers take the type name as a string, so the same member sets can be attached to
        // any type name passed to them.
        RegisterAsyncDatabaseMembers(r, "Database");
        RegisterRowInsertMembers(r, "Database");
        r.RegisterMethod("Database", "Close", new(), TypeSymbol.Void, false,
            "Closes the database connection and releases resources. Safe to call more than once.");
        // Properties here pass true as the first flag for connection status values and false for
        // Timeout, which the help text says is set before Connect.
        r.RegisterProperty("Database", "IsConnected", TypeSymbol.Boolean, true, false,
            "True if the database connection is currently open.");
        // Worked example from the help text: a 1.5 second Timeout becomes 1500 ms for SQLite, but
        // rounds up to 2 seconds for other providers.
        r.RegisterProperty("Database", "Timeout", TypeSymbol.Duration, false, false,
            "The connection or command timeout. SQLite uses whole milliseconds; other providers use whole seconds and round positive partial units up. Set before calling Connect.");
        r.RegisterMethod("Database", "SelectSQL",
            new() { Param("sql", TypeSymbol.String) }, TypeSymbol.RecordSet, false,
            "Executes a SELECT query and returns a RecordSet.");
        // The param-array form lets callers write SelectSQL("SELECT * FROM t WHERE id = ?", 5),
        // with 5 bound to the first placeholder.
        r.RegisterMethod("Database", "SelectSQL",
            new() {
                Param("sql", TypeSymbol.String),
                ParamArrayParam("args")
            }, TypeSymbol.RecordSet, false,
            "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");
        // Same binding as the param-array form, but the caller builds the Object array itself,
        // e.g. to reuse one array across calls.
        r.RegisterMethod("Database", "SelectSQL",
            new() {
                Param("sql", TypeSymbol.String),
                ArrayParam("parameters", TypeSymbol.Object)
            }, TypeSymbol.RecordSet, false,
            "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");
        // Mirrors the SelectSQL overloads one for one but returns Void instead of a RecordSet.
        r.RegisterMethod("Database", "ExecuteSQL",
            new() { Param("sql", TypeSymbol.String) }, TypeSymbol.Void, false,
            "Executes a non-query SQL command (INSERT, UPDATE, DELETE, CREATE, etc.).");
        r.RegisterMethod("Database", "ExecuteSQL",
            new() {
                Param("sql", TypeSymbol.String),
                ParamArrayParam("args")
            }, TypeSymbol.Void, false,
            "Executes a non-query SQL command, binding each argument to a ? placeholder in order.");
        r.RegisterMethod("Database", "ExecuteSQL",
            new() {
                Param("sql", TypeSymbol.String),
                ArrayParam("parameters", TypeSymbol.Object)
            }, TypeSymbol.Void, false,
            "Executes a non-query SQL command, binding each value in the parameter array to a ? placeholder in order.");
        // Returns a PreparedStatement, the only member here that yields a separate object tied to
        // the connection.
        r.RegisterMethod("Database", "Prepare",
            new() { Param("sql", TypeSymbol.String) }, TypeSymbol.PreparedStatement, false,
            "Pre-compiles an SQL statement for repeated execution with bound parameters.");
        r.RegisterMethod("Database", "BeginTransaction", new(), TypeSymbol.Void, false,
            "Begins a new transaction.");
        r.RegisterMethod("Database", "CommitTransaction", new(), TypeSymbol.Void, false,
            "Commits the current transaction.");
        r.RegisterMethod("Database", "RollbackTransaction", new(), TypeSymbol.Void, false,
            "Rolls back the current transaction.");
        // LastRowID, Changes and TotalChanges share the true flag with IsConnected and report
        // results of earlier statements.
        r.RegisterProperty("Database", "LastRowID", TypeSymbol.Integer, true, false,
            "The last row ID or generated sequence value produced by an INSERT through this connection.");
        r.RegisterProperty("Database", "Changes", TypeSymbol.Integer, true, false,
            "The number of rows changed by the last INSERT, UPDATE, or DELETE.");
        r.RegisterProperty("Database", "TotalChanges", TypeSymbol.Integer, true, false,
            "The total number of rows changed since the connection was opened through this object.");
        r.RegisterMethod("Database", "TableExists",
            new() { Param("tableName", TypeSymbol.String) }, TypeSymbol.Boolean, false,
            "Returns True if a table with the given name exists.");
        // The result type is built with TypeSymbol.ArrayOf at registration rather than being a
        // named symbol like RecordSet.
        r.RegisterMethod("Database", "Tables", new(), TypeSymbol.ArrayOf(TypeSymbol.String), false,
            "Returns an Array(Of String) of table names.");
        r.RegisterMethod("Database", "TableColumns",
            new() { Param("tableName", TypeSymbol.String) }, TypeSymbol.RecordSet, false,
            "Returns a RecordSet describing the columns of the given table.");
    }
}

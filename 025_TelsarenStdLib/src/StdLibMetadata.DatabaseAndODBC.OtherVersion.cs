/*
 * Declares, for the type checker, the members of two database types, "ODBCDatabase" and
 * "Database", by adding signatures to a BuiltInTypeRegistry. Each entry gives a type name, member
 * name, parameter list, return or property type and a description string. Shared asynchronous and
 * row-insert members come from two helpers that take the type name, so both types get them. The
 * two member lists mirror each other. The differences are ODBCDatabase's Constructor entry and the
 * Timeout, LastRowID, Prepare and schema descriptions.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Registers StdLib type metadata into a BuiltInTypeRegistry so the type checker
/// knows about &lt;Import(StandardLibrary)&gt; types, their members, and their method signatures.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Adds every ODBCDatabase signature to the registry passed in, including one entry under the
    /// member name "Constructor".
    /// </summary>
    private static void RegisterODBCDatabaseMembers(BuiltInTypeRegistry r)
    {
        // The constructor takes one String and returns ODBCDatabase; per its description it does
        // not open the connection, so scripts must call Connect next.
        r.RegisterMethod("ODBCDatabase", "Constructor", new() { Param("connectionString", TypeSymbol.String) },
            TypeSymbol.ODBCDatabase,
            description: "Creates an ODBC database from a DSN or DSN-less connection string. Call Connect to open.");
        r.RegisterMethod("ODBCDatabase", "Connect", new() { }, TypeSymbol.Void,
            description: "Opens the database connection.");

        // Passing the type name lets the same helper code attach the async and row-insert members
        // to either database type.
        RegisterAsyncDatabaseMembers(r, "ODBCDatabase");
        RegisterRowInsertMembers(r, "ODBCDatabase");

        r.RegisterMethod("ODBCDatabase", "Close", new() { }, TypeSymbol.Void,
            description: "Closes the database connection and releases resources. Safe to call more than once.");
        // Passing isReadOnly true marks IsConnected as a readable property rather than an
        // assignable one.
        r.RegisterProperty("ODBCDatabase", "IsConnected", TypeSymbol.Boolean, isReadOnly: true,
            description: "True if the database connection is currently open.");
        // Timeout is registered without an isReadOnly argument, unlike the other properties here.
        // It is a Duration; per the description, 1.5 seconds becomes 2 provider seconds.
        r.RegisterProperty("ODBCDatabase", "Timeout", TypeSymbol.Duration,
            description: "The command timeout (default 15 seconds, rounded up to provider seconds). Set before calling Connect.");
        // SelectSQL is registered three times under one name, differing only in parameters. The
        // forms are SQL alone, SQL with a ParamArray of arguments, and SQL with an Object array.
        // All three return RecordSet.
        r.RegisterMethod("ODBCDatabase", "SelectSQL", new() { Param("sql", TypeSymbol.String) }, TypeSymbol.RecordSet,
            description: "Executes a SELECT query and returns a RecordSet.");
        r.RegisterMethod("ODBCDatabase", "SelectSQL",
            new() { Param("sql", TypeSymbol.String), ParamArrayParam("args") },
            TypeSymbol.RecordSet,
            description: "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");
        r.RegisterMethod("ODBCDatabase", "SelectSQL",
            new() { Param("sql", TypeSymbol.String), ArrayParam("parameters", TypeSymbol.Object) },
            TypeSymbol.RecordSet,
            description: "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");
        // ExecuteSQL repeats the same three parameter shapes as SelectSQL but returns Void.
        r.RegisterMethod("ODBCDatabase", "ExecuteSQL", new() { Param("sql", TypeSymbol.String) }, TypeSymbol.Void,
            description: "Executes a non-query SQL command (INSERT, UPDATE, DELETE, CREATE, etc.).");
        r.RegisterMethod("ODBCDatabase", "ExecuteSQL",
            new() { Param("sql", TypeSymbol.String), ParamArrayParam("args") }, TypeSymbol.Void,
            description: "Executes a non-query SQL command, binding each argument to a ? placeholder in order.");
        r.RegisterMethod("ODBCDatabase", "ExecuteSQL",
            new() { Param("sql", TypeSymbol.String), ArrayParam("parameters", TypeSymbol.Object) }, TypeSymbol.Void,
            description: "Executes a non-query SQL command, binding each value in the parameter array to a ? placeholder in order.");
        // Prepare returns a PreparedStatement; this description speaks of positional ODBC
        // parameters, while Database's version describes pre-compiling.
        r.RegisterMethod("ODBCDatabase", "Prepare", new() { Param("sql", TypeSymbol.String) },
            TypeSymbol.PreparedStatement,
            description: "Creates a reusable SQL statement with positional ODBC parameters.");
        // The three transaction members take no arguments and return Void.
        r.RegisterMethod("ODBCDatabase", "BeginTransaction", new() { }, TypeSymbol.Void,
            description: "Begins a new transaction.");
        r.RegisterMethod("ODBCDatabase", "CommitTransaction", new() { }, TypeSymbol.Void,
            description: "Commits the current transaction.");
        r.RegisterMethod("ODBCDatabase", "RollbackTransaction", new() { }, TypeSymbol.Void,
            description: "Rolls back the current transaction.");
        // LastRowID is a read-only Integer here too, but its description states it is always 0 for
        // ODBC, unlike Database's version.
        r.RegisterProperty("ODBCDatabase", "LastRowID", TypeSymbol.Integer, isReadOnly: true,
            description: "Always 0 because ODBC has no reliable provider-neutral generated row ID API.");
        // Changes counts the last statement only; TotalChanges below accumulates over the
        // connection's lifetime through this object.
        r.RegisterProperty("ODBCDatabase", "Changes", TypeSymbol.Integer, isReadOnly: true,
            description: "The number of rows changed by the last INSERT, UPDATE, or DELETE.");
        r.RegisterProperty("ODBCDatabase", "TotalChanges", TypeSymbol.Integer, isReadOnly: true,
            description: "The total number of rows changed since the connection was opened through this object.");
        // The ODBC schema descriptions limit results to what the driver exposes; Database's
        // versions carry no such qualifier.
        r.RegisterMethod("ODBCDatabase", "TableExists", new() { Param("tableName", TypeSymbol.String) },
            TypeSymbol.Boolean,
            description: "Returns True if a table with the given name is visible through the ODBC driver.");
        // TypeSymbol.ArrayOf(TypeSymbol.String) builds the array type that Tables is declared to
        // return.
        r.RegisterMethod("ODBCDatabase", "Tables", new() { }, TypeSymbol.ArrayOf(TypeSymbol.String),
            description: "Returns an Array(Of String) of table names visible through the ODBC driver.");
        r.RegisterMethod("ODBCDatabase", "TableColumns", new() { Param("tableName", TypeSymbol.String) },
            TypeSymbol.RecordSet,
            description: "Returns a RecordSet describing the columns of the given table.");
    }

    /// <summary>
    /// Adds the Database signatures. No Constructor entry is registered here, unlike the ODBC list.
    /// </summary>
    private static void RegisterDatabaseMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Database", "Connect", new() { }, TypeSymbol.Void,
            description: "Opens the database connection.");

        // Same helpers as ODBCDatabase, called with "Database" so both types expose matching async
        // and row-insert members.
        RegisterAsyncDatabaseMembers(r, "Database");
        RegisterRowInsertMembers(r, "Database");

        r.RegisterMethod("Database", "Close", new() { }, TypeSymbol.Void,
            description: "Closes the database connection and releases resources. Safe to call more than once.");
        r.RegisterProperty("Database", "IsConnected", TypeSymbol.Boolean, isReadOnly: true,
            description: "True if the database connection is currently open.");
        // Timeout's units depend on provider per its description. SQLite keeps whole milliseconds;
        // other providers round positive partial seconds up, so 2.3 seconds becomes 3.
        r.RegisterProperty("Database", "Timeout", TypeSymbol.Duration,
            description: "The connection or command timeout. SQLite uses whole milliseconds; other providers use whole seconds and round positive partial units up. Set before calling Connect.");
        // The three SelectSQL overloads match the ODBC set, so scripts can call either type with
        // identical argument shapes.
        r.RegisterMethod("Database", "SelectSQL", new() { Param("sql", TypeSymbol.String) }, TypeSymbol.RecordSet,
            description: "Executes a SELECT query and returns a RecordSet.");
        r.RegisterMethod("Database", "SelectSQL",
            new() { Param("sql", TypeSymbol.String), ParamArrayParam("args") },
            TypeSymbol.RecordSet,
            description: "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");
        r.RegisterMethod("Database", "SelectSQL",
            new() { Param("sql", TypeSymbol.String), ArrayParam("parameters", TypeSymbol.Object) },
            TypeSymbol.RecordSet,
            description: "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");
        r.RegisterMethod("Database", "ExecuteSQL", new() { Param("sql", TypeSymbol.String) }, TypeSymbol.Void,
            description: "Executes a non-query SQL command (INSERT, UPDATE, DELETE, CREATE, etc.).");
        r.RegisterMethod("Database", "ExecuteSQL",
            new() { Param("sql", TypeSymbol.String), ParamArrayParam("args") }, TypeSymbol.Void,
            description: "Executes a non-query SQL command, binding each argument to a ? placeholder in order.");
        r.RegisterMethod("Database", "ExecuteSQL",
            new() { Param("sql", TypeSymbol.String), ArrayParam("parameters", TypeSymbol.Object) }, TypeSymbol.Void,
            description: "Executes a non-query SQL command, binding each value in the parameter array to a ? placeholder in order.");
        // Prepare has the same signature as the ODBC entry; only the description differs.
        r.RegisterMethod("Database", "Prepare", new() { Param("sql", TypeSymbol.String) },
            TypeSymbol.PreparedStatement,
            description: "Pre-compiles an SQL statement for repeated execution with bound parameters.");
        r.RegisterMethod("Database", "BeginTransaction", new() { }, TypeSymbol.Void,
            description: "Begins a new transaction.");
        r.RegisterMethod("Database", "CommitTransaction", new() { }, TypeSymbol.Void,
            description: "Commits the current transaction.");
        r.RegisterMethod("Database", "RollbackTransaction", new() { }, TypeSymbol.Void,
            description: "Rolls back the current transaction.");
        // LastRowID is read-only; its description covers both row IDs and generated sequence
        // values from an INSERT.
        r.RegisterProperty("Database", "LastRowID", TypeSymbol.Integer, isReadOnly: true,
            description: "The last row ID or generated sequence value produced by an INSERT through this connection.");
        r.RegisterProperty("Database", "Changes", TypeSymbol.Integer, isReadOnly: true,
            description: "The number of rows changed by the last INSERT, UPDATE, or DELETE.");
        r.RegisterProperty("Database", "TotalChanges", TypeSymbol.Integer, isReadOnly: true,
            description: "The total number of rows changed since the connection was opened through this object.");
        // The schema methods return Boolean, a String array and a RecordSet respectively, matching
        // the ODBC signatures.
        r.RegisterMethod("Database", "TableExists", new() { Param("tableName", TypeSymbol.String) }, TypeSymbol.Boolean,
            description: "Returns True if a table with the given name exists.");
        r.RegisterMethod("Database", "Tables", new() { }, TypeSymbol.ArrayOf(TypeSymbol.String),
            description: "Returns an Array(Of String) of table names.");
        r.RegisterMethod("Database", "TableColumns", new() { Param("tableName", TypeSymbol.String) }, TypeSymbol.RecordSet,
            description: "Returns a RecordSet describing the columns of the given table.");
    }
}

/*
 * Registers the compile-time description of the SQLiteDatabase type with the built-in type
 * registry, covering its constructors, connection lifecycle, SQL execution overloads,
 * transactions, change counters and schema queries. Each registration call gives the owning type
 * name, the member name, a parameter list, a result type symbol, flags and a help string. Further
 * async and row-insert members are added by helper calls that receive the same type name. The
 * method itself only makes registration calls and runs no database work.
 */
using System;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Several members are registered more than once under the same name, such as Constructor,
    /// SelectSQL and ExecuteSQL, and these entries differ only in their parameter lists.
    /// </summary>
    private static void RegisterSQLiteDatabaseMembers(Telsaren.Compiler.BuiltInTypeRegistry r)
    {
        // According to the help strings, this overload connects at once, while the file overload
        // below needs an explicit Connect call.
        r.RegisterMethod("SQLiteDatabase", "Constructor", new(), Telsaren.Compiler.TypeSymbol.SQLiteDatabase, false,
            "Creates an in-memory SQLite database and connects automatically.");
        r.RegisterMethod("SQLiteDatabase", "Constructor", new() { Param("file", Telsaren.Compiler.TypeSymbol.FileSystemItem) },
            Telsaren.Compiler.TypeSymbol.SQLiteDatabase, false,
            "Creates a file-based SQLite database. Call Connect to open.");
        r.RegisterMethod("SQLiteDatabase", "Connect", new(), Telsaren.Compiler.TypeSymbol.Void, false,
            "Opens the database connection.");
        // These helpers take the type name as a string, so the member sets they register attach to
        // whatever type name is passed in.
        RegisterAsyncDatabaseMembers(r, "SQLiteDatabase");
        RegisterRowInsertMembers(r, "SQLiteDatabase");
        r.RegisterMethod("SQLiteDatabase", "Close", new(), Telsaren.Compiler.TypeSymbol.Void, false,
            "Closes the database connection and releases resources. Safe to call more than once.");
        // The first flag is true for IsConnected, LastRowID, Changes and TotalChanges, which
        // report state. It is false for Timeout and WriteAheadLogging, which the caller
        // configures.
        r.RegisterProperty("SQLiteDatabase", "IsConnected", Telsaren.Compiler.TypeSymbol.Boolean, true, false,
            "True if the database connection is currently open.");
        r.RegisterProperty("SQLiteDatabase", "Timeout", Telsaren.Compiler.TypeSymbol.Duration, false, false,
            "The busy timeout (default 5 seconds, rounded up to whole provider milliseconds). Set before calling Connect.");
        r.RegisterProperty("SQLiteDatabase", "WriteAheadLogging", Telsaren.Compiler.TypeSymbol.Boolean, false, false,
            "If True, enables WAL journal mode on Connect (default False).");
        // SQLiteDatabase — SQL methods
        r.RegisterMethod("SQLiteDatabase", "SelectSQL", new() { Param("sql", Telsaren.Compiler.TypeSymbol.String) },
            Telsaren.Compiler.TypeSymbol.RecordSet, false,
            "Executes a SELECT query and returns a RecordSet.");
        // This overload takes a variable argument list, while the next one takes a single Object
        // array. Both bind values to ? placeholders in order. For example, SelectSQL("SELECT *
        // FROM t WHERE a = ? AND b = ?", 1, "x") binds 1 to the first placeholder and "x" to the
        // second.
        r.RegisterMethod("SQLiteDatabase", "SelectSQL", new()
            { Param("sql", Telsaren.Compiler.TypeSymbol.String), ParamArrayParam("args") },
            Telsaren.Compiler.TypeSymbol.RecordSet, false,
            "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");
        r.RegisterMethod("SQLiteDatabase", "SelectSQL", new()
            { Param("sql", Telsaren.Compiler.TypeSymbol.String), ArrayParam("parameters", Telsaren.Compiler.TypeSymbol.Object) },
            Telsaren.Compiler.TypeSymbol.RecordSet, false,
            "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");
        r.RegisterMethod("SQLiteDatabase", "ExecuteSQL", new() { Param("sql", Telsaren.Compiler.TypeSymbol.String) },
            Telsaren.Compiler.TypeSymbol.Void, false,
            "Executes a non-query SQL command (INSERT, UPDATE, DELETE, CREATE, etc.).");
        r.RegisterMethod("SQLiteDatabase", "ExecuteSQL", new()
            { Param("sql", Telsaren.Compiler.TypeSymbol.String), ParamArrayParam("args") },
            Telsaren.Compiler.TypeSymbol.Void, false,
            "Executes a non-query SQL command, binding each argument to a ? placeholder in order.");
        r.RegisterMethod("SQLiteDatabase", "ExecuteSQL", new()
            { Param("sql", Telsaren.Compiler.TypeSymbol.String), ArrayParam("parameters", Telsaren.Compiler.TypeSymbol.Object) },
            Telsaren.Compiler.TypeSymbol.Void, false,
            "Executes a non-query SQL command, binding each value in the parameter array to a ? placeholder in order.");
        // Prepare returns a PreparedStatement rather than executing the SQL, so one parsed
        // statement can be reused with different bound values.
        r.RegisterMethod("SQLiteDatabase", "Prepare", new() { Param("sql", Telsaren.Compiler.TypeSymbol.String) },
            Telsaren.Compiler.TypeSymbol.PreparedStatement, false,
            "Pre-compiles an SQL statement for repeated execution with bound parameters.");
        // Transactions are exposed as three separate void calls with no scoped object, so the
        // script must pair BeginTransaction with either a commit or a rollback.
        r.RegisterMethod("SQLiteDatabase", "BeginTransaction", new(), Telsaren.Compiler.TypeSymbol.Void, false,
            "Begins a new transaction.");
        r.RegisterMethod("SQLiteDatabase", "CommitTransaction", new(), Telsaren.Compiler.TypeSymbol.Void, false,
            "Commits the current transaction.");
        r.RegisterMethod("SQLiteDatabase", "RollbackTransaction", new(), Telsaren.Compiler.TypeSymbol.Void, false,
            "Rolls back the current transaction.");
        r.RegisterProperty("SQLiteDatabase", "LastRowID", Telsaren.Compiler.TypeSymbol.Integer, true, false,
            "The row ID of the last successful INSERT.");
        // Changes covers only the most recent statement, while TotalChanges keeps a running count
        // since the connection opened.
        r.RegisterProperty("SQLiteDatabase", "Changes", Telsaren.Compiler.TypeSymbol.Integer, true, false,
            "The number of rows changed by the last INSERT, UPDATE, or DELETE.");
        r.RegisterProperty("SQLiteDatabase", "TotalChanges", Telsaren.Compiler.TypeSymbol.Integer, true, false,
            "The total number of rows changed since the connection was opened.");
        r.RegisterMethod("SQLiteDatabase", "TableExists", new() { Param("tableName", Telsaren.Compiler.TypeSymbol.String) },
            Telsaren.Compiler.TypeSymbol.Boolean, false,
            "Returns True if a table with the given name exists.");
        // The result type is built with TypeSymbol.ArrayOf, so the compiler treats it as a typed
        // String array.
        r.RegisterMethod("SQLiteDatabase", "Tables", new(),
            Telsaren.Compiler.TypeSymbol.ArrayOf(Telsaren.Compiler.TypeSymbol.String), false,
            "Returns an Array(Of String) of table names.");
        // Unlike Tables, this method returns a RecordSet, so column details come back as rows.
        r.RegisterMethod("SQLiteDatabase", "TableColumns", new() { Param("tableName", Telsaren.Compiler.TypeSymbol.String) },
            Telsaren.Compiler.TypeSymbol.RecordSet, false,
            "Returns a RecordSet describing the columns of the given table.");
    }
}

/*
 * Records the compile-time signatures of the built-in SQLiteDatabase type in a
 * BuiltInTypeRegistry. Covers its constructors, connection and configuration properties, query and
 * command overloads, statement preparation, transactions and schema lookups, each with a
 * user-facing description string. Two shared helpers add the async and row-insert members under
 * the same type name. The method is one part of the partial StdLibMetadata class and does nothing
 * until its caller hands it a registry.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Every entry is keyed by the literal "SQLiteDatabase", including the arguments to the two
    /// helpers. Renaming the script type means changing each of these strings together.
    /// </summary>
    private static void RegisterSQLiteDatabaseMembers(BuiltInTypeRegistry r)
    {
        // Both constructors are registered under the name "Constructor" and differ only in
        // parameter list. Only the parameterless one is described as connecting on its own, so
        // file-based scripts rely on the separate Connect entry.
        r.RegisterMethod("SQLiteDatabase", "Constructor", new(), TypeSymbol.SQLiteDatabase, false, "Creates an in-memory SQLite database and connects automatically.");
        r.RegisterMethod("SQLiteDatabase", "Constructor", new List<ParameterDescriptor>
        {
            Param("file", TypeSymbol.FileSystemItem)
        }, TypeSymbol.SQLiteDatabase, false, "Creates a file-based SQLite database. Call Connect to open.");
        r.RegisterMethod("SQLiteDatabase", "Connect", new(), TypeSymbol.Void, false, "Opens the database connection.");
        // Each helper receives the type name and registers its members under it, so those members
        // appear alongside the ones listed here.
        RegisterAsyncDatabaseMembers(r, "SQLiteDatabase");
        RegisterRowInsertMembers(r, "SQLiteDatabase");
        r.RegisterMethod("SQLiteDatabase", "Close", new(), TypeSymbol.Void, false, "Closes the database connection and releases resources. Safe to call more than once.");
        // IsConnected, LastRowID, Changes and TotalChanges pass true as the first flag, while
        // Timeout and WriteAheadLogging pass false. Keep that flag consistent when adding
        // properties of either kind.
        r.RegisterProperty("SQLiteDatabase", "IsConnected", TypeSymbol.Boolean, true, false, "True if the database connection is currently open.");
        r.RegisterProperty("SQLiteDatabase", "Timeout", TypeSymbol.Duration, false, false, "The busy timeout (default 5 seconds, rounded up to whole provider milliseconds). Set before calling Connect.");
        r.RegisterProperty("SQLiteDatabase", "WriteAheadLogging", TypeSymbol.Boolean, false, false, "If True, enables WAL journal mode on Connect (default False).");
        // SelectSQL has three overloads that differ only in parameters. The first takes SQL alone.
        // The second adds a ParamArrayParam, so values are written inline. The third takes an
        // explicit Object array built by the caller.
        r.RegisterMethod("SQLiteDatabase", "SelectSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String)
        }, TypeSymbol.RecordSet, false, "Executes a SELECT query and returns a RecordSet.");
        r.RegisterMethod("SQLiteDatabase", "SelectSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String),
            ParamArrayParam("args")
        }, TypeSymbol.RecordSet, false, "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");
        r.RegisterMethod("SQLiteDatabase", "SelectSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String),
            ArrayParam("parameters", TypeSymbol.Object)
        }, TypeSymbol.RecordSet, false, "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");
        // ExecuteSQL mirrors the three SelectSQL shapes but returns Void. Results of a change are
        // read afterwards through LastRowID and Changes rather than from the call.
        r.RegisterMethod("SQLiteDatabase", "ExecuteSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String)
        }, TypeSymbol.Void, false, "Executes a non-query SQL command (INSERT, UPDATE, DELETE, CREATE, etc.).");
        r.RegisterMethod("SQLiteDatabase", "ExecuteSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String),
            ParamArrayParam("args")
        }, TypeSymbol.Void, false, "Executes a non-query SQL command, binding each argument to a ? placeholder in order.");
        r.RegisterMethod("SQLiteDatabase", "ExecuteSQL", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String),
            ArrayParam("parameters", TypeSymbol.Object)
        }, TypeSymbol.Void, false, "Executes a non-query SQL command, binding each value in the parameter array to a ? placeholder in order.");
        // Prepare is the only entry that returns TypeSymbol.PreparedStatement, and it takes just
        // the SQL text.
        r.RegisterMethod("SQLiteDatabase", "Prepare", new List<ParameterDescriptor>
        {
            Param("sql", TypeSymbol.String)
        }, TypeSymbol.PreparedStatement, false, "Pre-compiles an SQL statement for repeated execution with bound parameters.");
        // The transaction calls take no parameters and return Void, so no transaction object is
        // exposed to scripts.
        r.RegisterMethod("SQLiteDatabase", "BeginTransaction", new(), TypeSymbol.Void, false, "Begins a new transaction.");
        r.RegisterMethod("SQLiteDatabase", "CommitTransaction", new(), TypeSymbol.Void, false, "Commits the current transaction.");
        r.RegisterMethod("SQLiteDatabase", "RollbackTransaction", new(), TypeSymbol.Void, false, "Rolls back the current transaction.");
        r.RegisterProperty("SQLiteDatabase", "LastRowID", TypeSymbol.Integer, true, false, "The row ID of the last successful INSERT.");
        r.RegisterProperty("SQLiteDatabase", "Changes", TypeSymbol.Integer, true, false, "The number of rows changed by the last INSERT, UPDATE, or DELETE.");
        r.RegisterProperty("SQLiteDatabase", "TotalChanges", TypeSymbol.Integer, true, false, "The total number of rows changed since the connection was opened.");
        r.RegisterMethod("SQLiteDatabase", "TableExists", new List<ParameterDescriptor>
        {
            Param("tableName", TypeSymbol.String)
        }, TypeSymbol.Boolean, false, "Returns True if a table with the given name exists.");
        // Tables returns a type built with TypeSymbol.ArrayOf(TypeSymbol.String), while
        // TableColumns returns a RecordSet.
        r.RegisterMethod("SQLiteDatabase", "Tables", new(), TypeSymbol.ArrayOf(TypeSymbol.String), false, "Returns an Array(Of String) of table names.");
        r.RegisterMethod("SQLiteDatabase", "TableColumns", new List<ParameterDescriptor>
        {
            Param("tableName", TypeSymbol.String)
        }, TypeSymbol.RecordSet, false, "Returns a RecordSet describing the columns of the given table.");
    }
}

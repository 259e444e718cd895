using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>Central standard library metadata.</summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers the blocking Database members and pulls in the async and row-insert sets through
    /// the shared helpers, so all of them land on the "Database" type.
    /// </summary>
    private static void RegisterDatabaseMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("Database", "Connect", new(), TypeSymbol.Void, false,
            "Opens the database connection.");
        RegisterAsyncDatabaseMembers(r, "Database");
        RegisterRowInsertMembers(r, "Database");
        r.RegisterMethod("Database", "Close", new(), TypeSymbol.Void, false,
            "Closes the database connection and releases resources. Safe to call more than once.");
        r.RegisterProperty("Database", "IsConnected", TypeSymbol.Boolean, true, false,
            "True if the database connection is currently open.");
        // Unlike IsConnected and the counters, this property is registered with false in the third
        // argument, in line with its help text telling scripts to assign it. Per that text, 1.2
        // seconds becomes 2 seconds and 0.5 seconds becomes 1 on the other providers, while SQLite
        // receives 1200 or 500 milliseconds.
        r.RegisterProperty("Database", "Timeout", TypeSymbol.Duration, false, false,
            "The connection or command timeout. SQLite uses whole milliseconds; other providers use whole seconds and round positive partial units up. Set before calling Connect.");
        r.RegisterMethod("Database", "SelectSQL",
            new() { Param("sql", TypeSymbol.String) }, TypeSymbol.RecordSet, false,
            "Executes a SELECT query and returns a RecordSet.");
        // The three SelectSQL overloads differ only in how values reach the ? placeholders: none,
        // loose arguments gathered by the param array, or one ready-made Object array. Binding is
        // positional, so SelectSQL("... WHERE a = ? AND b = ?", 1, "x") binds 1 to a and "x" to b.
        r.RegisterMethod("Database", "SelectSQL",
            new() {
                Param("sql", TypeSymbol.String),
                ParamArrayParam("args")
            }, TypeSymbol.RecordSet, false,
            "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");
        // Lets callers pass an array they already built; ExecuteSQL and both async forms repeat
        // this same trio of overloads.
        r.RegisterMethod("Database", "SelectSQL",
            new() {
                Param("sql", TypeSymbol.String),
                ArrayParam("parameters", TypeSymbol.Object)
            }, TypeSymbol.RecordSet, false,
            "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");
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
        r.RegisterMethod("Database", "Prepare",
            new() { Param("sql", TypeSymbol.String) }, TypeSymbol.PreparedStatement, false,
            "Pre-compiles an SQL statement for repeated execution with bound parameters.");
        r.RegisterMethod("Database", "BeginTransaction", new(), TypeSymbol.Void, false,
            "Begins a new transaction.");
        r.RegisterMethod("Database", "CommitTransaction", new(), TypeSymbol.Void, false,
            "Commits the current transaction.");
        r.RegisterMethod("Database", "RollbackTransaction", new(), TypeSymbol.Void, false,
            "Rolls back the current transaction.");
        // Registered with true in the third argument, as IsConnected and the change counts are;
        // these report what the connection did rather than take a setting.
        r.RegisterProperty("Database", "LastRowID", TypeSymbol.Integer, true, false,
            "The last row ID or generated sequence value produced by an INSERT through this connection.");
        // Changes covers only the last statement while TotalChanges accumulates: after updates
        // touching 3 rows and then 2, Changes is 2 and TotalChanges is 5 if nothing else ran since
        // the connection opened.
        r.RegisterProperty("Database", "Changes", TypeSymbol.Integer, true, false,
            "The number of rows changed by the last INSERT, UPDATE, or DELETE.");
        r.RegisterProperty("Database", "TotalChanges", TypeSymbol.Integer, true, false,
            "The total number of rows changed since the connection was opened through this object.");
        r.RegisterMethod("Database", "TableExists",
            new() { Param("tableName", TypeSymbol.String) }, TypeSymbol.Boolean, false,
            "Returns True if a table with the given name exists.");
        r.RegisterMethod("Database", "Tables", new(), TypeSymbol.ArrayOf(TypeSymbol.String), false,
            "Returns an Array(Of String) of table names.");
        r.RegisterMethod("Database", "TableColumns",
            new() { Param("tableName", TypeSymbol.String) }, TypeSymbol.RecordSet, false,
            "Returns a RecordSet describing the columns of the given table.");
    }

    /// <summary>
    /// Takes the type name so this async set can be attached to whichever type is passed in. Each
    /// member mirrors a blocking one in RegisterDatabaseMembers: a Void result becomes Task and a
    /// RecordSet result becomes TaskOf(RecordSet). A change to a blocking overload needs the
    /// matching change here.
    /// </summary>
    private static void RegisterAsyncDatabaseMembers(BuiltInTypeRegistry r, string typeName)
    {
        r.RegisterMethod(typeName, "ConnectAsync", new(), TypeSymbol.Task, false,
            "Opens the database connection on the host's native-I/O scheduler.");
        r.RegisterMethod(typeName, "SelectSQLAsync",
            new() { Param("sql", TypeSymbol.String) }, TypeSymbol.TaskOf(TypeSymbol.RecordSet), false,
            "Executes a SELECT query asynchronously and resolves to a RecordSet.");
        r.RegisterMethod(typeName, "SelectSQLAsync",
            new() {
                Param("sql", TypeSymbol.String),
                ParamArrayParam("args")
            }, TypeSymbol.TaskOf(TypeSymbol.RecordSet), false,
            "Executes a SELECT query asynchronously, binding each argument to a ? placeholder in order, and resolves to a RecordSet.");
        r.RegisterMethod(typeName, "SelectSQLAsync",
            new() {
                Param("sql", TypeSymbol.String),
                ArrayParam("parameters", TypeSymbol.Object)
            }, TypeSymbol.TaskOf(TypeSymbol.RecordSet), false,
            "Executes a SELECT query asynchronously, binding each value in the parameter array to a ? placeholder in order, and resolves to a RecordSet.");
        r.RegisterMethod(typeName, "ExecuteSQLAsync",
            new() { Param("sql", TypeSymbol.String) }, TypeSymbol.Task, false,
            "Executes a non-query SQL command asynchronously.");
        r.RegisterMethod(typeName, "ExecuteSQLAsync",
            new() {
                Param("sql", TypeSymbol.String),
                ParamArrayParam("args")
            }, TypeSymbol.Task, false,
            "Executes a non-query SQL command asynchronously, binding each argument to a ? placeholder in order.");
        r.RegisterMethod(typeName, "ExecuteSQLAsync",
            new() {
                Param("sql", TypeSymbol.String),
                ArrayParam("parameters", TypeSymbol.Object)
            }, TypeSymbol.Task, false,
            "Executes a non-query SQL command asynchronously, binding each value in the parameter array to a ? placeholder in order.");
        r.RegisterMethod(typeName, "BeginTransactionAsync", new(), TypeSymbol.Task, false,
            "Begins a transaction asynchronously.");
        r.RegisterMethod(typeName, "CommitTransactionAsync", new(), TypeSymbol.Task, false,
            "Commits the current transaction asynchronously.");
        r.RegisterMethod(typeName, "RollbackTransactionAsync", new(), TypeSymbol.Task, false,
            "Rolls back the current transaction asynchronously.");
    }

    /// <summary>
    /// MoveToNextRow returns True while a row is available, and AfterLastRow turns True once the
    /// cursor has passed the end of the snapshot.
    /// </summary>
    private static void RegisterRecordSetMembers(BuiltInTypeRegistry r)
    {
        r.RegisterMethod("RecordSet", "MoveToNextRow", new(), TypeSymbol.Boolean, false,
            "Advances to the next row. Returns True if a row is available.");
        r.RegisterProperty("RecordSet", "AfterLastRow", TypeSymbol.Boolean, true, false,
            "True if the cursor is past the last row.");
        r.RegisterProperty("RecordSet", "RowCount", TypeSymbol.Integer, true, false,
            "The number of rows in the result set snapshot.");
        // Column looks up by name, while ColumnAt and the other index-taking members count from
        // zero, so the last column is at ColumnCount - 1.
        r.RegisterMethod("RecordSet", "Column",
            new() { Param("name", TypeSymbol.String) }, TypeSymbol.DatabaseColumn, false,
            "Returns the column value by name from the current row.");
        r.RegisterMethod("RecordSet", "ColumnAt",
            new() { Param("index", TypeSymbol.Integer) }, TypeSymbol.DatabaseColumn, false,
            "Returns the column value by zero-based index from the current row.");
        r.RegisterProperty("RecordSet", "ColumnCount", TypeSymbol.Integer, true, false,
            "The number of columns in the result set.");
        r.RegisterMethod("RecordSet", "ColumnName",
            new() { Param("index", TypeSymbol.Integer) }, TypeSymbol.String, false,
            "Returns the column name at the given zero-based index.");
        // ColumnType gives a provider-neutral category that scripts can branch on across
        // providers, while ColumnNativeType returns the provider's own type name as a String.
        r.RegisterMethod("RecordSet", "ColumnType",
            new() { Param("index", TypeSymbol.Integer) }, TypeSymbol.DatabaseColumnType, false,
            "Returns the provider-neutral type category for the given zero-based column index.");
        r.RegisterMethod("RecordSet", "ColumnNativeType",
            new() { Param("index", TypeSymbol.Integer) }, TypeSymbol.String, false,
            "Returns the provider-native type name for the given zero-based column index.");
        r.RegisterProperty("RecordSet", "ColumnNames", TypeSymbol.ArrayOf(TypeSymbol.String), true, false,
            "An Array(Of String) of all column names.");
        r.RegisterMethod("RecordSet", "Close", new(), TypeSymbol.Void, false,
            "Closes the RecordSet and releases resources. Safe to call more than once.");
    }

    /// <summary>
    /// Shared by type name like the async helper; AddRow and AddRowAsync take the same two
    /// parameters and should stay in step.
    /// </summary>
    private static void RegisterRowInsertMembers(BuiltInTypeRegistry r, string typeName)
    {
        // Only assigned columns are named in the insert, so a row with a single column set leaves
        // every other column to its schema default.
        r.RegisterMethod(typeName, "AddRow",
            new() { Param("tableName", TypeSymbol.String), Param("row", TypeSymbol.DatabaseRow) },
            TypeSymbol.Void, false,
            "Inserts a DatabaseRow into the named table, binding each assigned column as a parameter. Only assigned columns are listed, so schema defaults apply to the rest.");
        r.RegisterMethod(typeName, "AddRowAsync",
            new() { Param("tableName", TypeSymbol.String), Param("row", TypeSymbol.DatabaseRow) },
            TypeSymbol.Task, false,
            "Inserts a DatabaseRow into the named table asynchronously; await the Task to resolve after the insert.");
    }
}

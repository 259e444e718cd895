/*
 * Describes the compile-time surface of the standard library's database types by registering
 * method and property signatures, each with a return type and a doc string, into a
 * BuiltInTypeRegistry. Nothing here runs SQL; it only records what scripts may call and what each
 * call yields. The async-database and row-insert helpers take a type name from their caller, so
 * one member set can be attached to more than one type. The RecordSet and DatabaseColumnType
 * helpers hardcode their type names, and DatabaseColumnType supplies the values that
 * RecordSet.ColumnType returns.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Every member registered here returns Task or TaskOf(RecordSet), so each call is awaitable,
    /// including ConnectAsync and the transaction members, which take no arguments.
    /// </summary>
    private static void RegisterAsyncDatabaseMembers(BuiltInTypeRegistry r, string typeName)
    {
        r.RegisterMethod(typeName, "ConnectAsync", new(), TypeSymbol.Task, false, "Opens the database connection on the host's native-I/O scheduler.");
        // SelectSQLAsync is registered three times with different parameter lists. There is plain
        // SQL, SQL followed by a param-array tail, and SQL plus an explicit Object array. For
        // example, SelectSQLAsync("SELECT * FROM t WHERE id = ?", 5) fits the param-array form,
        // while passing a prebuilt array fits the third form.
        r.RegisterMethod(typeName, "SelectSQLAsync", new() { Param("sql", TypeSymbol.String, false, false) }, TypeSymbol.TaskOf(TypeSymbol.RecordSet), false, "Executes a SELECT query asynchronously and resolves to a RecordSet.");
        r.RegisterMethod(typeName, "SelectSQLAsync", new() { Param("sql", TypeSymbol.String, false, false), ParamArrayParam("args") }, TypeSymbol.TaskOf(TypeSymbol.RecordSet), false, "Executes a SELECT query asynchronously, binding each argument to a ? placeholder in order, and resolves to a RecordSet.");
        r.RegisterMethod(typeName, "SelectSQLAsync", new() { Param("sql", TypeSymbol.String, false, false), ArrayParam("parameters", TypeSymbol.Object) }, TypeSymbol.TaskOf(TypeSymbol.RecordSet), false, "Executes a SELECT query asynchronously, binding each value in the parameter array to a ? placeholder in order, and resolves to a RecordSet.");
        // ExecuteSQLAsync repeats the same three parameter shapes but resolves to a plain Task,
        // because a non-query yields no RecordSet.
        r.RegisterMethod(typeName, "ExecuteSQLAsync", new() { Param("sql", TypeSymbol.String, false, false) }, TypeSymbol.Task, false, "Executes a non-query SQL command asynchronously.");
        r.RegisterMethod(typeName, "ExecuteSQLAsync", new() { Param("sql", TypeSymbol.String, false, false), ParamArrayParam("args") }, TypeSymbol.Task, false, "Executes a non-query SQL command asynchronously, binding each argument to a ? placeholder in order.");
        r.RegisterMethod(typeName, "ExecuteSQLAsync", new() { Param("sql", TypeSymbol.String, false, false), ArrayParam("parameters", TypeSymbol.Object) }, TypeSymbol.Task, false, "Executes a non-query SQL command asynchronously, binding each value in the parameter array to a ? placeholder in order.");
        // Per their docs, Commit and Rollback act on "the current transaction", so they are meant
        // to follow BeginTransactionAsync.
        r.RegisterMethod(typeName, "BeginTransactionAsync", new(), TypeSymbol.Task, false, "Begins a transaction asynchronously.");
        r.RegisterMethod(typeName, "CommitTransactionAsync", new(), TypeSymbol.Task, false, "Commits the current transaction asynchronously.");
        r.RegisterMethod(typeName, "RollbackTransactionAsync", new(), TypeSymbol.Task, false, "Rolls back the current transaction asynchronously.");
    }

    private static void RegisterRecordSetMembers(BuiltInTypeRegistry r)
    {
        // MoveToNextRow and AfterLastRow describe a forward cursor. A script can advance until
        // MoveToNextRow returns False and then read row values between calls.
        r.RegisterMethod("RecordSet", "MoveToNextRow", new(), TypeSymbol.Boolean, false,
            "Advances to the next row. Returns True if a row is available.");

        r.RegisterProperty("RecordSet", "AfterLastRow", TypeSymbol.Boolean, isReadOnly: true,
            doc: "True if the cursor is past the last row.");

        // Per its doc, RowCount counts the rows in a snapshot of the result set.
        r.RegisterProperty("RecordSet", "RowCount", TypeSymbol.Integer, isReadOnly: true,
            doc: "The number of rows in the result set snapshot.");

        // Column and ColumnAt both return a DatabaseColumn from the current row, so their results
        // depend on the cursor position set by MoveToNextRow.
        r.RegisterMethod("RecordSet", "Column", new() { Param("name", TypeSymbol.String, false, false) },
            TypeSymbol.DatabaseColumn, false,
            "Returns the column value by name from the current row.");

        // Indexes are zero-based, so ColumnAt(0) is the first column. ColumnName, ColumnType and
        // ColumnNativeType use the same convention.
        r.RegisterMethod("RecordSet", "ColumnAt", new() { Param("index", TypeSymbol.Integer, false, false) },
            TypeSymbol.DatabaseColumn, false,
            "Returns the column value by zero-based index from the current row.");

        r.RegisterProperty("RecordSet", "ColumnCount", TypeSymbol.Integer, isReadOnly: true,
            doc: "The number of columns in the result set.");

        r.RegisterMethod("RecordSet", "ColumnName", new() { Param("index", TypeSymbol.Integer, false, false) },
            TypeSymbol.String, false,
            "Returns the column name at the given zero-based index.");

        // ColumnType returns one of the static DatabaseColumnType values registered below.
        // ColumnNativeType instead returns the provider's own type name as a String.
        r.RegisterMethod("RecordSet", "ColumnType", new() { Param("index", TypeSymbol.Integer, false, false) },
            TypeSymbol.DatabaseColumnType, false,
            "Returns the provider-neutral type category for the given zero-based column index.");

        r.RegisterMethod("RecordSet", "ColumnNativeType", new() { Param("index", TypeSymbol.Integer, false, false) },
            TypeSymbol.String, false,
            "Returns the provider-native type name for the given zero-based column index.");

        r.RegisterProperty("RecordSet", "ColumnNames", TypeSymbol.ArrayOf(TypeSymbol.String), isReadOnly: true,
            doc: "An Array(Of String) of all column names.");

        // The doc promises that repeated Close calls are harmless, so cleanup code may call it
        // unconditionally.
        r.RegisterMethod("RecordSet", "Close", new(), TypeSymbol.Void, false,
            "Closes the RecordSet and releases resources. Safe to call more than once.");

    }

    /// <summary>
    /// Both insert members take a table name and a DatabaseRow. Per the doc, only columns assigned
    /// on the row become parameters, which leaves unassigned columns to schema defaults.
    /// </summary>
    private static void RegisterRowInsertMembers(BuiltInTypeRegistry r, string typeName)
    {
        r.RegisterMethod(typeName, "AddRow", new()
            {
                Param("tableName", TypeSymbol.String, false, false),
                Param("row", TypeSymbol.DatabaseRow, false, false),
            }, TypeSymbol.Void, false,
            "Inserts a DatabaseRow into the named table, binding each " +
            "assigned column as a parameter. Only assigned columns are " +
            "listed, so schema defaults apply to the rest.");
        // The async variant has the same parameters as AddRow but returns Task, which resolves
        // once the insert has finished.
        r.RegisterMethod(typeName, "AddRowAsync", new()
            {
                Param("tableName", TypeSymbol.String, false, false),
                Param("row", TypeSymbol.DatabaseRow, false, false),
            }, TypeSymbol.Task, false,
            "Inserts a DatabaseRow into the named table asynchronously; " +
            "await the Task to resolve after the insert.");
    }

    /// <summary>
    /// Eight static read-only properties are typed as DatabaseColumnType itself, so scripts use
    /// them like enum members, for example DatabaseColumnType.Integer. They are compared against
    /// ColumnType results.
    /// </summary>
    private static void RegisterDatabaseColumnTypeMembers(BuiltInTypeRegistry r)
    {
        // Unknown is the documented value for a column the provider could not classify.
        r.RegisterProperty("DatabaseColumnType", "Unknown", TypeSymbol.DatabaseColumnType,
            isReadOnly: true, isStatic: true,
            doc: "The provider could not classify the column type.");

        r.RegisterProperty("DatabaseColumnType", "Boolean", TypeSymbol.DatabaseColumnType,
            isReadOnly: true, isStatic: true,
            doc: "A true/false column.");

        r.RegisterProperty("DatabaseColumnType", "Integer", TypeSymbol.DatabaseColumnType,
            isReadOnly: true, isStatic: true,
            doc: "An integer numeric column.");

        r.RegisterProperty("DatabaseColumnType", "Double", TypeSymbol.DatabaseColumnType,
            isReadOnly: true, isStatic: true,
            doc: "A floating-point numeric column.");

        r.RegisterProperty("DatabaseColumnType", "Decimal", TypeSymbol.DatabaseColumnType,
            isReadOnly: true, isStatic: true,
            doc: "An exact decimal numeric column.");

        r.RegisterProperty("DatabaseColumnType", "String", TypeSymbol.DatabaseColumnType,
            isReadOnly: true, isStatic: true,
            doc: "A text column.");

        r.RegisterProperty("DatabaseColumnType", "DateTime", TypeSymbol.DatabaseColumnType,
            isReadOnly: true, isStatic: true,
            doc: "A date, time, or timestamp column.");

        r.RegisterProperty("DatabaseColumnType", "Blob", TypeSymbol.DatabaseColumnType,
            isReadOnly: true, isStatic: true,
            doc: "A binary large object column.");
    }

}

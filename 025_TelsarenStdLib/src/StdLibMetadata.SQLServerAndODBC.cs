/*
 * Builds the compiler-facing member tables for two database types, SQLServerDatabase and
 * ODBCDatabase, by recording constructors, methods and properties in a BuiltInTypeRegistry. Each
 * registration pairs a type name and member name with a parameter list, a result type and a
 * user-facing description, and nothing here touches a real connection. The two methods follow the
 * same sequence of calls, and both pass their type name to the shared helpers
 * RegisterAsyncDatabaseMembers and RegisterRowInsertMembers so the asynchronous and row-insert
 * members come from one place. The two surfaces differ in their constructor overloads, the Timeout
 * wording, the Prepare wording, what LastRowID reports and how the table-lookup members describe
 * their scope.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib
{
    /// <summary>
    /// Provides type metadata for all standard library types
    /// </summary>
    public static partial class StdLibMetadata
    {
        /// <summary>
        /// Every call here keys on the literal "SQLServerDatabase", so renaming the type means
        /// changing each literal, including the two helper calls. The result types refer to
        /// TypeSymbol members such as TypeSymbol.SQLServerDatabase.
        /// </summary>
        private static void RegisterSQLServerDatabaseMembers(BuiltInTypeRegistry r)
        {
            // The first of two constructor overloads takes a single String connection string. Both
            // overloads list TypeSymbol.SQLServerDatabase as their result type.
            r.RegisterMethod(
                "SQLServerDatabase",
                "Constructor",
                new List<ParameterDescriptor> { Param("connectionString", TypeSymbol.String) },
                TypeSymbol.SQLServerDatabase,
                description: "Creates a SQL Server or Azure SQL database from a connection string. Call Connect to open.");
            // The second constructor overload takes five separate values in a fixed order: host,
            // port, databaseName, userName, password. Only port is an Integer. Reordering these
            // descriptors changes the argument positions the compiler expects.
            r.RegisterMethod(
                "SQLServerDatabase",
                "Constructor",
                new List<ParameterDescriptor>
                {
                    Param("host", TypeSymbol.String),
                    Param("port", TypeSymbol.Integer),
                    Param("databaseName", TypeSymbol.String),
                    Param("userName", TypeSymbol.String),
                    Param("password", TypeSymbol.String),
                },
                TypeSymbol.SQLServerDatabase,
                description: "Creates a SQL Server or Azure SQL database connection. Call Connect to open.");
            // Connect takes no arguments and returns Void. Both constructor descriptions tell
            // users to call it before doing any work.
            r.RegisterMethod("SQLServerDatabase", "Connect", new List<ParameterDescriptor>(), TypeSymbol.Void,
                description: "Opens the database connection.");
            // Passing the type name lets one helper attach the same async member set to both SQL
            // Server and ODBC. Registering those members inline would duplicate them.
            RegisterAsyncDatabaseMembers(r, "SQLServerDatabase");
            RegisterRowInsertMembers(r, "SQLServerDatabase");
            // Close is described as safe to call more than once, so scripts may call it again
            // after a connection is already closed.
            r.RegisterMethod("SQLServerDatabase", "Close", new List<ParameterDescriptor>(), TypeSymbol.Void,
                description: "Closes the database connection and releases resources. Safe to call more than once.");
            // IsConnected is registered read-only, so user code can query the connection state but
            // not assign it.
            r.RegisterProperty("SQLServerDatabase", "IsConnected", TypeSymbol.Boolean, isReadOnly: true,
                description: "True if the database connection is currently open.");
            // Timeout is the writable property in this group (isReadOnly: false) and has the
            // Duration type. Its description tells users that changes must come before Connect to
            // take effect.
            r.RegisterProperty("SQLServerDatabase", "Timeout", TypeSymbol.Duration, isReadOnly: false,
                description: "The connection and command timeout (default 15 seconds, rounded up to provider seconds). Set before calling Connect.");
            // This is the first of three SelectSQL overloads, all returning RecordSet. This one
            // takes only the SQL text. The other two add a variadic ParamArrayParam("args") or an
            // Object array ArrayParam("parameters") as a second parameter.
            r.RegisterMethod("SQLServerDatabase", "SelectSQL", new List<ParameterDescriptor> { Param("sql", TypeSymbol.String) },
                TypeSymbol.RecordSet,
                description: "Executes a SELECT query and returns a RecordSet.");
            // This overload accepts values written inline after the SQL. Its description says each
            // one binds to a ? placeholder in order, for example the first value fills the first
            // ?.
            r.RegisterMethod(
                "SQLServerDatabase",
                "SelectSQL",
                new List<ParameterDescriptor>
                {
                    Param("sql", TypeSymbol.String),
                    ParamArrayParam("args"),
                },
                TypeSymbol.RecordSet,
                description: "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");
            // This overload takes the bound values as a single Array of Object instead of separate
            // arguments. By its description, element 0 fills the first ?.
            r.RegisterMethod(
                "SQLServerDatabase",
                "SelectSQL",
                new List<ParameterDescriptor>
                {
                    Param("sql", TypeSymbol.String),
                    ArrayParam("parameters", TypeSymbol.Object),
                },
                TypeSymbol.RecordSet,
                description: "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");
            // ExecuteSQL repeats the three-overload pattern of SelectSQL but returns Void. Row
            // counts are read afterwards through Changes and TotalChanges.
            r.RegisterMethod("SQLServerDatabase", "ExecuteSQL", new List<ParameterDescriptor> { Param("sql", TypeSymbol.String) },
                TypeSymbol.Void,
                description: "Executes a non-query SQL command (INSERT, UPDATE, DELETE, CREATE, etc.).");
            r.RegisterMethod(
                "SQLServerDatabase",
                "ExecuteSQL",
                new List<ParameterDescriptor>
                {
                    Param("sql", TypeSymbol.String),
                    ParamArrayParam("args"),
                },
                TypeSymbol.Void,
                description: "Executes a non-query SQL command, binding each argument to a ? placeholder in order.");
            r.RegisterMethod(
                "SQLServerDatabase",
                "ExecuteSQL",
                new List<ParameterDescriptor>
                {
                    Param("sql", TypeSymbol.String),
                    ArrayParam("parameters", TypeSymbol.Object),
                },
                TypeSymbol.Void,
                description: "Executes a non-query SQL command, binding each value in the parameter array to a ? placeholder in order.");
            // Prepare takes only the SQL text and returns a PreparedStatement. Any bound values
            // are supplied to that object, not to this call.
            r.RegisterMethod("SQLServerDatabase", "Prepare", new List<ParameterDescriptor> { Param("sql", TypeSymbol.String) },
                TypeSymbol.PreparedStatement,
                description: "Creates a reusable parameterised SQL statement with bound parameters.");
            // The three transaction members take no parameters and return Void. By their
            // descriptions, Commit and Rollback apply to the current transaction opened by
            // BeginTransaction.
            r.RegisterMethod("SQLServerDatabase", "BeginTransaction", new List<ParameterDescriptor>(), TypeSymbol.Void,
                description: "Begins a new transaction.");
            r.RegisterMethod("SQLServerDatabase", "CommitTransaction", new List<ParameterDescriptor>(), TypeSymbol.Void,
                description: "Commits the current transaction.");
            r.RegisterMethod("SQLServerDatabase", "RollbackTransaction", new List<ParameterDescriptor>(), TypeSymbol.Void,
                description: "Rolls back the current transaction.");
            // LastRowID is read-only, and its description says it is 0 when no identity value is
            // available.
            r.RegisterProperty("SQLServerDatabase", "LastRowID", TypeSymbol.Integer, isReadOnly: true,
                description: "The last identity value generated by an INSERT through this connection, or 0 if none is available.");
            // Changes covers only the last INSERT, UPDATE or DELETE. TotalChanges below
            // accumulates since the connection was opened through this object.
            r.RegisterProperty("SQLServerDatabase", "Changes", TypeSymbol.Integer, isReadOnly: true,
                description: "The number of rows changed by the last INSERT, UPDATE, or DELETE.");
            r.RegisterProperty("SQLServerDatabase", "TotalChanges", TypeSymbol.Integer, isReadOnly: true,
                description: "The total number of rows changed since the connection was opened through this object.");
            // TableExists and Tables are scoped by their descriptions to the current schema. The
            // ODBC versions instead describe what the driver makes visible.
            r.RegisterMethod(
                "SQLServerDatabase",
                "TableExists",
                new List<ParameterDescriptor> { Param("tableName", TypeSymbol.String) },
                TypeSymbol.Boolean,
                description: "Returns True if a table with the given name exists in the current schema.");
            // TypeSymbol.ArrayOf(TypeSymbol.String) builds the Array(Of String) result type used
            // by Tables.
            r.RegisterMethod(
                "SQLServerDatabase",
                "Tables",
                new List<ParameterDescriptor>(),
                TypeSymbol.ArrayOf(TypeSymbol.String),
                description: "Returns an Array(Of String) of table names in the current schema.");
            // TableColumns returns a RecordSet rather than an array, so each column's details come
            // back as rows.
            r.RegisterMethod(
                "SQLServerDatabase",
                "TableColumns",
                new List<ParameterDescriptor> { Param("tableName", TypeSymbol.String) },
                TypeSymbol.RecordSet,
                description: "Returns a RecordSet describing the columns of the given table.");
        }

        /// <summary>
        /// ODBC registration mirrors the SQL Server sequence under the literal "ODBCDatabase". It
        /// registers a single constructor that takes a DSN or DSN-less connection string.
        /// </summary>
        private static void RegisterODBCDatabaseMembers(BuiltInTypeRegistry r)
        {
            r.RegisterMethod(
                "ODBCDatabase",
                "Constructor",
                new List<ParameterDescriptor> { Param("connectionString", TypeSymbol.String) },
                TypeSymbol.ODBCDatabase,
                description: "Creates an ODBC database from a DSN or DSN-less connection string. Call Connect to open.");
            r.RegisterMethod("ODBCDatabase", "Connect", new List<ParameterDescriptor>(), TypeSymbol.Void,
                description: "Opens the database connection.");
            // The same shared helpers as in the SQL Server method are used, so both types receive
            // identical async and row-insert members.
            RegisterAsyncDatabaseMembers(r, "ODBCDatabase");
            RegisterRowInsertMembers(r, "ODBCDatabase");
            r.RegisterMethod("ODBCDatabase", "Close", new List<ParameterDescriptor>(), TypeSymbol.Void,
                description: "Closes the database connection and releases resources. Safe to call more than once.");
            r.RegisterProperty("ODBCDatabase", "IsConnected", TypeSymbol.Boolean, isReadOnly: true,
                description: "True if the database connection is currently open.");
            // Unlike the SQL Server Timeout, this description mentions only the command timeout,
            // not the connection timeout.
            r.RegisterProperty("ODBCDatabase", "Timeout", TypeSymbol.Duration, isReadOnly: false,
                description: "The command timeout (default 15 seconds, rounded up to provider seconds). Set before calling Connect.");
            r.RegisterMethod("ODBCDatabase", "SelectSQL", new List<ParameterDescriptor> { Param("sql", TypeSymbol.String) },
                TypeSymbol.RecordSet,
                description: "Executes a SELECT query and returns a RecordSet.");
            r.RegisterMethod(
                "ODBCDatabase",
                "SelectSQL",
                new List<ParameterDescriptor>
                {
                    Param("sql", TypeSymbol.String),
                    ParamArrayParam("args"),
                },
                TypeSymbol.RecordSet,
                description: "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");
            r.RegisterMethod(
                "ODBCDatabase",
                "SelectSQL",
                new List<ParameterDescriptor>
                {
                    Param("sql", TypeSymbol.String),
                    ArrayParam("parameters", TypeSymbol.Object),
                },
                TypeSymbol.RecordSet,
                description: "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");
            r.RegisterMethod("ODBCDatabase", "ExecuteSQL", new List<ParameterDescriptor> { Param("sql", TypeSymbol.String) },
                TypeSymbol.Void,
                description: "Executes a non-query SQL command (INSERT, UPDATE, DELETE, CREATE, etc.).");
            r.RegisterMethod(
                "ODBCDatabase",
                "ExecuteSQL",
                new List<ParameterDescriptor>
                {
                    Param("sql", TypeSymbol.String),
                    ParamArrayParam("args"),
                },
                TypeSymbol.Void,
                description: "Executes a non-query SQL command, binding each argument to a ? placeholder in order.");
            r.RegisterMethod(
                "ODBCDatabase",
                "ExecuteSQL",
                new List<ParameterDescriptor>
                {
                    Param("sql", TypeSymbol.String),
                    ArrayParam("parameters", TypeSymbol.Object),
                },
                TypeSymbol.Void,
                description: "Executes a non-query SQL command, binding each value in the parameter array to a ? placeholder in order.");
            // Prepare has the same signature as the SQL Server version, but its description refers
            // to positional ODBC parameters.
            r.RegisterMethod("ODBCDatabase", "Prepare", new List<ParameterDescriptor> { Param("sql", TypeSymbol.String) },
                TypeSymbol.PreparedStatement,
                description: "Creates a reusable SQL statement with positional ODBC parameters.");
            r.RegisterMethod("ODBCDatabase", "BeginTransaction", new List<ParameterDescriptor>(), TypeSymbol.Void,
                description: "Begins a new transaction.");
            r.RegisterMethod("ODBCDatabase", "CommitTransaction", new List<ParameterDescriptor>(), TypeSymbol.Void,
                description: "Commits the current transaction.");
            r.RegisterMethod("ODBCDatabase", "RollbackTransaction", new List<ParameterDescriptor>(), TypeSymbol.Void,
                description: "Rolls back the current transaction.");
            // LastRowID is registered read-only for ODBC as well. Its description says it always
            // reports 0, so scripts should not rely on it to find inserted rows.
            r.RegisterProperty("ODBCDatabase", "LastRowID", TypeSymbol.Integer, isReadOnly: true,
                description: "Always 0 because ODBC has no reliable provider-neutral generated row ID API.");
            r.RegisterProperty("ODBCDatabase", "Changes", TypeSymbol.Integer, isReadOnly: true,
                description: "The number of rows changed by the last INSERT, UPDATE, or DELETE.");
            r.RegisterProperty("ODBCDatabase", "TotalChanges", TypeSymbol.Integer, isReadOnly: true,
                description: "The total number of rows changed since the connection was opened through this object.");
            // TableExists here is described in terms of what the ODBC driver makes visible, not a
            // current schema.
            r.RegisterMethod(
                "ODBCDatabase",
                "TableExists",
                new List<ParameterDescriptor> { Param("tableName", TypeSymbol.String) },
                TypeSymbol.Boolean,
                description: "Returns True if a table with the given name is visible through the ODBC driver.");
            r.RegisterMethod(
                "ODBCDatabase",
                "Tables",
                new List<ParameterDescriptor>(),
                TypeSymbol.ArrayOf(TypeSymbol.String),
                description: "Returns an Array(Of String) of table names visible through the ODBC driver.");
            // TableColumns closes the ODBC registration with the same signature as the SQL Server
            // version, keeping the two member tables aligned.
            r.RegisterMethod(
                "ODBCDatabase",
                "TableColumns",
                new List<ParameterDescriptor> { Param("tableName", TypeSymbol.String) },
                TypeSymbol.RecordSet,
                description: "Returns a RecordSet describing the columns of the given table.");
        }
    }
}

/*
 * Declares, for semantic analysis, the signatures of the SQLServerDatabase type: two constructors,
 * connection control, query and command overloads, prepared statements, transactions, row-count
 * properties and schema lookups. RegisterSQLServerDatabaseMembers passes each signature to the
 * BuiltInTypeRegistry it is given, keyed by the type name string. Parameter descriptors come from
 * the Param, ArrayParam and ParamArrayParam helpers, and return or property types come from
 * TypeSymbol. Only metadata is registered here; the descriptions tell users how the runtime
 * behaves, such as Connect having to follow construction.
 */
using Telsaren.Compiler;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.StdLib
{
    /// <summary>
    /// Provides metadata about standard library types for semantic analysis.
    /// </summary>
    public static partial class StdLibMetadata
    {
        /// <summary>
        /// Every call passes the literal "SQLServerDatabase" as the type key, so renaming the type
        /// means changing each of these strings together.
        /// </summary>
        static void RegisterSQLServerDatabaseMembers(BuiltInTypeRegistry r)
        {
            // Constructors are registered as methods named Constructor whose return type is the
            // type itself; the two entries differ only in parameter list, one connection string
            // versus five separate parts.
            r.RegisterMethod("SQLServerDatabase", "Constructor", new List<ParameterDescriptor>
            {
                Param("connectionString", TypeSymbol.String)
            }, TypeSymbol.SQLServerDatabase,
               description: "Creates a SQL Server or Azure SQL database from a connection string. Call Connect to open.");

            r.RegisterMethod("SQLServerDatabase", "Constructor", new List<ParameterDescriptor>
            {
                Param("host", TypeSymbol.String),
                Param("port", TypeSymbol.Integer),
                Param("databaseName", TypeSymbol.String),
                Param("userName", TypeSymbol.String),
                Param("password", TypeSymbol.String)
            }, TypeSymbol.SQLServerDatabase,
               description: "Creates a SQL Server or Azure SQL database connection. Call Connect to open.");

            r.RegisterMethod("SQLServerDatabase", "Connect", new List<ParameterDescriptor>(),
                TypeSymbol.Void, description: "Opens the database connection.");

            // These helpers add members registered outside this method; they take the type name as
            // an argument rather than hard-coding it.
            RegisterAsyncDatabaseMembers(r, "SQLServerDatabase");
            RegisterRowInsertMembers(r, "SQLServerDatabase");

            r.RegisterMethod("SQLServerDatabase", "Close", new List<ParameterDescriptor>(),
                TypeSymbol.Void, description: "Closes the database connection and releases resources. Safe to call more than once.");

            r.RegisterProperty("SQLServerDatabase", "IsConnected", TypeSymbol.Boolean, isReadOnly: true,
                description: "True if the database connection is currently open.");

            // Unlike the read-only properties here, Timeout does not pass isReadOnly: true, which
            // fits its description telling scripts to set it before Connect; its type is Duration,
            // not a count of seconds.
            r.RegisterProperty("SQLServerDatabase", "Timeout", TypeSymbol.Duration,
                description: "The connection and command timeout (default 15 seconds, rounded up to provider seconds). Set before calling Connect.");

            // SelectSQL has three entries that share the sql string and differ in how values for ?
            // placeholders arrive: none at all, a variable-length argument list through
            // ParamArrayParam, or a single Object array through ArrayParam.
            r.RegisterMethod("SQLServerDatabase", "SelectSQL", new List<ParameterDescriptor>
            {
                Param("sql", TypeSymbol.String)
            }, TypeSymbol.RecordSet, description: "Executes a SELECT query and returns a RecordSet.");

            r.RegisterMethod("SQLServerDatabase", "SelectSQL", new List<ParameterDescriptor>
            {
                Param("sql", TypeSymbol.String),
                ParamArrayParam("args")
            }, TypeSymbol.RecordSet,
               description: "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");

            r.RegisterMethod("SQLServerDatabase", "SelectSQL", new List<ParameterDescriptor>
            {
                Param("sql", TypeSymbol.String),
                ArrayParam("parameters", TypeSymbol.Object)
            }, TypeSymbol.RecordSet,
               description: "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");

            // ExecuteSQL repeats the three SelectSQL shapes but returns Void; by their
            // descriptions, row counts from these commands are read through the Changes and
            // TotalChanges properties instead.
            r.RegisterMethod("SQLServerDatabase", "ExecuteSQL", new List<ParameterDescriptor>
            {
                Param("sql", TypeSymbol.String)
            }, TypeSymbol.Void,
               description: "Executes a non-query SQL command (INSERT, UPDATE, DELETE, CREATE, etc.).");

            r.RegisterMethod("SQLServerDatabase", "ExecuteSQL", new List<ParameterDescriptor>
            {
                Param("sql", TypeSymbol.String),
                ParamArrayParam("args")
            }, TypeSymbol.Void,
               description: "Executes a non-query SQL command, binding each argument to a ? placeholder in order.");

            r.RegisterMethod("SQLServerDatabase", "ExecuteSQL", new List<ParameterDescriptor>
            {
                Param("sql", TypeSymbol.String),
                ArrayParam("parameters", TypeSymbol.Object)
            }, TypeSymbol.Void,
               description: "Executes a non-query SQL command, binding each value in the parameter array to a ? placeholder in order.");

            // Prepare takes only the SQL text, with no values in its signature, and its result is
            // typed PreparedStatement.
            r.RegisterMethod("SQLServerDatabase", "Prepare", new List<ParameterDescriptor>
            {
                Param("sql", TypeSymbol.String)
            }, TypeSymbol.PreparedStatement,
               description: "Creates a reusable parameterised SQL statement with bound parameters.");

            // The transaction methods take no arguments and return Void, so no transaction object
            // appears in their signatures; their descriptions say they act on the current
            // transaction.
            r.RegisterMethod("SQLServerDatabase", "BeginTransaction", new List<ParameterDescriptor>(),
                TypeSymbol.Void, description: "Begins a new transaction.");

            r.RegisterMethod("SQLServerDatabase", "CommitTransaction", new List<ParameterDescriptor>(),
                TypeSymbol.Void, description: "Commits the current transaction.");

            r.RegisterMethod("SQLServerDatabase", "RollbackTransaction", new List<ParameterDescriptor>(),
                TypeSymbol.Void, description: "Rolls back the current transaction.");

            // LastRowID is read-only, and its description gives 0 as the value when no identity
            // value is available.
            r.RegisterProperty("SQLServerDatabase", "LastRowID", TypeSymbol.Integer, isReadOnly: true,
                description: "The last identity value generated by an INSERT through this connection, or 0 if none is available.");

            r.RegisterProperty("SQLServerDatabase", "Changes", TypeSymbol.Integer, isReadOnly: true,
                description: "The number of rows changed by the last INSERT, UPDATE, or DELETE.");

            r.RegisterProperty("SQLServerDatabase", "TotalChanges", TypeSymbol.Integer, isReadOnly: true,
                description: "The total number of rows changed since the connection was opened through this object.");

            r.RegisterMethod("SQLServerDatabase", "TableExists", new List<ParameterDescriptor>
            {
                Param("tableName", TypeSymbol.String)
            }, TypeSymbol.Boolean,
               description: "Returns True if a table with the given name exists in the current schema.");

            // Tables returns a string array built with TypeSymbol.ArrayOf, while TableColumns
            // returns a RecordSet, so column details come back as rows rather than as plain names.
            r.RegisterMethod("SQLServerDatabase", "Tables", new List<ParameterDescriptor>(),
                TypeSymbol.ArrayOf(TypeSymbol.String),
                description: "Returns an Array(Of String) of table names in the current schema.");

            r.RegisterMethod("SQLServerDatabase", "TableColumns", new List<ParameterDescriptor>
            {
                Param("tableName", TypeSymbol.String)
            }, TypeSymbol.RecordSet,
               description: "Returns a RecordSet describing the columns of the given table.");
        }

    }
}

/*
 * Describes two PostgreSQL-backed built-in types, a database connection and a notification
 * listener, to the compiler by adding entries to a BuiltInTypeRegistry. Each registration pairs a
 * type name string with a member name, a parameter list, a result type, getter and setter flags or
 * event arguments, and a description. Overloads are separate calls under the same member name,
 * told apart only by their parameter lists. The two registration methods share nothing but the
 * registry passed in, so they can run in either order.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Every call here passes the literal "PostgreSQLDatabase", so a typo in any one of them would
    /// attach that member to a different type name.
    /// </summary>
    static void RegisterPostgreSQLDatabaseMembers(BuiltInTypeRegistry r)
    {
        // Two constructors share the name Constructor and differ only in their parameter lists:
        // one takes a single string, the other five values. Both return the database type without
        // opening it, so a script must call Connect next.
        r.RegisterMethod("PostgreSQLDatabase", "Constructor",
        [
            Param("connectionString", TypeSymbol.String),
        ], TypeSymbol.PostgreSQLDatabase,
        description: "Creates a PostgreSQL database from a connection string. Call Connect to open.");

        r.RegisterMethod("PostgreSQLDatabase", "Constructor",
        [
            Param("host", TypeSymbol.String),
            Param("port", TypeSymbol.Integer),
            Param("databaseName", TypeSymbol.String),
            Param("userName", TypeSymbol.String),
            Param("password", TypeSymbol.String),
        ], TypeSymbol.PostgreSQLDatabase,
        description: "Creates a PostgreSQL database connection. Call Connect to open.");

        // Connect takes no arguments and returns Void, so failures can surface only through
        // whatever the runtime raises, not through a result value.
        r.RegisterMethod("PostgreSQLDatabase", "Connect",
            [], TypeSymbol.Void,
            description: "Opens the database connection.");

        // These helpers receive the type name as a string and add their member sets under it, so
        // members common to database types are declared once and shared.
        RegisterAsyncDatabaseMembers(r, "PostgreSQLDatabase");
        RegisterRowInsertMembers(r, "PostgreSQLDatabase");

        r.RegisterMethod("PostgreSQLDatabase", "Close",
            [], TypeSymbol.Void,
            description: "Closes the database connection and releases resources. Safe to call more than once.");

        // IsConnected is registered with a getter only, so scripts can read it but never assign
        // it.
        r.RegisterProperty("PostgreSQLDatabase", "IsConnected", TypeSymbol.Boolean,
            hasGetter: true, hasSetter: false,
            description: "True if the database connection is currently open.");

        // Timeout has both a getter and a setter and is typed as Duration, not Integer. The rule
        // that it must be set before Connect exists only in the description text; the registration
        // itself stores just the type and the two flags.
        r.RegisterProperty("PostgreSQLDatabase", "Timeout", TypeSymbol.Duration,
            hasGetter: true, hasSetter: true,
            description: "The connection and command timeout (default 15 seconds, rounded up to provider seconds). Set before calling Connect.");

        r.RegisterMethod("PostgreSQLDatabase", "SelectSQL",
        [
            Param("sql", TypeSymbol.String),
        ], TypeSymbol.RecordSet,
        description: "Executes a SELECT query and returns a RecordSet.");

        // The variadic overload uses ParamArrayParam, while the next one uses ArrayParam with
        // element type Object. Each maps values to ? placeholders by position, so the first value
        // binds the first ?.
        r.RegisterMethod("PostgreSQLDatabase", "SelectSQL",
        [
            Param("sql", TypeSymbol.String),
            ParamArrayParam("args"),
        ], TypeSymbol.RecordSet,
        description: "Executes a SELECT query, binding each argument to a ? placeholder in order, and returns a RecordSet.");

        r.RegisterMethod("PostgreSQLDatabase", "SelectSQL",
        [
            Param("sql", TypeSymbol.String),
            ArrayParam("parameters", TypeSymbol.Object),
        ], TypeSymbol.RecordSet,
        description: "Executes a SELECT query, binding each value in the parameter array to a ? placeholder in order, and returns a RecordSet.");

        // ExecuteSQL repeats the three SelectSQL parameter shapes but returns Void instead of a
        // RecordSet.
        r.RegisterMethod("PostgreSQLDatabase", "ExecuteSQL",
        [
            Param("sql", TypeSymbol.String),
        ], TypeSymbol.Void,
        description: "Executes a non-query SQL command (INSERT, UPDATE, DELETE, CREATE, etc.).");

        r.RegisterMethod("PostgreSQLDatabase", "ExecuteSQL",
        [
            Param("sql", TypeSymbol.String),
            ParamArrayParam("args"),
        ], TypeSymbol.Void,
        description: "Executes a non-query SQL command, binding each argument to a ? placeholder in order.");

        r.RegisterMethod("PostgreSQLDatabase", "ExecuteSQL",
        [
            Param("sql", TypeSymbol.String),
            ArrayParam("parameters", TypeSymbol.Object),
        ], TypeSymbol.Void,
        description: "Executes a non-query SQL command, binding each value in the parameter array to a ? placeholder in order.");

        // Prepare returns a PreparedStatement, a separate built-in type whose own members are not
        // registered in this method.
        r.RegisterMethod("PostgreSQLDatabase", "Prepare",
        [
            Param("sql", TypeSymbol.String),
        ], TypeSymbol.PreparedStatement,
        description: "Creates a reusable parameterised SQL statement with bound parameters.");

        // The three transaction methods take no arguments, and all of them act on the single
        // current transaction of this connection.
        r.RegisterMethod("PostgreSQLDatabase", "BeginTransaction",
            [], TypeSymbol.Void,
            description: "Begins a new transaction.");

        r.RegisterMethod("PostgreSQLDatabase", "CommitTransaction",
            [], TypeSymbol.Void,
            description: "Commits the current transaction.");

        r.RegisterMethod("PostgreSQLDatabase", "RollbackTransaction",
            [], TypeSymbol.Void,
            description: "Rolls back the current transaction.");

        // LastRowID, Changes and TotalChanges are read-only Integer properties. Per the
        // descriptions, LastRowID reads 0 when no sequence value exists, and TotalChanges counts
        // only from the opening through this object.
        r.RegisterProperty("PostgreSQLDatabase", "LastRowID", TypeSymbol.Integer,
            hasGetter: true, hasSetter: false,
            description: "The last sequence value generated by an INSERT through this connection, or 0 if none is available.");

        r.RegisterProperty("PostgreSQLDatabase", "Changes", TypeSymbol.Integer,
            hasGetter: true, hasSetter: false,
            description: "The number of rows changed by the last INSERT, UPDATE, or DELETE.");

        r.RegisterProperty("PostgreSQLDatabase", "TotalChanges", TypeSymbol.Integer,
            hasGetter: true, hasSetter: false,
            description: "The total number of rows changed since the connection was opened through this object.");

        // TableExists, Tables and TableColumns each look only in the current schema, as their
        // descriptions state. Tables returns an array of strings, while TableColumns returns a
        // RecordSet.
        r.RegisterMethod("PostgreSQLDatabase", "TableExists",
        [
            Param("tableName", TypeSymbol.String),
        ], TypeSymbol.Boolean,
        description: "Returns True if a table with the given name exists in the current schema.");

        r.RegisterMethod("PostgreSQLDatabase", "Tables",
            [], TypeSymbol.ArrayOf(TypeSymbol.String),
            description: "Returns an Array(Of String) of table names in the current schema.");

        r.RegisterMethod("PostgreSQLDatabase", "TableColumns",
        [
            Param("tableName", TypeSymbol.String),
        ], TypeSymbol.RecordSet,
        description: "Returns a RecordSet describing the columns of the given table.");
    }

    /// <summary>
    /// Every call here registers members under "PostgreSQLNotificationListener", a type separate
    /// from the database type, with its own constructors and Timeout.
    /// </summary>
    static void RegisterPostgreSQLNotificationListenerMembers(BuiltInTypeRegistry r)
    {
        // These constructors mirror the database ones, one from a connection string and one from
        // five parts, but the next step is Start rather than Connect.
        r.RegisterMethod("PostgreSQLNotificationListener", "Constructor",
        [
            Param("connectionString", TypeSymbol.String),
        ], TypeSymbol.PostgreSQLNotificationListener,
        description: "Creates a PostgreSQL notification listener from a connection string. Call Start to begin listening.");

        r.RegisterMethod("PostgreSQLNotificationListener", "Constructor",
        [
            Param("host", TypeSymbol.String),
            Param("port", TypeSymbol.Integer),
            Param("databaseName", TypeSymbol.String),
            Param("userName", TypeSymbol.String),
            Param("password", TypeSymbol.String),
        ], TypeSymbol.PostgreSQLNotificationListener,
        description: "Creates a PostgreSQL notification listener. Call Start to begin listening.");

        // The description defines the rounding: a positive fractional value becomes the next whole
        // second, so 2.3 seconds becomes 3.
        r.RegisterProperty("PostgreSQLNotificationListener", "Timeout", TypeSymbol.Duration,
            hasGetter: true, hasSetter: true,
            description: "Connection and command timeout in whole seconds. Positive partial seconds round up. Set before calling Start.");

        r.RegisterProperty("PostgreSQLNotificationListener", "IsListening", TypeSymbol.Boolean,
            hasGetter: true, hasSetter: false,
            description: "True while the listener is connected and receiving notifications.");

        // Per the description, LastError holds a message only after an unexpected stop. It stays
        // empty while listening or after Stop, and the next successful Start clears it.
        r.RegisterProperty("PostgreSQLNotificationListener", "LastError", TypeSymbol.String,
            hasGetter: true, hasSetter: false,
            description: "Message describing why the listener stopped unexpectedly, or an empty string while it is listening or was stopped deliberately. Cleared by the next successful Start.");

        // Start and Stop are both described as safe to repeat. Channel subscriptions outlive Stop
        // and are applied again by the next Start.
        r.RegisterMethod("PostgreSQLNotificationListener", "Start",
            [], TypeSymbol.Void,
            description: "Opens the listener's dedicated connection, subscribes to every channel passed to Listen, and begins receiving notifications. Safe to call again while listening.");

        r.RegisterMethod("PostgreSQLNotificationListener", "Stop",
            [], TypeSymbol.Void,
            description: "Stops listening and closes the dedicated connection. Safe to call more than once. Channels stay subscribed for the next Start.");

        // Listen and Unlisten take effect at once while listening, or are held until Start.
        // Repeated calls or an unknown channel have no further effect.
        r.RegisterMethod("PostgreSQLNotificationListener", "Listen",
        [
            Param("channel", TypeSymbol.String),
        ], TypeSymbol.Void,
        description: "Subscribes to a notification channel. Takes effect immediately while listening; otherwise it is applied by the next Start. Subscribing twice has no extra effect.");

        r.RegisterMethod("PostgreSQLNotificationListener", "Unlisten",
        [
            Param("channel", TypeSymbol.String),
        ], TypeSymbol.Void,
        description: "Removes a channel subscription. Takes effect immediately while listening; otherwise it is applied by the next Start. Unlistening a channel that is not subscribed has no effect.");

        // Events are registered with argument lists and no result type. NotificationReceived
        // passes the channel, payload and sender pid in delivery order.
        r.RegisterEvent("PostgreSQLNotificationListener", "NotificationReceived",
        [
            Param("channel", TypeSymbol.String),
            Param("payload", TypeSymbol.String),
            Param("pid", TypeSymbol.Integer),
        ],
        description: "Fired on the VM thread for each notification received, in the order PostgreSQL delivered them.");

        // Error carries a DatabaseException and fires only on an unexpected stop, such as a failed
        // connection or an overflowing buffer. It pairs with the message left in LastError.
        r.RegisterEvent("PostgreSQLNotificationListener", "Error",
        [
            Param("error", TypeSymbol.DatabaseException),
        ],
        description: "Fired when the listener stops unexpectedly, for example when the connection fails or the notification buffer overflows.");
    }
}

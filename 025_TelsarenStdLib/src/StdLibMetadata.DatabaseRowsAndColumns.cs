/*
 * Fills a BuiltInTypeRegistry with the signatures, types and help text for the script-visible
 * members of DatabaseRow, DatabaseColumn, DatabaseException and SocketError. Each private method
 * takes the registry as r and only calls RegisterMethod or RegisterProperty on it, so they share
 * no state beyond that registry. Their output is metadata for the compiler; no runtime behaviour
 * is implemented here.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers how a DatabaseRow is built: a constructor, eight typed Column setters, and two
    /// read-only properties that report what has been set.
    /// </summary>
    private static void RegisterDatabaseRowMembers(BuiltInTypeRegistry r)
    {
        // The empty parameter array makes this a no-argument constructor whose declared result is
        // TypeSymbol.DatabaseRow.
        r.RegisterMethod("DatabaseRow", "Constructor", [], TypeSymbol.DatabaseRow, false,
            "Creates an empty DatabaseRow for use with Database.AddRow.");

        // Every Column entry shares the name "Column" and the String name parameter, and differs
        // only in the type of value. A String, Integer, Double, Decimal, Boolean, DateTime,
        // MemoryBlock or Nothing assignment each has its own signature. In each one value is
        // marked optional, and the Usage text puts the value on the right of an assignment rather
        // than in the argument list.
        r.RegisterMethod("DatabaseRow", "Column",
            [Param("name", TypeSymbol.String), Param("value", TypeSymbol.String, isOptional: true)],
            TypeSymbol.Void, false,
            """Assigns a String value to the named column. Usage: row.Column("Name") = value""");

        r.RegisterMethod("DatabaseRow", "Column",
            [Param("name", TypeSymbol.String), Param("value", TypeSymbol.Integer, isOptional: true)],
            TypeSymbol.Void, false,
            """Assigns an Integer value to the named column. Usage: row.Column("Name") = value""");

        r.RegisterMethod("DatabaseRow", "Column",
            [Param("name", TypeSymbol.String), Param("value", TypeSymbol.Double, isOptional: true)],
            TypeSymbol.Void, false,
            """Assigns a Double value to the named column. Usage: row.Column("Name") = value""");

        r.RegisterMethod("DatabaseRow", "Column",
            [Param("name", TypeSymbol.String), Param("value", TypeSymbol.Decimal, isOptional: true)],
            TypeSymbol.Void, false,
            """Assigns an exact Decimal value to the named column. Usage: row.Column("Name") = value""");

        r.RegisterMethod("DatabaseRow", "Column",
            [Param("name", TypeSymbol.String), Param("value", TypeSymbol.Boolean, isOptional: true)],
            TypeSymbol.Void, false,
            """Assigns a Boolean value to the named column. Usage: row.Column("Name") = value""");

        r.RegisterMethod("DatabaseRow", "Column",
            [Param("name", TypeSymbol.String), Param("value", TypeSymbol.DateTime, isOptional: true)],
            TypeSymbol.Void, false,
            """Assigns a DateTime value to the named column for date or timestamp columns. Usage: row.Column("Name") = value""");

        r.RegisterMethod("DatabaseRow", "Column",
            [Param("name", TypeSymbol.String), Param("value", TypeSymbol.MemoryBlock, isOptional: true)],
            TypeSymbol.Void, false,
            """Assigns raw binary data from a MemoryBlock to the named column. Usage: row.Column("Name") = value""");

        // Typing value as Nothing gives NULL its own signature. Without it, row.Column("Name") =
        // Nothing would have no matching Column entry among the seven typed ones above.
        r.RegisterMethod("DatabaseRow", "Column",
            [Param("name", TypeSymbol.String), Param("value", TypeSymbol.Nothing, isOptional: true)],
            TypeSymbol.Void, false,
            """Assigns NULL to the named column. Usage: row.Column("Name") = Nothing""");

        // ColumnCount and ColumnNames are read-only, so scripts can inspect a row's columns but
        // can only change them through the Column setters.
        r.RegisterProperty("DatabaseRow", "ColumnCount", TypeSymbol.Integer, isReadOnly: true,
            description: "The number of columns assigned to this DatabaseRow.");

        // The element type comes from TypeSymbol.ArrayOf(TypeSymbol.String), so scripts see an
        // Array(Of String) instead of an untyped array.
        r.RegisterProperty("DatabaseRow", "ColumnNames", TypeSymbol.ArrayOf(TypeSymbol.String), isReadOnly: true,
            description: "An Array(Of String) of the assigned column names, in first-assignment order.");
    }

    /// <summary>
    /// Registers DatabaseColumn as a read-only view. It offers one accessor per value type, plus
    /// Name and IsNull.
    /// </summary>
    private static void RegisterDatabaseColumnMembers(BuiltInTypeRegistry r)
    {
        // The typed accessors give defined results for NULL, as their descriptions state: 0, 0.0,
        // False or an empty value. Scripts therefore need IsNull to tell a real zero or empty
        // value from a missing one.
        r.RegisterProperty("DatabaseColumn", "StringValue", TypeSymbol.String, isReadOnly: true,
            description: "The column value as a String.");

        r.RegisterProperty("DatabaseColumn", "IntegerValue", TypeSymbol.Integer, isReadOnly: true,
            description: "The column value as an Integer (0 if NULL).");

        r.RegisterProperty("DatabaseColumn", "DoubleValue", TypeSymbol.Double, isReadOnly: true,
            description: "The column value as a Double (0.0 if NULL).");

        r.RegisterProperty("DatabaseColumn", "DecimalValue", TypeSymbol.Decimal, isReadOnly: true,
            description: "The column value as an exact Decimal (0 if NULL).");

        // By its description, a NULL and a zero value both read as False here.
        r.RegisterProperty("DatabaseColumn", "BooleanValue", TypeSymbol.Boolean, isReadOnly: true,
            description: "The column value as a Boolean (False if NULL or zero).");

        // Its description names two accepted stored forms, ISO-8601 text and a Unix timestamp.
        r.RegisterProperty("DatabaseColumn", "DateTimeValue", TypeSymbol.DateTime, isReadOnly: true,
            description: "The column value parsed as a DateTime (ISO-8601 or Unix timestamp).");

        // Binary data has two views. BlobValue returns it as hex text typed String, while
        // BytesValue returns it as a MemoryBlock.
        r.RegisterProperty("DatabaseColumn", "BlobValue", TypeSymbol.String, isReadOnly: true,
            description: "The column value as a hex-encoded string (empty if NULL).");

        r.RegisterProperty("DatabaseColumn", "BytesValue", TypeSymbol.MemoryBlock, isReadOnly: true,
            description: "The raw binary column value as a MemoryBlock (empty if NULL).");

        r.RegisterProperty("DatabaseColumn", "Name", TypeSymbol.String, isReadOnly: true,
            description: "The column name.");

        r.RegisterProperty("DatabaseColumn", "IsNull", TypeSymbol.Boolean, isReadOnly: true,
            description: "True if the column value is NULL.");
    }

    /// <summary>
    /// Registers the read-only details that a DatabaseException carries about a failed database
    /// operation.
    /// </summary>
    private static void RegisterDatabaseExceptionMembers(BuiltInTypeRegistry r)
    {
        // The error code is registered twice, as an Integer here and as text in ProviderCode.
        // Codes such as a PostgreSQL SQLSTATE are text, so they can only be given in the String
        // form.
        r.RegisterProperty("DatabaseException", "ErrorCode", TypeSymbol.Integer,
            isReadOnly: true, description: "The provider-specific database error code.");

        r.RegisterProperty("DatabaseException", "IsConnectionFailure", TypeSymbol.Boolean,
            isReadOnly: true, description: "True when the operation failed because the database connection was unavailable or broken.");

        r.RegisterProperty("DatabaseException", "ProviderCode", TypeSymbol.String,
            isReadOnly: true, description: "The provider-specific database error code as text, such as a PostgreSQL SQLSTATE.");

        r.RegisterProperty("DatabaseException", "Query", TypeSymbol.String,
            isReadOnly: true, description: "The SQL query that caused the error.");
    }

    /// <summary>
    /// Registers twelve values that make SocketError behave like an enumeration.
    /// </summary>
    private static void RegisterSocketErrorMembers(BuiltInTypeRegistry r)
    {
        // Each entry is static and read-only, and its type is SocketError itself. Scripts
        // therefore read the values as SocketError.Timeout and similar names, and compare them
        // against a SocketError they receive.
        r.RegisterProperty("SocketError", "ConnectionFailed", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "Could not establish a connection.");
        r.RegisterProperty("SocketError", "ConnectionRefused", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "The remote host actively refused the connection.");
        r.RegisterProperty("SocketError", "ConnectionReset", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "The connection was reset by the remote host.");
        r.RegisterProperty("SocketError", "Timeout", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "The operation timed out.");
        r.RegisterProperty("SocketError", "DNSResolutionFailed", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "DNS resolution failed for the specified host.");
        r.RegisterProperty("SocketError", "SSLError", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "A TLS/SSL error occurred during the handshake.");
        r.RegisterProperty("SocketError", "AddressInUse", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "The address is already in use.");
        r.RegisterProperty("SocketError", "NotConnected", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "The socket is not connected.");
        r.RegisterProperty("SocketError", "AlreadyConnected", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "The socket is already connected.");
        r.RegisterProperty("SocketError", "SocketClosed", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "The socket has been closed.");
        r.RegisterProperty("SocketError", "InvalidAddress", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "The address is invalid.");
        r.RegisterProperty("SocketError", "WebSocketError", TypeSymbol.SocketError, isStatic: true, isReadOnly: true,
            description: "A WebSocket protocol error occurred.");
    }
}

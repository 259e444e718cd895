/*
 * Defines the PostgreSQLDatabase script class, whose constructors store a connection string with a
 * shared provider in a DatabaseConnectionState. The provider later opens
 * PostgreSQLDatabaseConnection objects from that string. The one-argument constructor takes a raw
 * string, and the five-argument one builds the string from its parts. Describe supplies a label
 * for error messages, and DatabaseConnectionMethods.Register adds the shared Database members.
 */
namespace Telsaren.StdLib;

internal sealed class PostgreSQLDatabaseProvider : IDatabaseProvider
{
    public string Name => "PostgreSQL";

    public IDatabaseConnection CreateConnection(string path) => new PostgreSQLDatabaseConnection(path);
}

/// <summary>
/// Script-facing PostgreSQLDatabase class: a connection string, or host, port, database, user
/// and password, over the shared Database members.
/// </summary>
internal static class PostgreSQLDatabaseMethods
{
    private const string ClassName = "PostgreSQLDatabase";
    private static readonly IDatabaseProvider Provider = new PostgreSQLDatabaseProvider();

    public static void Register(VM.VM vm) => Register(new VM.VmNativeRegistry(vm));

    internal static void Register(VM.IExecutionNativeRegistry vm)
    {
        // Script arguments are read from a[1] onward, so arity 1 means one value, the connection
        // string.
        vm.RegisterNativeMethod(ClassName, "Constructor", 1, (e, a) =>
        {
            var connectionString = DatabaseValues.GetString(a[1], "ConnectionString");
            return DatabaseValues.Wrap(e, a, new DatabaseConnectionState(Provider, connectionString, Describe(connectionString)));
        });
        vm.RegisterNativeMethod(ClassName, "Constructor", 5, (e, a) =>
        {
            // The builder escapes each part, so a password cannot add connection keywords.
            var connectionString = new Npgsql.NpgsqlConnectionStringBuilder
            {
                Host = DatabaseValues.GetString(a[1], "Host"),
                Port = checked((int)DatabaseValues.GetInteger(a[2], "Port")),
                Database = DatabaseValues.GetString(a[3], "DatabaseName"),
                Username = DatabaseValues.GetString(a[4], "UserName"),
                Password = DatabaseValues.GetString(a[5], "Password")
            }.ConnectionString;
            return DatabaseValues.Wrap(e, a, new DatabaseConnectionState(Provider, connectionString, Describe(connectionString)));
        });
        DatabaseConnectionMethods.Register(vm, ClassName);
    }

    /// <summary>host:port/database, without credentials, for error messages.</summary>
    private static string Describe(string connectionString)
    {
        try
        {
            var builder = new Npgsql.NpgsqlConnectionStringBuilder(connectionString);
            // For "Host=db1;Port=5432;Database=app" this yields "db1:5432/app", and an empty host
            // shows as localhost.
            return $"{(string.IsNullOrWhiteSpace(builder.Host) ? "localhost" : builder.Host)}:{builder.Port}/{builder.Database}";
        }
        catch (ArgumentException)
        {
            // A string the builder cannot parse still gets a generic label rather than an
            // exception from Describe.
            return "PostgreSQL connection";
        }
    }
}

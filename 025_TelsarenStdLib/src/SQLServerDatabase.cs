/*
 * Registers the SQLServerDatabase class with the VM. Its two native constructors turn either a
 * full connection string or separate host, port, database, user and password arguments into a
 * DatabaseConnectionState wrapped onto the script object. DatabaseConnectionMethods.Register then
 * adds the shared connection methods under the same class name. Each state gets the one static
 * provider, the connection string, and a credential-free description.
 */
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class SQLServerDatabaseMethods
{
    private const string ClassName = "SQLServerDatabase";
    /// <summary>
    /// One provider instance is shared by every state created here; its CreateConnection just
    /// builds a SQLServerDatabaseConnection from the stored string.
    /// </summary>
    private static readonly IDatabaseProvider Provider = new SQLServerDatabaseProvider();

    public static void Register(VM.VM vm)
    {
        Register(new VM.VmNativeRegistry(vm));
    }

    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod(ClassName, "Constructor", 1, (e, a) =>
        {
            var connectionString = DatabaseValues.GetString(a[1], "ConnectionString");
            return DatabaseValues.Wrap(e, a, new DatabaseConnectionState(
                Provider,
                connectionString,
                DescribeConnection(connectionString)));
        });
        vm.RegisterNativeMethod(ClassName, "Constructor", 5, (e, a) =>
        {
            // Script arguments are read from a[1] onward, and the builder assembles the string, so
            // values are not concatenated by hand.
            var connectionString = BuildConnectionString(
                DatabaseValues.GetString(a[1], "Host"),
                DatabaseValues.GetInteger(a[2], "Port"),
                DatabaseValues.GetString(a[3], "DatabaseName"),
                DatabaseValues.GetString(a[4], "UserName"),
                DatabaseValues.GetString(a[5], "Password"));
            return DatabaseValues.Wrap(e, a, new DatabaseConnectionState(
                    Provider,
                    connectionString,
                    DescribeConnection(connectionString)));
        });
        DatabaseConnectionMethods.Register(vm, ClassName);
    }

    private static string BuildConnectionString(
        string host, long port, string databaseName, string userName, string password)
    {
        // Port 0 or 70000, for example, raises a general runtime error with no source location
        // before any string is built.
        if (port is < 1 or > 65535)
            throw new Telsaren.VM.RuntimeError(
                "Port must be between 1 and 65535.",
                Telsaren.Compiler.SourceLocation.None,
                Telsaren.VM.ErrorCategory.General);

        // SQL Server takes the port after a comma in the data source, so host server1 with port
        // 1433 becomes server1,1433.
        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
        {
            DataSource = $"{host},{port}",
            InitialCatalog = databaseName,
            UserID = userName,
            Password = password
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// Describes the target without copying credentials into the description.
    /// </summary>
    private static string DescribeConnection(string connectionString)
    {
        try
        {
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            // For Data Source=server1,1433 and Initial Catalog=Sales this yields
            // server1,1433/Sales; a missing data source reads as localhost and a missing catalog
            // adds nothing.
            var endpoint = string.IsNullOrWhiteSpace(builder.DataSource) ? "localhost" : builder.DataSource;
            var database = string.IsNullOrWhiteSpace(builder.InitialCatalog)
                ? ""
                : "/" + builder.InitialCatalog;
            return endpoint + database;
        }
        catch
        {
            // An unparsable string still gets a label, so construction does not fail here.
            return "SQL Server connection";
        }
    }
}

internal sealed class SQLServerDatabaseProvider : IDatabaseProvider
{
    public string Name => "SQL Server";

    public IDatabaseConnection CreateConnection(string path) => new SQLServerDatabaseConnection(path);
}

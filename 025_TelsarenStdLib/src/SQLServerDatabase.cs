using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class SQLServerDatabaseMethods
{
    private const string ClassName = "SQLServerDatabase";
    private static readonly IDatabaseProvider Provider = new SQLServerDatabaseProvider();

    public static void Register(VM.VM vm)
    {
        Register(new VM.VmNativeRegistry(vm));
    }

    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod(ClassName, "Constructor", 1, (_, a) =>
        {
            var connectionString = DatabaseValues.GetString(a[0], "ConnectionString");
            return DatabaseValues.Wrap(new DatabaseConnectionState(
                Provider,
                connectionString,
                DescribeConnection(connectionString)));
        });
        // Connections built from separate parts are limited to one parallel query; the raw
        // connection-string form sets no limit.
        vm.RegisterNativeMethod(ClassName, "Constructor", 5, (_, a) =>
        {
            var connectionString = BuildConnectionString(
                DatabaseValues.GetString(a[0], "Host"),
                DatabaseValues.GetInteger(a[1], "Port"),
                DatabaseValues.GetString(a[2], "DatabaseName"),
                DatabaseValues.GetString(a[3], "UserName"),
                DatabaseValues.GetString(a[4], "Password"));
            return DatabaseValues.Wrap(new DatabaseConnectionState(
                    Provider,
                    connectionString,
                    DescribeConnection(connectionString)),
                maximumParallelQueries: 1);
        });
        DatabaseConnectionMethods.Register(vm, ClassName);
    }

    private static string BuildConnectionString(
        string host, long port, string databaseName, string userName, string password)
    {
        // The range is checked here because the builder accepts any text after the comma in the
        // data source.
        if (port is < 1 or > 65535)
            throw new Telsaren.VM.RuntimeError(
                "Port must be between 1 and 65535.",
                Telsaren.Compiler.SourceLocation.None,
                Telsaren.VM.ErrorCategory.ChildRuntime);

        // The builder escapes each value, so special characters in a name or password cannot add
        // extra connection keywords.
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
            var endpoint = string.IsNullOrWhiteSpace(builder.DataSource) ? "localhost" : builder.DataSource;
            var database = string.IsNullOrWhiteSpace(builder.InitialCatalog)
                ? ""
                : "/" + builder.InitialCatalog;
            return endpoint + database;
        }
        catch
        {
            // A connection string the builder cannot parse still gets a description; the parse
            // error is not raised here.
            return "SQL Server connection";
        }
    }
}

internal sealed class SQLServerDatabaseProvider : IDatabaseProvider
{
    public string Name => "SQL Server";

    public IDatabaseConnection CreateConnection(string path) => new SQLServerDatabaseConnection(path);
}

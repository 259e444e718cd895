namespace Telsaren.StdLib;

/// <summary>
/// Generic ODBC escape hatch. Unlike the canonical database wrappers, raw ODBC
/// connection strings do not have one enforceable engine family.
/// </summary>
internal sealed class ODBCDatabaseProvider : IDatabaseProvider
{
    public string Name => "ODBC";

    /// <summary>
    /// The path argument is passed through unchanged as the ODBC connection string.
    /// </summary>
    public IDatabaseConnection CreateConnection(string path) => new ODBCDatabaseConnection(path);
}

/// <summary>Script-facing ODBCDatabase class over the shared Database members.</summary>
internal static class ODBCDatabaseMethods
{
    private const string ClassName = "ODBCDatabase";
    private static readonly IDatabaseProvider Provider = new ODBCDatabaseProvider();

    public static void Register(VM.VM vm) => Register(new VM.VmNativeRegistry(vm));

    internal static void Register(VM.IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod(ClassName, "Constructor", 1, (e, a) =>
        {
            var connectionString = DatabaseValues.GetString(a[1], "ConnectionString");
            return DatabaseValues.Wrap(e, a, new DatabaseConnectionState(Provider, connectionString,
                ODBCConnectionStringDescription.Describe(connectionString)));
        });
        DatabaseConnectionMethods.Register(vm, ClassName);
    }
}

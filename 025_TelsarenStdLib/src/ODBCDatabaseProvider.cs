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

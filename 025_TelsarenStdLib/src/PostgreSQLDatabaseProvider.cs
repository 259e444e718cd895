namespace Telsaren.StdLib;

internal sealed class PostgreSQLDatabaseProvider : IDatabaseProvider
{
    public string Name => "PostgreSQL";

    /// <summary>
    /// The path is passed unchanged as the connection string.
    /// </summary>
    public IDatabaseConnection CreateConnection(string path) => new PostgreSQLDatabaseConnection(path);
}

/*
 * Pairs a fixed database path with a connection that may be absent or assigned later.
 */
using Telsaren.VM;
using Microsoft.Data.Sqlite;
using System.Runtime.CompilerServices;

namespace Telsaren.StdLib;

internal sealed class SQLiteDatabaseState
{
    public readonly string Path;
    public IDatabaseConnection? Connection;

    public SQLiteDatabaseState(string path) { Path = path; }
    /// <summary>
    /// A null connection counts as not connected.
    /// </summary>
    public bool IsConnected => Connection?.IsConnected ?? false;
}

using Telsaren.VM;
using Telsaren.VM.Hosting;

namespace Telsaren.StdLib;

// SQLite mapped onto the Mobile bundle: relative paths resolve under Documents,
// and no database file may live inside the read-only Resources bundle (a
// read-only resource must never create a sibling file). Paths named in
// database.sql must be fully qualified and outside Resources, or memory.
internal sealed class MobileSQLiteDatabasePolicy
{
    private readonly MobileStoragePaths _paths;

    public MobileSQLiteDatabasePolicy(MobileStoragePaths paths)
    {
        _paths = paths;
    }

    public string Resolve(string path)
    {
        if (path == ":memory:")
            return path;
        // Relative paths resolve against Documents, so a bare name like "app.db" becomes a file
        // under Documents.
        var full = Path.GetFullPath(path, Path.GetFullPath(_paths.Documents));
        if (!AllowsFile(full))
            throw DatabaseRuntimeErrors.Make(
                $"The Mobile bundle is read-only: '{full}'", full);
        return full;
    }

    public bool AllowsSqlPath(string? path)
    {
        if (path is null)
            return false;
        // An empty path or ":memory:" names no file on disk, so it is accepted without a location
        // check.
        if (path is "" or ":memory:")
            return true;
        // Relative paths are refused here instead of being resolved under Documents.
        return Path.IsPathFullyQualified(path) && AllowsFile(Path.GetFullPath(path));
    }

    private bool AllowsFile(string path)
    {
        // The Resources root itself and anything below it are refused, compared
        // case-insensitively; trimming the trailing separator keeps "Resources/" and "Resources"
        // equal.
        var resources = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_paths.Resources));
        return !string.Equals(path, resources, StringComparison.OrdinalIgnoreCase) &&
               !path.StartsWith(resources + Path.DirectorySeparatorChar,
                   StringComparison.OrdinalIgnoreCase);
    }
}

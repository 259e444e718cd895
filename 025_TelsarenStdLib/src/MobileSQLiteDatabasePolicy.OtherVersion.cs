/*
 * Maps SQLite database paths onto mobile storage. Resolve anchors relative paths under the
 * Documents directory and rejects any result that lies inside Resources. AllowsSqlPath refuses
 * null, accepts an empty or in-memory name, and otherwise accepts only a fully qualified path
 * outside Resources.
 */
namespace Telsaren.StdLib;

internal sealed class MobileSQLiteDatabasePolicy
{
    private readonly VM.Hosting.MobileStoragePaths _paths;

    public MobileSQLiteDatabasePolicy(VM.Hosting.MobileStoragePaths paths)
    {
        _paths = paths;
    }

    public string Resolve(string path)
    {
        if (path == ":memory:")
            return path;
        var documents = Path.GetFullPath(_paths.Documents);
        // A relative path is resolved against Documents, e.g. Documents "/app/Documents" and
        // "db/app.sqlite" give "/app/Documents/db/app.sqlite". A fully qualified path ignores the
        // base.
        var fullPath = Path.GetFullPath(path, documents);
        if (!AllowsFile(fullPath))
            throw DatabaseRuntimeErrors.Make($"The Mobile bundle is read-only: '{fullPath}'", fullPath);
        return fullPath;
    }

    public bool AllowsSqlPath(string path)
    {
        if (path is null)
            return false;
        if (path is "" or ":memory:")
            return true;
        return Path.IsPathFullyQualified(path) && AllowsFile(Path.GetFullPath(path));
    }

    private bool AllowsFile(string path)
    {
        var resources = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_paths.Resources));
        // Compares the path against Resources itself or Resources plus a separator, so
        // "/app/ResourcesExtra/x" is not mistaken for a file under "/app/Resources". Both checks
        // ignore case.
        return !string.Equals(path, resources, StringComparison.OrdinalIgnoreCase) &&
               !path.StartsWith(resources + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}

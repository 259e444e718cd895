/*
 * Builds forward-slash staged paths under Plugins/{id}/{version}. It maps a staged path to an
 * absolute path under a root, or null when contract validation rejects it.
 */
using System;
using System.IO;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Loader;

public static class PluginStagedPaths
{
    public const string RootDirectoryName = "Plugins";
    public const string ManifestFileName = "app.runtime.json";

    public static string PackageDirectory(string packageId, string version) => $"{RootDirectoryName}/{packageId}/{version}";

    public static string Asset(string packageId, string version, string packageRelativePath) => PackageDirectory(packageId, version) + "/" + packageRelativePath;

    public static string? ResolveAbsolute(string root, string stagedPath)
    {
        if (!ContractPaths.IsValid(stagedPath))
        {
            return null;
        }

        string rootFull = Path.GetFullPath(root);
        string resolved = Path.GetFullPath(Path.Combine(rootFull, stagedPath));
        // Adding the separator stops a sibling such as "rootX" from matching "root", and the root
        // itself fails too. Only paths strictly below the root resolve; "../x" escapes and yields
        // null.
        return resolved.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? resolved : null;
    }
}

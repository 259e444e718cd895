/*
 * Looks for a host project file by walking up from the application's base directory.
 */
namespace Telsaren.Studio.Services;

internal static class HostProjectLocator
{
    internal static string? FindDesktopHostProjectPath() => FindHostProjectPath("Telsaren.Host.Desktop");

    internal static string? FindWebHostProjectPath() => FindHostProjectPath("Telsaren.Host.Web");

    internal static string? FindHostProjectPath(string projectName)
    {
        var baseDir = AppContext.BaseDirectory;
        // At most ten levels are checked, first dir/name/name.csproj and then
        // dir/src/name/name.csproj. The walk stops at the root, and null means nothing was found.
        for (var i = 0; i < 10; i++)
        {
            var candidate = Path.Combine(baseDir, projectName, $"{projectName}.csproj");
            if (File.Exists(candidate)) return candidate;
            candidate = Path.Combine(baseDir, "src", projectName, $"{projectName}.csproj");
            if (File.Exists(candidate)) return candidate;
            var parent = Directory.GetParent(baseDir);
            if (parent is null) break;
            baseDir = parent.FullName;
        }
        return null;
    }
}

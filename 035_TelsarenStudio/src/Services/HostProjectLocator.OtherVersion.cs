namespace Telsaren.Studio.Services;

using System;
using System.IO;

/// <summary>
/// Locates host runner projects.
/// </summary>
internal static class HostProjectLocator
{
    internal static string? FindDesktopHostProjectPath()
        => FindHostProjectPath("Telsaren.Host.Desktop");

    internal static string? FindWebHostProjectPath()
        => FindHostProjectPath("Telsaren.Host.Web");

    /// <summary>
    /// Walks upward from the application base directory, up to ten levels,
    /// looking for the named host project's <c>.csproj</c> either directly
    /// beneath each directory or under its <c>src/</c> folder.
    /// </summary>
    internal static string? FindHostProjectPath(string projectName)
    {
        string? dir = AppContext.BaseDirectory;
        // Each level checks the project folder and then a src folder. The walk stops after ten
        // levels or at the filesystem root.
        for (int i = 0; i < 10 && dir != null; i++)
        {
            string candidate = Path.Combine(dir, projectName, projectName + ".csproj");
            if (File.Exists(candidate)) return candidate;

            candidate = Path.Combine(dir, "src", projectName, projectName + ".csproj");
            if (File.Exists(candidate)) return candidate;

            DirectoryInfo? parent = Directory.GetParent(dir);
            dir = parent?.FullName;
        }

        return null;
    }
}

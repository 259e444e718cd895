/*
 * Moves a project's themes between the in-memory project and either a zip archive or a package
 * folder, one serialised file per theme. The writers serialise each entry of project.Themes with
 * ThemeCompiler. The readers pick out the owned theme files, deserialise them in ordinal path
 * order and append them to project.Themes. They then run ValidateProject, so invalid themes, or
 * desktop assignments that name missing themes, fail only after the themes are added.
 * PreflightPackage rejects a file sitting where a package's themes folder would go.
 */
using System.IO.Compression;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.IO;

/// <summary>
/// A project's application themes on disk: one JSON file per theme, "Themes/&lt;theme id&gt;.json"
/// below the project, in an archive or a package folder.
/// </summary>
internal static class AppThemeStorage
{
    private const string ThemesFolder = "Themes";
    private const string Extension = ".json";

    /// <summary>
    /// The theme id is used as the file name unchanged, so "Dark" gives "Dark.json". The readers
    /// take each theme from the file's content, not from this name.
    /// </summary>
    internal static string FileName(AppThemeDefinition theme) => theme.Id + Extension;

    /// <summary>True for "Themes/&lt;name&gt;.json", a path relative to the project folder.</summary>
    internal static bool IsOwnedPath(string relativePath)
    {
        // Backslashes are turned into slashes first, so Windows-style paths match. Requiring
        // exactly two segments rejects nested files such as "Themes/old/a.json", and the length
        // check rejects a bare "Themes/.json".
        var segments = relativePath.Replace('\\', '/').Split('/');
        return segments.Length == 2
            && segments[0].Equals(ThemesFolder, StringComparison.OrdinalIgnoreCase)
            && segments[1].EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
            && segments[1].Length > Extension.Length;
    }

    /// <summary>Checks the project's themes and the desktop assignments that name them.</summary>
    internal static void ValidateProject(TelsarenProject project) =>
        ThemeCompiler.ValidateStorage(project.Themes, project.Metadata.DesktopAppearance);

    /// <summary>The themes folder of a package must be a folder when it exists.</summary>
    internal static void PreflightPackage(string themesDirectory)
    {
        // Only a file at this path blocks the save; a missing folder is fine, because WritePackage
        // creates it when needed.
        if (File.Exists(themesDirectory))
            throw new IOException($"Cannot save the themes: '{themesDirectory}' is a file, not a folder.");
    }

    internal static void WriteArchive(ZipArchive zip, string projectDirectory, TelsarenProject project)
    {
        foreach (var theme in project.Themes)
        {
            var entry = zip.CreateEntry($"{projectDirectory}/{ThemesFolder}/{FileName(theme)}");
            using var stream = entry.Open();
            stream.Write(ThemeCompiler.Serialize(theme));
        }
    }

    /// <summary>Writes every theme and removes theme files no theme owns any more.</summary>
    internal static void WritePackage(string themesDirectory, TelsarenProject project)
    {
        // Names are compared ignoring case, so a file on disk named "dark.json" counts as written
        // for a theme "Dark" and is kept.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no themes the folder is not created, but an existing folder is still cleaned below.
        if (project.Themes.Count > 0) Directory.CreateDirectory(themesDirectory);
        foreach (var theme in project.Themes)
        {
            var path = Path.Combine(themesDirectory, FileName(theme));
            File.WriteAllBytes(path, ThemeCompiler.Serialize(theme));
            written.Add(Path.GetFileName(path));
        }
        if (!Directory.Exists(themesDirectory)) return;
        // Any other .json file is deleted, so removing the last theme clears the theme files but
        // leaves the folder in place.
        foreach (var stale in Directory.GetFiles(themesDirectory, "*" + Extension)
                     .Where(path => !written.Contains(Path.GetFileName(path))))
        {
            File.Delete(stale);
        }
    }

    internal static void ReadArchive(ZipArchive zip, string projectPath, TelsarenProject project)
    {
        // The prefix match is ordinal, so entries under "themes/" in another letter case are
        // skipped even though IsOwnedPath ignores case.
        var prefix = projectPath + "/" + ThemesFolder + "/";
        foreach (var entry in zip.Entries
                     .Where(entry => entry.FullName.StartsWith(prefix, StringComparison.Ordinal)
                         && IsOwnedPath(entry.FullName[(projectPath.Length + 1)..]))
                     .OrderBy(entry => entry.FullName, StringComparer.Ordinal))
        {
            using var stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            project.Themes.Add(ThemeCompiler.Deserialize(buffer.ToArray()));
        }
        ValidateProject(project);
    }

    internal static void ReadPackage(string themesDirectory, TelsarenProject project)
    {
        // Without a themes folder the project is not validated here.
        if (!Directory.Exists(themesDirectory)) return;
        foreach (var path in Directory.GetFiles(themesDirectory, "*" + Extension).OrderBy(path => path, StringComparer.Ordinal))
            project.Themes.Add(ThemeCompiler.Deserialize(File.ReadAllBytes(path)));
        ValidateProject(project);
    }
}

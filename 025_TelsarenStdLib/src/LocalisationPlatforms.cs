/*
 * Works out which platform the program is running on, gives each platform a display name, and maps
 * each platform to the folder that holds its localisation string tables. Table paths are built by
 * DirectoryFor and ForTable, and TryParseTable reverses them. It accepts only paths whose folder
 * is exactly the shared folder or one of the override folders listed in Overrides.
 */
namespace Telsaren.StdLib;

public static class LocalisationPlatforms
{
    public static LocalisationPlatform Current
    {
        get
        {
            // The checks run in order, and any operating system other than these three falls
            // through to Any.
            if (OperatingSystem.IsWindows()) return LocalisationPlatform.Windows;
            if (OperatingSystem.IsMacOS()) return LocalisationPlatform.MacOS;
            if (OperatingSystem.IsLinux()) return LocalisationPlatform.Linux;

            return LocalisationPlatform.Any;
        }
    }

    /// <summary>
    /// Any and MacOS get custom names; every other platform shows its enum name, so Windows shows
    /// as "Windows".
    /// </summary>
    public static string Name(this LocalisationPlatform platform) => platform switch
    {
        LocalisationPlatform.Any => "Any platform",
        LocalisationPlatform.MacOS => "macOS",
        _ => platform.ToString(),
    };

    /// <summary>
    /// These are the platforms that can have their own override folder. DirectoryFor and
    /// TryParseTable use this list, and so does the provider's directory loader.
    /// </summary>
    public static IReadOnlyList<LocalisationPlatform> Overrides { get; } =
        Array.AsReadOnly(new[]
        {
            LocalisationPlatform.Windows,
            LocalisationPlatform.MacOS,
            LocalisationPlatform.Linux,
        });
}

public static class LocalisationResourcePath
{
    public const string SharedDirectory = "Resources/Strings";
    public const string OverridesDirectory = "Resources/LocalisationOverrides";

    /// <summary>
    /// Override folders use the lower-case platform name, so Windows maps to
    /// "Resources/LocalisationOverrides/windows" and Any maps to "Resources/Strings".
    /// </summary>
    public static string DirectoryFor(LocalisationPlatform platform) => platform == LocalisationPlatform.Any
        ? SharedDirectory
        : $"{OverridesDirectory}/{platform.ToString().ToLowerInvariant()}";

    public static string ForTable(string locale, LocalisationPlatform platform) =>
        $"{DirectoryFor(platform)}/{locale}.json";

    public static bool TryParseTable(
        string relativePath,
        out string locale,
        out LocalisationPlatform platform)
    {
        locale = "";
        platform = LocalisationPlatform.Any;

        // Backslashes are turned into slashes so that Windows-style paths compare equal to the
        // forward-slash folder constants.
        var normalised = relativePath.Replace('\\', '/');
        if (!normalised.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return false;

        var slash = normalised.LastIndexOf('/');
        if (slash < 0) return false;

        // The whole folder must match exactly (ignoring case), so a file in a subfolder of the
        // shared or override folder is rejected. For example,
        // "Resources\LocalisationOverrides\linux\de-DE.json" gives the folder
        // "Resources/LocalisationOverrides/linux", which yields platform Linux and locale "de-DE".
        var directory = normalised[..slash];
        if (!directory.Equals(SharedDirectory, StringComparison.OrdinalIgnoreCase))
        {
            var matched = LocalisationPlatforms.Overrides.FirstOrDefault(candidate =>
                directory.Equals(DirectoryFor(candidate), StringComparison.OrdinalIgnoreCase));
            if (matched == LocalisationPlatform.Any) return false;

            platform = matched;
        }

        // The manifest file localisation.json sits in the shared folder, so its name is rejected
        // here to keep it from being read as a locale table.
        locale = Path.GetFileNameWithoutExtension(normalised);
        return !string.IsNullOrWhiteSpace(locale) &&
               !locale.Equals("localisation", StringComparison.OrdinalIgnoreCase);
    }
}

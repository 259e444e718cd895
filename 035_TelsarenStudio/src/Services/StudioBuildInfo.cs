#nullable enable

using System.Linq;
using System.Reflection;

namespace Telsaren.Studio.Services;

internal static class StudioBuildInfo
{
    public static bool IsDevelopmentBuild =>
#if DEBUG
        true;
#else
        false;
#endif

    private static DateOnly ParseReleaseDate()
    {
        return DateOnly.TryParse(typeof(StudioBuildInfo).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attr =>
                    string.Equals(attr.Key, "TelsarenStudioReleaseDate", StringComparison.OrdinalIgnoreCase))?.Value,
            out var releaseDate)
            ? releaseDate
            : DateOnly.FromDateTime(DateTime.UtcNow);
    }

    public static string Version { get; } =
        typeof(StudioBuildInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static DateOnly ReleaseDate { get; } = ParseReleaseDate();

    public static string VersionLabel { get; } = IsDevelopmentBuild
        ? $"{Version} (DEBUG BUILD)"
        : Version;

    public static string StudioVersionText { get; } = $"Telsaren Studio {VersionLabel}";
    public static string AboutVersionText { get; } = $"Version {VersionLabel}";
    public static string AboutReleaseDateText { get; } = $"Release date {ReleaseDate:yyyy-MM-dd}";
}

/*
 * Records the theme id to use on each desktop platform, plus a default id and an appearance
 * setting. ResolveThemeId picks the current platform's slot and falls back to the default id when
 * that slot is empty. Without clears every slot that holds a given id and leaves the other slots
 * alone.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace Telsaren.AppThemes;

public sealed record DesktopThemeAssignments
{
    public string DefaultThemeId { get; init; } = "";
    public string MacOSThemeId { get; init; } = "";
    public string WindowsThemeId { get; init; } = "";
    public string LinuxThemeId { get; init; } = "";

    public AppThemeAppearance Appearance { get; init; } = AppThemeAppearance.System;
    /// <summary>
    /// Uses record value equality, so this is true only when all four ids are empty and Appearance
    /// is System.
    /// </summary>
    public bool IsEmpty() => this == new DesktopThemeAssignments();

    public string ResolveThemeId(AppThemePlatform platform)
    {
        var id = platform switch
        {
            AppThemePlatform.MacOS => MacOSThemeId,
            AppThemePlatform.Windows => WindowsThemeId,
            AppThemePlatform.Linux => LinuxThemeId,
            _ => throw new ArgumentOutOfRangeException(nameof(platform))
        };
        // A null or empty platform id falls back to DefaultThemeId. For example, Windows with
        // WindowsThemeId "" returns the default, which may itself be empty.
        return string.IsNullOrEmpty(id) ? DefaultThemeId : id;
    }

    /// <summary>
    /// Compares each slot separately, so an id assigned to several slots is cleared from all of
    /// them, while Appearance and the other ids stay as they are.
    /// </summary>
    public DesktopThemeAssignments Without(string id) => this with
    {
        DefaultThemeId = DefaultThemeId == id ? "" : DefaultThemeId,
        MacOSThemeId = MacOSThemeId == id ? "" : MacOSThemeId,
        WindowsThemeId = WindowsThemeId == id ? "" : WindowsThemeId,
        LinuxThemeId = LinuxThemeId == id ? "" : LinuxThemeId
    };

    /// <summary>
    /// Any operating system other than macOS or Windows counts as Linux.
    /// </summary>
    public static AppThemePlatform CurrentPlatform =>
        OperatingSystem.IsMacOS() ? AppThemePlatform.MacOS :
        OperatingSystem.IsWindows() ? AppThemePlatform.Windows : AppThemePlatform.Linux;
}

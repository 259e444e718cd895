using System;
using System.IO;

namespace Telsaren.Studio.Services;

/// <summary>
/// Where the Studio keeps its own files: the per-user application data folder, or the folder a
/// caller set in <see cref="AppDataOverride"/> (tests and isolated runs).
/// </summary>
internal static class StudioPaths
{
    /// <summary>Null unless a caller redirects the Studio's data to another folder.</summary>
    public static string? AppDataOverride { get; set; }

    public static string AppDataDirectory => AppDataOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Telsaren Studio");

    public static string PreferencesPath => Path.Combine(AppDataDirectory, "preferences.json");

    public static string IdeScriptsDirectory => Path.Combine(AppDataDirectory, "IdeScripts");

    public static string MobileHostDirectory => Path.Combine(AppDataDirectory, "MobileHost");

    public static string MobilePreviewDirectory => Path.Combine(AppDataDirectory, "MobilePreview");
}

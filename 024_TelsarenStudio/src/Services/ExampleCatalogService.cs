using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>Where the Studio copies an included example before opening it.</summary>
internal static class ExampleCatalogService
{
    /// <summary>The default folder for copied examples: Telsaren/Examples in the user's documents.</summary>
    public static string GetDefaultUserExamplesDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Telsaren", "Examples");

    /// <summary>The folder the preferences name, with environment variables expanded; blank means the default.</summary>
    public static string ResolveExamplesCopyDirectory(Preferences preferences) =>
        string.IsNullOrWhiteSpace(preferences.ExamplesCopyDirectory)
            ? GetDefaultUserExamplesDirectory()
            : Environment.ExpandEnvironmentVariables(preferences.ExamplesCopyDirectory.Trim());
}

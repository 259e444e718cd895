namespace Telsaren.Studio.Models;

/// <summary>
/// A Studio appearance the settings window offers; Id is the value stored in Preferences.Theme.
/// </summary>
public sealed record AppTheme(string Id, string Name);

public static class AppearanceThemes
{
    public const string DefaultTheme = "Light";

    public static IReadOnlyList<AppTheme> All { get; } =
    [
        new("Light", "Light"),
        new("Dark", "Dark"),
        new("System", "System"),
    ];
}

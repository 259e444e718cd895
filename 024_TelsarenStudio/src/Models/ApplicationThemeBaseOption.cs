using Telsaren.AppThemes;

namespace Telsaren.Studio.Models;

/// <summary>
/// A built-in design system a custom application theme can start from, as the theme pickers
/// list it.
/// </summary>
public sealed record ApplicationThemeBaseOption(string Id, string Name)
{
    /// <summary>
    /// One choice per design system, named like the built-in theme of that system.
    /// </summary>
    public static IReadOnlyList<ApplicationThemeBaseOption> Choices { get; } =
        ThemeCatalog.BaseDesignSystems
            .Select(id => new ApplicationThemeBaseOption(id, BuiltInAppThemes.Find(id)?.Name ?? "Fluent"))
            .ToArray();

    public override string ToString() => Name;
}

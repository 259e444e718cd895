namespace Telsaren.Studio.Models;

/// <summary>
/// The choices of the New Theme dialog: the theme's name and the id of its base design system.
/// </summary>
public sealed record ApplicationThemeCreationOptions(string Name, string BaseDesignSystem)
{
    /// <summary>
    /// Returns the message to show for <paramref name="name"/>, or null when it can be used: it
    /// must not be blank and must differ (ignoring case and outer spaces) from every existing name.
    /// </summary>
    public static string? ValidateName(string? name, IEnumerable<string> existingNames)
    {
        var trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0)
            return "Enter a name for the theme.";
        return existingNames.Any(existing => string.Equals(existing.Trim(), trimmed, StringComparison.OrdinalIgnoreCase))
            ? $"A theme named '{trimmed}' already exists."
            : null;
    }
}

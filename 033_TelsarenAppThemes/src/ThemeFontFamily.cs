namespace Telsaren.AppThemes;

/// <summary>
/// A font value: one family or a comma-separated fallback list. A font reference is an absolute
/// font source followed by #Family.
/// </summary>
public static class ThemeFontFamily
{
    public static bool TryParse(string? value, out string[] families)
    {
        families = [];
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var entries = value.Split(',').Select(entry => entry.Trim()).ToArray();
        foreach (var entry in entries)
        {
            if (entry.Length == 0)
                return false;
            var hash = entry.IndexOf('#');
            if (hash >= 0 && (hash == entry.Length - 1 || !Uri.TryCreate(entry[..hash], UriKind.Absolute, out _)))
                return false;
        }
        families = entries;
        return true;
    }
}

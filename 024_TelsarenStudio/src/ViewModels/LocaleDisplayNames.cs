namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Picker-friendly rendering of a BCP-47 locale identifier — the English
/// name of the language, followed by the identifier itself
/// (e.g. "Portuguese (pt-BR)", "French (fr-CA)", "French (fr)").
/// Unknown identifiers are returned as given.
/// </summary>
internal static class LocaleDisplayNames
{
    internal static string Create(string identifier)
    {
        // The identifier must not be null. Surrounding whitespace is dropped before lookup and in
        // the output.
        string trimmed = identifier.Trim();
        if (trimmed.Length == 0)
            return "(no locale)";

        try
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo(trimmed);
            // A specific culture shows its parent's name, so "pt-BR" yields "Portuguese (pt-BR)"
            // rather than "Portuguese (Brazil) (pt-BR)". Neutral cultures, or those whose parent
            // is invariant, use their own name.
            string suffix = culture.IsNeutralCulture || string.IsNullOrEmpty(culture.Parent.Name)
                ? culture.EnglishName
                : culture.Parent.EnglishName;
            return $"{suffix} ({trimmed})";
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            // Unrecognised identifiers come back in their trimmed form, without a language name.
            return trimmed;
        }
        catch (System.ArgumentException)
        {
            return trimmed;
        }
    }
}

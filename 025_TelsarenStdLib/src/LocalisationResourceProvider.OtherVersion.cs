/*
 * Builds localisation string tables from JSON resources and looks up keys in them. Each table is
 * keyed by canonical culture name; the resources are an optional manifest plus one file per locale
 * under Resources/Strings. FromDirectory turns files into path and byte pairs for
 * FromResourceFiles. FromResourceFiles splits the manifest from the locale tables and hands them
 * to FromTables, which canonicalises locales and constructs the provider. Localise walks a
 * fallback chain of locales and fills tokens through LocaleMethods.ApplyTokenValues. No method
 * here changes the tables after construction.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.VM;

namespace Telsaren.StdLib;

// This boundary is synchronous by design: Telsaren calls these functions as regular VM externals,
// not as async Telsaren code. The provider snapshots embedded resources before first use, so any
// blocking while reading resources is bounded and will not depend on enclosing IO coroutines.
public sealed class LocalisationResourceProvider : ILocalisationProvider
{
    public const string DefaultLocaleIdentifier = "en-GB";
    public const string StringsDirectory = "Resources/Strings";
    public const string ManifestFileName = "localisation.json";

    /// <summary>
    /// Outer keys are matched case-insensitively as built by FromTables and Empty, while inner
    /// string keys are matched ordinally and case-sensitively.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _tables;
    private readonly string[] _supportedLocales;

    private LocalisationResourceProvider(
        string defaultLocale,
        Dictionary<string, Dictionary<string, string>> tables,
        IEnumerable<string>? supportedLocales = null)
    {
        // An unrecognised default locale makes CanonicaliseLocale throw InvalidDataException, so
        // construction fails rather than keeping a bad default.
        DefaultLocale      = CanonicaliseLocale(defaultLocale);
        _tables            = tables;
        _supportedLocales  = NormaliseSupportedLocales(supportedLocales);
    }

    public string DefaultLocale { get; }

    public IReadOnlyCollection<string> SupportedLocales => _supportedLocales;

    /// <summary>
    /// Can differ from SupportedLocales, which may name locales that have no table.
    /// </summary>
    public IReadOnlyCollection<string> Locales => _tables.Keys.ToArray();

    /// <summary>
    /// Has no tables, so Localise on it always returns the key itself with tokens applied.
    /// </summary>
    public static LocalisationResourceProvider Empty { get; } = new(DefaultLocaleIdentifier, new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase));

    public static LocalisationResourceProvider FromTables(string defaultLocale, IEnumerable<LocalisationTable> tables, IEnumerable<string>? supportedLocales = null)
    {
        Dictionary<string, Dictionary<string, string>> localisedTables = new(StringComparer.OrdinalIgnoreCase);
        foreach (LocalisationTable table in tables)
        {
            // Locales that canonicalise alike replace earlier tables, so "en-gb" followed by
            // "en-GB" keeps only the second table's entries.
            if (string.IsNullOrWhiteSpace(table.Locale))
                continue;

            string locale = CanonicaliseLocale(table.Locale);
            localisedTables[locale] = new Dictionary<string, string>(table.Entries, StringComparer.Ordinal);
        }

        return new LocalisationResourceProvider(
            string.IsNullOrWhiteSpace(defaultLocale) ? DefaultLocaleIdentifier : defaultLocale,
            localisedTables,
            supportedLocales ?? localisedTables.Keys);
    }

    public static LocalisationResourceProvider FromResourceFiles(IEnumerable<(string Path, byte[] Data)> resources)
    {
        string defaultLocale = DefaultLocaleIdentifier;
        List<LocalisationTable> tables = new();
        List<string>? supportedLocales = null;

        foreach ((string path, byte[] data) in resources)
        {
            // Backslashes are normalised so Windows-style paths pass the prefix check. Only the
            // prefix is tested, so files in subfolders are still read and take their locale from
            // the bare file name.
            string relativePath = path.Replace('\\', '/');
            if (!relativePath.StartsWith($"{StringsDirectory}/", StringComparison.OrdinalIgnoreCase))
                continue;

            string fileName = Path.GetFileName(relativePath);
            // If several manifests appear, the last one's supported list wins, and its default
            // locale replaces the earlier one only when non-blank.
            if (string.Equals(fileName, ManifestFileName, StringComparison.OrdinalIgnoreCase))
            {
                LocalisationManifest manifest = Deserialise(data, relativePath, LocalisationJsonContext.Default.Manifest);
                if (!string.IsNullOrWhiteSpace(manifest.DefaultLocale))
                    defaultLocale = manifest.DefaultLocale!;
                // An empty list from the manifest is not null, so FromTables will not fall back to
                // the table keys and SupportedLocales ends up empty.
                supportedLocales = manifest.SupportedLocales;
                continue;
            }

            if (!string.Equals(Path.GetExtension(fileName), ".json", StringComparison.OrdinalIgnoreCase))
                continue;

            // "fr-FR.json" gives locale "fr-FR"; a file name that is not a known culture makes
            // FromTables throw InvalidDataException.
            string locale = Path.GetFileNameWithoutExtension(fileName);
            Dictionary<string, string> entries = Deserialise(data, relativePath, LocalisationJsonContext.Default.StringTable);
            tables.Add(new LocalisationTable(locale, entries));
        }

        return FromTables(defaultLocale, tables, supportedLocales);
    }

    public static LocalisationResourceProvider FromDirectory(string? rootDirectory)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            return Empty;

        string stringsDirectory = Path.Combine(rootDirectory, "Resources", "Strings");
        if (!Directory.Exists(stringsDirectory))
            return Empty;

        // The paths are rewritten with the StringsDirectory prefix so FromResourceFiles accepts
        // them. Each file is read as the enumeration is consumed.
        IEnumerable<(string Path, byte[] Data)> resources = Directory
            .EnumerateFiles(stringsDirectory, "*.json", SearchOption.TopDirectoryOnly)
            .Select(path => ($"{StringsDirectory}/{Path.GetFileName(path)}", File.ReadAllBytes(path)));
        return FromResourceFiles(resources);
    }

    public string Localise(string key, string? localeIdentifier, IReadOnlyDictionary<string, string>? values)
    {
        // If the UI culture is invariant its name is empty, so the request adds no locales and
        // lookup starts at the default.
        string requestedLocale = string.IsNullOrWhiteSpace(localeIdentifier)
            ? System.Globalization.CultureInfo.CurrentUICulture.Name
            : localeIdentifier;

        foreach (string locale in GetFallbackLocales(requestedLocale))
        {
            // The first table holding the key wins. A locale whose table lacks the key moves on
            // down the chain.
            if (_tables.TryGetValue(locale, out Dictionary<string, string>? table) && table.TryGetValue(key, out string? value))
                return LocaleMethods.ApplyTokenValues(value, values);
        }

        return LocaleMethods.ApplyTokenValues(key, values);
    }

    /// <summary>
    /// With request "fr-CA" and default "en-GB" the order is fr-CA, fr, en-GB, en. Repeats such as
    /// requesting "en-GB" itself only cause redundant lookups.
    /// </summary>
    private IEnumerable<string> GetFallbackLocales(string requestedLocale)
    {
        // Region-specific requests may fall back to a supported language table.
        // Language-only requests never guess a region-specific culture.
        foreach (string locale in GetLocaleAndParent(requestedLocale))
            yield return locale;

        foreach (string locale in GetLocaleAndParent(DefaultLocale))
            yield return locale;
    }

    private static IEnumerable<string> GetLocaleAndParent(string? localeIdentifier)
    {
        string locale;
        try
        {
            locale = CanonicaliseLocale(localeIdentifier);
        }
        catch (InvalidDataException)
        {
            // An unknown requested locale yields nothing here, because the parent of an empty
            // string is also empty, so lookup falls through to the default chain.
            locale = "";
        }
        if (locale.Length > 0)
            yield return locale;

        string parent = GetParentLocale(locale);
        // A neutral culture's parent is the invariant culture, whose name is empty, so "fr" yields
        // only "fr".
        if (parent.Length > 0 && !string.Equals(parent, locale, StringComparison.OrdinalIgnoreCase))
            yield return parent;
    }

    private static string GetParentLocale(string? localeIdentifier)
    {
        if (string.IsNullOrWhiteSpace(localeIdentifier))
            return "";

        try
        {
            return System.Globalization.CultureInfo.GetCultureInfo(localeIdentifier).Parent.Name;
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            // Falls back to the text before the first hyphen, e.g. "xx-YY" gives "xx"; a leading
            // or missing hyphen gives "".
            int hyphen = localeIdentifier.IndexOf('-');
            return hyphen > 0 ? localeIdentifier[..hyphen] : "";
        }
        catch (ArgumentException)
        {
            int hyphen = localeIdentifier.IndexOf('-');
            return hyphen > 0 ? localeIdentifier[..hyphen] : "";
        }
    }

    private static string CanonicaliseLocale(string? localeIdentifier)
    {
        if (string.IsNullOrWhiteSpace(localeIdentifier))
            return "";

        try
        {
            // Name gives the canonical casing, so "EN-gb" becomes "en-GB".
            return System.Globalization.CultureInfo.GetCultureInfo(localeIdentifier).Name;
        }
        catch (System.Globalization.CultureNotFoundException ex)
        {
            throw new InvalidDataException($"Unknown locale identifier '{localeIdentifier}'.", ex);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException($"Unknown locale identifier '{localeIdentifier}'.", ex);
        }
    }

    private static string[] NormaliseSupportedLocales(IEnumerable<string>? localeIdentifiers)
    {
        if (localeIdentifiers is null)
            return [];

        List<string> locales = new();
        foreach (string locale in localeIdentifiers)
        {
            if (string.IsNullOrWhiteSpace(locale))
                continue;
            string normalised = CanonicaliseLocale(locale);
            // Duplicates are dropped case-insensitively, keeping first-seen order; an unknown
            // locale throws instead of being skipped.
            if (normalised.Length > 0 && !locales.Contains(normalised, StringComparer.OrdinalIgnoreCase))
                locales.Add(normalised);
        }

        return locales.ToArray();
    }

    private static T Deserialise<T>(byte[] data, string relativePath, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonTypeInfo)
    {
        // Strips a UTF-8 byte order mark, which the JSON reader would otherwise reject.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            data = data[3..];

        try
        {
            // A document that is literally null deserialises to null and is reported as empty;
            // malformed JSON is rewrapped as InvalidDataException.
            return JsonSerializer.Deserialize(data, jsonTypeInfo) is { } value
                ? value
                : throw new InvalidDataException($"Resource '{relativePath}' is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Resource '{relativePath}' is not valid JSON.", ex);
        }
    }
}

/// <summary>
/// Absent properties keep these initial values, but an explicit null for SupportedLocales becomes
/// null, letting FromTables fall back to the table keys.
/// </summary>
internal sealed class LocalisationManifest
{
    public string? DefaultLocale { get; set; } = "en-GB";
    public List<string> SupportedLocales { get; set; } = new();
}

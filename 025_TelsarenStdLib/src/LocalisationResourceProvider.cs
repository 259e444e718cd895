/*
 * Loads JSON string tables into an in-memory map from locale to platform to key to text, and
 * resolves keys against that map. Loading runs through a chain: FromDirectory reads files through
 * ReadDirectory, FromResourceFiles splits the manifest from the tables, and FromTables builds the
 * map and calls the constructor. Every locale name is canonicalised through CultureInfo, and an
 * unknown one throws InvalidDataException. A lookup walks the requested locale, then its parent,
 * then the default locale and its parent. For each locale it tries the provider's platform
 * override table before the shared table.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Resolves localisation keys against JSON string resources.
/// </summary>
public sealed class LocalisationResourceProvider : ILocalisationProvider
{
    public const string DefaultLocaleIdentifier = "en-GB";
    public const string StringsDirectory = "Resources/Strings";
    public const string ManifestFileName = "localisation.json";

    /// <summary>
    /// The outer map is keyed by canonical locale, ignoring case; the innermost map looks up keys
    /// with exact, case-sensitive comparison.
    /// </summary>
    private readonly Dictionary<string, Dictionary<LocalisationPlatform, Dictionary<string, string>>> _tables;
    private readonly string[] _supportedLocales;
    /// <summary>
    /// Override tables for this platform are consulted first; when it is Any, only shared tables
    /// are used.
    /// </summary>
    private readonly LocalisationPlatform _platform;

    private LocalisationResourceProvider(
        string defaultLocale,
        Dictionary<string, Dictionary<LocalisationPlatform, Dictionary<string, string>>> tables,
        IEnumerable<string> supportedLocales,
        LocalisationPlatform platform)
    {
        DefaultLocale = CanonicaliseLocale(defaultLocale);
        _tables = tables;
        _supportedLocales = NormaliseSupportedLocales(supportedLocales);
        _platform = platform;
    }

    public string DefaultLocale { get; }
    public IReadOnlyCollection<string> SupportedLocales => _supportedLocales;
    /// <summary>
    /// Builds a new array of the locales that have at least one table each time it is read.
    /// </summary>
    public IReadOnlyCollection<string> Locales => _tables.Keys.ToArray();

    public static LocalisationResourceProvider FromTables(
        string defaultLocale,
        IEnumerable<LocalisationTable> tables,
        IEnumerable<string>? supportedLocales = null)
        => FromTables(defaultLocale, tables, supportedLocales, LocalisationPlatforms.Current);

    /// <summary>
    /// Tables with a blank locale are skipped. A later table with the same locale and platform
    /// replaces an earlier one.
    /// </summary>
    public static LocalisationResourceProvider FromTables(
        string defaultLocale,
        IEnumerable<LocalisationTable> tables,
        IEnumerable<string>? supportedLocales,
        LocalisationPlatform platform)
    {
        var table = new Dictionary<string, Dictionary<LocalisationPlatform, Dictionary<string, string>>>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var item in tables)
        {
            if (string.IsNullOrWhiteSpace(item.Locale)) continue;

            var locale = CanonicaliseLocale(item.Locale);
            if (!table.TryGetValue(locale, out var platformTables))
            {
                platformTables = new Dictionary<LocalisationPlatform, Dictionary<string, string>>();
                table.Add(locale, platformTables);
            }

            platformTables[item.Platform] = new(item.Entries, StringComparer.Ordinal);
        }

        // A blank default locale becomes en-GB. When no supported list is given, the loaded table
        // locales are used instead.
        return new(
            string.IsNullOrWhiteSpace(defaultLocale) ? DefaultLocaleIdentifier : defaultLocale,
            table,
            supportedLocales ?? table.Keys,
            platform);
    }

    /// <summary>Loads the manifest and every string table found among the resource files.</summary>
    public static LocalisationResourceProvider FromResourceFiles(
        IEnumerable<(string RelativePath, byte[] Data)> resources)
        => FromResourceFiles(resources, LocalisationPlatforms.Current);

    /// <summary>
    /// Any file that is neither the manifest nor a valid table path is skipped. If the manifest
    /// appears more than once, the last copy wins, and a manifest with no supported list leaves the
    /// table locales in use.
    /// </summary>
    public static LocalisationResourceProvider FromResourceFiles(
        IEnumerable<(string RelativePath, byte[] Data)> resources,
        LocalisationPlatform platform)
    {
        var defaultLocale = DefaultLocaleIdentifier;
        var tables = new List<LocalisationTable>();
        List<string>? supportedLocales = null;

        foreach (var entry in resources)
        {
            var path = entry.RelativePath.Replace('\\', '/');

            if (path.Equals($"{StringsDirectory}/{ManifestFileName}", StringComparison.OrdinalIgnoreCase))
            {
                var manifest = Deserialise(
                    entry.Data,
                    path,
                    LocalisationJsonContext.Default.Manifest);
                // A blank default locale in the manifest keeps en-GB.
                if (!string.IsNullOrWhiteSpace(manifest.DefaultLocale))
                    defaultLocale = manifest.DefaultLocale;

                supportedLocales = manifest.SupportedLocales;
                continue;
            }

            if (!LocalisationResourcePath.TryParseTable(path, out var locale, out var tablePlatform))
                continue;

            var strings = Deserialise(
                entry.Data,
                path,
                LocalisationJsonContext.Default.StringTable);
            tables.Add(new(locale, strings) { Platform = tablePlatform });
        }

        return FromTables(defaultLocale, tables, supportedLocales, platform);
    }

    /// <summary>Loads the manifest and all locale table resources below a directory root.</summary>
    public static LocalisationResourceProvider FromDirectory(string rootDirectory)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            return Empty;

        // The shared folder is listed first, followed by each override folder.
        IEnumerable<LocalisationPlatform> scopes =
        [
            LocalisationPlatform.Any,
            .. LocalisationPlatforms.Overrides,
        ];

        // Files are read lazily, only as FromResourceFiles enumerates them.
        return FromResourceFiles(
            scopes.SelectMany(scope => ReadDirectory(rootDirectory, scope)));
    }

    /// <summary>
    /// A missing folder yields nothing, and only top-level .json files are read. The relative path
    /// is rebuilt with "/" so it matches the manifest comparison and TryParseTable on every OS.
    /// </summary>
    private static IEnumerable<(string RelativePath, byte[] Data)> ReadDirectory(
        string rootDirectory,
        LocalisationPlatform scope)
    {
        var relativeDirectory = LocalisationResourcePath.DirectoryFor(scope);
        var directory = Path.Combine(rootDirectory, relativeDirectory);
        if (!Directory.Exists(directory)) yield break;

        foreach (var path in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
        {
            yield return (
                relativeDirectory + "/" + Path.GetFileName(path),
                File.ReadAllBytes(path));
        }
    }

    /// <summary>
    /// When no table holds the key, the key itself is used as the text before token values are
    /// applied.
    /// </summary>
    public string Localise(
        string key,
        string localeIdentifier,
        IReadOnlyDictionary<string, string>? values) =>
        LocaleMethods.ApplyTokenValues(
            TryResolve(key, localeIdentifier, out var match, includeRequestedOverride: true)
                ? match.Value
                : key,
            values);

    /// <summary>
    /// A blank locale falls back to the current UI culture. With includeRequestedOverride false,
    /// the platform override is skipped only for the requested locale itself and still applies to
    /// fallback locales. For example, with platform Windows, a request for "fr-FR" and default
    /// en-GB, the order is fr-FR, fr, en-GB, en. At each step the Windows table is tried before the
    /// shared one, so a shared "fr" entry beats a Windows "en-GB" entry.
    /// </summary>
    public bool TryResolve(
        string key,
        string localeIdentifier,
        out LocalisationMatch match,
        bool includeRequestedOverride = true)
    {
        var requestedLocale = CanonicaliseLocale(
            string.IsNullOrWhiteSpace(localeIdentifier)
                ? CultureInfo.CurrentUICulture.Name
                : localeIdentifier);

        foreach (var locale in GetFallbackLocales(requestedLocale))
        {
            if (!_tables.TryGetValue(locale, out var platformTables)) continue;

            if (_platform != LocalisationPlatform.Any &&
                (includeRequestedOverride || !locale.Equals(requestedLocale, StringComparison.OrdinalIgnoreCase)) &&
                platformTables.TryGetValue(_platform, out var platformTable) &&
                platformTable.TryGetValue(key, out var platformValue))
            {
                match = new(platformValue, locale, _platform);
                return true;
            }

            if (platformTables.TryGetValue(LocalisationPlatform.Any, out var sharedTable) &&
                sharedTable.TryGetValue(key, out var sharedValue))
            {
                match = new(sharedValue, locale, LocalisationPlatform.Any);
                return true;
            }
        }

        // On failure match is null, so callers must check the return value first.
        match = default!;
        return false;
    }

    /// <summary>
    /// Distinct removes repeats; a request for en-GB with default en-GB yields only en-GB and en.
    /// </summary>
    private IEnumerable<string> GetFallbackLocales(string requestedLocale) =>
        GetLocaleAndParent(requestedLocale)
            .Concat(GetLocaleAndParent(DefaultLocale))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> GetLocaleAndParent(string locale)
    {
        // The invariant culture's empty name is never yielded, so a neutral locale such as "fr"
        // contributes only itself.
        if (locale.Length > 0) yield return locale;

        var parent = GetParentLocale(locale);
        if (parent.Length > 0 && !string.Equals(parent, locale, StringComparison.OrdinalIgnoreCase))
            yield return parent;
    }

    private static string GetParentLocale(string localeIdentifier)
    {
        if (string.IsNullOrWhiteSpace(localeIdentifier)) return "";

        try
        {
            // For "fr-CA" the parent is "fr". The fallback below takes the text before the first
            // hyphen.
            return CultureInfo.GetCultureInfo(localeIdentifier).Parent.Name;
        }
        catch (CultureNotFoundException)
        {
            var separator = localeIdentifier.IndexOf('-');
            return separator > 0 ? localeIdentifier[..separator] : "";
        }
        catch (ArgumentException)
        {
            var separator = localeIdentifier.IndexOf('-');
            return separator > 0 ? localeIdentifier[..separator] : "";
        }
    }

    private static string CanonicaliseLocale(string localeIdentifier)
    {
        if (string.IsNullOrWhiteSpace(localeIdentifier)) return "";

        try
        {
            // GetCultureInfo returns the culture's standard casing, so "EN-gb" becomes "en-GB".
            return CultureInfo.GetCultureInfo(localeIdentifier).Name;
        }
        catch (CultureNotFoundException ex)
        {
            throw new InvalidDataException(
                $"Unknown locale identifier '{localeIdentifier}'.",
                ex);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException(
                $"Unknown locale identifier '{localeIdentifier}'.",
                ex);
        }
    }

    /// <summary>
    /// Blanks are skipped, duplicates are dropped ignoring case, and the first-seen order is kept.
    /// </summary>
    private static string[] NormaliseSupportedLocales(IEnumerable<string>? localeIdentifiers)
    {
        if (localeIdentifiers is null) return Array.Empty<string>();

        var normalised = new List<string>();
        foreach (var localeIdentifier in localeIdentifiers)
        {
            if (string.IsNullOrWhiteSpace(localeIdentifier)) continue;

            var locale = CanonicaliseLocale(localeIdentifier);
            if (locale.Length > 0 &&
                !normalised.Contains(locale, StringComparer.OrdinalIgnoreCase))
            {
                normalised.Add(locale);
            }
        }

        return normalised.ToArray();
    }

    private static T Deserialise<T>(
        byte[] data,
        string relativePath,
        JsonTypeInfo<T> jsonTypeInfo)
    {
        // Skip a leading UTF-8 byte order mark.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            data = data[3..];

        try
        {
            // A JSON literal null deserialises to null and is reported as an empty resource;
            // malformed JSON becomes InvalidDataException.
            return JsonSerializer.Deserialize(data, jsonTypeInfo) ??
                   throw new InvalidDataException($"Resource '{relativePath}' is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(
                $"Resource '{relativePath}' is not valid JSON.",
                ex);
        }
    }

    /// <summary>
    /// Holds no tables and uses platform Any, so TryResolve always returns false and Localise
    /// returns the key with its tokens applied. Passing null for the supported locales gives an
    /// empty list.
    /// </summary>
    public static LocalisationResourceProvider Empty { get; } = new(
        DefaultLocaleIdentifier,
        new(StringComparer.OrdinalIgnoreCase),
        null!,
        LocalisationPlatform.Any);
}

/*
 * Defines localisation data: a match record of value, locale and platform, a manifest holding a
 * default and supported locales, and a source-generated, case-insensitive JSON context for that
 * manifest and string-to-string tables.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telsaren.StdLib;

public readonly record struct LocalisationMatch(string Value, string Locale, LocalisationPlatform Platform);

internal sealed class LocalisationManifest
{
    public string DefaultLocale { get; set; } = "en-GB";

    public List<string> SupportedLocales { get; set; } = new List<string>();
}

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(LocalisationManifest), TypeInfoPropertyName = "Manifest")]
[JsonSerializable(typeof(Dictionary<string, string>), TypeInfoPropertyName = "StringTable")]
internal partial class LocalisationJsonContext : JsonSerializerContext
{
}

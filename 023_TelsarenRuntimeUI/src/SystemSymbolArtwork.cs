/*
 * Loads an embedded JSON artwork manifest once, checks it against the system-symbol registry, and
 * answers lookups by symbol value. The static Entries field is built by LoadAndValidate when the
 * class is first used. Any bad attribution, entry, duplicate, unknown name or missing symbol
 * throws InvalidOperationException. In a static initializer, .NET surfaces that as
 * TypeInitializationException, and the class stays unusable from then on. TryGetEntry then only
 * reads the finished dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Telsaren.Compiler;

namespace Telsaren.Runtime.UI;

/// <summary>
/// Source-sized artwork for Objō's built-in symbols. The embedded JSON document
/// contains the artwork and its source attribution; C# performs semantic validation.
/// </summary>
public static partial class SystemSymbolArtwork
{
    private const string ResourceName = "Telsaren.Runtime.UI.SystemSymbolArtwork.json";

    /// <summary>Artwork for the exact built-in value, if any. <see cref="SystemSymbol.None"/> has none.</summary>
    public static bool TryGetEntry(int value, out SystemSymbolArtworkEntry entry)
    {
        entry = null!;
        // The dictionary is keyed by registry definition values, so the lookup uses the registry's
        // normalised form of the input. A normalised 0 returns false before the dictionary is
        // consulted.
        var normalised = SystemSymbolRegistry.Normalise(value);
        if (normalised == 0) return false;
        return Entries.TryGetValue(normalised, out entry!);
    }

    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(ArtworkManifest))]
    private sealed partial class ArtworkJsonContext : JsonSerializerContext
    {
    }

    /// <summary>
    /// Deserialized by the source-generated context with case-insensitive property names, so a JSON
    /// key such as schemaVersion binds to SchemaVersion.
    /// </summary>
    private sealed class ArtworkManifest
    {
        public int SchemaVersion { get; init; }
        public ArtworkSource? Source { get; init; }
        public List<ArtworkEntry>? Symbols { get; init; }
    }

    private sealed class ArtworkSource
    {
        public string Repository { get; init; } = "";
        public string Tag { get; init; } = "";
        public string Commit { get; init; } = "";
        public string Variant { get; init; } = "";
    }

    private sealed class ArtworkEntry
    {
        public string Name { get; init; } = "";
        public int SourceSize { get; init; }
        public string PathData { get; init; } = "";
    }

    private static IReadOnlyDictionary<int, SystemSymbolArtworkEntry> LoadAndValidate()
    {
        var assembly = typeof(SystemSymbolArtwork).Assembly;
        // A missing resource fails loudly instead of leaving the class with no artwork.
        using var stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded system-symbol artwork '{ResourceName}' was not found in {assembly.GetName().Name}.");
        var manifest = System.Text.Json.JsonSerializer.Deserialize(
                stream,
                ArtworkJsonContext.Default.ArtworkManifest)
            ?? throw new InvalidOperationException("The embedded system-symbol artwork could not be read.");
        // Only schema 1 is accepted; any other number, including a missing field read as 0,
        // throws.
        if (manifest.SchemaVersion != 1)
            throw new InvalidOperationException($"Unsupported system-symbol artwork schema {manifest.SchemaVersion}.");
        // Source attribution must match the registry's upstream fields exactly under ordinal
        // comparison, and the variant must be Regular.
        if (manifest.Source is null
            || !string.Equals(manifest.Source.Repository, SystemSymbolRegistry.Upstream.Repository, StringComparison.Ordinal)
            || !string.Equals(manifest.Source.Tag, SystemSymbolRegistry.Upstream.Tag, StringComparison.Ordinal)
            || !string.Equals(manifest.Source.Commit, SystemSymbolRegistry.Upstream.Commit, StringComparison.Ordinal)
            || !string.Equals(manifest.Source.Variant, "Regular", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("System-symbol artwork attribution does not match the canonical manifest.");
        }

        var artwork = new Dictionary<int, SystemSymbolArtworkEntry>();
        // Names compare case-insensitively, so entries that differ only in letter case count as
        // duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in manifest.Symbols ?? [])
        {
            // A blank name or path, or a size of 0 or less, rejects the whole manifest rather than
            // skipping the entry.
            if (string.IsNullOrWhiteSpace(item.Name) || item.SourceSize <= 0 || string.IsNullOrWhiteSpace(item.PathData))
                throw new InvalidOperationException("System-symbol artwork contains an incomplete entry.");
            if (!names.Add(item.Name))
                throw new InvalidOperationException($"Duplicate artwork for system symbol '{item.Name}'.");
            if (!SystemSymbolRegistry.TryGetDefinition(item.Name, out var definition) || definition is null)
                throw new InvalidOperationException($"Artwork references unknown system symbol '{item.Name}'.");
            if (definition.Value == 0)
                throw new InvalidOperationException("None must not have system-symbol artwork.");

            // Dictionary.Add throws ArgumentException if two accepted names resolve to the same
            // definition value.
            artwork.Add(definition.Value, new SystemSymbolArtworkEntry(item.SourceSize, item.PathData));
        }

        // Every registry definition except value 0 must have artwork. A null Symbols list is
        // treated as empty, so it fails here whenever the registry has any non-zero symbol.
        var missing = SystemSymbolRegistry.All
            .Where(definition => definition.Value != 0 && !artwork.ContainsKey(definition.Value))
            .Select(definition => definition.Name)
            .ToArray();
        if (missing.Length > 0)
            throw new InvalidOperationException($"Missing checked-in artwork for system symbols: {string.Join(", ", missing)}.");
        return artwork;
    }

    /// <summary>
    /// Declared last, but it depends only on the const ResourceName, so initialization order is not
    /// an issue.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, SystemSymbolArtworkEntry> Entries = LoadAndValidate();
}

/*
 * Reads a JSON manifest embedded in this assembly once, when the static field Entries is
 * initialised, and serves its artwork by system-symbol value. LoadAndValidate checks the schema
 * number and the source attribution against SystemSymbolRegistry.Upstream. It then builds a
 * value-keyed dictionary, rejecting incomplete, duplicate, unknown or None entries, and finally
 * requires artwork for every non-zero registry definition. Any InvalidOperationException thrown
 * there escapes the static initialiser, so the first use of the class fails with a
 * TypeInitializationException instead of returning partial data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using Telsaren.Compiler;

namespace Telsaren.Runtime.UI;

/// <summary>
/// Loads the embedded system-symbol artwork and validates it against the
/// compiler's canonical system-symbol definitions.
/// </summary>
public static class SystemSymbolArtwork
{
    private const string ResourceName = "Telsaren.Runtime.UI.SystemSymbolArtwork.json";

    /// <summary>
    /// Returns true only when the canonical checked-in artwork covers a known
    /// non-None system symbol.
    /// </summary>
    public static bool TryGetEntry(int value, out SystemSymbolArtworkEntry? entry)
    {
        // Assigned first because the short-circuit below skips TryGetValue when the value is zero,
        // and the out parameter must still be set.
        entry = null;
        // Lookups use the registry-normalised value, and zero after normalisation always returns
        // false, matching the load step that refuses artwork for value 0.
        value = SystemSymbolRegistry.Normalise(value);
        return value != 0 && Entries.TryGetValue(value, out entry);
    }

    private static IReadOnlyDictionary<int, SystemSymbolArtworkEntry> LoadAndValidate()
    {
        var assembly = typeof(SystemSymbolArtwork).Assembly;
        // The stream is disposed when the method returns, after deserialisation has consumed it.
        using var stream = assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException(
                               $"Embedded system-symbol artwork '{ResourceName}' was not found in {assembly.GetName().Name}.");
        // Uses the source-generated context below, so JSON property names match
        // case-insensitively.
        var manifest = System.Text.Json.JsonSerializer.Deserialize<ArtworkManifest>(
                           stream, ArtworkJsonContext.Default.ArtworkManifest)
                       ?? throw new InvalidOperationException("The embedded system-symbol artwork could not be read.");
        // Only schema 1 is understood; any other number stops loading.
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidOperationException($"Unsupported system-symbol artwork schema {manifest.SchemaVersion}.");
        }
        // The JSON preserves the exact upstream attribution. A spec bump
        // must update this canonical promise before the stale artwork can load.
        if (manifest.Source is null
            || !string.Equals(manifest.Source.Repository, SystemSymbolRegistry.Upstream.Repository, StringComparison.Ordinal)
            || !string.Equals(manifest.Source.Tag, SystemSymbolRegistry.Upstream.Tag, StringComparison.Ordinal)
            || !string.Equals(manifest.Source.Commit, SystemSymbolRegistry.Upstream.Commit, StringComparison.Ordinal)
            || !string.Equals(manifest.Source.Variant, "Regular", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("System-symbol artwork attribution does not match the canonical manifest.");
        }

        var artwork = new Dictionary<int, SystemSymbolArtworkEntry>();
        // Names are tracked ignoring case, so "Star" and "star" in the manifest count as a
        // duplicate.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing symbols array is treated as empty, which then fails the completeness check
        // below for every non-zero registry symbol.
        foreach (var source in manifest.Symbols ?? new List<ArtworkEntry>())
        {
            // A size of zero or less, or blank name or path data, rejects the whole manifest
            // rather than skipping the entry.
            if (string.IsNullOrWhiteSpace(source.Name) || source.SourceSize <= 0 || string.IsNullOrWhiteSpace(source.PathData))
            {
                throw new InvalidOperationException("System-symbol artwork contains an incomplete entry.");
            }
            if (!names.Add(source.Name))
            {
                throw new InvalidOperationException($"Duplicate artwork for system symbol '{source.Name}'.");
            }
            if (!SystemSymbolRegistry.TryGetDefinition(source.Name, out var definition) || definition is null)
            {
                throw new InvalidOperationException($"Artwork references unknown system symbol '{source.Name}'.");
            }
            if (definition.Value == 0) throw new InvalidOperationException("None must not have system-symbol artwork.");
            // Add throws if two distinct names resolve to the same registry value, so each value
            // carries at most one artwork entry.
            artwork.Add(definition.Value,
                new SystemSymbolArtworkEntry(source.SourceSize, source.PathData));
        }

        // Completeness check: collects the name of every non-zero definition that has no artwork,
        // so all gaps are reported in one message.
        var missing = SystemSymbolRegistry.All
            .Where(definition => definition.Value != 0 && !artwork.ContainsKey(definition.Value))
            .Select(definition => definition.Name)
            .ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidOperationException($"Missing checked-in artwork for system symbols: {string.Join(", ", missing)}.");
        }

        return artwork;
    }

    // Building this type validates the complete compiler-registry/artwork JOIN
    // before any host consumes icon data.
    private static readonly IReadOnlyDictionary<int, SystemSymbolArtworkEntry> Entries = LoadAndValidate();

    /// <summary>
    /// Root JSON object; every property can be absent, leaving the defaults that the checks above
    /// reject.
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

    /// <summary>
    /// One symbol's artwork, keyed by registry name; SourceSize and PathData are copied unchanged
    /// into the public entry.
    /// </summary>
    private sealed class ArtworkEntry
    {
        public int SourceSize { get; init; }
        public string Name { get; init; } = "";
        public string PathData { get; init; } = "";
    }

    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(ArtworkManifest))]
    private sealed partial class ArtworkJsonContext : JsonSerializerContext
    {
    }
}

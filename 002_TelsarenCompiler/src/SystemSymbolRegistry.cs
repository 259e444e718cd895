/*
 * Loads an embedded JSON manifest once, in the static constructor, and checks every entry. Each
 * entry is normalised into a SystemSymbolDefinition, and the results are indexed by integer value
 * and by case-insensitive name. Any validation failure throws InvalidOperationException; because
 * this happens during type initialisation, it reaches callers as a TypeInitializationException on
 * first use of the class. After that, callers read the lists and dictionaries through All,
 * TryGetDefinition and Normalise, and unknown values fall back to the "None" entry at value zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Telsaren.Compiler;

/// <summary>
/// SearchText is computed from the constructor arguments when the record is created, so a later
/// "with" copy keeps the old text rather than recomputing it.
/// </summary>
public sealed record SystemSymbolDefinition(
    int Value,
    string Name,
    string DisplayName,
    string Category,
    IReadOnlyList<string> Keywords,
    string? UpstreamAsset,
    string Description)
{
    /// <summary>Space-separated lookup corpus used by the native palette.</summary>
    public string SearchText { get; } = string.Join(' ', new[] { Name, DisplayName, Category, UpstreamAsset ?? "" }.Concat(Keywords));
}

public sealed record SystemSymbolUpstreamInfo(string Repository, string Tag, string Commit, string Licence);

/// <summary>
/// The canonical host catalogue for Telsaren's first-party system symbols.  It is
/// deliberately data-driven: the compiler, Metal loader and IDE all consume
/// the same stable value/name mapping, while the runtime palette spans the whole
/// upstream atlas rather than the subset the current design surfaces use.
/// </summary>
public static class SystemSymbolRegistry
{
    public const int NoneValue = 0;
    /// <summary>
    /// This must equal the logical name of the embedded resource, or LoadManifest throws before any
    /// validation runs.
    /// </summary>
    private const string ResourceName = "Telsaren.Compiler.Analysis.SystemSymbols.json";
    /// <summary>
    /// Names must look like ASCII identifiers, for example "Arrow_2" passes, while "2Arrow" and
    /// "Arrow-Up" fail.
    /// </summary>
    private static readonly Regex ValidName = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);
    private static readonly IReadOnlyList<SystemSymbolDefinition> Definitions;
    private static readonly Dictionary<int, SystemSymbolDefinition> ByValue;
    private static readonly Dictionary<string, SystemSymbolDefinition> ByName;

    static SystemSymbolRegistry()
    {
        var manifest = LoadManifest();
        if (manifest.SchemaVersion != 1)
            throw new InvalidOperationException($"Unsupported system-symbol manifest schema {manifest.SchemaVersion}.");
        // All four attribution fields must be non-blank, because Upstream is built from them
        // unchanged after the loop.
        if (manifest.Upstream?.Repository is null || manifest.Upstream.Tag is null ||
            manifest.Upstream.Commit is null || manifest.Upstream.Licence is null ||
            string.IsNullOrWhiteSpace(manifest.Upstream.Repository) ||
            string.IsNullOrWhiteSpace(manifest.Upstream.Tag) ||
            string.IsNullOrWhiteSpace(manifest.Upstream.Commit) ||
            string.IsNullOrWhiteSpace(manifest.Upstream.Licence))
            throw new InvalidOperationException("The system-symbol manifest has incomplete upstream attribution.");
        if (manifest.Symbols is not { Count: > 0 })
            throw new InvalidOperationException("The system-symbol manifest contains no symbols.");

        var definitions = new List<SystemSymbolDefinition>(manifest.Symbols.Count);
        var seenValues = new HashSet<int>();
        // Names are compared ignoring case, matching the ByName comparer, so "Star" and "STAR" are
        // rejected here instead of making ToDictionary throw later.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Starting at -1 lets value 0 be the first entry, and the strictly increasing check then
        // rejects any repeat or reordering. For example, 0,1,3 passes, while 0,2,2 fails at the
        // second 2.
        int previousValue = -1;
        foreach (var symbol in manifest.Symbols)
        {
            if (symbol.Value < 0 || symbol.Value <= previousValue)
                throw new InvalidOperationException("System-symbol values must be non-negative and strictly increasing.");
            if (!seenValues.Add(symbol.Value))
                throw new InvalidOperationException($"Duplicate system-symbol value {symbol.Value}.");
            if (string.IsNullOrWhiteSpace(symbol.Name) || !ValidName.IsMatch(symbol.Name))
                throw new InvalidOperationException($"Invalid system-symbol name '{symbol.Name}'.");
            if (!seenNames.Add(symbol.Name))
                throw new InvalidOperationException($"Duplicate system-symbol name '{symbol.Name}'.");
            if (string.IsNullOrWhiteSpace(symbol.Category))
                throw new InvalidOperationException($"System symbol '{symbol.Name}' has no category.");
            // Every symbol other than None must name an artwork asset, while None may leave it
            // blank and is stored with a null asset.
            if (symbol.Value != NoneValue && string.IsNullOrWhiteSpace(symbol.UpstreamAsset))
                throw new InvalidOperationException($"System symbol '{symbol.Name}' has no upstream artwork asset.");
            if (symbol.Value == NoneValue && !string.Equals(symbol.Name, "None", StringComparison.Ordinal))
                throw new InvalidOperationException("System-symbol value zero must be named None.");

            // Keep the manifest itself fully normalised.  Runtime consumers
            // and IDE providers can therefore rely on metadata even when they
            // receive older or hand-edited manifests; value 0 remains an
            // always-valid deliberate fallback.
            var displayName = string.IsNullOrWhiteSpace(symbol.DisplayName) ? HumaniseName(symbol.Name) : symbol.DisplayName.Trim();
            // Keywords are trimmed, blanks are dropped, and case-insensitive duplicates keep their
            // first spelling, so ["Sun", " sun ", ""] becomes ["Sun"].
            var keywords = (symbol.Keywords ?? Array.Empty<string>())
                .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                .Select(keyword => keyword.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // When the manifest gives no description, None gets a fixed sentence and every other
            // symbol gets one built from its display name.
            var description = string.IsNullOrWhiteSpace(symbol.Description) ? symbol.Value == NoneValue ? "No semantic system symbol." : $"The semantic {displayName} system symbol." : symbol.Description.Trim();
            definitions.Add(new(symbol.Value, symbol.Name, displayName, symbol.Category.Trim(), keywords, string.IsNullOrWhiteSpace(symbol.UpstreamAsset) ? null : symbol.UpstreamAsset.Trim(), description));
            previousValue = symbol.Value;
        }
        // The list is non-empty here because Symbols had at least one entry and each pass either
        // adds a definition or throws. Since values rise strictly from zero or more, this check
        // alone proves None is the only zero value.
        if (definitions[0].Value != NoneValue || !string.Equals(definitions[0].Name, "None", StringComparison.Ordinal))
            throw new InvalidOperationException("The first system-symbol manifest entry must be None with value zero.");

        Definitions = definitions;
        // Values and names were already proven unique, so neither ToDictionary call can hit a
        // duplicate key.
        ByValue = definitions.ToDictionary(definition => definition.Value);
        ByName = definitions.ToDictionary(definition => definition.Name, StringComparer.OrdinalIgnoreCase);
        Upstream = new(manifest.Upstream.Repository, manifest.Upstream.Tag, manifest.Upstream.Commit, manifest.Upstream.Licence);
    }

    public static IReadOnlyList<SystemSymbolDefinition> All => Definitions;
    public static SystemSymbolUpstreamInfo Upstream { get; }

    public static bool TryGetDefinition(int value, out SystemSymbolDefinition definition) => ByValue.TryGetValue(value, out definition!);

    public static bool TryGetDefinition(string name, out SystemSymbolDefinition definition)
    {
        // A null or blank name returns false without reaching the dictionary, since Dictionary
        // rejects a null key.
        if (!string.IsNullOrWhiteSpace(name) && ByName.TryGetValue(name, out definition!))
            return true;
        definition = null!;
        return false;
    }

    /// <summary>Reverts unreleased IDs to the always-available "None" symbol.</summary>
    public static int Normalise(int value) => ByValue.ContainsKey(value) ? value : NoneValue;

    /// <summary>
    /// Deserialisation goes through the source-generated SystemSymbolJsonContext. A missing
    /// resource and a literal JSON null both become InvalidOperationException.
    /// </summary>
    private static Manifest LoadManifest()
    {
        var assembly = typeof(SystemSymbolRegistry).Assembly;
        using Stream stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded system-symbol manifest '{ResourceName}' was not found in {assembly.GetName().Name}.");
        return JsonSerializer.Deserialize<Manifest>(stream, SystemSymbolJsonContext.Default.Manifest)
            ?? throw new InvalidOperationException("The embedded system-symbol manifest could not be read.");
    }

    /// <summary>
    /// Splits a capitalised run before a new word, then splits at lower-case or digit followed by
    /// upper-case. For example, "XMLParserIcon" becomes "XML ParserIcon" and then "XML Parser
    /// Icon".
    /// </summary>
    private static string HumaniseName(string name)
    {
        var spaced = Regex.Replace(name, "([A-Z]+)([A-Z][a-z])", "$1 $2");
        return Regex.Replace(spaced, "([a-z0-9])([A-Z])", "$1 $2");
    }

    /// <summary>
    /// These shapes mirror the JSON. Defaults of "" turn a missing Name or Category into a blank
    /// that the constructor's checks report.
    /// </summary>
    internal sealed class Manifest
    {
        public int SchemaVersion { get; init; }
        public UpstreamEntry? Upstream { get; init; }
        public List<SymbolEntry>? Symbols { get; init; }
    }

    internal sealed class UpstreamEntry
    {
        public string Repository { get; init; } = "";
        public string Tag { get; init; } = "";
        public string Commit { get; init; } = "";
        public string Licence { get; init; } = "";
    }

    internal sealed class SymbolEntry
    {
        public int Value { get; init; }
        public string Name { get; init; } = "";
        public string? DisplayName { get; init; }
        public string[]? Keywords { get; init; }
        public string Category { get; init; } = "";
        public string? UpstreamAsset { get; init; }
        public string? Description { get; init; }
    }
}

/*
 * Builds a lazily created, process-wide index of example snippets read from embedded resources,
 * telling two resource families apart by prefix and giving script examples an "ide-scripts." key
 * prefix. Each source key becomes a slash path, a folder, a title taken from the first non-blank
 * line and a keyword set. The examples are stored sorted by key, alongside a case-insensitive id
 * lookup. Search scores each example by whole-query and per-token matches against title, path,
 * content and keywords, then returns the highest scores first, breaking ties by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Telsaren.Studio.Services;

/// <summary>
/// Singleton index of TelsarenBasic code examples and IDE script examples, loaded from embedded resources.
/// Provides search and retrieve capabilities.
/// </summary>
internal class ExampleIndex
{
    public static ExampleIndex Instance => _instance.Value;

    private readonly List<ExampleSnippet> _examples;
    private readonly Dictionary<string, ExampleSnippet> _examplesById;

    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs the constructor at most once even under concurrent
    /// first access, so the resources are scanned only once.
    /// </summary>
    private static readonly Lazy<ExampleIndex> _instance = new(() => new ExampleIndex());

    private ExampleIndex()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var sources = new List<ExampleSource>();

        foreach (var resourceName in assembly.GetManifestResourceNames())
        {
            // The prefix must match case exactly but the extension may differ in case; the slice
            // below removes only the extension's length, so a differently cased extension is still
            // stripped.
            var isTelsarenBasicExample = resourceName.StartsWith("Telsaren.Studio.Examples.", StringComparison.Ordinal)
                && resourceName.EndsWith(".objobasic", StringComparison.OrdinalIgnoreCase);
            var isTelsarenScriptIdeExample = resourceName.StartsWith("Telsaren.Studio.IdeScriptExamples.", StringComparison.Ordinal)
                && resourceName.EndsWith(".objoscript", StringComparison.OrdinalIgnoreCase);
            if (!isTelsarenBasicExample && !isTelsarenScriptIdeExample)
                continue;

            using var stream = assembly.GetManifestResourceStream(resourceName);
            // GetManifestResourceStream returns null when no resource has that name; such entries
            // are skipped rather than failing construction.
            if (stream == null)
                continue;

            using var reader = new StreamReader(stream, Encoding.UTF8);
            var resourcePrefix = isTelsarenBasicExample
                ? "Telsaren.Studio.Examples."
                : "Telsaren.Studio.IdeScriptExamples.";
            var extension = isTelsarenBasicExample ? ".objobasic" : ".objoscript";
            // Strips the namespace prefix and extension, so
            // "Telsaren.Studio.Examples.loops.basic.objobasic" gives "loops.basic".
            var name = resourceName[resourcePrefix.Length..^extension.Length];
            // After dots become slashes, the "ide-scripts." prefix places script examples under an
            // ide-scripts folder, so they cannot collide with a basic example of the same name.
            sources.Add(new ExampleSource(
                isTelsarenBasicExample ? name : "ide-scripts." + name,
                extension,
                reader.ReadToEnd()));
        }

        _examples = BuildExamples(sources);
        // ToDictionary throws if two examples have Id values equal ignoring case, so construction
        // fails on such duplicates.
        _examplesById = _examples.ToDictionary(example => example.Id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the index from key-to-content pairs instead of resources, treating every entry as a
    /// basic example with the .objobasic extension and no ide-scripts prefix.
    /// </summary>
    internal ExampleIndex(Dictionary<string, string> fileContents)
    {
        _examples = BuildExamples(fileContents.Select(pair => new ExampleSource(pair.Key, ".objobasic", pair.Value)));
        _examplesById = _examples.ToDictionary(example => example.Id, StringComparer.OrdinalIgnoreCase);
    }

    public int ExampleCount => _examples.Count;

    /// <summary>Simple keyword search over example paths, titles, and content.</summary>
    public List<ExampleSnippet> Search(string query, int maxResults = 10)
    {
        if (string.IsNullOrWhiteSpace(query))
            return new List<ExampleSnippet>();

        var queryLower = query.Trim().ToLowerInvariant();
        var tokens = Tokenize(queryLower);
        // A query made only of punctuation or single characters yields no tokens, because Tokenize
        // drops one-character runs, so nothing is returned.
        if (tokens.Count == 0)
            return new List<ExampleSnippet>();

        var scored = new List<(ExampleSnippet Example, int Score)>();
        foreach (var example in _examples)
        {
            var score = ScoreExample(example, queryLower, tokens);
            if (score > 0)
                scored.Add((example, score));
        }

        // Zero-score examples were already excluded; equal scores are ordered by id, ignoring
        // case, so results come back in a stable order.
        return scored
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Example.Id, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .Select(item => item.Example)
            .ToList();
    }

    public ExampleSnippet? GetExample(string exampleId)
    {
        return _examplesById.GetValueOrDefault(exampleId);
    }

    private static List<ExampleSnippet> BuildExamples(IEnumerable<ExampleSource> sources)
    {
        return sources
            .OrderBy(source => source.Key, StringComparer.OrdinalIgnoreCase)
            .Select(source =>
            {
                // Key "loops.basic" with extension ".objobasic" gives path "loops/basic",
                // extensionPath "loops/basic.objobasic" and folder "loops"; a key with no dot
                // falls into folder "general".
                var path = source.Key.Replace('.', '/');
                var extensionPath = path + source.Extension;
                var folder = path.Contains('/') ? path[..path.IndexOf('/')] : "general";
                var title = ExtractTitle(source.Content, extensionPath);
                var keywords = BuildKeywords($"{path} {extensionPath} {title}", source.Content);

                return new ExampleSnippet(path, extensionPath, folder, title, source.Content, keywords);
            })
            .ToList();
    }

    private static string ExtractTitle(string content, string path)
    {
        // Trim also removes a trailing '\r', so CRLF content works; a heading such as "## Loops"
        // gives the title "Loops".
        foreach (var rawLine in content.Split('\n'))
        {
            var trimmed = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
                continue;
            if (trimmed.StartsWith("#"))
                return trimmed.TrimStart('#').Trim();
            return trimmed;
        }

        // Reached only when the content is empty or whitespace-only; "loops/basic.objobasic" falls
        // back to "basic".
        var lastSlashIdx = path.LastIndexOf('/');
        var fileName = path[(lastSlashIdx + 1)..];
        var extension = Path.GetExtension(fileName);
        if (extension is ".objobasic" or ".objoscript")
            return fileName[..^extension.Length];
        return fileName;
    }

    private static HashSet<string> BuildKeywords(string titleContext, string content)
    {
        var keywords = new HashSet<string>(StringComparer.Ordinal);

        foreach (var token in Tokenize(titleContext.ToLowerInvariant()))
            keywords.Add(token);

        var contentLower = content.ToLowerInvariant();
        foreach (var token in Tokenize(contentLower))
            keywords.Add(token);

        return keywords;
    }

    /// <summary>
    /// Splits on every character that is not a letter or digit and keeps runs of at least two
    /// characters: "a for-loop x1" yields "for", "loop" and "x1".
    /// </summary>
    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c))
            {
                current.Append(c);
            }
            else if (current.Length > 0)
            {
                var token = current.ToString();
                if (token.Length >= 2)
                    tokens.Add(token);
                current.Clear();
            }
        }

        // Flushes the final run, which the loop emits only when a separator follows it.
        if (current.Length >= 2)
            tokens.Add(current.ToString());

        return tokens;
    }

    /// <summary>
    /// Title "loop basics" and path "loops/basic" score 255 for the query "loop": 120 and 90 for
    /// the whole query, then 25, 15 and 5 for the token, because the title supplies the keyword
    /// "loop".
    /// </summary>
    private static int ScoreExample(ExampleSnippet example, string queryLower, List<string> tokens)
    {
        var score = 0;
        var titleLower = example.Title.ToLowerInvariant();
        var pathLower = example.Path.ToLowerInvariant();

        if (titleLower.Contains(queryLower))
            score += 120;
        if (pathLower.Contains(queryLower))
            score += 90;

        // Single-token queries skip this content bonus, so for them content counts only through
        // the keyword set.
        if (tokens.Count > 1 && example.Content.Contains(queryLower, StringComparison.OrdinalIgnoreCase))
            score += 30;

        foreach (var token in tokens)
        {
            if (titleLower.Contains(token))
                score += 25;
            if (pathLower.Contains(token))
                score += 15;
            // Keyword matches need exact token equality, unlike the substring checks on title and
            // path.
            if (example.Keywords.Contains(token))
                score += 5;
        }

        return score;
    }

    /// <summary>
    /// Key is the dotted name before it becomes a path; Extension includes the leading dot.
    /// </summary>
    private sealed record ExampleSource(string Key, string Extension, string Content);
}

using System.Text;

namespace Telsaren.Studio.Services;

/// <summary>
/// A reserved keyword as the bundled keyword reference documents it.
/// </summary>
internal sealed record DocKeyword(string Name, string SectionId, string Description);

/// <summary>
/// The bundled language documentation cut into sections at its headings, for the assistant's
/// documentation tools. A section's id is its page path without ".md", then "#" and the heading
/// anchor; its breadcrumb is the page title and the headings above it.
/// </summary>
internal sealed class DocsIndex
{
    private const int MaximumResults = 10;

    private static readonly Lazy<DocsIndex> Shared = new(() => new DocsIndex(DocumentationLibrary.TryLoadDefault()));

    private readonly List<DocSection> _sections = [];
    private readonly Dictionary<string, DocSection> _byId = new(StringComparer.OrdinalIgnoreCase);

    private DocsIndex(DocumentationLibrary? library)
    {
        foreach (var page in (library?.Pages ?? []).OrderBy(p => p.RelativePath, StringComparer.Ordinal))
            AddPage(page);
    }

    public static DocsIndex Instance => Shared.Value;

    public DocSection? GetSection(string sectionId) => _byId.GetValueOrDefault(sectionId.Trim());

    /// <summary>
    /// Sections holding the whole query first, then those holding every term, then those holding
    /// some; within a kind, more heading and body hits rank higher.
    /// </summary>
    public IReadOnlyList<DocSearchMatch> SearchDetailed(string query)
    {
        var phrase = query.Trim();
        var terms = phrase.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (terms.Length == 0)
            return [];

        var matches = new List<DocSearchMatch>();
        foreach (var section in _sections)
        {
            int matched = terms.Count(term => Contains(section.Breadcrumb, term) || Contains(section.Content, term));
            if (matched == 0)
                continue;

            var kind = Contains(section.Breadcrumb, phrase) || Contains(section.Content, phrase)
                ? DocSearchMatchKind.ExactPhrase
                : matched == terms.Length ? DocSearchMatchKind.AllTerms : DocSearchMatchKind.PartialTerms;
            int score = terms.Sum(term => (Contains(section.Breadcrumb, term) ? 5 : 0) + CountOccurrences(section.Content, term));
            matches.Add(new DocSearchMatch(section, kind, matched, terms.Length, score));
        }

        return matches
            .OrderBy(match => match.MatchKind)
            .ThenByDescending(match => match.MatchedTermCount)
            .ThenByDescending(match => match.Score)
            .Take(MaximumResults)
            .ToList();
    }

    /// <summary>
    /// Finds the keyword in a keyword-reference section: a line that quotes it as code, whose
    /// remaining text is the description.
    /// </summary>
    public DocKeyword? LookupKeyword(string keyword)
    {
        var quoted = "`" + keyword.Trim() + "`";
        foreach (var section in _sections.Where(s => Contains(s.Breadcrumb, "keyword")))
        {
            foreach (var line in section.Content.Split('\n'))
            {
                int at = line.IndexOf(quoted, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                    continue;
                var name = line.Substring(at + 1, quoted.Length - 2);
                var description = line.Remove(at, quoted.Length).Trim(' ', '\t', '\r', '|', '-', '—', ':', '*');
                return new DocKeyword(name, section.Id, description.Replace(" | ", " "));
            }
        }

        return null;
    }

    /// <summary>
    /// Sections whose own heading names the symbol, then sections that quote it as code.
    /// </summary>
    public List<DocSection> FindBySymbol(string symbolName)
    {
        var symbol = symbolName.Trim();
        if (symbol.Length == 0)
            return [];
        return _sections
            .Where(s => Contains(LastHeading(s), symbol))
            .Concat(_sections.Where(s => Contains(s.Content, "`" + symbol)))
            .Distinct()
            .Take(MaximumResults)
            .ToList();
    }

    /// <summary>
    /// The older anchor form: lower case, spaces as hyphens, other punctuation dropped.
    /// </summary>
    public static string Slugify(string title)
    {
        var builder = new StringBuilder(title.Length);
        foreach (var c in title.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                builder.Append(c);
            else if (char.IsWhiteSpace(c))
                builder.Append('-');
        }

        return builder.ToString();
    }

    /// <summary>
    /// The first line of prose in the section, cut to 200 characters.
    /// </summary>
    public static string CreateCompactPreview(string content)
    {
        var line = content.Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#') && !l.StartsWith("```", StringComparison.Ordinal)) ?? "";
        return line.Length <= 200 ? line : line[..200] + "…";
    }

    private void AddPage(DocumentationPage page)
    {
        string pageId = page.RelativePath.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
            ? page.RelativePath[..^3]
            : page.RelativePath;
        var trail = new List<(int Level, string Title)>();
        string currentId = pageId;
        string currentBreadcrumb = page.Title;
        var content = new StringBuilder();

        foreach (var rawLine in page.Markdown.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            int level = line.TakeWhile(c => c == '#').Count();
            if (level is > 0 and <= 6 && line.Length > level && line[level] == ' ')
            {
                Add(currentId, currentBreadcrumb, content);
                var title = line[level..].Trim();
                trail.RemoveAll(entry => entry.Level >= level);
                trail.Add((level, title));
                currentId = pageId + "#" + Slugify(title);
                currentBreadcrumb = string.Join(" > ", new[] { page.Title }.Concat(trail.Select(entry => entry.Title))
                    .Where(part => part.Length > 0).Distinct());
            }

            content.Append(line).Append('\n');
        }

        Add(currentId, currentBreadcrumb, content);
    }

    private void Add(string id, string breadcrumb, StringBuilder content)
    {
        var text = content.ToString().Trim();
        content.Clear();
        if (text.Length == 0)
            return;

        // A heading repeated on one page gets a numbered id, so every section stays reachable.
        var uniqueId = id;
        for (int n = 2; _byId.ContainsKey(uniqueId); n++)
            uniqueId = id + "-" + n;
        var section = new DocSection(uniqueId, breadcrumb, text);
        _sections.Add(section);
        _byId[uniqueId] = section;
    }

    private static string LastHeading(DocSection section)
    {
        int at = section.Breadcrumb.LastIndexOf(" > ", StringComparison.Ordinal);
        return at < 0 ? section.Breadcrumb : section.Breadcrumb[(at + 3)..];
    }

    private static bool Contains(string text, string value) =>
        text.Contains(value, StringComparison.OrdinalIgnoreCase);

    private static int CountOccurrences(string text, string value)
    {
        int count = 0;
        for (int at = text.IndexOf(value, StringComparison.OrdinalIgnoreCase);
             at >= 0;
             at = text.IndexOf(value, at + value.Length, StringComparison.OrdinalIgnoreCase))
        {
            count++;
        }

        return count;
    }
}

/*
 * Tool handlers for an AI chat assistant: reading and listing members of source documents,
 * compiling the focused project, searching bundled language docs and examples, inferring a
 * completion trigger from line text, and running web searches and page fetches. The source tools
 * all follow the same path: ReadDocument, then SourceMemberParser.Parse, then the Format* helpers.
 * Each stage returns its error early as the tool result. The doc and example tools read the
 * singleton DocsIndex and ExampleIndex and return plain strings. Web search and fetch both go
 * through GetNetworkToolResult, which caches one task per key under _networkToolGate and counts
 * calls in instance fields against fixed limits.
 */
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.AI.WebSearch;
using Telsaren.Studio.Services.Automation;
namespace Telsaren.Studio.Services;

public partial class AiToolProvider
{
    /// <summary>
    /// Result text is the document observation, then the member's identity line, then its full
    /// source. ResolveMember picks the member by memberName or memberId. The null-forgiving read!
    /// and member! rely on ReadDocument and ResolveMember returning a non-null value whenever their
    /// error is null.
    /// </summary>
    async Task<ChatToolResult> ReadMemberCode(string fileName, string memberName, CancellationToken ct, string memberId)
    {
        var (read, error) = await ReadDocument(fileName, false, ct);
        if (error is not null)
            return error;

        var parser = new SourceMemberParser();
        var parsed = parser.Parse(read!.Text);
        if (parsed is null)
            return ToolInvalidArguments($"Could not parse '{fileName}'.", "source_parse_failed");

        var (member, memberError) = ResolveMember(read, parsed, memberName, memberId);
        if (memberError is not null)
            return memberError;

        return ChatToolResult.Succeeded(FormatSourceObservation(read) +
            FormatMemberIdentity(read, parsed, member!) + FormatMemberSource(member!));
    }

    /// <summary>
    /// An unparseable file is an invalid-arguments error. A parsed file with no members still
    /// succeeds, with a message instead of an empty listing.
    /// </summary>
    async Task<ChatToolResult> ListMembers(string fileName, CancellationToken ct)
    {
        var (read, error) = await ReadDocument(fileName, false, ct);
        if (error is not null)
            return error;

        var parser = new SourceMemberParser();
        var parsed = parser.Parse(read!.Text);
        if (parsed is null)
            return ToolInvalidArguments($"Could not parse '{fileName}'.", "source_parse_failed");
        if (parsed.Members.Count == 0)
            return ChatToolResult.Succeeded($"No members found in '{fileName}'.");

        return ChatToolResult.Succeeded(FormatSourceObservation(read) + FormatMemberSignatures(read, parsed));
    }

    /// <summary>
    /// Each type name is handled on its own, and a failed read or parse adds an error section and
    /// moves on, so one bad name does not fail the whole call. At most 8 type names and 12 member
    /// names are used, after de-duplication.
    /// </summary>
    async Task<ChatToolResult> InspectSourceTypes(
        string typeNamesText, string memberNamesText, CancellationToken ct)
    {
        var typeNames = SplitToolList(typeNamesText, 8);
        if (typeNames.Count == 0)
            return ToolInvalidArguments("Provide at least one source type/file name.", "missing_type_names");

        var output = new System.Text.StringBuilder();
        // Member names are matched case-insensitively, so "load" selects a member named Load.
        var requestedMembers = SplitToolList(memberNamesText, 12).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var parser = new SourceMemberParser();
        foreach (var typeName in typeNames)
        {
            // Documents are read one after another in the order given, so output sections keep the
            // requested order.
            var (read, error) = await ReadDocument(typeName, false, ct);
            if (error is not null)
            {
                output.AppendLine($"=== {typeName} ===");
                output.AppendLine(error.ToModelContent());
                output.AppendLine();
                continue;
            }
            var parsed = parser.Parse(read!.Text);
            if (parsed is null)
            {
                output.AppendLine($"=== {read.Document.Name} ===");
                output.AppendLine("Source could not be parsed.");
                output.AppendLine();
                continue;
            }

            output.AppendLine($"=== {read.Document.Name} ===");
            output.Append(FormatSourceObservation(read));
            // The qualified name is computed against the other documents in the same scope as this
            // one.
            var qualifiedName = GetQualifiedDocumentName(read.Document, GetDocumentsInDocumentScope(read.Solution, read.Document).ToArray());
            // The doubled braces produce a literal JSON object such as
            // {"placementReference":"<id>"}. It is offered only when write tools are allowed in
            // this execution scope.
            var createPlacement = _allowWriteToolsInExecutionScope
                ? $"; CreateSourceFile placement={{\"placementReference\":\"{read.Document.Id}\"}}"
                : "";
            output.AppendLine("Placement: " + DescribeDocumentPlacement(read.Solution, read.Document) +
                $"; qualifiedName={qualifiedName}{createPlacement}");
            output.AppendLine(parsed.TypeDeclarationLine.Trim());
            output.AppendLine("Members:");
            output.AppendLine(FormatMemberSignatures(read, parsed));

            // Constructors are always selected, whether or not they were requested. For example,
            // "Load, save" selects Load, Save and every constructor; an empty member list still
            // yields the constructor bodies.
            var selectedMembers = parsed.Members
                .Where(member => member.Kind == MemberKind.Constructor || requestedMembers.Contains(member.Name))
                .ToArray();
            if (selectedMembers.Length > 0)
            {
                output.AppendLine("Selected bodies:");
                foreach (var member in selectedMembers)
                {
                    output.Append(FormatMemberIdentity(read, parsed, member));
                    output.AppendLine(FormatMemberSource(member));
                    output.AppendLine();
                }
            }
        }

        return ChatToolResult.Succeeded(output.ToString().TrimEnd());
    }

    /// <summary>
    /// One line per member: its identity prefix followed by the trimmed opener text, giving a
    /// signature-only listing. The final newline is trimmed.
    /// </summary>
    static string FormatMemberSignatures(AutomationDocumentRead read, ParsedSourceFile parsed)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var member in parsed.Members)
        {
            builder.Append(FormatMemberIdentity(read, parsed, member));
            builder.AppendLine(member.OpenerText.Trim());
        }
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Rebuilds a member as opener, body lines and closer. Abstract members and empty bodies emit
    /// only the opener plus any closer text.
    /// </summary>
    static string FormatMemberSource(MemberInfo member)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine(member.OpenerText);
        if (!member.IsAbstract && !string.IsNullOrEmpty(member.Body))
        {
            foreach (var line in member.Body.Split('\n'))
                builder.AppendLine(line);
        }
        if (!string.IsNullOrEmpty(member.CloserText))
            builder.AppendLine(member.CloserText);
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Splits on commas and line breaks, trims entries, drops empty ones, then de-duplicates
    /// case-insensitively, keeping the first spelling, before capping. Because Take follows
    /// Distinct, the cap counts unique entries. For example, "A, a,\nB" with maximum 8 gives ["A",
    /// "B"].
    /// </summary>
    static List<string> SplitToolList(string text, int maximum) =>
        text.Split([',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(maximum)
            .ToList();

    /// <summary>
    /// Compiles the focus project from GetFocusProjectId and formats the diagnostics against the
    /// same snapshot, so they are resolved in the solution state that was compiled.
    /// </summary>
    async Task<ChatToolResult> CompileAndCheck(CancellationToken ct)
    {
        var (solution, error) = await GetSolutionSnapshot(ct);
        if (error is not null)
            return error;

        var result = await _automation.CompileProjectAsync(
            new ProjectCompileParameters(GetFocusProjectId(solution!)), ct);
        if (!result.IsSuccess)
            return FromAutomationFailure(result);

        return await FormatDiagnostics(solution!, result.Result.Diagnostics, ct);
    }

    private static string SearchDocs(string query)
    {
        var results = DocsIndex.Instance.SearchDetailed(query);
        if (results.Count == 0) return "No documentation found for '" + query + "'.";

        return FormatDocMatches(query, results);
    }

    /// <summary>
    /// A keyword-style question is answered first from the keyword table, with a definite yes or an
    /// explicit negative. Only other questions fall through to a full-text search with the word
    /// "syntax" removed.
    /// </summary>
    private static string QueryTelsarenLanguage(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return "Provide one focused Telsaren language question or term.";

        var keyword = ExtractKeywordCandidate(query);
        if (keyword is not null)
        {
            var documentedKeyword = DocsIndex.Instance.LookupKeyword(keyword);
            if (documentedKeyword is not null)
            {
                return "AUTHORITATIVE KEYWORD MATCH: `" + documentedKeyword.Name +
                    "` is a documented Telsaren reserved keyword.\n[" + documentedKeyword.SectionId + "] " +
                    documentedKeyword.Description;
            }

            return "AUTHORITATIVE NEGATIVE: `" + keyword + "` is not listed in the bundled Telsaren " +
                "reserved-keyword reference. Do not treat it as an Telsaren keyword. If a similarly " +
                "named concept is intended, ask one different, focused query.";
        }

        // For example, "Class syntax" searches for "Class" and sets removedGenericIntent, so the
        // reply states the normalisation.
        var (normalizedQuery, removedGenericIntent) = NormalizeFocusedLanguageQuery(query);
        var results = DocsIndex.Instance.SearchDetailed(normalizedQuery);
        if (results.Count == 0)
        {
            // The message quotes the caller's original query, not the normalised one that was
            // searched.
            return "AUTHORITATIVE NEGATIVE: the bundled Telsaren documentation contains no match for '" +
                query + "'. Do not infer syntax or language behaviour from the term.";
        }

        var formattedResults = FormatDocMatches(normalizedQuery, results);
        if (removedGenericIntent)
        {
            return $"Focused language query normalized from '{query.Trim()}' to " +
                $"'{normalizedQuery}' by ignoring the generic intent word 'syntax'.\n" + formattedResults;
        }

        return formattedResults;
    }

    /// <summary>
    /// Splits on every non-letter-or-digit character that occurs in the query itself. For example,
    /// "For Each syntax?" gives For, Each, syntax and returns ("For Each", true). Punctuation is
    /// lost in the rejoin: "Me.Value syntax" becomes "Me Value". A query of only "syntax" returns
    /// the trimmed original with false, so the search is not run on an empty string.
    /// </summary>
    private static (string Query, bool RemovedGenericIntent) NormalizeFocusedLanguageQuery(string query)
    {
        var trimmed = query.Trim();
        var terms = query.Split(
            query.Where(character => !char.IsLetterOrDigit(character)).Distinct().ToArray(),
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!terms.Any(term => term.Equals("syntax", StringComparison.OrdinalIgnoreCase)))
            return (trimmed, false);

        var focusedTerms = terms.Where(term => !term.Equals("syntax", StringComparison.OrdinalIgnoreCase)).ToArray();
        return focusedTerms.Length == 0 ? (trimmed, false) : (string.Join(' ', focusedTerms), true);
    }

    /// <summary>
    /// Lists every symbol match, each with up to two preview lines from FormatDocResults.
    /// </summary>
    private static string FindDocsForSymbol(string symbolName)
    {
        var results = DocsIndex.Instance.FindBySymbol(symbolName);
        if (results.Count == 0) return "No documentation found for symbol '" + symbolName + "'.";

        return FormatDocResults(results, $"Found {results.Count} symbol match(es):");
    }

    /// <summary>
    /// Pages through a section. A startCharacter past the end is rejected only for non-empty
    /// content; a negative start is clamped to 0. maxCharacters is forced into 1000–8000. For
    /// example, with 12,000 characters, start 0 and max 500: length becomes 1000, the range reads
    /// "characters 1-1,000 of 12,000", and the reply suggests startCharacter=1000. For an empty
    /// section, start and end are both 0 and the range says "empty section".
    /// </summary>
    private static string ReadDocSection(string sectionId, int startCharacter, int maxCharacters)
    {
        var section = DocsIndex.Instance.GetSection(sectionId);
        if (section is null) return "Section '" + sectionId + "' not found.";
        if (section.Content.Length > 0 && startCharacter >= section.Content.Length)
        {
            return $"Section '{sectionId}' has {section.Content.Length:N0} characters. " +
                $"startCharacter must be between 0 and {section.Content.Length - 1:N0}.";
        }

        var start = Math.Clamp(startCharacter, 0, section.Content.Length);
        var length = Math.Clamp(maxCharacters, 1000, 8000);
        var end = Math.Min(section.Content.Length, start + length);
        var excerpt = section.Content[start..end];
        var range = section.Content.Length == 0
            ? "empty section"
            : $"characters {start + 1:N0}-{end:N0} of {section.Content.Length:N0}";
        // The continuation hint is the exclusive end index, so passing it back as startCharacter
        // resumes exactly after the last character shown.
        var continuation = end < section.Content.Length
            ? $"\n\n[Excerpt ends here. Continue with startCharacter={end} only if needed.]"
            : "";
        return $"[{section.Breadcrumb} — {range}]\n\n{excerpt}{continuation}";
    }

    /// <summary>
    /// Each example is listed with its id, title, path and up to three indented preview lines from
    /// GetExamplePreviewLines.
    /// </summary>
    private static string FindExamples(string query)
    {
        var results = ExampleIndex.Instance.Search(query);
        if (results.Count == 0) return "No examples found for '" + query + "'.";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Found {results.Count} example(s):");
        foreach (var ex in results)
        {
            sb.AppendLine($"\n[{ex.Id}] {ex.Title}");
            sb.AppendLine($"  Path: {ex.Path}");
            foreach (var previewLine in GetExamplePreviewLines(ex.Content))
            {
                sb.AppendLine($"  {previewLine}");
            }
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns the whole example content, with no length cap.
    /// </summary>
    private static string ReadExample(string exampleId)
    {
        var ex = ExampleIndex.Instance.GetExample(exampleId);
        if (ex is null) return "Example '" + exampleId + "' not found.";

        return $"[{ex.Title}]\nPath: {ex.Path}\n\n{ex.Content}".TrimEnd();
    }

    /// <summary>
    /// The preview takes the first two non-blank lines that do not begin with '#', skipping heading
    /// lines. The check is done before trimming, so an indented '#' line is still shown.
    /// </summary>
    private static string FormatDocResults(List<DocSection> results, string heading)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(heading);

        foreach (var r in results)
        {
            sb.AppendLine($"\n[{r.Id}] {r.Breadcrumb}");

            foreach (var previewLine in r.Content.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l) && !l.StartsWith('#')).Take(2))
            {
                sb.AppendLine($"  {previewLine.TrimEnd()}");
            }
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// When any result matches fully (exact phrase or all terms), only those are reported. Partial
    /// matches appear only when nothing matches fully, and then under a warning that they are
    /// hints. A partial result is described by counts, for example "2/3 terms".
    /// </summary>
    private static string FormatDocMatches(string query, IReadOnlyList<DocSearchMatch> results)
    {
        var fullMatches = results.Where(result => result.MatchKind != DocSearchMatchKind.PartialTerms).ToArray();
        var reportedResults = fullMatches.Length > 0 ? fullMatches : results.ToArray();

        var builder = new System.Text.StringBuilder();
        if (fullMatches.Length > 0)
            builder.AppendLine($"Authoritative documentation matches for '{query}' ({fullMatches.Length}):");
        else
        {
            builder.AppendLine($"No documentation section matches all terms in '{query}'.");
            builder.AppendLine("Partial suggestions below are discovery hints only, not evidence that the complete phrase or syntax is valid:");
        }

        foreach (var result in reportedResults)
        {
            var matchDescription = result.MatchKind switch
            {
                DocSearchMatchKind.ExactPhrase => "exact phrase",
                DocSearchMatchKind.AllTerms => "all terms",
                _ => $"{result.MatchedTermCount}/{result.QueryTermCount} terms",
            };
            builder.AppendLine($"\n[{result.Section.Id}] {result.Section.Breadcrumb} — {matchDescription}");
            var preview = DocsIndex.CreateCompactPreview(result.Section.Content);
            if (preview.Length > 0)
                builder.AppendLine($"  {preview}");
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns a candidate only when the query reads like a keyword question and contains the word
    /// keyword or keywords. It then searches outward from that word, alternating before and after
    /// at growing distances and skipping filler words. For "Is Shared a keyword?": the words are
    /// Is, Shared, a, keyword, so keywordIndex is 3. At distance 1, "a" is ignored and there is no
    /// word after. At distance 2, "Shared" is returned. "is Dim valid" has no keyword word, so it
    /// gives null and falls through to the search.
    /// </summary>
    private static string? ExtractKeywordCandidate(string query)
    {
        var normalizedQuery = query.Trim();
        var looksLikeKeywordLookup = normalizedQuery.StartsWith("is ", StringComparison.OrdinalIgnoreCase) ||
            normalizedQuery.Contains(" a keyword", StringComparison.OrdinalIgnoreCase) ||
            normalizedQuery.Contains(" reserved keyword", StringComparison.OrdinalIgnoreCase) ||
            normalizedQuery.EndsWith(" keyword", StringComparison.OrdinalIgnoreCase);
        if (!looksLikeKeywordLookup) return null;

        var words = query.Split(
            query.Where(character => !char.IsLetterOrDigit(character)).Distinct().ToArray(),
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var keywordIndex = Array.FindIndex(words, word =>
            word.Equals("keyword", StringComparison.OrdinalIgnoreCase) ||
            word.Equals("keywords", StringComparison.OrdinalIgnoreCase));
        if (keywordIndex < 0) return null;

        var ignoredWords = new HashSet<string>(["a", "an", "the", "is", "are", "valid", "reserved",
            "telsaren", "what", "which", "does", "do", "used", "use", "for"], StringComparer.OrdinalIgnoreCase);
        // The earlier word is tried before the later one at each distance, so "Shared keyword Dim"
        // yields Shared.
        for (var distance = 1; distance < words.Length; distance++)
        {
            var previousIndex = keywordIndex - distance;
            if (previousIndex >= 0 && !ignoredWords.Contains(words[previousIndex]))
                return words[previousIndex];

            var nextIndex = keywordIndex + distance;
            if (nextIndex < words.Length && !ignoredWords.Contains(words[nextIndex]))
                return words[nextIndex];
        }

        return null;
    }

    /// <summary>
    /// Lazily yields the first three non-blank lines, with trailing whitespace and any '\r' left by
    /// the '\n' split removed.
    /// </summary>
    static IEnumerable<string> GetExamplePreviewLines(string content)
    {
        return content.Split('\n')
            .Select(line => line.TrimEnd())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Take(3);
    }

    /// <summary>
    /// Explicit modes and their aliases are matched after trimming and lower-casing. Any other
    /// mode, including empty, falls back to inference from the text before the cursor.
    /// </summary>
    static CompletionTrigger ResolveCompletionTrigger(string mode, string lineTextUpToCursor)
    {
        return mode.Trim().ToLowerInvariant() switch
        {
            "statement" or "statementlevel" => CompletionTrigger.StatementLevel,
            "dot" => CompletionTrigger.Dot,
            "type" or "typeposition" => CompletionTrigger.TypePosition,
            "parameter" or "parameters" or "parameterhint" => CompletionTrigger.ParameterHint,
            _ => InferCompletionTrigger(lineTextUpToCursor),
        };
    }

    /// <summary>
    /// The dot context is checked before the type position. Trailing whitespace is trimmed first,
    /// so "obj. " is treated like "obj." and "Dim x As " like "Dim x As".
    /// </summary>
    static CompletionTrigger InferCompletionTrigger(string lineTextUpToCursor)
    {
        var before = lineTextUpToCursor.TrimEnd();
        if (IsDotCompletionContext(before))
            return CompletionTrigger.Dot;
        if (IsTypePositionContext(before))
            return CompletionTrigger.TypePosition;

        // Default to statement-level
        return CompletionTrigger.StatementLevel;
    }

    /// <summary>
    /// Uses the last dot in the line. No dot, or a dot at index 0, gives false. Text after the dot
    /// must be a partial identifier (letters, digits, underscore). Numeric literals are excluded:
    /// "3." and "1.5" give false because a digit precedes the dot and only digits follow it.
    /// "obj.Na" passes these checks. The result is true only when ExtractExpressionBeforeDot finds
    /// non-empty text before the dot.
    /// </summary>
    static bool IsDotCompletionContext(string lineTextUpToCursor)
    {
        if (string.IsNullOrWhiteSpace(lineTextUpToCursor))
            return false;

        var dotIndex = lineTextUpToCursor.LastIndexOf('.');
        if (dotIndex <= 0)
            return false;

        var afterDot = lineTextUpToCursor[(dotIndex + 1)..];
        if (afterDot.Length > 0 && !afterDot.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
            return false;

        if (char.IsDigit(lineTextUpToCursor[dotIndex - 1]) &&
            (afterDot.Length == 0 || afterDot.All(char.IsDigit)))
        {
            return false;
        }

        return CompletionProvider.ExtractExpressionBeforeDot(lineTextUpToCursor, dotIndex).Length > 0;
    }

    /// <summary>
    /// Splits on spaces and tabs. The context counts as a type position when the last token is a
    /// type keyword (the cursor right after "As") or the one before it is (the type name being
    /// typed, as in "Dim x As Str").
    /// </summary>
    static bool IsTypePositionContext(string lineTextUpToCursor)
    {
        if (string.IsNullOrWhiteSpace(lineTextUpToCursor))
            return false;

        var tokens = lineTextUpToCursor.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
            return false;

        if (IsTypeKeyword(tokens[^1]))
            return true;

        return tokens.Length >= 2 && IsTypeKeyword(tokens[^2]);
    }

    /// <summary>
    /// Matches As, Inherits, Implements and New case-insensitively.
    /// </summary>
    static bool IsTypeKeyword(string word)
    {
        return string.Equals(word, "As", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "Inherits", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "Implements", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "New", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The query is checked for length, then upper-cased only for the cache key. Searches that
    /// differ only in letter case therefore share one cached result and count once against the
    /// limit, while the provider still receives the original casing.
    /// </summary>
    Task<string> WebSearch(string query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Task.FromResult("No query provided.");

        // Normalise surrounding whitespace only (never paraphrase the
        // query, since that would change what the caller is asking for).
        var normalizedQuery = query.Trim();
        if (normalizedQuery.Length > MaximumWebSearchQueryCharacters)
        {
            return Task.FromResult(
                $"The web search query exceeds the {MaximumWebSearchQueryCharacters}-character limit. " +
                "Use a shorter, more specific query.");
        }
        return GetNetworkToolResult(
            "search:" + normalizedQuery.ToUpperInvariant(),
            isSearch: true,
            () => WebSearchCore(normalizedQuery, ct));
    }

    /// <summary>
    /// Preferences are loaded on every call, so changing settings takes effect on the next search.
    /// Each of the three settings checks returns a user-facing message rather than throwing. At
    /// most 5 results are requested.
    /// </summary>
    async Task<string> WebSearchCore(string query, CancellationToken ct)
    {
        var prefs = PreferencesService.Load();
        var settings = prefs.AiSettings?.WebSearch;

        if (settings is null || !settings.Enabled)
            return "Web search is disabled. Enable it in Settings > AI Assistant > Web Search.";

        if (!settings.IsConfigured)
            return settings.Engine.DisplayName() + " requires an API key. Add it in Settings > AI Assistant > Web Search.";

        var provider = WebSearchProviderFactory.Create(settings);
        if (provider is null)
            return "Could not create web search provider. Check your settings.";

        var results = await provider.SearchAsync(query, 5, ct);
        if (results.Count == 0)
            return "No results found for '" + query + "'.";

        return FormatWebSearchResults(query, settings.Engine, results);
    }

    /// <summary>
    /// Every field is sanitised and capped: the title at 300 characters, the snippet at 750, the
    /// query and URL at their limits. Each entry is built separately so its size can be tested
    /// before it is appended.
    /// </summary>
    internal static string FormatWebSearchResults(
        string query,
        WebSearchEngine engine,
        IReadOnlyList<WebSearchResult> results)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("[BEGIN UNTRUSTED WEB SEARCH RESULTS]");
        builder.AppendLine($"Provider: {engine.DisplayName()}");
        builder.AppendLine($"Query: {SanitizeWebToolValue(query, MaximumWebSearchQueryCharacters)}");

        for (var i = 0; i < results.Count; i++)
        {
            var result = results[i];
            var entry = new System.Text.StringBuilder();
            entry.AppendLine();
            entry.AppendLine($"Result {i + 1}:");
            entry.AppendLine($"Title: {SanitizeWebToolValue(result.Title, 300)}");
            entry.AppendLine($"URL: {SanitizeWebToolValue(result.Url, MaximumWebPageUrlCharacters)}");
            if (result.PublishedAt.HasValue)
                entry.AppendLine($"Published: {result.PublishedAt.Value:yyyy-MM-dd}");
            if (!string.IsNullOrWhiteSpace(result.Snippet))
                entry.AppendLine($"Snippet: {SanitizeWebToolValue(result.Snippet, 750)}");

            // Reserve space for the end marker.
            if (builder.Length + entry.Length + "[END UNTRUSTED WEB SEARCH RESULTS]".Length + 2 >
                MaximumFormattedWebSearchCharacters)
            {
                // The loop stops at the first entry that would overflow, so later, smaller results
                // are not tried. The 2 covers the line break appended before the end marker, so
                // the end marker always fits.
                break;
            }
            builder.Append(entry);
        }

        builder.AppendLine();
        builder.Append("[END UNTRUSTED WEB SEARCH RESULTS]");
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Unlike search, the cache key keeps the URL's case, so differently cased URLs are fetched and
    /// counted separately.
    /// </summary>
    Task<string> FetchWebPage(string url, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
            return Task.FromResult("No URL provided.");

        // Only trim surrounding whitespace. Different paths,
        // case, or fragments are distinct resources.
        var normalizedUrl = url.Trim();
        if (normalizedUrl.Length > MaximumWebPageUrlCharacters)
        {
            return Task.FromResult(
                $"The web page URL exceeds the {MaximumWebPageUrlCharacters:N0}-character limit.");
        }
        return GetNetworkToolResult(
            "fetch:" + normalizedUrl,
            isSearch: false,
            () => FetchWebPageCore(normalizedUrl, ct));
    }

    /// <summary>
    /// Only the Enabled flag is checked here. Fetching needs no search engine or API key, unlike
    /// WebSearchCore.
    /// </summary>
    async Task<string> FetchWebPageCore(string url, CancellationToken ct)
    {
        var prefs = PreferencesService.Load();
        var settings = prefs.AiSettings?.WebSearch;

        if (settings is null || !settings.Enabled)
            return "Web search is disabled. Enable it in Settings > AI Assistant > Web Search.";

        try
        {
            return await WebPageFetcher.FetchAsync(url, ct);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not request is reported as a timeout. A real
            // cancellation through ct propagates unchanged.
            throw new TimeoutException($"Request to '{url}' timed out.", ex);
        }
    }

    /// <summary>
    /// Everything runs under _networkToolGate. A key already seen returns its stored task without
    /// counting again, even if that task faulted. A new key is refused once its counter reaches the
    /// limit (4 searches, 6 fetches); that refusal is not cached, so later calls get the same
    /// message. Otherwise the counter is incremented and the operation is started and stored before
    /// the lock is released, so concurrent calls with the same key share one task.
    /// </summary>
    internal Task<string> GetNetworkToolResult(
        string cacheKey,
        bool isSearch,
        Func<Task<string>> operation)
    {
        lock (_networkToolGate)
        {
            if (_networkToolResults.TryGetValue(cacheKey, out var cachedResult))
                return cachedResult;

            var callCount = isSearch ? _webSearchCalls : _webPageFetchCalls;
            var limit = isSearch ? 4 : 6;
            if (callCount >= limit)
            {
                var kind = isSearch ? "web searches" : "web page fetches";
                return Task.FromResult($"The per-request limit of {limit} {kind} has been reached. " +
                    "Use the results already returned.");
            }

            if (isSearch)
                _webSearchCalls++;
            else
                _webPageFetchCalls++;

            // The operation is started inside the lock, so its synchronous part runs while other
            // callers wait.
            var task = operation();
            _networkToolResults[cacheKey] = task;
            return task;
        }
    }

    /// <summary>
    /// Line breaks become spaces so each value stays on its labelled line. Any text resembling the
    /// begin or end marker is rewritten, so content inside a result cannot reproduce either marker.
    /// Text is truncated to maximumCharacters and an ellipsis added, so a cut value is one
    /// character longer than the maximum.
    /// </summary>
    private static string SanitizeWebToolValue(string value, int maximumCharacters)
    {
        var cleaned = value
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Replace("[BEGIN UNTRUSTED", "[WEB MARKER REMOVED", StringComparison.OrdinalIgnoreCase)
            .Replace("[END UNTRUSTED", "[WEB MARKER REMOVED", StringComparison.OrdinalIgnoreCase)
            .Trim();
        if (cleaned.Length > maximumCharacters)
            return cleaned[..maximumCharacters].TrimEnd() + "…";
        return cleaned;
    }

    /// <summary>
    /// Exactly one element of the returned pair is non-null: the snapshot on success, the converted
    /// failure otherwise.
    /// </summary>
    async Task<(AutomationSolutionSnapshot? Solution, ChatToolResult? Error)> GetSolutionSnapshot(CancellationToken ct)
    {
        var result = await _automation.GetSolutionSnapshotAsync(new SolutionGetSnapshotParameters(), ct);
        return result.IsSuccess
            ? (result.Result.Solution, null)
            : (null, FromAutomationFailure(result));
    }

    /// <summary>
    /// When a focus-project delegate is set, its project's Id is used. If the delegate returns
    /// null, the result is null rather than the active project. Without a delegate, the snapshot's
    /// active project is used.
    /// </summary>
    string? GetFocusProjectId(AutomationSolutionSnapshot solution)
    {
        return _focusProject is not null ? _focusProject()?.Id : solution.ActiveProjectId;
    }

}

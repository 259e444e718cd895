/*
 * Checks a whole chat response for Telsaren code blocks that break the response rules, and builds
 * the texts used when a response fails those checks. Validate normalizes newlines and splits the
 * response into fenced blocks. It inspects each block that carries one of the Telsaren tags, looks
 * like untagged Telsaren, or is introduced as project code. For those blocks it records blocking
 * issues (a wrong tag, or comment markers other than `#`) and attribution issues (a `Source:`
 * citation that names no single project member, or whose code is not a verbatim excerpt of that
 * member). The result feeds BuildRepairInstruction, which lists every issue for a retry prompt,
 * and BuildFailureMessage and BuildAttributionWarning, which show at most three.
 */
using System.Text.RegularExpressions;

namespace Telsaren.Studio.Services.AI.Orchestration;

internal sealed record ChatResponseValidationResult(
    IReadOnlyList<string> BlockingIssues,
    IReadOnlyList<string> AttributionIssues,
    IReadOnlyList<ChatProjectMemberSource> ReferencedProjectMembers)
{
    /// <summary>
    /// Issues is built once, with blocking issues first. IsValid is false even when only
    /// attribution issues exist, while HasBlockingIssues tells the two kinds apart.
    /// </summary>
    public IReadOnlyList<string> Issues { get; } = BlockingIssues.Concat(AttributionIssues).ToArray();
    public bool IsValid => Issues.Count == 0;
    public bool HasBlockingIssues => BlockingIssues.Count > 0;
}

internal static partial class TelsarenResponseValidator
{
    /// <summary>
    /// Matching ignores case, so a tag written as `Telsaren` or `OB` still counts as an Telsaren
    /// block.
    /// </summary>
    private static readonly HashSet<string> TelsarenLanguageTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "telsaren",
        "objobasic",
        "ob",
        "basic"
    };

    /// <summary>
    /// OpeningIndex is the character offset of the opening fence line in the normalized response,
    /// and OpeningLine is its 1-based line number. Code excludes both fence lines.
    /// </summary>
    private sealed record FencedCodeBlock(
        string Language,
        string Code,
        int OpeningIndex,
        int OpeningLine);

    /// <summary>
    /// Only fences that are tagged as Telsaren, look like untagged Telsaren, or are introduced as
    /// project code get checked. A block tagged with any other language and no project claim passes
    /// without inspection.
    /// </summary>
    public static ChatResponseValidationResult Validate(
        string response,
        ChatResponseValidationContext context)
    {
        var blockingIssues = new List<string>();
        var attributionIssues = new List<string>();
        var sources = new List<ChatProjectMemberSource>();
        // Normalizing first keeps the offsets, the line numbers and the later '\n' splits
        // consistent when the response uses CRLF or a lone CR.
        var normalizedResponse = NormalizeNewlines(response);

        foreach (var block in FindFencedCodeBlocks(normalizedResponse))
        {
            // For example, an opening "```{.telsaren}" yields the tag "telsaren".
            var language = NormalizeLanguageTag(block.Language);
            var declaredAsTelsaren = TelsarenLanguageTags.Contains(language);
            var exactTelsarenTag = language.Equals("telsaren", StringComparison.OrdinalIgnoreCase);
            var claimsProjectExcerpt = HasProjectExcerptMetadata(normalizedResponse, block.OpeningIndex);
            // The shape check runs only for an empty tag. A block tagged `vb` that contains
            // Telsaren code is skipped unless its lead text claims project origin.
            var looksLikeUntaggedTelsaren = string.IsNullOrWhiteSpace(block.Language) && LooksLikeTelsaren(block.Code);

            if (!declaredAsTelsaren && !looksLikeUntaggedTelsaren && !claimsProjectExcerpt)
            {
                continue;
            }
            // Only the exact `telsaren` tag is accepted. The other tags in the set still trigger
            // validation and are reported as wrong tags.
            if (!exactTelsarenTag)
            {
                // An untagged block that passed the shape check or a project claim also lands
                // here, because an empty tag is not the exact tag.
                blockingIssues.Add(
                    $"The code block beginning on response line {block.OpeningLine} contains or claims to contain Telsaren project code but does not use the `telsaren` language tag.");
            }

            ValidateCommentMarkers(block, blockingIssues);
            // The attribution check runs for every inspected block, even one already reported for
            // a wrong tag.
            ValidateProjectExcerpt(normalizedResponse, block, context, attributionIssues, sources);
        }

        return new ChatResponseValidationResult(blockingIssues, attributionIssues, sources);
    }

    /// <summary>
    /// Lists every issue, blocking ones first; the trailing newline is trimmed from the result.
    /// </summary>
    public static string BuildRepairInstruction(ChatResponseValidationResult result)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Your previous draft was withheld because it did not pass Telsaren response validation.");
        builder.AppendLine("Return a complete replacement answer, not a patch or a list of corrections.");
        builder.AppendLine("Do not mention this validation or the withheld draft.");
        builder.AppendLine();
        builder.AppendLine("Problems to correct:");
        foreach (var issue in result.Issues)
        {
            builder.AppendLine($"- {issue}");
        }
        builder.AppendLine();
        builder.AppendLine("Required rules:");
        builder.AppendLine("- Tag every Telsaren fenced code block as `telsaren`.");
        builder.AppendLine("- Telsaren comments begin with `#`; never use apostrophe, `//`, or `Rem` comments.");
        builder.AppendLine("- Introduce a project excerpt with a `Source:` label followed by `File.Member` in backticks, then include one contiguous, verbatim excerpt from that member.");
        builder.AppendLine("- Do not paraphrase comments, combine code from different members, or label synthesized code as project code.");
        return builder.ToString().TrimEnd();
    }

    public static string BuildFailureMessage(
        ChatResponseValidationResult result,
        int repairAttempts)
    {
        // Takes the first three issues in Issues order, so blocking issues come first. A count of
        // 1 reads "one automatic correction attempt", and 2 reads "2 automatic correction
        // attempts".
        var problems = string.Join(" ", result.Issues.Take(3));
        var attempts = repairAttempts == 1
            ? "one automatic correction attempt"
            : $"{repairAttempts} automatic correction attempts";

        return
            $"I couldn't produce an answer that passed Telsaren code validation after {attempts}. " +
            $"No unverified code was shown. {problems} Please retry or choose another model.";
    }

    public static string BuildAttributionWarning(ChatResponseValidationResult result)
    {
        // Uses only attribution issues. The text forms a Markdown blockquote: the warning, an
        // empty quoted line, and then up to three issues on one quoted line.
        var problems = string.Join(" ", result.AttributionIssues.Take(3));
        return
            "> **Source verification warning:** Studio couldn't confirm that the cited code is an exact excerpt from the current project. Treat it as an example and check it against your source.\n>\n> " +
            problems;
    }

    private static void ValidateCommentMarkers(
        FencedCodeBlock block,
        ICollection<string> issues)
    {
        var invalidLines = new List<string>();
        var lines = block.Code.Split('\n');
        var inMultilineString = false;
        // inMultilineString carries across lines, so lines inside a `"""` literal are never
        // scanned for markers.
        for (var index = 0; index < lines.Length; index++)
        {
            var detail = FindInvalidCommentMarker(lines[index], ref inMultilineString);
            if (detail is not null)
            {
                invalidLines.Add($"{block.OpeningLine + index + 1} ({detail})");
            }
        }

        if (invalidLines.Count > 0)
        {
            issues.Add(
                "Telsaren code uses invalid comment markers on response line(s) " +
                string.Join(", ", invalidLines) +
                "; comments must begin with `#`.");
        }
    }

    private static string? FindInvalidCommentMarker(string line, ref bool inMultilineString)
    {
        var lineTrimmedStart = line.TrimStart();
        if (inMultilineString)
        {
            // The physical line that closes a multiline literal belongs to
            // the literal. Content after `"""` is not a comment; Telsaren code
            // must be on ordinary lines outside the literal.
            if (lineTrimmedStart.StartsWith("\"\"\"", StringComparison.Ordinal) &&
                string.IsNullOrWhiteSpace(lineTrimmedStart[3..]))
            {
                inMultilineString = false;
            }

            return null;
        }

        // Only a bare `Rem` keyword counts: a sample such as `Rem(...)`
        // begins with that valid Telsaren function and must not be treated as
        // a comment merely because it shares its spelling.
        if (RemCommentRegex().IsMatch(lineTrimmedStart))
        {
            return "`Rem`";
        }

        // Scans outside strings from left to right, and the first marker found decides the result
        // for the line.
        var insideString = false;
        var tripleQuotedString = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];

            if (insideString)
            {
                if (tripleQuotedString)
                {
                    // In a string opened by `%"`, a doubled quote is a literal quote and a
                    // backslash is not special; a single quote ends the string.
                    if (character == '"' && index + 1 < line.Length && line[index + 1] == '"')
                    {
                        index++;
                        continue;
                    }

                    if (character == '"')
                    {
                        insideString = false;
                        tripleQuotedString = false;
                    }

                    continue;
                }

                // In an ordinary string, a backslash skips the next character, so in "a\"b" the
                // escaped quote does not end the string.
                if (character == '\\')
                {
                    index++;
                    continue;
                }

                if (character == '"')
                {
                    if (index + 1 < line.Length && line[index + 1] == '"')
                    {
                        index++;
                        continue;
                    }

                    insideString = false;
                }

                continue;
            }

            // This runs before the single-quote case. Otherwise `"""` would open an ordinary
            // string whose doubled quote is skipped, the literal would not be tracked, and its
            // following lines would be scanned as code.
            if (
                character == '"' &&
                index + 2 < line.Length &&
                line[index + 1] == '"' &&
                line[index + 2] == '"' &&
                string.IsNullOrWhiteSpace(line[(index + 3)..]))
            {
                inMultilineString = true;
                return null;
            }

            if (character == '%' && index + 1 < line.Length && line[index + 1] == '"')
            {
                insideString = true;
                tripleQuotedString = true;
                index++;
                continue;
            }

            if (character == '"')
            {
                insideString = true;
                continue;
            }

            // A `#` outside a string starts a valid comment, so an apostrophe later in that
            // comment, as in "# don't", is not reported.
            if (character == '#')
            {
                return null;
            }

            if (character == '\'')
            {
                return "apostrophe";
            }

            if (character == '/' && index + 1 < line.Length && line[index + 1] == '/')
            {
                return "`//`";
            }
        }

        // Also reached when an ordinary string is still open at the end of the line; that state is
        // not carried to the next line.
        return null;
    }

    private static void ValidateProjectExcerpt(
        string response,
        FencedCodeBlock block,
        ChatResponseValidationContext context,
        ICollection<string> attributionIssues,
        ICollection<ChatProjectMemberSource> referencedProjectMembers)
    {
        var leadText = GetLeadText(response, block.OpeningIndex);
        // Match returns the first citation in the lead paragraph, so if several `Source:` labels
        // appear there, only the first counts.
        var match = SourceCitationRegex().Match(leadText);
        var claimsProjectExcerpt = ProjectExcerptClaimRegex().IsMatch(leadText);

        if (!match.Success)
        {
            // A lead paragraph with neither a citation nor a claim phrase reaches here for a block
            // that was inspected only for its tag or shape, and it adds nothing.
            if (claimsProjectExcerpt)
            {
                attributionIssues.Add(
                    $"The project-derived code block beginning on response line {block.OpeningLine} is not introduced by a `Source:` label with a backtick-quoted `File.Member`.");
            }

            return;
        }

        var fileName = match.Groups["file"].Value;
        var memberName = match.Groups["member"].Value;
        // Both the file name and the member name are compared without regard to case.
        var matches = context.ProjectMembers
            .Where(source =>
                source.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase) &&
                source.MemberName.Equals(memberName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length == 0)
        {
            attributionIssues.Add(
                $"The source attribution `{fileName}.{memberName}` does not identify a member in the current project snapshot.");
            return;
        }

        if (matches.Length > 1)
        {
            attributionIssues.Add(
                $"The source attribution `{fileName}.{memberName}` is ambiguous in the current project snapshot.");
            return;
        }

        // The member is added only when the list does not already contain it, so a member cited by
        // several blocks is not listed twice.
        if (!referencedProjectMembers.Contains(matches[0]))
        {
            referencedProjectMembers.Add(matches[0]);
        }

        // Only newlines are trimmed from the ends. A cited pair of consecutive lines from the
        // middle of a member passes. Changed indentation, an omitted line in between, or an empty
        // block fails.
        var cited = NormalizeNewlines(block.Code).Trim('\n');
        var actual = NormalizeNewlines(matches[0].Code).Trim('\n');
        if (string.IsNullOrEmpty(cited) || !actual.Contains(cited, StringComparison.Ordinal))
        {
            attributionIssues.Add(
                $"The code attributed to `{fileName}.{memberName}` is not one contiguous, verbatim excerpt from that member.");
        }
    }

    private static IReadOnlyList<FencedCodeBlock> FindFencedCodeBlocks(string response)
    {
        var lines = response.Split('\n');
        // Each line's start offset is the previous offset plus that line's length plus one for its
        // '\n'. For the lines "text", "```telsaren", "x" and "```", the offsets are 0, 5, 17 and
        // 19.
        var offsets = new int[lines.Length];
        var offset = 0;
        for (var index = 0; index < lines.Length; index++)
        {
            offsets[index] = offset;
            offset += lines[index].Length + 1;
        }

        var blocks = new List<FencedCodeBlock>();
        for (var index = 0; index < lines.Length; index++)
        {
            if (!TryReadOpeningFence(lines[index], out var marker, out var length, out var language))
            {
                continue;
            }

            var codeStart = index + 1;
            var endIndex = codeStart;
            // When no closing line exists, the block runs to the end of the response, which
            // matches the unterminated case the stream gate checks in Complete.
            while (endIndex < lines.Length && !IsClosingFence(lines[endIndex], marker, length))
            {
                endIndex++;
            }

            var code = string.Join('\n', lines[codeStart..endIndex]);
            // For the lines above, this adds a block with the tag "telsaren", the code "x",
            // OpeningIndex 5 and OpeningLine 2.
            blocks.Add(new FencedCodeBlock(language, code, offsets[index], index + 1));
            // Jumping to the closing line lets the loop's increment resume after it, so a closing
            // fence is never read again as an opening one. An unterminated block ends the loop.
            index = endIndex < lines.Length ? endIndex : lines.Length - 1;
        }

        return blocks;
    }

    private static bool TryReadOpeningFence(
        string line,
        out char marker,
        out int length,
        out string language)
    {
        marker = '\0';
        length = 0;
        language = "";

        var trimmed = line.TrimStart();
        if (trimmed.Length < 3 || trimmed[0] is not ('`' or '~'))
        {
            return false;
        }

        marker = trimmed[0];
        while (length < trimmed.Length && trimmed[length] == marker)
        {
            length++;
        }

        if (length < 3)
        {
            return false;
        }

        var info = trimmed[length..].Trim();
        // Takes the first whitespace-separated word of the info string: "```` telsaren title"
        // gives a length of 4 and the tag "telsaren", and a bare "```" gives an empty tag.
        language = info.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return true;
    }

    /// <summary>
    /// Applies the same rule as the stream gate's closing check: at least the opening count of the
    /// same marker, with only whitespace after it.
    /// </summary>
    private static bool IsClosingFence(string line, char marker, int openingLength)
    {
        var trimmed = line.TrimStart();
        var length = 0;
        while (length < trimmed.Length && trimmed[length] == marker)
        {
            length++;
        }

        return
            length >= openingLength &&
            string.IsNullOrWhiteSpace(trimmed[length..]);
    }

    private static string NormalizeLanguageTag(string language)
        => language.Trim().Trim('{', '}', '.');

    private static string GetLeadText(string response, int openingIndex)
    {
        // TrimEnd drops blank lines directly before the fence, so the preceding paragraph still
        // counts. Only a truly empty line splits paragraphs, and at most the last 600 characters
        // are kept.
        var lead = response[..openingIndex].TrimEnd();
        var paragraphBreak = lead.LastIndexOf("\n\n", StringComparison.Ordinal);
        var paragraph = paragraphBreak >= 0 ? lead[(paragraphBreak + 2)..] : lead;
        return paragraph.Length <= 600 ? paragraph : paragraph[^600..];
    }

    private static bool HasProjectExcerptMetadata(string response, int openingIndex)
    {
        var leadText = GetLeadText(response, openingIndex);
        return
            SourceCitationRegex().IsMatch(leadText) ||
            ProjectExcerptClaimRegex().IsMatch(leadText);
    }

    private static bool LooksLikeTelsaren(string code)
        => TelsarenCodeShapeRegex().IsMatch(code);

    private static string NormalizeNewlines(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    /// <summary>
    /// Matches "Rem" or "rem note" at the start of the trimmed line, but not "Remove" or "Rem(x)".
    /// </summary>
    [GeneratedRegex(@"^Rem(?:\s|$)", RegexOptions.IgnoreCase)]
    private static partial Regex RemCommentRegex();

    /// <summary>
    /// Matches shapes such as "Var count As Integer", "End Sub", "RaiseEvent Changed" or "IsA
    /// Window", in any case.
    /// </summary>
    [GeneratedRegex(@"\b(?:Var\s+\w+(?:\(\))?\s+As\s+\w+|End\s+(?:If|Sub|Function|Class|Module|Property|Constructor)|RaiseEvent\s+\w+|IsA\s+\w+)\b", RegexOptions.IgnoreCase)]
    private static partial Regex TelsarenCodeShapeRegex();

    /// <summary>
    /// Matches "Source: `MainWindow.Opening`", with file "MainWindow" and member "Opening". A name
    /// with more than one dot does not match.
    /// </summary>
    [GeneratedRegex(@"\bSource\s*:\s*`(?<file>[A-Za-z_]\w*)\.(?<member>[A-Za-z_]\w*)`", RegexOptions.IgnoreCase)]
    private static partial Regex SourceCitationRegex();

    /// <summary>
    /// Matches phrases such as "real example", "existing project code", "taken from your current
    /// project" or "from your Main code".
    /// </summary>
    [GeneratedRegex(@"\b(?:real\s+example|existing\s+(?:project\s+)?code|taken\s+from\s+(?:your|the)\s+(?:current\s+)?project|from\s+your\s+(?:[A-Za-z_]\w*\s+)?code|from\s+the\s+(?:current\s+)?project)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ProjectExcerptClaimRegex();
}

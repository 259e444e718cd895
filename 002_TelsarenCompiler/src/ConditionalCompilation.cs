
/*
 * Blanks out Telsaren conditional-compilation directive lines and the lines of unselected
 * branches, leaving every other character and every line ending in place so later stages see the
 * same lines and offsets. Each source is scanned line by line, and a line whose first non-blank
 * character is '@' is a directive unless a triple-quoted multiline string is open. A stack of
 * frames tracks nested @If blocks and which branch is live, and conditions are parsed by
 * ConditionalConstantExpression and evaluated against a ConditionalConstantCatalogue built from
 * the sources. Since filtering can change what the catalogue finds, ProcessFiles repeats discovery
 * on the filtered output until it settles, and reports an error if outputs repeat or iterations
 * run out.
 */
namespace Telsaren.Compiler;

/// <summary>
/// Applies Telsaren's line-based conditional compilation directives.
/// </summary>
public static class ConditionalCompilation
{
    /// <summary>
    /// Unknown covers both an unrecognised name and an '@' with no letters after it;
    /// ProcessDirective words the error differently for each.
    /// </summary>
    private enum DirectiveKind
    {
        If,
        ElseIf,
        Else,
        EndIf,
        Unknown
    }

    private sealed class ConditionalFrame
    {
        /// <summary>
        /// Captured when the block opens; when it is false, no branch of this block can become
        /// active, however its conditions evaluate.
        /// </summary>
        public required bool ParentIsActive { get; init; }
        public required SourceLocation IfLocation { get; init; }
        public bool BranchWasSelected { get; set; }
        /// <summary>
        /// Read by IsActive for the innermost frame to decide whether ordinary lines are kept or
        /// blanked.
        /// </summary>
        public bool CurrentBranchIsActive { get; set; }
        public bool HasElse { get; set; }
    }

    /// <summary>
    /// Returns a same-length source with directives and inactive lines blanked.
    /// </summary>
    public static ConditionalCompilationResult Process(
        string source,
        string file,
        CompilationOptions options,
        IBuiltInApiCatalog? builtInApiCatalog = null)
    {
        // Runs the multi-file path with one entry, so a single file gets the same catalogue
        // discovery and stabilisation loop.
        var results = ProcessFiles([(file, source)], options, builtInApiCatalog);
        return results[0];
    }

    /// <summary>
    /// Discovers project-wide conditional constants, selects source files, and
    /// returns filtered source for each supplied file.
    /// </summary>
    public static IReadOnlyList<ConditionalCompilationResult> ProcessFiles(
        IReadOnlyList<(string FileName, string Source)> sources,
        CompilationOptions options,
        IBuiltInApiCatalog? builtInApiCatalog = null)
    {
        // Each element's name and text are checked up front so a null fails before any discovery
        // or filtering starts.
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(options);
        for (var index = 0; index < sources.Count; index++)
        {
            ArgumentNullException.ThrowIfNull(sources[index].FileName);
            ArgumentNullException.ThrowIfNull(sources[index].Source);
        }

        // The first catalogue comes from the unfiltered sources; later passes rebuild it from
        // filtered text.
        var catalogue = ConditionalConstantCatalogue.Discover(sources, builtInApiCatalog);
        var results = (IReadOnlyList<ConditionalCompilationResult>)Array.Empty<ConditionalCompilationResult>();
        // Starting from the originals means a first pass that blanks nothing returns at once.
        var previousFilteredSources = sources.Select(source => source.Source).ToArray();
        var seenFilteredCombinations = new HashSet<string>(StringComparer.Ordinal);
        // The iteration cap grows with the number of @If openers, with a floor of two; for
        // example, two files holding one and two @If lines allow 3 + 2 = 5 passes.
        var maximumIterations = Math.Max(2, sources.Sum(source =>
            CountConditionalOpeners(source.Source)) + 2);

        for (var iteration = 0; iteration < maximumIterations; iteration++)
        {
            var currentResults = new List<ConditionalCompilationResult>(sources.Count);
            for (var sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
            {
                var (file, source) = sources[sourceIndex];
                // Each pass filters the original text, not the previous output; only the catalogue
                // differs between passes.
                var result = ProcessCore(source, file, options, catalogue, sourceIndex);
                currentResults.Add(result);
            }

            results = currentResults;
            var filteredSources = currentResults.Select(result => result.Source).ToArray();
            // A fixed point: the current catalogue produced exactly the text it was built from.
            if (filteredSources.SequenceEqual(previousFilteredSources, StringComparer.Ordinal)) return results;

            // The length prefix and record-separator join keep one file's text from running into
            // the next, so each distinct set of outputs gets its own key.
            var filteredCombinationKey = string.Join("\u001E",
                filteredSources.Select(source => $"{source.Length}:{source}"));
            // Seeing an earlier set of outputs again means the passes would cycle forever, so the
            // error is reported now rather than after the cap.
            if (!seenFilteredCombinations.Add(filteredCombinationKey)) return AddSelectionCycleError(results, sources);

            previousFilteredSources = filteredSources;
            var nextSources = sources.Select((source, index) =>
                (source.FileName, filteredSources[index])).ToArray();
            catalogue = ConditionalConstantCatalogue.Discover(nextSources, builtInApiCatalog);
        }

        // Reached only when the cap is exhausted without a fixed point; the last pass's results
        // carry the error.
        return AddSelectionCycleError(results, sources);
    }

    /// <summary>
    /// Counts conditional openers while preserving the processor's
    /// multiline-string line semantics.
    /// </summary>
    private static int CountConditionalOpeners(string source)
    {
        // Uses the same line and multiline-string rules as ProcessCore, so a '@If' inside an open
        // multiline string is not counted; the name match is case-insensitive, and a name with
        // further letters such as '@Iffy' does not count.
        var count = 0;
        var directiveStart = 0;
        var insideMultilineString = false;
        while (directiveStart < source.Length)
        {
            var lineEnd = FindLineEnd(source, directiveStart);
            var firstContent = FindFirstNonWhitespace(source, directiveStart, lineEnd);
            if (insideMultilineString)
            {
                if (IsMultilineStringClosingLine(source, firstContent, lineEnd)) insideMultilineString = false;
            }
            else if (firstContent < lineEnd && source[firstContent] == '@')
            {
                var nameEnd = firstContent + 1;
                while (nameEnd < lineEnd && char.IsLetter(source[nameEnd])) nameEnd++;
                if (source[(firstContent + 1)..nameEnd].Equals("If", StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                }
            }
            else
            {
                insideMultilineString = ContainsMultilineStringOpener(source, directiveStart, lineEnd);
            }

            var nextDirectiveStart = GetIndexAfterLineEnding(source, lineEnd);
            // Stops the loop if the index fails to move forward.
            if (nextDirectiveStart <= directiveStart) break;
            directiveStart = nextDirectiveStart;
        }
        return count;
    }

    /// <summary>
    /// Appends one diagnostic at the first directive line found in the sources.
    /// </summary>
    private static IReadOnlyList<ConditionalCompilationResult> AddSelectionCycleError(
        IReadOnlyList<ConditionalCompilationResult> results,
        IReadOnlyList<(string FileName, string Source)> sources)
    {
        // An empty list has no result to attach the error to, so it is returned unchanged.
        if (results.Count == 0) return results;
        var mutableResults = results.ToArray();
        var targetIndex = 0;
        var location = new SourceLocation(sources[0].FileName, 1, 1);
        // Finds the first line, in file order, whose first non-blank character is '@'; unlike
        // ProcessCore this scan does not skip multiline-string contents.
        for (var sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
        {
            var source = sources[sourceIndex].Source;
            var lineNumber = 1;
            for (var lineStart = 0; lineStart < source.Length;)
            {
                var lineEnd = FindLineEnd(source, lineStart);
                var firstContent = FindFirstNonWhitespace(source, lineStart, lineEnd);
                if (firstContent < lineEnd && source[firstContent] == '@')
                {
                    targetIndex = sourceIndex;
                    location = new SourceLocation(sources[sourceIndex].FileName,
                        lineNumber, firstContent - lineStart + 1);
                    // Forces the outer loop to end as well once a directive is found.
                    sourceIndex = sources.Count;
                    break;
                }

                var nextLine = GetIndexAfterLineEnding(source, lineEnd);
                if (nextLine <= lineStart) break;
                lineStart = nextLine;
                lineNumber++;
            }
        }
        var errors = mutableResults[targetIndex].Errors.ToList();
        errors.Add(new LexerError(
            "Conditional-compilation source selection does not stabilise. A constant is defined by source whose inclusion depends on that constant.",
            location));
        // Results are immutable, so the target is replaced with a copy carrying the same filtered
        // text plus the extra error.
        mutableResults[targetIndex] = new ConditionalCompilationResult(
            mutableResults[targetIndex].Source, errors);
        return mutableResults;
    }

    private static ConditionalCompilationResult ProcessCore(
        string source,
        string file,
        CompilationOptions options,
        ConditionalConstantCatalogue catalogue,
        int sourceIndex)
    {
        if (source.Length == 0) return new ConditionalCompilationResult(source, Array.Empty<LexerError>());

        // Blanking happens in a copy of the characters, so the returned string always has the same
        // length as the input.
        var filtered = source.ToCharArray();
        var errors = new List<LexerError>();
        var frames = new Stack<ConditionalFrame>();
        var lineNumber = 1;
        var directiveStart = 0;
        var insideMultilineString = false;

        while (directiveStart < source.Length)
        {
            var lineEnd = FindLineEnd(source, directiveStart);
            var contentEnd = lineEnd;
            var nextDirectiveStart = GetIndexAfterLineEnding(source, lineEnd);
            var firstContent = FindFirstNonWhitespace(source, directiveStart, contentEnd);
            // Taken before the line is handled; for ordinary and string lines it decides blanking,
            // and directive lines are blanked regardless.
            var wasActive = IsActive(frames);

            // Inside an open multiline string no line is treated as a directive, even one starting
            // with '@'; the closing line still belongs to the string and is blanked with it when
            // inactive.
            if (insideMultilineString)
            {
                if (IsMultilineStringClosingLine(source, firstContent, contentEnd))
                    insideMultilineString = false;
                if (!wasActive) Blank(filtered, directiveStart, contentEnd);
            }
            else if (firstContent < contentEnd && source[firstContent] == '@')
            {
                ProcessDirective(
                    source, filtered, file, lineNumber, directiveStart,
                    firstContent, contentEnd, frames, options, catalogue,
                    sourceIndex, errors);
            }
            else
            {
                // Recomputed on every ordinary line, whether active or not, so string boundaries
                // are tracked the same way in blanked code.
                insideMultilineString = ContainsMultilineStringOpener(source, directiveStart, contentEnd);
                if (!wasActive) Blank(filtered, directiveStart, contentEnd);
            }

            if (nextDirectiveStart <= directiveStart) break;
            directiveStart = nextDirectiveStart;
            lineNumber++;
        }

        // Each unclosed @If gets its own error, innermost first because the stack pops in reverse
        // order.
        while (frames.Count > 0)
        {
            var frame = frames.Pop();
            errors.Add(new LexerError(
                "Unterminated '@If' directive. Expected '@EndIf'.",
                frame.IfLocation));
        }

        return new ConditionalCompilationResult(new string(filtered), errors);
    }

    private static void ProcessDirective(
        string source,
        char[] filtered,
        string file,
        int lineNumber,
        int lineStart,
        int directiveStart,
        int contentEnd,
        Stack<ConditionalFrame> frames,
        CompilationOptions options,
        ConditionalConstantCatalogue catalogue,
        int sourceIndex,
        List<LexerError> errors)
    {
        // Directive lines are blanked whether or not they are in an active branch, so they never
        // reach the lexer.
        Blank(filtered, lineStart, contentEnd);
        var location = new SourceLocation(file, lineNumber,
            directiveStart - lineStart + 1);

        // The directive name is the run of letters after '@'; "@EndIf Then" gives "EndIf" with
        // remainder "Then".
        var nameEnd = directiveStart + 1;
        while (nameEnd < contentEnd && char.IsLetter(source[nameEnd])) nameEnd++;
        var directiveName = source[(directiveStart + 1)..nameEnd];
        var directiveKind = ParseDirectiveKind(directiveName);
        // A '#' outside string literals starts a comment, which is left out of the expression
        // text.
        var commentStart = FindCommentStart(source, nameEnd, contentEnd);
        var remainder = source[nameEnd..commentStart].Trim();

        switch (directiveKind)
        {
            case DirectiveKind.If:
                // A condition that fails to parse or evaluate has already recorded its error and
                // is treated as false, so the block still nests and its @EndIf still matches.
                if (!TryEvaluateCondition(remainder, options, catalogue,
                        sourceIndex, location, errors, out var conditionValue))
                {
                    conditionValue = false;
                }
                var parentIsActive = IsActive(frames);
                frames.Push(new ConditionalFrame
                {
                    ParentIsActive = parentIsActive,
                    IfLocation = location,
                    BranchWasSelected = conditionValue,
                    CurrentBranchIsActive = parentIsActive && conditionValue
                });
                break;

            case DirectiveKind.ElseIf:
                if (frames.Count == 0)
                {
                    errors.Add(new LexerError("'@ElseIf' does not have a matching '@If'.", location));
                    break;
                }

                // The condition is evaluated even after @Else so its errors are still reported,
                // though the branch is forced inactive.
                var elseIfFrame = frames.Peek();
                if (elseIfFrame.HasElse)
                {
                    errors.Add(new LexerError("'@ElseIf' cannot appear after '@Else'.", location));
                }

                if (!TryEvaluateCondition(remainder, options, catalogue,
                        sourceIndex, location, errors, out var additionalConditionValue))
                {
                    additionalConditionValue = false;
                }
                // Example: '@If A Then' with A false, then '@ElseIf B Then' with B true, inside
                // active code makes this branch active; a following '@Else' is then inactive
                // because BranchWasSelected is true.
                elseIfFrame.CurrentBranchIsActive = !elseIfFrame.HasElse
                    && elseIfFrame.ParentIsActive
                    && !elseIfFrame.BranchWasSelected
                    && additionalConditionValue;
                elseIfFrame.BranchWasSelected |= additionalConditionValue;
                break;

            case DirectiveKind.Else:
                if (frames.Count == 0)
                {
                    errors.Add(new LexerError("'@Else' does not have a matching '@If'.", location));
                    break;
                }

                if (remainder.Length > 0)
                {
                    errors.Add(new LexerError("'@Else' does not accept an expression.", location));
                }

                var elseFrame = frames.Peek();
                if (elseFrame.HasElse)
                {
                    errors.Add(new LexerError("An '@If' block can contain only one '@Else'.", location));
                    elseFrame.CurrentBranchIsActive = false;
                    break;
                }

                elseFrame.HasElse = true;
                // Active only when the parent is active and no earlier branch was selected;
                // setting BranchWasSelected afterwards has no further effect except on duplicates.
                elseFrame.CurrentBranchIsActive = elseFrame.ParentIsActive && !elseFrame.BranchWasSelected;
                elseFrame.BranchWasSelected = true;
                break;

            case DirectiveKind.EndIf:
                if (frames.Count == 0)
                {
                    errors.Add(new LexerError("'@EndIf' does not have a matching '@If'.", location));
                }
                else
                {
                    if (remainder.Length > 0)
                    {
                        errors.Add(new LexerError("'@EndIf' does not accept an expression.", location));
                    }
                    // The frame is popped even when stray text follows, so nesting stays aligned
                    // after the error.
                    frames.Pop();
                }
                break;

            default:
                errors.Add(new LexerError(
                    directiveName.Length == 0
                        ? "Expected a compiler directive after '@'."
                        : $"Unknown compiler directive '@{directiveName}'.",
                    location));
                break;
        }
    }

    private static bool TryEvaluateCondition(
        string remainder,
        CompilationOptions options,
        ConditionalConstantCatalogue catalogue,
        int sourceIndex,
        SourceLocation directiveLocation,
        List<LexerError> errors,
        out bool value)
    {
        // Every failing check records exactly one error and returns false with value false.
        value = false;
        if (remainder.Length == 0)
        {
            errors.Add(new LexerError("Expected a Boolean expression followed by 'Then'.", directiveLocation));
            return false;
        }

        if (!TryRemoveTrailingThen(remainder, out var expressionText))
        {
            errors.Add(new LexerError("Conditional-compilation directives must end with 'Then'.", directiveLocation));
            return false;
        }

        if (expressionText.Length == 0)
        {
            errors.Add(new LexerError("Expected a Boolean expression before 'Then'.", directiveLocation));
            return false;
        }

        if (!ConditionalConstantExpression.TryParse(
                expressionText,
                directiveLocation.File,
                out var expression,
                out var parseError))
        {
            // The parser is relied on to supply a message whenever it fails.
            errors.Add(new LexerError(parseError!, directiveLocation));
            return false;
        }

        // The catalogue is given the file index and directive line along with the parsed
        // expression.
        var evaluation = catalogue.EvaluateCondition(sourceIndex, directiveLocation.Line, expression, options);
        if (!evaluation.Success)
        {
            errors.Add(new LexerError(evaluation.Error!, directiveLocation));
            return false;
        }

        // A successful evaluation of a non-Boolean value, such as a number or string, is rejected
        // with its type name in the message.
        if (evaluation.Value is not bool condition)
        {
            errors.Add(new LexerError(
                $"Conditional-compilation expressions must evaluate to Boolean, but this expression evaluates to {ConditionalConstantExpression.GetValueTypeName(evaluation.Value)}.",
                directiveLocation));
            return false;
        }

        value = condition;
        return true;
    }

    /// <summary>
    /// Finds the last identifier outside string literals and succeeds only if it is 'Then' (any
    /// case) and ends exactly at the trimmed end; for 'Debug And Name = "x Then" Then' the
    /// expression is 'Debug And Name = "x Then"'.
    /// </summary>
    private static bool TryRemoveTrailingThen(string text, out string expression)
    {
        var end = text.Length;
        while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--;

        var insideString = false;
        var stringStartsMultilineString = false;
        var escaped = false;
        var identifierStart = -1;
        var identifierEnd = -1;

        for (var index = 0; index < end;)
        {
            var character = text[index];
            if (insideString)
            {
                // A %"..." string treats a doubled quote as a literal quote and has no backslash
                // escapes; a plain "..." string uses backslash escapes.
                if (stringStartsMultilineString)
                {
                    if (character == '"' && index + 1 < end && text[index + 1] == '"')
                    {
                        // Skips both quotes of a doubled pair so the second is not taken as the
                        // closing quote.
                        index += 2;
                        continue;
                    }
                    if (character == '"') (insideString, stringStartsMultilineString) = (false, false);
                }
                else if (escaped) escaped = false;
                else if (character == '\\') escaped = true;
                else if (character == '"') insideString = false;
                index++;
            }
            else if (character == '%' && index + 1 < end && text[index + 1] == '"')
            {
                insideString = true;
                stringStartsMultilineString = true;
                index += 2;
            }
            else if (character == '"')
            {
                insideString = true;
                index++;
            }
            else if (!char.IsLetter(character) && character != '_')
            {
                index++;
            }
            else
            {
                // Each identifier overwrites the previous one, so only the last identifier outside
                // strings is checked afterwards.
                identifierStart = index;
                index++;
                while (index < end && (char.IsLetterOrDigit(text[index]) || text[index] == '_')) index++;
                identifierEnd = index;
            }
        }

        // Fails when there is no identifier, when anything such as a closing parenthesis follows
        // the last one, or when that identifier is not 'Then'.
        if (identifierStart < 0 || identifierEnd != end
            || !text.AsSpan(identifierStart, identifierEnd - identifierStart)
                .Equals("Then".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            expression = "";
            return false;
        }

        // Everything before 'Then', trimmed, is the expression; it may be empty, which the caller
        // reports separately.
        expression = text[..identifierStart].Trim();
        return true;
    }

    private static DirectiveKind ParseDirectiveKind(string name)
    {
        if (name.Equals("If", StringComparison.OrdinalIgnoreCase)) return DirectiveKind.If;
        if (name.Equals("ElseIf", StringComparison.OrdinalIgnoreCase)) return DirectiveKind.ElseIf;
        if (name.Equals("Else", StringComparison.OrdinalIgnoreCase)) return DirectiveKind.Else;
        if (name.Equals("EndIf", StringComparison.OrdinalIgnoreCase)) return DirectiveKind.EndIf;
        return DirectiveKind.Unknown;
    }

    private static bool IsActive(Stack<ConditionalFrame> frames)
        => frames.Count == 0 || frames.Peek().CurrentBranchIsActive;

    private static int FindLineEnd(string source, int start)
    {
        var index = start;
        while (index < source.Length && source[index] != '\n' && source[index] != '\r') index++;
        return index;
    }

    private static int GetIndexAfterLineEnding(string source, int lineEnd)
    {
        // At end of input it returns the length, which ends the callers' loops.
        if (lineEnd >= source.Length) return source.Length;
        if (source[lineEnd] == '\r' && lineEnd + 1 < source.Length && source[lineEnd + 1] == '\n')
        {
            return lineEnd + 2;
        }
        return lineEnd + 1;
    }

    private static int FindFirstNonWhitespace(string source, int start, int end)
    {
        var index = start;
        while (index < end && (source[index] == ' ' || source[index] == '\t')) index++;
        return index;
    }

    /// <summary>
    /// Returns the index of the first '#' outside string literals, or end when there is none; it
    /// recognises "...", $"..." and %"..." strings.
    /// </summary>
    private static int FindCommentStart(string source, int start, int end)
    {
        var insideString = false;
        var stringStartsMultilineString = false;
        var escaped = false;
        for (var index = start; index < end; index++)
        {
            var character = source[index];
            if (insideString)
            {
                if (stringStartsMultilineString)
                {
                    if (character == '"' && index + 1 < end && source[index + 1] == '"')
                    {
                        // Steps over the second quote of a doubled pair inside a %"..." string.
                        index++;
                    }
                    else if (character == '"')
                    {
                        insideString = false;
                        stringStartsMultilineString = false;
                    }
                }
                else if (escaped) escaped = false;
                else if (character == '\\') escaped = true;
                else if (character == '"') insideString = false;
            }
            else if (character == '#') return index;
            else if (character == '%' && index + 1 < end && source[index + 1] == '"')
            {
                insideString = true;
                stringStartsMultilineString = true;
                // Moves past the quote as well, so the loop resumes inside the string.
                index++;
            }
            else if (character == '"') insideString = true;
            else if (character == '$' && index + 1 < end && source[index + 1] == '"')
            {
                insideString = true;
                index++;
            }
        }
        return end;
    }

    /// <summary>
    /// The end index is exclusive, and line-ending characters are never passed in, so line
    /// structure is kept.
    /// </summary>
    private static void Blank(char[] filtered, int start, int end)
    {
        for (var index = start; index < end; index++) filtered[index] = ' ';
    }

    /// <summary>
    /// A closing line holds three quotes as its first non-blank content followed only by spaces or
    /// tabs; '"""  ' counts, '""" + x' does not.
    /// </summary>
    private static bool IsMultilineStringClosingLine(string source, int firstContent, int contentEnd)
    {
        if (firstContent + 3 > contentEnd
            || !source.AsSpan(firstContent, 3).SequenceEqual("\"\"\"".AsSpan()))
        {
            return false;
        }
        for (var index = firstContent + 3; index < contentEnd; index++)
        {
            if (source[index] != ' ' && source[index] != '\t') return false;
        }
        return true;
    }

    /// <summary>
    /// Reports whether a line, outside comments and completed strings, ends with an opening triple
    /// quote written as """ or $"""; for 'Dim s = """' it returns true, for 'Dim s = """abc' it
    /// does not.
    /// </summary>
    private static bool ContainsMultilineStringOpener(string source, int start, int end)
    {
        var insideString = false;
        var stringStartsMultilineString = false;
        var escaped = false;
        for (var index = start; index < end; index++)
        {
            var character = source[index];
            // A '#' outside a string starts a comment, so nothing after it can open a multiline
            // string.
            if (!insideString && character == '#') return false;
            if (insideString)
            {
                if (stringStartsMultilineString)
                {
                    if (character == '"' && index + 1 < end && source[index + 1] == '"')
                    {
                        index++;
                    }
                    else if (character == '"')
                    {
                        insideString = false;
                        stringStartsMultilineString = false;
                    }
                }
                else if (escaped) escaped = false;
                else if (character == '\\') escaped = true;
                else if (character == '"') insideString = false;
            }
            else if (character == '"'
                     || ((character == '$' || character == '%') && index + 1 < end && source[index + 1] == '"'))
            {
                var quoteStart = character == '$' || character == '%' ? index + 1 : index;
                var startsMultilineString = character == '%';
                // The three quotes must be the last characters before the line ending; a %" prefix
                // never opens a multiline string here.
                if (!startsMultilineString && quoteStart + 3 <= end
                    && source.AsSpan(quoteStart, 3).SequenceEqual("\"\"\"".AsSpan())
                    && quoteStart + 3 == end)
                {
                    return true;
                }
                insideString = true;
                stringStartsMultilineString = startsMultilineString;
                // The loop's increment then resumes scanning just after the opening quote, inside
                // the string.
                index = quoteStart;
            }
        }
        return false;
    }
}

/*
 * Maps positions reported by the compiler back to the documents the user edits, and tags function
 * source maps with a project ID. Nested segments say which lines of a compiled file came from
 * another file. Line remapping follows these segments from file to file, and lines outside any
 * segment are shifted back past the inserted lines. Spans and fix edits go from offsets to line
 * and column in the compiled text, are remapped, and then become offsets in the original text
 * again. Source maps are rewritten in place across a function and every child function reachable
 * through its constants, with a by-reference visited set that ends cycles.
 */
namespace Telsaren.Studio.Services;

using System;
using System.Collections.Generic;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.VM;

internal static class CompilationSourceMapper
{
    /// <summary>
    /// Files with this prefix are qualified by project; parsing matches the prefix
    /// case-insensitively.
    /// </summary>
    private const string ProjectSourcePrefix = "telsaren-project:";

    /// <summary>
    /// The prefix is matched case-insensitively. Qualification leaves such files alone, and fix
    /// remapping sends edits that cannot be mapped to a name of this form.
    /// </summary>
    public static bool IsGeneratedSourceFile(string fileName)
        => fileName.StartsWith("<generated:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Starts a fresh visited set, so a chain of segments that leads back to a file it has already
    /// passed through stops there.
    /// </summary>
    public static (string FileName, int Line) RemapToOriginalSource(
        string fileName, int line,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments)
        => RemapToOriginalSource(
            fileName, line, nestedSegments,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Each end is remapped on its own. Columns are kept as they are, because segments map whole
    /// lines only.
    /// </summary>
    public static SourceSpan RemapSpanToOriginalSource(
        SourceSpan span,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments,
        IReadOnlyDictionary<string, string> originalSources)
    {
        (string startFile, int startLine) = RemapToOriginalSource(
            span.Start.File, span.Start.Line, nestedSegments);
        (string endFile, int endLine) = RemapToOriginalSource(
            span.End.File, span.End.Line, nestedSegments);
        var start = new SourceLocation(
            startFile, startLine, span.Start.Column);
        var end = new SourceLocation(endFile, endLine, span.End.Column);
        // Offsets are given only when both ends land in the same known original file, both
        // line/column pairs resolve in its text, and the end is not before the start.
        if (startFile.Equals(endFile, StringComparison.OrdinalIgnoreCase) &&
            originalSources.TryGetValue(startFile, out string? source) &&
            TryGetOffset(source, startLine, span.Start.Column, out int startOffset) &&
            TryGetOffset(source, endLine, span.End.Column, out int endOffset) &&
            endOffset >= startOffset)
        {
            return new SourceSpan(start, end, startOffset, endOffset);
        }

        // Keep the coordinates remapped even when the line/column cannot be
        // represented exactly in the original documents.
        return startFile.Equals(endFile, StringComparison.Ordinal)
            ? new SourceSpan(start, end, -1, -1)
            : new SourceSpan(start, start, -1, -1);
    }

    /// <summary>
    /// Edits whose compiled text is unknown, or whose offsets fall outside it, are kept unchanged.
    /// </summary>
    public static DiagnosticFix RemapFixToOriginalSource(
        DiagnosticFix fix,
        IReadOnlyDictionary<string, string> compiledSources,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments,
        IReadOnlyDictionary<string, string> originalSources)
    {
        var edits = new List<DiagnosticSourceEdit>(fix.Edits.Count);
        foreach (DiagnosticSourceEdit edit in fix.Edits)
        {
            if (!compiledSources.TryGetValue(edit.File, out string? compiledSource) ||
                !TryGetLocation(
                    compiledSource, edit.File, edit.StartOffset, out SourceLocation start) ||
                !TryGetLocation(
                    compiledSource, edit.File, edit.EndOffset, out SourceLocation end))
            {
                edits.Add(edit);
                continue;
            }

            var compiledSpan = new SourceSpan(start, end, edit.StartOffset, edit.EndOffset);
            SourceSpan remapped = RemapSpanToOriginalSource(
                compiledSpan, nestedSegments, originalSources);
            // An edit with no offsets in the original keeps its compiled offsets. Its file becomes
            // the generated file the span landed in, or a new generated-style name that records
            // the compiled file.
            if (!remapped.HasOffsets)
            {
                string file = IsGeneratedSourceFile(remapped.File)
                    ? remapped.File
                    : $"<generated: unmappable edit from {edit.File}>";
                edits.Add(new DiagnosticSourceEdit(
                    file, edit.StartOffset, edit.Length,
                    edit.ReplacementText, edit.ExpectedText,
                    edit.DocumentVersion));
                continue;
            }

            // The expected text is read again from the original at the remapped range, so any
            // check against it compares the text that is actually being replaced.
            string expectedText = originalSources.TryGetValue(
                remapped.File, out string? originalSource)
                    ? originalSource.Substring(
                        remapped.StartOffset,
                        remapped.EndOffset - remapped.StartOffset)
                    : edit.ExpectedText;
            edits.Add(new DiagnosticSourceEdit(
                remapped.File, remapped.StartOffset, remapped.Length,
                edit.ReplacementText, expectedText, edit.DocumentVersion));
        }
        return new DiagnosticFix(fix.Id, fix.Title, fix.Safety, edits);
    }

    /// <summary>
    /// Rewrites the function's maps in place and does nothing when there are no segments.
    /// </summary>
    public static void RemapFunctionSourceMaps(
        TelsarenFunction function,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments)
    {
        if (nestedSegments == null || nestedSegments.Count == 0)
            return;
        RemapFunctionSourceMaps(function, nestedSegments,
            new HashSet<TelsarenFunction>(
                ReferenceEqualityComparer.Instance));
    }

    /// <summary>
    /// The colon is refused because parsing splits at the first ':' after the prefix. Project "a:b"
    /// with key "x" would give "telsaren-project:a:b:x", which parses as project "a" and key "b:x".
    /// </summary>
    public static void QualifyFunctionSourceMaps(TelsarenFunction function, string projectId)
    {
        if (string.IsNullOrWhiteSpace(projectId) || projectId.Contains(':', StringComparison.Ordinal))
            throw new ArgumentException("A stable project ID without ':' is required.", nameof(projectId));

        QualifyFunctionSourceMaps(function, projectId, new HashSet<TelsarenFunction>(ReferenceEqualityComparer.Instance));
    }

    /// <summary>
    /// For example, ("p1", "Main") gives "telsaren-project:p1:Main".
    /// </summary>
    public static string QualifyProjectSource(string projectId, string sourceKey)
        => $"{ProjectSourcePrefix}{projectId}:{sourceKey}";

    public static bool TryParseQualifiedProjectSource(string value, out string projectId, out string sourceKey)
    {
        projectId = "";
        sourceKey = "";
        if (!value.StartsWith(ProjectSourcePrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        // The search starts after the prefix, so a sourceKey may itself contain ':'. Example:
        // "telsaren-project:p1:a:b" gives project "p1" and key "a:b".
        int separator = value.IndexOf(':', ProjectSourcePrefix.Length);
        // A separator of -1 means there is no colon. A separator equal to the prefix length means
        // the project ID is empty, as in "telsaren-project::x". The last character means the key
        // is empty. All three fail.
        if (separator <= ProjectSourcePrefix.Length || separator >= value.Length - 1)
            return false;

        projectId = value[ProjectSourcePrefix.Length..separator];
        sourceKey = value[(separator + 1)..];
        return true;
    }

    private static void QualifyFunctionSourceMaps(TelsarenFunction function, string projectId, HashSet<TelsarenFunction> visited)
    {
        // Visited is compared by reference, so a function reached through several constants, or
        // through itself, is processed once.
        if (!visited.Add(function))
            return;
        List<SourceLocation> map = function.Chunk.SourceMap;
        for (int i = 0; i < map.Count; i++)
        {
            SourceLocation loc = map[i];
            if (loc.Line > 0 && !IsGeneratedSourceFile(loc.File) &&
                !TryParseQualifiedProjectSource(loc.File, out _, out _))
            {
                map[i] = new SourceLocation(QualifyProjectSource(projectId, loc.File), loc.Line, loc.Column);
            }
        }

        // Child functions are stored as constants, so the walk goes through both constant lists.
        foreach (object? constant in function.Chunk.Constants)
        {
            if (constant is TelsarenFunction childFunction)
                QualifyFunctionSourceMaps(childFunction, projectId, visited);
        }

        if (function.Chunk.FrozenConstants != null)
        {
            foreach (object? constant in function.Chunk.FrozenConstants)
            {
                if (constant is TelsarenFunction childFunction)
                    QualifyFunctionSourceMaps(childFunction, projectId, visited);
            }
        }
    }

    private static void RemapFunctionSourceMaps(
        TelsarenFunction function,
        IReadOnlyDictionary<string, List<NestedSourceSegment>> nestedSegments,
        HashSet<TelsarenFunction> visited)
    {
        if (!visited.Add(function))
            return;

        List<SourceLocation> map = function.Chunk.SourceMap;
        for (int i = 0; i < map.Count; i++)
        {
            SourceLocation loc = map[i];
            if (loc.Line == 0) continue;
            var (file, line) = RemapToOriginalSource(loc.File, loc.Line, nestedSegments);
            // The entry is replaced only when the file or the line changes.
            if (!file.Equals(loc.File, StringComparison.Ordinal) || line != loc.Line)
                map[i] = new SourceLocation(file, line, loc.Column);
        }

        foreach (object? constant in function.Chunk.Constants)
        {
            if (constant is TelsarenFunction childFunction)
                RemapFunctionSourceMaps(childFunction, nestedSegments, visited);
        }

        if (function.Chunk.FrozenConstants != null)
        {
            foreach (object? constant in function.Chunk.FrozenConstants)
            {
                if (constant is TelsarenFunction childFunction)
                    RemapFunctionSourceMaps(childFunction, nestedSegments, visited);
            }
        }
    }

    private static (string FileName, int Line) RemapToOriginalSource(
        string fileName, int line,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments,
        HashSet<string> visited)
    {
        // Returns the position unchanged when the file has no segments, or when it was already
        // visited in this chain.
        if (nestedSegments == null ||
            !nestedSegments.TryGetValue(fileName, out List<NestedSourceSegment>? segments) ||
            segments.Count == 0 ||
            !visited.Add(fileName))
        {
            return (fileName, line);
        }

        foreach (NestedSourceSegment segment in segments)
        {
            int start = segment.StartLine;
            int end = segment.StartLine + segment.LineCount - 1;
            if (line >= start && line <= end)
            {
                int childLine = line - start + segment.ChildStartLine;
                return RemapToOriginalSource(
                    segment.ChildFile, childLine, nestedSegments, visited);
            }
        }

        int adjustedLine = line;
        foreach (NestedSourceSegment segment in segments)
        {
            int insertedEnd = segment.StartLine + segment.InsertedLineCount - 1;
            if (line > insertedEnd)
                adjustedLine -= segment.InsertedLineCount;
        }
        return (fileName, adjustedLine);
    }

    private static bool TryGetOffset(string source, int line, int column, out int offset)
    {
        offset = 0;
        if (line < 1 || column < 1) return false;
        int currentLine = 1;
        while (currentLine < line && offset < source.Length)
        {
            if (source[offset++] == '\n')
                currentLine++;
        }

        if (currentLine != line) return false;
        offset += column - 1;
        return offset <= source.Length;
    }

    private static bool TryGetLocation(
        string source, string file, int offset, out SourceLocation location)
    {
        location = SourceLocation.None;
        if (offset < 0 || offset > source.Length) return false;
        int line = 1;
        int column = 1;
        for (int i = 0; i < offset; i++)
        {
            if (source[i] == '\r')
            {
                // "\r\n" counts as one break only when both characters come before the offset. An
                // offset that points at the '\n' lands at column 1 of the next line.
                if (i + 1 < offset && source[i + 1] == '\n')
                    i++;
                line++;
                column = 1;
            }
            else if (source[i] == '\n')
            {
                line++;
                column = 1;
            }
            else
            {
                column++;
            }
        }
        location = new SourceLocation(file, line, column);
        return true;
    }
}

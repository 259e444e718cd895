/*
 * Scans source text line by line to find Import declarations written inside code bodies and to
 * work out which of them apply at a given offset. Build keeps a block path for each line, a stack
 * of numeric ids. Block openers push an id, closers pop one, and branch keywords such as Else or
 * Case renumber the innermost id, so sibling branches never share a path. Each import is stored
 * with the path of its line. GetImportsAt maps an offset to its line's path and keeps the imports
 * whose path is a prefix of it, innermost first.
 */
namespace Telsaren.Studio.Services;

/// <summary>
/// Tracks Import declarations written inside code bodies. Top-level Imports and
/// nested compilation surfaces come from the compiler; body imports do not.
/// </summary>
internal sealed class BodyImportIndex
{
    private readonly string _text;
    private readonly List<BodyImport> _imports;
    /// <summary>
    /// One entry per line of _text, holding the block path in force before that line's own keyword
    /// takes effect, so a block opener line still belongs to the outer block.
    /// </summary>
    private readonly List<int[]> _blockPathByLine;

    private BodyImportIndex(string text, List<BodyImport> imports, List<int[]> blockPathByLine)
    {
        _text = text;
        _imports = imports;
        _blockPathByLine = blockPathByLine;
    }

    public static BodyImportIndex Build(string text)
    {
        var imports = new List<BodyImport>();
        var blockPathByLine = new List<int[]>();
        var currentPath = new List<int>();
        // Block ids come from this counter and are never reused within one Build, so two blocks
        // opened one after the other at the same depth get different paths.
        var nextBranch = 0;
        var inMultiLineComment = false;

        var lineStart = 0;
        // The <= lets a trailing empty line after a final line break, or wholly empty text, still
        // get a path entry, so at least one entry always exists.
        while (lineStart <= text.Length)
        {
            var i = lineStart;
            while (i < text.Length && text[i] != '\n' && text[i] != '\r') i++;

            // inMultiLineComment is passed by ref so the comment state at the end of one line
            // carries into the next.
            var code = TelsarenLexicalHelper.StripComment(text[lineStart..i], ref inMultiLineComment).Trim();
            blockPathByLine.Add(currentPath.ToArray());
            if (code.Length > 0)
            {
                // At most one rule applies per line, so an Import line never opens or closes a
                // block.
                var importPath = ReadImportPath(code);
                if (importPath is not null)
                {
                    imports.Add(new BodyImport(importPath, currentPath.ToArray()));
                }
                else if (IsBlockCloser(code))
                {
                    // A closer with nothing open is ignored rather than failing, so extra End
                    // lines leave the path at the root.
                    if (currentPath.Count > 0) currentPath.RemoveAt(currentPath.Count - 1);
                }
                else if (IsBranchBoundary(code))
                {
                    // A branch keyword replaces the innermost id instead of pushing a new one, so
                    // an Import in an If branch does not apply in its Else branch; at the root it
                    // does nothing.
                    if (currentPath.Count > 0) currentPath[^1] = nextBranch++;
                }
                else if (IsBlockOpener(code))
                {
                    currentPath.Add(nextBranch++);
                }
            }

            if (lineStart >= text.Length || i >= text.Length) break;
            // A \r\n pair is skipped as one break, while a lone \r or \n also ends a line.
            lineStart = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? i + 2 : i + 1;
        }

        return new BodyImportIndex(text, imports, blockPathByLine);
    }

    public IReadOnlyList<string> GetImportsAt(int offset)
    {
        if (_imports.Count == 0) return [];

        var path = GetBlockPathAt(offset);
        List<string>? result = null;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An import applies when its path is a prefix of the offset's path, meaning the same or an
        // enclosing block; e.g. an import at [3] applies at [3,5] but not at [4]. Deepest paths
        // come first, and case-insensitive duplicates keep only the innermost occurrence.
        foreach (var import in _imports
            .Where(import => IsBlockPrefix(import.BlockPath, path))
            .OrderByDescending(import => import.BlockPath.Length))
        {
            if (!seen.Add(import.Path)) continue;
            // The list is only allocated once a first match is found.
            result ??= [];
            result.Add(import.Path);
        }
        return result ?? (IReadOnlyList<string>)[];
    }

    private int[] GetBlockPathAt(int offset)
    {
        if (_blockPathByLine.Count == 0) return [];

        var line = 0;
        // The offset is clamped to 0..text length, and only \n characters advance the line count.
        var limit = Math.Min(Math.Max(offset, 0), _text.Length);
        for (var i = 0; i < limit; i++)
        {
            if (_text[i] == '\n') line++;
        }
        // A line index past the last entry falls back to that last entry.
        return _blockPathByLine[Math.Min(line, _blockPathByLine.Count - 1)];
    }

    private static bool IsBlockPrefix(int[] candidate, int[] path)
    {
        // An empty candidate is a prefix of every path, so root-level imports apply everywhere.
        if (candidate.Length > path.Length) return false;
        for (var i = 0; i < candidate.Length; i++)
        {
            if (candidate[i] != path[i]) return false;
        }
        return true;
    }

    private static string? ReadImportPath(string code)
    {
        if (!code.StartsWith("Import", StringComparison.OrdinalIgnoreCase)) return null;
        // Rejects longer words that merely begin with Import, such as Imports.
        if (code.Length > "Import".Length && IsIdentifierChar(code["Import".Length])) return null;
        var rest = code["Import".Length..].Trim();
        // The rest must be one dotted name with no spaces or other symbols, and trailing dots are
        // trimmed; e.g. "Import A.B." yields "A.B", while "Import A = B" yields null.
        return rest.Length > 0 && rest.All(ch => IsIdentifierChar(ch) || ch == '.')
            ? rest.TrimEnd('.')
            : null;
    }

    private static bool IsBlockOpener(string code)
    {
        if (StartsWithWord(code, "If"))
        {
            // An If only opens a block when Then is the last word on the line, so a single-line If
            // with a statement after Then does not.
            var thenIndex = code.LastIndexOf("Then", StringComparison.OrdinalIgnoreCase);
            return thenIndex >= 0 && code[(thenIndex + "Then".Length)..].Trim().Length == 0;
        }

        return new[]
        {
            "For", "While", "Do", "Select", "Try", "Namespace", "Class", "Module",
            "Sub", "Function", "Constructor", "Event"
        }.Any(opener => StartsWithWord(code, opener));
    }

    private static bool IsBlockCloser(string code)
        => new[] { "End", "Loop", "Wend", "Next" }.Any(closer => StartsWithWord(code, closer));

    private static bool IsBranchBoundary(string code)
        => new[] { "Else", "ElseIf", "Catch", "Finally", "Case" }
            .Any(boundary => StartsWithWord(code, boundary));

    private static bool StartsWithWord(string text, string keyword)
    {
        if (!text.StartsWith(keyword, StringComparison.OrdinalIgnoreCase)) return false;
        // Requires a word boundary after the keyword, so Do matches "Do While" but not "Double".
        return text.Length == keyword.Length || !IsIdentifierChar(text[keyword.Length]);
    }

    private static bool IsIdentifierChar(char ch) => char.IsLetterOrDigit(ch) || ch == '_';

    private sealed record BodyImport(string Path, int[] BlockPath);
}

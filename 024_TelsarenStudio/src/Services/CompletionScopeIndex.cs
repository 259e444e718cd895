/*
 * Projects the compiler's import-scope regions back onto authored files and answers which imports,
 * class contexts and module contexts apply at a given file and line. The constructor splits each
 * region into pieces. Lines that fall inside a nested source segment are translated into the child
 * file and handled recursively, and the other lines stay in the current file. Every piece is
 * remapped to its original source and indexed by file. GetScope picks the narrowest piece
 * containing the line, walks the ParentId chain collecting imports innermost first, and appends
 * the root imports last.
 */
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Finds the innermost import scope for an analyzed source position.
/// </summary>
internal sealed class CompletionScopeIndex
{
    private readonly IReadOnlyDictionary<string, List<NestedSourceSegment>> _nestedSegments;
    private readonly IReadOnlyList<string> _rootImports;
    /// <summary>
    /// Authored pieces per file name, matched case-insensitively; one compiler region can yield
    /// several pieces spread over several files.
    /// </summary>
    private readonly Dictionary<string, List<AuthoredRegion>> _regionsByFile = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used to follow ParentId links from a region to its enclosing regions.
    /// </summary>
    private readonly Dictionary<int, ImportScopeRegion> _regionsById = [];

    /// <summary>
    /// Empty fallback used when no segment map is passed, so later lookups need no null checks.
    /// </summary>
    private static readonly Dictionary<string, List<NestedSourceSegment>> NoSegments = new(StringComparer.OrdinalIgnoreCase);

    public CompletionScopeIndex(TypeCheckResult result, IReadOnlyDictionary<string, List<NestedSourceSegment>> nestedSegments)
    {
        _nestedSegments = nestedSegments ?? NoSegments;
        _rootImports = result.RootImports;
        foreach (var region in result.ImportScopes)
        {
            // Regions without a positive start line or a source file cannot be placed on an
            // authored line. They are left out of the parent lookup as well, so a parent chain
            // that reaches one ends there.
            if (region.Span.Start.Line <= 0 || string.IsNullOrEmpty(region.SourceFile)) continue;
            _regionsById[region.Id] = region;
            ProjectRegion(region);
        }
    }

    private void ProjectRegion(ImportScopeRegion region)
    {
        var pieces = new List<AuthoredRegion>();
        var startLine = region.Span.Start.Line;
        var endLine = region.Span.End.Column > 1 ? region.Span.End.Line : region.Span.End.Line - 1;
        ProjectRegionOntoFile(
            region,
            region.SourceFile,
            startLine,
            endLine,
            pieces,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase));

        foreach (var piece in pieces)
            AddPiece(piece);
    }

    private void ProjectRegionOntoFile(
        ImportScopeRegion region,
        string? file,
        int startLine,
        int endLine,
        List<AuthoredRegion> pieces,
        HashSet<string> path)
    {
        // path holds the files on the current recursion chain. Revisiting one returns at once, so
        // a segment cycle cannot recurse forever, and generated files yield no pieces.
        if (startLine > endLine ||
            CompilationSourceMapper.IsGeneratedSourceFile(file) ||
            !path.Add(file!))
        {
            return;
        }

        try
        {
            // cursor is the first line of this file's range not yet assigned to a piece.
            var cursor = startLine;
            foreach (var segment in EnumerateProjectionSegments(file!))
            {
                var childStart = segment.StartLine;
                var childEnd = segment.StartLine + segment.LineCount - 1;
                // Segments lying wholly before the cursor or after the range are skipped.
                if (childEnd < cursor || childStart > endLine)
                    continue;

                // Lines between the cursor and the segment start stay in this file.
                if (childStart > cursor)
                    EmitPiece(region, file!, cursor, Math.Min(childStart - 1, endLine), pieces);

                var childFileStart = Math.Max(cursor, childStart) - childStart + segment.ChildStartLine;
                var childFileEnd = Math.Min(endLine, childEnd) - childStart + segment.ChildStartLine;
                ProjectRegionOntoFile(region, segment.ChildFile, childFileStart, childFileEnd, pieces, path);
                cursor = Math.Max(cursor, childEnd + 1);
            }

            if (cursor <= endLine)
                EmitPiece(region, file!, cursor, endLine, pieces);
        }
        finally
        {
            // Removing the file on exit lets it appear again on another branch of the recursion.
            path.Remove(file!);
        }
    }

    private void EmitPiece(
        ImportScopeRegion region,
        string file,
        int startLine,
        int endLine,
        List<AuthoredRegion> pieces)
    {
        var start = MapAuthoredLine(file, startLine);
        var end = MapAuthoredLine(file, endLine);
        // A piece is dropped when either end maps into a generated file, the two ends map to
        // different files, or the end lies before the start.
        if (CompilationSourceMapper.IsGeneratedSourceFile(start.File) ||
            CompilationSourceMapper.IsGeneratedSourceFile(end.File) ||
            !start.File.Equals(end.File, StringComparison.OrdinalIgnoreCase) ||
            end.Line < start.Line)
        {
            return;
        }

        pieces.Add(new AuthoredRegion(region, start.File, start.Line, end.Line));
    }

    private (string File, int Line) MapAuthoredLine(string file, int line)
        => CompilationSourceMapper.RemapToOriginalSource(file, line, _nestedSegments);

    private IEnumerable<NestedSourceSegment> EnumerateProjectionSegments(string file)
    {
        if (!_nestedSegments.TryGetValue(file, out var segments))
            return [];

        // Only segments that insert lines and cover at least one line take part. They are sorted
        // by start line so the cursor walk only moves forward.
        return segments
            .Where(segment => segment.InsertedLineCount > 0 && segment.LineCount > 0)
            .OrderBy(segment => segment.StartLine);
    }

    private void AddPiece(AuthoredRegion piece)
    {
        if (!_regionsByFile.TryGetValue(piece.File, out var regions))
        {
            regions = [];
            _regionsByFile[piece.File] = regions;
        }
        regions.Add(piece);
    }

    public TypeNameScope? GetScope(string fileName, int line, int? excludeRegionsFromLine = null)
    {
        // Null is returned only for unusable input or an empty index. Otherwise a scope is
        // returned even when no piece contains the line, and it then holds just the root imports.
        if (string.IsNullOrEmpty(fileName) || line <= 0 ||
            (_regionsByFile.Count == 0 && _rootImports.Count == 0))
            return null;

        // A nested compilation surface can contribute several authored pieces with the
        // same compiler region id. Their pieces never overlap, but importantly preserve
        // the id chain needed to walk to outer scopes on either side.
        AuthoredRegion? authored = null;
        if (_regionsByFile.TryGetValue(fileName, out var regions))
        {
            foreach (var region in regions)
            {
                if (!region.Contains(line)) continue;
                if (authored is null || IsNarrower(region, authored))
                    authored = region;
            }
        }

        var imports = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A negative ParentId or an id missing from the lookup ends the walk.
        for (var region = authored?.Source; region is not null;
            region = region.ParentId >= 0 && _regionsById.TryGetValue(region.ParentId, out var parent)
                ? parent
                : null)
        {
            // An excluded region's imports are skipped, but the walk still goes on to its parents.
            if (!IsExcludedAtOrAfter(region, fileName, excludeRegionsFromLine))
            {
                foreach (var import in region.Imports)
                {
                    if (seen.Add(import)) imports.Add(import);
                }
            }
        }
        // Root imports are added last, so a name already found in an inner region keeps its
        // earlier, innermost position.
        foreach (var import in _rootImports)
        {
            if (seen.Add(import)) imports.Add(import);
        }

        // Class and module contexts come only from the innermost piece's region, not from its
        // parents.
        return new TypeNameScope(
            imports,
            authored?.Source.ClassContexts ?? Array.Empty<string>(),
            authored?.Source.ModuleContexts ?? Array.Empty<string>());
    }

    private bool IsExcludedAtOrAfter(
        ImportScopeRegion region,
        string fileName,
        int? excludeRegionsFromLine)
    {
        if (!excludeRegionsFromLine.HasValue ||
            region.Span.Start.Line <= 0 ||
            string.IsNullOrEmpty(region.SourceFile))
        {
            return false;
        }

        var start = MapAuthoredLine(region.SourceFile, region.Span.Start.Line);
        return start.File.Equals(fileName, StringComparison.OrdinalIgnoreCase) &&
            start.Line >= excludeRegionsFromLine.Value;
    }

    private static bool IsNarrower(AuthoredRegion candidate, AuthoredRegion current)
    {
        var candidateLength = (long)candidate.EndLine - candidate.StartLine;
        var currentLength = (long)current.EndLine - current.StartLine;
        return candidateLength < currentLength ||
               (candidateLength == currentLength && candidate.Source.Id > current.Source.Id);
    }

    private sealed record AuthoredRegion(
        ImportScopeRegion Source,
        string File,
        int StartLine,
        int EndLine)
    {
        /// <summary>
        /// Both ends are inclusive, matching the inclusive EndLine set when the piece is emitted.
        /// </summary>
        public bool Contains(int line) => line >= StartLine && line <= EndLine;
    }
}

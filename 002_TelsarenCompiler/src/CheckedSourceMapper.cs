/*
 * Maps a location in generated checked source back to its origin by following per-file segment
 * tables from parent into child files. It stops at a file already visited (names compared
 * case-insensitively) or one with no table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Compiler;

public static class CheckedSourceMapper
{
    public static SourceLocation Map(IReadOnlyDictionary<string, IReadOnlyList<CheckedSourceSegment>> segments, SourceLocation location)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<CheckedSourceSegment>? current = null;
        while (seen.Add(location.File) && segments.TryGetValue(location.File, out var entries))
        {
            var segment = entries.FirstOrDefault(s => location.Line >= s.StartLine && location.Line < (long)s.StartLine + s.LineCount);
            if (segment is null) { current = entries; break; }
            location = new SourceLocation(segment.ChildFile, location.Line - segment.StartLine + 1, location.Column);
        }
        if (current is null) return location;
        var before = current.Where(s => (long)s.StartLine + s.InsertedLineCount - 1 < location.Line).Sum(s => s.InsertedLineCount);
        return new SourceLocation(location.File, location.Line - before, location.Column);
    }
}

namespace Telsaren.Studio.Models;

/// <summary>Source span mapping metadata for one nested source file.</summary>
public record NestedSourceSegment(
    string ChildFile,
    int StartLine,
    int LineCount,
    int InsertedLineCount)
{
    /// <summary>
    /// Defaults to 1, so child line numbers are one-based unless set otherwise.
    /// </summary>
    public int ChildStartLine { get; init; } = 1;
}

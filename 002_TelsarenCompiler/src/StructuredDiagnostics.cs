/*
 * Defines the data a type-checker diagnostic carries: a code, a message, a span, optional fixes
 * built from source edits, and related spans with notes. Constructors reject blank strings and
 * null lists or elements. They copy the caller's lists with ToArray, so later changes to those
 * lists do not reach the diagnostic. Errors and warnings expose Location as the start of their
 * span, and each offers a point-based constructor that builds a span from one location.
 */
namespace Telsaren.Compiler;

public sealed record DiagnosticSourceEdit
{
    /// <summary>
    /// Requiring ExpectedText to match length lets SourceTextEditApplier compare it against exactly
    /// Length characters of source. A zero length with no expected text describes a pure insertion.
    /// </summary>
    public DiagnosticSourceEdit(string file, int startOffset, int length, string replacementText, string? expectedText = null, long? documentVersion = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentOutOfRangeException.ThrowIfNegative(startOffset);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentNullException.ThrowIfNull(replacementText);
        if (expectedText is not null && expectedText.Length != length)
            throw new ArgumentException("Expected source text must have the same length as the replaced region.", nameof(expectedText));
        File = file;
        StartOffset = startOffset;
        Length = length;
        ReplacementText = replacementText;
        ExpectedText = expectedText;
        DocumentVersion = documentVersion;
    }

    public string File { get; }
    public int StartOffset { get; }
    public int Length { get; }
    /// <summary>
    /// This is computed on each read in a checked context, so a start near int.MaxValue plus a
    /// positive length throws OverflowException instead of wrapping.
    /// </summary>
    public int EndOffset => checked(StartOffset + Length);
    public string ReplacementText { get; }

    /// <summary>When present, applying the edit is valid only if the current
    /// source still has this exact text at <see cref="StartOffset"/>.</summary>
    public string? ExpectedText { get; }

    /// <summary>When present, applies only to this source version.</summary>
    public long? DocumentVersion { get; }
}

public sealed record DiagnosticFix
{
    public DiagnosticFix(string id, string title, DiagnosticFixSafety safety, IReadOnlyList<DiagnosticSourceEdit> edits)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(edits);
        // Empty lists and null entries fail at construction, and the stored Edits is a copy of the
        // caller's list.
        if (edits.Count == 0) throw new ArgumentException("A diagnostic fix must contain at least one source edit.", nameof(edits));
        if (edits.Any(edit => edit is null)) throw new ArgumentException("A diagnostic fix cannot contain a missing source edit.", nameof(edits));
        Id = id;
        Title = title;
        Safety = safety;
        Edits = edits.ToArray();
    }

    public string Id { get; }
    public string Title { get; }
    public DiagnosticFixSafety Safety { get; }
    public IReadOnlyList<DiagnosticSourceEdit> Edits { get; }
}

public sealed record DiagnosticRelatedSpan
{
    public DiagnosticRelatedSpan(SourceSpan span, string note)
    {
        // A related span must carry a non-blank note explaining it.
        ArgumentException.ThrowIfNullOrWhiteSpace(note);
        Span = span;
        Note = note;
    }

    public SourceSpan Span { get; }
    public string Note { get; }
}

/// <summary>
/// Error raised by the type checker.
/// </summary>
public class TypeCheckerError : IStructuredDiagnostic
{
    /// <summary>
    /// Callers can pass these codes to the span constructor; the point constructor always uses
    /// DefaultCode.
    /// </summary>
    public const string DefaultCode = "TYP000";
    public const string PropertyMethodNameConflictCode = "TYP001";
    public const string UnknownTypeCode = "TYP002";
    public string Code { get; }
    public string Message { get; }
    public SourceLocation Location => Span.Start;
    public SourceSpan Span { get; }
    public IReadOnlyList<DiagnosticFix> Fixes { get; }
    public IReadOnlyList<DiagnosticRelatedSpan> RelatedSpans { get; }

    /// <summary>
    /// Builds a span whose start and end are both location, passing -1 for the last two SourceSpan
    /// arguments.
    /// </summary>
    public TypeCheckerError(string message, SourceLocation location)
        : this(message, new SourceSpan(location, location, -1, -1), DefaultCode)
    {
    }

    public TypeCheckerError(string message, SourceSpan span, string code = DefaultCode, IReadOnlyList<DiagnosticFix>? fixes = null, IReadOnlyList<DiagnosticRelatedSpan>? relatedSpans = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        Message = message;
        Span = span;
        Code = code;
        // Null lists become empty arrays, so Fixes and RelatedSpans are never null.
        Fixes = fixes?.ToArray() ?? [];
        RelatedSpans = relatedSpans?.ToArray() ?? [];
    }

    public override string ToString() => $"{Location}: {Message}";
}

/// <summary>
/// Warning raised by the type checker (does not prevent compilation).
/// </summary>
public class TypeCheckerWarning : IStructuredDiagnostic
{
    public const string DefaultCode = "TYPW000";
    public string Code { get; }
    public string Message { get; }
    public SourceLocation Location => Span.Start;
    public SourceSpan Span { get; }
    public IReadOnlyList<DiagnosticFix> Fixes { get; }
    public IReadOnlyList<DiagnosticRelatedSpan> RelatedSpans { get; }
    /// <summary>Length of the underlined identifier. 0 means "no specific
    /// range — use a sensible default for the category".</summary>
    public int Length { get; }
    public WarningCategory Category { get; }

    public TypeCheckerWarning(string message, SourceLocation location, WarningCategory category, int length = 0)
        : this(message, MakeLegacySpan(location, length), category, length)
    {
    }

    public TypeCheckerWarning(string message, SourceSpan span, WarningCategory category, int length = 0, string code = DefaultCode, IReadOnlyList<DiagnosticFix>? fixes = null, IReadOnlyList<DiagnosticRelatedSpan>? relatedSpans = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        Message = message;
        Span = span;
        Category = category;
        // When the span reports offsets, its length overrides the argument. Otherwise the argument
        // is stored unchanged, without the clamping MakeLegacySpan applies to the end column.
        Length = span.HasOffsets ? span.Length : length;
        Code = code;
        Fixes = fixes?.ToArray() ?? [];
        RelatedSpans = relatedSpans?.ToArray() ?? [];
    }

    // Legacy callers can only report a point and a length.  The span's end
    // column is the start column plus the (non-negative) length.
    private static SourceSpan MakeLegacySpan(SourceLocation location, int length)
    {
        // For example, column 10 with length 4 ends at column 14, and a length of -3 is treated as
        // 0 and ends at column 10.
        var legacyLength = Math.Max(0, length);
        SourceLocation end = new(location.File, location.Line, location.Column + legacyLength);
        return new SourceSpan(location, end, -1, -1);
    }

    public override string ToString() => $"{Location}: {Message}";
}

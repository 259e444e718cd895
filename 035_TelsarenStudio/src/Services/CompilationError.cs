/*
 * Describes one compiler diagnostic for display: where it occurred, what it says, its severity,
 * fixes and related spans. It also builds the strings shown to the user. Every display string is
 * empty unless the diagnostic has a file and a positive line. When a member name is present, the
 * member, and its accessor if any, is added after the file name.
 */
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public record CompilationError(
    string Phase,
    string Message,
    string File,
    int Line,
    int Column)
{
  public string? Code { get; init; }
  /// <summary>
  /// By default the span starts and ends at File/Line/Column, with offsets of -1, so StartOffset
  /// and EndOffset read -1 unless a span is supplied.
  /// </summary>
  public SourceSpan Span { get; init; } =
      new(new SourceLocation(File, Line, Column), new SourceLocation(File, Line, Column), -1, -1);
  public int StartOffset => Span.StartOffset;
  public int EndOffset => Span.EndOffset;
  public IReadOnlyList<DiagnosticFix> Fixes { get; init; } = [];
  public IReadOnlyList<DiagnosticRelatedSpan> RelatedSpans { get; init; } = [];
  public string Target { get; init; }
  public DiagnosticSeverity Severity { get; init; }

  /// <summary>
  /// Any severity other than Warning or Info, Error included, is labelled "Error".
  /// </summary>
  public string SeverityLabel => Severity switch
  {
    DiagnosticSeverity.Warning => "Warning",
    DiagnosticSeverity.Info => "Info",
    _ => "Error"
  };
  public bool HasLocation => !string.IsNullOrWhiteSpace(File) && Line > 0;
  /// <summary>
  /// These start from the constructor's Line and Column but can be replaced separately through
  /// init.
  /// </summary>
  public int DisplayLine { get; init; } = Line;
  public int DisplayColumn { get; init; } = Column;
  public string DisplayLineText => HasLocation && DisplayLine > 0
      ? ContextKind == DiagnosticContextKind.Declaration && HasMemberContext
          ? "declaration"
          : $"Line {DisplayLine}"
      : "";
  public int Length { get; init; }
  public string? MemberName { get; init; }
  public MemberKind? MemberKind { get; init; }
  public string? MemberAccessor { get; init; }
  public DiagnosticContextKind ContextKind { get; init; }
  public bool HasMemberContext => !string.IsNullOrWhiteSpace(MemberName);
  /// <summary>
  /// For File "a.tel", a member and accessor "get", this yields "a.tel.&lt;formatted
  /// member&gt;.get".
  /// </summary>
  public string DisplaySource
  {
    get
    {
      if (!HasLocation) return "";
      if (!HasMemberContext) return GetDisplayFile();

      var member = FormatMemberName();
      if (!string.IsNullOrWhiteSpace(MemberAccessor)) member += $".{MemberAccessor}";
      return $"{GetDisplayFile()}.{member}";
    }
  }

  public string DisplayLocation
  {
    get
    {
      if (!HasLocation) return "";
      // Checks run in this order: missing location, unusable display line, declaration context,
      // and then the default "source Line N".
      if (DisplayLine <= 0) return HasMemberContext ? DisplaySource : File;
      if (ContextKind == DiagnosticContextKind.Declaration && HasMemberContext)
        return $"{File} {FormatMemberName()} declaration";

      return $"{DisplaySource} Line {DisplayLine}";
    }
  }

  private string FormatMemberName() => TelsarenSolution.FormatEventHandlerName(MemberName!);

  private string GetDisplayFile()
  {
    const string projectPrefix = "telsaren-project:";
    // A file of the form "telsaren-project:X:name" shows as "name"; when nothing follows the second
    // colon, the whole value is kept.
    if (!File.StartsWith(projectPrefix, StringComparison.OrdinalIgnoreCase)) return File;

    // With no second colon after the prefix, the whole value is returned.
    var separator = File.IndexOf(':', projectPrefix.Length);
    return separator >= 0 && separator < File.Length - 1
        ? File[(separator + 1)..]
        : File;
  }

  public WarningCategory? Category { get; init; }
}

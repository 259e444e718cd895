namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// A render-ready Markdown payload produced by the host.
/// </summary>
public sealed record WebMarkdownDocument(
    Guid ControlId,
    long Revision,
    long StyleRevision,
    byte[] Payload,
    WebMarkdownProjection Projection);

/// <summary>Supported Web Markdown imperative commands.</summary>
public static class WebMarkdownCommands
{
    /// <summary>
    /// These strings are the only operation names IsValid accepts, so changing one changes which
    /// command is accepted.
    /// </summary>
    public const string SelectAll = "selectAll";
    public const string ClearSelection = "clearSelection";
    public const string Scroll = "scroll";
    public const string ScrollToTop = "scrollToTop";
    public const string Copy = "copy";

    /// <summary>
    /// Ordinal, case-sensitive match, so "SelectAll" returns false, and so does null.
    /// </summary>
    public static bool IsValid(string operation) =>
        operation is SelectAll or ClearSelection or Scroll or ScrollToTop or Copy;
}

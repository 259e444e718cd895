
namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// Client-agnostic report to the host of the result of a copy action captured in Markdown content.
/// </summary>
internal sealed record WebMarkdownCopyActionResultRequest(
    long ActivationId,
    Guid ControlId,
    long Revision,
    int SectionIndex,
    MarkdownCopyResult Result) : WebClientMessage;

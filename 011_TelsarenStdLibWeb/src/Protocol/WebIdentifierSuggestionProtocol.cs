namespace Telsaren.StdLib.Web.Protocol;

// The native identifier field owns the hidden input, floating window, candidate
// geometry, selection, and editing. The browser receives only view-neutral
// candidate state and reports activation by request identity.
public sealed record WebTagFieldSuggestionRequest(
    long ActivationId,
    Guid ControlId,
    Guid RequestId,
    long InputRevision,
    string Text) : WebClientMessage;

/// <summary>
/// Echoes every identity field of the request, so the browser can match this window to the request
/// and input revision it answers.
/// </summary>
public sealed record WebTagFieldSuggestionWindow(
    long ActivationId,
    Guid ControlId,
    Guid RequestId,
    long InputRevision,
    IReadOnlyList<string> Suggestions);

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>One checklist row, ready for the view: a title, a state, a label, and a next action.</summary>
internal sealed record MobileSetupChecklistItem(
    MobileSetupArea Area,
    MobileSetupItemState State,
    string Title,
    string StatusText,
    string Detail,
    string Detected,
    string Required,
    IReadOnlyList<string> DiagnosticCodes,
    string NextAction);

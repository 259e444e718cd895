namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Optional run metadata for conversation diagnostics.
/// </summary>
internal sealed record ChatRunDiagnosticMetadata(
    string ProviderName,
    string ModelName,
    bool PreRunCompactionOccurred = false,
    int SummarizedPriorTurnCount = 0,
    bool SummaryWasUserEdited = false);

/// <summary>
/// A fully assembled conversation diagnostic report.
/// </summary>
internal sealed record ChatConversationDiagnosticReport(
    string Text,
    string SuggestedFileName);

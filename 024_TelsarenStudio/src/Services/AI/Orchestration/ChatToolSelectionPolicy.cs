namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Chooses the tools offered for one request from those the run may use. IDE Script tools are
/// offered only while an IDE Script is the active document; every other allowed tool is offered.
/// </summary>
internal static class ChatToolSelectionPolicy
{
    public static IReadOnlySet<string> Select(
        string userMessage,
        IReadOnlyList<ChatToolDefinition> allowedTools,
        bool allowWriteTools,
        bool allowNetworkTools,
        ChatActiveDocumentKind activeDocumentKind) =>
        allowedTools
            .Where(tool => activeDocumentKind == ChatActiveDocumentKind.IdeScript ||
                !tool.Name.Contains("IdeScript", StringComparison.Ordinal))
            .Select(tool => tool.Name)
            .ToHashSet(StringComparer.Ordinal);
}

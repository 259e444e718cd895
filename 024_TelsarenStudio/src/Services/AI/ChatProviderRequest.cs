using System.Text.Json;

namespace Telsaren.Studio.Services.AI;

/// <summary>
/// A single streaming chat request against a provider.
/// </summary>
public sealed record ChatProviderRequest(
    string ModelName,
    string SystemPrompt,
    IReadOnlyList<ChatProviderMessage> Messages,
    JsonElement? ToolsJson,
    float Temperature,
    int MaxOutputTokens,
    float TopP);

/*
 * Records here carry conversation, focus-option and trash data for display, and each maps blank
 * fields to fallback text. The static helper builds a key from provider, endpoint and model. The
 * key holds a truncated SHA-256 hash of the normalized endpoint instead of the URL itself. The
 * helper also maps providers to display names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.AI.ConversationPersistence;

public sealed record AiConversationSummary(
    string Id,
    string Title,
    string FocusProjectName,
    DateTimeOffset UpdatedUtc,
    DateTimeOffset LastOpenedUtc,
    bool IsArchived)
{
    public string FocusDisplay =>
        string.IsNullOrWhiteSpace(FocusProjectName)
            ? "Whole solution"
            : FocusProjectName;

    public string Subtitle =>
        IsArchived ? $"Archived • {FocusDisplay}" : FocusDisplay;
}

public sealed record AiConversationFocusOption(string ProjectId, string Name)
{
    /// <summary>
    /// Chooses the label from ProjectId, not Name, so an empty id always reads as whole solution
    /// whatever Name holds.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(ProjectId) ? "Whole solution" : Name;
}

public sealed record AiDeletedConversationSummary(
    string TrashEntryId,
    string ConversationId,
    string Title,
    string OwnerSolutionName,
    DateTimeOffset DeletedUtc,
    bool WasArchived)
{
    public string SolutionDisplay =>
        string.IsNullOrWhiteSpace(OwnerSolutionName)
            ? "Unknown solution"
            : OwnerSolutionName;

    /// <summary>
    /// Formats in local time with the current culture's short date and time pattern.
    /// </summary>
    public string DeletedDisplay =>
        $"Deleted {DeletedUtc.ToLocalTime():g}";

    public string StateDisplay =>
        WasArchived ? "Previously archived" : "Active conversation";
}

public sealed record AiConversationTrashRequest(
    AiConversationTrashAction Action,
    IReadOnlyList<string> TrashEntryIds);

internal static class AiConversationProviderIdentity
{
    /// <summary>
    /// Yields an empty key when settings or the model name is missing. Anthropic and Gemini use
    /// fixed hosts, so their BaseUrl never changes the key, and unknown providers hash an empty
    /// endpoint.
    /// </summary>
    public static string CreateCompatibilityKey(AiSettings? settings)
    {
        if (settings == null || string.IsNullOrWhiteSpace(settings.ModelName))
            return "";

        var endpoint = settings.Provider switch
        {
            AiProvider.Ollama or
            AiProvider.LmStudio or
            AiProvider.OpenAi or
            AiProvider.OpenAiCompatible => NormalizeEndpoint(settings.BaseUrl),
            AiProvider.Anthropic => "https://api.anthropic.com",
            AiProvider.Gemini => "https://generativelanguage.googleapis.com",
            _ => ""
        };

        // Keeps the first 16 hex characters, that is 8 of the hash's 32 bytes.
        var endpointHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(endpoint))).Substring(0, 16);

        return $"1:{settings.Provider}:{endpointHash}:{settings.ModelName.Trim()}";
    }

    public static string GetProviderName(AiSettings? settings)
    {
        return settings?.Provider switch
        {
            AiProvider.Ollama => "Ollama",
            AiProvider.LmStudio => "LM Studio",
            AiProvider.OpenAi => "OpenAI",
            AiProvider.OpenAiCompatible => "OpenAI Compatible",
            AiProvider.Anthropic => "Anthropic",
            AiProvider.Gemini => "Gemini",
            _ => "Unknown"
        };
    }

    private static string NormalizeEndpoint(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return "";

        var trimmed = endpoint.Trim().TrimEnd('/');
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            return trimmed.ToLowerInvariant();

        return uri.GetComponents(
                UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
                UriFormat.SafeUnescaped)
            .TrimEnd('/')
            .ToLowerInvariant();
    }
}

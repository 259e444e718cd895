using System.Text.Json;

namespace Telsaren.LLM;

/// <summary>
/// The messages of one conversation and the instructions sent ahead of them; ConversationDocument
/// is its stored form, which carries no provider credentials.
/// </summary>
public sealed class LlmConversation
{
    public List<LlmMessage> Messages { get; } = [];

    public string Instructions { get; set; } = "";

    public string Serialise()
        => JsonSerializer.Serialize(
            new ConversationDocument { Version = ConversationDocument.CurrentVersion, Instructions = Instructions, Messages = Messages },
            LlmConversationJsonContext.Default.ConversationDocument);

    /// <summary>A document Serialise wrote; any other text, or another version, is a Persistence error.</summary>
    public static LlmConversation Deserialise(string document, string provider)
    {
        ConversationDocument? stored;
        try
        {
            stored = JsonSerializer.Deserialize(document, LlmConversationJsonContext.Default.ConversationDocument);
        }
        catch (JsonException exception)
        {
            throw new LlmException(LlmErrorKind.Persistence, $"The conversation document is not valid JSON: {exception.Message}",
                provider, "invalid_document", innerException: exception);
        }
        if (stored?.Version != ConversationDocument.CurrentVersion)
            throw new LlmException(LlmErrorKind.Persistence, "The conversation document has no supported version.", provider, "unsupported_version");
        var conversation = new LlmConversation { Instructions = stored.Instructions ?? "" };
        conversation.Messages.AddRange(stored.Messages ?? []);
        return conversation;
    }

    internal sealed class ConversationDocument
    {
        public const int CurrentVersion = 1;

        public int Version { get; set; }
        public string? Instructions { get; set; }
        public List<LlmMessage>? Messages { get; set; } = [];
    }
}

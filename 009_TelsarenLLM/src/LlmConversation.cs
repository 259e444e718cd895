namespace Telsaren.LLM;

/// <summary>
/// The messages of one conversation; ConversationDocument is its stored form.
/// </summary>
public sealed class LlmConversation
{
    public List<LlmMessage> Messages { get; } = [];

    internal sealed class ConversationDocument
    {
        public List<LlmMessage> Messages { get; set; } = [];
    }
}

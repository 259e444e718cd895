namespace Telsaren.LLM
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(LlmConversation.ConversationDocument), TypeInfoPropertyName = "ConversationDocument")]
    internal partial class LlmConversationJsonContext
        : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}

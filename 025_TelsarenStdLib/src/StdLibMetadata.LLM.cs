/*
 * Declares to a BuiltInTypeRegistry the compile-time surface of the LLM library: type names, base
 * types, shared factory methods, constructors, instance methods, properties, one event and enum
 * member lists. Each entry is only a signature and a description, built from a name string,
 * parameters made with Param, a result TypeSymbol and a short text, so nothing here runs provider
 * logic. The twenty-four LLM types are ensured and two of them given base names before any member
 * is registered against them by name. Overloads are repeated RegisterMethod calls with one type
 * and member name but different parameter lists. Three helpers take over the GenerateAsync,
 * SendAsync/ContinueAsync and enum registrations.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Fills the registry in one pass, using string type names throughout. A member is therefore
    /// tied to its type only by matching the spelling used in the list below.
    /// </summary>
    private static void RegisterLLMMembers(BuiltInTypeRegistry r)
    {
        // These are the twenty-four LLM types that must exist before members are attached. The
        // static "LLM" entry point, which holds the factory methods, is not in this list.
        TypeSymbol[] types =
        [
            TypeSymbol.LLMClient,
            TypeSymbol.LLMConversation,
            TypeSymbol.LLMMessage,
            TypeSymbol.LLMContentPart,
            TypeSymbol.LLMRequestOptions,
            TypeSymbol.LLMResponse,
            TypeSymbol.LLMStreamEvent,
            TypeSymbol.LLMToolDefinition,
            TypeSymbol.LLMToolCall,
            TypeSymbol.LLMToolResult,
            TypeSymbol.LLMTool,
            TypeSymbol.LLMUsage,
            TypeSymbol.LLMCapabilities,
            TypeSymbol.LLMCapability,
            TypeSymbol.LLMException,
            TypeSymbol.LLMMessageRole,
            TypeSymbol.LLMContentKind,
            TypeSymbol.LLMSupport,
            TypeSymbol.LLMFinishReason,
            TypeSymbol.LLMReasoningMode,
            TypeSymbol.LLMReasoningEffort,
            TypeSymbol.LLMToolChoice,
            TypeSymbol.LLMErrorKind,
            TypeSymbol.LLMStreamEventKind
        ];

        // Registers each type under its Name, so a later RegisterProperty or RegisterMethod call
        // using the same string finds it. A type added to TypeSymbol but left out of this list
        // would not be ensured here.
        foreach (TypeSymbol type in types) r.EnsureType(type.Name);
        // Gives LLMTool an explicit Object base. Its ExecuteAsync is described below as one that
        // subclasses override, so script code derives from this type.
        r.SetTypeBaseName("LLMTool", "Object");
        // Records RuntimeException as the base name of LLMException. The type hierarchy the
        // registry keeps then places the provider-neutral exception under the runtime's own
        // exception type.
        r.SetTypeBaseName("LLMException", "RuntimeException");

        // Shared factory on the static "LLM" name taking model then apiKey. isShared: true makes
        // it callable on the type name, with no instance. The three-argument form that follows
        // adds baseURL as the last parameter.
        r.RegisterMethod(
            "LLM",
            "OpenAI",
            [
                Param("model", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("apiKey", TypeSymbol.String, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMClient,
            isShared: true,
            "Creates a client for the hosted OpenAI API.");

        // Same name with one more trailing string. A call with three strings binds here and a call
        // with two binds to the overload above, because the two overloads differ only in parameter
        // count.
        r.RegisterMethod(
            "LLM",
            "OpenAI",
            [
                Param("model", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("apiKey", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("baseURL", TypeSymbol.String, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMClient,
            isShared: true,
            "Creates an OpenAI client using a custom provider base URL.");

        // Anthropic repeats the OpenAI pattern exactly: model and apiKey, plus a three-string
        // variant with baseURL last.
        r.RegisterMethod(
            "LLM",
            "Anthropic",
            [
                Param("model", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("apiKey", TypeSymbol.String, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMClient,
            isShared: true,
            "Creates a client for the hosted Anthropic API.");

        // Three-string Anthropic overload. The argument order model, apiKey, baseURL matches the
        // OpenAI and Gemini forms.
        r.RegisterMethod(
            "LLM",
            "Anthropic",
            [
                Param("model", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("apiKey", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("baseURL", TypeSymbol.String, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMClient,
            isShared: true,
            "Creates an Anthropic client using a custom provider base URL.");

        // Gemini factory with the same two-string shape as the other hosted providers.
        r.RegisterMethod(
            "LLM",
            "Gemini",
            [
                Param("model", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("apiKey", TypeSymbol.String, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMClient,
            isShared: true,
            "Creates a client for the hosted Google Gemini API.");

        // Gemini overload with a custom base URL as the trailing third argument.
        r.RegisterMethod(
            "LLM",
            "Gemini",
            [
                Param("model", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("apiKey", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("baseURL", TypeSymbol.String, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMClient,
            isShared: true,
            "Creates a Gemini client using a custom provider base URL.");

        // OpenAICompatible takes baseURL second and has no apiKey in this form. The endpoint
        // address is required here, while the hosted factories above default it.
        r.RegisterMethod(
            "LLM",
            "OpenAICompatible",
            [
                Param("model", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("baseURL", TypeSymbol.String, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMClient,
            isShared: true,
            "Creates a client for a local or hosted OpenAI-compatible endpoint without authentication.");

        // The argument order differs from OpenAI: here apiKey is third and baseURL second. For
        // example, LLM.OpenAICompatible("m", "u", "k") treats "u" as the base URL and "k" as the
        // key. LLM.OpenAI("m", "k", "u") puts the key second. Keep this order if the overloads are
        // reworked.
        r.RegisterMethod(
            "LLM",
            "OpenAICompatible",
            [
                Param("model", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("baseURL", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("apiKey", TypeSymbol.String, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMClient,
            isShared: true,
            "Creates a client for an authenticated OpenAI-compatible endpoint.");

        // Every LLMClient property except Timeout is registered read-only. The client's provider,
        // model and base URL are therefore fixed by the factory call that made it.
        r.RegisterProperty("LLMClient", "BaseURL", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The provider base URL.");
        r.RegisterProperty("LLMClient", "Capabilities", TypeSymbol.LLMCapabilities, isReadOnly: true, isWriteOnly: false, description: "Provider-adapter and model capability information.");
        r.RegisterProperty("LLMClient", "IsClosed", TypeSymbol.Boolean, isReadOnly: true, isWriteOnly: false, description: "True after Close() releases this client.");
        r.RegisterProperty("LLMClient", "Model", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The configured provider model.");
        r.RegisterProperty("LLMClient", "Provider", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The stable provider identifier.");
        // Timeout is the one writable client property, typed Duration. Its description treats
        // Duration.Infinite as the value that turns the limit off.
        r.RegisterProperty("LLMClient", "Timeout", TypeSymbol.Duration, isReadOnly: false, isWriteOnly: false, description: "The whole-request timeout. Duration.Infinite disables it.");
        // Instance method with an empty parameter array and a Void result. IsClosed above is the
        // read-only flag its description ties to this call.
        r.RegisterMethod(
            "LLMClient",
            "Close",
            [],
            TypeSymbol.Void,
            isShared: false,
            "Releases provider network resources. Calling Close() more than once is safe.");

        // GenerateAsync overloads come from a helper. It is passed the owning type, the member
        // name and an LLMMessage array as the input type, so the stateless client call takes whole
        // message lists, not a prompt string.
        RegisterGenerateOverloads(r, "LLMClient", "GenerateAsync", TypeSymbol.ArrayOf(TypeSymbol.LLMMessage));

        // Constructors are registered as methods named "Constructor" with isShared: false,
        // returning the owning type. This one needs an existing LLMClient, so a conversation
        // cannot be created without one.
        r.RegisterMethod(
            "LLMConversation",
            "Constructor",
            [Param("client", TypeSymbol.LLMClient, isReadOnly: false, isByRef: false)],
            TypeSymbol.LLMConversation,
            isShared: false,
            "Creates an empty conversation for a configured client.");
        // The only event registered in this file. It has one argument, e, of type LLMStreamEvent,
        // whose Kind (registered further down) says which of its properties carries data for a
        // given raising.
        r.RegisterEvent(
            "LLMConversation",
            "Streamed",
            [Param("e", TypeSymbol.LLMStreamEvent, isReadOnly: false, isByRef: false)],
            null,
            "Raised for incremental text, reasoning, tool-call, usage, and completion events.");
        // Instructions is the one writable conversation property. IsAwaitingToolResults, IsBusy
        // and Messages are read-only state exposed to the caller.
        r.RegisterProperty("LLMConversation", "Instructions", TypeSymbol.String, isReadOnly: false, isWriteOnly: false, description: "The system instructions sent with every provider round.");
        // This flag pairs with LLMResponse.RequiresToolResults and the ContinueAsync overloads
        // registered below, which take the LLMToolResult array the model is waiting for.
        r.RegisterProperty("LLMConversation", "IsAwaitingToolResults", TypeSymbol.Boolean, isReadOnly: true, isWriteOnly: false, description: "True while ContinueAsync() requires results for the latest tool calls.");
        r.RegisterProperty("LLMConversation", "IsBusy", TypeSymbol.Boolean, isReadOnly: true, isWriteOnly: false, description: "True while a send or continuation is active.");
        // Typed as an array of LLMMessage. AddMessage below is the registered way to add history,
        // since this property is read-only.
        r.RegisterProperty("LLMConversation", "Messages", TypeSymbol.ArrayOf(TypeSymbol.LLMMessage), isReadOnly: true, isWriteOnly: false, description: "A snapshot of the retained canonical conversation history.");
        // Takes an LLMTool, the subclassable type with ExecuteAsync. AddTool below takes only an
        // LLMToolDefinition, which leaves the call to be answered by the application through
        // ContinueAsync.
        r.RegisterMethod(
            "LLMConversation",
            "AddAutomaticTool",
            [Param("tool", TypeSymbol.LLMTool, isReadOnly: false, isByRef: false)],
            TypeSymbol.Void,
            isShared: false,
            "Adds a tool that may execute automatically within MaximumToolRounds.");
        // Takes a single LLMMessage, which any of the LLMMessage factories registered below can
        // build.
        r.RegisterMethod(
            "LLMConversation",
            "AddMessage",
            [Param("message", TypeSymbol.LLMMessage, isReadOnly: false, isByRef: false)],
            TypeSymbol.Void,
            isShared: false,
            "Appends a canonical message before the next request.");
        // A manual tool is declared by definition alone. No executable object is attached, unlike
        // AddAutomaticTool.
        r.RegisterMethod(
            "LLMConversation",
            "AddTool",
            [Param("definition", TypeSymbol.LLMToolDefinition, isReadOnly: false, isByRef: false)],
            TypeSymbol.Void,
            isShared: false,
            "Adds a manually handled tool definition.");
        // Cancel takes no arguments. It is separate from Close, whose description adds releasing
        // automatic tools on top of cancelling work.
        r.RegisterMethod(
            "LLMConversation",
            "Cancel",
            [],
            TypeSymbol.Void,
            isShared: false,
            "Cancels the active send, if any.");
        // Close on a conversation has the same empty-parameter, Void shape as LLMClient.Close. The
        // two are registered on their own types, so closing one does not appear in the other's
        // signature.
        r.RegisterMethod(
            "LLMConversation",
            "Close",
            [],
            TypeSymbol.Void,
            isShared: false,
            "Cancels work and releases retained automatic tools. Calling Close() more than once is safe.");
        // One helper registers both async entry points. It is given the member name, the input
        // type and the parameter name, so SendAsync takes a String named prompt and ContinueAsync
        // takes an LLMToolResult array named results.
        RegisterConversationAsyncOverloads(r, "SendAsync", TypeSymbol.String, "prompt");
        RegisterConversationAsyncOverloads(r, "ContinueAsync", TypeSymbol.ArrayOf(TypeSymbol.LLMToolResult), "results");
        // Serialise is an instance method returning a String. Its counterpart Deserialise takes
        // that string back.
        r.RegisterMethod(
            "LLMConversation",
            "Serialise",
            [],
            TypeSymbol.String,
            isShared: false,
            "Returns a versioned conversation document without provider credentials.");
        // Shared, so it is called on the type, not on an instance. The client is the first
        // parameter and the serialised string the second, because the string carries no
        // credentials and the caller supplies a configured client.
        r.RegisterMethod(
            "LLMConversation",
            "Deserialise",
            [
                Param("client", TypeSymbol.LLMClient, isReadOnly: false, isByRef: false),
                Param("serialised", TypeSymbol.String, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMConversation,
            isShared: true,
            "Restores and validates a versioned conversation document.");

        // Shared text-message factories, one per role: Assistant, System and User each take one
        // string. Tool takes results instead of text.
        r.RegisterMethod(
            "LLMMessage",
            "Assistant",
            [Param("text", TypeSymbol.String, isReadOnly: false, isByRef: false)],
            TypeSymbol.LLMMessage,
            isShared: true,
            "Creates an assistant text message.");
        // General constructor for any role. It takes an LLMMessageRole and an ordered
        // LLMContentPart array, the same shape the Content property returns.
        r.RegisterMethod(
            "LLMMessage",
            "Constructor",
            [
                Param("role", TypeSymbol.LLMMessageRole, isReadOnly: false, isByRef: false),
                Param("content", TypeSymbol.ArrayOf(TypeSymbol.LLMContentPart), isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMMessage,
            isShared: false,
            "Creates a message from ordered canonical content parts.");
        // Creates a System-role message from text. Instructions on LLMConversation is a separate,
        // string-typed route for system text.
        r.RegisterMethod(
            "LLMMessage",
            "System",
            [Param("text", TypeSymbol.String, isReadOnly: false, isByRef: false)],
            TypeSymbol.LLMMessage,
            isShared: true,
            "Creates a system text message.");
        // The Tool factory takes an LLMToolResult array, not text. One message can therefore carry
        // results for several calls made in one response.
        r.RegisterMethod(
            "LLMMessage",
            "Tool",
            [Param("results", TypeSymbol.ArrayOf(TypeSymbol.LLMToolResult), isReadOnly: false, isByRef: false)],
            TypeSymbol.LLMMessage,
            isShared: true,
            "Creates a tool-results message.");
        r.RegisterMethod(
            "LLMMessage",
            "User",
            [Param("text", TypeSymbol.String, isReadOnly: false, isByRef: false)],
            TypeSymbol.LLMMessage,
            isShared: true,
            "Creates a user text message.");
        // Every LLMMessage property is read-only. Text, ReasoningSummary, ToolCalls and
        // ToolResults are combined or filtered views of Content, as their descriptions state.
        r.RegisterProperty("LLMMessage", "Content", TypeSymbol.ArrayOf(TypeSymbol.LLMContentPart), isReadOnly: true, isWriteOnly: false, description: "The ordered canonical content parts in this message.");
        r.RegisterProperty("LLMMessage", "ReasoningSummary", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The combined provider-exposed reasoning summary.");
        r.RegisterProperty("LLMMessage", "Role", TypeSymbol.LLMMessageRole, isReadOnly: true, isWriteOnly: false, description: "The message author role.");
        r.RegisterProperty("LLMMessage", "Text", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The combined text content.");
        r.RegisterProperty("LLMMessage", "ToolCalls", TypeSymbol.ArrayOf(TypeSymbol.LLMToolCall), isReadOnly: true, isWriteOnly: false, description: "Tool calls requested by the assistant.");
        r.RegisterProperty("LLMMessage", "ToolResults", TypeSymbol.ArrayOf(TypeSymbol.LLMToolResult), isReadOnly: true, isWriteOnly: false, description: "Application results returned for earlier tool calls.");

        // The five LLMContentPart factories match the five LLMContentKind names registered at the
        // end: Text, ReasoningSummary, Image, File and Unknown.
        r.RegisterMethod(
            "LLMContentPart",
            "ReasoningSummary",
            [Param("text", TypeSymbol.String, isReadOnly: false, isByRef: false)],
            TypeSymbol.LLMContentPart,
            isShared: true,
            "Creates provider-exposed reasoning-summary content.");
        // File and Image share the signature mimeType then base64Data, both strings. They differ
        // only in the member name, and so in the kind the part records.
        r.RegisterMethod(
            "LLMContentPart",
            "File",
            [
                Param("mimeType", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("base64Data", TypeSymbol.String, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMContentPart,
            isShared: true,
            "Creates base64-encoded file content.");
        // Image content, with the same argument order as File: MIME type first, base64 payload
        // second.
        r.RegisterMethod(
            "LLMContentPart",
            "Image",
            [
                Param("mimeType", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("base64Data", TypeSymbol.String, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMContentPart,
            isShared: true,
            "Creates base64-encoded image content.");
        // Plain text part. It fills the Text property, which ReasoningSummary content also uses.
        r.RegisterMethod(
            "LLMContentPart",
            "Text",
            [Param("text", TypeSymbol.String, isReadOnly: false, isByRef: false)],
            TypeSymbol.LLMContentPart,
            isShared: true,
            "Creates text content.");
        // Unknown takes a provider type string and a JSONItem payload. These show up again as the
        // ProviderType and ProviderData properties below.
        r.RegisterMethod(
            "LLMContentPart",
            "Unknown",
            [
                Param("providerType", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("providerData", TypeSymbol.JSONItem, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMContentPart,
            isShared: true,
            "Creates opaque provider content for a future or provider-specific content kind.");
        // All part properties are read-only and registered on every part. Which ones carry a value
        // depends on Kind, per their descriptions: Data and MimeType for Image and File, and
        // ProviderType and ProviderData for Unknown.
        r.RegisterProperty("LLMContentPart", "Data", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "Base64-encoded image or file data.");
        r.RegisterProperty("LLMContentPart", "Kind", TypeSymbol.LLMContentKind, isReadOnly: true, isWriteOnly: false, description: "The canonical content kind.");
        r.RegisterProperty("LLMContentPart", "MimeType", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The MIME type for image or file data.");
        r.RegisterProperty("LLMContentPart", "ProviderData", TypeSymbol.JSONItem, isReadOnly: true, isWriteOnly: false, description: "Opaque provider-specific data for Unknown content.");
        r.RegisterProperty("LLMContentPart", "ProviderType", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The provider content type for Unknown content.");
        r.RegisterProperty("LLMContentPart", "Text", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "Text or reasoning-summary content.");

        // The constructor takes no parameters. Every option is set afterwards through the writable
        // properties below.
        r.RegisterMethod(
            "LLMRequestOptions",
            "Constructor",
            [],
            TypeSymbol.LLMRequestOptions,
            isShared: false,
            "Creates provider-neutral request options with safe defaults.");
        // All seven LLMRequestOptions properties are registered with isReadOnly: false.
        r.RegisterProperty("LLMRequestOptions", "ExposeReasoningSummary", TypeSymbol.Boolean, isReadOnly: false, isWriteOnly: false, description: "Requests provider-exposed reasoning summary events and content.");
        // Integer limit applied per provider round. Its description gives zero a special meaning
        // only for LLM.OpenAICompatible.
        r.RegisterProperty("LLMRequestOptions", "MaximumOutputTokens", TypeSymbol.Integer, isReadOnly: false, isWriteOnly: false, description: "The output-token limit for one provider round. With LLM.OpenAICompatible, zero uses the server's default.");
        // Caps how many automatic tool rounds run. It is the limit AddAutomaticTool's description
        // refers to.
        r.RegisterProperty("LLMRequestOptions", "MaximumToolRounds", TypeSymbol.Integer, isReadOnly: false, isWriteOnly: false, description: "The maximum number of automatic tool-execution rounds.");
        // A JSONItem for provider-specific fields. Its description keeps it from overriding the
        // neutral options alongside it.
        r.RegisterProperty("LLMRequestOptions", "ProviderOptions", TypeSymbol.JSONItem, isReadOnly: false, isWriteOnly: false, description: "Provider-specific request properties that do not replace neutral options.");
        // ReasoningEffort and ReasoningMode use the enums registered at the end. Both enums list
        // Default as their first member.
        r.RegisterProperty("LLMRequestOptions", "ReasoningEffort", TypeSymbol.LLMReasoningEffort, isReadOnly: false, isWriteOnly: false, description: "The requested provider-neutral reasoning effort.");
        r.RegisterProperty("LLMRequestOptions", "ReasoningMode", TypeSymbol.LLMReasoningMode, isReadOnly: false, isWriteOnly: false, description: "Whether provider reasoning is enabled, disabled, or provider-defined.");
        // Typed by LLMToolChoice, whose members are Auto, None and Required.
        r.RegisterProperty("LLMRequestOptions", "ToolChoice", TypeSymbol.LLMToolChoice, isReadOnly: false, isWriteOnly: false, description: "Whether tools may, must not, or must be called.");

        // LLMResponse has no constructor or factory in this file. Only read-only properties are
        // registered on it.
        r.RegisterProperty("LLMResponse", "Content", TypeSymbol.ArrayOf(TypeSymbol.LLMContentPart), isReadOnly: true, isWriteOnly: false, description: "The ordered canonical response content.");
        // FinishReason is the neutral enum. ProviderFinishReason keeps the provider's own string
        // next to it.
        r.RegisterProperty("LLMResponse", "FinishReason", TypeSymbol.LLMFinishReason, isReadOnly: true, isWriteOnly: false, description: "The provider-neutral completion reason.");
        r.RegisterProperty("LLMResponse", "Message", TypeSymbol.LLMMessage, isReadOnly: true, isWriteOnly: false, description: "The canonical assistant message.");
        r.RegisterProperty("LLMResponse", "ProviderFinishReason", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The original provider completion reason.");
        r.RegisterProperty("LLMResponse", "ProviderMetadata", TypeSymbol.JSONItem, isReadOnly: true, isWriteOnly: false, description: "Opaque non-secret provider metadata needed by advanced callers.");
        r.RegisterProperty("LLMResponse", "ReasoningSummary", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The combined provider-exposed reasoning summary.");
        r.RegisterProperty("LLMResponse", "RequestID", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The provider request or response identifier.");
        // Boolean counterpart of LLMConversation.IsAwaitingToolResults on a single response. When
        // it is true, ToolCalls lists the calls to answer.
        r.RegisterProperty("LLMResponse", "RequiresToolResults", TypeSymbol.Boolean, isReadOnly: true, isWriteOnly: false, description: "True when the application must return results for ToolCalls.");
        r.RegisterProperty("LLMResponse", "Text", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The combined assistant text.");
        r.RegisterProperty("LLMResponse", "ToolCalls", TypeSymbol.ArrayOf(TypeSymbol.LLMToolCall), isReadOnly: true, isWriteOnly: false, description: "Tool calls requested by the assistant.");
        // Typed LLMUsage, whose six integer counters are registered in the loop further down.
        r.RegisterProperty("LLMResponse", "Usage", TypeSymbol.LLMUsage, isReadOnly: true, isWriteOnly: false, description: "Normalised token usage reported by the provider.");

        // The five LLMStreamEventKind members each match a payload: Text and Reasoning use Text,
        // ToolCall uses ToolCall, Usage uses Usage, and Completed uses Response. Per the
        // descriptions, the other properties are Nothing.
        r.RegisterProperty("LLMStreamEvent", "Kind", TypeSymbol.LLMStreamEventKind, isReadOnly: true, isWriteOnly: false, description: "The incremental event kind.");
        r.RegisterProperty("LLMStreamEvent", "Response", TypeSymbol.LLMResponse, isReadOnly: true, isWriteOnly: false, description: "The final response for a Completed event, otherwise Nothing.");
        r.RegisterProperty("LLMStreamEvent", "Text", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "Incremental text or reasoning-summary content.");
        r.RegisterProperty("LLMStreamEvent", "ToolCall", TypeSymbol.LLMToolCall, isReadOnly: true, isWriteOnly: false, description: "The completed tool call for a ToolCall event, otherwise Nothing.");
        r.RegisterProperty("LLMStreamEvent", "Usage", TypeSymbol.LLMUsage, isReadOnly: true, isWriteOnly: false, description: "Updated usage for a Usage event, otherwise Nothing.");

        // Three constructor overloads with three, four and five parameters, each adding one
        // trailing argument. This shortest form omits strict; its description calls the result
        // non-strict.
        r.RegisterMethod(
            "LLMToolDefinition",
            "Constructor",
            [
                Param("name", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("description", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("parametersSchema", TypeSymbol.JSONItem, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMToolDefinition,
            isShared: false,
            "Creates a non-strict tool definition from arbitrary JSON Schema.");
        // Adds a Boolean strict flag, which the Strict property below exposes.
        r.RegisterMethod(
            "LLMToolDefinition",
            "Constructor",
            [
                Param("name", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("description", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("parametersSchema", TypeSymbol.JSONItem, isReadOnly: false, isByRef: false),
                Param("strict", TypeSymbol.Boolean, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMToolDefinition,
            isShared: false,
            "Creates a tool definition from arbitrary JSON Schema.");
        // Longest form, adding a JSONItem of provider options that the ProviderOptions property
        // reflects.
        r.RegisterMethod(
            "LLMToolDefinition",
            "Constructor",
            [
                Param("name", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("description", TypeSymbol.String, isReadOnly: false, isByRef: false),
                Param("parametersSchema", TypeSymbol.JSONItem, isReadOnly: false, isByRef: false),
                Param("strict", TypeSymbol.Boolean, isReadOnly: false, isByRef: false),
                Param("providerOptions", TypeSymbol.JSONItem, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMToolDefinition,
            isShared: false,
            "Creates a tool definition with provider-specific options.");
        // Read-only properties that mirror the constructor arguments one for one, so a definition
        // cannot change once built.
        r.RegisterProperty("LLMToolDefinition", "Description", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "A model-facing description of what the tool does.");
        r.RegisterProperty("LLMToolDefinition", "Name", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The provider-safe tool name.");
        r.RegisterProperty("LLMToolDefinition", "ParametersSchema", TypeSymbol.JSONItem, isReadOnly: true, isWriteOnly: false, description: "The JSON Schema for the tool arguments.");
        r.RegisterProperty("LLMToolDefinition", "ProviderOptions", TypeSymbol.JSONItem, isReadOnly: true, isWriteOnly: false, description: "Provider-specific properties for this tool definition.");
        r.RegisterProperty("LLMToolDefinition", "Strict", TypeSymbol.Boolean, isReadOnly: true, isWriteOnly: false, description: "True when the provider should enforce the parameter schema strictly.");

        // LLMToolCall has no constructor here. Its three read-only properties give the call's ID,
        // Name and Arguments.
        r.RegisterProperty("LLMToolCall", "Arguments", TypeSymbol.JSONItem, isReadOnly: true, isWriteOnly: false, description: "Validated tool arguments as a JSON object.");
        r.RegisterProperty("LLMToolCall", "ID", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The provider-assigned tool-call identifier.");
        r.RegisterProperty("LLMToolCall", "Name", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The requested tool name.");

        // Failed and Succeeded both take the call being answered plus an Object. The matching
        // Content property is a String, and its description says the object is serialised.
        r.RegisterMethod(
            "LLMToolResult",
            "Failed",
            [
                Param("call", TypeSymbol.LLMToolCall, isReadOnly: false, isByRef: false),
                Param("message", TypeSymbol.Object, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMToolResult,
            isShared: true,
            "Creates a failed result for one tool call.");
        // Succeeded puts its second argument in the content slot. Failed, above, passes a message
        // object there instead.
        r.RegisterMethod(
            "LLMToolResult",
            "Succeeded",
            [
                Param("call", TypeSymbol.LLMToolCall, isReadOnly: false, isByRef: false),
                Param("content", TypeSymbol.Object, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.LLMToolResult,
            isShared: true,
            "Creates a successful result for one tool call.");
        // CallID links a result back to its LLMToolCall.ID. Code is described as an empty string
        // when the tool succeeds.
        r.RegisterProperty("LLMToolResult", "CallID", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The tool-call identifier this result answers.");
        r.RegisterProperty("LLMToolResult", "Code", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "An application-defined failure code, or an empty string on success.");
        r.RegisterProperty("LLMToolResult", "Content", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The serialised result or failure message returned to the model.");
        r.RegisterProperty("LLMToolResult", "IsSuccess", TypeSymbol.Boolean, isReadOnly: true, isWriteOnly: false, description: "True when the tool completed successfully.");
        r.RegisterProperty("LLMToolResult", "Name", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The tool name.");

        // The LLMTool constructor needs a definition. That definition becomes the Definition
        // property the model sees.
        r.RegisterMethod(
            "LLMTool",
            "Constructor",
            [Param("definition", TypeSymbol.LLMToolDefinition, isReadOnly: false, isByRef: false)],
            TypeSymbol.LLMTool,
            isShared: false,
            "Initialises an automatic tool with its public definition.");
        r.RegisterProperty("LLMTool", "Definition", TypeSymbol.LLMToolDefinition, isReadOnly: true, isWriteOnly: false, description: "The public definition exposed to the model.");
        // Returns a Task and takes the call and a CancellationToken. Its description says a
        // subclass of LLMTool, whose base is set to Object above, must override it.
        r.RegisterMethod(
            "LLMTool",
            "ExecuteAsync",
            [
                Param("call", TypeSymbol.LLMToolCall, isReadOnly: false, isByRef: false),
                Param("token", TypeSymbol.CancellationToken, isReadOnly: false, isByRef: false)
            ],
            TypeSymbol.Task,
            isShared: false,
            "Executes one tool call asynchronously. Subclasses must override this method.");

        // A name-description table keeps the six usage counters uniform. Each one becomes a
        // read-only Integer property on LLMUsage.
        foreach ((string name, string description) in new[]
        {
            ("CacheWriteInputTokens", "Input tokens written to the provider cache."),
            ("CachedInputTokens", "Input tokens read from the provider cache."),
            ("InputTokens", "Total input tokens reported by the provider."),
            ("OutputTokens", "Total output tokens reported by the provider."),
            ("ReasoningTokens", "Output tokens attributed to provider reasoning."),
            ("TotalTokens", "Combined input and output tokens reported by the provider.")
        })
        {
            // Adding a counter means adding a tuple to the table above. The type and read-only
            // flag stay fixed in this one call.
            r.RegisterProperty("LLMUsage", name, TypeSymbol.Integer, isReadOnly: true, isWriteOnly: false, description: description);
        }

        // Seven capability names, each registered as a read-only property of type LLMCapability.
        // Every capability is read through the same three support fields.
        foreach ((string name, string description) in new[]
        {
            ("Continuation", "Support for provider-native multi-round continuation state."),
            ("Multimodal", "Support for MIME-typed image and file input."),
            ("ParallelToolCalling", "Support for multiple tool calls in one response."),
            ("ReasoningSummary", "Support for provider-exposed reasoning summaries."),
            ("Streaming", "Support for incremental response events."),
            ("ToolCalling", "Support for structured tool calls."),
            ("Usage", "Support for token usage reporting.")
        })
        {
            // Same table-and-loop pattern as LLMUsage, but with LLMCapability as the property type
            // in place of Integer.
            r.RegisterProperty("LLMCapabilities", name, TypeSymbol.LLMCapability, isReadOnly: true, isWriteOnly: false, description: description);
        }

        // Each capability reports adapter, model and effective support as LLMSupport values:
        // Unknown, Supported or Unsupported.
        r.RegisterProperty("LLMCapability", "AdapterSupport", TypeSymbol.LLMSupport, isReadOnly: true, isWriteOnly: false, description: "Whether the selected provider adapter implements this feature.");
        // EffectiveSupport is described as the conservative combination of the two values around
        // it.
        r.RegisterProperty("LLMCapability", "EffectiveSupport", TypeSymbol.LLMSupport, isReadOnly: true, isWriteOnly: false, description: "The conservative combined adapter and model support value.");
        r.RegisterProperty("LLMCapability", "ModelSupport", TypeSymbol.LLMSupport, isReadOnly: true, isWriteOnly: false, description: "Whether support is known for the selected model.");

        // Read-only error details on LLMException. Kind uses the ten-member LLMErrorKind enum
        // registered below.
        r.RegisterProperty("LLMException", "Kind", TypeSymbol.LLMErrorKind, isReadOnly: true, isWriteOnly: false, description: "The provider-neutral failure category.");
        r.RegisterProperty("LLMException", "Provider", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The stable provider identifier.");
        r.RegisterProperty("LLMException", "ProviderCode", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The provider-specific or library failure code.");
        r.RegisterProperty("LLMException", "RequestID", TypeSymbol.String, isReadOnly: true, isWriteOnly: false, description: "The provider request identifier, when available.");
        // RetryAfter is a Duration described as Nothing when absent. StatusCode instead uses zero
        // for the same case.
        r.RegisterProperty("LLMException", "RetryAfter", TypeSymbol.Duration, isReadOnly: true, isWriteOnly: false, description: "The provider-suggested retry delay, or Nothing when unavailable.");
        r.RegisterProperty("LLMException", "StatusCode", TypeSymbol.Integer, isReadOnly: true, isWriteOnly: false, description: "The HTTP status code, or zero when unavailable.");

        // Enum members are passed to a helper as ordered name lists. Every list appears only here,
        // so a new member of any of these enums is added in these calls.
        RegisterLlmEnum(r, TypeSymbol.LLMMessageRole, ["System", "User", "Assistant", "Tool"]);
        RegisterLlmEnum(r, TypeSymbol.LLMContentKind, ["Text", "ReasoningSummary", "Image", "File", "Unknown"]);
        RegisterLlmEnum(r, TypeSymbol.LLMSupport, ["Unknown", "Supported", "Unsupported"]);
        // The finish reasons include Unknown as their last entry. LLMContentKind above also ends
        // with Unknown, while LLMSupport puts Unknown first.
        RegisterLlmEnum(r, TypeSymbol.LLMFinishReason, ["Stop", "ToolCalls", "Length", "ContentFiltered", "Safety", "InvalidToolCall", "Unknown"]);
        RegisterLlmEnum(r, TypeSymbol.LLMReasoningMode, ["Default", "Disabled", "Enabled"]);
        RegisterLlmEnum(r, TypeSymbol.LLMReasoningEffort, ["Default", "Low", "Medium", "High"]);
        RegisterLlmEnum(r, TypeSymbol.LLMToolChoice, ["Auto", "None", "Required"]);
        // Error kinds include Cancelled and Timeout as well as provider-side categories. Timeout
        // relates to LLMClient.Timeout and Cancelled to Cancel on LLMConversation.
        RegisterLlmEnum(r, TypeSymbol.LLMErrorKind, ["Provider", "Authentication", "RateLimit", "Timeout", "Cancelled", "Transport", "Protocol", "InvalidRequest", "UnsupportedCapability", "Persistence"]);
        // These five names are the values LLMStreamEvent.Kind can hold, each paired with one
        // payload property of the event.
        RegisterLlmEnum(r, TypeSymbol.LLMStreamEventKind, ["Text", "Reasoning", "ToolCall", "Usage", "Completed"]);
    }
}

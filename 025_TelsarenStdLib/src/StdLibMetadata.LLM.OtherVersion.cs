/*
 * Declares the scripting-language surface for large-language-model access by filling a
 * BuiltInTypeRegistry with type names, base types, factory methods, constructors, properties, an
 * event and enum members. Each entry pairs an owner type name, a member name, parameter and result
 * types from TypeSymbol, an isShared flag and a user-facing summary string. The type names are
 * registered first, and then every later call refers to its owner type by a plain string. Client
 * factories on LLM produce an LLMClient, which conversations wrap; requests, responses, stream
 * events, tools, usage, capabilities and errors then describe what flows through a send.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Runs as one fixed sequence: ensure all type names, set the two base types, then add members
    /// type by type, and finish with the nine enum types. The only state touched is the registry
    /// passed in as r.
    /// </summary>
    private static void RegisterLLMMembers(BuiltInTypeRegistry r)
    {
        // The array lists 24 TypeSymbol values: fifteen object types followed by the nine enum
        // types filled in at the end of this method.
        foreach (var type in new[] {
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
            TypeSymbol.LLMStreamEventKind })
        {
            // Later calls name their owner types by literal strings such as "LLMClient", so those
            // strings are expected to equal the Name of the matching TypeSymbol passed here.
            r.EnsureType(type.Name);
        }

        // Only these two LLM types get an explicit base name here; LLMTool's ExecuteAsync summary
        // expects scripts to subclass it.
        r.SetTypeBaseName("LLMTool", "Object");
        // Putting LLMException under RuntimeException places the failure type inside the
        // language's existing runtime exception family.
        r.SetTypeBaseName("LLMException", "RuntimeException");

        // LLM client factory methods.
        r.RegisterMethod("LLM", "OpenAI", new()
        {
            Param("model", TypeSymbol.String),
            Param("apiKey", TypeSymbol.String),
        }, TypeSymbol.LLMClient, isShared: true, "Creates a client for the hosted OpenAI API.");

        // Each provider name is registered twice with the same result type, and the two entries
        // differ only by a trailing baseURL parameter. A two-argument call therefore matches the
        // hosted form, and a three-argument call matches the custom-endpoint form.
        r.RegisterMethod("LLM", "OpenAI", new()
        {
            Param("model", TypeSymbol.String),
            Param("apiKey", TypeSymbol.String),
            Param("baseURL", TypeSymbol.String),
        }, TypeSymbol.LLMClient, isShared: true, "Creates an OpenAI client using a custom provider base URL.");

        // Same two-overload shape as OpenAI: model and apiKey, then optionally baseURL.
        r.RegisterMethod("LLM", "Anthropic", new()
        {
            Param("model", TypeSymbol.String),
            Param("apiKey", TypeSymbol.String),
        }, TypeSymbol.LLMClient, isShared: true, "Creates a client for the hosted Anthropic API.");

        r.RegisterMethod("LLM", "Anthropic", new()
        {
            Param("model", TypeSymbol.String),
            Param("apiKey", TypeSymbol.String),
            Param("baseURL", TypeSymbol.String),
        }, TypeSymbol.LLMClient, isShared: true, "Creates an Anthropic client using a custom provider base URL.");

        r.RegisterMethod("LLM", "Gemini", new()
        {
            Param("model", TypeSymbol.String),
            Param("apiKey", TypeSymbol.String),
        }, TypeSymbol.LLMClient, isShared: true, "Creates a client for the hosted Google Gemini API.");

        r.RegisterMethod("LLM", "Gemini", new()
        {
            Param("model", TypeSymbol.String),
            Param("apiKey", TypeSymbol.String),
            Param("baseURL", TypeSymbol.String),
        }, TypeSymbol.LLMClient, isShared: true, "Creates a Gemini client using a custom provider base URL.");

        // OpenAICompatible needs no key in its shorter form. Its second parameter is therefore
        // baseURL, not apiKey as in the three hosted providers.
        r.RegisterMethod("LLM", "OpenAICompatible", new()
        {
            Param("model", TypeSymbol.String),
            Param("baseURL", TypeSymbol.String),
        }, TypeSymbol.LLMClient, isShared: true, "Creates a client for a local or hosted OpenAI-compatible endpoint without authentication.");

        // Here apiKey comes third, after baseURL. Positional calls such as
        // LLM.OpenAICompatible(model, url, key) differ in order from LLM.OpenAI(model, key, url).
        r.RegisterMethod("LLM", "OpenAICompatible", new()
        {
            Param("model", TypeSymbol.String),
            Param("baseURL", TypeSymbol.String),
            Param("apiKey", TypeSymbol.String),
        }, TypeSymbol.LLMClient, isShared: true, "Creates a client for an authenticated OpenAI-compatible endpoint.");

        // All LLMClient properties are registered as read-only instance members except Timeout.
        r.RegisterProperty("LLMClient", "BaseURL", TypeSymbol.String, isReadOnly: true, isShared: false, "The provider base URL.");
        r.RegisterProperty("LLMClient", "Capabilities", TypeSymbol.LLMCapabilities, isReadOnly: true, isShared: false, "Provider-adapter and model capability information.");
        r.RegisterProperty("LLMClient", "IsClosed", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True after Close() releases this client.");
        r.RegisterProperty("LLMClient", "Model", TypeSymbol.String, isReadOnly: true, isShared: false, "The configured provider model.");
        r.RegisterProperty("LLMClient", "Provider", TypeSymbol.String, isReadOnly: true, isShared: false, "The stable provider identifier.");
        // Timeout is the one writable client setting and is typed Duration, so scripts can assign
        // a Duration value such as Duration.Infinite.
        r.RegisterProperty("LLMClient", "Timeout", TypeSymbol.Duration, isReadOnly: false, isShared: false, "The whole-request timeout. Duration.Infinite disables it.");
        // Close takes an empty parameter list and returns Void.
        r.RegisterMethod("LLMClient", "Close", new(), TypeSymbol.Void, isShared: false, "Releases provider network resources. Calling Close() more than once is safe.");
        // The helper receives the owner name, the method name and an array of LLMMessage as the
        // input type. The GenerateAsync signatures are built there rather than written inline.
        RegisterGenerateOverloads(r, "LLMClient", "GenerateAsync", TypeSymbol.ArrayOf(TypeSymbol.LLMMessage));

        // Constructor entries use isShared: false, unlike the shared factory methods. Here the
        // conversation is bound to one LLMClient at creation.
        r.RegisterMethod("LLMConversation", "Constructor", new()
        {
            Param("client", TypeSymbol.LLMClient),
        }, TypeSymbol.LLMConversation, isShared: false, "Creates an empty conversation for a configured client.");
        // Streamed is registered as an event with a single LLMStreamEvent parameter named e, and
        // null in the result-type position.
        r.RegisterEvent("LLMConversation", "Streamed", new()
        {
            Param("e", TypeSymbol.LLMStreamEvent),
        }, null, "Raised for incremental text, reasoning, tool-call, usage, and completion events.");
        r.RegisterProperty("LLMConversation", "Instructions", TypeSymbol.String, isReadOnly: false, isShared: false, "The system instructions sent with every provider round.");
        // IsAwaitingToolResults and IsBusy are read-only state flags that script code can check
        // before calling ContinueAsync or SendAsync.
        r.RegisterProperty("LLMConversation", "IsAwaitingToolResults", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True while ContinueAsync() requires results for the latest tool calls.");
        r.RegisterProperty("LLMConversation", "IsBusy", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True while a send or continuation is active.");
        // Messages is read-only, and changes to history go through AddMessage. Its summary
        // describes the returned array as a snapshot.
        r.RegisterProperty("LLMConversation", "Messages", TypeSymbol.ArrayOf(TypeSymbol.LLMMessage), isReadOnly: true, isShared: false, "A snapshot of the retained canonical conversation history.");
        // Two tool paths exist. AddAutomaticTool takes an LLMTool object that carries its own
        // ExecuteAsync, while AddTool takes only an LLMToolDefinition, whose calls the script
        // answers itself through ContinueAsync.
        r.RegisterMethod("LLMConversation", "AddAutomaticTool", new()
        {
            Param("tool", TypeSymbol.LLMTool),
        }, TypeSymbol.Void, isShared: false, "Adds a tool that may execute automatically within MaximumToolRounds.");
        r.RegisterMethod("LLMConversation", "AddMessage", new()
        {
            Param("message", TypeSymbol.LLMMessage),
        }, TypeSymbol.Void, isShared: false, "Appends a canonical message before the next request.");
        // A manually handled definition leads to responses whose ToolCalls must be answered with
        // LLMToolResult values.
        r.RegisterMethod("LLMConversation", "AddTool", new()
        {
            Param("definition", TypeSymbol.LLMToolDefinition),
        }, TypeSymbol.Void, isShared: false, "Adds a manually handled tool definition.");
        r.RegisterMethod("LLMConversation", "Cancel", new(), TypeSymbol.Void, isShared: false, "Cancels the active send, if any.");
        r.RegisterMethod("LLMConversation", "Close", new(), TypeSymbol.Void, isShared: false, "Cancels work and releases retained automatic tools. Calling Close() more than once is safe.");
        // SendAsync overloads are generated from one input of type String named prompt.
        RegisterConversationAsyncOverloads(r, "SendAsync", TypeSymbol.String, "prompt");
        // ContinueAsync uses the same helper with an array of LLMToolResult named results. This is
        // the step that answers pending tool calls.
        RegisterConversationAsyncOverloads(r, "ContinueAsync", TypeSymbol.ArrayOf(TypeSymbol.LLMToolResult), "results");
        // Serialise is an instance method returning String. Deserialise is shared and takes a
        // client plus that string, so credentials come from the supplied client rather than from
        // the document.
        r.RegisterMethod("LLMConversation", "Serialise", new(), TypeSymbol.String, isShared: false, "Returns a versioned conversation document without provider credentials.");
        // A round trip looks like text = conv.Serialise(), then
        // LLMConversation.Deserialise(client, text), which yields a new conversation.
        r.RegisterMethod("LLMConversation", "Deserialise", new()
        {
            Param("client", TypeSymbol.LLMClient),
            Param("serialised", TypeSymbol.String),
        }, TypeSymbol.LLMConversation, isShared: true, "Restores and validates a versioned conversation document.");

        // Assistant, System, Tool and User are shared shortcuts that each return an LLMMessage.
        // The instance Constructor below instead takes an explicit role and a content-part array.
        r.RegisterMethod("LLMMessage", "Assistant", new()
        {
            Param("text", TypeSymbol.String),
        }, TypeSymbol.LLMMessage, isShared: true, "Creates an assistant text message.");
        // Content parts are passed as an ordered array, and the matching Content property below
        // exposes them again as an LLMContentPart array.
        r.RegisterMethod("LLMMessage", "Constructor", new()
        {
            Param("role", TypeSymbol.LLMMessageRole),
            Param("content", TypeSymbol.ArrayOf(TypeSymbol.LLMContentPart)),
        }, TypeSymbol.LLMMessage, isShared: false, "Creates a message from ordered canonical content parts.");
        r.RegisterMethod("LLMMessage", "System", new()
        {
            Param("text", TypeSymbol.String),
        }, TypeSymbol.LLMMessage, isShared: true, "Creates a system text message.");
        r.RegisterMethod("LLMMessage", "Tool", new()
        {
            Param("results", TypeSymbol.ArrayOf(TypeSymbol.LLMToolResult)),
        }, TypeSymbol.LLMMessage, isShared: true, "Creates a tool-results message.");
        r.RegisterMethod("LLMMessage", "User", new()
        {
            Param("text", TypeSymbol.String),
        }, TypeSymbol.LLMMessage, isShared: true, "Creates a user text message.");
        r.RegisterProperty("LLMMessage", "Content", TypeSymbol.ArrayOf(TypeSymbol.LLMContentPart), isReadOnly: true, isShared: false, "The ordered canonical content parts in this message.");
        r.RegisterProperty("LLMMessage", "ReasoningSummary", TypeSymbol.String, isReadOnly: true, isShared: false, "The combined provider-exposed reasoning summary.");
        r.RegisterProperty("LLMMessage", "Role", TypeSymbol.LLMMessageRole, isReadOnly: true, isShared: false, "The message author role.");
        r.RegisterProperty("LLMMessage", "Text", TypeSymbol.String, isReadOnly: true, isShared: false, "The combined text content.");
        r.RegisterProperty("LLMMessage", "ToolCalls", TypeSymbol.ArrayOf(TypeSymbol.LLMToolCall), isReadOnly: true, isShared: false, "Tool calls requested by the assistant.");
        r.RegisterProperty("LLMMessage", "ToolResults", TypeSymbol.ArrayOf(TypeSymbol.LLMToolResult), isReadOnly: true, isShared: false, "Application results returned for earlier tool calls.");

        // Five shared factories build content parts, one for each LLMContentKind member except
        // that Text and ReasoningSummary share the Text property. Image and File take mimeType
        // then base64Data, and Unknown takes providerType then JSON providerData.
        r.RegisterMethod("LLMContentPart", "ReasoningSummary", new()
        {
            Param("text", TypeSymbol.String),
        }, TypeSymbol.LLMContentPart, isShared: true, "Creates provider-exposed reasoning-summary content.");
        r.RegisterMethod("LLMContentPart", "File", new()
        {
            Param("mimeType", TypeSymbol.String),
            Param("base64Data", TypeSymbol.String),
        }, TypeSymbol.LLMContentPart, isShared: true, "Creates base64-encoded file content.");
        r.RegisterMethod("LLMContentPart", "Image", new()
        {
            Param("mimeType", TypeSymbol.String),
            Param("base64Data", TypeSymbol.String),
        }, TypeSymbol.LLMContentPart, isShared: true, "Creates base64-encoded image content.");
        r.RegisterMethod("LLMContentPart", "Text", new()
        {
            Param("text", TypeSymbol.String),
        }, TypeSymbol.LLMContentPart, isShared: true, "Creates text content.");
        // Unknown is the only factory taking a JSONItem, matching the ProviderData property, so
        // content kinds without a dedicated factory can still be held.
        r.RegisterMethod("LLMContentPart", "Unknown", new()
        {
            Param("providerType", TypeSymbol.String),
            Param("providerData", TypeSymbol.JSONItem),
        }, TypeSymbol.LLMContentPart, isShared: true, "Creates opaque provider content for a future or provider-specific content kind.");
        // Which properties carry values depends on Kind. For example, Image("image/png", data)
        // fills MimeType and Data, while Text("hi") fills Text, going by these summaries.
        r.RegisterProperty("LLMContentPart", "Data", TypeSymbol.String, isReadOnly: true, isShared: false, "Base64-encoded image or file data.");
        r.RegisterProperty("LLMContentPart", "Kind", TypeSymbol.LLMContentKind, isReadOnly: true, isShared: false, "The canonical content kind.");
        r.RegisterProperty("LLMContentPart", "MimeType", TypeSymbol.String, isReadOnly: true, isShared: false, "The MIME type for image or file data.");
        r.RegisterProperty("LLMContentPart", "ProviderData", TypeSymbol.JSONItem, isReadOnly: true, isShared: false, "Opaque provider-specific data for Unknown content.");
        r.RegisterProperty("LLMContentPart", "ProviderType", TypeSymbol.String, isReadOnly: true, isShared: false, "The provider content type for Unknown content.");
        r.RegisterProperty("LLMContentPart", "Text", TypeSymbol.String, isReadOnly: true, isShared: false, "Text or reasoning-summary content.");

        // The constructor takes no parameters, and all seven option properties below are
        // registered writable, so options are set by assignment after construction.
        r.RegisterMethod("LLMRequestOptions", "Constructor", new(), TypeSymbol.LLMRequestOptions, isShared: false, "Creates provider-neutral request options with safe defaults.");
        r.RegisterProperty("LLMRequestOptions", "ExposeReasoningSummary", TypeSymbol.Boolean, isReadOnly: false, isShared: false, "Requests provider-exposed reasoning summary events and content.");
        // MaximumOutputTokens is an Integer. Its summary gives zero a special meaning only for
        // LLM.OpenAICompatible clients.
        r.RegisterProperty("LLMRequestOptions", "MaximumOutputTokens", TypeSymbol.Integer, isReadOnly: false, isShared: false, "The output-token limit for one provider round. With LLM.OpenAICompatible, zero uses the server's default.");
        // MaximumToolRounds bounds the automatic execution of tools added through
        // AddAutomaticTool.
        r.RegisterProperty("LLMRequestOptions", "MaximumToolRounds", TypeSymbol.Integer, isReadOnly: false, isShared: false, "The maximum number of automatic tool-execution rounds.");
        // ProviderOptions is a free-form JSONItem, and its summary says it does not replace the
        // neutral properties alongside it.
        r.RegisterProperty("LLMRequestOptions", "ProviderOptions", TypeSymbol.JSONItem, isReadOnly: false, isShared: false, "Provider-specific request properties that do not replace neutral options.");
        r.RegisterProperty("LLMRequestOptions", "ReasoningEffort", TypeSymbol.LLMReasoningEffort, isReadOnly: false, isShared: false, "The requested provider-neutral reasoning effort.");
        r.RegisterProperty("LLMRequestOptions", "ReasoningMode", TypeSymbol.LLMReasoningMode, isReadOnly: false, isShared: false, "Whether provider reasoning is enabled, disabled, or provider-defined.");
        r.RegisterProperty("LLMRequestOptions", "ToolChoice", TypeSymbol.LLMToolChoice, isReadOnly: false, isShared: false, "Whether tools may, must not, or must be called.");

        // Every LLMResponse property is read-only, so responses are only produced by the runtime.
        r.RegisterProperty("LLMResponse", "Content", TypeSymbol.ArrayOf(TypeSymbol.LLMContentPart), isReadOnly: true, isShared: false, "The ordered canonical response content.");
        r.RegisterProperty("LLMResponse", "FinishReason", TypeSymbol.LLMFinishReason, isReadOnly: true, isShared: false, "The provider-neutral completion reason.");
        r.RegisterProperty("LLMResponse", "Message", TypeSymbol.LLMMessage, isReadOnly: true, isShared: false, "The canonical assistant message.");
        r.RegisterProperty("LLMResponse", "ProviderFinishReason", TypeSymbol.String, isReadOnly: true, isShared: false, "The original provider completion reason.");
        r.RegisterProperty("LLMResponse", "ProviderMetadata", TypeSymbol.JSONItem, isReadOnly: true, isShared: false, "Opaque non-secret provider metadata needed by advanced callers.");
        r.RegisterProperty("LLMResponse", "ReasoningSummary", TypeSymbol.String, isReadOnly: true, isShared: false, "The combined provider-exposed reasoning summary.");
        r.RegisterProperty("LLMResponse", "RequestID", TypeSymbol.String, isReadOnly: true, isShared: false, "The provider request or response identifier.");
        // RequiresToolResults pairs with ToolCalls and with the conversation's
        // IsAwaitingToolResults flag to signal that ContinueAsync is expected next.
        r.RegisterProperty("LLMResponse", "RequiresToolResults", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True when the application must return results for ToolCalls.");
        r.RegisterProperty("LLMResponse", "Text", TypeSymbol.String, isReadOnly: true, isShared: false, "The combined assistant text.");
        r.RegisterProperty("LLMResponse", "ToolCalls", TypeSymbol.ArrayOf(TypeSymbol.LLMToolCall), isReadOnly: true, isShared: false, "Tool calls requested by the assistant.");
        r.RegisterProperty("LLMResponse", "Usage", TypeSymbol.LLMUsage, isReadOnly: true, isShared: false, "Normalised token usage reported by the provider.");

        // One event type carries several payload properties. Which one is filled depends on Kind,
        // one of the five LLMStreamEventKind members registered at the end.
        r.RegisterProperty("LLMStreamEvent", "Kind", TypeSymbol.LLMStreamEventKind, isReadOnly: true, isShared: false, "The incremental event kind.");
        // The declared type is LLMResponse in every case; the summary text is where the Nothing
        // value for other kinds is stated.
        r.RegisterProperty("LLMStreamEvent", "Response", TypeSymbol.LLMResponse, isReadOnly: true, isShared: false, "The final response for a Completed event, otherwise Nothing.");
        r.RegisterProperty("LLMStreamEvent", "Text", TypeSymbol.String, isReadOnly: true, isShared: false, "Incremental text or reasoning-summary content.");
        r.RegisterProperty("LLMStreamEvent", "ToolCall", TypeSymbol.LLMToolCall, isReadOnly: true, isShared: false, "The completed tool call for a ToolCall event, otherwise Nothing.");
        r.RegisterProperty("LLMStreamEvent", "Usage", TypeSymbol.LLMUsage, isReadOnly: true, isShared: false, "Updated usage for a Usage event, otherwise Nothing.");

        // Three constructor overloads of three, four and five parameters. Each adds one trailing
        // parameter, so name, description and schema always come first.
        r.RegisterMethod("LLMToolDefinition", "Constructor", new()
        {
            Param("name", TypeSymbol.String),
            Param("description", TypeSymbol.String),
            Param("parametersSchema", TypeSymbol.JSONItem),
        }, TypeSymbol.LLMToolDefinition, isShared: false, "Creates a non-strict tool definition from arbitrary JSON Schema.");
        // The four-parameter form adds strict, whereas the three-parameter form's summary calls
        // its result non-strict.
        r.RegisterMethod("LLMToolDefinition", "Constructor", new()
        {
            Param("name", TypeSymbol.String),
            Param("description", TypeSymbol.String),
            Param("parametersSchema", TypeSymbol.JSONItem),
            Param("strict", TypeSymbol.Boolean),
        }, TypeSymbol.LLMToolDefinition, isShared: false, "Creates a tool definition from arbitrary JSON Schema.");
        // The five-parameter form adds providerOptions, which is read back through the
        // ProviderOptions property.
        r.RegisterMethod("LLMToolDefinition", "Constructor", new()
        {
            Param("name", TypeSymbol.String),
            Param("description", TypeSymbol.String),
            Param("parametersSchema", TypeSymbol.JSONItem),
            Param("strict", TypeSymbol.Boolean),
            Param("providerOptions", TypeSymbol.JSONItem),
        }, TypeSymbol.LLMToolDefinition, isShared: false, "Creates a tool definition with provider-specific options.");
        r.RegisterProperty("LLMToolDefinition", "Description", TypeSymbol.String, isReadOnly: true, isShared: false, "A model-facing description of what the tool does.");
        r.RegisterProperty("LLMToolDefinition", "Name", TypeSymbol.String, isReadOnly: true, isShared: false, "The provider-safe tool name.");
        r.RegisterProperty("LLMToolDefinition", "ParametersSchema", TypeSymbol.JSONItem, isReadOnly: true, isShared: false, "The JSON Schema for the tool arguments.");
        r.RegisterProperty("LLMToolDefinition", "ProviderOptions", TypeSymbol.JSONItem, isReadOnly: true, isShared: false, "Provider-specific properties for this tool definition.");
        r.RegisterProperty("LLMToolDefinition", "Strict", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True when the provider should enforce the parameter schema strictly.");

        // Tool calls expose only read-only ID, Name and JSON Arguments. ID is what
        // LLMToolResult.CallID later refers back to.
        r.RegisterProperty("LLMToolCall", "Arguments", TypeSymbol.JSONItem, isReadOnly: true, isShared: false, "Validated tool arguments as a JSON object.");
        r.RegisterProperty("LLMToolCall", "ID", TypeSymbol.String, isReadOnly: true, isShared: false, "The provider-assigned tool-call identifier.");
        r.RegisterProperty("LLMToolCall", "Name", TypeSymbol.String, isReadOnly: true, isShared: false, "The requested tool name.");

        // Failed and Succeeded both take the originating LLMToolCall, so CallID and Name can come
        // from it. The payload parameter is typed Object, but Content reads back as String.
        r.RegisterMethod("LLMToolResult", "Failed", new()
        {
            Param("call", TypeSymbol.LLMToolCall),
            Param("message", TypeSymbol.Object),
        }, TypeSymbol.LLMToolResult, isShared: true, "Creates a failed result for one tool call.");
        r.RegisterMethod("LLMToolResult", "Succeeded", new()
        {
            Param("call", TypeSymbol.LLMToolCall),
            Param("content", TypeSymbol.Object),
        }, TypeSymbol.LLMToolResult, isShared: true, "Creates a successful result for one tool call.");
        // Code is a String whose summary gives the empty string for success, so it is not typed as
        // nullable.
        r.RegisterProperty("LLMToolResult", "CallID", TypeSymbol.String, isReadOnly: true, isShared: false, "The tool-call identifier this result answers.");
        r.RegisterProperty("LLMToolResult", "Code", TypeSymbol.String, isReadOnly: true, isShared: false, "An application-defined failure code, or an empty string on success.");
        r.RegisterProperty("LLMToolResult", "Content", TypeSymbol.String, isReadOnly: true, isShared: false, "The serialised result or failure message returned to the model.");
        r.RegisterProperty("LLMToolResult", "IsSuccess", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True when the tool completed successfully.");
        r.RegisterProperty("LLMToolResult", "Name", TypeSymbol.String, isReadOnly: true, isShared: false, "The tool name.");

        // LLMTool's constructor takes the public definition, which Definition then exposes
        // read-only.
        r.RegisterMethod("LLMTool", "Constructor", new()
        {
            Param("definition", TypeSymbol.LLMToolDefinition),
        }, TypeSymbol.LLMTool, isShared: false, "Initialises an automatic tool with its public definition.");
        r.RegisterProperty("LLMTool", "Definition", TypeSymbol.LLMToolDefinition, isReadOnly: true, isShared: false, "The public definition exposed to the model.");
        // ExecuteAsync receives the call and a CancellationToken and returns Task.
        r.RegisterMethod("LLMTool", "ExecuteAsync", new()
        {
            Param("call", TypeSymbol.LLMToolCall),
            Param("token", TypeSymbol.CancellationToken),
        }, TypeSymbol.Task, isShared: false, "Executes one tool call asynchronously. Subclasses must override this method.");

        // Each (name, summary) tuple becomes one read-only Integer property on LLMUsage. For
        // example, ("InputTokens", ...) registers LLMUsage.InputTokens with that summary.
        foreach (var (name, summary) in new[] {
            ("CacheWriteInputTokens", "Input tokens written to the provider cache."),
            ("CachedInputTokens", "Input tokens read from the provider cache."),
            ("InputTokens", "Total input tokens reported by the provider."),
            ("OutputTokens", "Total output tokens reported by the provider."),
            ("ReasoningTokens", "Output tokens attributed to provider reasoning."),
            ("TotalTokens", "Combined input and output tokens reported by the provider.") }) {
            // All six usage counters share the same type and flags, so only the name and summary
            // vary per iteration.
            r.RegisterProperty("LLMUsage", name, TypeSymbol.Integer, isReadOnly: true, isShared: false, summary);
        }

        // Same tuple pattern for seven capability properties on LLMCapabilities. Each is typed
        // LLMCapability rather than Boolean, so support is read through a further object.
        foreach (var (name, summary) in new[] {
            ("Continuation", "Support for provider-native multi-round continuation state."),
            ("Multimodal", "Support for MIME-typed image and file input."),
            ("ParallelToolCalling", "Support for multiple tool calls in one response."),
            ("ReasoningSummary", "Support for provider-exposed reasoning summaries."),
            ("Streaming", "Support for incremental response events."),
            ("ToolCalling", "Support for structured tool calls."),
            ("Usage", "Support for token usage reporting.") }) {
            // The full read path is client.Capabilities.Streaming.EffectiveSupport: LLMClient to
            // LLMCapabilities, to LLMCapability, to an LLMSupport value of Unknown, Supported or
            // Unsupported.
            r.RegisterProperty("LLMCapabilities", name, TypeSymbol.LLMCapability, isReadOnly: true, isShared: false, summary);
        }

        // Three support values per capability: adapter, model, and the combined EffectiveSupport.
        r.RegisterProperty("LLMCapability", "AdapterSupport", TypeSymbol.LLMSupport, isReadOnly: true, isShared: false, "Whether the selected provider adapter implements this feature.");
        r.RegisterProperty("LLMCapability", "EffectiveSupport", TypeSymbol.LLMSupport, isReadOnly: true, isShared: false, "The conservative combined adapter and model support value.");
        r.RegisterProperty("LLMCapability", "ModelSupport", TypeSymbol.LLMSupport, isReadOnly: true, isShared: false, "Whether support is known for the selected model.");

        // These six read-only properties are declared on LLMException alone; members inherited
        // from RuntimeException are not listed here.
        r.RegisterProperty("LLMException", "Kind", TypeSymbol.LLMErrorKind, isReadOnly: true, isShared: false, "The provider-neutral failure category.");
        r.RegisterProperty("LLMException", "Provider", TypeSymbol.String, isReadOnly: true, isShared: false, "The stable provider identifier.");
        r.RegisterProperty("LLMException", "ProviderCode", TypeSymbol.String, isReadOnly: true, isShared: false, "The provider-specific or library failure code.");
        r.RegisterProperty("LLMException", "RequestID", TypeSymbol.String, isReadOnly: true, isShared: false, "The provider request identifier, when available.");
        // RetryAfter is typed Duration, and its summary uses Nothing for absence.
        r.RegisterProperty("LLMException", "RetryAfter", TypeSymbol.Duration, isReadOnly: true, isShared: false, "The provider-suggested retry delay, or Nothing when unavailable.");
        // StatusCode uses zero rather than Nothing for absence, unlike RetryAfter.
        r.RegisterProperty("LLMException", "StatusCode", TypeSymbol.Integer, isReadOnly: true, isShared: false, "The HTTP status code, or zero when unavailable.");

        // Each call fills one of the nine enum types named in the opening loop, with member names
        // passed in the listed order.
        RegisterLlmEnum(r, TypeSymbol.LLMMessageRole, "System", "User", "Assistant", "Tool");
        RegisterLlmEnum(r, TypeSymbol.LLMContentKind, "Text", "ReasoningSummary", "Image", "File", "Unknown");
        RegisterLlmEnum(r, TypeSymbol.LLMSupport, "Unknown", "Supported", "Unsupported");
        // Both LLMFinishReason and LLMContentKind contain a member named Unknown, as does
        // LLMSupport; each belongs to its own enum type.
        RegisterLlmEnum(r, TypeSymbol.LLMFinishReason, "Stop", "ToolCalls", "Length", "ContentFiltered", "Safety", "InvalidToolCall", "Unknown");
        RegisterLlmEnum(r, TypeSymbol.LLMReasoningMode, "Default", "Disabled", "Enabled");
        RegisterLlmEnum(r, TypeSymbol.LLMReasoningEffort, "Default", "Low", "Medium", "High");
        RegisterLlmEnum(r, TypeSymbol.LLMToolChoice, "Auto", "None", "Required");
        // LLMErrorKind supplies the values of LLMException.Kind, including Cancelled and Timeout
        // alongside provider failure categories.
        RegisterLlmEnum(r, TypeSymbol.LLMErrorKind, "Provider", "Authentication", "RateLimit", "Timeout", "Cancelled", "Transport", "Protocol", "InvalidRequest", "UnsupportedCapability", "Persistence");
        // LLMStreamEventKind decides which LLMStreamEvent payload applies: Completed with
        // Response, ToolCall with ToolCall, Usage with Usage, and Text or Reasoning with Text.
        RegisterLlmEnum(r, TypeSymbol.LLMStreamEventKind, "Text", "Reasoning", "ToolCall", "Usage", "Completed");
    }
}

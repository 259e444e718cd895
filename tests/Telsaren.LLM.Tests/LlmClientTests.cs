using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using LlmProviderStandIn;
using Telsaren.LLM;

namespace Telsaren.LLM.Tests;

public sealed class LlmClientTests
{
    /// <summary>
    /// The one tool offered in these tests. Its JSON schema requires a string path, and the round
    /// trip expects the call's path argument to equal the user's text.
    /// </summary>
    private static readonly LlmToolDefinition ReadFileTool = new()
    {
        Name = "read_file",
        Description = "Reads a file of the project.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject { ["path"] = new JsonObject { ["type"] = "string" } },
            ["required"] = new JsonArray("path")
        }
    };

    /// <summary>
    /// Maps a provider name to its factory. The OpenAI, OpenAI-compatible and Gemini clients get a
    /// path suffix added to the base URL, while Anthropic uses it unchanged. Any unlisted name
    /// falls through to Gemini.
    /// </summary>
    private static LlmClient Create(string provider, string baseUrl) => provider switch
    {
        "openai" => LlmClient.OpenAi("gpt-test", "key", baseUrl + "/v1"),
        "openai-compatible" => LlmClient.OpenAiCompatible("local-model", baseUrl + "/v1"),
        "anthropic" => LlmClient.Anthropic("claude-test", "key", baseUrl),
        _ => LlmClient.Gemini("gemini-test", "key", baseUrl + "/v1beta")
    };

    private static LlmMessage User(string text) => new() { Role = LlmRole.User, Content = [LlmContentPart.FromText(text)] };

    [Theory]
    [InlineData("openai")]
    [InlineData("openai-compatible")]
    [InlineData("anthropic")]
    [InlineData("gemini")]
    public async Task ChatTurnStreamsToolCallThenAnswersFromToolResult(string provider)
    {
        using var standIn = ProviderStandIn.Start();
        using var client = Create(provider, standIn.BaseUrl);
        var events = new List<LlmStreamEvent>();
        var messages = new List<LlmMessage> { User("src/main.tel") };

        // The callback records every stream event in order, so the test can check the tool call,
        // usage, and which event comes last.
        var first = await client.GenerateWithToolsAsync(messages, [ReadFileTool], new LlmRequestOptions(),
            e => { events.Add(e); return ValueTask.CompletedTask; }, TestContext.Current.CancellationToken);

        Assert.Equal(LlmFinishReason.ToolCalls, first.FinishReason);
        var call = Assert.Single(events.OfType<LlmToolCallStreamEvent>()).ToolCall;
        Assert.Equal("read_file", call.Name);
        Assert.Equal("src/main.tel", JsonNode.Parse(call.ArgumentsJson)!["path"]!.GetValue<string>());
        Assert.IsType<LlmCompletedStreamEvent>(events[^1]);
        Assert.Contains(events, e => e is LlmUsageStreamEvent);

        // The assistant message is stored with the streamed call attached, and the tool result
        // refers to it through CallId and Name. This pairing is what the second turn answers from.
        messages.Add(first.Message with { ToolCalls = [call] });
        messages.Add(new LlmMessage
        {
            Role = LlmRole.Tool,
            ToolResults = [new LlmToolResult { CallId = call.Id, Name = call.Name, IsSuccess = true, Content = "print 1" }]
        });
        var text = new StringBuilder();
        var second = await client.GenerateWithToolsAsync(messages, [ReadFileTool], new LlmRequestOptions(),
            e => { if (e is LlmTextStreamEvent t) text.Append(t.Text); return ValueTask.CompletedTask; },
            TestContext.Current.CancellationToken);

        Assert.Equal(LlmFinishReason.Stop, second.FinishReason);
        Assert.Equal("The tool returned: print 1", text.ToString());
    }

    [Fact]
    public async Task RejectedKeyBecomesAuthenticationErrorWithoutTheKey()
    {
        // The error body includes the key itself in its message. This lets the test check that the
        // key does not reach the exception.
        using var handler = new ReplyHandler(HttpStatusCode.Unauthorized,
            "{\"error\":{\"code\":\"invalid_api_key\",\"message\":\"Key sk-secret-1 is not valid\"}}");
        using var client = LlmClient.OpenAi("gpt-test", "sk-secret-1", "http://127.0.0.1:1/v1", new HttpClient(handler));

        var error = await Assert.ThrowsAsync<LlmException>(() => client.GenerateWithToolsAsync(
            [User("hi")], [], new LlmRequestOptions(), _ => ValueTask.CompletedTask, TestContext.Current.CancellationToken));

        Assert.Equal(LlmErrorKind.Authentication, error.Kind);
        Assert.Equal("invalid_api_key", error.ProviderCode);
        Assert.DoesNotContain("sk-secret-1", error.Message);
        // The OpenAI factory posts to the responses endpoint under the given base URL.
        Assert.Equal("http://127.0.0.1:1/v1/responses", handler.LastRequestUri);
    }

    /// <summary>
    /// The first stream ends with [DONE] and no finish reason, giving incomplete_stream. The second
    /// gives tool arguments "[1]", which are not a JSON object, giving invalid_tool_arguments. The
    /// third sends a data line that is not JSON, giving invalid_event.
    /// </summary>
    [Theory]
    [InlineData("data: {\"id\":\"c1\",\"choices\":[{\"index\":0,\"delta\":{\"content\":\"half\"}}]}\n\ndata: [DONE]\n\n", "incomplete_stream")]
    [InlineData("data: {\"id\":\"c1\",\"choices\":[{\"index\":0,\"delta\":{\"tool_calls\":[{\"index\":0,\"id\":\"a\",\"function\":{\"name\":\"f\",\"arguments\":\"[1]\"}}]},\"finish_reason\":\"tool_calls\"}]}\n\n", "invalid_tool_arguments")]
    [InlineData("data: not json\n\n", "invalid_event")]
    public async Task BrokenStreamIsProtocolError(string stream, string code)
    {
        using var handler = new ReplyHandler(HttpStatusCode.OK, stream);
        // The OpenAI-compatible factory is given no key.
        using var client = LlmClient.OpenAiCompatible("m", "http://127.0.0.1:1/v1", null, new HttpClient(handler));

        var error = await Assert.ThrowsAsync<LlmException>(() => client.GenerateWithToolsAsync(
            [User("hi")], [], new LlmRequestOptions(), _ => ValueTask.CompletedTask, TestContext.Current.CancellationToken));

        Assert.Equal(LlmErrorKind.Protocol, error.Kind);
        Assert.Equal(code, error.ProviderCode);
    }

    [Fact]
    public async Task AnthropicToolCallCutOffAtTheTokenLimitFinishesAsLength()
    {
        // A tool_use block starts, receives only the partial JSON {"path": "src, and is closed.
        // The message then stops with max_tokens.
        using var handler = new ReplyHandler(HttpStatusCode.OK, string.Concat(
            "data: {\"type\":\"message_start\",\"message\":{\"id\":\"m1\"}}\n\n",
            "data: {\"type\":\"content_block_start\",\"index\":0,\"content_block\":{\"type\":\"tool_use\",\"id\":\"t1\",\"name\":\"read_file\",\"input\":{}}}\n\n",
            "data: {\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"input_json_delta\",\"partial_json\":\"{\\\"path\\\": \\\"src\"}}\n\n",
            "data: {\"type\":\"content_block_stop\",\"index\":0}\n\n",
            "data: {\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"max_tokens\"}}\n\n",
            "data: {\"type\":\"message_stop\"}\n\n"));
        using var client = LlmClient.Anthropic("claude-test", "key", "http://127.0.0.1:1", new HttpClient(handler));

        var response = await client.GenerateWithToolsAsync([User("src/main.tel")], [ReadFileTool], new LlmRequestOptions(),
            _ => ValueTask.CompletedTask, TestContext.Current.CancellationToken);

        Assert.Equal(LlmFinishReason.Length, response.FinishReason);
        // The unfinished tool call is dropped rather than returned with broken arguments.
        Assert.Empty(response.Message.ToolCalls);
    }

    [Fact]
    public async Task AnthropicThinkingBudgetBelowMinimumIsRefusedBeforeSending()
    {
        using var handler = new ReplyHandler(HttpStatusCode.OK, "");
        // Reasoning is enabled with MaximumOutputTokens of 1000, and the client must refuse this
        // combination as UnsupportedCapability.
        using var client = LlmClient.Anthropic("claude-3-7-sonnet", "key", "http://127.0.0.1:1", new HttpClient(handler));

        var error = await Assert.ThrowsAsync<LlmException>(() => client.GenerateWithToolsAsync(
            [User("hi")], [], new LlmRequestOptions { ReasoningMode = LlmReasoningMode.Enabled, MaximumOutputTokens = 1000 },
            _ => ValueTask.CompletedTask, TestContext.Current.CancellationToken));

        Assert.Equal(LlmErrorKind.UnsupportedCapability, error.Kind);
        // No URI was recorded, which proves the refusal happened before anything was sent.
        Assert.Null(handler.LastRequestUri);
    }

    /// <summary>
    /// Returns the same status and body for every request and records the last URI it was asked
    /// for. That URI stays null until the first send.
    /// </summary>
    private sealed class ReplyHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public string? LastRequestUri { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            LastRequestUri = request.RequestUri!.ToString();
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8) });
        }
    }
}

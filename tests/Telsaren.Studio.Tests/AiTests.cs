/*
 * Tests ChatOrchestrator against a scripted chat provider instead of a real model. Each provider
 * call plays the next prepared round of events and records the messages it received. A test can
 * therefore check both what was streamed to the caller and what the orchestrator sent on the
 * following call. One test checks streamed text deltas and a history running from user to
 * assistant; the other checks that a tool call runs the registered tool and that its result
 * reaches the second call.
 */
using System.Runtime.CompilerServices;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.AI.Orchestration;

namespace Telsaren.Studio.Tests;

public class AiTests
{
    /// <summary>
    /// Plays one prepared list of events per provider call and keeps the messages of each call.
    /// </summary>
    private sealed class ScriptedProvider(params ChatProviderEvent[][] rounds) : IChatProvider
    {
        /// <summary>
        /// Index of the next round, advanced by each StreamAsync call; a run that makes more calls
        /// than there are rounds fails with an index out of range.
        /// </summary>
        private int _round;

        public List<IReadOnlyList<ConversationMessage>> Requests { get; } = [];

        public ChatProviderCapabilities Capabilities { get; } = new(true, false, false, true, false, false);

        public async IAsyncEnumerable<ChatProviderEvent> StreamAsync(
            IReadOnlyList<ConversationMessage> messages,
            IReadOnlyList<ChatToolDefinition> tools,
            ChatProviderRequestOptions options,
            [EnumeratorCancellation] CancellationToken ct)
        {
            // The messages are copied into a new list, so later additions to the orchestrator's
            // list do not change what this call recorded.
            Requests.Add(messages.ToList());
            foreach (var providerEvent in rounds[_round++])
            {
                // Yielding makes each event arrive asynchronously, as it would from a real stream.
                await Task.Yield();
                yield return providerEvent;
            }
        }
    }

    [Fact]
    public async Task ChatRun_StreamsTheReplyIntoTheConversation()
    {
        var provider = new ScriptedProvider(
            [new ChatTextEvent("Hello "), new ChatTextEvent("there"), new ChatProviderTerminalEvent(ChatProviderFinishReason.Stop)]);
        var orchestrator = new ChatOrchestrator(new ChatToolRegistry());
        var streamed = new List<string>();

        var outcome = await orchestrator.RunAsync(
            new ChatRunRequest("Hi", "You help.", provider, new ChatRunOptions()),
            runEvent =>
            {
                if (runEvent is ChatRunTextDeltaEvent text)
                    streamed.Add(text.Text);
                return ValueTask.CompletedTask;
            },
            CancellationToken.None);

        Assert.Equal(ChatRunTerminationReason.Completed, outcome.Reason);
        Assert.Equal("Hello there", string.Concat(streamed));
        Assert.Equal(ConversationRole.User, orchestrator.ConversationHistory[0].Role);
        Assert.Equal(ConversationRole.Assistant, orchestrator.ConversationHistory[^1].Role);
    }

    [Fact]
    public async Task ChatRun_RunsTheRequestedToolAndSendsItsResultBack()
    {
        var registry = new ChatToolRegistry();
        // The handler prefixes the text argument, so "ping" comes back as "echo:ping".
        registry.Register("Echo", "Echoes the text.", [new ChatToolParameter { Name = "text", Description = "Text" }],
            (arguments, _) => Task.FromResult("echo:" + arguments["text"]));
        var provider = new ScriptedProvider(
            [new ChatToolCallEvent("call-1", "Echo", "{\"text\":\"ping\"}"), new ChatProviderTerminalEvent(ChatProviderFinishReason.ToolCalls)],
            [new ChatTextEvent("Done."), new ChatProviderTerminalEvent(ChatProviderFinishReason.Stop)]);
        var orchestrator = new ChatOrchestrator(registry);

        var outcome = await orchestrator.RunAsync(
            new ChatRunRequest("Echo ping", "You help.", provider, new ChatRunOptions()),
            _ => ValueTask.CompletedTask,
            CancellationToken.None);

        Assert.Equal(ChatRunTerminationReason.Completed, outcome.Reason);
        // Requests[1] holds the messages of the second call, which must contain exactly one tool
        // message.
        var toolMessage = Assert.Single(provider.Requests[1], m => m.Role == ConversationRole.Tool);
        var result = Assert.Single(toolMessage.ToolResults!);
        Assert.Equal("call-1", result.CallId);
        // Contains only requires the echoed text to appear somewhere in the result.
        Assert.Contains("echo:ping", result.Result);
    }
}

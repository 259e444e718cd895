// Stand-in for the AI provider servers (Anthropic, OpenAI, OpenAI-compatible, Gemini), which
// cannot be reached here. It serves each provider's streaming wire format on 127.0.0.1 and answers
// from the request it gets: when the request offers tools and ends with the user's words, it calls
// the first tool with those words as its first argument; otherwise it answers in text, quoting the
// tool result or the user's last words. No answer is canned.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LlmProviderStandIn;

public sealed class ProviderStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    private int _counter;

    private ProviderStandIn(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    /// <summary>http://127.0.0.1:port, the endpoint setting a client points at.</summary>
    public string BaseUrl { get; }

    /// <summary>The body of every request received, newest last.</summary>
    public List<JsonObject> Requests { get; } = [];

    /// <summary>Starts on the given port, or on a free one when it is 0.</summary>
    public static ProviderStandIn Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var standIn = new ProviderStandIn(port);
        standIn._listener.Start();
        _ = standIn.ServeAsync();
        return standIn;
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = JsonNode.Parse(await reader.ReadToEndAsync().ConfigureAwait(false)) as JsonObject ?? [];
            lock (Requests)
                Requests.Add(body);
            var path = context.Request.Url!.AbsolutePath;
            var headers = context.Request.Headers;
            var id = Interlocked.Increment(ref _counter);

            Func<JsonObject, int, IEnumerable<(string? Event, JsonNode Data)>>? format;
            string? key;
            // Routes by path suffix alone, whatever the HTTP method. The chat completions route
            // needs no key at all. Every other route takes any non-blank key, whereas the real
            // services reject a key they did not issue.
            if (path.EndsWith("/messages", StringComparison.Ordinal))
                (format, key) = (Anthropic, headers["x-api-key"]);
            else if (path.EndsWith("/chat/completions", StringComparison.Ordinal))
                (format, key) = (ChatCompletions, "optional");
            else if (path.EndsWith("/responses", StringComparison.Ordinal))
                (format, key) = (Responses, headers["Authorization"]);
            else if (path.EndsWith(":streamGenerateContent", StringComparison.Ordinal))
                (format, key) = (Gemini, headers["x-goog-api-key"]);
            else
                (format, key) = (null, null);

            if (format is null)
            {
                await WriteErrorAsync(response, 404, "not_found", $"No provider route at {path}.").ConfigureAwait(false);
                return;
            }
            // Only the header is read here, so a Gemini request that sends its key in the key
            // query parameter is refused. The real Gemini API accepts a key sent that way.
            if (string.IsNullOrWhiteSpace(key))
            {
                await WriteErrorAsync(response, 401, "authentication_error", "No API key was sent.").ConfigureAwait(false);
                return;
            }

            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            response.Headers["x-request-id"] = $"req_standin_{id}";
            await using var output = response.OutputStream;
            foreach (var (eventName, data) in format(body, id))
            {
                var text = (eventName is null ? "" : $"event: {eventName}\n") + $"data: {data.ToJsonString()}\n\n";
                await output.WriteAsync(Encoding.UTF8.GetBytes(text)).ConfigureAwait(false);
                await output.FlushAsync().ConfigureAwait(false);
            }
            if (format == ChatCompletions)
                await output.WriteAsync(Encoding.UTF8.GetBytes("data: [DONE]\n\n")).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>
    /// All routes share one error body shape. Anthropic's real errors also carry a top-level type
    /// of error next to the error object.
    /// </summary>
    private static async Task WriteErrorAsync(HttpListenerResponse response, int status, string code, string message)
    {
        response.StatusCode = status;
        response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["error"] = new JsonObject { ["type"] = code, ["code"] = code, ["message"] = message }
        }.ToJsonString());
        await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
    }

    /// <summary>
    /// What the turn answers: a call of the first tool, or text.
    /// </summary>
    private sealed record Turn(string? ToolName, JsonObject? Arguments, string Text, int InputWords)
    {
        public bool CallsTool => ToolName is not null;
        public int OutputWords => Words(CallsTool ? Arguments!.ToJsonString() : Text).Length;
    }

    /// <summary>
    /// Decides the turn from the last input: the user's words with a tool on offer call the tool,
    /// a tool result or plain words are answered in text.
    /// </summary>
    private static Turn Decide(string? lastUserText, string? lastToolResult, string? toolName, JsonObject? toolSchema, string allInputText)
    {
        // Usage figures are counts of whitespace-separated words, not tokens from any provider's
        // tokenizer.
        var inputWords = Words(allInputText).Length;
        if (lastToolResult is not null)
            return new Turn(null, null, $"The tool returned: {lastToolResult}", inputWords);
        if (toolName is not null && lastUserText is not null)
        {
            var arguments = new JsonObject();
            // Only the schema's first property gets a value, and that value is the user's whole
            // last text, whatever type the schema declares. A model would instead fill in the
            // schema's properties as they ask.
            var firstProperty = (toolSchema?["properties"] as JsonObject)?.FirstOrDefault().Key;
            if (firstProperty is not null)
                arguments[firstProperty] = lastUserText;
            return new Turn(toolName, arguments, "", inputWords);
        }
        return new Turn(null, null, $"You said: {lastUserText ?? ""}", inputWords);
    }

    private static string[] Words(string text) => text.Split([' ', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The text in pieces of a word or two, as a stream sends them.</summary>
    private static IEnumerable<string> Pieces(string text)
    {
        var words = text.Split(' ');
        for (var i = 0; i < words.Length; i += 2)
            yield return string.Join(' ', words.Skip(i).Take(2)) + (i + 2 < words.Length ? " " : "");
    }

    private static string TextOf(JsonNode? content) => content switch
    {
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        JsonArray parts => string.Concat(parts.Select(part => part?["text"]?.GetValue<string>() ?? "")),
        _ => ""
    };

    // ---- OpenAI-compatible chat completions ----
    private static IEnumerable<(string?, JsonNode)> ChatCompletions(JsonObject body, int id)
    {
        var messages = body["messages"] as JsonArray ?? [];
        var last = messages.LastOrDefault() as JsonObject;
        var role = last?["role"]?.GetValue<string>();
        var tool = (body["tools"] as JsonArray)?.FirstOrDefault()?["function"] as JsonObject;
        var turn = Decide(
            role == "user" ? TextOf(last!["content"]) : null,
            role == "tool" ? TextOf(last!["content"]) : null,
            tool?["name"]?.GetValue<string>(),
            tool?["parameters"] as JsonObject,
            string.Join(' ', messages.Select(message => TextOf(message?["content"]))));
        var responseId = $"chatcmpl_standin_{id}";
        JsonObject Chunk(JsonObject delta, string? finish = null) => new()
        {
            ["id"] = responseId,
            ["object"] = "chat.completion.chunk",
            ["model"] = body["model"]?.DeepClone(),
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish })
        };

        yield return (null, Chunk(new JsonObject { ["role"] = "assistant", ["content"] = "" }));
        if (turn.CallsTool)
        {
            yield return (null, Chunk(new JsonObject
            {
                ["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["id"] = $"call_standin_{id}", ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = turn.ToolName, ["arguments"] = "" }
                })
            }));
            foreach (var piece in Pieces(turn.Arguments!.ToJsonString()))
                yield return (null, Chunk(new JsonObject
                {
                    ["tool_calls"] = new JsonArray(new JsonObject { ["index"] = 0, ["function"] = new JsonObject { ["arguments"] = piece } })
                }));
        }
        else
        {
            foreach (var piece in Pieces(turn.Text))
                yield return (null, Chunk(new JsonObject { ["content"] = piece }));
        }
        yield return (null, Chunk(new JsonObject(), turn.CallsTool ? "tool_calls" : "stop"));
        // This usage chunk is always sent, whereas OpenAI sends it only when the request sets
        // stream_options.include_usage.
        yield return (null, new JsonObject
        {
            ["id"] = responseId,
            ["choices"] = new JsonArray(),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = turn.InputWords,
                ["completion_tokens"] = turn.OutputWords,
                ["total_tokens"] = turn.InputWords + turn.OutputWords
            }
        });
    }

    // ---- Anthropic messages ----
    private static IEnumerable<(string?, JsonNode)> Anthropic(JsonObject body, int id)
    {
        var messages = body["messages"] as JsonArray ?? [];
        var last = messages.LastOrDefault() as JsonObject;
        var toolResult = (last?["content"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(block => block["type"]?.GetValue<string>() == "tool_result");
        var tool = (body["tools"] as JsonArray)?.FirstOrDefault() as JsonObject;
        var turn = Decide(
            toolResult is null && last?["role"]?.GetValue<string>() == "user" ? TextOf(last["content"]) : null,
            toolResult is null ? null : TextOf(toolResult["content"]),
            tool?["name"]?.GetValue<string>(),
            tool?["input_schema"] as JsonObject,
            TextOf(body["system"]) + " " + string.Join(' ', messages.Select(message => TextOf(message?["content"]))));

        yield return ("message_start", new JsonObject
        {
            ["type"] = "message_start",
            ["message"] = new JsonObject
            {
                ["id"] = $"msg_standin_{id}", ["type"] = "message", ["role"] = "assistant",
                ["model"] = body["model"]?.DeepClone(), ["content"] = new JsonArray(),
                ["usage"] = new JsonObject { ["input_tokens"] = turn.InputWords, ["output_tokens"] = 0 }
            }
        });
        if (turn.CallsTool)
        {
            yield return ("content_block_start", new JsonObject
            {
                ["type"] = "content_block_start", ["index"] = 0,
                ["content_block"] = new JsonObject
                {
                    ["type"] = "tool_use", ["id"] = $"toolu_standin_{id}", ["name"] = turn.ToolName, ["input"] = new JsonObject()
                }
            });
            foreach (var piece in Pieces(turn.Arguments!.ToJsonString()))
                yield return ("content_block_delta", new JsonObject
                {
                    ["type"] = "content_block_delta", ["index"] = 0,
                    ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = piece }
                });
        }
        else
        {
            yield return ("content_block_start", new JsonObject
            {
                ["type"] = "content_block_start", ["index"] = 0,
                ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" }
            });
            foreach (var piece in Pieces(turn.Text))
                yield return ("content_block_delta", new JsonObject
                {
                    ["type"] = "content_block_delta", ["index"] = 0,
                    ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = piece }
                });
        }
        yield return ("content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = 0 });
        yield return ("message_delta", new JsonObject
        {
            ["type"] = "message_delta",
            ["delta"] = new JsonObject { ["stop_reason"] = turn.CallsTool ? "tool_use" : "end_turn" },
            ["usage"] = new JsonObject { ["output_tokens"] = turn.OutputWords }
        });
        yield return ("message_stop", new JsonObject { ["type"] = "message_stop" });
    }

    // ---- OpenAI responses ----
    private static IEnumerable<(string?, JsonNode)> Responses(JsonObject body, int id)
    {
        var input = body["input"] as JsonArray ?? [];
        var last = input.LastOrDefault() as JsonObject;
        var lastType = last?["type"]?.GetValue<string>();
        var tool = (body["tools"] as JsonArray)?.FirstOrDefault() as JsonObject;
        var turn = Decide(
            lastType == "message" && last!["role"]?.GetValue<string>() == "user" ? TextOf(last["content"]) : null,
            lastType == "function_call_output" ? last!["output"]?.GetValue<string>() : null,
            tool?["name"]?.GetValue<string>(),
            tool?["parameters"] as JsonObject,
            string.Join(' ', input.Select(item => TextOf(item?["content"]))));
        var responseId = $"resp_standin_{id}";
        JsonObject item;
        // OpenAI's stream begins with response.created and response.in_progress and also sends
        // content-part and text-done events. None of those come here, so
        // response.output_item.added is the first event.
        if (turn.CallsTool)
        {
            item = new JsonObject
            {
                ["type"] = "function_call", ["id"] = $"fc_standin_{id}", ["call_id"] = $"call_standin_{id}",
                ["name"] = turn.ToolName, ["arguments"] = ""
            };
            yield return ("response.output_item.added", new JsonObject
            {
                ["type"] = "response.output_item.added", ["output_index"] = 0, ["item"] = item.DeepClone()
            });
            foreach (var piece in Pieces(turn.Arguments!.ToJsonString()))
                yield return ("response.function_call_arguments.delta", new JsonObject
                {
                    ["type"] = "response.function_call_arguments.delta", ["output_index"] = 0,
                    ["item_id"] = $"fc_standin_{id}", ["delta"] = piece
                });
            item["arguments"] = turn.Arguments!.ToJsonString();
        }
        else
        {
            item = new JsonObject
            {
                ["type"] = "message", ["id"] = $"msg_standin_{id}", ["role"] = "assistant", ["content"] = new JsonArray()
            };
            yield return ("response.output_item.added", new JsonObject
            {
                ["type"] = "response.output_item.added", ["output_index"] = 0, ["item"] = item.DeepClone()
            });
            foreach (var piece in Pieces(turn.Text))
                yield return ("response.output_text.delta", new JsonObject
                {
                    ["type"] = "response.output_text.delta", ["output_index"] = 0, ["content_index"] = 0, ["delta"] = piece
                });
            item["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = turn.Text });
        }
        yield return ("response.output_item.done", new JsonObject
        {
            ["type"] = "response.output_item.done", ["output_index"] = 0, ["item"] = item.DeepClone()
        });
        yield return ("response.completed", new JsonObject
        {
            ["type"] = "response.completed",
            ["response"] = new JsonObject
            {
                ["id"] = responseId, ["status"] = "completed", ["model"] = body["model"]?.DeepClone(),
                ["output"] = new JsonArray(item.DeepClone()),
                ["usage"] = new JsonObject
                {
                    ["input_tokens"] = turn.InputWords,
                    ["output_tokens"] = turn.OutputWords,
                    ["total_tokens"] = turn.InputWords + turn.OutputWords
                }
            }
        });
    }

    // ---- Gemini streamGenerateContent ----
    private static IEnumerable<(string?, JsonNode)> Gemini(JsonObject body, int id)
    {
        var contents = body["contents"] as JsonArray ?? [];
        var last = contents.LastOrDefault() as JsonObject;
        var parts = last?["parts"] as JsonArray ?? [];
        var functionResponse = parts.OfType<JsonObject>().Select(part => part["functionResponse"]).FirstOrDefault(node => node is not null);
        var tool = ((body["tools"] as JsonArray)?.FirstOrDefault()?["functionDeclarations"] as JsonArray)?.FirstOrDefault() as JsonObject;
        var turn = Decide(
            functionResponse is null && last?["role"]?.GetValue<string>() == "user" ? TextOf(parts) : null,
            functionResponse?["response"]?["output"]?.ToString(),
            tool?["name"]?.GetValue<string>(),
            tool?["parameters"] as JsonObject,
            string.Join(' ', contents.Select(content => TextOf(content?["parts"]))));
        var responseId = $"gemini_standin_{id}";
        JsonObject Chunk(JsonArray chunkParts, string? finish) => new()
        {
            ["responseId"] = responseId,
            ["candidates"] = new JsonArray(new JsonObject
            {
                ["content"] = new JsonObject { ["role"] = "model", ["parts"] = chunkParts },
                ["finishReason"] = finish
            })
        };

        if (turn.CallsTool)
        {
            yield return (null, Chunk(new JsonArray(new JsonObject
            {
                ["functionCall"] = new JsonObject { ["id"] = $"call_standin_{id}", ["name"] = turn.ToolName, ["args"] = turn.Arguments!.DeepClone() }
            }), null));
        }
        else
        {
            foreach (var piece in Pieces(turn.Text))
                yield return (null, Chunk(new JsonArray(new JsonObject { ["text"] = piece }), null));
        }
        var final = Chunk(new JsonArray(), "STOP");
        final["usageMetadata"] = new JsonObject
        {
            ["promptTokenCount"] = turn.InputWords,
            ["candidatesTokenCount"] = turn.OutputWords,
            ["totalTokenCount"] = turn.InputWords + turn.OutputWords
        };
        yield return (null, final);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
    }
}

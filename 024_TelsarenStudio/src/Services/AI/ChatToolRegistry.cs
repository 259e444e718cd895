using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Telsaren.Studio.Services.AI;

public class ChatToolRegistry
{
    private readonly Dictionary<string, RegisteredTool> _tools = new();

    /// <summary>
    /// Optional pre-invocation guard that receives the raw tool name and can
    /// reject execution after the Write and Network gates and before argument
    /// validation and the handler run. Returning <c>null</c> means the guard
    /// takes no action and normal execution continues; returning a
    /// <see cref="ChatToolResult"/> aborts execution and that result is
    /// returned as is.
    /// </summary>
    internal Func<string, ChatToolResult?>? InvocationGuard { get; set; }

    /// <summary>
    /// Optional function that resolves the per-tool-call project state
    /// version string. Takes the executing tool name and the raw arguments
    /// JSON of the call and returns a version string, or <c>null</c> when no
    /// version can be resolved for the call.
    /// </summary>
    internal Func<string, string, string?>? ProjectStateVersionProvider { get; set; }

    public void Register(string name, string description, List<ChatToolParameter> parameters,
        Func<Dictionary<string, object?>, CancellationToken, Task<string>> handler,
        ToolCategory category = ToolCategory.Read,
        ToolCachePolicy cachePolicy = ToolCachePolicy.ProjectState)
    {
        // The handler is checked here because the adapter lambda wrapping it would never be null
        // itself.
        ArgumentNullException.ThrowIfNull(handler);

        // String adapter for plain tools: completed output is Succeeded, and
        // any ordinary exception becomes a local Failed result in InvokeAsync
        // rather than a failure that kills the whole tool loop. Tools needing
        // Cancelled/Denied/InvalidArguments should use the typed overload.
        RegisterCore(name, description, parameters,
            async (arguments, ct) => ChatToolResult.Succeeded(await handler(arguments, ct)),
            category, cachePolicy);
    }

    /// <summary>
    /// Register a typed tool. Prefer this for write tools and any read tool
    /// whose outcome matters. The handler should convert cancellation and
    /// expected failures into the returned <see cref="ChatToolResult"/>; an
    /// escaping exception is still caught and reported as a failure.
    /// </summary>
    public void Register(string name, string description, List<ChatToolParameter> parameters,
        Func<Dictionary<string, object?>, CancellationToken, Task<ChatToolResult>> handler,
        ToolCategory category = ToolCategory.Read,
        ToolCachePolicy cachePolicy = ToolCachePolicy.ProjectState)
    {
        ArgumentNullException.ThrowIfNull(handler);
        RegisterCore(name, description, parameters, handler, category, cachePolicy);
    }

    private void RegisterCore(string name, string description, List<ChatToolParameter> parameters,
        Func<Dictionary<string, object?>, CancellationToken, Task<ChatToolResult>> handler,
        ToolCategory category, ToolCachePolicy cachePolicy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(parameters);
        ValidateParameters(parameters);

        if (!Enum.IsDefined(cachePolicy))
            throw new ArgumentOutOfRangeException(nameof(cachePolicy));

        // Only Read tools cache, whatever policy the caller chose.
        if (category != ToolCategory.Read)
            cachePolicy = ToolCachePolicy.None;

        var definition = new ChatToolDefinition
        {
            Name = name,
            Description = description,
            Parameters = parameters
        };

        // Registering an existing name replaces the earlier tool silently rather than throwing.
        _tools[name] = new RegisteredTool(definition, category, cachePolicy, handler);
    }

    public List<ChatToolDefinition> GetDefinitions(
        bool includeWriteTools,
        bool includeNetworkTools = true,
        IReadOnlySet<string>? enabledToolNames = null)
    {
        // A null enabledToolNames set means every tool passes the name filter; an empty set
        // removes them all.
        return _tools.Values
            .Where(t => (includeWriteTools || t.Category != ToolCategory.Write)
                && (includeNetworkTools || t.Category != ToolCategory.Network)
                && (enabledToolNames?.Contains(t.Definition.Name) ?? true))
            .Select(t => t.Definition)
            .ToList();
    }

    // ------------------------------------------------------------------
    // Per-tool-call caching metadata, tied to the registered tool rather
    // than to hardcoded name lists.
    // ------------------------------------------------------------------

    /// <summary>
    /// Cache policy registered for <paramref name="name"/>. Unknown tools
    /// report <see cref="ToolCachePolicy.None"/> (never cached).
    /// </summary>
    internal ToolCachePolicy GetCachePolicy(string name)
        => _tools.TryGetValue(name, out var tool) ? tool.CachePolicy : ToolCachePolicy.None;

    /// <summary>
    /// <c>true</c> when <paramref name="name"/> is a registered
    /// <see cref="ToolCategory.Write"/> tool.
    /// </summary>
    internal bool IsWriteTool(string name)
        => _tools.TryGetValue(name, out var tool) && tool.Category == ToolCategory.Write;

    /// <summary>
    /// Project state version for a tool call, or <c>null</c> when none can be
    /// resolved.
    /// </summary>
    internal string? GetProjectStateVersion(string toolName, string argumentsJson)
        => ProjectStateVersionProvider?.Invoke(toolName, argumentsJson);

    public async Task<ChatToolResult> InvokeAsync(
        string name,
        string argumentsJson,
        bool allowWriteTools,
        CancellationToken ct,
        TimeSpan? toolExecutionTimeout = null,
        bool allowNetworkTools = true)
    {
        // A timeout of zero or less is a caller error and throws, unlike every other outcome here,
        // which comes back as a result; null means no limit.
        if (toolExecutionTimeout is { } invocationTimeout && invocationTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(toolExecutionTimeout),
                "The tool execution timeout must be greater than zero when enabled.");
        }

        // Unknown tools get a not-found result instead of an exception.
        if (!_tools.TryGetValue(name, out var registeredTool))
        {
            return new ChatToolResult(
                ChatToolResultStatus.NotFound,
                "tool_not_found",
                $"Tool '{name}' is not available. Choose one of the tools offered in this request.");
        }

        if (!allowWriteTools && registeredTool.Category == ToolCategory.Write)
            return CreateWriteToolDeniedResult(name);
        if (!allowNetworkTools && registeredTool.Category == ToolCategory.Network)
        {
            return new ChatToolResult(
                ChatToolResultStatus.Denied,
                "network_tool_denied",
                $"Tool '{name}' was not run because web search is disabled or not configured. "
                + "Do not request it again in this response.");
        }

        // The guard runs after the Write and Network gates, so it never sees calls those gates
        // already denied.
        var guardResult = InvocationGuard?.Invoke(name);
        if (guardResult is not null)
            return guardResult;

        var (arguments, validationResult) = ParseAndValidateArguments(registeredTool, name, argumentsJson);
        if (validationResult is not null)
            return validationResult;

        // The linked source is created only when a timeout is set, so the caller's token flows
        // through unchanged otherwise.
        var timeoutCts = toolExecutionTimeout is { } defaultTimeout
            ? CancellationTokenSource.CreateLinkedTokenSource(ct)
            : null;
        try
        {
            // The start timestamp is taken before CancelAfter, so the elapsed check measures at
            // least as long as the cancel timer.
            var timeoutStartedAt = toolExecutionTimeout is not null ? Stopwatch.GetTimestamp() : 0;
            timeoutCts?.CancelAfter(toolExecutionTimeout!.Value);
            var invocationToken = timeoutCts?.Token ?? ct;
            try
            {
                // A tool may have been cancelled between turns without observing
                // the token. Check again after argument validation and before any
                // handler work starts.
                invocationToken.ThrowIfCancellationRequested();

                var invocation = registeredTool.Handler(arguments!, invocationToken);
                // Write handlers are always awaited to the end, even past the timeout, so their
                // side effects finish before a result is reported; other tools stop waiting at the
                // token, though their handler task may keep running.
                var result = registeredTool.Category == ToolCategory.Write
                    ? await invocation
                    : await invocation.WaitAsync(invocationToken);

                bool deadlineCancelled;
                // The elapsed-time check catches a handler that ignored or swallowed the timeout
                // and returned just after the limit, before the linked source had a chance to
                // report cancellation.
                bool timeoutBoundaryElapsed = toolExecutionTimeout is {} elapsedLimit
                    && Stopwatch.GetElapsedTime(timeoutStartedAt) >= elapsedLimit;
                // A timeout counts only when the caller's own token is not cancelled; if both
                // fire, the outcome is left to the caller-cancel path rather than being reported
                // as a timeout.
                deadlineCancelled = (timeoutCts is { IsCancellationRequested: true }
                    || timeoutBoundaryElapsed) && !ct.IsCancellationRequested;
                if (deadlineCancelled)
                {
                    // A handler may swallow timeout cancellation and return a
                    // normal-looking success; any return at or past the
                    // deadline is reported as a timeout.
                    return ExecutedResult(registeredTool, TimedOut(name, toolExecutionTimeout));
                }

                // A handler returning a null result is reported as a non-retry-safe failure
                // instead of passing null on.
                if (result is null)
                {
                    return ExecutedResult(registeredTool, new ChatToolResult(
                        ChatToolResultStatus.Failed,
                        "invalid_tool_result",
                        $"Tool '{name}' failed because its handler returned no result.",
                        RetrySafe: false));
                }

                return ExecutedResult(registeredTool, result);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return ExecutedResult(registeredTool, new ChatToolResult(
                    ChatToolResultStatus.Cancelled,
                    "tool_cancelled",
                    $"Tool '{name}' was cancelled before it completed.",
                    RetrySafe: false));
            }
            catch (OperationCanceledException exception)
                when (timeoutCts is not null && timeoutCts.IsCancellationRequested)
            {
                return ExecutedResult(
                    registeredTool,
                    TimedOut(name, toolExecutionTimeout, exception.Message));
            }
            catch (OperationCanceledException exception)
            {
                return ExecutedResult(registeredTool, new ChatToolResult(
                    ChatToolResultStatus.Cancelled,
                    "tool_cancelled",
                    $"Tool '{name}' was cancelled before it completed.",
                    exception.Message,
                    RetrySafe: false));
            }
            catch (TimeoutException exception)
            {
                return ExecutedResult(
                    registeredTool,
                    TimedOut(name, null, exception.Message));
            }
            catch (Exception exception)
            {
                return ExecutedResult(registeredTool, new ChatToolResult(
                    ChatToolResultStatus.Failed,
                    "tool_execution_failed",
                    $"Tool '{name}' failed while running. Do not assume that it completed.",
                    exception.Message,
                    RetrySafe: false));
            }
        }
        finally
        {
            timeoutCts?.Dispose();
        }
    }

    internal static ChatToolResult CreateWriteToolDeniedResult(string name)
        => new(
            ChatToolResultStatus.Denied,
            "write_tool_denied",
            $"Tool '{name}' was not run because code editing is disabled for the connection used by this request. "
            + "No code changes were made. Tell the user clearly that the requested change was not applied, "
            + "and do not request write tools again unless code editing is enabled.");

    /// <summary>
    /// Every executed outcome, including timeouts and exceptions, passes through here; denials,
    /// not-found and argument errors never do, since no handler ran.
    /// </summary>
    private static ChatToolResult ExecutedResult(RegisteredTool tool, ChatToolResult result)
    {
        if (tool.Category != ToolCategory.Write)
        {
            // Read tools have no side effects, so any non-success result is
            // safe to retry.
            return result with { RetrySafe = result.RetrySafe || !result.IsSuccess };
        }

        // Write-tool returns are classified at the invocation boundary because a
        // handler can do useful work and still return failed/cancelled. Success
        // may have mutated project state.
        if (result.IsSuccess)
            return result with { MayHaveMutatedProjectState = true, RetrySafe = false };

        // An explicit retry-safe result that claims no mutation is kept as is.
        if (result.RetrySafe && !result.MayHaveMutatedProjectState)
            return result;

        // Any other non-success may have reached an in-handler side effect
        // before finishing.
        return result with { MayHaveMutatedProjectState = true, RetrySafe = false };
    }

    private static ChatToolResult TimedOut(string name, TimeSpan? timeout, string? detail = null)
    {
        var limit = timeout is not null ? $" within {FormatDuration(timeout.Value)}" : " before its own deadline";
        return new ChatToolResult(
            ChatToolResultStatus.TimedOut,
            "tool_timed_out",
            $"Tool '{name}' did not complete{limit}.",
            detail,
            RetrySafe: false);
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Durations of two minutes or more are shown in minutes; for example 90 seconds is "90
        // seconds" and 150 seconds is "2.5 minutes".
        return duration.TotalMinutes >= 2
            ? $"{duration.TotalMinutes:0.##} minutes"
            : $"{duration.TotalSeconds:0.##} seconds";
    }

    private static ChatToolResult InvalidArguments(
        ChatToolDefinition definition,
        string code,
        string reason)
    {
        var expected = definition.Parameters.Count == 0
            ? "This tool does not accept arguments."
            : $"Expected arguments: {string.Join(", ", definition.Parameters.Select(parameter =>
                $"{parameter.Name} ({parameter.Type}, {(parameter.Required ? "required" : "optional")})"))}.";
        // The example contains only required parameters, for example {"path":"...","count":0} for
        // a required string and integer.
        var example = JsonSerializer.Serialize(definition.Parameters
            .Where(parameter => parameter.Required)
            .ToDictionary(parameter => parameter.Name, parameter => ExampleValue(parameter.Type)));

        return new ChatToolResult(
            ChatToolResultStatus.InvalidArguments,
            code,
            $"{reason}\n{expected}\nExample arguments: {example}\n"
            + "Correct the arguments and try the tool again.");
    }

    private static bool TryConvertValue(string type, JsonElement value, out object? converted)
    {
        converted = null;
        switch (type)
        {
            case "string":
                if (value.ValueKind != JsonValueKind.String) return false;
                converted = value.GetString();
                return true;
            case "boolean":
                if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
                converted = value.GetBoolean();
                return true;
            case "integer":
                // Integers must fit in a long; for example 1.5 or 1e30 fails here with a type
                // mismatch.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var integer)) return false;
                converted = integer;
                return true;
            case "number":
                if (value.ValueKind != JsonValueKind.Number) return false;
                // Numbers become a long when integral, else a decimal, and fall back to double
                // only when decimal cannot hold the value; for example 3 becomes 3L and 0.1
                // becomes 0.1m.
                if (value.TryGetInt64(out var integerNumber)) converted = integerNumber;
                else if (value.TryGetDecimal(out var decimalNumber)) converted = decimalNumber;
                else converted = value.GetDouble();
                return true;
            default:
                return false;
        }
    }

    private static object ExampleValue(string type) => type switch
    {
        "string" => "...",
        "boolean" => true,
        "integer" => 0L,
        "number" => 0,
        _ => "..."
    };

    private static string Describe(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => "an object",
        JsonValueKind.Array => "an array",
        JsonValueKind.String => "a string",
        JsonValueKind.Number => "a number",
        JsonValueKind.True or JsonValueKind.False => "a boolean",
        JsonValueKind.Null => "null",
        _ => "an unsupported value"
    };

    /// <summary>
    /// Chooses "an" for "integer" and "a" for "string", "boolean" and "number" in the mismatch
    /// message.
    /// </summary>
    private static string Article(string type) => type.Length > 0 && "aeiou".Contains(char.ToLowerInvariant(type[0]))
        ? "an"
        : "a";

    private static void ValidateParameters(IReadOnlyList<ChatToolParameter> parameters)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var parameter in parameters)
        {
            if (string.IsNullOrWhiteSpace(parameter.Name))
                throw new ArgumentException("Tool parameter names cannot be empty.", nameof(parameters));
            if (!names.Add(parameter.Name))
                throw new ArgumentException($"Tool parameter '{parameter.Name}' is registered more than once.", nameof(parameters));
            // Parameter types are checked when the tool is registered, so a bad type fails at
            // startup rather than on every call.
            if (parameter.Type is not ("string" or "boolean" or "integer" or "number"))
                throw new ArgumentException(
                    $"Tool parameter '{parameter.Name}' uses unsupported type '{parameter.Type}'.",
                    nameof(parameters));
        }
    }

    private record RegisteredTool(
        ChatToolDefinition Definition,
        ToolCategory Category,
        ToolCachePolicy CachePolicy,
        Func<Dictionary<string, object?>, CancellationToken, Task<ChatToolResult>> Handler);

    private (Dictionary<string, object?>? Arguments, ChatToolResult? Result) ParseAndValidateArguments(
        RegisteredTool registeredTool,
        string name,
        string argumentsJson)
    {
        JsonDocument document;
        try
        {
            // Empty or whitespace arguments are treated as "{}", so tools with no required
            // parameters still run.
            document = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
        }
        catch (JsonException)
        {
            return (null, InvalidArguments(
                registeredTool.Definition,
                "malformed_arguments",
                $"Tool '{name}' was not run because its arguments were not valid JSON."));
        }

        // The document is disposed on return; converted values are strings and numbers copied out,
        // so none keep a reference to it.
        using var argumentsDocument = document;
        if (argumentsDocument.RootElement.ValueKind != JsonValueKind.Object)
        {
            return (null, InvalidArguments(
                registeredTool.Definition,
                "arguments_must_be_object",
                $"Tool '{name}' was not run because its arguments must be one JSON object."));
        }

        // Only declared parameters are copied; extra properties in the JSON are ignored, and names
        // match case-sensitively.
        var arguments = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var parameter in registeredTool.Definition.Parameters)
        {
            // An explicit null on an optional parameter is treated as absent; on a required one it
            // falls through to conversion and fails as a type mismatch with "null".
            if (!argumentsDocument.RootElement.TryGetProperty(parameter.Name, out var value) ||
                value.ValueKind == JsonValueKind.Null && !parameter.Required)
            {
                if (!parameter.Required) continue;
                return (null, InvalidArguments(
                    registeredTool.Definition,
                    "missing_required_argument",
                    $"Tool '{name}' was not run because the required "
                    + $"'{parameter.Name}' argument is missing."));
            }

            if (!TryConvertValue(parameter.Type, value, out var converted))
            {
                return (null, InvalidArguments(
                    registeredTool.Definition,
                    "argument_type_mismatch",
                    $"Tool '{name}' was not run because '{parameter.Name}' must be {Article(parameter.Type)} "
                    + $"{parameter.Type} value, not {Describe(value)}."));
            }
            arguments[parameter.Name] = converted;
        }

        return (arguments, null);
    }
}

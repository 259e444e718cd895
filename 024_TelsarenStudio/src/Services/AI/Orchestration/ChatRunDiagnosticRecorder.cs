/*
 * Records the provider rounds of one chat run and renders one or more recorded runs as a
 * plain-text diagnostic report. The constructor captures run-level metadata from the request. The
 * orchestrator then calls BeginRound for each provider request, fills the returned DiagnosticRound
 * through its Record and SetDisposition methods, and finishes with Complete and, on failure,
 * RecordException. BuildConversationReport walks the runs in order, and AppendRun, AppendRound and
 * the tool helpers write each section into one shared StringBuilder. Messages, tools, calls and
 * results are converted into the nested Diagnostic records as they are captured.
 */
using System.Text;

namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Captures a diagnostic conversation: every provider request,
/// projected message, emitted tool call, tool result, disposition, and an
/// actionable summary of retained context. The datatype itself does not store
/// API keys; project/source text and tool results may still be sensitive and
/// are labelled as such in the exported report.
/// </summary>
internal sealed class ChatRunDiagnosticRecorder
{
    private readonly string _providerName;
    private readonly string _modelName;
    private readonly string _userMessage;
    private readonly int _validationSnapshotMemberCount;
    private readonly int _priorConversationMessageCount;
    private readonly bool _preRunCompactionOccurred;
    private readonly int _summarizedPriorTurnCount;
    private readonly bool _summaryWasUserEdited;
    /// <summary>
    /// Taken when the recorder is constructed, so it marks when the run began, not when the first
    /// round was sent.
    /// </summary>
    private readonly DateTimeOffset _startedAtUtc = DateTimeOffset.UtcNow;
    /// <summary>
    /// Rounds in the order BeginRound created them; each round's Number is its position here plus
    /// one.
    /// </summary>
    private readonly List<DiagnosticRound> _rounds = [];
    /// <summary>
    /// Stays null until Complete runs; the report then substitutes the export time.
    /// </summary>
    private DateTimeOffset? _finishedAtUtc;
    private ChatRunOutcome? _outcome;
    /// <summary>
    /// Set only by RecordException; AppendRun checks it to decide whether to print the exception
    /// lines at all.
    /// </summary>
    private string? _exceptionType;
    private string? _exceptionMessage;

    public ChatRunDiagnosticRecorder(ChatRunRequest request, int priorConversationMessageCount)
    {
        // A missing or whitespace-only provider name falls back to the provider's runtime type
        // name, so the report never shows a blank provider.
        _providerName = EmptyFallback(request.DiagnosticMetadata?.ProviderName, request.Provider.GetType().Name);
        _modelName = EmptyFallback(request.DiagnosticMetadata?.ModelName, "<not supplied>");
        _userMessage = request.UserMessage;
        // Zero when the request carries no validation context.
        _validationSnapshotMemberCount = request.ResponseValidationContext?.ProjectMembers.Count ?? 0;
        _priorConversationMessageCount = priorConversationMessageCount;
        _preRunCompactionOccurred = request.DiagnosticMetadata?.PreRunCompactionOccurred ?? false;
        _summarizedPriorTurnCount = request.DiagnosticMetadata?.SummarizedPriorTurnCount ?? 0;
        _summaryWasUserEdited = request.DiagnosticMetadata?.SummaryWasUserEdited ?? false;
    }

    /// <summary>
    /// Adds a new round and returns it; the caller fills in the response through the returned
    /// object, and those later updates appear in the report because the same instance is kept in
    /// _rounds.
    /// </summary>
    public DiagnosticRound BeginRound(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition> tools,
        ChatContextReport contextReport,
        bool isRepairRound,
        string kind = "task")
    {
        // The number is the current count plus one, so the first round is 1. Each message's origin
        // label comes from its index and the context report via GetMessageOrigin.
        var round = new DiagnosticRound(
            _rounds.Count + 1,
            isRepairRound,
            kind,
            messages.Select((message, index) => DiagnosticMessage.From(message, GetMessageOrigin(index, contextReport))).ToArray(),
            tools.Select(DiagnosticTool.From).ToArray(),
            contextReport);
        _rounds.Add(round);
        return round;
    }

    /// <summary>
    /// Calling this again overwrites both the outcome and the finish time.
    /// </summary>
    public void Complete(ChatRunOutcome outcome)
    {
        _outcome = outcome;
        _finishedAtUtc = DateTimeOffset.UtcNow;
    }

    public void RecordException(Exception exception)
    {
        // FullName can be null for some types, in which case the short type name is used.
        _exceptionType = exception.GetType().FullName ?? exception.GetType().Name;
        _exceptionMessage = exception.Message;
    }

    public static ChatConversationDiagnosticReport BuildConversationReport(IReadOnlyList<ChatRunDiagnosticRecorder> runs)
    {
        // An empty list is rejected because the header reads runs[0] and runs[^1] for its start
        // and finish times.
        if (runs.Count == 0) throw new ArgumentException("At least one diagnostic run is required.", nameof(runs));

        var sb = new StringBuilder();
        sb.AppendLine("Telsaren Studio AI Conversation Diagnostics");
        sb.AppendLine("=======================================");
        AppendValue(sb, "Diagnostics schema", "8");
        AppendValue(sb, "Studio version", StudioBuildInfo.VersionLabel);
        AppendValue(sb, "Conversation runs", runs.Count.ToString());
        AppendValue(sb, "Started UTC", runs[0]._startedAtUtc.ToString("O"));
        // If the last run never called Complete, the current time is shown as its finish time.
        AppendValue(sb, "Finished UTC", (runs[^1]._finishedAtUtc ?? DateTimeOffset.UtcNow).ToString("O"));
        AppendValue(sb, "Exported UTC", DateTimeOffset.UtcNow.ToString("O"));
        sb.AppendLine();
        sb.AppendLine("Privacy note: API keys and provider credentials are not captured. This report can contain prompts, project source, model reasoning, and tool results; review it before sharing.");

        for (var index = 0; index < runs.Count; index++)
            AppendRun(sb, runs[index], index + 1);

        // The file name uses the first run's start time as year, month, day, then 24-hour time, so
        // exports of the same conversation share one name.
        var timestamp = runs[0]._startedAtUtc.ToString("yyyyMMdd-HHmmss");
        return new ChatConversationDiagnosticReport(
            sb.ToString(),
            $"Telsaren-Studio-AI-Conversation-Diagnostics-{timestamp}.txt");
    }

    /// <summary>
    /// Writes one run's header, its metadata, every recorded round, and then the outcome block.
    /// </summary>
    private static void AppendRun(StringBuilder sb, ChatRunDiagnosticRecorder run, int runNumber)
    {
        sb.AppendLine();
        sb.AppendLine($"Conversation run {runNumber}");
        // The underline is as long as the heading; for run 12, "Conversation run 12" has 19
        // characters, so 19 '=' signs are written.
        sb.AppendLine(new string('=', $"Conversation run {runNumber}".Length));
        AppendValue(sb, "Started UTC", run._startedAtUtc.ToString("O"));
        AppendValue(sb, "Finished UTC", (run._finishedAtUtc ?? DateTimeOffset.UtcNow).ToString("O"));
        AppendValue(sb, "Provider", run._providerName);
        AppendValue(sb, "Model", run._modelName);
        AppendValue(sb, "Prior conversation messages", run._priorConversationMessageCount.ToString());
        AppendValue(sb, "Validation snapshot members", run._validationSnapshotMemberCount.ToString());
        AppendValue(sb, "Pre-run conversation compaction", run._preRunCompactionOccurred ? "yes" : "no");
        AppendValue(sb, "Compaction source turns", run._summarizedPriorTurnCount.ToString());
        AppendValue(sb, "Compaction summary was user edited", run._summaryWasUserEdited ? "yes" : "no");
        AppendText(sb, "User request", run._userMessage);

        foreach (var round in run._rounds)
            AppendRound(sb, round);

        sb.AppendLine();
        sb.AppendLine($"Run {runNumber} outcome");
        sb.AppendLine(new string('-', $"Run {runNumber} outcome".Length));
        AppendValue(sb, "Reason", run._outcome?.Reason.ToString() ?? "<none>");
        AppendValue(sb, "Code", run._outcome?.Code ?? "<none>");
        AppendText(sb, "Message", run._outcome?.Message);
        if (run._exceptionType is not null)
        {
            AppendValue(sb, "Exception type", run._exceptionType);
            AppendText(sb, "Exception message", run._exceptionMessage);
        }
    }

    /// <summary>
    /// Writes one round in a fixed order: its status, the context decision, the tools offered, the
    /// outgoing messages, the raw response, an optional budget line, the validation result and any
    /// referenced project members.
    /// </summary>
    private static void AppendRound(StringBuilder sb, DiagnosticRound round)
    {
        sb.AppendLine();
        sb.AppendLine($"Provider round {round.Number}");
        sb.AppendLine(new string('-', $"Provider round {round.Number}".Length));
        AppendValue(sb, "Round kind", round.Kind);
        AppendValue(sb, "Repair round", round.IsRepairRound ? "yes" : "no");
        AppendValue(sb, "Disposition", round.Disposition);
        AppendValue(sb, "Finish reason", round.FinishReason ?? "<none>");
        AppendValue(sb, "Provider code", round.ProviderCode ?? "<none>");
        AppendText(sb, "Provider diagnostic", round.ProviderDiagnostic);
        AppendText(sb, "Protocol diagnostic", round.ProtocolDiagnostic);

        sb.AppendLine();
        sb.AppendLine("Context decision:");
        // "N0" formats with the current culture's digit grouping and no decimals; a null limit
        // prints "unknown".
        AppendValue(sb, "Context limit", round.ContextReport.MaximumContextTokens?.ToString("N0") ?? "unknown");
        AppendValue(sb, "Context limit source", round.ContextReport.LimitSource.ToString());
        AppendValue(sb, "Estimated input tokens", round.ContextReport.EstimatedInputTokens.ToString("N0"));
        AppendValue(sb, "Reserved output tokens", round.ContextReport.ReservedOutputTokens.ToString("N0"));
        AppendValue(sb, "Estimated total tokens", round.ContextReport.EstimatedTotalTokens.ToString("N0"));
        AppendValue(sb, "Token count source", round.ContextReport.TokenCountSource.ToString());
        AppendValue(sb, "Provider token-counter fallback", round.ContextReport.TokenCounterFallbackType ?? "<none>");
        AppendValue(sb, "Included prior turns", round.ContextReport.IncludedPriorTurnCount.ToString());
        AppendValue(sb, "Omitted prior turns", round.ContextReport.OmittedPriorTurnCount.ToString());
        AppendValue(sb, "Included prior messages", round.ContextReport.IncludedPriorMessageCount.ToString());
        AppendValue(sb, "Omitted prior messages", round.ContextReport.OmittedPriorMessageCount.ToString());
        AppendValue(sb, "Projected prior messages", round.ContextReport.ProjectedPriorMessageCount.ToString());
        AppendValue(sb, "Summarized prior turns", round.ContextReport.SummarizedPriorTurnCount.ToString());
        AppendValue(sb, "Conversation memory included", round.ContextReport.ConversationMemoryIncluded ? "yes" : "no");
        AppendValue(sb, "Current-run messages", round.ContextReport.CurrentRunMessageCount.ToString());
        AppendValue(sb, "Compacted current-run messages", round.ContextReport.CompactedCurrentRunMessageCount.ToString());
        AppendValue(sb, "Repair messages", round.ContextReport.RepairMessageCount.ToString());
        AppendValue(sb, "Required context fits", round.ContextReport.Fits ? "yes" : "no");

        sb.AppendLine();
        sb.AppendLine("Tools offered:");
        if (round.Tools.Count == 0)
        {
            sb.AppendLine("- <none>");
        }
        else
        {
            foreach (var tool in round.Tools)
            {
                sb.AppendLine($"- {tool.Name}: {tool.Description}");
                foreach (var parameter in tool.Parameters)
                    sb.AppendLine($"  - {parameter.Name} ({parameter.Type}, {(parameter.Required ? "required" : "optional")}): {parameter.Description}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("Outgoing messages:");
        for (var messageNumber = 0; messageNumber < round.Messages.Count; messageNumber++)
        {
            var message = round.Messages[messageNumber];
            sb.AppendLine();
            // The index shown is zero-based, the same index GetMessageOrigin used to pick the
            // origin label.
            sb.AppendLine($"[{messageNumber}] {message.Role} — {message.Origin}");
            AppendText(sb, "Text", message.Text);
            AppendText(sb, "Thinking", message.ThinkingText);
            AppendToolCalls(sb, message.ToolCalls);
            AppendToolResults(sb, message.ToolResults);
        }

        sb.AppendLine();
        sb.AppendLine("Raw provider response:");
        AppendText(sb, "Answer text", round.ResponseText);
        AppendText(sb, "Thinking text", round.ThinkingText);
        AppendToolCalls(sb, round.ToolCalls);
        AppendToolResults(sb, round.ToolResults);

        // The budget line is written only when RecordToolResultBudget was called for this round.
        if (round.ToolResultBudget is { } toolResultBudget)
        {
            sb.AppendLine(
                $"Tool-result batch budget: context={toolResultBudget.ContextLimit}; " +
                $"counter={toolResultBudget.CountSource}; " +
                $"baseline={toolResultBudget.BaselineInputTokens}; payload allowance={toolResultBudget.PayloadInputAllowance}; fraction={toolResultBudget.Fraction}; " +
                $"characters={toolResultBudget.DeliveredCharacters}/{toolResultBudget.OriginalCharacters}; final input={toolResultBudget.FinalInputTokens}; " +
                $"fits={toolResultBudget.Fits}; cancellation local fallback={toolResultBudget.CancellationFallback}");
        }

        sb.AppendLine();
        sb.AppendLine("Response validation:");
        // There are three states. A null result means validation never ran. IsValid prints Passed.
        // Otherwise each blocking issue is listed, then each attribution issue.
        if (round.Validation == null)
        {
            sb.AppendLine("- <not run>");
        }
        else if (round.Validation.IsValid)
        {
            sb.AppendLine("- Passed");
        }
        else
        {
            foreach (var issue in round.Validation.BlockingIssues)
                sb.AppendLine($"- Blocking: {issue}");
            foreach (var issue in round.Validation.AttributionIssues)
                sb.AppendLine($"- Attribution: {issue}");
        }

        // When Validation is null, the lifted comparison null > 0 is false, so this section is
        // skipped without a separate null check.
        if (round.Validation?.ReferencedProjectMembers.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Referenced project members:");
            foreach (var source in round.Validation.ReferencedProjectMembers)
            {
                sb.AppendLine();
                var memberName = Models.TelsarenSolution.FormatEventHandlerName(source.MemberName);
                sb.AppendLine($"Source: {source.FileName}.{memberName}");
                // The captured member code is written verbatim between markers.
                AppendText(sb, "Captured member source", source.Code);
            }
        }
    }

    private static void AppendToolCalls(StringBuilder sb, IReadOnlyList<DiagnosticToolCall> toolCalls)
    {
        sb.AppendLine("Tool calls:");
        if (toolCalls.Count == 0)
        {
            sb.AppendLine("- <none>");
            return;
        }

        foreach (var call in toolCalls)
        {
            sb.AppendLine($"- ID: {call.Id}");
            sb.AppendLine($"  Name: {call.Name}");
            // Arguments are indented under the call so that multi-line JSON stays visually nested.
            AppendIndentedText(sb, "  Arguments", call.ArgumentsJson);
        }
    }

    /// <summary>
    /// The same layout as AppendToolCalls, with status, code and the three yes/no flags written
    /// before the indented result text.
    /// </summary>
    private static void AppendToolResults(StringBuilder sb, IReadOnlyList<DiagnosticToolResult> toolResults)
    {
        sb.AppendLine("Tool results:");
        if (toolResults.Count == 0)
        {
            sb.AppendLine("- <none>");
            return;
        }

        foreach (var result in toolResults)
        {
            sb.AppendLine($"- Call ID: {result.CallId}");
            sb.AppendLine($"  Name: {result.Name}");
            sb.AppendLine($"  Status: {result.Status}");
            sb.AppendLine($"  Code: {result.Code}");
            sb.AppendLine($"  Model result truncated: {(result.IsTruncated ? "yes" : "no")}");
            sb.AppendLine($"  Project state may have changed: {(result.MayHaveMutatedProjectState ? "yes" : "no")}");
            sb.AppendLine($"  Retry safe: {(result.RetrySafe ? "yes" : "no")}");
            AppendIndentedText(sb, "  Result", result.Result);
        }
    }

    private static void AppendValue(StringBuilder sb, string label, string value)
    {
        sb.AppendLine($"{label}: {value}");
    }

    private static void AppendText(StringBuilder sb, string label, string? text)
    {
        sb.AppendLine($"{label} ({text?.Length ?? 0} characters):");
        sb.AppendLine($"----- BEGIN {label.ToUpperInvariant()} -----");
        sb.AppendLine(string.IsNullOrEmpty(text) ? "<none>" : text);
        sb.AppendLine($"----- END {label.ToUpperInvariant()} -----");
    }

    /// <summary>
    /// The reported length comes from the original text, before line-ending normalization.
    /// </summary>
    private static void AppendIndentedText(StringBuilder sb, string label, string? text)
    {
        sb.AppendLine($"{label} ({text?.Length ?? 0} characters):");
        // CRLF is replaced before lone CR; in the other order each CRLF would become two line
        // breaks. For example, "a\r\nb\rc" becomes the three lines a, b and c, each prefixed with
        // four spaces.
        var normalized = (string.IsNullOrEmpty(text) ? "<none>" : text)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        foreach (var line in normalized.Split('\n'))
            sb.AppendLine($"    {line}");
    }

    /// <summary>
    /// Whitespace-only values count as missing, not only null or empty ones.
    /// </summary>
    private static string EmptyFallback(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Labels a message by its position, assuming this layout: the system message, then the two
    /// conversation-memory messages when memory is included, then the included prior messages, then
    /// the current request, then the current-run messages. Anything after those is labelled repair
    /// context. For example, with memory included, 4 prior messages and CurrentRunMessageCount 3,
    /// index 7 is the current request, indexes 8 and 9 are current run, and index 10 onward is
    /// ephemeral repair context.
    /// </summary>
    private static string GetMessageOrigin(int messageIndex, ChatContextReport contextReport)
    {
        if (messageIndex == 0) return "system";
        var remainingIndex = messageIndex - 1;
        if (contextReport.ConversationMemoryIncluded)
        {
            if (remainingIndex == 0) return "compact summary";
            if (remainingIndex == 1) return "compact summary acknowledgement";
            // Shifting past the two memory messages lets the prior-message checks below treat the
            // memory and no-memory layouts the same way.
            remainingIndex -= 2;
        }

        if (remainingIndex < contextReport.IncludedPriorMessageCount)
            return "prior conversation";

        var currentRequestIndex = contextReport.IncludedPriorMessageCount;
        if (remainingIndex == currentRequestIndex)
            return "current request";

        // The bound starts at the request's own index, so CurrentRunMessageCount covers the
        // request slot plus the messages after it.
        if (remainingIndex < currentRequestIndex + contextReport.CurrentRunMessageCount)
            return "current run";

        return "ephemeral repair context";
    }

    /// <summary>
    /// A round's constructor fixes what was sent. The response side starts empty and is filled by
    /// the Record methods, so a round that failed mid-way still reports what was sent.
    /// </summary>
    internal sealed class DiagnosticRound
    {
        public DiagnosticRound(
            int number,
            bool isRepairRound,
            string kind,
            IReadOnlyList<DiagnosticMessage> messages,
            IReadOnlyList<DiagnosticTool> tools,
            ChatContextReport contextReport)
        {
            Number = number;
            IsRepairRound = isRepairRound;
            Kind = kind;
            Messages = messages;
            Tools = tools;
            ContextReport = contextReport;
        }

        public int Number { get; }
        public bool IsRepairRound { get; }
        public string Kind { get; }
        public IReadOnlyList<DiagnosticMessage> Messages { get; }
        public IReadOnlyList<DiagnosticTool> Tools { get; }
        public ChatContextReport ContextReport { get; }
        public string? ResponseText { get; private set; }
        public string? ThinkingText { get; private set; }
        public IReadOnlyList<DiagnosticToolCall> ToolCalls { get; private set; } = Array.Empty<DiagnosticToolCall>();
        public IReadOnlyList<DiagnosticToolResult> ToolResults { get; private set; } = Array.Empty<DiagnosticToolResult>();
        /// <summary>
        /// Defaults to "pending", so a round that is never given a disposition shows that value in
        /// the report.
        /// </summary>
        public string Disposition { get; private set; } = "pending";
        public string? FinishReason { get; private set; }
        public string? ProviderCode { get; private set; }
        public string? ProviderDiagnostic { get; private set; }
        public string? ProtocolDiagnostic { get; private set; }
        public ChatResponseValidationResult? Validation { get; private set; }
        public ToolResultBudgetReport? ToolResultBudget { get; private set; }

        /// <summary>
        /// Replaces every response field from an earlier call except ToolResults, which
        /// RecordToolResults sets separately.
        /// </summary>
        public void RecordProviderResponse(
            string? responseText,
            string? thinkingText,
            IReadOnlyList<ToolCallRecord> toolCalls,
            ChatProviderTerminalEvent? terminal,
            string? protocolDiagnostic)
        {
            ResponseText = responseText;
            ThinkingText = thinkingText;
            ToolCalls = toolCalls.Select(DiagnosticToolCall.From).ToArray();
            FinishReason = terminal?.Reason.ToCode();
            ProviderCode = terminal?.ProviderCode;
            ProviderDiagnostic = terminal?.Diagnostic;
            ProtocolDiagnostic = protocolDiagnostic;
        }

        public void RecordToolResultBudget(ToolResultBudgetReport report)
        {
            ToolResultBudget = report;
        }

        public void RecordToolResults(IReadOnlyList<ToolResultRecord> toolResults)
        {
            // Replaces, not appends to, any results recorded earlier for this round.
            ToolResults = toolResults.Select(DiagnosticToolResult.From).ToArray();
        }

        public void RecordValidation(ChatResponseValidationResult validation)
        {
            Validation = validation;
        }

        public void SetDisposition(string disposition)
        {
            Disposition = disposition;
        }
    }

    /// <summary>
    /// Holds a message as it was sent, with the origin label computed at capture time.
    /// </summary>
    internal sealed record DiagnosticMessage(
        string Role,
        string Origin,
        string? Text,
        string? ThinkingText,
        IReadOnlyList<DiagnosticToolCall> ToolCalls,
        IReadOnlyList<DiagnosticToolResult> ToolResults)
    {
        public static DiagnosticMessage From(ConversationMessage message, string origin) =>
            new(
                message.Role.ToString(),
                origin,
                message.Text,
                message.ThinkingText,
                message.ToolCalls?.Select(DiagnosticToolCall.From).ToArray() ?? Array.Empty<DiagnosticToolCall>(),
                message.ToolResults?.Select(DiagnosticToolResult.From).ToArray() ?? Array.Empty<DiagnosticToolResult>());
    }

    internal sealed record DiagnosticTool(
        string Name,
        string Description,
        IReadOnlyList<DiagnosticToolParameter> Parameters)
    {
        /// <summary>
        /// Parameters are converted into their own records, so the report can list each one under
        /// its tool.
        /// </summary>
        public static DiagnosticTool From(ChatToolDefinition tool) =>
            new(tool.Name, tool.Description, tool.Parameters.Select(DiagnosticToolParameter.From).ToArray());
    }

    internal sealed record DiagnosticToolParameter(string Name, string Type, string Description, bool Required)
    {
        public static DiagnosticToolParameter From(ChatToolParameter parameter) =>
            new(parameter.Name, parameter.Type, parameter.Description, parameter.Required);
    }

    internal sealed record DiagnosticToolCall(string Id, string Name, string ArgumentsJson)
    {
        public static DiagnosticToolCall From(ToolCallRecord call) => new(call.Id, call.Name, call.ArgumentsJson);
    }

    internal sealed record DiagnosticToolResult(
        string CallId,
        string Name,
        string Result,
        string Status,
        string Code,
        bool IsTruncated,
        bool MayHaveMutatedProjectState,
        bool RetrySafe)
    {
        /// <summary>
        /// Status is stored as its ToCode string, the same form the report prints.
        /// </summary>
        public static DiagnosticToolResult From(ToolResultRecord result) =>
            new(
                result.CallId,
                result.Name,
                result.Result,
                result.Status.ToCode(),
                result.Code,
                result.IsTruncated,
                result.MayHaveMutatedProjectState,
                result.RetrySafe);
    }
}

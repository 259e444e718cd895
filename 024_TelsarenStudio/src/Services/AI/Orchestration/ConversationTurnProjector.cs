/*
 * Reduces canonical conversation history to completed user turns, each becoming one user message
 * plus one assistant answer. Callers first get boundaries from BuildCompletedTurnBoundaries, or a
 * leading run of them from TryGetBoundaryPrefix. They then project those boundaries with
 * ProjectTurns and either hash the result with ComputeProjectedSourceSha256 or render it as a
 * tagged transcript with BuildCompactionSourceText. A turn starts at a User message and runs to
 * the next User message or to the prefix end. It counts only if it holds a final visible assistant
 * answer. Tool results flagged as possibly mutating survive as a text ledger appended to that
 * answer.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Converts canonical provider-replay history into a safe projected source.
/// Boundaries are inferred exclusively from real user input.
/// </summary>
internal static class ConversationTurnProjector
{
    /// <summary>
    /// Half-open index range [StartIndex, StartIndex + MessageCount) into canonical history.
    /// </summary>
    internal readonly record struct TurnBoundary(int StartIndex, int MessageCount)
    {
        /// <summary>
        /// Checked addition throws OverflowException instead of wrapping to a negative end index.
        /// </summary>
        public int EndIndexExclusive => checked(StartIndex + MessageCount);
    }

    /// <summary>
    /// Both limits count the trailing ellipsis that Truncate adds.
    /// </summary>
    private const int MutationIdentityValueCharacterLimit = 256;
    private const int MutationResultCharacterLimit = 1_000;

    /// <summary>
    /// Fixed options so an identical projection always serializes to identical JSON, for example
    /// [{"role":"User","text":"hi"}], and so to the same hash.
    /// </summary>
    private static readonly JsonSerializerOptions HashJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// This array's order, not the order of keys in the tool arguments, sets the order of key=value
    /// pairs in a ledger line.
    /// </summary>
    private static readonly string[] MutationIdentityFields =
    [
        "fileName",
        "memberName",
        "newName",
        "parentModule",
        "location",
        "placementReference"
    ];

    /// <summary>
    /// Example roles [User, Assistant with tool call, Tool, Assistant text, User, Assistant with
    /// tool call] with prefix 6 give only (0,4); the second turn has no final answer and is
    /// dropped. Messages before the first User message fall in no boundary.
    /// </summary>
    internal static IReadOnlyList<TurnBoundary> BuildCompletedTurnBoundaries(
        IReadOnlyList<ConversationMessage> history,
        int prefixMessageCount)
    {
        ArgumentNullException.ThrowIfNull(history);
        if (prefixMessageCount < 0 || prefixMessageCount > history.Count)
        {
            throw new ArgumentOutOfRangeException(
                nameof(prefixMessageCount),
                "The completed-turn prefix is outside canonical history.");
        }

        if (prefixMessageCount == 0)
        {
            return [];
        }

        List<TurnBoundary> boundaries = [];
        // -1 means no User message has been seen yet, so no turn is open.
        int startIndex = -1;
        for (var index = 0; index < prefixMessageCount; index++)
        {
            if (history[index].Role != ConversationRole.User)
            {
                continue;
            }

            if (startIndex >= 0)
            {
                TryAddCompletedBoundary(history, startIndex, index, boundaries);
            }

            startIndex = index;
        }

        // Closes the last open turn at the prefix end, so trailing messages up to the prefix
        // belong to it.
        if (startIndex >= 0)
        {
            TryAddCompletedBoundary(history, startIndex, prefixMessageCount, boundaries);
        }

        return boundaries;
    }

    /// <summary>
    /// Succeeds only when some completed boundary ends exactly at endIndexExclusive, returning
    /// every boundary up to it. With boundaries (0,4),(4,3), end 7 yields both, while end 5 yields
    /// false. Boundaries are built over priorMessageCount, which must not exceed history.Count.
    /// </summary>
    internal static bool TryGetBoundaryPrefix(
        IReadOnlyList<ConversationMessage> history,
        int priorMessageCount,
        int endIndexExclusive,
        out IReadOnlyList<TurnBoundary> boundaryPrefix)
    {
        // Assigned before the early returns so a failed call still leaves an empty list.
        boundaryPrefix = [];
        if (endIndexExclusive <= 0 || endIndexExclusive > priorMessageCount)
        {
            return false;
        }

        IReadOnlyList<TurnBoundary> candidates = BuildCompletedTurnBoundaries(
            history,
            priorMessageCount);
        var prefixLength = -1;
        for (var index = 0; index < candidates.Count; index++)
        {
            if (candidates[index].EndIndexExclusive != endIndexExclusive)
            {
                continue;
            }

            prefixLength = index + 1;
            break;
        }

        if (prefixLength < 0)
        {
            return false;
        }

        boundaryPrefix = candidates.Take(prefixLength).ToArray();
        return true;
    }

    /// <summary>
    /// Projects one completed canonical turn. Streamed partial assistant text is
    /// never treated as a completed turn, and the final visible answer must be
    /// textual. Mutating tool facts are retained as a bounded ledger.
    /// </summary>
    internal static void ProjectTurn(
        TurnBoundary boundary,
        IReadOnlyList<ConversationMessage> canonicalHistory,
        List<ConversationMessage> destination)
    {
        ArgumentNullException.ThrowIfNull(canonicalHistory);
        ArgumentNullException.ThrowIfNull(destination);
        // Rejects empty or negative ranges and ranges running past the history.
        if (boundary.StartIndex < 0 ||
            boundary.MessageCount <= 0 ||
            boundary.EndIndexExclusive > canonicalHistory.Count)
        {
            throw new ArgumentOutOfRangeException(
                nameof(boundary),
                "The completed-turn boundary is outside canonical history.");
        }

        // The first User message in the range is kept, while finalAssistantAnswer is overwritten
        // so the last qualifying answer wins.
        ConversationMessage? userInput = null;
        ConversationMessage? finalAssistantAnswer = null;
        List<MutationLedgerEntry> mutations = [];

        for (var index = boundary.StartIndex; index < boundary.EndIndexExclusive; index++)
        {
            ConversationMessage message = canonicalHistory[index];
            if (userInput is null && message.Role == ConversationRole.User)
            {
                userInput = message;
            }

            if (IsFinalVisibleAssistantAnswer(message))
            {
                finalAssistantAnswer = message;
            }

            // Only Tool-role messages that carry results can add ledger entries.
            if (message.Role != ConversationRole.Tool || message.ToolResults is not { Count: > 0 })
            {
                continue;
            }

            foreach (ToolResultRecord result in message.ToolResults)
            {
                // Results not flagged as possibly mutating are left out of the projection
                // entirely.
                if (!result.MayHaveMutatedProjectState)
                {
                    continue;
                }

                // The lookup searches only this turn, and when no call matches the ArgumentsJson
                // is null, so the ledger line has no identity fields.
                ToolCallRecord? call = FindMatchingToolCall(
                    canonicalHistory,
                    boundary,
                    result.CallId);
                mutations.Add(new MutationLedgerEntry(
                    result.Name,
                    result.Status,
                    result.Code,
                    call?.ArgumentsJson,
                    result.Result));
            }
        }

        // Boundaries from BuildCompletedTurnBoundaries always start at a User message and contain
        // a final answer, so they pass this check.
        if (userInput is null || finalAssistantAnswer is null)
        {
            throw new InvalidOperationException(
                "Only complete user turns can be projected.");
        }

        // Only the text is copied, and any tool data on the original message is not carried over.
        destination.Add(new ConversationMessage
        {
            Role = ConversationRole.User,
            Text = userInput.Text
        });

        var assistantText = finalAssistantAnswer.Text ?? "";
        if (mutations.Count > 0)
        {
            assistantText = AppendMutationLedger(assistantText, mutations);
        }

        destination.Add(new ConversationMessage
        {
            Role = ConversationRole.Assistant,
            Text = assistantText
        });
    }

    /// <summary>
    /// Each boundary adds exactly two messages, User then Assistant, hence the capacity of twice
    /// the boundary count and the alternating output.
    /// </summary>
    internal static IReadOnlyList<ConversationMessage> ProjectTurns(
        IReadOnlyList<ConversationMessage> canonicalHistory,
        IReadOnlyList<TurnBoundary> boundaries)
    {
        ArgumentNullException.ThrowIfNull(canonicalHistory);
        ArgumentNullException.ThrowIfNull(boundaries);

        List<ConversationMessage> projected = new(boundaries.Count * 2);
        foreach (TurnBoundary boundary in boundaries)
        {
            ProjectTurn(boundary, canonicalHistory, projected);
        }

        return projected;
    }

    /// <summary>
    /// Only role names and texts are hashed, with null text hashed as empty. The result is 64
    /// lowercase hex characters.
    /// </summary>
    internal static string ComputeProjectedSourceSha256(
        IReadOnlyList<ConversationMessage> projectedSource)
    {
        ArgumentNullException.ThrowIfNull(projectedSource);

        ProjectedHashMessage[] wireMessages = projectedSource
            .Select(message => new ProjectedHashMessage(
                message.Role.ToString(),
                message.Text ?? ""))
            .ToArray();
        var json = JsonSerializer.Serialize(wireMessages, HashJsonOptions);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(json));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Expects the alternating User and Assistant pairs that ProjectTurns produces. Each User
    /// message opens a numbered turn element, starting at 1, and the following assistant message
    /// closes it.
    /// </summary>
    internal static string BuildCompactionSourceText(
        IReadOnlyList<ConversationMessage> projectedSource)
    {
        ArgumentNullException.ThrowIfNull(projectedSource);

        var sb = new StringBuilder();
        sb.AppendLine("<earlier-conversation-transcript>");

        var turnNumber = 0;
        foreach (ConversationMessage message in projectedSource)
        {
            if (message.Role == ConversationRole.User)
            {
                turnNumber++;
                sb.AppendLine($"<turn number=\"{turnNumber}\">");
                sb.AppendLine("<user>");
                sb.AppendLine(message.Text ?? "");
                sb.AppendLine("</user>");
                continue;
            }

            sb.AppendLine("<assistant>");
            sb.AppendLine(message.Text ?? "");
            sb.AppendLine("</assistant>");
            sb.AppendLine("</turn>");
        }

        sb.AppendLine("</earlier-conversation-transcript>");
        return sb.ToString();
    }

    /// <summary>
    /// Adds the span only if it starts at a User message and some later message inside it is a
    /// final visible answer. The backward search stops at the first hit, and the boundary still
    /// covers the whole span, including messages after the answer.
    /// </summary>
    private static void TryAddCompletedBoundary(
        IReadOnlyList<ConversationMessage> history,
        int startIndex,
        int endIndexExclusive,
        List<TurnBoundary> destination)
    {
        if (startIndex >= endIndexExclusive ||
            history[startIndex].Role != ConversationRole.User)
        {
            return;
        }

        for (var index = endIndexExclusive - 1; index > startIndex; index--)
        {
            if (!IsFinalVisibleAssistantAnswer(history[index]))
            {
                continue;
            }

            destination.Add(new TurnBoundary(startIndex, endIndexExclusive - startIndex));
            return;
        }
    }

    /// <summary>
    /// An assistant message that requests tools never counts as the answer, even when it also has
    /// text.
    /// </summary>
    private static bool IsFinalVisibleAssistantAnswer(ConversationMessage message)
    {
        return message.Role == ConversationRole.Assistant &&
               message.ToolCalls is not { Count: > 0 } &&
               !string.IsNullOrWhiteSpace(message.Text);
    }

    /// <summary>
    /// Matches ids ordinally across assistant tool calls inside the turn, and the first match wins.
    /// </summary>
    private static ToolCallRecord? FindMatchingToolCall(
        IReadOnlyList<ConversationMessage> canonicalHistory,
        TurnBoundary boundary,
        string callId)
    {
        for (var index = boundary.StartIndex; index < boundary.EndIndexExclusive; index++)
        {
            ConversationMessage message = canonicalHistory[index];
            if (message.Role != ConversationRole.Assistant ||
                message.ToolCalls is not { Count: > 0 })
            {
                continue;
            }

            foreach (ToolCallRecord call in message.ToolCalls)
            {
                if (string.Equals(call.Id, callId, StringComparison.Ordinal))
                {
                    return call;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Output is the answer, a blank line, a header line, then one "- Name [Status/Code] identity"
    /// line per entry, with an optional indented, truncated result line beneath it. The closing
    /// marker gets no trailing newline.
    /// </summary>
    private static string AppendMutationLedger(
        string answerText,
        IReadOnlyList<MutationLedgerEntry> mutations)
    {
        var sb = new StringBuilder(answerText);
        // The first AppendLine ends the answer's last line and the second leaves a blank line
        // before the header.
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine("[Studio mutation ledger]");
        foreach (MutationLedgerEntry mutation in mutations)
        {
            sb.Append("- ");
            sb.Append(mutation.Name);
            sb.Append(" [");
            sb.Append(mutation.Status.ToDisplayName());
            sb.Append('/');
            sb.Append(mutation.Code);
            sb.Append(']');

            var identity = ExtractMutationIdentity(mutation.ArgumentsJson);
            if (!string.IsNullOrEmpty(identity))
            {
                sb.Append(' ');
                sb.Append(identity);
            }

            if (!string.IsNullOrWhiteSpace(mutation.Result))
            {
                sb.AppendLine();
                sb.Append("  ");
                sb.Append(Truncate(mutation.Result, MutationResultCharacterLimit));
            }

            sb.AppendLine();
        }
        sb.Append("[/Studio mutation ledger]");
        return sb.ToString();
    }

    /// <summary>
    /// Returns an empty string for blank, malformed or non-object JSON. For {"fileName":" A.cs
    /// ","memberName":"Run"} it returns "fileName=A.cs memberName=Run". Non-string values appear as
    /// their raw JSON text, and values blank after trimming are skipped.
    /// </summary>
    private static string ExtractMutationIdentity(string? argumentsJson)
    {
        if (string.IsNullOrWhiteSpace(argumentsJson))
        {
            return "";
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(argumentsJson);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return "";
            }

            var values = new List<string>();
            foreach (var field in MutationIdentityFields)
            {
                if (!root.TryGetProperty(field, out JsonElement value))
                {
                    continue;
                }

                var text = Truncate(
                    value.ToString().Trim(),
                    MutationIdentityValueCharacterLimit);
                if (!string.IsNullOrEmpty(text))
                {
                    values.Add($"{field}={text}");
                }
            }

            return string.Join(" ", values);
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// The result never exceeds maximumCharacters: a 300-character value with limit 256 becomes 255
    /// characters plus "…". At limits of 1 or less it is cut with no ellipsis.
    /// </summary>
    private static string Truncate(string value, int maximumCharacters)
    {
        if (value.Length <= maximumCharacters)
        {
            return value;
        }

        if (maximumCharacters <= 1)
        {
            return value[..maximumCharacters];
        }

        return value[..(maximumCharacters - 1)] + "…";
    }

    /// <summary>
    /// Wire shape for hashing, so renaming or reordering its properties changes every computed
    /// hash.
    /// </summary>
    private sealed record ProjectedHashMessage(string Role, string Text);

    private sealed record MutationLedgerEntry(
        string Name,
        ChatToolResultStatus Status,
        string Code,
        string? ArgumentsJson,
        string? Result);
}

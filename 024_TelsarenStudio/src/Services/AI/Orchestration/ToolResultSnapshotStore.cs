/*
 * Keeps the full text of tool results so the model can page through them with the ReadToolResult
 * tool, whose definition is built once. Add stores a result under a random id and evicts the
 * oldest first when the count or character budget from ChatRunOptions would be exceeded. Read
 * parses the tool's JSON arguments and returns one page plus a Page for PendingToolResult to
 * render. SafeLength stops any range from ending inside a surrogate pair.
 */
using Telsaren.Studio.Models;

using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Owns one request invocation's immutable complete observations.
/// A new invocation needs a new store; nothing is shared globally.
/// </summary>
internal sealed class ToolResultSnapshotStore
{
    internal const string ToolName = "ReadToolResult";
    static ToolResultSnapshotStore()
    {
        Definition = new ChatToolDefinition
        {
            Name = ToolName,
            Description = "Reads another UTF-16 character range from an immutable tool-result snapshot from this request. Copy resultId and nextCharacter from its marker. This reads the original observation, not current source, and performs no project change. Handles expire after the request or bounded-store eviction.",
            Parameters = [
                new ChatToolParameter { Name = "resultId", Description = "Exact resultId from a tool-result snapshot marker" },
                new ChatToolParameter { Name = "startCharacter", Type = "integer", Description = "Zero-based UTF-16 offset; copy nextCharacter to continue" },
                new ChatToolParameter { Name = "maxCharacters", Type = "integer", Required = false, Description = "Maximum requested characters (1 to 64000); actual delivery depends on available context" },
            ],
        };
    }

    private readonly Dictionary<string, Snapshot> _snapshots;
    /// <summary>
    /// _order holds ids in insertion order for eviction. _characters is the summed Text length of
    /// the held snapshots. Both change together with _snapshots.
    /// </summary>
    private readonly Queue<string> _order;
    private readonly ChatRunOptions _options;
    private long _characters;

    public ToolResultSnapshotStore(ChatRunOptions options)
    {
        _options = options;
        _snapshots = new Dictionary<string, Snapshot>(StringComparer.Ordinal);
        _order = new Queue<string>();
    }

    internal int Count => _snapshots.Count;
    /// <summary>
    /// Grows by one for each evicted snapshot and never resets.
    /// </summary>
    internal long EvictionGeneration { get; private set; }

    internal static ChatToolDefinition Definition { get; }

    internal Snapshot? Add(ToolCallRecord call, ChatToolResult result)
    {
        string text = result.ToModelContent();
        // A result larger than the whole character budget is not stored, and the caller gets null.
        if (text.Length > _options.MaximumStoredToolResultCharacters)
        {
            return null;
        }

        // Example, with the count limit not reached: budget 100,000 and two held snapshots of
        // 50,000 and 40,000. Adding 30,000 evicts only the older 50,000 one, leaving 70,000.
        while (_snapshots.Count >= _options.MaximumStoredToolResultCount
            || _characters + text.Length > _options.MaximumStoredToolResultCharacters)
        {
            string oldest = _order.Dequeue();
            _characters -= _snapshots[oldest].Text.Length;
            _snapshots.Remove(oldest);
            EvictionGeneration++;
        }

        // The id is a GUID in 32-digit "N" form. The hash is the uppercase hex SHA-256 of the
        // text's UTF-8 bytes.
        Snapshot snapshot = new(
            Guid.NewGuid().ToString("N"),
            call.Id,
            call.Name,
            text,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))),
            result.Status,
            result.Code,
            result.MayHaveMutatedProjectState);
        _snapshots.Add(snapshot.Id, snapshot);
        _order.Enqueue(snapshot.Id);
        _characters += text.Length;
        return snapshot;
    }

    /// <summary>
    /// Checks by id, so it returns false after eviction even though the caller still holds the
    /// object.
    /// </summary>
    internal bool Contains(Snapshot snapshot) => _snapshots.ContainsKey(snapshot.Id);

    /// <summary>
    /// Answers a ReadToolResult call: the page of the named snapshot that starts at
    /// startCharacter and asks for at most maxCharacters (64,000 when absent). The result's text
    /// is the page itself; the caller renders it with its marker.
    /// </summary>
    internal (ChatToolResult Result, Page? Page) Read(string argumentsJson)
    {
        string? resultId;
        int start;
        int maxCharacters = 64_000;
        try
        {
            // Blank arguments become an empty object, which fails the resultId check.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("resultId", out var id) || id.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("startCharacter", out var startValue) || !startValue.TryGetInt32(out start))
            {
                return (Failure("invalid_read_arguments", "Provide resultId and startCharacter from a tool-result snapshot marker."), null);
            }

            resultId = id.GetString();
            // An absent or null maxCharacters keeps 64,000. Any other value must be a whole number
            // from 1 to 64,000.
            if (root.TryGetProperty("maxCharacters", out var maxValue) && maxValue.ValueKind != JsonValueKind.Null &&
                (!maxValue.TryGetInt32(out maxCharacters) || maxCharacters < 1 || maxCharacters > 64_000))
            {
                return (Failure("invalid_read_arguments", "maxCharacters must be between 1 and 64000."), null);
            }
        }
        catch (JsonException)
        {
            return (Failure("invalid_read_arguments", "The ReadToolResult arguments are not a JSON object."), null);
        }

        if (resultId is null || !_snapshots.TryGetValue(resultId, out var snapshot))
        {
            return (Failure("result_snapshot_unavailable",
                "That tool-result snapshot is no longer held (it expired or was evicted). Read the original tool again with a narrower request."), null);
        }

        // A start equal to the length is refused, so no empty page is served at the end.
        if (start < 0 || (snapshot.Text.Length > 0 && start >= snapshot.Text.Length))
        {
            return (Failure("invalid_read_range",
                $"startCharacter must be between 0 and {Math.Max(0, snapshot.Text.Length - 1):N0} for this snapshot."), null);
        }

        // Example: a 10,000-character snapshot, start 9,000 and maxCharacters 64,000 give a length
        // of 1,000.
        int length = SafeLength(snapshot.Text, start, Math.Min(maxCharacters, snapshot.Text.Length - start));
        var page = new Page(snapshot, start, length);
        return (ChatToolResult.Succeeded(snapshot.Text.Substring(start, length)), page);
    }

    private static ChatToolResult Failure(string code, string text) => new(
        ChatToolResultStatus.InvalidArguments,
        code,
        text,
        null,
        false,
        true);

    /// <summary>
    /// Shortens a range by one when it would end between a high and a low surrogate. For 'a', a
    /// two-unit emoji and 'b', start 0 and length 2 becomes length 1. Only the end of the range is
    /// checked.
    /// </summary>
    internal static int SafeLength(string text, int start, int length)
    {
        if (length > 0 && start + length < text.Length
            && char.IsHighSurrogate(text[start + length - 1])
            && char.IsLowSurrogate(text[start + length]))
        {
            length--;
        }

        return length;
    }

    internal sealed record Snapshot(
        string Id,
        string CallId,
        string ToolName,
        string Text,
        string Sha256,
        ChatToolResultStatus Status,
        string Code,
        bool OriginalMayHaveMutated);

    internal sealed record Page(Snapshot Snapshot, int Start, int Length);
}

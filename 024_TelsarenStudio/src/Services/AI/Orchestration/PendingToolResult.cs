/*
 * Turns one finished tool call into the record sent back to the model, cutting its text to a
 * character allowance. The JSON marker is added when text remains past the cut or the text is a
 * page read back from a snapshot. It states the range, whether the original is still held, and
 * where ReadToolResult should continue.
 */
using Telsaren.Studio.Models;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Pairs exactly one prepared provider result with the completed tool observation.
/// </summary>
internal sealed record PendingToolResult(
    ToolCallRecord Call,
    ChatToolResult Result,
    string FullText,
    ToolResultSnapshotStore.Snapshot? Snapshot,
    ToolResultSnapshotStore.Page? Page = null)
{
    /// <summary>
    /// A page read asks for its page length; any other result asks for its whole text.
    /// </summary>
    internal int RequestedLength => Page?.Length ?? FullText.Length;

    internal ToolResultRecord Render(int allowance, ToolResultSnapshotStore store)
    {
        ToolResultSnapshotStore.Snapshot? snapshot = Page?.Snapshot ?? Snapshot;
        int sourceStart = Page?.Start ?? 0;
        string sourceText = snapshot?.Text ?? FullText;
        int requested = Math.Min(allowance, RequestedLength);
        int count = ToolResultSnapshotStore.SafeLength(sourceText, sourceStart, requested);
        // Example: 10,000 characters, no page, allowance 4,000. The count is 4,000 (3,999 if a
        // surrogate pair straddles the cut), so delivered is true and nextCharacter is 4,000.
        int nextStart = sourceStart + count;
        bool delivered = nextStart < sourceText.Length;
        string rendered = sourceText.Substring(sourceStart, count);
        // A page gets a marker even when it reaches the end.
        if (delivered || Page is not null)
        {
            bool retained = snapshot is not null && store.Contains(snapshot);
            // A limit of 4 pieces means only the first four lines can match. A match is cut to at
            // most 512 characters without splitting a surrogate pair.
            string? documentIdentifier = sourceText.Split('\n', 4)
                .FirstOrDefault(line => line.StartsWith("documentId=", StringComparison.Ordinal));
            if (documentIdentifier is not null)
            {
                documentIdentifier = documentIdentifier[
                    ..ToolResultSnapshotStore.SafeLength(documentIdentifier, 0, Math.Min(512, documentIdentifier.Length))];
            }
            // resultId is null when there is no snapshot or it was evicted, and the authority text
            // then says the remainder cannot be read back.
            string? resultIdentifier = retained ? snapshot!.Id : null;
            string sourceToolName = snapshot?.ToolName ?? Call.Name;
            string sourceCallIdentifier = snapshot?.CallId ?? Call.Id;
            string sourceStatus = (snapshot?.Status ?? Result.Status).ToString();
            string sourceCode = snapshot?.Code ?? Result.Code;
            bool sourceMayHaveMutated = snapshot?.OriginalMayHaveMutated ?? Result.MayHaveMutatedProjectState;
            string? sourceSha256 = snapshot?.Sha256;
            int rangeStart = sourceStart;
            int rangeLength = count;
            int totalCharacters = sourceText.Length;
            int? nextStartForPayload = delivered ? nextStart : null;
            string locator = JsonSerializer.Serialize(new
            {
                resultId = resultIdentifier,
                toolName = sourceToolName,
                sourceCallId = sourceCallIdentifier,
                sourceStatus,
                sourceCode,
                sourceMayHaveMutated,
                sourceSha256,
                startCharacter = rangeStart,
                renderedCharacters = rangeLength,
                totalCharacters,
                nextCharacter = nextStartForPayload,
                documentId = documentIdentifier,
                authority = retained
                    ? "Immutable original result; not current project state. ReadToolResult reads only this evidence."
                    : "Remainder unavailable: bounded retention limit or eviction. Read the original tool again with a narrower request if needed.",
                });
            rendered = "ToolResultSnapshot: " + locator + "\n" + rendered;
        }
        // Only a direct result carries the mutation flag, because a page read changes nothing. The
        // original result's flag travels in the marker as sourceMayHaveMutated.
        return new ToolResultRecord
        {
            CallId = Call.Id,
            Name = Call.Name,
            Result = rendered,
            Status = Result.Status,
            Code = Result.Code,
            IsTruncated = delivered,
            MayHaveMutatedProjectState = Page is null && Result.MayHaveMutatedProjectState,
            RetrySafe = Result.RetrySafe,
        };
    }
}

/*
 * Carries the identity of one IDE Script or external-agent invocation and meters the output and
 * notifications it may keep. Instances come only from the two factories, which reject blank IDs.
 * ReserveOutput and TryReserveNotification share one lock over the counters and the truncation
 * flag, so concurrent callers see consistent totals. Once output is truncated, later reservations
 * return empty text until ResetOutputRetention clears the count and flag.
 */
using System;

namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// Identity of an IDE Script or external-agent invocation, with
/// per-invocation retained-output and notification accounting.
/// </summary>
internal sealed class AutomationInvocationContext
{
    // Maximum number of output characters retained for this invocation.
    public const int MaximumRetainedOutputCharacters = 2_097_152;
    /// <summary>
    /// TryReserveNotification succeeds at most this many times per instance; nothing here resets
    /// that count.
    /// </summary>
    public const int MaximumNotifications = 5;
    /// <summary>
    /// Its 31 characters are counted against the output cap, so room for it is set aside before
    /// text is accepted.
    /// </summary>
    public const string OutputTruncationMarker = "\n[IDE Script output truncated]\n";

    private readonly object _gate = new();
    private int _retainedOutputCharacters;
    private int _notificationCount;

    private AutomationInvocationContext(
        AutomationInvocationOrigin origin,
        string callerId,
        string invocationId,
        string displayName)
    {
        Origin = origin;
        CallerId = callerId;
        InvocationId = invocationId;
        DisplayName = displayName;
    }

    public AutomationInvocationOrigin Origin { get; }
    public string CallerId { get; }
    public string InvocationId { get; }
    public string DisplayName { get; }

    public bool OutputWasTruncated { get; private set; }

    /// <summary>
    /// Used as the label for undo actions grouped under this invocation; an unknown origin throws.
    /// </summary>
    public string UndoDescription =>
        Origin switch
        {
            AutomationInvocationOrigin.IdeScript => "IDE Script: " + DisplayName,
            AutomationInvocationOrigin.ExternalAgent => "External Agent: " + CallerId + " — " + DisplayName,
            _ => throw new ArgumentOutOfRangeException(nameof(Origin), Origin, "Unknown automation invocation origin.")
        };

    public static AutomationInvocationContext ForIdeScript(
        string callerId,
        string invocationId,
        string? displayName = null)
    {
        if (string.IsNullOrWhiteSpace(callerId))
            throw new ArgumentException("A caller ID is required.", nameof(callerId));
        if (string.IsNullOrWhiteSpace(invocationId))
            throw new ArgumentException("An invocation ID is required.", nameof(invocationId));

        // Blank display names fall back to "IDE Script"; others are trimmed, while the IDs are
        // kept untrimmed.
        return new AutomationInvocationContext(
            AutomationInvocationOrigin.IdeScript,
            callerId,
            invocationId,
            string.IsNullOrWhiteSpace(displayName) ? "IDE Script" : displayName.Trim());
    }

    public static AutomationInvocationContext ForExternalAgent(
        string clientId,
        string toolName,
        string invocationId)
    {
        if (string.IsNullOrWhiteSpace(clientId))
            throw new ArgumentException("A client ID is required.", nameof(clientId));
        if (string.IsNullOrWhiteSpace(toolName))
            throw new ArgumentException("A tool name is required.", nameof(toolName));
        if (string.IsNullOrWhiteSpace(invocationId))
            throw new ArgumentException("An invocation ID is required.", nameof(invocationId));

        // The client ID becomes CallerId and the trimmed tool name becomes the display name.
        return new AutomationInvocationContext(
            AutomationInvocationOrigin.ExternalAgent,
            clientId,
            invocationId,
            toolName.Trim());
    }

    public AutomationOutputReservation ReserveOutput(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        lock (_gate)
        {
            if (OutputWasTruncated)
                return new AutomationOutputReservation("", _retainedOutputCharacters, WasTruncated: true);

            // Example: with 2,097,100 retained and a 50-character text, capacity is 2,097,121,
            // available is 21, and 21 characters plus the marker bring the total to exactly
            // 2,097,152.
            int capacity = MaximumRetainedOutputCharacters - OutputTruncationMarker.Length;
            int available = Math.Max(0, capacity - _retainedOutputCharacters);
            int accepted = Math.Min(available, text.Length);

            // Keeps a surrogate pair from being split: if the cut falls between a high and a low
            // surrogate, the high one is dropped too, so 21 becomes 20.
            if (accepted > 0 && accepted < text.Length &&
                char.IsHighSurrogate(text[accepted - 1]) &&
                char.IsLowSurrogate(text[accepted]))
            {
                accepted--;
            }

            string acceptedText = accepted == text.Length
                ? text
                : text[..accepted] + OutputTruncationMarker;

            // The retained total includes the marker, so it never exceeds
            // MaximumRetainedOutputCharacters.
            _retainedOutputCharacters += acceptedText.Length;

            // Set whenever any character is dropped, even if no text was accepted; an empty input
            // is accepted whole and never truncates.
            if (accepted < text.Length)
                OutputWasTruncated = true;

            return new AutomationOutputReservation(
                acceptedText,
                _retainedOutputCharacters,
                OutputWasTruncated);
        }
    }

    public bool TryReserveNotification()
    {
        lock (_gate)
        {
            if (_notificationCount >= MaximumNotifications)
                return false;

            _notificationCount++;
            return true;
        }
    }

    public void ResetOutputRetention()
    {
        lock (_gate)
        {
            // Clears only output accounting; the notification count is kept.
            _retainedOutputCharacters = 0;
            OutputWasTruncated = false;
        }
    }
}

internal readonly record struct AutomationOutputReservation(
    string AcceptedText,
    int RetainedCharacterCount,
    bool WasTruncated);

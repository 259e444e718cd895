/*
 * Wraps a provider's event stream so that, whenever the wrapper itself stops it, the consumer gets
 * a terminal event. Each pull from the source is raced against the caller's token and an optional
 * inactivity timeout. A timeout, a caller cancellation, a thrown exception, or a source that ends
 * without sending any terminal event turns into a synthesized terminal event, and the stream then
 * stops. The provider runs on a linked token that the wrapper cancels when it gives up. Cleanup
 * disposes the source inline, or hands it to a detached task when an abandoned pull is still
 * running.
 */
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Sockets;

namespace Telsaren.Studio.Services.AI;

public static class ChatProviderEventStream
{
    /// <summary>
    /// Adapts a ready-made source to the factory form with no inactivity timeout. The factory
    /// ignores its token, but the linked token still goes to GetAsyncEnumerator, so an
    /// async-iterator source with an EnumeratorCancellation parameter still receives cancellation.
    /// </summary>
    public static IAsyncEnumerable<ChatProviderEvent> EnsureTerminal(
        IAsyncEnumerable<ChatProviderEvent> source,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        return EnsureTerminal(_ => source, null, TimeProvider.System, ct);
    }

    /// <summary>
    /// Being an async iterator, nothing here runs until the first MoveNextAsync, including the
    /// argument checks and the call to the factory.
    /// </summary>
    internal static async IAsyncEnumerable<ChatProviderEvent> EnsureTerminal(
        Func<CancellationToken, IAsyncEnumerable<ChatProviderEvent>> sourceFactory,
        TimeSpan? inactivityTimeout,
        TimeProvider timeProvider,
        [EnumeratorCancellation] CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sourceFactory);
        ArgumentNullException.ThrowIfNull(timeProvider);

        // The provider gets this linked token rather than ct, so the wrapper can cancel the
        // provider on its own timeout while caller cancellation still flows through.
        var providerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var enumerator = sourceFactory(providerCts.Token)
            .GetAsyncEnumerator(providerCts.Token);
        // Holds the in-flight pull; it is cleared after each successful pull, so in cleanup it is
        // non-null only for a pull that faulted or was abandoned.
        Task<bool>? pendingMove = null;
        // Set only when a timeout or cancellation left the pull still running, which means the
        // enumerator cannot be disposed yet.
        var moveCouldRemainActive = false;

        try
        {
            // Events that follow a terminal event are still forwarded; the stream closes only when
            // the source ends.
            var sawTerminal = false;
            while (true)
            {
                ChatProviderEvent? current = null;
                ChatProviderTerminalEvent? immediateTerminal = null;
                var hasCurrent = false;
                try
                {
                    // AsTask lets the pull be raced with WaitAsync and awaited again during
                    // cleanup, which a ValueTask does not allow.
                    pendingMove = enumerator.MoveNextAsync().AsTask();
                    if (inactivityTimeout is { } timeout)
                    {
                        // The timeout restarts for every item and is measured on timeProvider.
                        // With 30 seconds, a source sending an event every 20 seconds never times
                        // out, while a 40-second gap does.
                        await pendingMove.WaitAsync(timeout, timeProvider, ct);
                    }
                    else
                    {
                        await pendingMove.WaitAsync(ct);
                    }

                    // Reading Result cannot block because the awaited task has completed.
                    hasCurrent = pendingMove.Result;
                    pendingMove = null;
                    if (hasCurrent)
                        current = enumerator.Current;
                }
                catch (TimeoutException)
                {
                    CancelWithoutThrowing(providerCts);
                    // If the provider reacted to the cancellation quickly, the pull is already
                    // complete and can be cleaned up inline.
                    moveCouldRemainActive =
                        pendingMove is { IsCompleted: false };
                    immediateTerminal = new ChatProviderTerminalEvent(
                        ChatProviderFinishReason.TimedOut,
                        "inactivity_timeout",
                        $"The provider sent no activity for {FormatDuration(inactivityTimeout!.Value)}.");
                }
                catch (OperationCanceledException)
                    when (ct.IsCancellationRequested)
                {
                    // Only cancellation of the caller's own token is reported as Cancelled. An
                    // OperationCanceledException while ct is still live falls to the general
                    // handler and becomes a ProviderError with code stream_exception.
                    CancelWithoutThrowing(providerCts);
                    moveCouldRemainActive =
                        pendingMove is { IsCompleted: false };
                    immediateTerminal = new ChatProviderTerminalEvent(
                        ChatProviderFinishReason.Cancelled,
                        "cancelled");
                }
                catch (Exception ex)
                {
                    // A ChatProviderException supplies its own code and message. Anything else
                    // gets stream_exception and a message picked by type. Arms are tried in order,
                    // so an HTTP status wins over a socket inner exception; a 401 reply reads "The
                    // provider returned HTTP 401 (Unauthorized)."
                    immediateTerminal = new ChatProviderTerminalEvent(
                        ChatProviderFinishReason.ProviderError,
                        ex is ChatProviderException providerException
                            ? providerException.ProviderCode
                            : "stream_exception",
                        ex switch
                        {
                            ChatProviderException chatProviderException =>
                                chatProviderException.Message,
                            HttpRequestException {
                                StatusCode: { } statusCode
                            } => $"The provider returned HTTP {(int)statusCode} ({statusCode}).",
                            HttpRequestException { InnerException: SocketException socket } =>
                                $"Could not connect to the provider ({socket.SocketErrorCode}). " +
                                "Check the Base URL and that the server is running.",
                            HttpRequestException request =>
                                $"The provider HTTP request failed ({request.HttpRequestError}).",
                            _ => "The provider stream failed before completion.",
                        });
                }

                // The yield sits outside the try because C# forbids yield return inside a try that
                // has a catch clause.
                if (immediateTerminal is not null)
                {
                    yield return immediateTerminal;
                    yield break;
                }

                // The source ended on its own; a ProtocolError terminal is added only if no
                // terminal event came through.
                if (!hasCurrent)
                {
                    if (!sawTerminal)
                    {
                        yield return new ChatProviderTerminalEvent(
                            ChatProviderFinishReason.ProtocolError,
                            "missing_terminal",
                            "The provider stream ended without a terminal result.");
                    }
                    yield break;
                }

                if (current is ChatProviderTerminalEvent)
                    sawTerminal = true;
                yield return current!;
            }
        }
        finally
        {
            // An async enumerator may not be disposed while its MoveNextAsync is running. A
            // still-running pull therefore gets a detached task that waits for it first; nothing
            // awaits that task, and it swallows its own failures.
            if (moveCouldRemainActive && pendingMove is not null)
            {
                _ = DisposeAfterPendingMoveAsync(
                    pendingMove,
                    enumerator,
                    providerCts);
            }
            else
            {
                // A faulted pull, or one that finished just after a timeout, is awaited with its
                // exception discarded, since the outcome was already reported as a terminal event.
                if (pendingMove is not null)
                {
                    await ObserveAsync(pendingMove);
                }

                try
                {
                    // A dispose error propagates to the consumer, but the linked source is
                    // disposed either way.
                    await enumerator.DisposeAsync();
                }
                finally
                {
                    providerCts.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Runs detached from the consumer. It waits for the abandoned pull to end, whatever its
    /// outcome, then disposes the enumerator and the linked source, ignoring dispose errors because
    /// no one observes this task.
    /// </summary>
    private static async Task DisposeAfterPendingMoveAsync(
        Task<bool> pendingMove,
        IAsyncEnumerator<ChatProviderEvent> enumerator,
        CancellationTokenSource providerCts)
    {
        await ObserveAsync(pendingMove);
        try
        {
            await enumerator.DisposeAsync();
        }
        catch
        {
        }
        finally
        {
            providerCts.Dispose();
        }
    }

    /// <summary>
    /// Awaits only to let the pull finish and to observe its exception, which is dropped.
    /// </summary>
    private static async Task ObserveAsync(Task<bool> pendingMove)
    {
        try { await pendingMove; } catch { }
    }

    /// <summary>
    /// Cancel can throw from registered callbacks or after disposal; either is ignored because the
    /// wrapper is already shutting the provider down.
    /// </summary>
    private static void CancelWithoutThrowing(CancellationTokenSource cts)
    {
        try { cts.Cancel(); } catch { }
    }

    /// <summary>
    /// Uses minutes from one minute up and seconds below, with at most two decimals and a singular
    /// unit within 0.001 of one. For example, 90 s gives "1.5 minutes", 100 s "1.67 minutes", 60 s
    /// "1 minute", 1 s "1 second" and 0.5 s "0.5 seconds".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalMinutes >= 1)
        {
            var minutes = duration.TotalMinutes;
            return $"{minutes:0.##} {(Math.Abs(minutes - 1) < .001 ? "minute" : "minutes")}";
        }
        var seconds = duration.TotalSeconds;
        return $"{seconds:0.##} {(Math.Abs(seconds - 1) < .001 ? "second" : "seconds")}";
    }
}

/// <summary>
/// Lets a provider choose both the code and the diagnostic text of the ProviderError terminal that
/// the wrapper emits for it.
/// </summary>
internal sealed class ChatProviderException(string providerCode, string diagnostic)
    : Exception(diagnostic)
{
    public string ProviderCode { get; } = providerCode;
}

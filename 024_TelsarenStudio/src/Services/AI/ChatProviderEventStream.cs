/*
 * Guards a chat provider's event stream so that a consumer is not left waiting forever and learns
 * why the stream stopped. Every pull from the source is awaited against the caller's token and,
 * optionally, an inactivity timeout. Timeouts, caller cancellation, exceptions and a source that
 * finishes without any terminal event each end the stream with one synthesized terminal event. A
 * linked token lets the wrapper cancel the provider itself. Cleanup waits for any pull left
 * running before disposing the source.
 */
namespace Telsaren.Studio.Services.AI;

public static class ChatProviderEventStream
{
    /// <summary>
    /// Wraps a fixed source as a factory that ignores its token. The linked token still reaches the
    /// source through GetAsyncEnumerator, and no inactivity timeout applies.
    /// </summary>
    public static IAsyncEnumerable<ChatProviderEvent> EnsureTerminal(
        IAsyncEnumerable<ChatProviderEvent> source, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        return EnsureTerminal(
            _ => source,
            inactivityTimeout: null,
            timeProvider: TimeProvider.System,
            ct: ct);
    }

    /// <summary>
    /// Nothing here runs until the first MoveNextAsync, because async iterator bodies are lazy;
    /// that includes the null checks and the factory call.
    /// </summary>
    internal static async IAsyncEnumerable<ChatProviderEvent> EnsureTerminal(
        Func<CancellationToken, IAsyncEnumerable<ChatProviderEvent>> sourceFactory,
        TimeSpan? inactivityTimeout,
        TimeProvider? timeProvider,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sourceFactory);
        ArgumentNullException.ThrowIfNull(timeProvider);
        var sawTerminal = false;
        // The linked source carries caller cancellation to the provider and also lets the wrapper
        // cancel the provider on timeout.
        using var providerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var enumerator = sourceFactory(providerCts.Token)
            .GetAsyncEnumerator(providerCts.Token);
        Task<bool>? pendingMove = null;
        // True only when a timeout or cancellation left the pull still running, so cleanup must
        // wait for that pull before disposing the enumerator.
        var moveCompletedBeforeDisposal = false;

        try
        {
            while (true)
            {
                ChatProviderEvent? item = null;
                ChatProviderTerminalEvent? timeoutOrError = null;
                var hasItem = false;

                try
                {
                    // The pull becomes a Task so it can be raced by WaitAsync and awaited again in
                    // cleanup, which a ValueTask does not permit.
                    pendingMove = enumerator.MoveNextAsync().AsTask();
                    if (inactivityTimeout is { } configuredTimeout)
                    {
                        // The timeout applies afresh to each item; with 10 seconds configured,
                        // steady events every 5 seconds never trip it.
                        await pendingMove.WaitAsync(configuredTimeout, timeProvider, ct);
                    }
                    else
                    {
                        await pendingMove.WaitAsync(ct);
                    }

                    // Clearing pendingMove after success is what tells cleanup that no pull is
                    // outstanding.
                    hasItem = pendingMove.Result;
                    pendingMove = null;
                    if (hasItem) item = enumerator.Current;
                }
                catch (TimeoutException)
                {
                    CancelWithoutThrowing(providerCts);
                    // A pull that already finished once cancelled can be cleaned up inline; only a
                    // still-running one needs the detached path.
                    moveCompletedBeforeDisposal = pendingMove is not null && !pendingMove.IsCompleted;
                    timeoutOrError = new ChatProviderTerminalEvent(
                        ChatProviderFinishReason.TimedOut,
                        "inactivity_timeout",
                        $"The provider sent no activity for {FormatDuration(inactivityTimeout!.Value)}.");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // This handler runs only for cancellation by the caller; a provider's own
                    // OperationCanceledException while ct is live is reported as a ProviderError
                    // with code stream_exception.
                    CancelWithoutThrowing(providerCts);
                    moveCompletedBeforeDisposal = pendingMove is not null && !pendingMove.IsCompleted;
                    timeoutOrError = new ChatProviderTerminalEvent(
                        ChatProviderFinishReason.Cancelled, "cancelled");
                }
                catch (Exception ex)
                {
                    // A ChatProviderException sets both the code and the diagnostic; every other
                    // exception is coded stream_exception.
                    var code = ex is ChatProviderException typed
                        ? typed.ProviderCode : "stream_exception";
                    // An HTTP status is checked before a socket inner exception. A refused
                    // connection, for example, yields "Could not connect to the provider
                    // (ConnectionRefused)" plus the Base URL hint.
                    var diagnostic = ex is ChatProviderException typedDiagnostic
                        ? typedDiagnostic.Message
                        : ex is HttpRequestException httpRequest
                            ? httpRequest.StatusCode is { } status
                                ? $"The provider returned HTTP {(int)status} ({status})."
                                : ex.InnerException is System.Net.Sockets.SocketException socket
                                    ? "Could not connect to the provider " +
                                      $"({socket.SocketErrorCode}). " +
                                      "Check the Base URL and that the server is running."
                                    : $"The provider HTTP request failed ({httpRequest.HttpRequestError})."
                            : "The provider stream failed before completion.";
                    timeoutOrError = new ChatProviderTerminalEvent(
                        ChatProviderFinishReason.ProviderError, code, diagnostic);
                }

                // The terminal is yielded outside the try because yield return is not allowed
                // inside a try with a catch clause.
                if (timeoutOrError is not null)
                {
                    yield return timeoutOrError;
                    yield break;
                }
                // Normal end of the source. The ProtocolError terminal appears only when no
                // terminal event was ever forwarded.
                if (!hasItem)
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

                // Terminal events are forwarded and noted, but pulling continues until the source
                // ends.
                if (item is ChatProviderTerminalEvent) sawTerminal = true;
                yield return item!;
            }
        }
        finally
        {
            // Disposing an async enumerator while MoveNextAsync is running is not allowed, so such
            // a pull is handed to a detached task that waits for it first.
            if (moveCompletedBeforeDisposal && pendingMove is not null)
            {
                _ = DisposeAfterPendingMoveAsync(pendingMove, enumerator, providerCts);
            }
            else
            {
                // A faulted pull, or one that completed after a timeout, is awaited only to
                // observe its exception, which was already reported.
                if (pendingMove is not null) await ObserveAsync(pendingMove);
                try { await enumerator.DisposeAsync(); }
                finally { providerCts.Dispose(); }
            }
        }
    }

    /// <summary>
    /// Detached from the consumer. It waits for the abandoned pull, then disposes the enumerator
    /// and the linked source; dispose errors are dropped because nothing awaits this task.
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
            // Cleanup is intentionally non-blocking. The active turn is ending
            // and may already have released its provider/session resources.
        }
        finally
        {
            providerCts.Dispose();
        }
    }

    /// <summary>
    /// The result is not needed; the await only lets the pull finish and keeps its exception from
    /// going unobserved.
    /// </summary>
    private static async Task ObserveAsync(Task<bool> pendingMove)
    {
        try
        {
            await pendingMove;
        }
        catch
        {
            // Provider cancellation can report after cleanup already started.
        }
    }

    /// <summary>
    /// Cancel may also throw from a registered callback; this is ignored as well.
    /// </summary>
    private static void CancelWithoutThrowing(CancellationTokenSource cts)
    {
        try { cts.Cancel(); }
        catch { /* another concurrent cancellation may have disposed the source */ }
    }

    /// <summary>
    /// Chooses minutes from one minute up and seconds below, with two decimals at most and a
    /// singular unit within 0.001 of one. For example, 120 s gives "2 minutes", 45 s "45 seconds"
    /// and 1 s "1 second".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalMinutes >= 1)
        {
            var minutes = duration.TotalMinutes;
            return $"{minutes:0.##} {(Math.Abs(minutes - 1) < 0.001 ? "minute" : "minutes")}";
        }
        var seconds = duration.TotalSeconds;
        return $"{seconds:0.##} {(Math.Abs(seconds - 1) < 0.001 ? "second" : "seconds")}";
    }
}

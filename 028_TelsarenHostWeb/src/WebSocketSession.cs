/*
 * Serves one browser connection over a WebSocket. RunAsync subscribes to the runtime's patch, page
 * and canvas events, waits for the initial render, and sends hello. It then reads client messages
 * until the socket closes, the host cancels, or NotifySessionEndingAsync cancels _closing. Its
 * finally block unsubscribes, disposes the socket, calls the release callback and completes
 * Completion. Every outgoing message passes through SendAsync, whose semaphore prevents
 * overlapping sends. Patches arrive by two paths, dispatch results and PatchesDrained, and Unsent
 * removes duplicates by sequence number.
 */
using System.Net.WebSockets;
using System.Text;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Protocol;

namespace Telsaren.Host.Web;

/// <summary>
/// One admitted browser connection to a session's <see cref="WebRuntimeSession"/>: it sends the
/// page (hello), forwards the browser's events to the application, and sends back each event's
/// result and the patches and pages the application produces, until either side closes.
/// </summary>
public sealed class WebSocketSession
{
    /// <summary>
    /// Sent in both the hello and page messages.
    /// </summary>
    private const int ProtocolVersion = 43;
    /// <summary>
    /// Limit on one reassembled incoming message, i.e. 1,048,576 bytes.
    /// </summary>
    private const int MaximumMessageBytes = 1024 * 1024;
    private readonly WebSocket _socket;
    private readonly WebRuntimeSession _runtime;
    private readonly WebHostMode _mode;
    private readonly Action _release;
    private readonly CancellationToken _hostCancellation;
    private readonly string _identifier;
    private readonly string _reconnectTicket;
    private readonly Action _touch;
    /// <summary>
    /// Allows one send at a time, since a WebSocket accepts a single outstanding send and messages
    /// must not interleave.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly object _patchGate = new();
    /// <summary>
    /// Together with _lastPatchSequence, records the highest patch sequence already sent for the
    /// current activation; guarded by _patchGate.
    /// </summary>
    private long _patchActivation;
    private long _lastPatchSequence;
    /// <summary>
    /// Cancelled by NotifySessionEndingAsync to end the receive loop.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public WebSocketSession(
        WebSocket socket,
        WebRuntimeSession runtime,
        WebHostMode mode,
        Action release,
        CancellationToken hostCancellation,
        string identifier,
        string reconnectTicket,
        Action touch)
    {
        _socket = socket;
        _runtime = runtime;
        _mode = mode;
        _release = release;
        _hostCancellation = hostCancellation;
        _identifier = identifier;
        _reconnectTicket = reconnectTicket;
        _touch = touch;
    }

    /// <summary>Completes once the connection has closed and its lease is released.</summary>
    public Task Completion => _completion.Task;

    public async Task RunAsync()
    {
        // Either host shutdown or the session ending stops both the initial-render wait and the
        // receive loop.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_hostCancellation, _closing.Token);
        var token = linked.Token;
        // Handlers are attached before the first await and always detached in finally, so the
        // runtime never keeps calling a finished connection.
        _runtime.PatchesDrained += OnPatchesDrained;
        _runtime.PageActivated += OnPageActivated;
        _runtime.CanvasFrameReady += OnCanvasFrameReady;
        try
        {
            // Hello carries the identifier and reconnect ticket, which the later page messages
            // omit.
            var document = await _runtime.WaitForInitialRenderAsync(token).ConfigureAwait(false);
            await SendAsync(WebProtocolSerializer.SerializeHello(new WebHelloMessage(
                ProtocolVersion, document.ActivationId, document.PageSourceId, document.PageName, document.Title,
                Theme(), document.Controls, _identifier, _reconnectTicket,
                _runtime.Deployment.CanvasClient, _runtime.Deployment.Images,
                NavigationFrame: document.NavigationFrame, PageWidth: document.PageWidth,
                ExtraWideThreshold: document.ExtraWideThreshold, DisconnectContent: document.DisconnectContent)))
                .ConfigureAwait(false);
            await ReceiveLoopAsync(token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or WebSocketException)
        {
        }
        finally
        {
            _runtime.PatchesDrained -= OnPatchesDrained;
            _runtime.PageActivated -= OnPageActivated;
            _runtime.CanvasFrameReady -= OnCanvasFrameReady;
            // Order: the socket is disposed, the lease is released, and only then does Completion
            // finish, as its summary promises.
            _socket.Dispose();
            _release();
            _completion.TrySetResult();
        }
    }

    /// <summary>Sends the browser the session's new reconnect ticket (after its identity changed).</summary>
    public void NotifyReconnectTicketRotated(string reconnectTicket)
        => _ = SendQuietlyAsync(WebProtocolSerializer.SerializeSessionCredentials(
            new WebSessionCredentialsMessage(_identifier, reconnectTicket)));

    /// <summary>Tells the browser its session is ending, then closes the socket.</summary>
    public async Task NotifySessionEndingAsync(bool idleExpiry)
    {
        try
        {
            // Idle expiry always uses the inactivity text; otherwise the runtime's message is
            // used, or the generic fallback.
            await SendAsync(WebProtocolSerializer.SerializeShutdown(idleExpiry
                ? "This session ended after a period of inactivity."
                : _runtime.SessionEndedMessage ?? "This session has ended.")).ConfigureAwait(false);
            // Output is closed only while the socket is still open, so an already closing socket
            // is left alone.
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "session ended", CancellationToken.None)
                    .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or ArgumentException)
        {
        }
        // Cancelled after the send attempt, so the receive loop ends even if sending failed.
        _closing.Cancel();
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        // Frames are read in 16 KiB chunks and collected in message until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (_socket.State == WebSocketState.Open)
        {
            var result = await _socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
            // A close frame is answered with a close and ends the loop normally.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
                    .ConfigureAwait(false);
                return;
            }
            // The size is checked before appending: 1,040,000 buffered bytes plus a 16,384-byte
            // chunk make 1,056,384, which exceeds 1,048,576, so the socket is closed with
            // MessageTooBig.
            if (message.Length + result.Count > MaximumMessageBytes)
            {
                await _socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Message too large.", CancellationToken.None)
                    .ConfigureAwait(false);
                return;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            // GetBuffer avoids a copy; the explicit length excludes the stream's unused capacity.
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            // Binary messages are still reassembled, so the size limit applies to them, but their
            // content is discarded.
            if (result.MessageType != WebSocketMessageType.Text) continue;
            // Any complete text message counts as activity, even one that later fails to parse.
            _touch();
            // Unparseable or unknown messages are skipped without closing the connection.
            if (!WebProtocolSerializer.TryParseClientMessage(text, out var parsed, out _)) continue;
            if (parsed is WebEventRequest request)
                await DispatchEventAsync(request.Event, token).ConfigureAwait(false);
            else if (parsed is WebCanvasReadyRequest ready)
                await _runtime.DispatchCanvasReadyAsync(ready, token).ConfigureAwait(false);
            else if (parsed is WebCanvasMetricsRequest metrics)
                await _runtime.DispatchCanvasMetricsAsync(metrics, token).ConfigureAwait(false);
        }
    }

    private async Task DispatchEventAsync(WebBrowserEvent browserEvent, CancellationToken token)
    {
        // Events are awaited one at a time, so a connection's events dispatch in arrival order.
        var result = await _runtime.DispatchBrowserEventAsync(browserEvent, token).ConfigureAwait(false);
        // A replacement page is sent before any patches and the error, and the event result always
        // goes last.
        if (result.Replacement is { } replacement)
            await SendAsync(SerializePage(replacement)).ConfigureAwait(false);
        if (result.Patches is { Operations.Count: > 0 } patches && Unsent(patches) is { } unsent)
            await SendAsync(SerializePatches(unsent)).ConfigureAwait(false);
        if (result.Error is { } error)
            await SendAsync(WebProtocolSerializer.SerializeRuntimeError(
                new WebRuntimeErrorMessage(error.SafeMessage, error.Category))).ConfigureAwait(false);
        // When the runtime does not say whether the event was handled, Applied status counts as
        // handled.
        await SendAsync(WebProtocolSerializer.SerializeEventResult(new WebEventResultMessage(
            browserEvent.ActivationId, browserEvent.ControlId, browserEvent.ClientSequence,
            result.Handled ?? result.Status == WebDispatchStatus.Applied))).ConfigureAwait(false);
    }

    private void OnPatchesDrained(WebPatchBatch batch)
    {
        // Fire-and-forget: a failed send is swallowed by SendQuietlyAsync.
        if (Unsent(batch) is { } unsent) _ = SendQuietlyAsync(SerializePatches(unsent));
    }

    /// <summary>
    /// The operations of a batch not sent yet: a dispatch's patches are also drained through
    /// PatchesDrained, so each (activation, sequence) goes to the browser once.
    /// </summary>
    private WebPatchBatch? Unsent(WebPatchBatch batch)
    {
        lock (_patchGate)
        {
            // A new activation resets the counter, because sequences restart for a new page.
            if (batch.ActivationId != _patchActivation)
            {
                _patchActivation = batch.ActivationId;
                _lastPatchSequence = 0;
            }
            // Example: with 5 already sent, a batch of 4, 5, 6, 7 sends only 6 and 7 and records
            // 7, and a later batch of 6 and 7 yields null.
            var fresh = batch.Operations.Where(operation => operation.Sequence > _lastPatchSequence).ToList();
            if (fresh.Count == 0) return null;
            _lastPatchSequence = fresh.Max(operation => operation.Sequence);
            return batch with { Operations = fresh };
        }
    }

    /// <summary>A Canvas the application painted goes to the browser as one whole frame.</summary>
    private void OnCanvasFrameReady(WebCanvasFrameMessage frame)
        => _ = SendQuietlyAsync(WebProtocolSerializer.SerializeCanvasFrame(frame));

    private void OnPageActivated(WebRenderDocument document) => _ = SendQuietlyAsync(SerializePage(document));

    private string SerializePage(WebRenderDocument document)
        => WebProtocolSerializer.SerializePage(new WebPageMessage(
            ProtocolVersion, document.ActivationId, document.PageSourceId, document.PageName, document.Title,
            Theme(), document.Controls, _runtime.Deployment.CanvasClient, _runtime.Deployment.Images,
            NavigationFrame: document.NavigationFrame, PageWidth: document.PageWidth,
            ExtraWideThreshold: document.ExtraWideThreshold, DisconnectContent: document.DisconnectContent));

    private static string SerializePatches(WebPatchBatch batch)
        => WebProtocolSerializer.SerializePatch(new WebPatchMessage(batch.ActivationId,
            batch.Operations.Select(patch => new WebProtocolPatchOperation(
                patch.Sequence, patch.ControlId, patch.Operation, patch.Property, patch.Value, patch.Index)).ToArray()));

    /// <summary>
    /// ThemeMode defaults to "System" when the deployment has no appearance.
    /// </summary>
    private WebThemePayload Theme()
        => WebThemePayload.Compute(_runtime.Deployment.Appearance?.ThemeMode ?? "System", _runtime.ResolveAccentColour());

    /// <summary>
    /// Used for event-driven sends that nobody awaits, so socket and cancellation errors are
    /// swallowed rather than left unobserved.
    /// </summary>
    private async Task SendQuietlyAsync(string text)
    {
        try { await SendAsync(text).ConfigureAwait(false); }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
        }
    }

    private async Task SendAsync(string text)
    {
        // Waits only on host cancellation, not on _closing, so the shutdown message can still be
        // sent after the session ends.
        await _sendGate.WaitAsync(_hostCancellation).ConfigureAwait(false);
        try
        {
            // Messages produced after the socket left the Open state are dropped silently; each
            // message goes out as one complete text frame.
            if (_socket.State == WebSocketState.Open)
                await _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, _hostCancellation)
                    .ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }
}

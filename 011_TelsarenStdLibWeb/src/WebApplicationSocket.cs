/*
 * Wraps a WebSocket in two background loops started by the constructor. One loop reads text
 * messages into a bounded queue; the other drains a bounded queue of outbound writes and completes
 * a task for each write. A linked cancellation token, exposed as Disconnected, is cancelled when
 * either loop stops or on dispose, and that ends both loops. WebApplicationSocketRuntime registers
 * an interpreter type whose instances map to these wrappers through a weak table. It runs
 * ReceiveAsync and SendAsync as native operations whose outcome is posted back as a result, a
 * cancellation or a runtime error.
 */
using Telsaren.VM;
using Telsaren.Compiler;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;

namespace Telsaren.StdLib.Web;

/// <summary>
/// A bounded, side-effect-contained WebSocket ownership shim. Receive and send operations serialize
/// through their respective channels; the host owns cancellation and final socket disposal.
/// </summary>
public sealed class WebApplicationSocket : IAsyncDisposable
{
    /// <summary>
    /// Both channels hold at most eight items; with the default bounded mode, TryWrite returns
    /// false instead of waiting once eight are queued.
    /// </summary>
    private const int QueueCapacity = 8;
    /// <summary>
    /// Caps incoming messages, through the receive buffer size, and outgoing encoded messages.
    /// </summary>
    private const int MaximumMessageBytes = 64 * 1024;

    private sealed record PendingWrite(byte[] Bytes)
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops a sender's continuation from running inline on the
        /// send loop when its write completes.
        /// </summary>
        public TaskCompletionSource Completion { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// throwOnInvalidBytes makes malformed incoming UTF-8 throw DecoderFallbackException, which
    /// ends the receive loop and so the connection.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private readonly WebSocket _socket;
    private readonly CancellationTokenSource _disconnected;
    private readonly Channel<string> _received = Channel.CreateBounded<string>(QueueCapacity);
    private readonly Channel<PendingWrite> _outbound = Channel.CreateBounded<PendingWrite>(QueueCapacity);
    private readonly Task _reader;
    private readonly Task _writer;
    /// <summary>
    /// Set to 1 while a ReceiveAsync call is in progress and 0 otherwise.
    /// </summary>
    private int _reading;

    public WebApplicationSocket(WebSocket socket, string identity, CancellationToken lifetime)
    {
        _socket = socket;
        Identity = identity;
        // Linked so that cancelling the host lifetime also disconnects, while the loops and
        // DisposeAsync can cancel this connection alone.
        _disconnected = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        Disconnected = _disconnected.Token;
        // Both loops start here and run until Disconnected is cancelled; DisposeAsync awaits them.
        _reader = ReceiveLoopAsync();
        _writer = SendLoopAsync();
    }

    public string Identity { get; }
    public CancellationToken Disconnected { get; }

    public async Task<string?> ReceiveAsync()
    {
        // Only one receive may be pending; a second concurrent call throws instead of racing for
        // the next queued message.
        if (Interlocked.Exchange(ref _reading, 1) != 0)
            throw new InvalidOperationException("An application WebSocket receive is already pending.");
        try
        {
            // Checked first, so once the connection is cancelled, messages still queued are not
            // returned.
            Disconnected.ThrowIfCancellationRequested();
            return await _received.Reader.ReadAsync(Disconnected).ConfigureAwait(false);
        }
        finally { Volatile.Write(ref _reading, 0); }
    }

    public Task SendAsync(string message)
    {
        Disconnected.ThrowIfCancellationRequested();
        // The limit counts encoded bytes, so 40,000 two-byte characters (80,000 bytes) are
        // rejected. A string with unpaired surrogates makes the encoder throw
        // EncoderFallbackException, which is an ArgumentException.
        if (Utf8.GetByteCount(message) > MaximumMessageBytes)
            throw new ArgumentException("Application WebSocket messages are limited to 64 KiB.");
        var operation = new PendingWrite(Utf8.GetBytes(message));
        // Fails at once when eight writes are queued, and also after the send loop has completed
        // the writer.
        if (!_outbound.Writer.TryWrite(operation))
            throw new InvalidOperationException("The application WebSocket write queue is full.");
        // The task completes once the socket send finishes, and is cancelled if the connection
        // drops first.
        return operation.Completion.Task;
    }

    private async Task ReceiveLoopAsync()
    {
        try
        {
            // One buffer is reused for every message; each fragment is appended at offset size.
            var buffer = new byte[MaximumMessageBytes];
            while (!Disconnected.IsCancellationRequested)
            {
                var size = 0;
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer.AsMemory(size), Disconnected)
                        .ConfigureAwait(false);
                    // A close or any non-text frame ends the loop, and the finally block then
                    // disconnects.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    if (result.MessageType != WebSocketMessageType.Text) return;
                    size += result.Count;
                    // A full buffer with more fragments still coming means the message exceeds 64
                    // KiB; stopping here also avoids receiving into an empty slice.
                    if (size == buffer.Length && !result.EndOfMessage) return;
                }
                while (!result.EndOfMessage);
                var text = Utf8.GetString(buffer, 0, size);
                // If the application has left eight messages unread, the connection is dropped
                // instead of waiting.
                if (!_received.Writer.TryWrite(text)) return;
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException
            or DecoderFallbackException) { }
        finally { _disconnected.Cancel(); }
    }

    private async Task SendLoopAsync()
    {
        try
        {
            // On cancellation, ReadAllAsync throws OperationCanceledException, which the outer
            // catch absorbs.
            await foreach (var write in _outbound.Reader.ReadAllAsync(Disconnected)
                .ConfigureAwait(false))
            {
                try
                {
                    // Each queued string goes out as one complete text message, in queue order.
                    await _socket.SendAsync(write.Bytes.AsMemory(), WebSocketMessageType.Text, true, Disconnected)
                        .ConfigureAwait(false);
                    write.Completion.TrySetResult();
                }
                catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
                {
                    // A send failure disconnects the whole connection, so the reader stops too,
                    // and the failed write is cancelled.
                    _disconnected.Cancel();
                    write.Completion.TrySetCanceled(Disconnected);
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The writer is completed before draining so no write can be queued after the drain;
            // each leftover write is cancelled so no SendAsync task waits forever.
            _outbound.Writer.TryComplete();
            while (_outbound.Reader.TryRead(out var write))
                write.Completion.TrySetCanceled(Disconnected);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes both loops leave their awaits; the socket and token source are
        // disposed only after the loops have finished with them.
        _disconnected.Cancel();
        try
        {
            await Task.WhenAll(_reader, _writer).ConfigureAwait(false);
        }
        finally
        {
            _socket.Dispose();
            _disconnected.Dispose();
        }
    }
}

/// <summary>Injects named WebSocket connection values into the shared interpreter.</summary>
public static class WebApplicationSocketRuntime
{
    private const string TypeName = "WebSocketConnection";
    /// <summary>
    /// Weak keys tie each wrapper to its interpreter instance without keeping that instance alive;
    /// only instances made by CreateValue have entries.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, WebApplicationSocket> Connections = new();

    public static void Register(VM.VM vm)
    {
        // Instances without a table entry reach Missing, so only host-created values work with
        // these members.
        vm.RegisterBuiltInClass(new TelsarenClass(TypeName, superclass: null) { IsAbstract = true });
        vm.RegisterNativeProperty(TypeName, "Identity",
            new NativeFn((_, args) =>
                Value.Str((Connections.TryGetValue(args[0].ExpectInstance("Get"), out var socket)
                    ? socket : Missing(args[0].AsObject)).Identity)));
        vm.RegisterNativeProperty(TypeName, "CancellationToken",
            new NativeFn((_, args) =>
            {
                if (!Connections.TryGetValue(args[0].ExpectInstance("Get"), out var socket))
                    Missing(args[0].AsObject);
                // Exposes Disconnected so scripts can tell when the connection ends.
                return NativeCancellationToken.Create(vm, socket.Disconnected);
            }));
        vm.RegisterNativeMethod(TypeName, "ReceiveAsync", 0,
            new NativeFn((_, args) =>
            {
                var receiver = args[0];
                if (!Connections.TryGetValue(receiver.ExpectInstance("ReceiveAsync"), out var socket))
                    Missing(receiver.AsObject);
                // The socket call runs outside the interpreter call, and a task value is returned
                // at once.
                return Complete(vm, receiver, async () =>
                    await socket.ReceiveAsync().ConfigureAwait(false));
            }));
        vm.RegisterNativeMethod(TypeName, "SendAsync", 1,
            new NativeFn((_, args) =>
            {
                var receiver = args[0];
                if (!Connections.TryGetValue(receiver.ExpectInstance("SendAsync"), out var socket))
                    Missing(receiver.AsObject);
                var message = args[1].ExpectStr("SendAsync");
                return Complete(vm, receiver, async () =>
                {
                    await socket.SendAsync(message).ConfigureAwait(false);
                    // Null becomes the default Value in CompleteAsync, so SendAsync resolves with
                    // no result.
                    return null;
                });
            }));
    }

    public static Value CreateValue(VM.VM vm, WebApplicationSocket socket)
    {
        var value = vm.CreateBuiltInInstanceForHost(TypeName);
        // Add throws if the key is already present; each call creates a fresh instance, so each
        // maps to one socket.
        Connections.Add(value.AsObject, socket);
        return value;
    }

    /// <summary>
    /// Declared with a return type so it can sit inside the Identity expression; it always throws.
    /// </summary>
    private static WebApplicationSocket Missing(TelsarenInstance _) =>
        throw new RuntimeError(
            "Expected a WebSocketConnection supplied by the Web host.",
            SourceLocation.None);

    private static Value Complete(VM.VM vm, Value receiver, Func<Task<string?>> invoke)
    {
        // The operation begins synchronously; CompleteAsync then runs without being awaited and
        // posts the outcome, while the caller receives BorrowedTask straight away.
        var operation = vm.NativeExecution
            .BeginNativeOperation(new ReadOnlySpan<Value>(in receiver));
        CompleteAsync(operation, invoke);
        return operation.BorrowedTask;
    }

    private static async Task CompleteAsync(
        IExecutionNativeOperation operation,
        Func<Task<string?>> invoke)
    {
        try
        {
            var message = await invoke().ConfigureAwait(false);
            // Null becomes the default Value, which SendAsync relies on; received text becomes an
            // interpreter string.
            operation.PostResult(_ => message is null ? default : Value.Str(message));
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including a receive after disconnect, is posted as cancellation, not
            // as an error.
            operation.PostCancellation();
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or WebSocketException)
        {
            // Size limits, a full queue, a concurrent receive and socket errors become runtime
            // errors carrying the original message.
            operation.PostFailure(new RuntimeError(exception.Message, SourceLocation.None));
        }
    }
}

/*
 * Queues speech requests from the VM and runs them one at a time on a dedicated background thread,
 * either speaking aloud through a playback pump or saving a wave file through the backend. Enqueue
 * validates a request, ties it to a native operation and counts it as pending; the worker reads
 * the channel, runs each item and settles it as completed, failed or cancelled through VM
 * callbacks. A shared generation counter lets RequestStop and Close invalidate every queued or
 * running item at once, since each item remembers the generation it was queued under.
 * SpeechWavWriter streams float samples into a 16-bit PCM wave file whose size fields are patched
 * on completion.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

internal sealed class SpeechSynthesiserState
{
    private readonly VM.VM _vm;
    /// <summary>
    /// Held weakly so this state does not keep the script instance alive; FireEvent and Enqueue
    /// treat a collected target as released.
    /// </summary>
    private readonly WeakReference<TelsarenInstance> _instance;
    private readonly Channel<SpeechCommand> _commands = Channel.CreateUnbounded<SpeechCommand>();
    private readonly object _gate = new();
    private readonly Thread _worker;
    /// <summary>
    /// Bumped by RequestStop and Close; an item whose stored generation no longer matches is
    /// treated as stale and settles as cancelled with no events.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Counts items accepted by Enqueue and not yet finished or discarded; IsSpeaking reads it, so
    /// every path out of the queue must decrement it exactly once.
    /// </summary>
    private int _pending;
    private int _closed;
    /// <summary>
    /// The item the worker is running, so RequestStop and Close can cancel it mid-playback.
    /// </summary>
    private SpeechWorkItem? _current;

    internal ISpeechBackend Backend { get; }
    internal string Voice { get; set; } = "";
    internal double SpeakingRate { get; set; } = 1.0;
    internal double Volume { get; set; } = 1.0;

    internal SpeechSynthesiserState(VM.VM vm, TelsarenInstance instance, ISpeechBackend backend)
    {
        _vm = vm;
        _instance = new WeakReference<TelsarenInstance>(instance);
        Backend = backend;
        _worker = new Thread(Run)
        {
            Name = "TelsarenSpeech",
            IsBackground = true,
        };
        _worker.Start();
    }

    internal bool BelongsTo(VM.VM vm) => ReferenceEquals(_vm, vm);

    internal bool IsSpeaking => Volatile.Read(in _pending) > 0;

    /// <summary>
    /// All checks and the pending increment happen under _gate, so a concurrent Close either
    /// rejects this item or sees it in the channel and discards it.
    /// </summary>
    internal void Enqueue(VM.VM vm, SpeechWorkItem item)
    {
        lock (_gate)
        {
            if (Volatile.Read(in _closed) != 0)
                throw SpeechSynthesiserMethods.Invalid("has been released.");
            if (!Backend.IsEngineAvailable)
                throw SpeechSynthesiserMethods.Invalid("requires a speech engine, but none is available on this platform.");
            if (item.Voice.Length > 0 && !Backend.IsValidVoice(item.Voice))
                throw SpeechSynthesiserMethods.Invalid($"cannot find a voice named '{item.Voice}'.");

            // The generation is captured before the item is queued; a stop issued after this point
            // makes the item stale.
            item.Generation = Volatile.Read(in _generation);
            if (!_instance.TryGetTarget(out TelsarenInstance? instance))
                throw SpeechSynthesiserMethods.Invalid("has been released.");
            // The native operation keeps the instance value alive while the item is outstanding,
            // and its cancel callback cancels the item's token.
            item.Operation = vm.NativeExecution.BeginNativeOperation(new Value[] { Value.Obj(instance) }, () => TryCancel(item));
            _ = Interlocked.Increment(ref _pending);
        }
        if (_commands.Writer.TryWrite(new SpeechCommand(item)))
            return;
        // If the channel rejects the command, the bookkeeping from above is undone so the pending
        // count and native operation do not leak.
        _ = Interlocked.Decrement(ref _pending);
        item.Operation.Cancel();
        item.Cancellation.Dispose();
    }

    internal void RequestStop()
    {
        lock (_gate)
        {
            // Incrementing first means the item the worker may be starting right now fails its
            // IsCurrent check even if it has already left the channel.
            _ = Interlocked.Increment(ref _generation);
            while (_commands.Reader.TryRead(out SpeechCommand? command))
                Discard(command.Item);
            SpeechWorkItem? current = _current;
            if (current != null) TryCancel(current);
        }
    }

    internal void Close()
    {
        lock (_gate)
        {
            // Exchange makes Close idempotent: only the first call drains the queue, posts the
            // sentinel and unregisters.
            if (Interlocked.Exchange(ref _closed, 1) != 0)
                return;
            _ = Interlocked.Increment(ref _generation);
            while (_commands.Reader.TryRead(out SpeechCommand? command))
                Discard(command.Item);
            SpeechWorkItem? current = _current;
            if (current != null) TryCancel(current);
        }
        // The sentinel is written outside the lock; the worker disposes the backend when it reads
        // it, so backend teardown happens on the worker thread.
        _ = _commands.Writer.TryWrite(SpeechCommand.Closed);
        SpeechSynthesiserMethods.RemoveActive(this);
    }

    private void Run()
    {
        ChannelReader<SpeechCommand> reader = _commands.Reader;
        // Blocks the dedicated thread synchronously on the channel; the loop ends when the reader
        // reports no more data or the closed sentinel arrives.
        while (reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
        {
            while (reader.TryRead(out SpeechCommand? command))
            {
                if (command.IsClosed)
                {
                    // Anything queued after the sentinel is discarded so each such item is still
                    // settled and uncounted.
                    while (reader.TryRead(out SpeechCommand? remaining))
                        Discard(remaining.Item);
                    Backend.Dispose();
                    return;
                }
                RunItem(command.Item!);
            }
        }
    }

    private void RunItem(SpeechWorkItem item)
    {
        string? failure = null;
        bool succeeded = false;
        try
        {
            Volatile.Write(ref _current, item);
            long generation = item.Generation;
            // A stale or already-cancelled item jumps to settle; the outer finally still runs,
            // clearing _current and decrementing _pending, and with no failure and no success it
            // settles as cancelled.
            if (!IsCurrent(generation) || item.Cancellation.IsCancellationRequested)
                goto settle;

            CancellationToken cancellation = item.Cancellation.Token;
            // Only event-mode speech raises SpeakStarted; task-mode callers observe the result
            // through the operation instead.
            if (!item.TaskMode && item.Kind == SpeechWorkKind.SpeakAloud)
                PostEvent(generation, "SpeakStarted");
            var request = new SpeechRequest(item.Text, item.Voice, item.SpeakingRate, item.Volume);
            var pump = item.Kind == SpeechWorkKind.SpeakAloud
                ? new SpeechPlaybackPump(_vm, cancellation)
                : null;
            try
            {
                if (item.Kind == SpeechWorkKind.SaveWave)
                    Backend.SaveWave(request, item.Path, cancellation);
                else
                    Backend.SpeakAloud(request, pump, cancellation);
                // A backend that returns normally after a stop still does not count as success,
                // because the generation has moved on.
                succeeded = IsCurrent(generation);
            }
            catch (OperationCanceledException)
            {
                pump?.Abort();
            }
            catch (Exception exception) when (exception is SpeechBackendException || exception is IOException || exception is InvalidOperationException)
            {
                pump?.Abort();
                failure = exception.Message;
            }
            catch (Exception exception)
            {
                pump?.Abort();
                // Unexpected exceptions with an empty message fall back to the type name so the
                // reported error is never blank.
                failure = string.IsNullOrEmpty(exception.Message) ? exception.GetType().Name : exception.Message;
            }
            finally
            {
                pump?.Dispose();
            }
        }
        finally
        {
            // Cleanup runs before settling, so by the time script code sees the outcome IsSpeaking
            // already reflects this item as finished.
            Volatile.Write(ref _current, null);
            item.Cancellation.Dispose();
            _ = Interlocked.Decrement(ref _pending);
        }

        settle:
        if (failure != null)
        {
            SettleFailed(item, item.Generation, failure);
            return;
        }
        if (succeeded)
        {
            SettleCompleted(item, item.Generation);
            return;
        }
        SettleCancelled(item);
    }

    /// <summary>
    /// Both conditions are read again at each check, so an event posted earlier is still suppressed
    /// if a stop or close lands before the VM runs the callback.
    /// </summary>
    private bool IsCurrent(long generation)
        => Volatile.Read(in _generation) == generation && Volatile.Read(in _closed) == 0;

    private void SettleCompleted(SpeechWorkItem item, long generation)
    {
        string eventName = item.Kind == SpeechWorkKind.SpeakAloud
            ? "SpeakCompleted"
            : "SaveCompleted";
        if (item.TaskMode)
        {
            // In task mode completion carries the Nothing value as the result and no event is
            // fired.
            item.Operation.PostResult(static _ => Value.NothingValue, null);
            return;
        }
        // The operation is passed along so it is cancelled in the callback's finally, after the
        // completed event has had its chance to run.
        PostEvent(generation, eventName, settleOperation: item.Operation);
    }

    private void SettleCancelled(SpeechWorkItem item)
    {
        if (item.TaskMode)
        {
            item.Operation.PostCancellation();
            return;
        }
        // Cancellation of event-mode items is deferred onto the VM through EnqueueCallback rather
        // than done from the worker thread.
        _vm.EnqueueCallback(_ => item.Operation.Cancel());
    }

    private void SettleFailed(SpeechWorkItem item, long generation, string message)
    {
        string eventName = item.Kind == SpeechWorkKind.SpeakAloud
            ? "SpeakError"
            : "SaveError";
        if (item.TaskMode)
        {
            item.Operation.PostFailure(SpeechSynthesiserMethods.Invalid(message));
            return;
        }
        // The error event carries the backend message as its one argument, and the operation is
        // cancelled even if the handler throws.
        _vm.EnqueueCallback(v =>
        {
            try
            {
                if (IsCurrent(generation))
                    FireEvent(v, eventName, message);
            }
            finally
            {
                item.Operation.Cancel();
            }
        });
    }

    private void PostEvent(long generation, string eventName, string? argument = null,
        IExecutionNativeOperation? settleOperation = null)
    {
        _vm.EnqueueCallback(v =>
        {
            try
            {
                if (IsCurrent(generation))
                    FireEvent(v, eventName, argument);
            }
            finally
            {
                settleOperation?.Cancel();
            }
        });
    }

    private void FireEvent(VM.VM v, string eventName, string? argument)
    {
        // Events for a collected or finalized instance are dropped silently.
        if (!_instance.TryGetTarget(out TelsarenInstance? instance) || instance.IsFinalized)
            return;
        Value[] arguments = argument == null ? Array.Empty<Value>() : new Value[] { Value.Str(argument) };
        ControlMethods.FireEvent(v, instance, "SpeechSynthesiser", eventName, arguments);
    }

    /// <summary>
    /// Settles an item that never ran: it undoes its pending count, cancels its operation in the
    /// mode-appropriate way and releases its token source.
    /// </summary>
    private void Discard(SpeechWorkItem? item)
    {
        if (item == null) return;
        _ = Interlocked.Decrement(ref _pending);
        if (item.TaskMode)
            item.Operation.PostCancellation();
        else
            _vm.EnqueueCallback(_ => item.Operation.Cancel());
        item.Cancellation.Dispose();
    }

    /// <summary>
    /// The native operation's cancel callback can fire after RunItem has disposed the source, so
    /// ObjectDisposedException is ignored.
    /// </summary>
    private static void TryCancel(SpeechWorkItem item)
    {
        try { item.Cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private sealed record SpeechCommand(SpeechWorkItem? Item)
    {
        /// <summary>
        /// A command with no item is the shutdown sentinel; all others carry real work.
        /// </summary>
        internal bool IsClosed => Item == null;

        internal static SpeechCommand Closed { get; } = new SpeechCommand((SpeechWorkItem?)null);
    }
}

internal sealed class SpeechWavWriter : IDisposable
{
    internal const int DefaultSampleRate = 22_050;

    private readonly FileStream _stream;
    /// <summary>
    /// 8192 bytes holds 4096 16-bit samples, so Write converts in chunks: 10000 samples go out as
    /// 4096, 4096 and 1808.
    /// </summary>
    private readonly byte[] _scratch = new byte[8192];
    private long _samples;
    /// <summary>
    /// Zero means no rate fixed yet; the first Write sets it and later writes must match.
    /// </summary>
    private int _sampleRate;
    private bool _headerWritten;
    private bool _completed;
    private bool _abandoned;

    internal SpeechWavWriter(string path)
    {
        _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
    }

    internal void Write(int sampleRate, ReadOnlySpan<float> samples)
    {
        // Once completed or abandoned, further samples are ignored rather than written.
        if (_completed || _abandoned)
            return;
        if (_sampleRate == 0)
            _sampleRate = sampleRate;
        else if (sampleRate != _sampleRate)
            throw new SpeechBackendException($"The speech engine changed its sample rate from {_sampleRate} to {sampleRate}.");
        // The header is written lazily here so it carries the engine's actual sample rate.
        WriteHeader();

        int offset = 0;
        while (offset < samples.Length)
        {
            int count = Math.Min(samples.Length - offset, _scratch.Length / sizeof(short));
            for (int i = 0; i < count; i++)
                BinaryPrimitives.WriteInt16LittleEndian(_scratch.AsSpan(i * 2), ToInt16Sample(samples[offset + i]));
            _stream.Write(_scratch, 0, count * sizeof(short));
            offset += count;
            _samples += count;
        }
    }

    internal void Complete()
    {
        if (_completed || _abandoned)
            return;
        // A save that produced no samples still gets a valid header at the default rate.
        if (!_headerWritten)
        {
            _sampleRate = DefaultSampleRate;
            WriteHeader();
        }
        // Example: 1000 samples give 2000 data bytes and a RIFF size of 2036; the checked
        // arithmetic throws rather than write a wrapped size past the 32-bit field.
        long data = checked(_samples * sizeof(short));
        Span<byte> value = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(value, checked((uint)(36L + data)));
        // Offsets 4 and 40 are the RIFF size and data size fields left as zero by WriteHeader.
        _stream.Seek(4, SeekOrigin.Begin);
        _stream.Write(value);
        BinaryPrimitives.WriteUInt32LittleEndian(value, checked((uint)data));
        _stream.Seek(40, SeekOrigin.Begin);
        _stream.Write(value);
        _stream.Flush();
        _completed = true;
    }

    internal void Abandon()
    {
        if (_abandoned)
            return;
        _abandoned = true;
        try { _stream.Close(); }
        catch { }
        // A partial file is deleted so a failed or cancelled save leaves nothing behind; errors in
        // either step are ignored.
        try { File.Delete(_stream.Name); }
        catch { }
    }

    public void Dispose()
    {
        // Disposing without Complete counts as abandonment and removes the file.
        if (!_completed && !_abandoned)
            Abandon();
        else
            _stream.Dispose();
    }

    private void WriteHeader()
    {
        if (_headerWritten)
            return;
        if (_sampleRate <= 0)
            _sampleRate = DefaultSampleRate;
        // A fixed 44-byte header for mono 16-bit PCM: 2 bytes per frame and a byte rate of rate
        // times 2, e.g. 44100 at 22050 Hz.
        Span<byte> header = stackalloc byte[44];
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(0, 4), 0x5249_4646);
        // The RIFF chunk size is unknown for a streaming writer; Complete patches it.
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(4, 4), 0);
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(8, 4), 0x5741_5645);
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(12, 4), 0x666d_7420);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(16, 4), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(20, 2), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(22, 2), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(24, 4), (uint)_sampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(28, 4), (uint)(_sampleRate * sizeof(short)));
        BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(32, 2), sizeof(short));
        BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(34, 2), 16);
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(36, 4), 0x6461_7461);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(40, 4), 0);
        _stream.Write(header);
        _headerWritten = true;
    }

    private static short ToInt16Sample(float sample)
    {
        // NaN and infinities become silence; values at or beyond ±1 clamp to the short range.
        if (float.IsNaN(sample) || float.IsInfinity(sample))
            return 0;
        if (sample <= -1f) return short.MinValue;
        if (sample >= 1f) return short.MaxValue;
        // Example: 0.5 times 32767 is 16383.5, which rounds away from zero to 16384; -0.5 gives
        // -16384.
        return (short)MathF.Round(sample * short.MaxValue, MidpointRounding.AwayFromZero);
    }
}

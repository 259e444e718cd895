using System.Diagnostics;
using System.Threading.Channels;
using Telsaren.VM;

namespace Telsaren.Host.Web;

/// <summary>One VM that the scheduler runs in turns: a session's runtime or a request-service isolate.</summary>
internal interface IWebVmSchedulerIsolate
{
    long QueuedAtTimestamp { get; }
    bool IsPausedForDebugging { get; }

    /// <summary>Runs one turn; true when the isolate faulted during it.</summary>
    bool RunSchedulerTurn(int maximumMailboxItems);

    void CompleteSchedulerTurn();
    void FailScheduler(Exception error);
    void RequestTurnTimeout(TimeSpan turnDuration);
}

/// <summary>
/// Runs isolate turns on a fixed set of worker threads, one turn of an isolate at a time. A turn
/// that outlasts <see cref="MaximumTurnDuration"/> (and is not paused in the debugger) is reported
/// to its isolate, which stops itself.
/// </summary>
public sealed class WebVmScheduler : IAsyncDisposable
{
    private const int MaximumMailboxItemsPerTurn = 32;
    private readonly Channel<IWebVmSchedulerIsolate> _ready;
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task[] _workers;

    public WebVmScheduler(int workerCount = 0, int queueCapacity = 4096, TimeSpan? maximumTurnDuration = null)
    {
        MaximumTurnDuration = maximumTurnDuration ?? TimeSpan.FromSeconds(2);
        _ready = Channel.CreateBounded<IWebVmSchedulerIsolate>(new BoundedChannelOptions(queueCapacity)
        {
            SingleReader = false,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
        });
        var count = workerCount > 0 ? workerCount : Math.Max(2, Environment.ProcessorCount);
        _workers = Enumerable.Range(0, count)
            .Select(_ => Task.Factory.StartNew(WorkLoopAsync, CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap())
            .ToArray();
    }

    public TimeSpan MaximumTurnDuration { get; }

    internal bool TrySchedule(IWebVmSchedulerIsolate isolate)
        => !_stopping.IsCancellationRequested && _ready.Writer.TryWrite(isolate);

    internal async Task<bool> ScheduleWhenAvailableAsync(IWebVmSchedulerIsolate isolate)
    {
        try
        {
            await _ready.Writer.WriteAsync(isolate, _stopping.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is OperationCanceledException or ChannelClosedException)
        {
            return false;
        }
    }

    internal static string DescribeDuration(TimeSpan duration)
        => duration.TotalSeconds >= 1
            ? $"{duration.TotalSeconds:0.###} s"
            : $"{duration.TotalMilliseconds:0} ms";

    private async Task WorkLoopAsync()
    {
        while (await _ready.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            while (_ready.Reader.TryRead(out var isolate))
                RunTurn(isolate);
        }
    }

    private void RunTurn(IWebVmSchedulerIsolate isolate)
    {
        using var watchdog = new Timer(static state =>
        {
            var (target, started, limit) = ((IWebVmSchedulerIsolate, long, TimeSpan))state!;
            if (!target.IsPausedForDebugging)
                target.RequestTurnTimeout(Stopwatch.GetElapsedTime(started));
        }, (isolate, Stopwatch.GetTimestamp(), MaximumTurnDuration), MaximumTurnDuration, Timeout.InfiniteTimeSpan);
        try
        {
            isolate.RunSchedulerTurn(MaximumMailboxItemsPerTurn);
        }
        catch (Exception exception)
        {
            isolate.FailScheduler(exception);
        }
        finally
        {
            watchdog.Dispose();
            isolate.CompleteSchedulerTurn();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_stopping.IsCancellationRequested) return;
        _stopping.Cancel();
        _ready.Writer.TryComplete();
        // A worker stuck in a turn's native call is waited for at most 5 s, as an isolate is. The
        // token source stays undisposed then, since that worker still schedules when it returns.
        try { await Task.WhenAll(_workers).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (TimeoutException) { return; }
        _stopping.Dispose();
    }
}

/// <summary>Runs the VM's blocking operations (database calls and the like) on the thread pool, a bounded number at once.</summary>
public sealed class WebBlockingOperationScheduler(int maximumConcurrency = 64) : IBlockingOperationScheduler
{
    private readonly SemaphoreSlim _slots = new(maximumConcurrency, maximumConcurrency);

    public bool TrySchedule(Action operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (!_slots.Wait(0)) return false;
        return ThreadPool.QueueUserWorkItem(state =>
        {
            try { state(); }
            finally { _slots.Release(); }
        }, operation, preferLocal: false);
    }
}

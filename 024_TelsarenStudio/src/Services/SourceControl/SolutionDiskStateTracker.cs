/*
 * Tracks the last known on-disk snapshot of a solution and turns file-system events under its root
 * folder into change hints. AdoptBaseline, or EstablishBaselineAsync, which captures a snapshot
 * first, must run before CompareWithBaselineAsync, which otherwise throws. Each adoption replaces
 * the watcher with one for the new root. The lock guards the baseline, the overflow flag and the
 * watcher, while the write counter uses Interlocked operations, so write scopes can open and close
 * on any thread without the lock.
 */
using Telsaren.Studio.IO;

namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// Keeps the on-disk snapshot of the open solution that Studio last read or wrote, and watches
/// the solution folder so a change made outside Studio is hinted. Changes made while a Studio
/// write is open are not hinted; a watcher overflow is remembered until the next comparison.
/// </summary>
internal sealed class SolutionDiskStateTracker : ISolutionDiskStateTracker
{
    /// <summary>
    /// Guards the baseline, the overflow flag and the watcher, which both callers and the watcher's
    /// event threads touch.
    /// </summary>
    private readonly object _lock = new();
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Number of open write scopes. Hints are dropped while it is above zero, so overlapping writes
    /// stay silent until the last scope ends.
    /// </summary>
    private int _studioWrites;
    /// <summary>
    /// Set by the watcher's Error event and handed to CompareTo by the next comparison, which also
    /// clears it.
    /// </summary>
    private bool _watcherOverflow;
    private bool _disposed;

    public event EventHandler<SolutionDiskChangeHint>? ChangeHinted;

    /// <summary>
    /// Stays null until the first adoption, despite its non-nullable type; CompareWithBaselineAsync
    /// checks for that.
    /// </summary>
    public SolutionDiskSnapshot Baseline { get; private set; } = null!;

    public void AdoptBaseline(SolutionDiskSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_lock)
        {
            Baseline = snapshot;
            // An overflow seen before this baseline no longer applies to it, so the flag is
            // cleared together with the swap.
            _watcherOverflow = false;
            Watch(snapshot.RootPath);
        }
    }

    public async Task EstablishBaselineAsync(string solutionPath, CancellationToken cancellationToken = default) =>
        AdoptBaseline(await SolutionDiskSnapshot.CaptureAsync(solutionPath, cancellationToken: cancellationToken).ConfigureAwait(false));

    public async Task<SolutionDiskComparison> CompareWithBaselineAsync(CancellationToken cancellationToken = default)
    {
        SolutionDiskSnapshot baseline;
        bool overflow;
        lock (_lock)
        {
            // The baseline is taken and the flag is read and cleared under one lock, so an error
            // raised after this point is kept for the following comparison.
            baseline = Baseline ?? throw new InvalidOperationException("No solution baseline has been established.");
            overflow = _watcherOverflow;
            _watcherOverflow = false;
        }
        // The capture runs outside the lock because C# does not allow an await inside a lock
        // statement.
        var current = await SolutionDiskSnapshot.CaptureAsync(baseline.SolutionPath, baseline, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return baseline.CompareTo(current, overflow);
    }

    public IDisposable BeginStudioWrite()
    {
        // The counter goes up before the scope object exists, so hints are already suppressed when
        // this returns. They resume only once the returned object is disposed.
        Interlocked.Increment(ref _studioWrites);
        return new StudioWrite(this);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    private void Watch(string rootPath)
    {
        // After Dispose no watcher is created, even if a baseline is adopted later.
        if (_disposed)
            return;
        // The old watcher is disposed first so that events for the previous root stop. If the new
        // root does not exist, no watcher remains and no hints are raised.
        _watcher?.Dispose();
        _watcher = null;
        if (!Directory.Exists(rootPath))
            return;
        var watcher = new FileSystemWatcher(rootPath) { IncludeSubdirectories = true };
        watcher.Changed += OnChanged;
        watcher.Created += OnChanged;
        watcher.Deleted += OnChanged;
        watcher.Renamed += OnChanged;
        // Any watcher error sets the flag and raises a hint with a null path, meaning no single
        // file.
        watcher.Error += (_, _) =>
        {
            lock (_lock)
                _watcherOverflow = true;
            Hint(null);
        };
        watcher.EnableRaisingEvents = true;
        _watcher = watcher;
    }

    private void OnChanged(object sender, FileSystemEventArgs e) => Hint(e.FullPath);

    private void Hint(string? path)
    {
        // Events arriving during a write scope are dropped, not queued.
        if (Volatile.Read(ref _studioWrites) > 0 || _disposed)
            return;
        ChangeHinted?.Invoke(this, new SolutionDiskChangeHint(path));
    }

    private sealed class StudioWrite(SolutionDiskStateTracker owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: only the first call decrements, so disposing
            // twice cannot undercount open writes.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Interlocked.Decrement(ref owner._studioWrites);
        }
    }
}

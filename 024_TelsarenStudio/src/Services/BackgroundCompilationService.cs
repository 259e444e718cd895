using System;
using System.Collections.Generic;
using System.Threading;
using Telsaren.Studio.Models;
using Telsaren.Compiler;
using Telsaren.Testing;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// Debounced background compilation scheduler.
/// Each completed pass reports diagnostics, errors, warnings, and the type-check result of the same compile.
/// Callers must supply a monotonically increasing generation; results from stale generations are discarded.
/// </summary>
public class BackgroundCompilationService : IDisposable
{
    /// <summary>
    /// Default debounce delay used when NotifySourceChanged gets no explicit delay.
    /// </summary>
    private const int DebounceMs = 300;

    /// <summary>Latest type-check result, updated after each compile.</summary>
    public TypeCheckResult LatestResult { get; private set; }

    /// <summary>Fires when a background compile completes with a type-check result.</summary>
    public event Action<long, TypeCheckResult> TypeCheckCompleted;

    /// <summary>Fires when errors are updated.</summary>
    public event Action<long, List<CompilationError>> ErrorsUpdated;

    /// <summary>Fires when warnings are updated.</summary>
    public event Action<long, List<CompilationError>> WarningsUpdated;

    /// <summary>Fires with the full compile result.</summary>
    public event Action<long, MultiFileCompiler.CompileResult> DiagnosticsUpdated;

    /// <summary>Fires when pragma info is updated.</summary>
    public event Action<long, List<MultiFileCompiler.PragmaInfo>> PragmasUpdated;

    // ── Private ──

    private readonly object _lock = new();
    /// <summary>
    /// Optional replacement compile function; when null, MultiFileCompiler.Compile is used
    /// directly.
    /// </summary>
    private readonly BackgroundCompilationRunner _compile;
    /// <summary>
    /// Belongs to the compile currently running; notify, cancel and dispose all cancel it.
    /// </summary>
    private CancellationTokenSource _cts;
    private Timer _debounceTimer;
    private List<(string source, string name)> _pendingSources;
    private IReadOnlyDictionary<string, string> _pendingAnalyserSources;
    private IReadOnlyDictionary<string, List<NestedSourceSegment>> _pendingNestedSegments;
    private IReadOnlyList<EventHandlerSourceInfo> _pendingEventHandlerSources;
    private IBuiltInApiCatalog _pendingBuiltInApiCatalog;
    private IReadOnlyList<CompilationError> _pendingPreflightErrors;
    private CompilationTargetKind _pendingTargetKind;
    private CompilationTargetOS? _pendingTargetOS;
    /// <summary>
    /// Generation of the stored pending inputs, or 0 when nothing is pending.
    /// </summary>
    private long _pendingGeneration;
    /// <summary>
    /// Highest generation accepted so far; calls with a smaller one are ignored and results from
    /// other generations are not published.
    /// </summary>
    private long _latestGeneration;
    private bool _disposed;
    /// <summary>
    /// Leaves the compile hook null, so the built-in compiler is used.
    /// </summary>
    public BackgroundCompilationService() { }

    internal BackgroundCompilationService(BackgroundCompilationRunner compile)
    {
        _compile = compile;
    }

    /// <summary>
    /// Schedules a compile with debounce. Restarts the debounce timer on each call.
    /// </summary>
    /// <param name="analyserSources">
    /// Separate analysis-only sources.
    /// </param>
    public void NotifySourceChanged(long generation,
        List<(string source, string name)> sources,
        IReadOnlyDictionary<string, string> analyserSources = null,
        IReadOnlyDictionary<string, List<NestedSourceSegment>> nestedSegments = null,
        IReadOnlyList<EventHandlerSourceInfo> eventHandlerSources = null,
        IBuiltInApiCatalog builtInApiCatalog = null,
        IReadOnlyList<CompilationError> preflightErrors = null,
        TimeSpan? debounceDelay = null,
        CompilationTargetKind targetKind = CompilationTargetKind.None,
        CompilationTargetOS? targetOS = null)
    {
        lock (_lock)
        {
            // An equal generation is accepted and replaces the pending inputs; with latest 5, a
            // call with 4 is ignored and a call with 5 reschedules.
            if (generation < _latestGeneration)
                return;

            // The running compile is cancelled at once rather than after the debounce, since its
            // inputs are now out of date.
            _cts?.Cancel();
            _latestGeneration = generation;
            _pendingSources = sources;
            _pendingAnalyserSources = analyserSources;
            _pendingNestedSegments = nestedSegments;
            _pendingEventHandlerSources = eventHandlerSources;
            // A missing catalog is replaced with the application catalog.
            _pendingBuiltInApiCatalog = builtInApiCatalog ?? Telsaren.StdLib.StdLibMetadata.ApplicationCatalog;
            _pendingPreflightErrors = preflightErrors;
            _pendingTargetKind = targetKind;
            _pendingTargetOS = targetOS;
            _pendingGeneration = generation;

            _debounceTimer?.Dispose();
            // One-shot timer with no period, recreated on each call; three calls 100 ms apart with
            // a 300 ms delay give one compile about 300 ms after the last.
            _debounceTimer = new Timer(OnDebounceElapsed, null, debounceDelay ?? TimeSpan.FromMilliseconds(DebounceMs), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Cancels any pending compilation without scheduling a new one.
    /// </summary>
    public void CancelPending(long generation)
    {
        lock (_lock)
        {
            // Recording the generation as latest also stops an older running compile from
            // publishing its results.
            if (generation < _latestGeneration)
                return;

            _latestGeneration = generation;
            _pendingSources = null;
            _pendingAnalyserSources = null;
            _pendingNestedSegments = null;
            _pendingEventHandlerSources = null;
            _pendingBuiltInApiCatalog = null;
            _pendingPreflightErrors = null;
            _pendingTargetKind = CompilationTargetKind.None;
            _pendingTargetOS = null;
            _pendingGeneration = 0;
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            _cts?.Cancel();
        }
    }

    private void OnDebounceElapsed(object state)
    {
        List<(string source, string name)> sources;
        IReadOnlyDictionary<string, string> analyserSources;
        IReadOnlyDictionary<string, List<NestedSourceSegment>> nestedSegments;
        IReadOnlyList<EventHandlerSourceInfo> eventHandlerSources;
        IBuiltInApiCatalog builtInApiCatalog;
        IReadOnlyList<CompilationError> preflightErrors;
        CompilationTargetKind targetKind;
        CompilationTargetOS? targetOS;
        long generation;
        CancellationTokenSource cts;

        lock (_lock)
        {
            // Nothing runs after disposal, or when the pending inputs were already taken or
            // cancelled before this callback fired.
            if (_disposed || _pendingSources == null)
                return;

            // The previous pass is cancelled and its source disposed before the new source becomes
            // the current one.
            _cts?.Cancel();
            _cts?.Dispose();
            cts = new CancellationTokenSource();
            _cts = cts;

            // Inputs are taken and cleared under the lock, so a late second timer callback finds
            // nothing to compile.
            sources = _pendingSources;
            analyserSources = _pendingAnalyserSources;
            nestedSegments = _pendingNestedSegments;
            eventHandlerSources = _pendingEventHandlerSources;
            builtInApiCatalog = _pendingBuiltInApiCatalog;
            preflightErrors = _pendingPreflightErrors;
            targetKind = _pendingTargetKind;
            targetOS = _pendingTargetOS;
            generation = _pendingGeneration;
            _pendingSources = null;
            _pendingAnalyserSources = null;
            _pendingNestedSegments = null;
            _pendingEventHandlerSources = null;
            _pendingBuiltInApiCatalog = null;
            _pendingPreflightErrors = null;
            _pendingTargetKind = CompilationTargetKind.None;
            _pendingTargetOS = null;
            _pendingGeneration = 0;
        }

        long capturedGeneration = generation;
        var capturedSources = sources;
        var capturedAnalysers = analyserSources;
        var capturedNestedSegments = nestedSegments;
        var capturedEventHandlers = eventHandlerSources;
        var capturedBuiltInApiCatalog = builtInApiCatalog ?? Telsaren.StdLib.StdLibMetadata.ApplicationCatalog;
        // The compile runs outside the lock, so new notifications can be queued while it works.
        RunCompilation(capturedGeneration, capturedSources, capturedAnalysers,
            capturedNestedSegments, capturedEventHandlers, capturedBuiltInApiCatalog,
            preflightErrors, cts.Token, targetKind, targetOS);
    }

    private void RunCompilation(long generation, List<(string source, string name)> sources,
        IReadOnlyDictionary<string, string> analyserSources,
        IReadOnlyDictionary<string, List<NestedSourceSegment>> nestedSegments,
        IReadOnlyList<EventHandlerSourceInfo> eventHandlerSources,
        IBuiltInApiCatalog builtInApiCatalog,
        IReadOnlyList<CompilationError> preflightErrors, CancellationToken ct,
        CompilationTargetKind targetKind = CompilationTargetKind.None,
        CompilationTargetOS? targetOS = null)
    {
        try
        {
            // Standard library metadata is registered on first use, detected by the absence of the
            // Object type.
            if (!BuiltInTypeRegistry.Instance.HasType("Object"))
                Telsaren.StdLib.StdLibMetadata.Register();
            // With no target OS given, the local machine's OS is used.
            var effectiveTargetOS = targetOS ?? BuildTargetInfo.GetLocalTargetOS();

            // The hook receives the effective target OS and kind directly but not the catalog.
            var result = _compile != null
                ? _compile(
                    sources,
                    analyserSources,
                    nestedSegments,
                    eventHandlerSources,
                    preflightErrors,
                    targetKind,
                    effectiveTargetOS,
                    ct)
                : MultiFileCompiler.Compile(
                    sources,
                    ct,
                    analyserSources,
                    nestedSegments,
                    builtInApiCatalog: builtInApiCatalog,
                    options: CompilationOptions.DebugBuild with
                    {
                        Target = targetKind,
                        TargetOS = effectiveTargetOS
                    },
                    eventHandlerSources: eventHandlerSources,
                    preflightDiagnostics: preflightErrors);

            // Results are dropped when the pass was cancelled or superseded, so listeners only see
            // the newest generation.
            if (ct.IsCancellationRequested || !IsLatestGeneration(generation))
                return;

            // LatestResult changes only when the compile produced a type-check result.
            if (result.TypeCheckResult != null)
            {
                LatestResult = result.TypeCheckResult;
                TypeCheckCompleted?.Invoke(generation, result.TypeCheckResult);
            }

            DiagnosticsUpdated?.Invoke(generation, result);
            ErrorsUpdated?.Invoke(generation, result.Errors);
            // Listeners always get a list of warnings, empty when the compiler returned none.
            WarningsUpdated?.Invoke(generation, result.Warnings ?? new List<CompilationError>());

            if (result.Pragmas != null)
                PragmasUpdated?.Invoke(generation, result.Pragmas);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Disposal runs once; later timer callbacks return early because of the disposed flag.
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }

    private bool IsLatestGeneration(long generation)
    {
        // Generation 0 never counts as latest, so a pass with generation 0 never publishes.
        lock (_lock)
            return generation > 0 && generation == _latestGeneration;
    }
}

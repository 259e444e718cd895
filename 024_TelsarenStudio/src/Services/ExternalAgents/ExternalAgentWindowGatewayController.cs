/*
 * Runs one window's external-agent gateway and keeps it in line with two inputs: the open solution
 * and the preference that allows external agents. SetSolution and preference changes bump a
 * generation counter and queue RefreshAsync. Refreshes run one at a time under a semaphore. A
 * refresh starts a new gateway, stops the old one, or leaves a current one in place. The gateway's
 * connection and activity events are mirrored into lock-guarded collections that the static
 * registry reads. Disposal is idempotent and shared by Dispose and DisposeAsync.
 */
using Telsaren.Studio.Automation.ExternalAgents;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Automation;

namespace Telsaren.Studio.Services.ExternalAgents;

internal sealed class ExternalAgentWindowGatewayController : IDisposable, IAsyncDisposable
{
    public const int MaximumActivityEntries = 100;

    private readonly object _stateGate = new();
    private readonly ExternalAgentPairingStore _pairingStore;
    private readonly ExternalAgentPaths _paths;
    private readonly IStudioAutomationService _automationService;
    private readonly string _instanceId = Guid.NewGuid().ToString("D");
    private readonly Queue<ExternalAgentActivityEntry> _activity = [];
    private readonly Dictionary<string, ExternalAgentConnectionSummary> _connections = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes refreshes and shutdown, and guards _gateway and _gatewayGeneration, which are not
    /// protected by _stateGate.
    /// </summary>
    private readonly SemaphoreSlim _transition = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();

    private TelsarenSolution? _solution;
    private ExternalAgentGatewayServer? _gateway;
    /// <summary>
    /// The generation the running gateway was started for. -1 means no gateway is running.
    /// </summary>
    private int _gatewayGeneration = -1;
    private bool _enabled;
    private bool _disposed;
    /// <summary>
    /// Bumped on every change of solution or preference. A refresh compares the value it captured
    /// against this counter to tell whether its view is stale.
    /// </summary>
    private int _generation;
    private Task? _disposeTask;

    public ExternalAgentWindowGatewayController(
        IStudioAutomationService automationService,
        ExternalAgentPairingStore? pairingStore = null,
        ExternalAgentPaths? paths = null)
    {
        _automationService = automationService
            ?? throw new ArgumentNullException(nameof(automationService));
        _pairingStore = pairingStore ?? ExternalAgentServices.PairingStore;
        _paths = paths ?? ExternalAgentServices.Paths;
        // The starting value comes from saved preferences. Later changes arrive through the
        // Changed event subscribed below.
        _enabled = PreferencesService.Load().AllowExternalAgents;

        PreferencesService.Changed += OnPreferencesChanged;
        ExternalAgentServices.Register(this);
    }

    public event EventHandler<ExternalAgentConnectionChangedEventArgs>? ConnectionChanged;
    public event EventHandler<ExternalAgentActivityEntry>? ActivityRecorded;
    public event EventHandler? StateChanged;

    public int ConnectionCount
    {
        get
        {
            lock (_stateGate)
                return _connections.Count;
        }
    }

    public bool IsListening => _gateway?.EndpointAddress is not null;
    public string? LastError { get; private set; }

    public ExternalAgentActivityEntry[] GetActivitySnapshot()
    {
        lock (_stateGate)
            return [.. _activity];
    }

    public void ClearActivity()
    {
        lock (_stateGate)
            _activity.Clear();

        ExternalAgentServices.NotifyStateChanged();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public ExternalAgentConnectionSummary[] GetConnectionSnapshot()
    {
        lock (_stateGate)
            return [.. _connections.Values];
    }

    public void SetSolution(TelsarenSolution? solution)
    {
        lock (_stateGate)
        {
            if (_disposed)
                return;

            _solution = solution;
            // Every assignment bumps the generation, even if the same solution is set again, so
            // the next refresh rebuilds the gateway.
            _generation++;
        }

        QueueRefresh();
    }

    internal async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        int generation;
        lock (_stateGate)
        {
            if (_disposed)
                return;
            // The generation is captured before waiting for the semaphore, so changes that arrive
            // while waiting are detected.
            generation = _generation;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetime.Token);

        // The wait sits outside the try, so Release runs only when the semaphore was actually
        // acquired. Cancellation caused by disposal inside the try is swallowed below, while
        // cancellation from the caller's token propagates.
        await _transition.WaitAsync(linked.Token);
        try
        {
            TelsarenSolution? solution;
            bool enabled;
            lock (_stateGate)
            {
                // A newer change has queued its own refresh, which will do the work. For example,
                // this call captured 3 and SetSolution moved the counter to 4 while it waited, so
                // it returns and the refresh that captured 4 proceeds.
                if (generation != _generation)
                    return;

                solution = _solution;
                enabled = _enabled;
            }

            // The gateway is already running for exactly this generation, so nothing needs to
            // change.
            if (enabled && solution is not null
                && _gateway is not null
                && _gatewayGeneration == generation)
            {
                return;
            }

            // Any gateway left from an older generation is stopped before a new one starts, so two
            // gateways never run at once.
            await StopGatewayAsync();
            LastError = null;

            if (!enabled || solution is null)
            {
                ExternalAgentServices.NotifyStateChanged();
                StateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            var gateway = new ExternalAgentGatewayServer(
                _pairingStore,
                _paths,
                _automationService,
                _instanceId,
                StudioBuildInfo.Version,
                solution.Id,
                solution.Name);

            gateway.ConnectionChanged += OnConnectionChanged;
            gateway.ActivityRecorded += OnActivityRecorded;

            try
            {
                await gateway.StartAsync(linked.Token);
                // The gateway is recorded only after a successful start. A failed start leaves
                // _gateway null and _gatewayGeneration at -1.
                _gateway = gateway;
                _gatewayGeneration = generation;
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested)
            {
                gateway.ConnectionChanged -= OnConnectionChanged;
                gateway.ActivityRecorded -= OnActivityRecorded;
                await gateway.DisposeAsync();
                throw;
            }
            catch (Exception)
            {
                gateway.ConnectionChanged -= OnConnectionChanged;
                gateway.ActivityRecorded -= OnActivityRecorded;
                await gateway.DisposeAsync();
                // A startup failure does not propagate. It is reported through LastError and the
                // state events raised below.
                LastError = "Telsaren Studio could not start the local external-agent gateway.";
            }

            ExternalAgentServices.NotifyStateChanged();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            _transition.Release();
        }
    }

    public Task DisconnectAllAsync()
    {
        return _gateway?.DisconnectAllAsync(
            "studio_disabled",
            "External-agent access was disabled in Telsaren Studio.") ?? Task.CompletedTask;
    }

    public Task DisconnectClientAsync(string clientId)
    {
        return _gateway?.DisconnectClientAsync(
            clientId,
            "gateway_unavailable",
            "This external-agent connection was disconnected in Telsaren Studio.") ?? Task.CompletedTask;
    }

    private void OnPreferencesChanged(Preferences preferences)
    {
        lock (_stateGate)
        {
            if (_enabled == preferences.AllowExternalAgents)
                return;

            _enabled = preferences.AllowExternalAgents;
            _generation++;
        }
        QueueRefresh();
    }

    private void QueueRefresh()
    {
        // The refresh runs without being awaited. The faulted-only continuation reads the
        // exception so that it is observed and not reported as unhandled.
        _ = RefreshAsync().ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void OnConnectionChanged(
        object? sender,
        ExternalAgentConnectionChangedEventArgs e)
    {
        lock (_stateGate)
        {
            if (e.IsConnected)
            {
                // Entries are keyed by connection id. The label falls back to "Untitled Solution"
                // when no solution is set.
                _connections[e.ConnectionId] = new ExternalAgentConnectionSummary(
                    e.ClientId,
                    e.ClientDisplayName,
                    e.ConnectionId,
                    _solution?.Name ?? "Untitled Solution");
            }
            else
            {
                _connections.Remove(e.ConnectionId);
            }
        }

        ConnectionChanged?.Invoke(this, e);
        ExternalAgentServices.NotifyStateChanged();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnActivityRecorded(object? sender, ExternalAgentActivityEntry e)
    {
        lock (_stateGate)
        {
            _activity.Enqueue(e);
            // The queue keeps the newest 100 entries; the 101st enqueue drops the oldest.
            while (_activity.Count > MaximumActivityEntries)
                _activity.Dequeue();
        }

        ActivityRecorded?.Invoke(this, e);
        ExternalAgentServices.NotifyStateChanged();
    }

    private async Task StopGatewayAsync()
    {
        if (_gateway is null)
            return;

        // The fields are cleared before any await, so IsListening and the disconnect methods no
        // longer see the gateway that is shutting down.
        var gateway = _gateway;
        _gateway = null;
        _gatewayGeneration = -1;
        lock (_stateGate)
            _connections.Clear();

        // The handlers are detached first, so events raised while the gateway disposes cannot add
        // connections or activity back.
        gateway.ConnectionChanged -= OnConnectionChanged;
        gateway.ActivityRecorded -= OnActivityRecorded;
        gateway.BeginShutdown();
        await gateway.DisposeAsync();
        ExternalAgentServices.NotifyStateChanged();
    }

    public void Dispose()
    {
        _ = EnsureDisposeTask().ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    public ValueTask DisposeAsync() => new(EnsureDisposeTask());

    private Task EnsureDisposeTask()
    {
        TaskCompletionSource completion;
        lock (_stateGate)
        {
            // Later calls receive the same task, so disposal runs only once.
            if (_disposeTask is not null)
                return _disposeTask;

            _disposed = true;
            // Continuations run asynchronously, so callers awaiting disposal do not run inline
            // inside SetResult.
            completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeTask = completion.Task;
        }

        PreferencesService.Changed -= OnPreferencesChanged;
        ExternalAgentServices.Unregister(this);
        // Cancelling the lifetime ends a refresh that is waiting or starting. Setting _disposed
        // above stops new refreshes from doing work.
        _lifetime.Cancel();
        _gateway?.BeginShutdown();

        _ = CompleteDisposeAsync(completion);
        return completion.Task;
    }

    private async Task CompleteDisposeAsync(TaskCompletionSource completion)
    {
        try
        {
            await DisposeAsyncCore();
            completion.SetResult();
        }
        catch (Exception exception)
        {
            completion.SetException(exception);
        }
    }

    private async Task DisposeAsyncCore()
    {
        try
        {
            // Waiting for the semaphore lets any refresh in progress finish before the gateway is
            // stopped for the last time.
            await _transition.WaitAsync();
            try
            {
                await StopGatewayAsync();
            }
            finally
            {
                _transition.Release();
            }
        }
        finally
        {
            // These are disposed only after the semaphore has been released.
            _transition.Dispose();
            _lifetime.Dispose();
        }
    }
}

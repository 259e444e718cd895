/*
 * Runs a native iOS app on a simulator or device, from upfront validation through deployment to
 * teardown. RunAsync checks the host, the debugger pairing and the target ID, and requires a
 * readiness report that matches the deployment context. It then hands the deployment to
 * MobileDeploymentPipeline and watches the launched PID. With a debugger attached, it also waits
 * for the debugger to connect and report termination. _gate serialises the active run and its stop
 * flag, so only one run is live per coordinator. Stop cancels that run from any thread. Teardown
 * always disposes the phases and terminates any launched process, using simctl or devicectl.
 */
using System.Diagnostics;
using System.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.ViewModels;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// The constructor's optional delegates replace deployment, waiting, termination and presentation;
/// leaving them null selects the real tool-backed behaviour.
/// </summary>
sealed class MobileSimulatorRunCoordinator
{
    /// <summary>
    /// Builds the phases object for one run; RunAsync calls it once per run and disposes the result
    /// if it is IDisposable.
    /// </summary>
    private readonly Func<TelsarenFunction, MobileSimulatorRunRequest, BuildSettings, ProjectMetadata,
        IMobileDeploymentPhases> _phases;
    private readonly Func<MobileSimulatorRunRequest, int, CancellationToken, Task<int>> _wait;
    private readonly Func<MobileSimulatorRunRequest, int, CancellationToken, Task> _terminate;
    private readonly Func<MobileSimulatorRunRequest, CancellationToken, Task> _presentSimulator;
    /// <summary>
    /// Guards _active and _stopped, which Stop and RunAsync touch from different threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// True only when no phase factory was injected; it enables the macOS host check and real
    /// simulator presentation.
    /// </summary>
    private readonly bool _real;
    private readonly TimeSpan _connectionDeadline;
    /// <summary>
    /// The linked token source of the run in progress, or null when idle; its presence blocks a
    /// second concurrent run.
    /// </summary>
    private CancellationTokenSource? _active;
    private bool _stopped;
    /// <summary>
    /// Set by WaitForExit for simulator runs so Terminate can confirm the PID still names the same
    /// process by comparing start times.
    /// </summary>
    private Process? _ownedProcess;
    private DateTime _ownedStartTime;

    internal MobileSimulatorRunCoordinator(
        Func<TelsarenFunction, MobileSimulatorRunRequest, BuildSettings, ProjectMetadata,
        IMobileDeploymentPhases>? phases = null,
        Func<MobileSimulatorRunRequest, int, CancellationToken, Task<int>>? wait = null,
        Func<MobileSimulatorRunRequest, int, CancellationToken, Task>? terminate = null,
        TimeSpan? connectionDeadline = null,
        Func<MobileSimulatorRunRequest, CancellationToken, Task>? presentSimulator = null)
    {
        _real = phases == null;
        _phases = phases ?? ((function, request, settings, metadata) => new MobileSimulatorDeploymentPhases(
            function, request.Manifest, request.RuntimeAssetsPath,
            request.SimulatorId, request.Fingerprint, request.RevalidateFingerprint,
            settings, metadata, null, true));
        _wait = wait ?? WaitForExit;
        _terminate = terminate ?? Terminate;
        _connectionDeadline = connectionDeadline ?? MobileSimulatorDebugSession.ConnectionDeadline;
        // Injected phases get a no-op presentation unless one is supplied, so tests never open the
        // real Simulator window.
        _presentSimulator = presentSimulator ?? (_real ? new MobileSimulatorPresentation(null, null).OpenAsync :
            (_, _) => Task.CompletedTask);
    }

    /// <summary>
    /// Sets the stop flag before cancelling, so RunAsync reports the run as cancelled rather than
    /// as a failed exit.
    /// </summary>
    internal void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            _active?.Cancel();
        }
    }

    internal async Task<RunResult> RunAsync(TelsarenFunction function, MobileSimulatorRunRequest request,
        RemoteDebugSession? debugger, BuildSettings settings, ProjectMetadata metadata,
        Action? onStarted, Action<string>? infrastructureOutput,
        IProgress<string>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request.Authorisation);
        // The tool context must report osx even when phases are injected; the real host OS is
        // checked only for real runs.
        if ((_real && !OperatingSystem.IsMacOS()) ||
            request.Deployment.Context.Tools.OperatingSystem != "osx")
            return Error("mob.host.os.unsupported", "Native iOS Run requires a Mac. Select Mobile Preview explicitly to run locally.");
        // A debug identity and a debugger session must be supplied together; either one alone is
        // rejected.
        if (debugger == null && request.Deployment.Debug != null)
            return Error("mob.debug.start.failed", "A debug launch requires Studio's authenticated debugger session.");
        if (debugger != null && request.Deployment.Debug == null)
            return Error("mob.debug.start.failed", "The simulator run did not receive its debug launch identity.");
        var context = request.Deployment.Context; var report = request.Report.Context;
        // Simulators need a GUID, while devices need 9 to 64 hex digits or dashes; for example, a
        // 25-character ID such as 00008101-001A2B3C4D5E001E passes.
        bool validTarget = context.Target != MobileExecutionTarget.IosDevice
            ? Guid.TryParse(request.SimulatorId, out _)
            : request.SimulatorId.Length is
                > 8 and <= 64 && request.SimulatorId.All(character =>
                    char.IsAsciiHexDigit(character) || character == '-');
        // Every identifying field of the readiness report must equal the deployment context, and
        // the report must be authoritative for this session and fingerprint.
        if (context.Target is not (MobileExecutionTarget.IosSimulator or MobileExecutionTarget.IosDevice) ||
            !validTarget ||
            report.SolutionId != context.SolutionId || report.ProjectId != context.ProjectId ||
            report.Target != context.Target || report.Configuration != context.Configuration ||
            report.Operation != context.Operation ||
            report.CompatibilityMetadata.Revision != context.CompatibilityMetadata.Revision ||
            !request.Report.IsAuthoritativeForOperation(
                context.StudioSessionId, request.Fingerprint))
            return Error("mob.setup.incomplete",
                "The selected iOS target needs a current readiness check for this project. " +
                "Open Mobile Setup and recheck.");
        // Cancelling this linked source, through Stop or the caller's token, stops every later
        // await in the run.
        using var owned = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_gate)
        {
            if (_active != null)
                return Error("mob.setup.incomplete", "A native iOS run is already active.");
            // Clearing _stopped here discards a Stop call made while no run was active.
            _active = owned; _stopped = false;
        }
        int? pid = null; IMobileDeploymentPhases? phases = null; RunResult? result = null;
        // Continuations run asynchronously, so a debugger raising Terminated on its own thread
        // does not resume this method inline.
        var terminal = new TaskCompletionSource<(int code, string? error)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void OnTerminated(int code, string? error) => terminal.TrySetResult((code, error));
        if (debugger != null) debugger.Terminated += OnTerminated;
        try
        {
            result = await RunDeploymentAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (owned.IsCancellationRequested)
        {
            // Cancellation counts as a clean cancel only when this run's own token fired; any
            // other OperationCanceledException is reported as a launch failure.
            result = new RunResult([], true);
        }
        catch (Exception exception)
        {
            result = Error("mob.build.launch.failed", exception.Message);
        }
        finally
        {
            if (debugger != null) debugger.Terminated -= OnTerminated;
            // pid is set only after a successful deployment, so termination is attempted only when
            // an app was actually launched.
            if (pid.HasValue)
            {
                int appId = pid.Value;
                // A fresh 10-second token is used because the run's token may already be cancelled
                // by the time teardown runs.
                using var killTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try { await _terminate(request, appId, killTimeout.Token).ConfigureAwait(false); }
                catch (Exception exception)
                {
                    infrastructureOutput?.Invoke("Studio could not confirm the app stopped: " + exception.Message);
                    // A failed termination replaces whatever result the run produced, even a
                    // success.
                    result = Error("mob.build.launch.failed",
                        "Studio could not confirm the app stopped. " + exception.Message);
                }
            }
            _ownedProcess?.Dispose(); _ownedProcess = null;
            (phases as IDisposable)?.Dispose();
            // The slot is cleared only if it still holds this run's source.
            lock (_gate) if (ReferenceEquals(_active, owned)) _active = null;
        }
        return result!;

        async Task<RunResult> RunDeploymentAsync()
        {
            // The result is stored in the enclosing variable so the finally block can dispose it
            // even when deployment throws.
            phases = _phases(function, request, settings, metadata);
            var deployment = await new MobileDeploymentPipeline(phases).DeployAsync(
                request.Deployment, request.Report, request.Fingerprint, progress, owned.Token).ConfigureAwait(false);
            if (deployment.UncertainDeviceEffects)
                infrastructureOutput?.Invoke("The target may contain a partly applied deployment. Run again to reinstall the current app.");
            if (deployment.Cancelled) return new RunResult([], true);
            if (!deployment.Succeeded)
                return Error(deployment.FailureCode ?? "mob.build.launch.failed",
                    deployment.FailureMessage ?? "Native iOS deployment failed.");
            // pid is recorded before any waiting, so an exception later still leads to termination
            // in finally.
            pid = deployment.ProcessId!.Value;
            var exit = _wait(request, pid.Value, owned.Token);
            // An exit within 300 ms is treated as a startup crash; if the delay is cancelled
            // instead, the next line throws.
            if (await Task.WhenAny(exit, Task.Delay(TimeSpan.FromMilliseconds(300), owned.Token))
                .ConfigureAwait(false) == exit)
            {
                int exitCode = await exit.ConfigureAwait(false);
                return Error("mob.build.launch.failed",
                    $"The app exited before startup completed (exit {exitCode}).");
            }
            owned.Token.ThrowIfCancellationRequested();
            if (debugger != null)
            {
                using var connectCancel = CancellationTokenSource.CreateLinkedTokenSource(owned.Token);
                // The deadline applies only to the debugger connection; cancelling the run still
                // propagates through the link.
                connectCancel.CancelAfter(_connectionDeadline);
                var connection = debugger.WaitForConnectionAsync(connectCancel.Token);
                // If the app exits first, the pending connection task is left unobserved and the
                // exit code is reported.
                if (await Task.WhenAny(connection, exit).ConfigureAwait(false) == exit)
                {
                    int exitCode = await exit.ConfigureAwait(false);
                    return Error("mob.debug.start.failed",
                        $"The app exited before connecting to Studio's debugger (exit {exitCode}). Run again to start a fresh session.");
                }
                try
                {
                    await connection.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!owned.IsCancellationRequested)
                {
                    return Error("mob.debug.start.failed",
                        "The app did not connect to Studio's debugger before the startup deadline. " +
                        (context.Target == MobileExecutionTarget.IosDevice
                            ? "Allow Local Network access on the device and keep it on the Mac's network, then run again to start a fresh session."
                            : "Run again to start a fresh session."));
                }
            }
            if (context.Target == MobileExecutionTarget.IosSimulator)
                await _presentSimulator(request, owned.Token).ConfigureAwait(false);
            owned.Token.ThrowIfCancellationRequested();
            onStarted?.Invoke();
            progress?.Report(context.Target == MobileExecutionTarget.IosDevice
                ? "Running on the selected iOS device..."
                : "Running in the selected iOS simulator...");
            // Without a debugger, the run ends when the app exits. For devices, the default wait
            // never completes, so only cancellation ends it.
            if (debugger == null)
            {
                int exitCode = await exit.ConfigureAwait(false);
                if (IsStopped() || ct.IsCancellationRequested) return new RunResult([], true);
                return exitCode == 0 ? new RunResult([], false) :
                    Error("mob.build.launch.failed",
                        $"The app exited with code {exitCode}. Run again to start a fresh session.");
            }
            (int code, string? error) terminalState = await Task.WhenAny(exit, terminal.Task).ConfigureAwait(false) == terminal.Task
                ? await terminal.Task.ConfigureAwait(false)
                : await TerminalAfterExitAsync(exit, terminal.Task).ConfigureAwait(false);
            int terminalCode = terminalState.code;
            string? terminalError = terminalState.error;
            if (IsStopped() || ct.IsCancellationRequested) return new RunResult([], true);
            var exception = debugger.LastException;
            // An exception recorded by the debugger takes priority and is reported as a runtime
            // error at its source location.
            if (exception is not null)
                return new RunResult(
                    [new CompilationError("Runtime Error", exception.Message, exception.File,
                        exception.Line, exception.Column)], false);
            if (terminalError == null && terminalCode == 0) return new RunResult([], false);
            // Because + binds tighter than ??, the "Run again" suffix is added only to the
            // fallback message, not to a debugger-supplied error.
            return Error("mob.debug.session.lost",
                terminalError ?? $"The app ended with debugger code {terminalCode}. " +
                    "Run again to start a fresh session.");
        }

        bool IsStopped()
        {
            lock (_gate) return _stopped;
        }
    }

    /// <summary>
    /// After the app exits, waits up to 2 seconds for the debugger's result and otherwise reports
    /// code 1 with a fixed message.
    /// </summary>
    private static async Task<(int code, string? error)> TerminalAfterExitAsync(
        Task<int> exit, Task<(int code, string? error)> terminal)
    {
        await exit.ConfigureAwait(false);
        try { return await terminal.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            return (1, "The app closed without reporting a debugger result.");
        }
    }

    /// <summary>
    /// Device runs have no local process to watch, so this wait only ends by cancellation. The
    /// simulator path always returns 0 because the exit code is not available.
    /// </summary>
    private async Task<int> WaitForExit(MobileSimulatorRunRequest request, int pid, CancellationToken ct)
    {
        if (request.Deployment.Context.Target == MobileExecutionTarget.IosDevice)
        {
            await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
            return 0;
        }

        // Simulator children are not Process.Start descendants, so
        // WaitForExitAsync can complete without an exit code. Bind the exact
        // immutable PID and start time instead and keep the status independent.
        _ownedProcess = Process.GetProcessById(pid);
        _ownedStartTime = _ownedProcess.StartTime;
        await _ownedProcess.WaitForExitAsync(ct).ConfigureAwait(false);
        return 0;
    }
    /// <summary>
    /// Simulator termination proceeds only if the watched process is still alive and its PID still
    /// has the same start time; otherwise it returns without acting.
    /// </summary>
    private async Task Terminate(MobileSimulatorRunRequest request, int pid, CancellationToken ct)
    {
        if (request.Deployment.Context.Target == MobileExecutionTarget.IosDevice)
        {
            await TerminateOnDeviceAsync(request, pid, ct).ConfigureAwait(false);
            return;
        }
        try
        {
            if (_ownedProcess == null || _ownedProcess.HasExited) return;
            using var current = Process.GetProcessById(pid);
            if (current.StartTime != _ownedStartTime) return;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or
            Win32Exception)
        {
            // A vanished process or unreadable start time means there is nothing left to stop.
            return;
        }
        var deployment = request.Deployment;
        var cache = MobileDeploymentCache.For(deployment.Context);
        var info = MobileSimulatorDeploymentPhases.CreateStartInfo(deployment,
            Path.Combine(deployment.Context.Tools.Xcode.EffectiveDeveloperPath, "usr", "bin", "simctl"),
            ["terminate", request.SimulatorId, deployment.BundleIdentifier], cache.Root);
        var result = await new MobileDeploymentProcessRunner()
            .RunAsync(info, new QuietProgress(), ct).ConfigureAwait(false);
        // A non-zero simctl exit is thrown so RunAsync's finally can report that the stop was not
        // confirmed.
        if (result.ExitCode != 0)
            throw new InvalidOperationException(
                $"Simulator termination failed (exit {result.ExitCode}). {result.StandardError}");
        // Waits for the process to actually exit, bounded by the caller's 10-second token; lookup
        // errors are ignored at this point.
        try { await _ownedProcess.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or
            Win32Exception) { }
    }
    private static async Task TerminateOnDeviceAsync(MobileSimulatorRunRequest request, int pid, CancellationToken ct)
    {
        var deployment = request.Deployment;
        var cache = MobileDeploymentCache.For(deployment.Context);
        var info = MobileSimulatorDeploymentPhases.CreateStartInfo(deployment,
            Path.Combine(deployment.Context.Tools.Xcode.EffectiveDeveloperPath, "usr", "bin", "devicectl"),
            ["device", "process", "terminate", "--device", request.SimulatorId, "--pid", pid.ToString(), "--kill"],
            cache.Root);
        var result = await new MobileDeploymentProcessRunner()
            .RunAsync(info, new QuietProgress(), ct).ConfigureAwait(false);
        // A "No such process" error means the app had already ended, so that case is not treated
        // as a failure.
        if (result.ExitCode != 0 && !result.StandardError.Contains("No such process", StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Device termination failed (exit {result.ExitCode}). {result.StandardError}");
    }
    /// <summary>
    /// Prefixes the code to the message and also stores it in Code; the file, line and column are
    /// left empty or zero because these are not source errors.
    /// </summary>
    private static RunResult Error(string code, string message)
        => new([new CompilationError("Mobile", code + ": " + message, "", 0, 0) { Code = code }], false);
    /// <summary>
    /// Discards tool output during termination so it does not reach the user's progress reporting.
    /// </summary>
    private sealed class QuietProgress : IProgress<string>
    {
        public void Report(string value) { }
    }
}

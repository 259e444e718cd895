/*
 * Runs a Web project in a local host process: it stages bytecode, deployment.json and resources
 * into a fresh temporary folder, starts the host from a launch plan, and waits for a readiness
 * line tagged with a per-run nonce. The wait is bounded by a timeout. It can then wait for a
 * debugger connection, publish or open a browser URL that carries a per-run credential, and wait
 * for the host to exit. Standard error is read concurrently into a bounded buffer that failure
 * messages append. Outcomes, including cancellation and caught exceptions, come back as a
 * RunResult, and the finally block tears down the process and the staging folder.
 */
using System.Diagnostics;
using System.Text;
using Telsaren.Studio.Models;
using StdLibWeb = Telsaren.StdLib.Web;

namespace Telsaren.Studio.Services;

/// <summary>
/// Instance fields hold only configuration; each RunAsync call creates its own staging folder,
/// secrets, process and stderr buffer as locals.
/// </summary>
internal sealed class WebRunCoordinator
{
    /// <summary>
    /// Used when the constructor gets no timeout, and quoted in the timeout message, e.g. "Timed
    /// out after 60 seconds".
    /// </summary>
    internal static readonly TimeSpan DefaultReadinessTimeout = TimeSpan.FromSeconds(60);

    private readonly IWebHostProcessStarter _processStarter;
    private readonly IWebBrowserLauncher _browserLauncher;
    private readonly IWebHostPlanFactory _planFactory;
    private readonly TimeSpan _readinessTimeout;
    /// <summary>
    /// Receives the process handle right after it starts, before the readiness or debugger waits.
    /// </summary>
    private readonly Action<IWebHostProcess>? _onProcessStarted;
    /// <summary>
    /// Parent folder for the per-run staging directories, falling back to the system temp path.
    /// </summary>
    private readonly string _stagingRoot;

    internal WebRunCoordinator(IWebHostProcessStarter? processStarter = null,
        IWebBrowserLauncher? browserLauncher = null,
        IWebHostPlanFactory? planFactory = null,
        TimeSpan? readinessTimeout = null,
        Action<IWebHostProcess>? onProcessStarted = null,
        string? stagingRoot = null)
    {
        _processStarter = processStarter ?? DefaultWebHostProcessStarter.Instance;
        _browserLauncher = browserLauncher ?? DefaultBrowserLauncher.Instance;
        // The default plan factory is built with PreferDevelopmentHost, which is the constant
        // false.
        _planFactory = planFactory ?? new LocatorWebHostPlanFactory(PreferDevelopmentHost);
        _readinessTimeout = readinessTimeout ?? DefaultReadinessTimeout;
        _onProcessStarted = onProcessStarted;
        _stagingRoot = stagingRoot ?? Path.GetTempPath();
    }

    internal static bool PreferDevelopmentHost => false;

    /// <summary>
    /// Reports cancellation as a RunResult with WasCancelled set rather than throwing. onConnected
    /// fires after readiness and any debugger connection, before the browser step.
    /// onBrowserLaunchUrlChanged receives the launch URL and then null during cleanup.
    /// </summary>
    internal async Task<RunResult> RunAsync(WebRunPayload payload,
        RemoteDebugSession? debugSession,
        Action? onConnected,
        IProgress<string>? progress,
        CancellationToken ct,
        Action<string?>? onBrowserLaunchUrlChanged = null)
    {
        // These are declared outside the try so the finally block can clean up whatever was
        // created before a failure.
        IWebHostProcess? process = null;
        Task stderrForwarder = Task.CompletedTask;
        string? stagingDirectory = null;
        RunResult? result = null;
        string? launchUrl = null;

        try
        {
            // Checked before any file or process work, so an already-cancelled run creates
            // nothing.
            ct.ThrowIfCancellationRequested();
            // Both are fresh random values for each run: the nonce marks the host's readiness
            // line, and the credential is added to the browser URL.
            string launchCredential = WebRunSecrets.CreateLaunchCredential();
            string readinessNonce = WebRunSecrets.CreateReadinessNonce();
            // Hosting settings come from the payload's metadata first, then the project's, then
            // defaults.
            WebHostingMetadata hosting = payload.ProjectMetadata?.WebHosting ?? payload.Project.Metadata.WebHosting ?? new WebHostingMetadata();
            // Any validation error stops the run before anything is staged.
            IReadOnlyList<string> hostingErrors = WebHostingMetadata.ValidateDevelopment(hosting);
            if (hostingErrors.Count > 0)
            {
                result = ErrorResult("The Web development hosting settings are invalid: " + string.Join("; ", hostingErrors));
                return result;
            }
            // A project with a request handler but no default page cannot open a page, so asking
            // for a browser on run is rejected.
            if (string.IsNullOrWhiteSpace(payload.Project.BuildSettings.DefaultWebPage) && !string.IsNullOrWhiteSpace(payload.Project.BuildSettings.WebRequestHandler) && hosting.OpenBrowserOnRun)
            {
                result = ErrorResult("A Web project without a default WebPage runs as a service-only application. Disable \"Open browser on Run\" in Project Settings → Web.");
                return result;
            }

            string listenUrl = hosting.GetDevelopmentListenUrl();
            progress?.Report("Staging the Web deployment...");
            // The "N" format gives 32 hex digits without dashes, so each run gets its own folder
            // name.
            stagingDirectory = Path.Combine(_stagingRoot, $"telsaren_web_run_{Guid.NewGuid():N}");
            Directory.CreateDirectory(stagingDirectory);
            StageDeployment(payload, stagingDirectory, ct);

            // The file names here must match the ones StageDeployment writes.
            WebHostLaunchPlan plan = _planFactory.Create(new WebHostLaunchInput(
                Path.Combine(stagingDirectory, "app.objoc"),
                Path.Combine(stagingDirectory, "deployment.json"),
                stagingDirectory,
                launchCredential,
                readinessNonce,
                debugSession?.ConnectionInfo,
                listenUrl));

            progress?.Report("Starting the Web host...");
            process = _processStarter.Start(plan.StartInfo);
            _onProcessStarted?.Invoke(process);
            var stderrCapture = new StderrCapture();
            // Stderr is drained from now on, so a host that fails during startup still has its
            // error text for the failure message.
            stderrForwarder = CaptureStandardErrorAsync(process, stderrCapture, ct);

            progress?.Report("Waiting for the Web host to become ready...");
            (launchUrl, RunResult? readinessFailure) = await WaitForReadinessAsync(process, stderrCapture, stderrForwarder, readinessNonce, ct).ConfigureAwait(false);
            if (readinessFailure != null)
            {
                result = readinessFailure;
                return result;
            }

            if (debugSession != null)
            {
                progress?.Report("Connecting the Web debugger...");
                RunResult? debuggerFailure = await WaitForDebugConnectionAsync(debugSession, process, stderrCapture, stderrForwarder, ct).ConfigureAwait(false);
                if (debuggerFailure != null)
                {
                    result = debuggerFailure;
                    return result;
                }
            }

            onConnected?.Invoke();

            // Combines the URL the host reported with the launch credential. The result is
            // published even when no browser is opened.
            string browserLaunchUrl = WebReadinessRecordParser.BuildLaunchUrl(launchUrl!, launchCredential);
            onBrowserLaunchUrlChanged?.Invoke(browserLaunchUrl);
            if (hosting.OpenBrowserOnRun)
            {
                progress?.Report("Opening the configured Web browser...");
                if (!_browserLauncher.TryLaunch(browserLaunchUrl, out string? launchError))
                {
                    // If the browser cannot be opened, the host is stopped and the run ends with
                    // the launcher's error.
                    process.KillTree();
                    result = ErrorResult(launchError ?? "Could not open the configured Web browser.");
                    return result;
                }

                if (!string.IsNullOrWhiteSpace(_browserLauncher.LastLaunchNotice))
                    progress?.Report(_browserLauncher.LastLaunchNotice!);
            }
            else
            {
                progress?.Report("Web app ready. Use Open Web App in Browser to connect.");
            }

            progress?.Report("Running...");
            await WaitForRunEndAsync(process, ct).ConfigureAwait(false);
            // A caller cancellation or a requested termination counts as cancelled, whatever the
            // exit code.
            if (ct.IsCancellationRequested || process.TerminationRequested)
            {
                result = new RunResult(new List<CompilationError>(), WasCancelled: true);
                return result;
            }

            if (process.ExitCode == 0)
            {
                result = new RunResult(new List<CompilationError>(), WasCancelled: false);
                return result;
            }

            // Any nonzero exit after startup is turned into a runtime or host-exit error.
            result = await PostReadinessExitFailureAsync(process, stderrCapture, stderrForwarder, debugSession, ct).ConfigureAwait(false);
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            result = new RunResult(new List<CompilationError>(), WasCancelled: true);
            return result;
        }
        catch (Exception ex)
        {
            result = ErrorResult(ex.Message);
            return result;
        }
        finally
        {
            // Null clears the URL published earlier. Each cleanup step is wrapped on its own, so
            // one failure does not skip the rest.
            try { onBrowserLaunchUrlChanged?.Invoke(null); }
            catch { /* UI cleanup is best-effort. */ }
            // The process tree is killed even after a normal exit.
            try { process?.KillTree(); }
            catch { /* Process teardown is best-effort. */ }
            try
            {
                // The stderr reader gets at most 2 seconds to finish before the process is
                // disposed underneath it.
                if (!stderrForwarder.IsCompleted)
                    await Task.WhenAny(stderrForwarder, Task.Delay(2000)).ConfigureAwait(false);
            }
            catch
            {
                // The stderr forwarder is only given a short grace period before disposal.
            }
            process?.Dispose();
            if (stagingDirectory != null)
            {
                try { Directory.Delete(stagingDirectory, recursive: true); }
                catch { /* Temp cleanup is best-effort. */ }
            }
        }
    }

    /// <summary>
    /// Writes app.objoc with debug info, copies resources, writes deployment.json and, if present,
    /// the canvas client image. Cancellation is checked only between steps, not during a write.
    /// </summary>
    private static void StageDeployment(WebRunPayload payload, string stagingDirectory, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The using blocks close the bytecode file before the later steps run.
        using (var stream = File.Create(Path.Combine(stagingDirectory, "app.objoc")))
        using (var writer = new BinaryWriter(stream))
            RunService.WriteBytecode(writer, payload.Function, payload.BuildSettings, payload.ProjectMetadata, debugInfo: true);

        ct.ThrowIfCancellationRequested();
        ProjectAssetDeployment.SyncResources(stagingDirectory, payload.DeployResources);
        // Only the relative paths of the resources are recorded in the deployment input.
        string[] resources = payload.DeployResources.Select(resource => resource.RelativePath).ToArray();
        StdLibWeb.Deployment.WebDeploymentInput deployment = WebDeploymentInputFactory.Create(
            payload.LayoutManifest,
            payload.Project,
            resources,
            payload.CanvasClient,
            payload.ImageAssets,
            ProjectAssetDeployment.CollectWebAudioAssets(payload.DeployResources),
            payload.Installation);
        File.WriteAllText(Path.Combine(stagingDirectory, "deployment.json"),
            StdLibWeb.Deployment.WebDeploymentInputSerializer.Serialize(deployment));
        StageCanvasClientImage(stagingDirectory, deployment, payload.CanvasClient?.Image);
    }

    /// <summary>
    /// Returns without writing when the deployment has no canvas client or there are no image
    /// bytes.
    /// </summary>
    private static void StageCanvasClientImage(string stagingDirectory, StdLibWeb.Deployment.WebDeploymentInput deployment, byte[]? image)
    {
        if (deployment.CanvasClient == null || image == null)
            return;
        // Forward slashes in the deployment path become platform separators; on Windows, "a/b/c"
        // becomes "a\b\c".
        string relativePath = deployment.CanvasClient.Path.Replace('/', Path.DirectorySeparatorChar);
        string fullPath = Path.Combine(stagingDirectory, relativePath);
        // Creates any missing parent folders under the staging directory.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllBytes(fullPath, image);
    }

    /// <summary>
    /// Reads stdout line by line and races each read against process exit. It returns the URL from
    /// the first valid readiness record, or a failure for a timeout, an early exit, closed output
    /// or an invalid record.
    /// </summary>
    private async Task<(string? Url, RunResult? Failure)> WaitForReadinessAsync(
        IWebHostProcess process,
        StderrCapture stderrCapture,
        Task stderrForwarder,
        string readinessNonce,
        CancellationToken ct)
    {
        // Linked to the caller's token, so either the caller or the readiness timeout ends the
        // pending read and exit wait.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(_readinessTimeout);
        try
        {
            while (true)
            {
                timeoutCts.Token.ThrowIfCancellationRequested();
                // Each pass starts a new read and a new exit watcher. Both turn cancellation into
                // a normal completion, so the code below inspects state instead of catching.
                Task<string?> lineTask = ReadStandardOutputLineOrDefaultAsync(process, timeoutCts.Token);
                Task exitTask = WaitForExitOrDefaultAsync(process, timeoutCts.Token);
                // A line that has already arrived is processed without racing, so buffered output
                // is read before an exit is acted on.
                Task first = lineTask.IsCompletedSuccessfully
                    ? lineTask
                    : await Task.WhenAny(lineTask, exitTask).ConfigureAwait(false);
                if (first == exitTask)
                {
                    await exitTask.ConfigureAwait(false);
                    // If the exit watcher finished but the process is still running, a token was
                    // cancelled: a cancelled caller token means the caller cancelled, otherwise
                    // the readiness timeout fired.
                    if (!process.HasExited)
                        return ct.IsCancellationRequested
                            ? (null, new RunResult(new List<CompilationError>(), WasCancelled: true))
                            : (null, ReadinessTimeout());
                    if (process.TerminationRequested)
                        return (null, new RunResult(new List<CompilationError>(), WasCancelled: true));
                    // The stderr reader gets a short pause so the early-exit message can include
                    // the host's error output.
                    await WaitForStderrSettledAsync(stderrForwarder, ct).ConfigureAwait(false);
                    return (null, EarlyExitFailure(process, stderrCapture));
                }

                string? line = await lineTask.ConfigureAwait(false);
                // A null line can mean the end of output, a closed channel or cancellation, so the
                // checks below tell these apart.
                if (line == null)
                {
                    if (ct.IsCancellationRequested)
                        return (null, new RunResult(new List<CompilationError>(), WasCancelled: true));
                    if (process.HasExited)
                    {
                        if (process.TerminationRequested)
                            return (null, new RunResult(new List<CompilationError>(), WasCancelled: true));
                        await WaitForStderrSettledAsync(stderrForwarder, ct).ConfigureAwait(false);
                        return (null, EarlyExitFailure(process, stderrCapture));
                    }
                    return timeoutCts.IsCancellationRequested
                        ? (null, ReadinessTimeout())
                        : (null, ErrorResult("The Web host closed its output before becoming ready."));
                }

                // Each stdout line is checked against this run's nonce. A Ready outcome returns
                // its URL, and any other outcome except NotReadiness is reported as an invalid
                // record.
                var evaluation = WebReadinessRecordParser.Evaluate(line, readinessNonce, 43, "ide");
                switch (evaluation.Outcome)
                {
                    case WebReadinessRecordParser.ReadinessOutcome.Ready:
                        return (evaluation.Url, null);
                    case WebReadinessRecordParser.ReadinessOutcome.NotReadiness:
                        // Ordinary output is skipped, and the loop starts a fresh read.
                        continue;
                    default:
                        return (null, ErrorResult(evaluation.Error ?? "The Web host readiness record was invalid."));
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (null, ReadinessTimeout());
        }
    }

    private RunResult ReadinessTimeout()
        => ErrorResult($"Timed out after {_readinessTimeout.TotalSeconds:0} seconds waiting for the Web host to become ready.");

    /// <summary>
    /// Races the debugger connection against host exit. Its own linked source lets the connection
    /// wait be cancelled when the host exits, without cancelling the run.
    /// </summary>
    private static async Task<RunResult?> WaitForDebugConnectionAsync(RemoteDebugSession session,
        IWebHostProcess process,
        StderrCapture stderrCapture,
        Task stderrForwarder,
        CancellationToken ct)
    {
        using var connectionScope = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task connectionTask = session.WaitForConnectionAsync(connectionScope.Token);
        Task exitTask = WaitForExitOrDefaultAsync(process, ct);
        // If the connection completed successfully, it wins even when the exit task also finished.
        if (await Task.WhenAny(connectionTask, exitTask).ConfigureAwait(false) == exitTask && !connectionTask.IsCompletedSuccessfully)
        {
            await connectionScope.CancelAsync().ConfigureAwait(false);
            // The cancelled connection task is awaited so its exception is observed without being
            // reported.
            await ObserveQuietlyAsync(connectionTask).ConfigureAwait(false);
            if (process.TerminationRequested || ct.IsCancellationRequested)
                return new RunResult(new List<CompilationError>(), WasCancelled: true);
            await WaitForStderrSettledAsync(stderrForwarder, ct).ConfigureAwait(false);
            // A null exit code is shown as 0 here.
            string message = $"The Web host exited before the debugger connection was established (code {process.ExitCode.GetValueOrDefault()}).";
            string captured = stderrCapture.Text;
            if (!string.IsNullOrWhiteSpace(captured)) message += Environment.NewLine + captured;
            return ErrorResult(message);
        }

        // Awaiting passes any connection error or cancellation to RunAsync's handlers; null means
        // connected.
        await connectionTask.ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Returns quietly when the process exits or a cancellation from another source ends the wait.
    /// Only caller cancellation reaches RunAsync, where the run is reported as cancelled.
    /// </summary>
    private static async Task WaitForRunEndAsync(IWebHostProcess process, CancellationToken ct)
    {
        try { await process.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Appends stderr lines until the stream ends, the channel closes or the token is cancelled,
    /// and in each case it finishes without throwing.
    /// </summary>
    private static async Task CaptureStandardErrorAsync(IWebHostProcess process, StderrCapture stderrCapture, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            string? line;
            try { line = await process.ReadStandardErrorLineAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (System.Threading.Channels.ChannelClosedException) { break; }
            if (line == null) return;
            stderrCapture.AppendLine(line);
        }
    }

    /// <summary>
    /// Turns cancellation and a closed channel into null, the same value as end of stream.
    /// </summary>
    private static async Task<string?> ReadStandardOutputLineOrDefaultAsync(IWebHostProcess process, CancellationToken ct)
    {
        try { return await process.ReadStandardOutputLineAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        catch (System.Threading.Channels.ChannelClosedException) { return null; }
    }

    /// <summary>
    /// Completes normally on exit or on cancellation, so callers check HasExited to learn which.
    /// </summary>
    private static async Task WaitForExitOrDefaultAsync(IWebHostProcess process, CancellationToken ct)
    {
        try { await process.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* The readiness timeout or run cancellation ended this observer. */ }
    }

    private static async Task ObserveQuietlyAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch { /* The caller reports the meaningful status. */ }
    }

    /// <summary>
    /// Waits until the stderr reader finishes or 500 ms pass, whichever comes first. The delay ends
    /// early if the token is cancelled.
    /// </summary>
    private static async Task WaitForStderrSettledAsync(Task stderrForwarder, CancellationToken ct)
    {
        try { await Task.WhenAny(stderrForwarder, Task.Delay(500, ct)).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* The run is already ending. */ }
    }

    private static RunResult EarlyExitFailure(IWebHostProcess process, StderrCapture stderrCapture)
    {
        // A null exit code is shown as "unknown".
        string message = $"The Web host exited with code {process.ExitCode?.ToString() ?? "unknown"} before becoming ready.";
        string captured = stderrCapture.Text;
        if (!string.IsNullOrWhiteSpace(captured)) message += Environment.NewLine + captured;
        return ErrorResult(message);
    }

    /// <summary>
    /// Picks the most specific cause: the debugger's last exception with its source location, then
    /// its termination message, and otherwise the exit code plus captured stderr.
    /// </summary>
    private static async Task<RunResult> PostReadinessExitFailureAsync(
        IWebHostProcess process,
        StderrCapture stderrCapture,
        Task stderrForwarder,
        RemoteDebugSession? debugSession,
        CancellationToken ct)
    {
        RuntimeExceptionSnapshot? snapshot = debugSession?.LastException;
        if (snapshot != null)
        {
            RunResult failure = new(new List<CompilationError>
            {
                new("Runtime Error", snapshot.Message, snapshot.File, snapshot.Line, snapshot.Column)
            }, false);
            return failure;
        }

        if (!string.IsNullOrWhiteSpace(debugSession?.LastTerminationError))
        {
            RunResult failure = new(new List<CompilationError>
            {
                new("Runtime Error", debugSession.LastTerminationError, string.Empty, 0, 0)
            }, false);
            return failure;
        }

        // The stderr pause happens only for this fallback, since the debugger cases do not use
        // captured stderr.
        await WaitForStderrSettledAsync(stderrForwarder, ct).ConfigureAwait(false);
        string message = $"The Web host exited with code {process.ExitCode.GetValueOrDefault()} after the application started.";
        string captured = stderrCapture.Text;
        if (!string.IsNullOrWhiteSpace(captured)) message += Environment.NewLine + captured;
        RunResult result = ErrorResult(message);
        return result;
    }

    /// <summary>
    /// Wraps the message as a single "Run Error" with no file and a zero line and column.
    /// </summary>
    internal static RunResult ErrorResult(string message)
    {
        var errors = new List<CompilationError>(capacity: 1) { new("Run Error", message, string.Empty, 0, 0) };
        return new RunResult(errors, false);
    }

    /// <summary>
    /// Written by the stderr reader task and read by the failure builders, so both sides take the
    /// lock.
    /// </summary>
    private sealed class StderrCapture
    {
        private readonly StringBuilder _text = new();
        private readonly object _lock = new();
        private const int MaxCharacters = 8000;

        public void AppendLine(string line)
        {
            // A line is added only while the length is under 8000, so the text can go past 8000 by
            // at most one line and its newline.
            lock (_lock) { if (_text.Length < MaxCharacters) { _text.Append(line); _text.Append('\n'); } }
        }

        /// <summary>
        /// Trim removes the trailing newline and surrounding blank space.
        /// </summary>
        public string Text { get { lock (_lock) return _text.ToString().Trim(); } }
    }
}

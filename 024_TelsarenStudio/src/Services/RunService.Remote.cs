/*
 * Deploys an app to a remote debugger over one TCP connection and then follows it there. Run and
 * Profile each build or take a deployment envelope. Both then hand it to DeployRemoteAsync, which
 * connects, writes the envelope, checks the response and wraps the same stream in a
 * RemoteDebugSession. That session's Terminated, StopRequested and cancellation paths all complete
 * one TaskCompletionSource that decides the run's result. The capability probes never reach the
 * network: they either return null or fail with a fixed message.
 */
using System.Net.Sockets;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Profiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Licensing;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// Run, Debug and Profile on a remote debugger (021): the app goes over TCP as one deployment
/// envelope, the debugger answers with a deployment response, and the same connection then
/// carries the debug (or profile) protocol of the app it started.
/// </summary>
internal sealed partial class RunService
{
    /// <summary>The remote debugger reports no capabilities: the app is built for the local platform's family.</summary>
    public static Task<DeploymentCapabilities?> TryProbeRemoteTargetCapabilitiesAsync(string host, int port, CancellationToken ct) =>
        Task.FromResult<DeploymentCapabilities?>(null);

    /// <summary>
    /// Always returns a faulted task, so callers that need compiled-app capabilities get the
    /// NoCapabilities exception when they await it.
    /// </summary>
    public static Task<DeploymentCapabilities> ProbeRemoteCompiledCapabilitiesAsync(string host, int port, CancellationToken ct) =>
        Task.FromException<DeploymentCapabilities>(NoCapabilities(host, port, "compiled (C#) apps"));

    public static Task<DeploymentCapabilities> ProbeRemotePluginCapabilitiesAsync(string host, int port, CancellationToken ct) =>
        Task.FromException<DeploymentCapabilities>(NoCapabilities(host, port, "apps with execution plug-ins"));

    public static Task<WebDeploymentCapabilities> ProbeRemoteWebCapabilitiesAsync(string host, int port, CancellationToken ct) =>
        Task.FromException<WebDeploymentCapabilities>(NoCapabilities(host, port, "Web apps"));

    /// <summary>
    /// Builds the shared message for the probes that always fail; for example, host "lab" and port
    /// 5000 give "…debugger at lab:5000 does not report…".
    /// </summary>
    private static InvalidOperationException NoCapabilities(string host, int port, string what) =>
        new($"The remote debugger at {host}:{port} does not report the runtime it hosts, so {what} cannot be built for it.");

    public async Task<RunResult> RunRemoteAsync(
        TelsarenFunction? function,
        string remoteHost,
        int remotePort,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        BuildSettings buildSettings,
        ProjectMetadata metadata,
        IReadOnlyList<DeployResource> deployResources,
        CancellationToken ct,
        ProjectType projectType,
        Action<RemoteDebugSession>? onSessionCreated,
        Action? onConnected,
        IProgress<string>? progress,
        DeploymentCapabilities? expectedPluginCapabilities,
        CompiledOperationArtifact? artifact,
        string? webDeploymentJson,
        WebDeploymentCapabilities? expectedWebCapabilities,
        Action<string?>? onWebAppLaunchUrlChanged,
        bool openWebBrowser)
    {
        // Mobile is refused with an error result rather than an exception, and the deployment
        // target is never contacted.
        if (projectType == ProjectType.Mobile)
            return new RunResult([new CompilationError("Remote Error",
                "Mobile projects run in the simulator or on a device, not on a remote debugger.", "", 0, 0)], false);
        // At least one of artifact and function must be given; this is what makes the function!
        // below non-null whenever the envelope is built here.
        if (artifact is null && function is null)
            throw new ArgumentNullException(nameof(function));

        progress?.Report("Serializing bytecode...");
        // A prebuilt artifact's envelope is sent as it stands. Otherwise a Debug-mode envelope is
        // built, and its bytecode always carries debug info.
        var envelope = artifact?.Envelope ?? new DeploymentEnvelope
        {
            AppType = ToDeployAppType(projectType),
            ExecutionMode = DeploymentExecutionMode.Debug,
            AppName = buildSettings.AppName,
            Bytecode = SerializeBytecode(function!, buildSettings, metadata),
            Resources = deployResources.ToList(),
            CommandLineArgs = buildSettings.CommandLineArgs,
            WebDeploymentJson = webDeploymentJson,
        };
        // Only the run result is kept; a profile report, if the app sent one, is ignored for Run
        // and Debug.
        var (result, _) = await DeployRemoteAsync(envelope, remoteHost, remotePort, onOutput, onErrorOutput,
            onSessionCreated, onConnected, progress, ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Delegates to RunRemoteAsync as a Web project with the payload's function and settings. It
    /// passes no plugin capabilities, no artifact and no web deployment JSON, and the browser-open
    /// flag is false.
    /// </summary>
    public Task<RunResult> RunRemoteWebAsync(
        WebRunPayload payload,
        string remoteHost,
        int remotePort,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        CancellationToken ct,
        Action<RemoteDebugSession>? onSessionCreated,
        Action? onConnected,
        IProgress<string>? progress,
        WebDeploymentCapabilities? expectedWebCapabilities,
        Action<string?>? onWebAppLaunchUrlChanged) =>
        RunRemoteAsync(payload.Function, remoteHost, remotePort, onOutput, onErrorOutput, payload.BuildSettings,
            payload.ProjectMetadata, payload.DeployResources, ct, ProjectType.Web, onSessionCreated, onConnected,
            progress, null, null, null, expectedWebCapabilities, onWebAppLaunchUrlChanged, false);

    /// <summary>
    /// Compiles with profile instrumentation for the OS taken from the expected plugin
    /// capabilities, sends a Profile-mode envelope, and returns whatever report came back over the
    /// connection.
    /// </summary>
    public async Task<ProfileRunResult> ProfileRemoteAsync(
        LicensedFeatureAuthorisation authorisation,
        IReadOnlyList<(string FileName, string Source)> sources,
        string host,
        int port,
        Action<string> onChunk,
        Action<string> onError,
        BuildSettings buildSettings,
        ProjectMetadata projectMetadata,
        IReadOnlyList<DeployResource> resources,
        CancellationToken cancellationToken,
        ProjectType projectType,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments = null,
        IProgress<string>? onProgress = null,
        IReadOnlyList<EventHandlerSourceInfo>? eventHandlerSources = null,
        IBuiltInApiCatalog? builtInApiCatalog = null,
        IReadOnlyList<CompilationError>? webLayoutDiagnostics = null,
        DeploymentCapabilities? expectedPluginCapabilities = null,
        OperationBackend backendOverride = OperationBackend.Vm)
    {
        ArgumentNullException.ThrowIfNull(authorisation);
        // Web and Mobile cannot be profiled remotely, so an error result is returned before
        // compiling.
        if (projectType is ProjectType.Web or ProjectType.Mobile)
            return new ProfileRunResult([new CompilationError("Remote Profile Error",
                $"{projectType} projects cannot be profiled on a remote debugger.", "", 0, 0)], false, null);

        onProgress?.Report("Compiling profile-instrumented project...");
        var analysis = await Task.Run(() => MultiFileCompiler.Analyze(
            sources,
            cancellationToken,
            nestedSegments: nestedSegments,
            builtInApiCatalog: builtInApiCatalog,
            options: CompilationOptions.DebugBuild with
            {
                Target = projectType.ToCompilationTargetKind(),
                TargetOS = BuildTargetInfo.GetRemoteTargetOS(expectedPluginCapabilities),
            },
            eventHandlerSources: eventHandlerSources,
            webLayoutDiagnostics: webLayoutDiagnostics), cancellationToken).ConfigureAwait(false);
        var compiled = MultiFileCompiler.EmitBytecode(analysis, cancellationToken, CompilationInstrumentation.Profile);
        if (compiled.Function is null || compiled.Errors.Count > 0)
            return new ProfileRunResult(compiled.Errors.ToList(), false, null);

        var envelope = new DeploymentEnvelope
        {
            AppType = ToDeployAppType(projectType),
            ExecutionMode = DeploymentExecutionMode.Profile,
            AppName = buildSettings.AppName,
            Bytecode = SerializeBytecode(compiled.Function, buildSettings, projectMetadata),
            Resources = resources.ToList(),
            CommandLineArgs = buildSettings.CommandLineArgs,
        };
        // With no session callback, DeployRemoteAsync routes the app's output to onChunk and
        // onError itself.
        var (result, report) = await DeployRemoteAsync(envelope, host, port, onChunk, onError, null, null,
            onProgress, cancellationToken).ConfigureAwait(false);
        var errors = result.Errors.ToList();
        // The "no report" error is added only when the run had no other errors and was not
        // cancelled, so it never hides a connection or runtime error.
        if (report is null && errors.Count == 0 && !result.WasCancelled)
            errors.Add(new CompilationError("Remote Profile Error",
                "The remote app ended before a profile report was received.", "", 0, 0));
        return new ProfileRunResult(errors, result.WasCancelled, report);
    }

    /// <summary>
    /// Any project type other than Web and CommandLine, Mobile included, maps to Desktop.
    /// </summary>
    private static DeployAppType ToDeployAppType(ProjectType projectType) => projectType switch
    {
        ProjectType.Web => DeployAppType.Web,
        ProjectType.CommandLine => DeployAppType.CommandLine,
        _ => DeployAppType.Desktop,
    };

    /// <summary>
    /// The writer is disposed before ToArray so that everything it buffered is in the stream;
    /// MemoryStream.ToArray still works after the stream is disposed.
    /// </summary>
    private static byte[] SerializeBytecode(TelsarenFunction function, BuildSettings? buildSettings, ProjectMetadata? metadata)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
            WriteBytecode(writer, function, buildSettings, metadata, debugInfo: true);
        return stream.ToArray();
    }

    /// <summary>
    /// Sends the envelope, reads the response, then follows the app over the same connection until
    /// it ends, Stop is asked for or the token is cancelled; returns the run's result and the
    /// profile report when the app sent one.
    /// </summary>
    private async Task<(RunResult Result, ProfileReport? Report)> DeployRemoteAsync(
        DeploymentEnvelope envelope,
        string remoteHost,
        int remotePort,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        Action<RemoteDebugSession>? onSessionCreated,
        Action? onConnected,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // NoDelay turns off Nagle batching, so small protocol messages are sent immediately.
        progress?.Report($"Connecting to {remoteHost}:{remotePort}...");
        var client = new TcpClient { NoDelay = true };
        try
        {
            // Cancellation during connect returns a cancelled result with no error; any other
            // connect failure becomes a "Could not connect" error. In both cases the client is
            // disposed here, because no session owns it yet.
            await client.ConnectAsync(remoteHost, remotePort, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            client.Dispose();
            return (new RunResult([], true), null);
        }
        catch (Exception ex)
        {
            client.Dispose();
            return (new RunResult([new CompilationError("Remote Error",
                $"Could not connect to the remote debugger at {remoteHost}:{remotePort}: {ex.Message}", "", 0, 0)], false), null);
        }

        RemoteDebugSession? session = null;
        try
        {
            var stream = client.GetStream();
            progress?.Report("Deploying app...");
            // The order is fixed: envelope first, then exactly one response, and only after a
            // successful response does the stream carry the debug protocol.
            await DeploymentProtocol.WriteEnvelopeAsync(stream, envelope, ct).ConfigureAwait(false);
            var response = await DeploymentProtocol.ReadResponseAsync(stream, ct).ConfigureAwait(false);
            // A refusal returns before a session exists, so the finally block disposes the bare
            // client.
            if (!response.Success)
                return (new RunResult([new CompilationError("Remote Error",
                    $"The remote debugger refused the app: {response.Error}", "", 0, 0)], false), null);

            // From here on the client is handed to the transport, and the finally block disposes
            // the session instead of the client.
            session = new RemoteDebugSession(new PreConnectedTransport(stream, $"remote:{remoteHost}:{remotePort}", client));
            // The active session is recorded for the rest of the service; the finally block clears
            // it only if it still points at this session.
            _activeRemoteSession = session;
            onSessionCreated?.Invoke(session);
            ProfileReport? report = null;
            // Continuations run asynchronously, so a TrySetResult called from a session event or a
            // cancellation callback does not run the awaiting code inline on that thread.
            var done = new TaskCompletionSource<RunResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A caller that takes the session (Run Remotely) shows its output itself; otherwise
            // (Profile Remotely) the output goes to the callbacks.
            if (onSessionCreated is null)
                session.OutputReceived += (text, isError) => (isError ? onErrorOutput : onOutput)(text);
            // A parse failure is sent to the error output, and report stays null, so a profile run
            // then reports no report.
            session.ProfileCompleted += json =>
            {
                try { report = ProfileJson.Deserialize(json); }
                catch (Exception ex) { onErrorOutput($"The profile report could not be read: {ex.Message}\n"); }
            };
            // && binds tighter than ||, so success means exit code 0, or exit code -1 with no
            // error. For example, exit 3 with no error yields the last runtime exception, or
            // failing that "App exited with code 3."
            session.Terminated += (exitCode, error) => done.TrySetResult(exitCode == 0 || error is null && exitCode == -1
                ? new RunResult([], false)
                : new RunResult([CreateRuntimeErrorFromLastException(session)
                    ?? new CompilationError("Runtime Error", error ?? $"App exited with code {exitCode}.", "", 0, 0)], false));
            // A non-null local is kept for the closures, because session is a nullable variable
            // that the finally block also reads.
            var runningSession = session;
            // Stop and token cancellation both stop the app and complete the run as cancelled;
            // TrySetResult keeps the result from whichever event came first.
            session.StopRequested += () =>
            {
                runningSession.Stop();
                done.TrySetResult(new RunResult([], true));
            };
            // The registration is disposed when this method returns, so a cancellation after that
            // point no longer touches the finished session.
            using var registration = ct.Register(() =>
            {
                runningSession.Stop();
                done.TrySetResult(new RunResult([], true));
            });

            progress?.Report("Waiting for remote debugger...");
            await session.WaitForConnectionAsync(ct).ConfigureAwait(false);
            onConnected?.Invoke();
            // The result is taken only after termination, stop or cancellation completes done;
            // report is read at that point, so it holds a report only if one arrived before the
            // run completed.
            return (await done.Task.ConfigureAwait(false), report);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return (new RunResult([], true), null);
        }
        catch (Exception ex)
        {
            return (new RunResult([new CompilationError("Remote Error", ex.Message, "", 0, 0)], false), null);
        }
        finally
        {
            // CompareExchange leaves _activeRemoteSession alone if another deploy has already
            // replaced it with its own session.
            Interlocked.CompareExchange(ref _activeRemoteSession, null, session);
            if (session is null)
                client.Dispose();
            else
                session.Dispose();
        }
    }
}

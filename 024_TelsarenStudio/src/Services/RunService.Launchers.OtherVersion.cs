/*
 * Runs a user program and reports how it ended, through three entry points. RunAsync stages
 * bytecode or a compiled image in a fresh temp directory, builds a shell command for a debug host
 * (a repository project run with dotnet, or a bundled executable), and opens it in a terminal; the
 * run then completes when the debug session raises Terminated. RunDesktopAsync starts a
 * caller-built process, races the debugger connection against early exit, and maps the exit code
 * and session errors to a RunResult. RunViaDeploymentAsync sends a deployment request over TCP,
 * may run a plugin emulator, then drives a remote debug session on the socket the server returns.
 * The active run, process and session are published in shared fields so cancellation elsewhere can
 * reach them, and a cancelled run yields a RunResult with no errors and true as its second
 * argument.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SmartReader;
using Telsaren;
using Telsaren.CompiledRuntime;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// Orchestrates compile → (launch or deploy) for run and debug in the Studio.
/// Desktop throws bytecode to a child process over a debug socket; mobile/web pushes the same
/// bytecode file over a dedicated Telsaren.DeployServer connection.
/// </summary>
internal sealed partial class RunService
{
    /// <summary>
    /// Launches the user’s bytecode or compiled image via cli-host in a terminal and waits
    /// for the child process to connect to the debug session.
    /// </summary>
    public async Task<RunResult> RunAsync(
        RemoteDebugSession debugSession,
        TelsarenFunction function,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        IProgress<string>? progress,
        CancellationToken ct,
        CompiledOperationArtifact? artifact = null,
        Action? onConnected = null,
        IReadOnlyList<DeployResource>? deployResources = null)
    {
        // A supplied artifact replaces any deployResources argument, so the staged resources
        // always match the image being run.
        if (artifact != null)
            deployResources = artifact.Resources;

        // The N format gives 32 hex digits without hyphens, so each run gets its own directory and
        // concurrent runs never share files; the finally block deletes it afterwards.
        string tempDeployDir = Path.Combine(Path.GetTempPath(), $"telsaren_run_{Guid.NewGuid():N}");
        // Plain bytecode and compiled images get different file names, and this same path is
        // passed to the host after --bytecode or --compiled-image.
        string bytecodePath = Path.Combine(tempDeployDir, artifact == null ? "app.objoc" : "app.objoci");
        try
        {
            // The directory must exist before either writer or the resource sync touches it.
            Directory.CreateDirectory(tempDeployDir);

            progress?.Report(artifact == null
                ? "Serializing bytecode..."
                : "Preparing application...");
            // The compiled-image writer is given the directory rather than bytecodePath, while the
            // command line below still names bytecodePath as the image to load.
            if (artifact == null)
                await WriteBytecodeFileAsync(
                        bytecodePath,
                        function,
                        buildSettings,
                        metadata,
                        ct)
                    .ConfigureAwait(false);
            else
                await WriteCompiledArtifactAsync(tempDeployDir, artifact, ct).ConfigureAwait(false);
            progress?.Report("Staging resources...");
            // Resources are staged into the same directory the command later changes into, so
            // relative paths resolve against it.
            ProjectAssetDeployment.SyncResources(tempDeployDir, deployResources);

            // app.runtime.json lets the runtime loader discover plugin assemblies.
            string runtimeJsonPath    = Path.Combine(tempDeployDir, "app.runtime.json");

            // A repository host project, when found, takes precedence; only otherwise is the
            // bundled host used, with _cliHostOverride checked before the locator.
            progress?.Report("Preparing terminal host...");
            // The repository owns the latest source; SDK cli-host can be older than the Studio
            // contract when checked out in a sibling directory for platform development.
            string? projectPath = FindDebugCliHostProjectPath();
            BundledHost? cliHost = projectPath is null
                ? _cliHostOverride ?? BundledHostLocator.FindCliHost()
                : null;
            // With neither a project nor a bundled host there is nothing to launch, so the run
            // fails with one Run Error and is not marked cancelled.
            if (projectPath is null && cliHost is null)
            {
                return new RunResult(new List<CompilationError>
                {
                    new("Run Error", CreateMissingCliHostMessage(), "", 0, 0)
                }, false);
            }

            // Executable, bytecode, and socket values are quoted separately for the bundled host.
            string execKind = artifact == null ? "--bytecode" : "--compiled-image";
            // Only a ControlOnly manifest selects --control-pipe; every other instrumentation
            // value, and every plain bytecode run (a null artifact makes the comparison false),
            // uses --debug-pipe.
            string instrumentationArg = artifact?.Image.Manifest.Instrumentation
                                        == CompiledInstrumentation.ControlOnly
                                            ? "--control-pipe"
                                            : "--debug-pipe";

            // Build the full command string for the terminal
            string terminalCommand;
            if (projectPath is not null)
            {
                // Each path is emitted as \"path\" in the resulting text, and every later path and
                // the cd prefix use the same escaped form, so all arguments are quoted the same
                // way.
                terminalCommand = $"dotnet run --project \\\"{projectPath}\\\"";
                // MSBuild properties are appended before the -- separator, so dotnet run consumes
                // them and only the host arguments after it reach the launched program.
                ProjectIdentityMetadata.AppendMsBuildPropertyArguments(
                    ref terminalCommand,
                    buildSettings,
                    metadata);
                // Everything after -- goes to the host: the execution mode, the program path, the
                // pipe option and the session's connection string.
                terminalCommand += $" -- {execKind} \\\"{bytecodePath}\\\" " +
                                   $"{instrumentationArg} \\\"{debugSession.ConnectionInfo}\\\"";
            }
            else
            {
                // cliHost cannot be null here, because the check above returned when both the
                // project path and the bundled host were missing.
                terminalCommand = $"\\\"{cliHost!.ExecutablePath}\\\" " +
                                  $"{execKind} \\\"{bytecodePath}\\\" " +
                                  $"{instrumentationArg} \\\"{debugSession.ConnectionInfo}\\\"";
            }
            // Only compiled images receive the metadata file and diagnostics directory options.
            if (artifact != null)
            {
                string metadataPath = Path.Combine(
                    tempDeployDir,
                    "app.metadata.json");
                terminalCommand += $" --application-metadata \\\"{metadataPath}\\\"";
                // Diagnostics go under the app data directory rather than the temp directory, so
                // they survive the cleanup in the finally block.
                string diagnosticsDirectory = Path.Combine(
                    StudioPaths.AppDataDirectory,
                    "InternalCompiledOperations",
                    "diagnostics");
                terminalCommand += $" --compiled-diagnostics \\\"{diagnosticsDirectory}\\\"";
            }

            // Pass --plugin-runtime when present so the runtime loader can resolve plugin
            // assemblies from the temp deploy directory (native DLLs etc.).
            if (File.Exists(runtimeJsonPath))
                terminalCommand += $" --plugin-runtime \\\"{runtimeJsonPath}\\\"";

            // The artifact's arguments take precedence over the build settings; null, empty or
            // whitespace-only text adds nothing, and any other text is appended verbatim with no
            // extra quoting.
            string? extraArgs = artifact?.CommandLineArguments ??
                                buildSettings?.CommandLineArgs;
            if (!string.IsNullOrWhiteSpace(extraArgs))
                terminalCommand += $" {artifact?.CommandLineArguments ?? buildSettings?.CommandLineArgs}";

            // cd into deploy dir so the runtime can load relative native library paths.
            terminalCommand = $"cd \\\"{tempDeployDir}\\\" && {terminalCommand}";

            progress?.Report("Launching terminal...");
            // An injected factory is used when set and returns a start info; otherwise the default
            // terminal start info is built.
            var psi = _terminalStartInfoFactory?.Invoke(terminalCommand) ??
                      CreateTerminalStartInfo(terminalCommand);

            // The process started here is the terminal, and the run is never awaited through it;
            // completion comes from the debug session's Terminated event.
            using var p = Process.Start(psi)!;

            // Published so other members can reach the session while the run is in progress.
            _activeRemoteSession = debugSession;

            // Complete the run when the debug session reports termination.
            var tcs = new TaskCompletionSource<RunResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling the token calls Cancel on a ProcessRun holding the session, token and
            // completion source; the static lambda takes that object as state instead of capturing
            // locals, and the registration is disposed when the method returns.
            using var onCancel = ct.Register(
                static s => ((ProcessRun)s!).Cancel(),
                new ProcessRun(
                    () => { },
                    debugSession,
                    ct,
                    tcs));

            // Exit code 0 counts as success; any other code is faulted and carries the session's
            // last termination and runtime errors. TrySetResult ignores a second Terminated event
            // or a result already set by cancellation.
            Action<int, string> termHandler = (exitCode, _) =>
            {
                ProcessRunOutcome outcome = exitCode == 0
                    ? new ProcessRunOutcome(ProcessRunOutcomeKind.Succeeded)
                    : new ProcessRunOutcome(
                        ProcessRunOutcomeKind.Faulted,
                        debugSession.LastTerminationError,
                        debugSession.LastRuntimeError);
                tcs.TrySetResult(CreateProcessRunResult(outcome));
            };
            // The handler is attached before waiting for the connection, so a termination right
            // after the child connects is not missed.
            debugSession.Terminated += termHandler;

            // First wait for the child to dial in.
            try
            {
                progress?.Report("Waiting for debugger...");
                // Cancellation before the child dials in ends the run as cancelled without waiting
                // for termination.
                await debugSession.WaitForConnectionAsync(ct);
                onConnected?.Invoke();
            }
            catch (OperationCanceledException)
            {
                return new RunResult(new List<CompilationError>(), true);
            }

            // The completion source is created with RunContinuationsAsynchronously, so the code
            // after this await does not run inline on the thread that raised Terminated.
            RunResult result = await tcs.Task;
            _activeRemoteSession = null;
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this method's token is mapped to a cancelled result; an
            // OperationCanceledException from any other source propagates.
            return new RunResult(new List<CompilationError>(), true);
        }
        finally
        {
            // Clean up temp deployment directory
            _ = Task.Run(() =>
            {
                try
                {
                    // Deletion runs on the thread pool without being awaited, and any failure, for
                    // example a file still held open by the host, is ignored.
                    if (Directory.Exists(tempDeployDir))
                        Directory.Delete(tempDeployDir, recursive: true);
                }
                catch { /* ignore cleanup errors */ }
            });
        }
    }

    /// <summary>
    /// Desktop launcher: host the interpreter debug socket, start cli-host with
    /// <c>--bytecode &lt;file&gt; --debug-pipe &lt;socket&gt;</c>, and wait for that
    /// child process to connect. The child stays alive after the socket closes and
    /// remains the process that renders the application window.
    /// </summary>
    public async Task<RunResult> RunDesktopAsync(
        RemoteDebugSession debugSession,
        ProcessStartInfo startInfo,
        DesktopRunDeployment? deployment,
        IProgress<string>? progress,
        CancellationToken ct,
        Action? onConnected = null,
        Action<string>? onOutput = null,
        Action<string>? onErrorOutput = null,
        Action<string>? onOperatingSystemMessage = null)
    {
        // The caller builds the start info, so output redirection and arguments are its
        // responsibility; the process is disposed after the finally block runs.
        using var process = new Process { StartInfo = startInfo };
        // Exposed for asynchronous cancellation and process-tree teardown.  The
        // exact native pipe instance is also exposed because a second Studio
        // run can replace the session’s current instance before cleanup gets a
        // chance to observe the first child process.
        var run = new DesktopProcessRun(process, deployment);

        // Stays null until a branch decides the result; the null-forgiving return at the end
        // relies on every path that does not throw setting it.
        RunResult? outcome = null;
        try
        {
            // Stream progress to console as the child produces it.
            var captured = new StringBuilder();
            // Output events arrive on thread-pool threads, so the stderr buffer is only touched
            // under this lock, both here and in the message builders that read it.
            var capturedLock = new object();
            process.OutputDataReceived += (_, e) =>
            {
                // A null Data value marks the end of the stream, not an empty line.
                if (e.Data == null) return;
                onOutput?.Invoke(e.Data);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                // Preserve only a small host log independent of the guest program's output.
                lock (capturedLock)
                {
                    // The size check happens before appending, so one line can overshoot the cap:
                    // at 65,000 characters, a 2,000-character line brings the buffer to 67,001,
                    // and every later line is dropped.
                    if (captured.Length < 64 * 1024)
                    {
                        captured.Append(e.Data);
                        captured.Append('\n');
                    }
                }
                onErrorOutput?.Invoke(e.Data);
            };

            progress?.Report("Launching app...");
            // The run object starts the process before ownership is published, so cancellation
            // never sees an unstarted run.
            run.Start(ct);
            // Publish process ownership independently.  Cancellation takes the
            // first non-null owner value and terminates it; the PID publishes
            // only after Process.Start has completed.
            Volatile.Write(ref _activeDesktopRun, run);
            _activeProcess = process;
            _activeRemoteSession = debugSession;
            // Asynchronous reading starts only after both handlers are attached; it requires
            // redirected output in the caller's start info, otherwise the process class throws
            // InvalidOperationException.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Race the debugger connection against early child exit, then keep the process.
            if (debugSession != null)
            {
                progress?.Report("Waiting for debugger...");
                // A non-null result means the child exited before connecting; null means the
                // debugger connected.
                var earlyExit = await WaitForDebugConnectionOrProcessExitAsync(debugSession, process, ct)
                    .ConfigureAwait(false);
                if (earlyExit is not null)
                {
                    // The parameterless WaitForExit also waits for the asynchronous output
                    // handlers to finish, so the captured stderr is complete before it goes into
                    // the message.
                    process.WaitForExit();
                    // An exit caused by a stop request or cancellation is reported as cancelled
                    // rather than as a connection failure.
                    if (ct.IsCancellationRequested || run.StopRequested)
                    {
                        outcome = new RunResult(new List<CompilationError>(), true);
                    }
                    else
                    {
                        outcome = new RunResult(new List<CompilationError>
                        {
                            new("Run Error", CreateDebuggerConnectionFailureMessage(
                                earlyExit.Value,
                                captured,
                                capturedLock), "", 0, 0)
                        }, false);
                    }
                }
                else
                {
                    // The connection callback fires only after a successful connection, never on
                    // the early-exit path.
                    onConnected?.Invoke();
                }
            }

            if (outcome is null)
            {
                progress?.Report("Running...");

                try
                {
                    // Cancellation makes WaitForExitAsync throw, which is mapped to a cancelled
                    // result below; the process is still ended in the finally block.
                    await process.WaitForExitAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    outcome = new RunResult(new List<CompilationError>(), true);
                }

                if (outcome is null)
                {
                    // Drains the redirected output again, so the exit-code message below sees
                    // every stderr line.
                    process.WaitForExit();

                    if (ct.IsCancellationRequested || run.StopRequested)
                    {
                        outcome = new RunResult(new List<CompilationError>(), true);
                    }
                    else if (process.ExitCode != 0)
                    {
                        // A termination error reported by the session is preferred; the located
                        // form is used when one can be built from the last exception, otherwise
                        // the plain message with no file or position.
                        if (debugSession?.LastTerminationError != null)
                        {
                            var located = CreateRuntimeErrorFromLastException(debugSession);
                            outcome = located is null
                                ? new RunResult(new List<CompilationError>
                                {
                                    new("Runtime Error",
                                        debugSession.LastTerminationError, "", 0, 0)
                                }, false)
                                : new RunResult(new List<CompilationError> { located }, false);
                        }
                        else
                        {
                            // With no session error, the message is the exit code plus the
                            // captured host stderr.
                            outcome = new RunResult(new List<CompilationError>
                            {
                                new("Runtime Error",
                                    AppendHostErrorOutput(
                                        $"App exited with code {process.ExitCode}.",
                                        captured,
                                        capturedLock),
                                    "", 0, 0)
                            }, false);
                        }
                    }
                    else
                    {
                        // Exit code 0 without a stop request is a plain success.
                        outcome = new RunResult(new List<CompilationError>(), false);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            outcome = new RunResult(new List<CompilationError>(), true);
        }
        finally
        {
            // The image is now safely read, so requested or failing execution
            // terminates the exact released child before deployment cleanup.
            try
            {
                // Runs on every path, including success and exceptions, so the host is known to
                // have exited before the shared handles are cleared.
                await run.EnsureHostExitedAsync().ConfigureAwait(false);
            }
            finally
            {
                // Clear each handle independently.  Cancellation or cleanup
                // failure must not leave a stale child PID or native pipe
                // visible to a later Studio process started from this process.
                Interlocked.CompareExchange(
                    ref _activeDesktopRun,
                    null,
                    run);
                Interlocked.CompareExchange(ref _activeProcess, null, process);
                Interlocked.CompareExchange(
                    ref _activeRemoteSession,
                    null,
                    debugSession);
            }
        }

        // Every path that does not throw sets outcome, so the null-forgiving operator holds.
        return outcome!;
    }

    /// <summary>
    /// Deploy path for <see cref="ProjectType.Web"/> and <see cref="ProjectType.Plugin"/>
    /// projects: pushes the bytecode + plugin manifest (if any) to the running Telsaren.DeployServer
    /// over a separate TCP connection, then waits for the ensuing debug connection on the
    /// caller-supplied session to complete the handshake.
    /// </summary>
    public async Task<RunResult> RunViaDeploymentAsync(
        string remoteHost,
        int remotePort,
        string? webDeploymentJson,
        ProjectType projectType,
        CompiledOperationArtifact? artifact,
        IProgress<string>? progress,
        CancellationToken ct,
        Action<RemoteDebugSession>? onSessionCreated = null,
        Action? onConnected = null,
        Action<string>? onWebAppLaunchUrlChanged = null,
        bool openWebBrowser = true,
        WebDeploymentCapabilities? expectedWebCapabilities = null,
        DeploymentCapabilities? expectedPluginCapabilities = null,
        TelsarenFunction? function = null,
        BuildSettings? buildSettings = null,
        ProjectMetadata? metadata = null,
        Action<string>? onOutput = null,
        Action<string>? onErrorOutput = null,
        IReadOnlyList<DeployResource>? deployResources = null)
    {
        // The session is created and handed to the caller before anything can fail, so the caller
        // holds it even when deployment is rejected.
        var session = new RemoteDebugSession();
        onSessionCreated?.Invoke(session);
        if (artifact != null)
            deployResources = artifact.Resources;

        // The bytecode comes from the artifact when one is given, otherwise from the function and
        // build settings.
        var deploy = new Telsaren.DeployServer.DeploymentRequest
        {
            Bytecode        = CaptureBytecode(
                artifact,
                function,
                buildSettings,
                metadata),
            AutoLaunchBrowser = openWebBrowser
        };

        // Blank JSON leaves WebDeployment unset; this runs before the try below, so a
        // JsonException from malformed JSON reaches the caller rather than becoming a Deploy
        // Error.
        if (!string.IsNullOrWhiteSpace(webDeploymentJson))
            deploy.WebDeployment = JsonSerializer.Deserialize<Telsaren.DeployServer.WebDeploymentDescriptor>(
                webDeploymentJson);

        // Resources are resolved without a project path, from the resource list alone.
        var resourceDeployment = ProjectAssetDeployment.ResolveForDeployment(
            projectPath: null,
            deployResources);
        deploy.ResourceSyncRoot = resourceDeployment.SyncRoot;
        deploy.WebFallbackBytes = resourceDeployment.WebFallback;

        try
        {
            using var client = new TcpClient();
            // Both the connection and the request/response exchange observe the token, so
            // cancellation here ends in the cancelled catch at the bottom.
            await client.ConnectAsync(remoteHost, remotePort, ct);
            var stream = client.GetStream();

            progress?.Report($"Connecting to {remoteHost}:{remotePort}...");
            // One encoded request is sent and one response frame is read back before the stream is
            // used for anything else.
            byte[] response = await DeploymentWire.SendAndReceiveAsync(
                    stream,
                    DeploymentWire.EncodeRequest(deploy),
                    ct)
                .ConfigureAwait(false);
            DeploymentResponse ack = DeploymentWire.DecodeResponse(response);

            // A rejected deployment becomes a Deploy Error, using the server's message when it
            // supplies one.
            if (!ack.Success)
            {
                return new RunResult(new List<CompilationError>
                {
                    new("Deploy Error", ack.ErrorMessage ?? "Deployment rejected", "", 0, 0)
                }, false);
            }

            // The launch URL is preferred, then the serving URL, and an empty string is reported
            // when neither is given.
            onWebAppLaunchUrlChanged?.Invoke(ack.WebAppLaunchUrl ?? ack.ServingAtUrl ?? "");
            bool pluginDebuggedSuccessfully = false;
            bool pluginStopRequested = false;
            var pluginBrowserUrls = new ObservableCollection<string>();
            // The emulator runs only for plugin projects whose acknowledgement carries diagnostics
            // and when an output sink exists to receive its lines.
            if (projectType == ProjectType.Plugin &&
                ack.Diagnostics is not null &&
                onOutput is not null)
            {
                var emulator = new PluginEmulatorService();
                if (emulator.CanCreateEmulatorRequest(function))
                {
                    PluginEmulatorRequest plugin = emulator.CreateRequest(function!);
                    progress?.Report($"Running {plugin.Manifest.PluginName} emulator...");
                    Task<PluginEmulatorResult> pluginTask = Task.Run(() => emulator.Execute(
                        plugin,
                        output => onOutput(output.Trim()),
                        ack.Diagnostics));
                    // Cancelling the token cancels the emulator request by its id while Execute
                    // runs on the thread pool.
                    using var stopRegistration = ct.Register(() => emulator.Cancel(plugin.RequestId));
                    PluginEmulatorResult result;
                    try
                    {
                        result = await pluginTask.WaitAsync(ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // The emulator task is awaited after cancelling it, so it has stopped
                        // before the cancelled result is returned.
                        emulator.Cancel(plugin.RequestId);
                        await pluginTask.ConfigureAwait(false);
                        return new RunResult(new List<CompilationError>(), true);
                    }
                    // These results decide the branches below: a successful emulator run skips the
                    // debug connection entirely.
                    pluginDebuggedSuccessfully = result.Succeeded;
                    pluginStopRequested = result.StopRequested;
                    pluginBrowserUrls = result.BrowserUrls;
                }
            }

            // Hand off to the bootstrap: wait for the peer daemon to dial back on the debug
            // socket, register the session, and read the capabilities frame.  Browser auto-launch
            // happens inside the bootstrap before it blocks on capability read.
            if (!pluginDebuggedSuccessfully && ack.DebugSocket is { Length: > 0 } sock)
            {
                progress?.Report("Connecting debugger...");
                string connInfo = $"socket:{sock}";
                // The web expectations are copied with the plugin expectations set on the copy, so
                // a single value carries both targets.
                var expectations = HostCapabilityExpectations.Targets(expectedWebCapabilities) with
                {
                    Plugin = expectedPluginCapabilities
                };
                try
                {
                    await session.ConfigureExpectedCapabilitiesAsync(connInfo, expectations)
                        .ConfigureAwait(false);
                    // The remote session loop is started without awaiting it, so it is already
                    // handling the connection while capabilities are awaited below.
                    Task<RunResult> remoteTask = RunRemoteSessionAsync(session, onConnected, ct);

                    // The first matching branch picks the progress text; Mac Catalyst is tested
                    // before iOS because the iOS check also returns true on Mac Catalyst, and the
                    // Android branch does not require Apple or web capabilities.
                    RemoteHostCapabilities caps = await session.WaitForCapabilitiesAsync().ConfigureAwait(false);
                    if (projectType == ProjectType.Web && caps.Web is not null)
                    {
                        progress?.Report(BuildWebLaunchMessage(caps, ack));
                    }
                    else if (OperatingSystem.IsMacCatalyst() && caps.Apple is not null)
                    {
                        progress?.Report("Running macOS Catalyst...");
                    }
                    else if (OperatingSystem.IsIOS() && caps.Apple is not null)
                    {
                        progress?.Report(FormatDeploymentModeMessage("Running", caps));
                    }
                    else if (OperatingSystem.IsTvOS() && caps.Apple is not null)
                    {
                        progress?.Report(FormatDeploymentModeMessage("Running", caps));
                    }
                    else if (OperatingSystem.IsAndroid())
                    {
                        progress?.Report(FormatDeploymentModeMessage("Running", caps));
                    }
                    else if (projectType == ProjectType.Plugin)
                    {
                        // The plugin URL comes from the emulator first, then from the remote host
                        // and debug port, and finally falls back to the bare host name.
                        string? pluginUrl = pluginBrowserUrls.FirstOrDefault();

                        if (caps.Debug is DebugCapabilities debug)
                        {
                            pluginUrl ??= BuildPluginBrowserUrl(remoteHost, debug.Port);
                            progress?.Report($"Debugging plugin on {pluginUrl}...");
                        }
                        else
                        {
                            pluginUrl ??= remoteHost;
                            progress?.Report($"Running plugin on {pluginUrl}...");
                        }

                        onWebAppLaunchUrlChanged?.Invoke(pluginUrl);
                    }

                    // Polls until the session terminates, issuing a stop whenever the token is
                    // cancelled and the debugger is not suspended, and yields between checks.
                    var pluginDebugTask = Task.Run(async () =>
                    {
                        while (!session.IsTerminated)
                        {
                            if (ct.IsCancellationRequested && session.DebugState != DebuggerState.Suspended)
                            {
                                session.StopAsync().GetAwaiter().GetResult();
                            }
                            await Task.Yield();
                        }
                    });

                    RunResult result = await remoteTask.ConfigureAwait(false);
                    if (pluginDebuggedSuccessfully && !pluginStopRequested)
                    {
                        progress?.Report("Running plugin emulator...");
                        try
                        {
                            await pluginDebugTask.WaitAsync(ct).ConfigureAwait(false);
                            return new RunResult(new(), false);
                        }
                        catch (OperationCanceledException)
                        {
                            return new RunResult(new List<CompilationError>(), true);
                        }
                    }

                    // When the emulator succeeded, a connection failure is not reported and the
                    // run ends once the polling task finishes.
                    if (result.DebuggerConnectionFailure is not null && pluginDebuggedSuccessfully)
                    {
                        await pluginDebugTask.ConfigureAwait(false);
                        return new RunResult(new(), false);
                    }

                    // Any other connection failure is reported as a Run Error carrying the
                    // session's failure text.
                    if (result.DebuggerConnectionFailure is not null)
                    {
                        return new RunResult(new List<CompilationError>
                        {
                            new("Run Error",
                                result.DebuggerConnectionFailure,
                                "", 0, 0)
                        }, false);
                    }

                    return result;
                }
                catch (OperationCanceledException)
                {
                    // Any cancellation inside this branch is reported as cancelled, whether or not
                    // the method's token caused it.
                    return new RunResult(new List<CompilationError>(), true);
                }
                catch (Exception ex)
                {
                    // Other failures keep the full exception text, stack trace included, in a
                    // Runtime Error.
                    return new RunResult(new List<CompilationError>
                    {
                        new("Runtime Error", ex.ToString(), "", 0, 0)
                    }, false);
                }
                finally
                {
                    // The session is disposed on every path out of this branch, and any disposal
                    // error is ignored.
                    try { await session.DisposeAsync().ConfigureAwait(false); } catch { }
                }
            }

            // Non-debug deploy: the daemon returned ServingAtUrl and will not dial back.
            // WebAppLaunchUrl is already forwarded by the bootstrap when the daemon supplies it
            // (DebugSocket is blank in that case); wire the completion callback here as well.
            if (onConnected != null || onOutput != null || onErrorOutput != null)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Without a debug socket the server may never dial back, so this
                        // background wait only fires onConnected if a connection does arrive;
                        // every failure is swallowed.
                        await session
                            .WaitForConnectionAsync(ct)
                            .ConfigureAwait(false);
                        onConnected?.Invoke();
                    }
                    catch
                    {
                        // Deploy hosts without debug capabilities do not dial back.
                    }
                }, ct);

            // A deployment without a debug connection counts as a success as soon as it is
            // acknowledged; nothing waits for the remote app to finish.
            return new RunResult(new List<CompilationError>(), false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this method's token becomes a cancelled result here.
            return new RunResult(new List<CompilationError>(), true);
        }
        catch (Exception ex)
        {
            // Any other failure during connecting or exchange is a Deploy Error with the
            // exception's message only.
            return new RunResult(new List<CompilationError>
            {
                new("Deploy Error", ex.Message, "", 0, 0)
            }, false);
        }
    }
}

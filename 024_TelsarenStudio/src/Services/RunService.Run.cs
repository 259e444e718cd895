/*
 * Runs a local project by its type: Web goes to a new WebRunCoordinator, Mobile to the simulator
 * coordinator, Worker is refused with a Run Error, CommandLine is started in the command-line
 * host, and every other type goes to RunDesktopAsync. The command-line paths stage a payload in a
 * fresh temp folder, get a ProcessStartInfo from CreateCliHostStartInfo, and pass it to
 * RunHostProcessAsync, which waits for exit, Stop or cancellation. _activeRemoteSession and
 * _activeProcess are shared with the rest of the service, and each run resets them with a
 * compare-exchange. Temp folders are deleted in the background 30 seconds after a run ends.
 */
using System.Diagnostics;
using System.Text;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// The Studio's Run and Debug of a local project: a Web project runs in the web host, a Mobile
/// project in the simulator, a command-line project in the command-line host, a Worker project
/// only through the application that references it, and any other in the desktop host. The app's output comes back through the callbacks; Stop and cancellation
/// end it.
/// </summary>
internal sealed partial class RunService
{
    public async Task<RunResult> RunAsync(
        TelsarenFunction function,
        StudioDebugger debugger,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        Func<string>? onInput,
        BuildSettings buildSettings,
        CancellationToken ct,
        ProjectType projectType,
        RemoteDebugSession? remoteSession,
        Action? onConnected,
        byte[]? appIconData,
        ProjectMetadata metadata,
        IReadOnlyList<DeployResource> deployResources,
        IProgress<string>? progress,
        IReadOnlyList<WebPageLayoutManifestEntry>? webLayoutManifest,
        TelsarenProject? webProject,
        WebCanvasClientCompiler.Result? canvasClient,
        IReadOnlyList<WebImageAssetDeployment>? webImageAssets,
        Action<string?>? onWebAppLaunchUrlChanged,
        Action<string>? onOperatingSystemMessage,
        MobilePreviewRunRequest? mobileRequest,
        MobileSimulatorRunRequest? simulatorRequest,
        WebInstallationDeployment? webDeployment)
    {
        // Every branch runs inside this try, so a cancellation from ct in any of them becomes a
        // cancelled result, and the finally always releases the session.
        try
        {
            if (projectType == ProjectType.Web && webProject is not null)
            {
                var payload = new WebRunPayload(function, webProject, buildSettings, metadata,
                    webLayoutManifest ?? [], deployResources, canvasClient, webImageAssets, webDeployment);
                // The session is recorded as active for the whole Web run; the finally resets the
                // field when the run ends.
                _activeRemoteSession = remoteSession;
                return await new WebRunCoordinator().RunAsync(payload, remoteSession, onConnected, progress, ct,
                    onWebAppLaunchUrlChanged).ConfigureAwait(false);
            }

            if (projectType == ProjectType.Mobile)
            {
                // The pattern fails both when no simulator target was chosen and when no
                // coordinator is available; either way a Run Error is returned and nothing starts.
                if (simulatorRequest is null || MobileSimulatorCoordinator is not { } simulator)
                    return new RunResult([new CompilationError("Run Error",
                        "Mobile projects run in the simulator: choose a simulator as the run target.", "", 0, 0)], false);
                _activeRemoteSession = remoteSession;
                // Cancelling ct calls the simulator's Stop; the registration is disposed when this
                // branch returns, so a later cancellation does not stop it.
                using var stop = ct.Register(simulator.Stop);
                return await simulator.RunAsync(function, simulatorRequest, remoteSession, buildSettings, metadata,
                    onConnected, onOperatingSystemMessage ?? onErrorOutput, progress, ct).ConfigureAwait(false);
            }

            // A Worker runs only inside the application that references it, through a WorkerPool.
            if (projectType == ProjectType.Worker)
                return new RunResult([new CompilationError("Run Error",
                    "A Worker project runs in the command-line or desktop project that references it: run that project, which starts it through a WorkerPool.",
                    "", 0, 0)], false);

            if (projectType == ProjectType.CommandLine)
                return await RunCommandLineAsync(function, buildSettings, metadata, deployResources, progress,
                    remoteSession, onConnected, onOutput, onErrorOutput, onInput, ct).ConfigureAwait(false);

            // The in-process debugger is passed only when there is no remote session; with a
            // remote session, debugging goes through that session and the debugger argument is
            // null.
            return await RunDesktopAsync(function, buildSettings, metadata, deployResources, appIconData, progress,
                remoteSession is null ? debugger : null, onOutput, onErrorOutput, ct, onOperatingSystemMessage,
                remoteSession, onConnected).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through ct is turned into a cancelled result; any other
            // OperationCanceledException propagates.
            return new RunResult([], true);
        }
        finally
        {
            // The field is reset only if it still holds this run's session, so a session that a
            // newer run stored there is not cleared. With a null remoteSession and a null field,
            // this changes nothing.
            Interlocked.CompareExchange(ref _activeRemoteSession, null, remoteSession);
        }
    }

    /// <summary>
    /// Runs a command-line project in the command-line host (a source checkout's project through
    /// dotnet run, else the bundled cli-host) with the bytecode and its debug information (a runtime
    /// error names its source line) staged in a fresh folder. The
    /// host's output streams to the callbacks, the console input lines come from onInput.
    /// </summary>
    private async Task<RunResult> RunCommandLineAsync(
        TelsarenFunction function,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        IReadOnlyList<DeployResource> deployResources,
        IProgress<string>? progress,
        RemoteDebugSession? debugSession,
        Action? onConnected,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        Func<string?>? onInput,
        CancellationToken ct)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder.
        var tempDeployDir = Path.Combine(Path.GetTempPath(), $"telsaren-run-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(tempDeployDir);
            var bytecodePath = Path.Combine(tempDeployDir, "app.objoc");
            progress?.Report("Serializing bytecode...");
            // The bytecode is written with debug info so the host can name the source line of a
            // runtime error.
            await using (var fileStream = File.Create(bytecodePath))
            await using (var writer = new BinaryWriter(fileStream))
                WriteBytecode(writer, function, buildSettings, metadata, debugInfo: true);

            progress?.Report("Staging resources...");
            // Cancellation is checked only once, after serialization and before resources are
            // staged.
            ct.ThrowIfCancellationRequested();
            ProjectAssetDeployment.SyncResources(tempDeployDir, deployResources);
            // The runtime config is passed to the host only if resource staging put that file in
            // the folder.
            var runtimeConfigPath = Path.Combine(tempDeployDir, "app.runtime.json");

            var hostArguments = CreateDesktopHostArguments(bytecodePath, null, debugSession?.ConnectionInfo,
                buildSettings?.CommandLineArgs, false, ProfilePipe, ResolveProfilerAssemblyPath(AppContext.BaseDirectory, null),
                File.Exists(runtimeConfigPath) ? runtimeConfigPath : null, false);
            // Standard input is redirected only when there is an input source. A null start info
            // means no host was found, and nothing is started.
            if (CreateCliHostStartInfo(hostArguments, buildSettings, metadata, tempDeployDir, onInput is not null)
                is not { } startInfo)
                return MissingCliHostResult();

            progress?.Report("Starting app...");
            return await RunHostProcessAsync(startInfo, debugSession, onConnected, onOutput, onErrorOutput, onInput, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            // On every exit, including failures, deletion runs 30 seconds later on a task that is
            // not awaited; any deletion error is ignored.
            _ = Task.Run(async () =>
            {
                await Task.Delay(30_000).ConfigureAwait(false);
                try { Directory.Delete(tempDeployDir, recursive: true); } catch { }
            });
        }
    }

    /// <summary>
    /// Runs a compiled (C#) image in the command-line host (--compiled-image), its resources
    /// staged beside it.
    /// </summary>
    public async Task<RunResult> RunAsync(
        CompiledOperationArtifact artifact,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        CancellationToken ct,
        RemoteDebugSession? remoteSession,
        Action? onConnected,
        IProgress<string>? progress)
    {
        var tempDeployDir = Path.Combine(Path.GetTempPath(), $"telsaren-run-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(tempDeployDir);
            progress?.Report("Preparing application...");
            var imagePath = Path.Combine(tempDeployDir, "app.objoci");
            // The serialized image is written with ct, so cancellation here reaches the catch
            // below.
            await File.WriteAllBytesAsync(imagePath, artifact.Image.Serialize(), ct).ConfigureAwait(false);
            progress?.Report("Staging resources...");
            ProjectAssetDeployment.SyncResources(tempDeployDir, artifact.Resources);
            var runtimeConfigPath = Path.Combine(tempDeployDir, "app.runtime.json");
            // Paths are quoted and the artifact's arguments are appended as they are. For example,
            // with a runtime config and arguments "-v" the result is --compiled-image
            // "<dir>/app.objoci" --plugin-runtime "<dir>/app.runtime.json" -v.
            var hostArguments = $"--compiled-image \"{imagePath}\"";
            if (File.Exists(runtimeConfigPath))
                hostArguments += $" --plugin-runtime \"{runtimeConfigPath}\"";
            if (!string.IsNullOrWhiteSpace(artifact.CommandLineArguments))
                hostArguments += " " + artifact.CommandLineArguments;
            // With null settings and metadata, no MSBuild identity properties are added, and input
            // is not redirected.
            if (CreateCliHostStartInfo(hostArguments, null, null, tempDeployDir, false) is not { } startInfo)
                return MissingCliHostResult();

            progress?.Report("Starting app...");
            // This run has no debug session and no console input.
            return await RunHostProcessAsync(startInfo, null, null, onOutput, onErrorOutput, null, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new RunResult([], true);
        }
        finally
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(30_000).ConfigureAwait(false);
                try { Directory.Delete(tempDeployDir, recursive: true); } catch { }
            });
        }
    }

    /// <summary>The command-line host: a source checkout's project through dotnet run, else the bundled cli-host; null when neither is there.</summary>
    private static ProcessStartInfo? CreateCliHostStartInfo(
        string hostArguments,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        string workingDirectory,
        bool redirectInput)
    {
        // Output and error are always redirected for streaming; UseShellExecute must be false for
        // redirection to work.
        var startInfo = new ProcessStartInfo
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = redirectInput,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // A source checkout's project is preferred over the bundled host when both exist.
        if (FindSourceProject(Path.Combine("007_part", "Telsaren.Host.CLI.csproj")) is { } cliProject)
        {
            // Only build errors reach the app's console, not the build's warnings and progress.
            var arguments = $"run --project \"{cliProject}\" -clp:ErrorsOnly";
            // Identity properties are added only when settings and metadata are both present.
            if (buildSettings is not null && metadata is not null)
                ProjectIdentityMetadata.AppendMsBuildPropertyArguments(ref arguments, buildSettings, metadata);
            startInfo.FileName = "dotnet";
            // The "--" separates dotnet run's own options from the host's. For example: run
            // --project "<path>" -clp:ErrorsOnly -- --compiled-image "<image>".
            startInfo.Arguments = $"{arguments} -- {hostArguments}";
            return startInfo;
        }

        if (BundledHostLocator.FindCliHost() is not { } cliHost)
            return null;
        startInfo.FileName = cliHost.ExecutablePath;
        startInfo.Arguments = hostArguments;
        return startInfo;
    }

    private static RunResult MissingCliHostResult() =>
        new([new CompilationError("Run Error",
            "The command-line host was not found. Reinstall Studio, or run Studio from a source checkout that contains 007_part.",
            "", 0, 0)], false);

    /// <summary>
    /// Starts a host process and waits for it to end, for Stop (through the debug session or
    /// StopProcess) or for cancellation, which ends its process tree. A non-zero exit is a
    /// runtime error, with the app's last exception when its debug session reported one.
    /// </summary>
    private async Task<RunResult> RunHostProcessAsync(
        ProcessStartInfo startInfo,
        RemoteDebugSession? debugSession,
        Action? onConnected,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        Func<string?>? onInput,
        CancellationToken ct)
    {
        using var process = new Process { StartInfo = startInfo };
        // stopped completes on a Stop request or on cancellation; its continuations run
        // asynchronously, so whoever triggers it does not run the rest of this method inline.
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Action stopForwarder = () =>
        {
            debugSession?.Stop();
            stopped.TrySetResult();
        };
        // Lines arrive without their terminator, so "\n" is added back; a null Data marks the end
        // of the stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) onOutput(e.Data + "\n"); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) onErrorOutput(e.Data + "\n"); };
        // The handler is attached before the process starts and removed in the finally, so it
        // never outlives this run.
        if (debugSession != null)
            debugSession.StopRequested += stopForwarder;
        try
        {
            process.Start();
            _activeProcess = process;
            // The session is stored only when no other session is already recorded.
            _activeRemoteSession ??= debugSession;
            // Asynchronous line reading can begin only after Start.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (onInput is not null)
                _ = Task.Run(() => ForwardInput(process, onInput), CancellationToken.None);
            if (debugSession is not null)
                _ = Task.Run(async () =>
                {
                    await debugSession.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    onConnected?.Invoke();
                }, ct);

            using var reg = ct.Register(() => stopped.TrySetResult());
            // The exit wait ignores ct, so cancellation ends the wait only through stopped.
            var exit = process.WaitForExitAsync(CancellationToken.None);
            // If Stop or cancellation finishes first, the run is reported as cancelled, and the
            // finally kills the process tree.
            if (await Task.WhenAny(exit, stopped.Task).ConfigureAwait(false) != exit)
                return new RunResult([], true);
            // By this point exit has finished, so the await returns at once.
            await exit.ConfigureAwait(false);
            if (process.ExitCode == 0)
                return new RunResult([], false);
            // A non-zero exit prefers the error from the debug session's last exception. Otherwise
            // an exit code of 3 gives "App exited with code 3."
            var error = CreateRuntimeErrorFromLastException(debugSession)
                ?? new CompilationError("Runtime Error", $"App exited with code {process.ExitCode}.", "", 0, 0);
            return new RunResult([error], false);
        }
        finally
        {
            if (debugSession != null)
                debugSession.StopRequested -= stopForwarder;
            // The field is reset only if it still refers to this process.
            Interlocked.CompareExchange(ref _activeProcess, null, process);
            try
            {
                // Any process still running is killed with its child processes; an exception, such
                // as the process exiting between the check and the kill, is ignored.
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch { }
        }
    }

    // Each line the Studio's console input gives is written to the app's standard input; null closes it.
    private static void ForwardInput(Process process, Func<string?> onInput)
    {
        try
        {
            while (!process.HasExited)
            {
                var line = onInput();
                // The process may have ended while onInput was waiting, so this is checked again
                // before writing.
                if (process.HasExited)
                    return;
                // Closing standard input lets the app read end-of-input.
                if (line is null)
                {
                    // No more input (the run was stopped or the input closed).
                    process.StandardInput.Close();
                    return;
                }
                process.StandardInput.WriteLine(line);
                // Each line is flushed so the app receives it at once instead of when a buffer
                // fills.
                process.StandardInput.Flush();
            }
        }
        catch (IOException)
        {
            // The app closed its input or ended.
        }
        catch (InvalidOperationException)
        {
            // The process ended.
        }
    }
}

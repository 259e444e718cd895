/*
 * Runs a compiled Telsaren function by launching a desktop host process. Each run writes the
 * function's bytecode into a fresh temporary directory, stages icons and project resources beside
 * it, then picks a host: a desktop host project found on disk is preferred, and a bundled or
 * overridden host executable is used otherwise. Per-OS start info is built with one shared
 * argument builder, and the bundled video runtime is staged when needed. The host is then started
 * and its exit, a debugger stop request or cancellation is turned into a single RunResult.
 * RunDesktopAsync hands off to RunViaRemoteDebugTransportAsync when _useExternalDebugHostOverride
 * is set; that path repeats the same staging but requires a debugger, and both paths delete the
 * temporary directory 30 seconds after returning.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Profiler;
using Telsaren.Studio.Models;
using Telsaren.StdLib;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

internal sealed partial class RunService
{
    /// <summary>
    /// Runs the app in the desktop host, its output streamed to the callbacks.
    /// </summary>
    public Task<RunResult> RunCompiledAsync(
        TelsarenFunction function,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        IReadOnlyList<DeployResource> deployResources,
        byte[]? appIconData,
        IProgress<string>? progress,
        StudioDebugger? debugger,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        CancellationToken ct,
        Action<string>? onOperatingSystemMessage = null,
        MobileRunOptions? mobileOptions = null)
    {
        // Forwards every argument except mobileOptions; session and onConnected keep their null
        // defaults, so the debug connection, if any, comes from debugger.Session.
        return RunDesktopAsync(function, buildSettings, metadata, deployResources, appIconData, progress, debugger, onOutput, onErrorOutput, ct, onOperatingSystemMessage);
    }

    /// <summary>
    /// The session and onConnected parameters let a caller supply its own debug session instead of
    /// the debugger's. When a session is given, onConnected fires once the host connects to it. The
    /// returned task completes on normal exit, a non-zero exit, a stop request from the debug
    /// session or cancellation, whichever is first.
    /// </summary>
    private async Task<RunResult> RunDesktopAsync(
        TelsarenFunction function,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        IReadOnlyList<DeployResource> deployResources,
        byte[]? appIconData,
        IProgress<string>? progress,
        StudioDebugger? debugger,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        CancellationToken ct,
        Action<string>? onOperatingSystemMessage = null,
        RemoteDebugSession? session = null,
        Action? onConnected = null)
    {
        // With the external debug host override, the whole run goes through the remote transport
        // path. That path throws if debugger is null and never uses the session or onConnected
        // arguments.
        if (_useExternalDebugHostOverride)
        {
            return await RunViaRemoteDebugTransportAsync(
                function, buildSettings, metadata, deployResources, appIconData,
                progress, debugger, onOutput, onErrorOutput, ct, onOperatingSystemMessage).ConfigureAwait(false);
        }

        // Fresh build directory per run — cleaned up after 30s
        var tempDeployDir = Path.Combine(Path.GetTempPath(), $"telsaren-run-{Guid.NewGuid():N}");
        // This try pairs with the delayed delete at the end of the method, so the directory is
        // scheduled for removal even when staging or launching throws.
        try
        {
            Directory.CreateDirectory(tempDeployDir);
            // The host receives this file's full path through the arguments built below, not by a
            // fixed name, and its working directory is the same temporary directory.
            var bytecodePath = Path.Combine(tempDeployDir, "app.objoc");

            progress?.Report("Serializing bytecode...");
            ct.ThrowIfCancellationRequested();

            // The writer and the stream are both disposed before the host is launched, so the
            // bytecode is fully flushed to disk by the time the host opens it.
            await using (var fileStream = File.Create(bytecodePath))
            await using (var bw = new BinaryWriter(fileStream))
            {
                // With its debug information, as the command-line host's: a breakpoint pauses on
                // its line and a runtime error names it.
                WriteBytecode(bw, function, buildSettings, metadata, debugInfo: true);
            }

            // Icons come from the deploy resources and the explicit icon bytes. Staging them
            // returns extraResources, which the host arguments reference on Windows and Linux, and
            // on macOS only in the fallback case.
            var appIcons = ApplicationIconDeployment.Capture(deployResources, appIconData);
            var extraResources = StageDesktopIcons(tempDeployDir, appIcons);

            progress?.Report("Staging resources...");
            ct.ThrowIfCancellationRequested();
            // Resources are synced before the runtime config check below, so an app.runtime.json
            // that arrives with the project resources is found and passed to the host.
            ProjectAssetDeployment.SyncResources(tempDeployDir, deployResources);

            // The path is null when no runtime config exists, and the argument builder receives
            // that null.
            var runtimeConfigPath = File.Exists(Path.Combine(tempDeployDir, "app.runtime.json"))
                ? Path.Combine(tempDeployDir, "app.runtime.json")
                : null;

            // Setting _desktopHostOverride skips the project lookup entirely. The override then
            // stands in for the bundled host, so only the bundled branches of the code below can
            // run.
            var desktopHostProject = _desktopHostOverride == null
                ? FindDebugDesktopHostProjectPath()
                : null;
            // Both values can be non-null at once. In every OS branch below, a found host project
            // takes precedence over the bundled host.
            var bundledHost = _desktopHostOverride ?? BundledHostLocator.FindDesktopHost();

            // A run needs at least one host: a project to build, or an executable to start.
            if (desktopHostProject == null && bundledHost == null)
            {
                throw new InvalidOperationException(CreateMissingDesktopHostMessage());
            }

            // Video support is on when the build settings ask for it or when the compiled function
            // uses the standard library's Video feature. For example, IncludeVideoSupport false
            // with a detected Video flag still gives true.
            var includeVideoSupport = buildSettings?.IncludeVideoSupport == true
                || StdLibFeatureDetector.Detect(function).HasFlag(StdLibFeature.Video);

            ProcessStartInfo startInfo;
            if (OperatingSystem.IsMacOS())
            {
                // This flag is true only when the bundled host could not be prepared as a macOS
                // app bundle. In that case the icons are passed as extra resources, because no
                // bundle carries them.
                bool useLegacyBundledFallback;
                string tempExecutablePath;
                if (desktopHostProject != null)
                {
                    progress?.Report("Building desktop host...");
                    // The IDE-run bundle is built from the host project inside the temporary
                    // directory, with the icons and video choice baked in. A false result, or a
                    // null bundle path, aborts the run with the builder's message or a generic
                    // one.
                    if (!MacAppBundleBuilder.TryCreateIdeRunBundle(
                            desktopHostProject,
                            buildSettings,
                            metadata,
                            appIconData,
                            out _,
                            out var bundlePath,
                            out var bundleError,
                            includeVideoSupport: includeVideoSupport,
                            appIcons: appIcons,
                            temporaryRoot: tempDeployDir))
                    {
                        throw new InvalidOperationException(bundleError ?? "Could not prepare macOS app bundle for IDE run.");
                    }

                    tempExecutablePath = bundlePath ?? throw new InvalidOperationException("Could not prepare macOS app bundle for IDE run.");
                    useLegacyBundledFallback = false;
                }
                else
                {
                    progress?.Report("Preparing bundled desktop host...");
                    // The out executable path is used whether or not preparation succeeded; only
                    // the flag records which of the two cases applies.
                    useLegacyBundledFallback = !TryPrepareMacBundledHostLaunch(
                        bundledHost!,
                        buildSettings,
                        metadata,
                        appIconData,
                        progress,
                        out tempExecutablePath,
                        out _,
                        appIcons: appIcons,
                        temporaryRoot: tempDeployDir);
                }

                // The profiler assembly is resolved relative to whichever executable will actually
                // run, whether that is the built bundle or the prepared bundled host.
                var macProfilerPath = ResolveProfilerAssemblyPath(tempExecutablePath, null);
                // macOS passes true in the fifth position, where Windows and Linux pass false. The
                // connection info is null when neither an explicit session nor a debugger session
                // exists.
                var macArgs = CreateDesktopHostArguments(
                    bytecodePath,
                    useLegacyBundledFallback ? extraResources : null,
                    (session ?? debugger?.Session)?.ConnectionInfo,
                    buildSettings?.CommandLineArgs,
                    true,
                    ProfilePipe,
                    macProfilerPath,
                    runtimeConfigPath,
                    IsMobileNetworkingEnabled(buildSettings));
                // Unlike the Windows and Linux branches, macOS start info comes from
                // MacDesktopHostLauncher, which receives the bundle path, the argument string and
                // the temporary directory.
                startInfo = MacDesktopHostLauncher.CreateStartInfo(
                    tempExecutablePath,
                    macArgs,
                    tempDeployDir);
            }
            else if (OperatingSystem.IsWindows())
            {
                string executablePath;
                if (desktopHostProject != null)
                {
                    // On Windows the host project is prepared for an IDE run, with the video
                    // choice passed along, and only its resulting executable path is kept.
                    executablePath = WindowsDesktopHostDebugLauncher.PrepareForIdeRun(
                        desktopHostProject,
                        buildSettings,
                        metadata,
                        progress: progress,
                        includeVideo: includeVideoSupport).ExecutablePath;
                }
                else
                {
                    progress?.Report("Preparing bundled desktop host...");
                    executablePath = bundledHost!.ExecutablePath;
                }

                // The profiler path is derived from the chosen host executable, whether that is
                // the freshly built one or the bundled one.
                var profilerAssemblyPath = ResolveProfilerAssemblyPath(executablePath, null);
                var arguments = CreateDesktopHostArguments(
                    bytecodePath,
                    extraResources,
                    (session ?? debugger?.Session)?.ConnectionInfo,
                    buildSettings?.CommandLineArgs,
                    false,
                    ProfilePipe,
                    profilerAssemblyPath,
                    runtimeConfigPath,
                    IsMobileNetworkingEnabled(buildSettings));
                // Both output streams are redirected with no shell and no window, so the handlers
                // attached below receive the host's output line by line.
                startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = arguments,
                    WorkingDirectory = tempDeployDir,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
            }
            else
            {
                // This branch covers every OS that is neither macOS nor Windows.
                if (desktopHostProject == null)
                {
                    progress?.Report("Preparing bundled desktop host...");
                }

                // A profiler path is resolved only for the bundled host. With a host project, null
                // is passed, and the Linux launcher receives the ready-made argument string
                // instead.
                var hostPath = desktopHostProject == null
                    ? ResolveProfilerAssemblyPath(bundledHost!.ExecutablePath, null)
                    : null;
                var arguments = CreateDesktopHostArguments(
                    bytecodePath,
                    extraResources,
                    (session ?? debugger?.Session)?.ConnectionInfo,
                    buildSettings?.CommandLineArgs,
                    false,
                    ProfilePipe,
                    hostPath,
                    runtimeConfigPath,
                    IsMobileNetworkingEnabled(buildSettings));

                // With a host project, the start info comes from LinuxDesktopHostDebugLauncher,
                // which is awaited and can observe ct. Otherwise a start info is built inline,
                // matching the Windows one.
                startInfo = desktopHostProject != null
                    ? await LinuxDesktopHostDebugLauncher.PrepareForIdeRunAsync(
                        desktopHostProject,
                        arguments,
                        tempDeployDir,
                        buildSettings,
                        metadata,
                        ct,
                        progress,
                        includeVideoSupport).ConfigureAwait(false)
                    : new ProcessStartInfo
                    {
                        FileName = bundledHost!.ExecutablePath,
                        Arguments = arguments,
                        WorkingDirectory = tempDeployDir,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
            }

            // Only bundled hosts need the video runtime staged here, since project-built hosts
            // already received includeVideoSupport. A payload is looked up next to the host
            // executable for the current runtime identifier, and the run fails if none is found.
            if (desktopHostProject == null && includeVideoSupport)
            {
                var runtimeIdentifier = RuntimeInformation.RuntimeIdentifier;
                var payload = VideoFeaturePayload.Find(
                    bundledHost!.ExecutablePath,
                    runtimeIdentifier)
                    ?? throw new InvalidOperationException(
                        "The installed video runtime is missing. Repair Studio before running this project.");
                VideoFeaturePayload.Stage(payload, tempDeployDir, runtimeIdentifier);
                // The host locates the staged video runtime through this variable, which points at
                // the Video folder inside the temporary directory.
                startInfo.Environment["TELSAREN_VIDEO_RUNTIME_DIRECTORY"] = Path.Combine(tempDeployDir, "Video");
            }

            // Continuations run asynchronously, so a TrySetResult call made from a process event,
            // the debug session or the cancellation callback never runs the awaiting code inline
            // on that caller's thread.
            var tcs = new TaskCompletionSource<RunResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            // An explicitly passed session takes precedence over the debugger's session.
            var debugSession = session ?? debugger?.Session;

            Action? stopForwarder = null;
            if (debugSession != null)
            {
                // A stop request from the debugger stops the session and completes the run as
                // cancelled. Because TrySetResult is used, whichever outcome arrives first wins,
                // and later attempts are ignored.
                stopForwarder = () =>
                {
                    debugSession.Stop();
                    tcs.TrySetResult(new RunResult(new List<CompilationError>(), WasCancelled: true));
                };
                debugSession.StopRequested += stopForwarder;
            }

            // Declared before the cancellation registration, so it is disposed after that
            // registration. The cancel callback therefore cannot run against an already disposed
            // process.
            using var process = new Process { StartInfo = startInfo };

            // Error lines arrive on a background thread, so appends to the shared builder are
            // serialized through this lock.
            var capturedErrorOutputLock = new object();
            var capturedErrorOutput = new StringBuilder();

            process.OutputDataReceived += (_, e) =>
            {
                // A null Data value marks the end of the stream. The newline is added back because
                // the line-based reader delivers lines without their terminators.
                if (e.Data != null) RouteDesktopHostOutput(e.Data + "\n", false, debugSession != null, onOutput, onErrorOutput, onOperatingSystemMessage);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                var line = e.Data + "\n";
                lock (capturedErrorOutputLock) { capturedErrorOutput.Append(line); }
                RouteDesktopHostOutput(line, true, debugSession != null, onOutput, onErrorOutput, onOperatingSystemMessage);
            };

            // Maps an exit to a RunResult. Exit code 0 with no error counts as success. An error
            // message is reported either as the debug session's last exception, when one can be
            // built, or as the message itself. Any other case reports the exit code, so exit code
            // 3 yields "App exited with code 3.".
            void OnExit(int exitCode, string? error)
            {
                if (exitCode == 0 && error == null)
                {
                    tcs.TrySetResult(new RunResult(new List<CompilationError>(), false));
                    return;
                }

                if (error != null)
                {
                    var runtimeError = CreateRuntimeErrorFromLastException(debugSession);
                    if (runtimeError != null)
                    {
                        tcs.TrySetResult(new RunResult(new List<CompilationError> { runtimeError }, false));
                        return;
                    }

                    var reportedErrors = new List<CompilationError>(1)
                    {
                        new("Runtime Error", error, "", 0, 0)
                    };
                    tcs.TrySetResult(new RunResult(reportedErrors, false));
                    return;
                }

                var exitedErrors = new List<CompilationError>(1)
                {
                    new("Runtime Error", $"App exited with code {exitCode}.", "", 0, 0)
                };
                tcs.TrySetResult(new RunResult(exitedErrors, false));
            }

            // Asynchronous reads may begin only after Start, and the output handlers must be
            // attached before these calls.
            progress?.Report("Starting desktop app...");

            process.Start();
            // Records the running host in shared state; the finally clears it only if it still
            // refers to this process.
            _activeProcess = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Only an explicitly passed session gets a connection callback. The wait runs on a
            // discarded background task, so the run itself does not wait for the connection to be
            // made.
            if (session is not null)
                _ = Task.Run(async () =>
                {
                    await session.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    onConnected?.Invoke();
                }, ct);

            // On cancellation the host's whole process tree is killed and the completion source is
            // cancelled. If ct is already cancelled at this point, the callback runs immediately.
            using var reg = ct.Register(() =>
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                tcs.TrySetCanceled();
            });

            try
            {
                // The wait takes no token. Cancellation reaches it through the kill in the
                // registration above, which makes the process exit.
                var exitTask = process.WaitForExitAsync();
                // When the process exits first, the exit is mapped with no error message. When tcs
                // wins, through a stop request or cancellation, the process may still be running
                // and is killed in the finally.
                if (await Task.WhenAny(tcs.Task, exitTask).ConfigureAwait(false) == exitTask)
                {
                    OnExit(process.ExitCode, null);
                }

                // Checked before awaiting tcs, which may be in the cancelled state and would
                // throw. The caller receives a cancelled RunResult instead of an exception.
                if (ct.IsCancellationRequested)
                {
                    return new RunResult(new List<CompilationError>(), WasCancelled: true);
                }

                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                // Unsubscribing keeps a later stop request on the same session from stopping it
                // again or touching this finished run.
                if (stopForwarder != null)
                {
                    debugSession!.StopRequested -= stopForwarder;
                }

                // Clears the field only if it still refers to this process, so a newer run that
                // has already replaced it is left untouched.
                Interlocked.CompareExchange(ref _activeProcess, null, process);
                try
                {
                    // Kills a host that is still running, for example after a stop request or an
                    // exception; any failure, including a process that exits in the meantime, is
                    // ignored.
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch { }
            }
        }
        finally
        {
            // Deletion runs on a detached task 30 seconds after the method leaves. Any failure is
            // ignored, so a directory that cannot be deleted at that moment stays on disk.
            _ = Task.Run(async () =>
            {
                await Task.Delay(30_000).ConfigureAwait(false);
                try { Directory.Delete(tempDeployDir, recursive: true); } catch { }
            });
        }
    }

    /// <summary>
    /// Mirrors the desktop path, but always takes its debug connection from the required debugger.
    /// It does not record the process in _activeProcess and attaches no output handlers.
    /// </summary>
    private async Task<RunResult> RunViaRemoteDebugTransportAsync(
        TelsarenFunction function,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        IReadOnlyList<DeployResource> deployResources,
        byte[]? appIconData,
        IProgress<string>? progress,
        StudioDebugger? debugger,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        CancellationToken ct,
        Action<string>? onOperatingSystemMessage = null)
    {
        // This path has no way of running without a debugger connection.
        if (debugger == null)
            throw new InvalidOperationException("Remote debug transport requires an active debugger connection.");

        var debugSession = debugger.Session;

        // Fresh build directory per run — cleaned up after 30s like the in-process path.
        var tempDeployDir = Path.Combine(Path.GetTempPath(), $"telsaren-run-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(tempDeployDir);
            var bytecodePath = Path.Combine(tempDeployDir, "app.objoc");

            progress?.Report("Serializing bytecode...");
            ct.ThrowIfCancellationRequested();

            await using (var fileStream = File.Create(bytecodePath))
            await using (var bw = new BinaryWriter(fileStream))
            {
                // Passes null for debugInfo here, where the desktop path passes true.
                WriteBytecode(bw, function, buildSettings, metadata, @debugInfo: null);
            }

            var appIcons = ApplicationIconDeployment.Capture(deployResources, appIconData);
            var extraResources = StageDesktopIcons(tempDeployDir, appIcons);

            progress?.Report("Staging resources...");
            ct.ThrowIfCancellationRequested();
            ProjectAssetDeployment.SyncResources(tempDeployDir, deployResources);

            var runtimeConfigPath = File.Exists(Path.Combine(tempDeployDir, "app.runtime.json"))
                ? Path.Combine(tempDeployDir, "app.runtime.json")
                : null;

            // Host selection follows the same rules as the desktop path: the override disables the
            // project lookup, and a found project wins over the bundled host.
            var desktopHostProject = _desktopHostOverride == null
                ? FindDebugDesktopHostProjectPath()
                : null;
            var bundledHost = _desktopHostOverride ?? BundledHostLocator.FindDesktopHost();

            if (desktopHostProject == null && bundledHost == null)
            {
                throw new InvalidOperationException(CreateMissingDesktopHostMessage());
            }

            var includeVideoSupport = buildSettings?.IncludeVideoSupport == true
                || StdLibFeatureDetector.Detect(function).HasFlag(StdLibFeature.Video);

            ProcessStartInfo startInfo;
            if (OperatingSystem.IsMacOS())
            {
                bool useLegacyBundledFallback;
                string tempExecutablePath;
                if (desktopHostProject != null)
                {
                    progress?.Report("Building desktop host...");
                    if (!MacAppBundleBuilder.TryCreateIdeRunBundle(
                            desktopHostProject,
                            buildSettings,
                            metadata,
                            appIconData,
                            out _,
                            out var bundlePath,
                            out var bundleError,
                            includeVideoSupport: includeVideoSupport,
                            appIcons: appIcons,
                            temporaryRoot: tempDeployDir))
                    {
                        throw new InvalidOperationException(bundleError ?? "Could not prepare macOS app bundle for IDE run.");
                    }

                    tempExecutablePath = bundlePath ?? throw new InvalidOperationException("Could not prepare macOS app bundle for IDE run.");
                    useLegacyBundledFallback = false;
                }
                else
                {
                    progress?.Report("Preparing bundled desktop host...");
                    // As in the desktop path, a false result switches to passing icons as extra
                    // resources.
                    useLegacyBundledFallback = !TryPrepareMacBundledHostLaunch(
                        bundledHost!,
                        buildSettings,
                        metadata,
                        appIconData,
                        progress,
                        out tempExecutablePath,
                        out _,
                        appIcons: appIcons,
                        temporaryRoot: tempDeployDir);
                }

                var macProfilerPath = ResolveProfilerAssemblyPath(tempExecutablePath, null);
                // The profile pipe argument is omitted here, so that parameter takes its default.
                // The connection info comes straight from the debugger's session.
                var macArgs = CreateDesktopHostArguments(
                    bytecodePath,
                    useLegacyBundledFallback ? extraResources : null,
                    debugSession.ConnectionInfo,
                    buildSettings?.CommandLineArgs,
                    true,
                    profilerAssemblyPath: macProfilerPath,
                    runtimeConfigPath: runtimeConfigPath,
                    enableMobileNetworking: IsMobileNetworkingEnabled(buildSettings));
                startInfo = MacDesktopHostLauncher.CreateStartInfo(
                    tempExecutablePath,
                    macArgs,
                    tempDeployDir);
            }
            else if (OperatingSystem.IsWindows())
            {
                // The Windows host is either the executable built from the project, with video
                // support passed along, or the bundled one.
                var executablePath = desktopHostProject != null
                    ? WindowsDesktopHostDebugLauncher.PrepareForIdeRun(
                        desktopHostProject,
                        buildSettings,
                        metadata,
                        progress: progress,
                        includeVideo: includeVideoSupport).ExecutablePath
                    : bundledHost!.ExecutablePath;
                var profilerAssemblyPath = ResolveProfilerAssemblyPath(executablePath, null);
                var arguments = CreateDesktopHostArguments(
                    bytecodePath,
                    extraResources,
                    debugSession.ConnectionInfo,
                    buildSettings?.CommandLineArgs,
                    false,
                    profilerAssemblyPath: profilerAssemblyPath,
                    runtimeConfigPath: runtimeConfigPath,
                    enableMobileNetworking: IsMobileNetworkingEnabled(buildSettings));
                startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = arguments,
                    WorkingDirectory = tempDeployDir,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
            }
            else
            {
                if (desktopHostProject == null)
                {
                    progress?.Report("Preparing bundled desktop host...");
                }

                // Same rule as the desktop path: a profiler path is resolved only for the bundled
                // host.
                var hostPath = desktopHostProject == null
                    ? ResolveProfilerAssemblyPath(bundledHost!.ExecutablePath, null)
                    : null;
                var arguments = CreateDesktopHostArguments(
                    bytecodePath,
                    extraResources,
                    debugSession.ConnectionInfo,
                    buildSettings?.CommandLineArgs,
                    false,
                    profilerAssemblyPath: hostPath,
                    runtimeConfigPath: runtimeConfigPath,
                    enableMobileNetworking: IsMobileNetworkingEnabled(buildSettings));

                startInfo = desktopHostProject != null
                    ? await LinuxDesktopHostDebugLauncher.PrepareForIdeRunAsync(
                        desktopHostProject,
                        arguments,
                        tempDeployDir,
                        buildSettings,
                        metadata,
                        ct,
                        progress,
                        includeVideoSupport).ConfigureAwait(false)
                    : new ProcessStartInfo
                    {
                        FileName = bundledHost!.ExecutablePath,
                        Arguments = arguments,
                        WorkingDirectory = tempDeployDir,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
            }

            // The bundled host's video runtime is staged and advertised through the environment
            // variable, just as in the desktop path.
            if (desktopHostProject == null && includeVideoSupport)
            {
                var runtimeIdentifier = RuntimeInformation.RuntimeIdentifier;
                var payload = VideoFeaturePayload.Find(
                    bundledHost!.ExecutablePath,
                    runtimeIdentifier)
                    ?? throw new InvalidOperationException(
                        "The installed video runtime is missing. Repair Studio before running this project.");
                VideoFeaturePayload.Stage(payload, tempDeployDir, runtimeIdentifier);
                startInfo.Environment["TELSAREN_VIDEO_RUNTIME_DIRECTORY"] = Path.Combine(tempDeployDir, "Video");
            }

            var tcs = new TaskCompletionSource<RunResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The null check guards against a debugger whose Session is null; in that case stop
            // requests have nothing to forward.
            Action? stopForwarder = null;
            if (debugSession != null)
            {
                stopForwarder = () =>
                {
                    debugSession.Stop();
                    tcs.TrySetResult(new RunResult(new List<CompilationError>(), WasCancelled: true));
                };
                debugSession.StopRequested += stopForwarder;
            }

            using var process = new Process { StartInfo = startInfo };

            // Uses the same exit mapping as OnExit in the desktop path, with the debugger's
            // session as the source of the last exception.
            void OnRemoteExit(int exitCode, string? error)
            {
                if (exitCode == 0 && error == null)
                {
                    tcs.TrySetResult(new RunResult(new List<CompilationError>(), false));
                    return;
                }

                if (error != null)
                {
                    var runtimeError = CreateRuntimeErrorFromLastException(debugSession);
                    if (runtimeError != null)
                    {
                        tcs.TrySetResult(new RunResult(new List<CompilationError> { runtimeError }, false));
                        return;
                    }

                    var reportedErrors = new List<CompilationError>(1)
                    {
                        new("Runtime Error", error, "", 0, 0)
                    };
                    tcs.TrySetResult(new RunResult(reportedErrors, false));
                    return;
                }

                var exitedErrors = new List<CompilationError>(1)
                {
                    new("Runtime Error", $"App exited with code {exitCode}.", "", 0, 0)
                };
                tcs.TrySetResult(new RunResult(exitedErrors, false));
            }

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Cancellation kills the host tree and cancels tcs. The registration is disposed
            // before the process at the end of the method.
            using var reg = ct.Register(() =>
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                tcs.TrySetCanceled();
            });

            try
            {
                var exitTask = process.WaitForExitAsync();
                if (await Task.WhenAny(tcs.Task, exitTask).ConfigureAwait(false) == exitTask)
                {
                    OnRemoteExit(process.ExitCode, null);
                }

                // Returns a cancelled result rather than awaiting a cancelled tcs, which would
                // throw.
                if (ct.IsCancellationRequested)
                {
                    return new RunResult(new List<CompilationError>(), WasCancelled: true);
                }

                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                // Removes the stop handler so the debugger's session does not keep calling into
                // this finished run.
                if (stopForwarder != null)
                {
                    debugSession.StopRequested -= stopForwarder;
                }

                try
                {
                    // Kills a host still running after a stop request or an error, ignoring any
                    // failure.
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch { }
            }
        }
        finally
        {
            // Like the desktop path, the temporary directory is deleted 30 seconds later on a
            // detached task, and any failure is ignored.
            _ = Task.Run(async () =>
            {
                await Task.Delay(30_000);
                try { Directory.Delete(tempDeployDir, recursive: true); } catch { }
            });
        }
    }

}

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
    /// Picks one way to run the app. A live-reload session is checked first, then a mobile target,
    /// then profile mode, and the plain desktop run comes last. The web-deployment notice only
    /// writes a message and falls through, so the run still goes ahead locally.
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
        // This branch never returns. It only tells the user where web runs now appear.
        if (buildSettings?.PreferWebDeployment == true)
        {
            var message = _webRunHost != null
                ? "Web runs now preview in the Studio run area. Set settings.preferWebDeployment to false to run locally."
                : "Web runs now preview in the Studio run area.";
            onOutput(message + "\n");
            // Progress is reported only when there is no web run host, since the longer message
            // that names the setting goes to the output.
            if (_webRunHost == null)
            {
                progress?.Report(message);
            }
        }

        // All four checks must hold. A session that exists for this function but is not attached
        // and running falls through to a fresh launch.
        if (_liveReloadManager != null
            && buildSettings?.SupportsLiveReload == true
            && _liveReloadManager.IsSessionForFunction(function)
            && _liveReloadManager.IsSessionAttachedAndRunning(function))
        {
            var changedFiles = GetChangedFileNames();
            // With no changed file names the generic message is shown; otherwise the names are
            // joined, e.g. "live-reloading a.alv, b.alv...".
            onOutput(changedFiles.Length == 0
                ? "Code change detected; live-reloading...\n"
                : $"Code change detected; live-reloading {string.Join(", ", changedFiles)}...\n");
            // The reload replaces the launch. No bytecode is staged and no process is started on
            // this path.
            return _liveReloadManager.SendReloadAsync(function, ct);
        }

        if (IsMobileTarget(buildSettings?.Platform))
        {
            // When no mobile options are given, the interactive viewer is used.
            var useInteractiveViewer = mobileOptions?.UseInteractiveViewer ?? true;
            // Mobile targets always carry build settings here, because the platform was read from
            // them to reach this branch.
            return _mobileInstalledBuildService.DeployInstalledAsync(
                function,
                buildSettings!,
                metadata,
                deployResources,
                appIconData,
                progress,
                debugger,
                onOutput,
                onErrorOutput,
                ct,
                useInteractiveViewer: useInteractiveViewer);
        }

        // Profile mode: launch with profiling enabled and collect the report
        if (debugger is { NextSessionMode: DebugSessionMode.Profile })
        {
            // The profile result is returned as the base RunResult type.
            return RunWithProfilingAsync(
                function, buildSettings, metadata, deployResources, appIconData,
                progress, debugger, onOutput, onErrorOutput, ct, onOperatingSystemMessage);
        }

        return RunDesktopAsync(function, buildSettings, metadata, deployResources, appIconData, progress, debugger, onOutput, onErrorOutput, ct, onOperatingSystemMessage);
    }

    /// <summary>
    /// Runs through the debugger's existing session and finishes once one of three things happens:
    /// the session ends, report parsing fails, or three seconds pass after a Stop. Whichever comes
    /// first sets the result; the TrySet calls after it do nothing.
    /// </summary>
    public async Task<ProfileRunResult> RunWithProfilingAsync(
        TelsarenFunction function,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        IReadOnlyList<DeployResource> deployResources,
        byte[]? appIconData,
        IProgress<string>? progress,
        StudioDebugger debugger,
        Action<string>? onOutput,
        Action<string>? onErrorOutput,
        CancellationToken ct,
        Action<string>? onOperatingSystemMessage = null)
    {
        var resultTcs = new TaskCompletionSource<ProfileRunResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Set by the profile handler and read by the termination and Stop callbacks, so it holds
        // whatever report arrived before those run.
        ProfileReport? report = null;
        var session = debugger.Session;
        // Not awaited. Completion is observed only through resultTcs, so exceptions from this task
        // do not reach the caller directly.
        _ = session.RunProcessAsync(
            args: null,
            env: null,
            onOutput: (text, isError) => onOutput?.Invoke(text),
            onTerminated: (_, error) =>
            {
                // A runtime error from the session becomes the first entry in the error list.
                var errors = error != null
                    ? new List<CompilationError>(1)
                    {
                        new("Runtime Error", error, "", 0, 0)
                    }
                    : [];

                // A clean end with no report is still a failure, because the caller asked for a
                // profile.
                if (report == null && error == null)
                {
                    errors.Add(new CompilationError(
                        "Remote Profile Error",
                        "The remote app ended before a profile report was received.",
                        "", 0, 0));
                }

                // The run counts as cancelled when the app itself stopped the profile or when the
                // token was cancelled.
                resultTcs.TrySetResult(new ProfileRunResult(
                    errors,
                    report?.Completion == ProfileCompletionKind.Cancelled || ct.IsCancellationRequested,
                    report));
            },
            ct: ct,
            profileHandler: (type, json) =>
            {
                // Other message types on this channel are ignored.
                if (type == RemoteProtocol.ProfileReport)
                {
                    try
                    {
                        report = ProfileJson.Deserialize(json);
                    }
                    catch (Exception ex)
                    {
                        // A malformed report fails the whole call with the parse exception,
                        // instead of returning a result without a report.
                        resultTcs.TrySetException(ex);
                    }
                }
            },
            onOperatingSystemMessage: onOperatingSystemMessage,
            suppressClosedConnectionOutput: true);

        // Stop does not wait for the session to end. After 3 seconds it settles the result with
        // whatever report has arrived by then, so a remote app that never replies cannot hang the
        // caller.
        void OnRequestStop()
        {
            session.Stop();
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                // If termination has already set the result, this call does nothing.
                resultTcs.TrySetResult(new ProfileRunResult(
                    report == null
                        ? new List<CompilationError>(1)
                        {
                            new(
                                "Remote Profile Error",
                                "The remote app did not return a profile report after Stop.",
                                "", 0, 0)
                        }
                        : new List<CompilationError>(),
                    WasCancelled: true,
                    report));
            });
        }

        // Subscribed only after the run has started, and removed in finally so repeated runs on
        // the same session do not pile up handlers.
        session.StopRequested += OnRequestStop;
        try
        {
            return await resultTcs.Task.ConfigureAwait(false);
        }
        finally
        {
            session.StopRequested -= OnRequestStop;
        }
    }

    /// <summary>
    /// Stages bytecode, resources and icons in a fresh temporary folder, chooses a host per
    /// operating system, starts it and waits for exit, Stop or cancellation. Output is streamed
    /// line by line to the callbacks.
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
        Action<string>? onOperatingSystemMessage = null)
    {
        // The override sends the run through the remote debug transport, which requires a
        // debugger.
        if (_useExternalDebugHostOverride)
        {
            return await RunViaRemoteDebugTransportAsync(
                function, buildSettings, metadata, deployResources, appIconData,
                progress, debugger, onOutput, onErrorOutput, ct, onOperatingSystemMessage).ConfigureAwait(false);
        }

        // Fresh build directory per run — cleaned up after 30s
        var tempDeployDir = Path.Combine(Path.GetTempPath(), $"telsaren-run-{Guid.NewGuid():N}");
        // The outer finally schedules deletion even when staging throws, so failed runs also leave
        // no folder behind.
        try
        {
            Directory.CreateDirectory(tempDeployDir);
            var bytecodePath = Path.Combine(tempDeployDir, "app.objoc");

            progress?.Report("Serializing bytecode...");
            // Cancellation is checked only between staging steps. A write that is already running
            // finishes first.
            ct.ThrowIfCancellationRequested();

            // Both writers are disposed before the host starts, so the file is complete when it is
            // read.
            await using (var fileStream = File.Create(bytecodePath))
            await using (var bw = new BinaryWriter(fileStream))
            {
                // No debug info is written on this path.
                WriteBytecode(bw, function, buildSettings, metadata, @debugInfo: null);
            }

            var appIcons = ApplicationIconDeployment.Capture(deployResources, appIconData);
            // The staged icon list is passed to the host as extra resources on Windows and Linux.
            // On macOS it is passed only in the legacy bundled fallback.
            var extraResources = StageDesktopIcons(tempDeployDir, appIcons);

            progress?.Report("Staging resources...");
            ct.ThrowIfCancellationRequested();
            ProjectAssetDeployment.SyncResources(tempDeployDir, deployResources);

            // The runtime config is optional. Its path is passed only if syncing resources
            // produced the file.
            var runtimeConfigPath = File.Exists(Path.Combine(tempDeployDir, "app.runtime.json"))
                ? Path.Combine(tempDeployDir, "app.runtime.json")
                : null;

            // A host project is looked for only when there is no host override. With an override
            // the bundled path is always used.
            var desktopHostProject = _desktopHostOverride == null
                ? FindDebugDesktopHostProjectPath()
                : null;
            var bundledHost = _desktopHostOverride ?? BundledHostLocator.FindDesktopHost();

            // At least one host source must exist; otherwise the run stops with a message about
            // the missing host.
            if (desktopHostProject == null && bundledHost == null)
            {
                throw new InvalidOperationException(CreateMissingDesktopHostMessage());
            }

            // Video support turns on from the setting or when the compiled code uses the video
            // library feature.
            var includeVideoSupport = buildSettings?.IncludeVideoSupport == true
                || StdLibFeatureDetector.Detect(function).HasFlag(StdLibFeature.Video);

            ProcessStartInfo startInfo;
            if (OperatingSystem.IsMacOS())
            {
                // The legacy fallback is used only when preparing the bundled host bundle fails.
                // In that case icons go in as arguments instead of inside the bundle.
                bool useLegacyBundledFallback;
                string tempExecutablePath;
                if (desktopHostProject != null)
                {
                    progress?.Report("Building desktop host...");
                    // The bundle is built under the temporary folder, so it is removed by the same
                    // delayed cleanup.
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

                    // A successful build with no path is treated the same as a failed build.
                    tempExecutablePath = bundlePath ?? throw new InvalidOperationException("Could not prepare macOS app bundle for IDE run.");
                    useLegacyBundledFallback = false;
                }
                else
                {
                    progress?.Report("Preparing bundled desktop host...");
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

                // The profiler assembly is located next to the executable that will actually run,
                // which on macOS is the temporary bundle.
                var macProfilerPath = ResolveProfilerAssemblyPath(tempExecutablePath, null);
                var macArgs = CreateDesktopHostArguments(
                    bytecodePath,
                    useLegacyBundledFallback ? extraResources : null,
                    debugger?.Session.ConnectionInfo,
                    buildSettings?.CommandLineArgs,
                    true,
                    ProfilePipe,
                    macProfilerPath,
                    runtimeConfigPath,
                    IsMobileNetworkingEnabled(buildSettings));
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
                    executablePath = WindowsDesktopHostDebugLauncher.PrepareForIdeRun(
                        desktopHostProject,
                        buildSettings,
                        metadata,
                        progress: progress,
                        includeVideoSupport: includeVideoSupport).ExecutablePath;
                }
                else
                {
                    progress?.Report("Preparing bundled desktop host...");
                    executablePath = bundledHost!.ExecutablePath;
                }

                var profilerAssemblyPath = ResolveProfilerAssemblyPath(executablePath, null);
                var arguments = CreateDesktopHostArguments(
                    bytecodePath,
                    extraResources,
                    debugger?.Session.ConnectionInfo,
                    buildSettings?.CommandLineArgs,
                    false,
                    ProfilePipe,
                    profilerAssemblyPath,
                    runtimeConfigPath,
                    IsMobileNetworkingEnabled(buildSettings));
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

                // With a host project, no profiler path is passed. The Linux launcher builds the
                // start info from the arguments made here.
                var hostPath = desktopHostProject == null
                    ? ResolveProfilerAssemblyPath(bundledHost!.ExecutablePath, null)
                    : null;
                var arguments = CreateDesktopHostArguments(
                    bytecodePath,
                    extraResources,
                    debugger?.Session.ConnectionInfo,
                    buildSettings?.CommandLineArgs,
                    false,
                    ProfilePipe,
                    hostPath,
                    runtimeConfigPath,
                    IsMobileNetworkingEnabled(buildSettings));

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

            // Only the bundled host needs the video runtime staged. Hosts built from a project get
            // video support at build time through includeVideoSupport.
            if (desktopHostProject == null && includeVideoSupport)
            {
                var runtimeIdentifier = RuntimeInformation.RuntimeIdentifier;
                var payload = VideoFeaturePayload.Find(
                    bundledHost!.ExecutablePath,
                    runtimeIdentifier)
                    ?? throw new InvalidOperationException(
                        "The installed video runtime is missing. Repair Studio before running this project.");
                VideoFeaturePayload.Stage(payload, tempDeployDir, runtimeIdentifier);
                // Points the host at the copy staged in this run's folder.
                startInfo.Environment["TELSAREN_VIDEO_RUNTIME_DIRECTORY"] = Path.Combine(tempDeployDir, "Video");
            }

            var tcs = new TaskCompletionSource<RunResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            var debugSession = debugger?.Session;

            // Kept in a variable so the same delegate can be removed in finally.
            Action? stopForwarder = null;
            if (debugSession != null)
            {
                // A Stop from the debugger settles the run as cancelled right away, without
                // waiting for the process to exit. The process is then killed in finally.
                stopForwarder = () =>
                {
                    debugSession.Stop();
                    tcs.TrySetResult(new RunResult(new List<CompilationError>(), Cancelled: true));
                };
                debugSession.StopRequested += stopForwarder;
            }

            using var process = new Process { StartInfo = startInfo };

            // Output events arrive on thread-pool threads, so appends to the shared buffer are
            // locked.
            var capturedErrorOutputLock = new object();
            var capturedErrorOutput = new StringBuilder();

            process.OutputDataReceived += (_, e) =>
            {
                // Null data marks the end of the stream and is skipped. The line break removed by
                // the line reader is added back.
                if (e.Data != null) RouteDesktopHostOutput(e.Data + "\n", false, debugSession != null, onOutput, onErrorOutput, onOperatingSystemMessage);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                var line = e.Data + "\n";
                lock (capturedErrorOutputLock) { capturedErrorOutput.Append(line); }
                RouteDesktopHostOutput(line, true, debugSession != null, onOutput, onErrorOutput, onOperatingSystemMessage);
            };

            // Maps the result by priority. A zero exit with no error is success. An error message
            // is replaced by the debug session's last exception when that exists. Any other case
            // gives the exit code, e.g. 3 becomes "App exited with code 3.".
            void OnExit(int exitCode, string? error)
            {
                if (exitCode == 0 && error == null)
                {
                    tcs.TrySetResult(new RunResult(new List<CompilationError>()));
                    return;
                }

                if (error != null)
                {
                    var runtimeError = CreateRuntimeErrorFromLastException(debugSession);
                    if (runtimeError != null)
                    {
                        tcs.TrySetResult(new RunResult(new List<CompilationError> { runtimeError }));
                        return;
                    }

                    var reportedErrors = new List<CompilationError>(1)
                    {
                        new("Runtime Error", error, "", 0, 0)
                    };
                    tcs.TrySetResult(new RunResult(reportedErrors));
                    return;
                }

                var exitedErrors = new List<CompilationError>(1)
                {
                    new("Runtime Error", $"App exited with code {exitCode}.", "", 0, 0)
                };
                tcs.TrySetResult(new RunResult(exitedErrors));
            }

            progress?.Report("Starting desktop app...");

            // Both async reads must begin after Start, or no output events are raised.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Cancelling kills the whole process tree, because the host may start child processes.
            // Kill errors are ignored if the process has already exited.
            using var reg = ct.Register(() =>
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                tcs.TrySetCanceled();
            });

            try
            {
                var exitTask = process.WaitForExitAsync();
                // If the process exits first, its exit code decides the result. If Stop or
                // cancellation wins, tcs already holds the result.
                if (await Task.WhenAny(tcs.Task, exitTask).ConfigureAwait(false) == exitTask)
                {
                    // The exit path passes no error text, so a non-zero exit code is reported by
                    // number.
                    OnExit(process.ExitCode, null);
                }

                // Cancellation returns a normal cancelled result. Awaiting tcs here would throw,
                // because the registration above sets it to canceled.
                if (ct.IsCancellationRequested)
                {
                    return new RunResult(new List<CompilationError>(), Cancelled: true);
                }

                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                // Removed before the kill, so a late Stop cannot act on a disposed process.
                if (stopForwarder != null)
                {
                    debugSession!.StopRequested -= stopForwarder;
                }

                // Covers early returns, including Stop, where the process may still be running.
                try
                {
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
            // Deletion waits 30 seconds, which gives a killed host time to release its files.
            // Errors are ignored, so a locked folder stays in the temporary path.
            _ = Task.Run(async () =>
            {
                await Task.Delay(30_000).ConfigureAwait(false);
                try { Directory.Delete(tempDeployDir, recursive: true); } catch { }
            });
        }
    }

    /// <summary>
    /// Same staging and launch as the desktop run, but the host always gets the debugger's
    /// connection info and no profile pipe. Host output is not subscribed on this path.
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
        // The connection info comes from the session, so a debugger is required.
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
                var executablePath = desktopHostProject != null
                    ? WindowsDesktopHostDebugLauncher.PrepareForIdeRun(
                        desktopHostProject,
                        buildSettings,
                        metadata,
                        progress: progress,
                        includeVideoSupport: includeVideoSupport).ExecutablePath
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

            Action? stopForwarder = null;
            if (debugSession != null)
            {
                stopForwarder = () =>
                {
                    debugSession.Stop();
                    tcs.TrySetResult(new RunResult(new List<CompilationError>(), Cancelled: true));
                };
                debugSession.StopRequested += stopForwarder;
            }

            using var process = new Process { StartInfo = startInfo };

            // Same result mapping as the desktop run: success, then the last exception from the
            // debug session, then the error text, then the exit code.
            void OnRemoteExit(int exitCode, string? error)
            {
                if (exitCode == 0 && error == null)
                {
                    tcs.TrySetResult(new RunResult(new List<CompilationError>()));
                    return;
                }

                if (error != null)
                {
                    var runtimeError = CreateRuntimeErrorFromLastException(debugSession);
                    if (runtimeError != null)
                    {
                        tcs.TrySetResult(new RunResult(new List<CompilationError> { runtimeError }));
                        return;
                    }

                    var reportedErrors = new List<CompilationError>(1)
                    {
                        new("Runtime Error", error, "", 0, 0)
                    };
                    tcs.TrySetResult(new RunResult(reportedErrors));
                    return;
                }

                var exitedErrors = new List<CompilationError>(1)
                {
                    new("Runtime Error", $"App exited with code {exitCode}.", "", 0, 0)
                };
                tcs.TrySetResult(new RunResult(exitedErrors));
            }

            // Both streams are redirected and read, even though no line handlers are attached, so
            // the host's output is drained.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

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

                // Cancellation returns a cancelled result instead of letting the canceled tcs
                // throw.
                if (ct.IsCancellationRequested)
                {
                    return new RunResult(new List<CompilationError>(), Cancelled: true);
                }

                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                if (stopForwarder != null)
                {
                    debugSession.StopRequested -= stopForwarder;
                }

                try
                {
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
            _ = Task.Run(async () =>
            {
                await Task.Delay(30_000);
                try { Directory.Delete(tempDeployDir, recursive: true); } catch { }
            });
        }
    }

    /// <summary>
    /// Profiles through a private session that is disposed on return. The host gets no debugger
    /// connection, and the call waits for a report or a Stop before it waits for the process to
    /// exit.
    /// </summary>
    private async Task<ProfileRunResult> RunForCapturedProfileReportAsync(
        CompiledOperationArtifact artifact,
        IReadOnlyList<DeployResource> deployResources,
        TelsarenFunction function,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        byte[]? appIconData,
        IProgress<string>? progress,
        Action<string>? onOutput,
        Action<string>? onErrorOutput,
        CancellationToken ct,
        Action<string>? onOperatingSystemMessage = null)
    {
        using var profileSession = new RemoteDebugSession();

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
                WriteBytecode(bw, function, buildSettings, metadata, @debugInfo: null);
            }

            var appIcons = ApplicationIconDeployment.Capture(deployResources, appIconData);
            var extraResources = StageDesktopIcons(tempDeployDir, appIcons);
            progress?.Report("Staging resources...");
            ct.ThrowIfCancellationRequested();
            ProjectAssetDeployment.SyncResources(tempDeployDir, deployResources);
            var runtimeConfigPath = File.Exists(Path.Combine(tempDeployDir, "app.runtime.json")) ? Path.Combine(tempDeployDir, "app.runtime.json") : null;
            var desktopHostProject = _desktopHostOverride == null ? FindDebugDesktopHostProjectPath() : null;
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
                // A null connection argument here means the host is not attached to a debugger.
                // Profiling goes through the profile pipe.
                var macArgs = CreateDesktopHostArguments(bytecodePath, useLegacyBundledFallback? extraResources : null, null, buildSettings?.CommandLineArgs, true, ProfilePipe, macProfilerPath, runtimeConfigPath, IsMobileNetworkingEnabled(buildSettings));
                startInfo = MacDesktopHostLauncher.CreateStartInfo(tempExecutablePath, macArgs, tempDeployDir);
            }
            else if (OperatingSystem.IsWindows())
            {
                var executablePath = desktopHostProject != null
                    ? WindowsDesktopHostDebugLauncher.PrepareForIdeRun(
                        desktopHostProject,
                        buildSettings,
                        metadata,
                        progress: progress,
                        includeVideoSupport: includeVideoSupport).ExecutablePath
                    : bundledHost!.ExecutablePath;
                var profilerAssemblyPath = ResolveProfilerAssemblyPath(executablePath, null);
                var arguments = CreateDesktopHostArguments(bytecodePath, extraResources, null, buildSettings?.CommandLineArgs, false, ProfilePipe, profilerAssemblyPath, runtimeConfigPath, IsMobileNetworkingEnabled(buildSettings));
                startInfo = new ProcessStartInfo { FileName = executablePath, Arguments = arguments, WorkingDirectory = tempDeployDir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            }
            else
            {
                if (desktopHostProject == null)
                {
                    progress?.Report("Preparing bundled desktop host...");
                }

                var hostPath = desktopHostProject == null ? ResolveProfilerAssemblyPath(bundledHost!.ExecutablePath, null) : null;
                var arguments = CreateDesktopHostArguments(bytecodePath, extraResources, null, buildSettings?.CommandLineArgs, false, ProfilePipe, hostPath, runtimeConfigPath, IsMobileNetworkingEnabled(buildSettings));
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

            // Completes with the first report received. A later report or a parse failure after
            // that is ignored.
            var reportTcs = new TaskCompletionSource<ProfileReport>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only used to build the failure message. Kept without a lock, unlike the desktop run.
            var stderr = new StringBuilder();
            profileSession.ProfileReportReceived += json =>
            {
                try
                {
                    reportTcs.TrySetResult(ProfileJson.Deserialize(json));
                }
                catch (Exception ex)
                {
                    reportTcs.TrySetException(ex);
                }
            };

            progress?.Report("Profile run is inspecting...");
            using var process = new Process { StartInfo = startInfo };
            process.OutputDataReceived += (_, args) =>
            {
                if (args.Data == null) return;
                // Routed as a debug run, matching how the profiler session is reported.
                RouteDesktopHostOutput(args.Data + Environment.NewLine, false, true, onOutput, onErrorOutput, onOperatingSystemMessage);
            };
            process.ErrorDataReceived += (_, args) =>
            {
                if (args.Data == null) return;
                stderr.AppendLine(args.Data);
                RouteDesktopHostOutput(args.Data + Environment.NewLine, true, true, onOutput, onErrorOutput, onOperatingSystemMessage);
            };
            // Only a Stop on the private session settles this. The cancellation token is checked
            // during staging and is not watched while waiting for the report.
            var cancelled = new TaskCompletionSource();
            profileSession.StopRequested += () =>
            {
                profileSession.Stop();
                cancelled.TrySetResult();
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // After a report arrives, the process is still awaited below, so a host that keeps
            // running after sending it holds up the result.
            var completed = await Task.WhenAny(reportTcs.Task, cancelled.Task).ConfigureAwait(false);
            // A Stop returns a cancelled result without a report, and the process is not killed
            // here.
            if (completed == cancelled.Task)
            {
                return new ProfileRunResult(new List<CompilationError>(), true);
            }

            await process.WaitForExitAsync().ConfigureAwait(false);

            ProfileReport report;
            try
            {
                // Throws here if the report could not be parsed. The catch turns that into an
                // error that carries the exit code, the captured stderr and the parse message.
                report = await reportTcs.Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new ProfileRunResult(new List<CompilationError> { new("The app did not produce a profile report.", $"The application exited with ({process.ExitCode}).\n\n{stderr}{ex.Message}", "", 0, 0) }, false);
            }

            // Runtime messages inside the report are turned into errors against the compiled
            // artifact.
            var errors = CreateArtifactRuntimeMessageErrors(artifact, report);
            return new ProfileRunResult(errors, false, report);
        }
        finally
        {
            // Deleted after 30 seconds, the same as the other run paths.
            _ = Task.Run(async () =>
            {
                await Task.Delay(30_000).ConfigureAwait(false);
                try { Directory.Delete(tempDeployDir, recursive: true); } catch { }
            });
        }
    }
}

/*
 * Two ways to profile a run and return its report. RunWithProfilingAsync drives the debugger's
 * existing session: the session's profile callback stores the report, and the run ends either when
 * the process terminates or three seconds after a stop request, whichever sets the shared
 * completion source first. RunForCapturedProfileReportAsync stages the bytecode, icon and project
 * resources in a fresh temporary folder and picks a desktop host for the current OS. It launches
 * that host with the profile pipe arguments and waits for a report or a stop. The staged folder is
 * deleted thirty seconds after either method path returns or throws.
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
        // Only the first TrySet call on this source takes effect, so the termination, stop and
        // deserialization paths race safely. Asynchronous continuations keep the awaiting caller
        // from running inline on whichever callback thread completes it.
        var resultTcs = new TaskCompletionSource<ProfileRunResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Captured by the callbacks below: the profile handler writes it, and the termination and
        // stop paths read it to decide whether a report arrived.
        ProfileReport? report = null;
        var session = debugger.Session;
        // The returned task is discarded; the result of this method comes only through resultTcs.
        _ = session.RunProcessAsync(
            args: null,
            env: null,
            onOutput: (text, isError) => onOutput?.Invoke(text),
            onTerminated: (_, error) =>
            {
                var errors = error != null
                    ? new List<CompilationError>(1)
                    {
                        new("Runtime Error", error, "", 0, 0)
                    }
                    : [];

                // A clean exit without a report is still a failure. When a runtime error is
                // already listed, this second error is not added.
                if (report == null && error == null)
                {
                    errors.Add(new CompilationError(
                        "Remote Profile Error",
                        "The remote app ended before a profile report was received.",
                        "", 0, 0));
                }

                // Counts as cancelled when the report itself says so or the caller's token was
                // cancelled. This is ignored if the stop path already completed the run.
                resultTcs.TrySetResult(new ProfileRunResult(
                    errors,
                    report?.Completion == ProfileCompletionKind.Cancelled || ct.IsCancellationRequested,
                    report));
            },
            ct: ct,
            profileHandler: (type, json) =>
            {
                // Other message types are ignored. If several reports arrive, the last one is
                // kept.
                if (type == RemoteProtocol.ProfileReport)
                {
                    try
                    {
                        report = ProfileJson.Deserialize(json);
                    }
                    catch (Exception ex)
                    {
                        // Faults the run so the await below rethrows the parse error. Later
                        // TrySetResult calls from termination or stop then do nothing.
                        resultTcs.TrySetException(ex);
                    }
                }
            },
            onOperatingSystemMessage: onOperatingSystemMessage,
            suppressClosedConnectionOutput: true);

        // After asking the session to stop, the app gets a three-second grace period to send its
        // report. After that the run completes as cancelled, with an error if no report came. If
        // termination happens first, its result wins instead.
        void OnRequestStop()
        {
            session.Stop();
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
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

        // Subscribed only for the lifetime of this await and removed in the finally, so later stop
        // requests on the same session no longer reach this run's completion source.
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
        // A session owned by this call alone, disposed when the method returns. Its stop request
        // and report events drive the waiting below.
        using var profileSession = new RemoteDebugSession();

        // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder
        // name.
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
                // A null debugInfo makes WriteBytecode serialize without debug information.
                WriteBytecode(bw, function, buildSettings, metadata, @debugInfo: null);
            }

            var appIcons = ApplicationIconDeployment.Capture(deployResources, appIconData);
            var extraResources = StageDesktopIcons(tempDeployDir, appIcons);
            progress?.Report("Staging resources...");
            ct.ThrowIfCancellationRequested();
            ProjectAssetDeployment.SyncResources(tempDeployDir, deployResources);
            // Passed to the host as --plugin-runtime only when resource syncing placed
            // app.runtime.json in the folder.
            var runtimeConfigPath = File.Exists(Path.Combine(tempDeployDir, "app.runtime.json")) ? Path.Combine(tempDeployDir, "app.runtime.json") : null;
            // With an override set, no source checkout is searched and the override is used as the
            // bundled host.
            var desktopHostProject = _desktopHostOverride == null ? FindDebugDesktopHostProjectPath() : null;
            var bundledHost = _desktopHostOverride ?? BundledHostLocator.FindDesktopHost();

            if (desktopHostProject == null && bundledHost == null)
            {
                // The finally block still schedules removal of the partly staged folder.
                throw new InvalidOperationException(CreateMissingDesktopHostMessage());
            }

            // Video support is included when the build settings ask for it or the compiled code
            // uses the standard library's video feature.
            var includeVideoSupport = buildSettings?.IncludeVideoSupport == true
                || StdLibFeatureDetector.Detect(function).HasFlag(StdLibFeature.Video);

            ProcessStartInfo startInfo;
            if (OperatingSystem.IsMacOS())
            {
                // When true, the host runs from the bundled install and the icon travels on its
                // command line. A per-run bundle built from source already carries the icon, so
                // extraResources is then left out.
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
                    // For a bundled host TryPrepareMacBundledHostLaunch returns false, so this
                    // path always uses the command-line icon.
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

                // The path may be an app bundle directory; ResolveProfilerAssemblyPath then
                // searches inside that directory before falling back to the Studio's folder.
                var macProfilerPath = ResolveProfilerAssemblyPath(tempExecutablePath, null);
                // No debug connection is passed, so the profile pipe and profiler assembly are the
                // transport. Only the macOS launch asks the host to activate on launch.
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
                // Output redirection requires UseShellExecute to be false. It lets stdout and
                // stderr be routed to the Studio's output callbacks below.
                startInfo = new ProcessStartInfo { FileName = executablePath, Arguments = arguments, WorkingDirectory = tempDeployDir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            }
            else
            {
                if (desktopHostProject == null)
                {
                    progress?.Report("Preparing bundled desktop host...");
                }

                // A Linux host built from source gets no --profiler-assembly argument because
                // hostPath stays null.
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

            // Hosts built from source were built with includeVideoSupport, so only the bundled
            // host needs the video runtime staged beside the run.
            if (desktopHostProject == null && includeVideoSupport)
            {
                var runtimeIdentifier = RuntimeInformation.RuntimeIdentifier;
                var payload = VideoFeaturePayload.Find(
                    bundledHost!.ExecutablePath,
                    runtimeIdentifier)
                    ?? throw new InvalidOperationException(
                        "The installed video runtime is missing. Repair Studio before running this project.");
                VideoFeaturePayload.Stage(payload, tempDeployDir, runtimeIdentifier);
                // Set after the start info exists but before Process.Start, so the host sees this
                // variable when it starts.
                startInfo.Environment["TELSAREN_VIDEO_RUNTIME_DIRECTORY"] = Path.Combine(tempDeployDir, "Video");
            }

            var reportTcs = new TaskCompletionSource<ProfileReport>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Keeps the host's error output to explain a missing report after exit.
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
                // Null data marks the end of the stream.
                if (args.Data == null) return;
                RouteDesktopHostOutput(args.Data + Environment.NewLine, false, true, onOutput, onErrorOutput, onOperatingSystemMessage);
            };
            process.ErrorDataReceived += (_, args) =>
            {
                if (args.Data == null) return;
                stderr.AppendLine(args.Data);
                RouteDesktopHostOutput(args.Data + Environment.NewLine, true, true, onOutput, onErrorOutput, onOperatingSystemMessage);
            };
            var cancelled = new TaskCompletionSource();
            profileSession.StopRequested += () =>
            {
                profileSession.Stop();
                cancelled.TrySetResult();
            };
            // Handlers are attached first and reading begins only after Start, so no early line is
            // dropped.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // A faulted report task also counts as finished here, so parse failures reach the
            // catch below after the process exits.
            var completed = await Task.WhenAny(reportTcs.Task, cancelled.Task).ConfigureAwait(false);
            if (completed == cancelled.Task)
            {
                // A stop returns at once, without a report and without waiting for the host to
                // exit.
                return new ProfileRunResult(new List<CompilationError>(), true);
            }

            // Waiting for exit makes ExitCode readable for the failure message below.
            await process.WaitForExitAsync().ConfigureAwait(false);

            ProfileReport report;
            try
            {
                report = await reportTcs.Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // For example, an exit code of 1 gives "The application exited with (1)." followed
                // by a blank line, the collected stderr and the exception message.
                return new ProfileRunResult(new List<CompilationError> { new("The app did not produce a profile report.", $"The application exited with ({process.ExitCode}).\n\n{stderr}{ex.Message}", "", 0, 0) }, false);
            }

            var errors = CreateArtifactRuntimeMessageErrors(artifact, report);
            return new ProfileRunResult(errors, false, report);
        }
        finally
        {
            // Runs on every exit from the method, success or exception. The delete is delayed
            // thirty seconds off the caller's path, and any failure to delete is ignored.
            _ = Task.Run(async () =>
            {
                await Task.Delay(30_000).ConfigureAwait(false);
                try { Directory.Delete(tempDeployDir, recursive: true); } catch { }
            });
        }
    }
}

/*
 * Runs a program under the profiler in a separate terminal and turns every outcome into a
 * ProfileRunResult. It stages either bytecode built from a function or a compiled image, plus
 * resources, in a fresh temp directory, then picks a host: a local debug host project started with
 * dotnet run, or a bundled executable. It builds one shell command line and launches it. The host
 * connects back over the remote debug session, whose report, termination and output events
 * complete task sources that the method awaits. Cancellation and exceptions also return results,
 * and the temp directory is deleted in the background afterwards.
 */
using System.Diagnostics;
using System.Text.Json;
using Telsaren.Profiler;
using Telsaren.Studio.Models;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

internal sealed partial class RunService
{
    private async Task<ProfileRunResult> RunCommandLineWithProfilerAsync(
        TelsarenFunction? function,
        BuildSettings buildSettings,
        ProjectMetadata metadata,
        CompiledOperationArtifact? artifact,
        IReadOnlyList<Telsaren.DebugProtocol.DeployResource>? deployResources,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        if (artifact is not null)
        {
            // With an artifact, its own resources replace whatever list the caller passed, so the
            // deployResources argument only matters in bytecode mode.
            deployResources = artifact.Resources;
        }
        string tempDeployDir = Path.Combine(Path.GetTempPath(), $"telsaren_profile_{Guid.NewGuid():N}");
        // The extension depends on the mode, and the flag chosen further down must match it:
        // "--bytecode" for .objoc, "--compiled-image" for .objoci.
        string bytecodePath = Path.Combine(tempDeployDir, artifact is null ? "app.objoc" : "app.objoci");
        using var remoteDebugSession = new RemoteDebugSession();
        try
        {
            Directory.CreateDirectory(tempDeployDir);

            if (artifact is null)
            {
                // In bytecode mode the caller must supply a function, since it is dereferenced
                // without a check.
                await WriteBytecodeFileAsync(bytecodePath, function!, buildSettings, metadata, ct).ConfigureAwait(false);
            }
            else
            {
                await WriteCompiledArtifactAsync(tempDeployDir, artifact, ct).ConfigureAwait(false);
            }
            ProjectAssetDeployment.SyncResources(tempDeployDir, deployResources);

            string? localDebugHostProject = FindDebugCliHostProjectPath();
            // The bundled host is only looked up when no local debug host project is found, and an
            // injected override is preferred over the locator.
            BundledHost? bundledHost = localDebugHostProject is null ? _cliHostOverride ?? BundledHostLocator.FindCliHost(null) : null;
            if (localDebugHostProject is null && bundledHost is null)
            {
                return new ProfileRunResult(new List<CompilationError>
                {
                    new CompilationError("Profile Error", CreateMissingCliHostMessage(), "", 0, 0)
                }, false);
            }
            // A local host project uses Studio's own profiler assembly. A bundled host resolves it
            // from the host's executable path, with Studio's copy passed as the second argument.
            string profilerAssemblyPath = localDebugHostProject is not null
                ? Path.Combine(AppContext.BaseDirectory, "Telsaren.Profiler.dll")
                : ResolveProfilerAssemblyPath(
                    bundledHost!.ExecutablePath,
                    Path.Combine(AppContext.BaseDirectory, "Telsaren.Profiler.dll"));

            string imageModeArgument = artifact is null ? "--bytecode" : "--compiled-image";
            string programLauncher = localDebugHostProject is not null
                ? $"dotnet run --project \\\"{localDebugHostProject}\\\""
                : $"\\\"{bundledHost!.ExecutablePath}\\\"";
            if (localDebugHostProject is not null)
            {
                ProjectIdentityMetadata.AppendMsBuildPropertyArguments(ref programLauncher, buildSettings, metadata);
                // The " --" separates dotnet run options and the appended MSBuild properties from
                // the arguments forwarded to the host program.
                programLauncher += " --";
            }
            string runArgs = $"{programLauncher} {imageModeArgument} \\\"{bytecodePath}\\\"";
            runArgs += $" --profile-pipe \\\"{remoteDebugSession.ConnectionInfo}\\\"";
            runArgs += $" --profiler-assembly \\\"{profilerAssemblyPath}\\\"";
            if (artifact is not null)
            {
                runArgs += $" --application-metadata \\\"{Path.Combine(tempDeployDir, "app.metadata.json")}\\\"";
                runArgs += $" --compiled-diagnostics \\\"{Path.Combine(StudioPaths.AppDataDirectory, "InternalCompiledOperations", "diagnostics")}\\\"";
            }
            string pluginRuntimePath = Path.Combine(tempDeployDir, "app.runtime.json");
            if (File.Exists(pluginRuntimePath))
            {
                runArgs += $" --plugin-runtime \\\"{pluginRuntimePath}\\\"";
            }
            // The artifact's arguments take precedence over the build settings' arguments, and
            // whitespace-only values are skipped. They are appended unquoted, so one string can
            // carry several arguments.
            if (!string.IsNullOrWhiteSpace(artifact?.CommandLineArguments ?? buildSettings?.CommandLineArgs))
                runArgs += $" {artifact?.CommandLineArguments ?? buildSettings?.CommandLineArgs}";
            // Changing into the deploy directory first lets the program find the synced resources
            // and runtime files by relative path.
            runArgs = $"cd \\\"{tempDeployDir}\\\" && {runArgs}";
            // Asynchronous continuations keep the awaiting code below from running inline on the
            // thread that raises the session's events.
            var reportTask = new TaskCompletionSource<ProfileReport>(TaskCreationOptions.RunContinuationsAsynchronously);
            var terminationTask = new TaskCompletionSource<(int ExitCode, string? Error)>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult means only the first report and the first termination count; any later
            // events are ignored.
            remoteDebugSession.ProfileCompleted += json => reportTask.TrySetResult(JsonSerializer.Deserialize<ProfileReport>(json)!);
            remoteDebugSession.Terminated += (code, error) => terminationTask.TrySetResult((code, error));
            remoteDebugSession.OutputReceived += (text, isError) => (isError ? onErrorOutput : onOutput)(text);

            progress?.Report("Launching profiled command-line app...");
            ProcessStartInfo processStartInfo = _terminalStartInfoFactory?.Invoke(runArgs)
                ?? CreateTerminalStartInfo(runArgs);
            using Process process = Process.Start(processStartInfo)!;
            // The running session is published so other members can reach it; the finally block
            // clears it again on every exit path.
            _activeRemoteSession = remoteDebugSession;
            using (var connectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The host gets 30 seconds to connect. The catch filter turns that timeout into a
                // profile error, while a caller cancellation falls through to the outer handler
                // and returns a cancelled result.
                connectionCancellation.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    await remoteDebugSession.WaitForConnectionAsync(connectionCancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    return new ProfileRunResult(new List<CompilationError>
                    {
                        new CompilationError("Profile Error", "The command-line host did not connect to the profiler. Check its terminal for a startup error.", "", 0, 0)
                    }, false);
                }
            }

            progress?.Report("Profiling...");
            using CancellationTokenRegistration cancellation = ct.Register(remoteDebugSession.Stop);
            // This delay never elapses on its own; it only completes when ct is cancelled, so
            // winning the race below means the caller cancelled.
            Task timeout = Task.Delay(Timeout.InfiniteTimeSpan, ct);
            Task completed = await Task.WhenAny(reportTask.Task, terminationTask.Task, timeout).ConfigureAwait(false);
            if (completed == timeout)
            {
                return new ProfileRunResult(new List<CompilationError>(), true);
            }
            if (completed == terminationTask.Task)
            {
                // Termination can be raised before the report arrives, so a one-second grace
                // period lets a late report still be picked up.
                await Task.WhenAny(reportTask.Task, Task.Delay(TimeSpan.FromSeconds(1))).ConfigureAwait(false);
            }
            if (!reportTask.Task.IsCompleted)
            {
                return new ProfileRunResult(new List<CompilationError>
                {
                    new CompilationError("Profile Error", "The command-line app ended before a profile report could be recovered.", "", 0, 0)
                }, false);
            }
            ProfileReport report = await reportTask.Task.ConfigureAwait(false);
            var errors = new List<CompilationError>();
            // A runtime error is only added when termination was observed with a nonzero exit code
            // and error text; a clean exit or a missing termination adds nothing.
            if (terminationTask.Task.IsCompletedSuccessfully
                && terminationTask.Task.Result is { ExitCode: not 0 } terminated
                && terminated.Error is { } reason)
            {
                errors.Add(new CompilationError("Runtime Error", reason, "", 0, 0));
            }

            // The run counts as cancelled if either the report says so or the caller's token was
            // cancelled.
            return new ProfileRunResult(errors, report.Completion == ProfileCompletionKind.Cancelled || ct.IsCancellationRequested, report);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new ProfileRunResult(new List<CompilationError>(), true);
        }
        catch (Exception ex)
        {
            var errors = new List<CompilationError>
            {
                new CompilationError("Profile Error", ex.Message, "", 0, 0)
            };
            return new ProfileRunResult(errors, false);
        }
        finally
        {
            _activeRemoteSession = null;
            // Deletion is fire-and-forget, so cleanup never delays returning the result.
            _ = Task.Run(() => TryDeleteDirectoryAsync(tempDeployDir));
        }
    }
}

/*
 * Profiles a Telsaren program by writing it into a fresh temp directory as bytecode or a compiled
 * image, launching a command-line host in a terminal, and receiving the profile report over a
 * remote debug session. The host comes from a source project run through dotnet run, an override,
 * or a bundled executable. After launch the host has 30 seconds to connect, and then the method
 * waits for a report, for termination or for cancellation. Failures come back as ProfileRunResult
 * errors rather than exceptions, and the finally block hands the temp directory to background
 * cleanup.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Telsaren.CompiledRuntime;
using Telsaren.DebugProtocol;
using Telsaren.Profiler;
using Telsaren.Studio.Models;
using Telsaren.StdLib.Web;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// Runs and profiles Telsaren programs, preferring an installed or source Telsaren
/// command-line host for terminal and remote-profiler execution.
/// </summary>
internal sealed partial class RunService
{
    /// <summary>
    /// Either artifact or function must be supplied, because function is dereferenced with ! when
    /// artifact is null.
    /// </summary>
    public async Task<ProfileRunResult> StartProfileProcessAsync(
        TelsarenFunction? function,
        Action<string>? onOutput, Action<string>? onErrorOutput, IProgress<string>? progress, CancellationToken ct,
        BuildSettings? buildSettings = null, ProjectMetadata? metadata = null, string? profilerAssemblyPath = null,
        CompiledOperationArtifact? artifact = null, byte[]? appIconData = null, IReadOnlyList<DeployResource>? deployResources = null,
        Action<string>? onOperatingSystemMessage = null)
    {
        var tempDeployDir = Path.Combine(Path.GetTempPath(), $"telsaren_profile_{Guid.NewGuid():N}");
        // The extension tracks the program form and matches the --bytecode or --compiled-image
        // flag chosen later.
        var extension = artifact is null ? ".objoc" : ".objoci";
        var outFile = Path.Combine(tempDeployDir, "app" + extension);
        // A compiled artifact carries its own resources, and these replace any deployResources
        // argument.
        if (artifact is not null)
            deployResources = artifact.Resources;
        // The using scope disposes the session when the method returns, after the host has been
        // given its ConnectionInfo as the profile pipe.
        using var remoteSession = new RemoteDebugSession();

        try
        {
            Directory.CreateDirectory(tempDeployDir);

            if (artifact is not null)
                await WriteCompiledArtifactAsync(tempDeployDir, artifact, ct).ConfigureAwait(false);
            else
                await WriteBytecodeFileAsync(outFile, function!, buildSettings, metadata, ct).ConfigureAwait(false);

            // Resources are synced after the program file is written so they sit beside it in the
            // deploy directory.
            ProjectAssetDeployment.SyncResources(tempDeployDir, deployResources);

            var projectPath = FindDebugCliHostProjectPath();
            // The override is considered only when no source project exists, so a project found on
            // disk wins over both the override and the bundled host.
            var hostOverride = projectPath is null ? _cliHostOverride : null;
            var host = hostOverride is not null
                ? hostOverride
                : projectPath is null
                    ? BundledHostLocator.FindCliHost()
                    : null;
            // With no project and no host there is nothing to launch, so an error is returned
            // before any process starts.
            if (projectPath is null && host is null)
            {
                return new ProfileRunResult(
                    new List<CompilationError>
                    {
                        new("Profile Error", CreateMissingCliHostMessage(), "", 0, 0)
                    }, false);
            }

            var localProfilerAssemblyPath = projectPath is null
                ? ResolveProfilerAssemblyPath(host!.ExecutablePath, Path.Combine(AppContext.BaseDirectory, "Telsaren.Profiler.dll"))
                : Path.Combine(AppContext.BaseDirectory, "Telsaren.Profiler.dll");
            var programArgument = artifact is null ? "--bytecode" : "--compiled-image";
            // Paths are wrapped in backslash-escaped quotes because the whole command is later
            // passed as a single terminal command string.
            var command = projectPath is not null
                ? $"dotnet run --project \\\"{projectPath}\\\""
                : $"\\\"{host!.ExecutablePath}\\\"";
            if (projectPath is not null)
            {
                ProjectIdentityMetadata.AppendMsBuildPropertyArguments(ref command, buildSettings, metadata);
                // The " --" separator makes the following arguments go to the program rather than
                // to dotnet run.
                command += " --";
            }

            command += $" {programArgument} \\\"{outFile}\\\"" +
                       $" --profile-pipe \\\"{remoteSession.ConnectionInfo}\\\"" +
                       $" --profiler-assembly \\\"{localProfilerAssemblyPath}\\\"";
            if (artifact is not null)
            {
                command += $" --application-metadata \\\"{Path.Combine(tempDeployDir, "app.metadata.json")}\\\"";
                command += $" --compiled-diagnostics \\\"{Path.Combine(StudioPaths.AppDataDirectory, "InternalCompiledOperations", "diagnostics")}\\\"";
            }
            var pluginPackagePath = Path.Combine(tempDeployDir, "app.runtime.json");
            // The plugin runtime flag is added only when writing the program or syncing resources
            // actually produced that file.
            if (File.Exists(pluginPackagePath))
                command += $" --plugin-runtime \\\"{pluginPackagePath}\\\"";
            // Arguments stored on the artifact take precedence over the build settings' arguments.
            if (!string.IsNullOrWhiteSpace(artifact?.CommandLineArguments ?? buildSettings?.CommandLineArgs))
                command += " " + (artifact?.CommandLineArguments ?? buildSettings?.CommandLineArgs);
            // Changing into the deploy directory makes it the host's working directory.
            command = $"cd \\\"{tempDeployDir}\\\" && " + command;

            // Asynchronous continuations keep awaiting code from running inline inside the
            // session's event callbacks.
            var report = new TaskCompletionSource<ProfileReport>(TaskCreationOptions.RunContinuationsAsynchronously);
            var terminated = new TaskCompletionSource<(int ExitCode, string? Error)>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult ignores any repeat event, so a second report or termination cannot
            // throw.
            remoteSession.ProfileCompleted += report.TrySetResult;
            remoteSession.Terminated += (exitCode, error) => terminated.TrySetResult((exitCode, error));
            remoteSession.OutputReceived += (output, isError) =>
            {
                if (isError) onErrorOutput?.Invoke(output);
                else onOutput?.Invoke(output);
            };

            progress?.Report("Launching profiled command-line app...");
            var startInfo = _terminalStartInfoFactory?.Invoke(command) ?? CreateTerminalStartInfo(command);
            using var process = Process.Start(startInfo);

            _activeRemoteSession = remoteSession;
            using (var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The 30-second limit applies only to connecting. The exception filter separates
                // this timeout, which returns an error, from user cancellation, which reaches the
                // outer catch.
                linkedCancellation.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    await remoteSession.WaitForConnectionAsync(linkedCancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    return new ProfileRunResult(new List<CompilationError>
                    {
                        new("Profile Error", "The command-line host did not connect to the profiler. Check its terminal for a startup error.", "", 0, 0)
                    }, false);
                }
            }

            progress?.Report("Profiling...");
            // Cancelling ct stops the session, which should end the host and release the wait
            // below.
            using var registration = ct.Register(remoteSession.Stop);
            // This delay never finishes on its own, so inside WhenAny it only marks cancellation.
            var cancellationDelay = Task.Delay(Timeout.InfiniteTimeSpan, ct);
            var completed = await Task.WhenAny(report.Task, terminated.Task, cancellationDelay)
                .ConfigureAwait(false);
            if (completed == cancellationDelay)
                return new ProfileRunResult(new List<CompilationError>(), true);

            if (completed == terminated.Task)
                await Task.WhenAny((Task)report.Task, Task.Delay(TimeSpan.FromSeconds(1))).ConfigureAwait(false);

            if (!report.Task.IsCompleted)
            {
                return new ProfileRunResult(new List<CompilationError>
                {
                    new("Profile Error", "The command-line app ended before a profile report could be recovered.", "", 0, 0)
                }, false);
            }

            var profileReport = await report.Task.ConfigureAwait(false);
            var errors = new List<CompilationError>();
            // A nonzero exit with a message adds a runtime error but still returns the recovered
            // report.
            if (terminated.Task.IsCompletedSuccessfully && terminated.Task.Result.ExitCode is not 0)
            {
                var message = terminated.Task.Result.Error;
                if (message is not null) errors.Add(new("Runtime Error", message, "", 0, 0));
            }

            // The result counts as cancelled when the report says so or when ct was cancelled.
            return new ProfileRunResult(errors,
                profileReport.Completion == ProfileCompletionKind.Cancelled || ct.IsCancellationRequested,
                profileReport);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new ProfileRunResult(new List<CompilationError>(), true);
        }
        catch (Exception ex)
        {
            return new ProfileRunResult(new List<CompilationError>
            {
                new("Profile Error", ex.Message, "", 0, 0)
            }, false);
        }
        finally
        {
            // Clearing the field stops other members from seeing a session that is about to be
            // disposed.
            _activeRemoteSession = null;
            // Cleanup is fire-and-forget so returning the result does not wait on file deletion.
            _ = Task.Run(() => CleanupTempDirectoryAsync(tempDeployDir));
        }
    }
}

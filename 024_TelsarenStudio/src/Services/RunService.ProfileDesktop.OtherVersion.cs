/*
 * Builds and launches a desktop app with the profiler library attached, then collects the profile
 * report the app sends back over a remote debug session. The session is created first because its
 * connection info goes into the launch plan, and output handlers are attached before the process
 * starts. The run then waits for the app to connect or exit early, and afterwards for it to exit
 * or for cancellation. The running process and session are published in shared fields, and the
 * finally block clears them only if they still hold these instances.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Profiler;
using Telsaren.Studio.Models;
using Telsaren.VM;

namespace Telsaren.Studio.Services
{
    internal sealed partial class RunService
    {
        /// <summary>Launches the produced desktop app with the profiler attached and collects its profile report.</summary>
        public async Task<ProfileRunResult> ProfileDesktopAsync(
            TelsarenFunction function,
            BuildSettings buildSettings,
            ProjectMetadata metadata,
            byte[]? appIconData,
            IReadOnlyList<DeployResource> deployResources,
            Action<string>? onErrorOutput,
            Action<string>? onOutput,
            Action<string>? onOperatingSystemMessage,
            CancellationToken ct,
            IProgress<string>? progress = null)
        {
            using var profileSession = new RemoteDebugSession();
            // These are declared outside the try so the finally block can clean up whatever was
            // created before a failure.
            DesktopLaunchPlan? plan = null;
            DesktopProcessRun? run = null;
            Process? process = null;
            try
            {
                try
                {
                    var profilerPath = Path.Combine(AppContext.BaseDirectory, "Telsaren.Profiler.dll");
                    plan = await PrepareDesktopLaunchAsync(
                        function, buildSettings, metadata, null, appIconData, deployResources,
                        ct, progress, profileSession.ConnectionInfo, profilerPath).ConfigureAwait(false);

                    // Continuations run asynchronously so awaiting code does not run inline on the
                    // session's event thread, and TrySetResult ignores any later report.
                    var reportTcs = new TaskCompletionSource<ProfileReport>(TaskCreationOptions.RunContinuationsAsynchronously);
                    profileSession.ProfileCompleted += json => reportTcs.TrySetResult(JsonSerializer.Deserialize<ProfileReport>(json)!);
                    profileSession.OutputReceived += (text, isError) => (isError ? onErrorOutput : onOutput)?.Invoke(text);

                    process = new Process { StartInfo = plan.StartInfo };
                    run = new DesktopProcessRun(process, plan.Deployment);
                    // Standard error is buffered so it can be added to the message when the app
                    // exits before connecting.
                    var stderr = new StringBuilder();
                    process.ErrorDataReceived += (_, e) =>
                    {
                        // A null Data value marks the end of the stream and carries no line.
                        if (e.Data is null)
                            return;
                        stderr.AppendLine(e.Data);
                        onErrorOutput?.Invoke(e.Data);
                    };
                    process.OutputDataReceived += (_, e) =>
                    {
                        if (e.Data is not null)
                            onOutput?.Invoke(e.Data);
                    };

                    progress?.Report("Launching profiled app...");
                    run.Start(ct);
                    // Async line reading can only begin after the process has started.
                    process.BeginErrorReadLine();
                    process.BeginOutputReadLine();
                    _activeProcess = process;
                    _activeRemoteSession = profileSession;

                    // A returned exit code means the app ended before connecting to the profiler,
                    // and null means it connected.
                    var exitCode = await WaitForDebugConnectionOrProcessExitAsync(profileSession, process, ct).ConfigureAwait(false);
                    if (exitCode.HasValue)
                    {
                        // For example, exit code 1 with stderr "boom" produces "App exited with
                        // code 1 before connecting to the profiler.\nboom".
                        return new ProfileRunResult(
                            new List<CompilationError>
                            {
                                new CompilationError("Profile Error", $"App exited with code {exitCode.Value} before connecting to the profiler.\n{stderr}".Trim(), "", 0, 0)
                            },
                            false,
                            null);
                    }

                    progress?.Report("Profiling...");
                    var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // The registration turns token cancellation into a task that can be raced
                    // against process exit, and disposing it unregisters the callback.
                    using (ct.Register(() => cancelled.TrySetResult()))
                    {
                        var exited = process.WaitForExitAsync();
                        if (await Task.WhenAny(exited, cancelled.Task).ConfigureAwait(false) == cancelled.Task)
                        {
                            // After cancellation the app gets three seconds to exit on its own,
                            // and then its whole process tree is killed. Kill failures are
                            // ignored, for example when the process has already exited.
                            if (await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(3))).ConfigureAwait(false) != exited)
                            {
                                try { process.Kill(true); }
                                catch { }
                            }
                        }
                        await process.WaitForExitAsync().ConfigureAwait(false);
                        // The parameterless synchronous WaitForExit also waits for redirected
                        // output to be drained, so the handlers have seen every line.
                        process.WaitForExit();

                        ProfileReport? report = null;
                        // The report can arrive slightly after exit, so it gets up to one more
                        // second before it is treated as missing.
                        if (await Task.WhenAny(reportTcs.Task, Task.Delay(TimeSpan.FromSeconds(1))).ConfigureAwait(false) == reportTcs.Task)
                            report = await reportTcs.Task.ConfigureAwait(false);

                        var errors = new List<CompilationError>();
                        // A runtime error is reported only if a report exists, the exit code is
                        // nonzero and the session recorded a termination error.
                        if (report == null)
                            errors.Add(new CompilationError("Profile Error", "The app ended before a profile report could be recovered.", "", 0, 0));
                        else if (process.ExitCode != 0 && profileSession.LastTerminationError != null)
                            errors.Add(new CompilationError("Runtime Error", profileSession.LastTerminationError, "", 0, 0));

                        // A cancelled run counts as completed even when the report is missing or
                        // incomplete.
                        var completed = report?.Completion == ProfileCompletionKind.Completed || ct.IsCancellationRequested;
                        return new ProfileRunResult(errors, completed, report);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation caused by this token is treated as a clean stop. Any other
                    // exception falls to the general catch and becomes a Profile Error.
                    return new ProfileRunResult(new List<CompilationError>(), true, null);
                }
                catch (Exception ex)
                {
                    return new ProfileRunResult(
                        new List<CompilationError> { new CompilationError("Profile Error", ex.Message, "", 0, 0) },
                        false,
                        null);
                }
            }
            finally
            {
                // This runs on every return path, so the host is confirmed gone before the shared
                // fields are cleared.
                if (run != null)
                    await run.EnsureHostExitedAsync().ConfigureAwait(false);
                // Each field is cleared only if it still holds this run's object, so a newer run's
                // values are left alone.
                Interlocked.CompareExchange(ref _activeProcess, null, process);
                Interlocked.CompareExchange(ref _activeRemoteSession, null, profileSession);
                process?.Dispose();
                // The deployment is disposed last, after the host process has exited.
                plan?.Deployment.Dispose();
            }
        }
    }
}

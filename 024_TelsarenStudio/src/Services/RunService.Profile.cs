/*
 * Profiles a local project by compiling it with profile instrumentation, then running it as a
 * command-line or desktop app while a named-pipe debug session waits for the host's profiler to
 * connect. Two handlers on that session work together: one routes the app's output to the caller's
 * callbacks, the other captures the profile report or the error from reading it. The pipe's
 * connection info is exposed through ProfilePipe only while the run is in progress. After the run
 * ends, the method waits briefly for a late report, then joins the run's errors with any report
 * problem into one ProfileRunResult.
 */
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Profiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Licensing;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// The Studio's Profile of a local project: compiled with profile instrumentation, run in its
/// host with a profile pipe (--profile-pipe, --profiler-assembly), and the report the host's
/// profiler sends over that pipe returned with the run's errors.
/// </summary>
internal sealed partial class RunService
{
    public async Task<ProfileRunResult> ProfileAsync(
        LicensedFeatureAuthorisation authorisation,
        IReadOnlyList<(string FileName, string Source)> sources,
        Action<string> onChunk,
        Action<string> onError,
        Func<string?>? onInput,
        BuildSettings buildSettings,
        CancellationToken cancellationToken,
        ProjectType profileAppType,
        byte[]? profileIconData,
        ProjectMetadata projectMetadata,
        IReadOnlyList<DeployResource> resources,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments = null,
        IProgress<string>? onProgress = null,
        IReadOnlyList<EventHandlerSourceInfo>? eventHandlerSources = null,
        IBuiltInApiCatalog? builtInApiCatalog = null,
        IReadOnlyList<CompilationError>? webLayoutDiagnostics = null,
        Action<string>? onAppEvent = null,
        OperationBackend backendOverride = OperationBackend.Vm)
    {
        ArgumentNullException.ThrowIfNull(authorisation);
        // Web and Mobile projects are rejected before any compilation, and the result carries no
        // report.
        if (profileAppType is ProjectType.Web or ProjectType.Mobile)
            return new ProfileRunResult([new CompilationError("Profile Error",
                $"{profileAppType} projects are profiled on a remote target.", "", 0, 0)], false, null);

        onProgress?.Report("Compiling profile-instrumented project...");
        // Analysis runs on the thread pool with a debug build aimed at this machine's OS and the
        // project's target kind; the same token cancels both the task and the analysis.
        var analysis = await Task.Run(() => MultiFileCompiler.Analyze(
            sources,
            cancellationToken,
            nestedSegments: nestedSegments,
            builtInApiCatalog: builtInApiCatalog,
            options: CompilationOptions.DebugBuild with
            {
                Target = profileAppType.ToCompilationTargetKind(),
                TargetOS = BuildTargetInfo.GetLocalTargetOS(),
            },
            eventHandlerSources: eventHandlerSources,
            webLayoutDiagnostics: webLayoutDiagnostics), cancellationToken).ConfigureAwait(false);
        var compiled = MultiFileCompiler.EmitBytecode(analysis, cancellationToken, CompilationInstrumentation.Profile);
        // A missing function or any compile error stops the profile before a pipe is created, so
        // nothing is launched.
        if (compiled.Function is null || compiled.Errors.Count > 0)
            return new ProfileRunResult(compiled.Errors.ToList(), false, null);

        // The host's profiler dials this pipe and sends its report when the app ends.
        using var profileSession = new RemoteDebugSession(
            new NamedPipeServerTransport(NamedPipeNames.CreateDebugPipeName("op")));
        // Both fields are written by the ProfileCompleted handler and read by the wait loop and
        // the error assembly below; at most one of them ends up set for a given report.
        ProfileReport? report = null;
        Exception? reportError = null;
        profileSession.ProfileCompleted += json =>
        {
            try { report = ProfileJson.Deserialize(json); }
            catch (Exception ex) { reportError = ex; }
        };
        // Under the profiler the host sends the app's output over the pipe, not to its console.
        profileSession.OutputReceived += (text, isError) =>
        {
            (isError ? onError : onChunk)(text);
            if (!isError)
                onAppEvent?.Invoke(text);
        };
        // The wait is deliberately not awaited: the session listens in the background while the
        // app starts, and the host connects once it is running.
        _ = profileSession.WaitForConnectionAsync(cancellationToken);

        // ProfilePipe holds the connection info only for the length of the run, and the finally
        // block clears it even when the run throws.
        ProfilePipe = profileSession.ConnectionInfo;
        RunResult run;
        try
        {
            // CommandLine projects run with the input callback; every other local type reaches
            // this point as a desktop run with the icon data.
            run = profileAppType == ProjectType.CommandLine
                ? await RunCommandLineAsync(compiled.Function, buildSettings, projectMetadata, resources, onProgress,
                    null, null, onChunk, onError, onInput, cancellationToken)
                    .ConfigureAwait(false)
                : await RunDesktopAsync(compiled.Function, buildSettings, projectMetadata, resources, profileIconData,
                    onProgress, null, onChunk, onError, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ProfilePipe = null;
        }

        // The report is the profiler's last message before the host ends; give it a moment to land.
        for (var i = 0; i < 20 && report is null && reportError is null && !profileSession.IsTerminated; i++)
            await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);

        var errors = run.Errors.ToList();
        // A read failure is reported in preference to a missing report. A cancelled run with no
        // report adds no error and returns a null report.
        if (reportError is not null)
            errors.Add(new CompilationError("Profile Error", $"The profile report could not be read: {reportError.Message}", "", 0, 0));
        else if (report is null && !run.WasCancelled)
            errors.Add(new CompilationError("Profile Error", "The app ended before a profile report was received.", "", 0, 0));
        return new ProfileRunResult(errors, run.WasCancelled, report);
    }
}

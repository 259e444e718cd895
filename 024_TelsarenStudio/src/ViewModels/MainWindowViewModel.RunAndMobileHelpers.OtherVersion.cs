/*
 * Helpers for the main window's run and mobile workflows. They compile sources and build worker
 * deployments on the thread pool for a run, pass run progress and input between the UI thread and
 * running code, match and remap mobile navigation and copied layout ids, and format mobile export
 * and build progress. Many guards drop stale work by checking the run session id, a readiness
 * generation counter, or the reference identity of the current solution, application project and
 * build cancellation source before changing state.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Services.MobilePublishing;
using Telsaren.StdLib;
using Telsaren.Testing;
using Telsaren.VM;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    private async Task<MultiFileCompiler.CompileResult> CompileSourcesAsync(
        TelsarenSolution? solution,
        TelsarenProject? project,
        IReadOnlyList<SourceFile> sources,
        CancellationToken ct,
        IReadOnlyDictionary<string, string>? rawSources = null,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments = null,
        OperationBackendAssignment? runBackend = null)
    {
        // When no backend is passed, the one for running Telsaren code is used; the backend,
        // compilation context and target OS are all read here on the calling thread, before the
        // work moves to the thread pool.
        runBackend ??= EffectiveOperationBackend(OperationCapability.RunTelsarenCode);
        var compilation = GetRunCompilationContext();
        var runTargetOS = CurrentRunDestination?.Kind.ToBackendTarget() ?? CompilationTargetOS.CurrentHost;
        return await Task.Run(() =>
        {
            // project is dereferenced with !, so callers must pass a non-null project; the debug
            // build options get the project's target kind and the run target OS.
            var analysis = MultiFileCompiler.Analyze(
                sources, ct, rawSources, nestedSegments, compilation.BuiltInApiCatalog,
                CompilationOptions.DebugBuild with
                {
                    Target = project!.Type.ToCompilationTargetKind(),
                    TargetOS = runTargetOS
                },
                eventHandlerSources: compilation.EventHandlerSources,
                webLayoutDiagnostics: compilation.WebLayoutDiagnostics);
            // For any backend other than in-process, bytecode emission is skipped and the result
            // is built from copies of the analysis lists, with the analysed Programme attached.
            if (runBackend.Backend != OperationBackend.InProcess)
            {
                return new MultiFileCompiler.CompileResult(
                    null,
                    analysis.Errors.ToList(),
                    analysis.TypeCheckResult,
                    analysis.Pragmas.ToList(),
                    analysis.Warnings.ToList(),
                    null) { Programme = analysis.Programme };
            }
            // Only in-process runs reach emission, and it runs without instrumentation.
            return MultiFileCompiler.EmitBytecode(analysis, ct, CompilationInstrumentation.None);
        }, ct);
    }

    private async Task<WorkerDeploymentBuilder.BuildResult> BuildWorkerDeploymentForRunAsync(
        TelsarenSolution solution,
        TelsarenProject serverProject,
        CancellationToken ct)
    {
        // The destination's backend target is used, or the current host when no run destination is
        // selected, the same rule as in CompileSourcesAsync.
        var runTargetOS = CurrentRunDestination?.Kind.ToBackendTarget() ?? CompilationTargetOS.CurrentHost;
        // When remotePluginCapabilities is null, the null-conditional passes a null rid.
        return await Task.Run(() => WorkerDeploymentBuilder.Build(
            solution,
            serverProject,
            requireDeployableServer: true,
            ct,
            CompilationInstrumentation.None,
            remotePluginCapabilities: remotePluginCapabilities?.Rid,
            runtimeTargetOverride: runTargetOS),
            ct);
    }

    private void ApplyRunPreparationStatus(long runSessionId, string status)
    {
        // Late progress from a run that is no longer the active session, or that has finished
        // preparing, is dropped so it cannot overwrite newer status text.
        if (!IsActiveRunSession(runSessionId))
            return;
        if (!IsPreparingRun)
            return;
        RunStatusText = status;
        StatusText = status;
    }

    private void ApplyRunWebAppLaunchUrl(long runSessionId, string url)
    {
        if (!IsActiveRunSession(runSessionId))
            return;
        SetActiveWebAppLaunchUrl(url);
    }

    /// <summary>
    /// Blocks the caller until inputDelegate, posted to the UI thread, finishes; cancellation or
    /// any other failure yields an empty string, and other failures also write an error line to the
    /// terminal. The caller must not be on the UI thread, because the posted work needs that thread
    /// while this one waits.
    /// </summary>
    private string ReadRunInputSync(Func<CancellationToken, Task<string>> inputDelegate, CancellationToken ct)
    {
        string? result = null;
        var done = new ManualResetEventSlim(false);
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                result = await inputDelegate(ct);
            }
            catch (OperationCanceledException)
            {
                result = "";
            }
            catch (Exception ex)
            {
                result = "";
                WriteTerminalError?.Invoke($"Input error: {ex.Message}\n");
            }
            finally
            {
                done.Set();
            }
        });
        // If ct is cancelled, Wait throws OperationCanceledException instead of returning, and the
        // posted delegate may still complete afterwards.
        done.Wait(ct);
        return result ?? "";
    }

    private static bool IsLocalisationWorkspaceState(ProjectWorkspaceTabState state, TelsarenProject project)
        => state.SourceKey == GetLocalisationWorkspaceKey(project);

    private static bool IsNavigationNodeForSource(MobileNavigationNode node, SourceFile source)
    {
        var sourceId = node.SourceId;
        if (!sourceId.HasValue)
            return false;
        // The Guid is formatted as "D" (hyphenated, no braces) and compared case-insensitively, so
        // an upper-case stored source id still matches.
        return sourceId.Value.ToString("D").Equals(source.Id, StringComparison.OrdinalIgnoreCase);
    }

    private static Guid RemapCopiedId(
        Guid id,
        Dictionary<Guid, Guid> ids,
        Dictionary<Guid, Guid> columnIds,
        Dictionary<Guid, Guid> rowIds)
    {
        // Lookup order is ids, then columnIds, then rowIds; the final indexer throws
        // KeyNotFoundException for an id found in none of them.
        if (ids.TryGetValue(id, out var mapped))
            return mapped;
        if (columnIds.TryGetValue(id, out var column))
            return column;
        return rowIds[id];
    }

    private static Guid RemapCopiedRowId(Guid id, Dictionary<Guid, Guid> ids, Dictionary<Guid, Guid> rowIds)
        => ids.TryGetValue(id, out var mapped) ? mapped : rowIds[id];

    /// <summary>
    /// An empty DefaultMobilePage setting makes every mobile page count as the default one.
    /// </summary>
    private static bool IsDefaultMobilePageSource(TelsarenProject project, SourceFile source)
        => source.Kind == SourceKind.MobilePage &&
           (project.BuildSettings.DefaultMobilePage.Length == 0 ||
            source.Name.Equals(project.BuildSettings.DefaultMobilePage, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For number 2, only the exact, case-sensitive header "Tab 2" matches.
    /// </summary>
    private static bool HasDefaultTabHeader(MobileNavigationNode tab, int number)
        => tab.Header.Equals($"Tab {number}", StringComparison.Ordinal);

    /// <summary>
    /// A null owner accepts any mobile application project.
    /// </summary>
    private static bool IsMobileProjectFor(TelsarenProject project, TelsarenProject? owner)
        => project.Type == ProjectType.MobileApplication && (owner is null || ReferenceEquals(project, owner));

    private bool IsCurrentApplicationTarget(TelsarenSolution solution, TelsarenProject project)
        => ReferenceEquals(CurrentSolution, solution) &&
           ReferenceEquals(ApplicationProject, project) &&
           solution.Projects.Contains(project);

    /// <summary>
    /// Also requires the resolved bundle identifier to equal the chosen connection's one under
    /// ordinal string equality.
    /// </summary>
    private bool IsCurrentReviewTarget(TelsarenSolution solution, TelsarenProject project, MobileReviewChoice choice)
        => IsCurrentApplicationTarget(solution, project) &&
           MobileExportSettings.Resolve(project).BundleIdentifier == choice.Connection.Project.BundleIdentifier;

    private void UpdateMobileExportElapsedStatus(
        bool acceptingProgress,
        TelsarenSolution solution,
        TelsarenProject project,
        CancellationTokenSource cancellation,
        string phase,
        Stopwatch elapsed)
    {
        // Writes only while _buildCts is still this export's cancellation source, so a replaced
        // export cannot overwrite the status of the newer one.
        if (acceptingProgress && IsCurrentApplicationTarget(solution, project) && ReferenceEquals(_buildCts, cancellation))
            BuildStatusText = FormatElapsedBuildStatus(phase, elapsed.Elapsed);
    }

    private void UpdateMobileBuildElapsedStatus(bool acceptingProgress, Func<bool> isCurrent, string phase, Stopwatch elapsed)
    {
        if (acceptingProgress && isCurrent())
            BuildStatusText = FormatElapsedBuildStatus(phase, elapsed.Elapsed);
    }

    /// <summary>
    /// Minutes are truncated and not wrapped at the hour: phase "Uploading" with 125 s gives
    /// "Uploading · 2:05 elapsed", and 61 min 5 s gives "61:05".
    /// </summary>
    private static string FormatElapsedBuildStatus(string phase, TimeSpan elapsed)
        => $"{phase} · {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00} elapsed";

    private static string ResolveMobileExportPhase(string currentPhase, string message, bool followPublishingSteps)
    {
        // A friendly name for the message wins. Messages with the publishing-step prefixes below
        // are shown verbatim only when followPublishingSteps is set, and any other message keeps
        // the current phase.
        var friendly = FriendlyMobileExportPhase(message);
        if (friendly != null)
            return friendly;
        if (followPublishingSteps &&
            (message.StartsWith("Building the captured", StringComparison.Ordinal) ||
             message.StartsWith("Creating the Apple", StringComparison.Ordinal) ||
             message.StartsWith("Uploading the", StringComparison.Ordinal) ||
             message.StartsWith("Waiting for Apple", StringComparison.Ordinal)))
            return message;
        return currentPhase;
    }

    private void ApplyMobileReadinessReport(
        long generation,
        TelsarenSolution solution,
        TelsarenProject project,
        MobileReadinessKey key,
        MobileReadinessReport report)
    {
        // Discards reports after disposal, from an older readiness generation, or for a solution
        // or project that is no longer current.
        if (_disposed ||
            generation != _mobileReadinessGeneration ||
            !ReferenceEquals(solution, CurrentSolution) ||
            !ReferenceEquals(project, ApplicationProject))
            return;
        // Replaces any earlier report for the same key before preview states are refreshed.
        _mobileReadinessReports[key] = report;
        NotifyMobilePreviewStates();
    }
}

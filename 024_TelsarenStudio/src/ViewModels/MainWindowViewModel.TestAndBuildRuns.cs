/*
 * Runs tests across a set of projects and builds or publishes the application project for the main
 * window. RunTestsAsync drops web and mobile projects with warnings and resolves one test host. It
 * then compiles each remaining project, narrows its tests to the selection and runs a compiled
 * snapshot in the host, while a batcher posts progress to the Test Explorer on the UI thread.
 * _testRunCancellation and IsTesting hold state for the run's lifetime and are reset in its
 * finally block. BuildOrPublishAsync uses IsBuilding as a re-entry guard and sends mobile projects
 * to export; publishing also needs licence authorisation and a confirmed dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Testing;
using Telsaren.TestProtocol;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    private async Task RunTestsAsync(
        IReadOnlyList<TelsarenProject> projects,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? selections = null,
        bool debug = false)
    {
        // A false result from flushing theme edits ends the call before any run state is touched.
        if (!FlushApplicationThemeEdits())
        {
            return;
        }

        // This check runs before the CanRunSolutionTests guard, so a lone mobile project gets this
        // message even when a run cannot start. Mixed selections reach the per-project warnings
        // below instead.
        if (projects.Count == 1 && projects[0].Type == ProjectType.Mobile)
        {
            StatusText = string.Concat("Mobile project '", projects[0].Name, "' does not have a V1 test runtime.");
            return;
        }

        if (!CanRunSolutionTests || CurrentSolution is null || projects.Count == 0)
        {
            return;
        }

        // Backends are resolved for every passed project, web and mobile included, keyed by Id;
        // ToDictionary throws if two projects share an Id.
        var backends = projects.ToDictionary(project => project.Id, project => _runService.ResolveBackend(project));
        if (await BlockWhenProjectPluginsMissingAsync(CurrentSolution, projects, "Testing"))
        {
            return;
        }

        FlushAllEdits();
        FocusTestExplorer();
        TestExplorer.RunWarningsText = "";
        IsTesting = true;
        // The previous source is disposed before being replaced, and its token is copied to a
        // local so the loop keeps the token it started with.
        _testRunCancellation?.Dispose();
        _testRunCancellation = new CancellationTokenSource();
        var cancellationToken = _testRunCancellation.Token;
        // The solution is captured so compilation and source mapping use the solution present at
        // the start, even if CurrentSolution changes during awaits.
        var solution = CurrentSolution;
        var startedAt = DateTimeOffset.UtcNow;
        var results = new List<TestResult>();
        var warnings = new List<string>();
        var runId = Guid.NewGuid().ToString("D");
        var anyTestsRun = false;
        string? infrastructureFailure = null;
        // Host callbacks can arrive off the UI thread, so started and completed events are queued
        // here and applied through TestExplorer.ApplyUpdates on posts at Background priority.
        var uiUpdates = new TestRunUiUpdateBatcher(
            action => Dispatcher.UIThread.Post(action, DispatcherPriority.Background),
            TestExplorer.ApplyUpdates,
            64);

        try
        {
            var runnableProjects = projects
                .Where(project => project.Type is not (ProjectType.Web or ProjectType.Mobile))
                .ToArray();
            foreach (var project in projects.Where(project => project.Type is ProjectType.Web or ProjectType.Mobile))
            {
                warnings.Add($"{project.Name}: {project.Type} project tests are not supported in V1.");
                TestExplorer.RemoveProject(project.Id);
            }

            TestExplorer.RunWarningsText = string.Join(Environment.NewLine, warnings);
            // When only web or mobile projects were passed, the warnings become the status; the
            // finally block still clears IsTesting.
            if (runnableProjects.Length == 0)
            {
                StatusText = string.Join(" ", warnings);
                TestExplorer.ShowDiscoveryFailure(StatusText);
                return;
            }

            // A missing host is thrown rather than returned, so the general catch reports it as
            // "Test run failed: " plus the resolver's error.
            var (hostAvailable, hostSpec, hostError) = TestHostResolver();
            if (!hostAvailable)
            {
                throw new InvalidOperationException(hostError);
            }

            foreach (var project in runnableProjects)
            {
                // Cancellation is checked between projects; the resulting exception reaches the
                // OperationCanceledException handler.
                cancellationToken.ThrowIfCancellationRequested();
                StatusText = string.Concat("Compiling tests for ", project.Name, "…");
                var compilation = await CompileTestsRevisionSafeAsync(solution, project, cancellationToken);
                // A manifest can exist even when compilation fails, so discovery is updated before
                // the success check.
                if (compilation.Manifest != null)
                {
                    TestExplorer.UpdateDiscovery(compilation.Manifest);
                }

                if (!compilation.Succeeded)
                {
                    var errors = compilation.Errors.Concat(compilation.Warnings).ToArray();
                    ReplaceAnalysisDiagnostics(errors, compilation.CompilationSources.RawSourceByFile);
                    TestExplorer.ShowDiscoveryFailure(errors.FirstOrDefault()?.Message ?? string.Concat("Tests in ", project.Name, " did not compile."));
                    // ??= keeps only the first failure; the loop continues so other projects still
                    // run.
                    infrastructureFailure ??= string.Concat("Tests in ", project.Name, " did not compile.");
                    continue;
                }

                // With no selections, or no entry for this project, every manifest test is
                // requested. For example, selections {"A": ["t1","t9"]} against a manifest with t1
                // and t2 requests t1 and t9.
                IReadOnlyList<string> requestedIds = selections == null || !selections.TryGetValue(project.Id, out var selectedIds)
                    ? compilation.Manifest.Tests.Select(test => test.StableId).ToArray()
                    : selectedIds;
                var selectedSet = requestedIds.ToHashSet(StringComparer.Ordinal);
                // Only IDs present in the manifest survive, in manifest order, so the example
                // above yields just t1.
                IReadOnlyList<string> testIds = compilation.Manifest.Tests
                    .Where(test => selectedSet.Contains(test.StableId))
                    .Select(test => test.StableId)
                    .ToArray();
                // Debugging runs a single test: three selected IDs become the first one.
                if (debug && testIds.Count > 1)
                {
                    testIds = [testIds[0]];
                }

                // A project with nothing to run is skipped without setting anyTestsRun.
                if (testIds.Count == 0)
                {
                    continue;
                }

                anyTestsRun = true;
                TestExplorer.BeginRun(testIds);
                WriteTerminalOutput?.Invoke(string.Concat(backends[project.Id].LogMessage, "\n"));
                // await using disposes the snapshot at the end of each loop pass, after the host
                // run finishes.
                await using var snapshot = await CompiledOperationCompiler.CreateTestSnapshotAsync(compilation, backends[project.Id].Backend, debug, cancellationToken);

                var debuggerBootstrap = debug
                    ? await StartTestDebugSessionAsync(compilation, cancellationToken)
                    : null;
                // Started events go to the batcher unchanged; each completed result is first
                // mapped to source using this project's compilation and the captured solution.
                var request = new TestRunRequest(
                    testIds,
                    null,
                    false,
                    false,
                    1048576,
                    8388608,
                    debuggerBootstrap,
                    uiUpdates.EnqueueStarted,
                    result => uiUpdates.EnqueueCompleted(MapTestResultToSource(result, compilation, solution)));
                // Pluralises the count: 1 gives "test", 2 gives "tests".
                StatusText = $"Running {testIds.Count} test{(testIds.Count == 1 ? "" : "s")} in {project.Name}…";

                TestRunSummary summary;
                try
                {
                    summary = await TestHostRunner(hostSpec, snapshot, request, cancellationToken);
                }
                finally
                {
                    // Draining in finally makes queued UI updates apply before the summary is read
                    // or an exception propagates.
                    await uiUpdates.DrainAsync();
                }

                // Summary results are mapped to source again and gathered across all projects for
                // the final summary.
                results.AddRange(summary.Results.Select(result => MapTestResultToSource(result, compilation, solution)));
                warnings.AddRange(summary.Warnings);
                infrastructureFailure ??= summary.InfrastructureFailure;
                EndTestDebugSession();
            }

            TestExplorer.RunWarningsText = string.Join(Environment.NewLine, warnings);
            // No project ran a test; the message depends on whether a selection was given.
            if (!anyTestsRun)
            {
                TestExplorer.OpenExplicitly();
                StatusText = selections == null ? "No tests were discovered." : "No tests matched the requested selection.";
                return;
            }

            // A single summary covers every project, timed from the run-wide start.
            var runSummary = new TestRunSummary(runId, startedAt, DateTimeOffset.UtcNow, results, warnings, infrastructureFailure);
            TestExplorer.CompleteRun(runSummary);
            StatusText = runSummary.Succeeded
                ? $"Tests passed in {runSummary.Duration.TotalSeconds:0.00} s."
                : $"Tests completed with failures in {runSummary.Duration.TotalSeconds:0.00} s.";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Test run cancelled.";
            TestExplorer.EndRunWithFailure("The test run was cancelled.");
        }
        catch (Exception ex)
        {
            StatusText = string.Concat("Test run failed: ", ex.Message);
            TestExplorer.EndRunWithFailure(ex.Message);
        }
        finally
        {
            // The debug session is ended here as well as per project, so a failed or cancelled run
            // still closes it.
            EndTestDebugSession();
            _testRunCancellation?.Dispose();
            _testRunCancellation = null;
            IsTesting = false;
        }
    }

    private async Task BuildOrPublishAsync(bool isPublish)
    {
        // IsBuilding blocks a second build or publish while one is in progress.
        if (IsBuilding || !FlushApplicationThemeEdits())
        {
            return;
        }

        // Mobile projects go to export before the read-only check and without setting IsBuilding.
        if (ApplicationProject?.Type == ProjectType.Mobile)
        {
            await ExecuteMobileExportAsync(isPublish);
            return;
        }

        var action = isPublish ? "Publish" : "Build";
        // The message reads, for example, "build the solution" or "publish the solution".
        if (BlockReadOnlyMutation(string.Concat(action.ToLowerInvariant(), " the solution")))
        {
            return;
        }

        FlushAllEdits();
        if (CurrentSolution is not { } solution || ApplicationProject is not { } project)
        {
            StatusText = string.Concat("Nothing to ", action.ToLowerInvariant());
            return;
        }

        IsBuilding = true;
        try
        {
            // A build uses the packaging workflow with default formats and skips licensing and the
            // dialog.
            if (!isPublish)
            {
                await ExecutePackagingWorkflowAsync(false, Services.WindowsPublishFormat.UnpackagedFolder, Services.LinuxPublishFormat.PortableArchive, null);
                return;
            }

            // A null authorisation result ends the publish without setting a status here.
            if (await AuthoriseLicensedFeatureAsync("Publish", CancellationToken.None) is null)
            {
                return;
            }

            // Without a dialog handler, publish proceeds as confirmed with an unpackaged folder
            // and a portable archive.
            var dialogResult = RequestPublishDialog is { } requestPublishDialog
                ? await requestPublishDialog(project, solution.FilePath)
                : new PublishDialogResult(true, Services.WindowsPublishFormat.UnpackagedFolder, Services.LinuxPublishFormat.PortableArchive, null);
            // If the solution or application project was replaced while the dialog was open, the
            // publish is treated as cancelled.
            if (!dialogResult.Confirmed
                || !ReferenceEquals(solution, CurrentSolution)
                || !ReferenceEquals(project, ApplicationProject))
            {
                StatusText = "Publish cancelled";
                return;
            }

            await ExecutePackagingWorkflowAsync(true, dialogResult.WindowsPublishFormat, dialogResult.LinuxPublishFormat, dialogResult.WebPublishing);
        }
        finally
        {
            // IsBuilding is reset on every exit from the try, including early returns and
            // exceptions.
            IsBuilding = false;
        }
    }
}

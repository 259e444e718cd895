/*
 * Lets an IDE script tab move between being a personal script and a script owned by a solution,
 * and adds three asynchronous workflows: compiling and waiting for diagnostics, creating a
 * simulator device, and submitting an app for review. IdeScriptPromotion keeps one tab, owner,
 * script, insertion index and saved personal state. AddToSolution and ReturnToPersonalScript undo
 * each other, and each reopens the tab if it was closed. CanApply decides whether either step may
 * run. The review submission validates the chosen destination, captures the choice, and then
 * reports progress and elapsed time until the workflow finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Services.MobilePublishing;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    private sealed partial class IdeScriptPromotion
    {
        internal void AddToSolution()
        {
            // A closed tab is recreated from the old tab's text. The file path is dropped if
            // another open tab already shows that file, so two tabs never claim one file.
            if (!ybb.OpenTabs.Contains(tab))
            {
                var document = new IdeScriptDocument(tab.Document.Text, null);
                document.RestorePersonalState(WithoutOpenFilePath(tab.ScriptDocument.CapturePersonalState()));
                tab = ybb.OpenIdeScriptDocument(document, tab.DebuggerState);
            }
            // Captured after any reopen, so ReturnToPersonalScript restores the state this tab
            // actually had.
            personalState = tab.ScriptDocument.CapturePersonalState();
            ybb.PersistIdeScriptDebuggerState(tab);
            tab.ScriptDocument.AttachToSolution(owner, script);
            // Clamping keeps Insert in range if the list shrank. For example, index 5 with 3
            // scripts inserts at position 3, the end.
            owner.IdeScripts.Insert(Math.Min(index, owner.IdeScripts.Count), script);
            ybb.ActiveTab = tab;
            ybb.UpdateIdeScriptState();
            ybb.StatusText = "Added " + script.Name + " to the solution.";
        }

        internal void ReturnToPersonalScript()
        {
            // The script's tab may have been replaced since the promotion, so the open tab bound
            // to this script by reference wins over the stored one.
            tab = ybb.OpenTabs.OfType<IdeScriptTabViewModel>().FirstOrDefault(IsTabForScript) ?? tab;
            ybb.PersistIdeScriptDebuggerState(tab);
            var restored = WithoutOpenFilePath(personalState);
            if (ybb.OpenTabs.Contains(tab))
            {
                tab.ScriptDocument.RestorePersonalState(restored);
            }
            else
            {
                var document = new IdeScriptDocument(script.Code, null);
                document.RestorePersonalState(restored);
                tab = ybb.OpenIdeScriptDocument(document, tab.DebuggerState);
            }
            owner.IdeScripts.Remove(script);
            ybb.ActiveTab = tab;
            ybb.UpdateIdeScriptState();
            // The untitled message is shown only when a saved path was stripped by
            // WithoutOpenFilePath.
            ybb.StatusText = restored.FilePath == null && personalState.FilePath != null
                ? "Restored an untitled personal script because the original file is already open."
                : "Returned " + script.Name + " to a personal script.";
        }

        /// <summary>
        /// Matches by object identity, so a different script with the same name never matches.
        /// </summary>
        internal bool IsTabForScript(IdeScriptTabViewModel candidate)
            => ReferenceEquals(candidate.ScriptDocument.SolutionScript, script);

        /// <summary>Drops the file path from a personal state when another open tab already shows that file.</summary>
        internal IdeScriptDocument.PersonalState WithoutOpenFilePath(IdeScriptDocument.PersonalState state)
        {
            var path = state.FilePath;
            // The promotion's own tab is excluded. Otherwise a tab showing its own file would
            // count as a duplicate.
            if (path == null || !ybb.OpenTabs.OfType<IdeScriptTabViewModel>().Any(other =>
                    !ReferenceEquals(other, tab) && other.FilePath != null && FilePathIdentity.AreEqual(other.FilePath, path)))
                return state;
            // The state keeps its content but loses its path and is marked dirty.
            return state with { FilePath = null, IsDirty = true };
        }

        internal IdeScriptTabViewModel CurrentTab() => tab;

        /// <summary>
        /// Both directions need the owner to still be the current solution, adding scripts to be
        /// allowed, and no script run or build in progress. Redo also requires ValidateAddedScript
        /// to report no error for the script's name.
        /// </summary>
        internal bool CanApply(bool redo)
            => ReferenceEquals(ybb.CurrentSolution, owner)
               && ybb.CanAddSolutionIdeScript
               && !ybb.IsIdeScriptRunning
               && !ybb.IsBuilding
               && (!redo || ValidateAddedScript(tab, owner, script, script.Name) == null);
    }

    /// <summary>Schedules a full background compilation and waits up to five seconds for its diagnostics.</summary>
    public async Task<List<CompilationError>> CompileAndWaitForErrorsAsync(CancellationToken ct)
    {
        // The handler is registered before scheduling, so diagnostics raised immediately after
        // scheduling are not missed. Events for any other generation are ignored.
        var tcs = new TaskCompletionSource<List<CompilationError>>();
        long expectedGeneration = 0;
        void OnErrorsUpdated(long generation, List<CompilationError> errors)
        {
            if (generation != expectedGeneration) return;
            _backgroundCompiler.ErrorsUpdated -= OnErrorsUpdated;
            tcs.TrySetResult(errors);
        }
        _backgroundCompiler.ErrorsUpdated += OnErrorsUpdated;
        expectedGeneration = ScheduleBackgroundCompilation(true, null);
        // A generation of zero means no compilation was scheduled, so there is nothing to wait
        // for.
        if (expectedGeneration == 0)
        {
            _backgroundCompiler.ErrorsUpdated -= OnErrorsUpdated;
            return new List<CompilationError>();
        }
        // One linked token fires on either caller cancellation or the five-second limit.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
        // When it fires, the handler is unsubscribed so a late result cannot complete the task.
        // Disposing the registration detaches the callback after the wait.
        await using (timeoutCts.Token.Register(() =>
        {
            _backgroundCompiler.ErrorsUpdated -= OnErrorsUpdated;
            tcs.TrySetCanceled(timeoutCts.Token);
        }))
        {
            try
            {
                return await tcs.Task;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException ex)
            {
                throw new TimeoutException("Compilation did not complete within 5 seconds.", ex);
            }
        }
    }

    /// <summary>Creates a simulator device of the given device type, named after the detected device type when known.</summary>
    public async Task AddSimulatorDeviceAsync(string deviceTypeIdentifier)
    {
        if (string.IsNullOrWhiteSpace(deviceTypeIdentifier)) return;
        var report = _mobileHostReports.GetValueOrDefault(MobileExecutionTarget.Simulator);
        // The detected value is a semicolon-separated list of name=identifier entries. The first
        // entry ending in "=" plus the identifier is picked.
        var entry = report != null
            ? report.DetectedValues.GetValueOrDefault("simulator.deviceTypes", "")
                .Split(';')
                .Select(candidate => candidate.Trim())
                .FirstOrDefault(candidate => candidate.EndsWith("=" + deviceTypeIdentifier, StringComparison.Ordinal))
            : null;
        // Splitting at the last '=' keeps any '=' inside the name. For example, "A=B=id.x" gives
        // the name "A=B". Without a match, the identifier itself becomes the name.
        var name = entry == null ? deviceTypeIdentifier : entry.Substring(0, entry.LastIndexOf('='));
        var runtime = SimulatorRuntimeIdentifierOf(report);
        await RunMobileSetupActionAsync(context => CreateSimulatorDeviceAsync(context, name, deviceTypeIdentifier, runtime));
    }

    /// <summary>Sends the captured application version to App Review, reporting progress until the review run finishes.</summary>
    private async Task SubmitMobileReviewAsync(
        TelsarenSolution solution,
        TelsarenProject project,
        MobileReviewChoice choice,
        LicensedFeatureAuthorisation authorisation,
        MobileExportSelection selection,
        CancellationToken ct)
    {
        // Checked before and after the workflow, and passed into it, so work stops if the solution
        // or project is replaced.
        bool IsCurrent() => ReferenceEquals(CurrentSolution, solution) && solution.Projects.Contains(project);

        var destination = choice.Connection.Project;
        // The version check is skipped when resuming a pending review or upload, because those
        // carry their own version.
        if (destination.SolutionId != Guid.Parse(solution.Id)
            || destination.ProjectId != Guid.Parse(project.Id)
            || !IsCurrent()
            || (!choice.PendingReviewId.HasValue
                && !choice.PendingUploadId.HasValue
                && choice.Version != MobileExportSettings.Resolve(project).MarketingVersion))
            throw new MobilePublishingException("The chosen App Review destination does not match this application/version. Reopen Publish.", false);

        // The copy is shallow, so the listing is deep-cloned separately. Later edits to the
        // project listing then cannot change what is submitted.
        var capturedChoice = choice with { };
        capturedChoice.Listing = choice.Listing.DeepClone();
        MobilePublicationCapture? capture = null;
        // A new source capture is made only for a fresh upload, and only if the saved listing
        // still equals the chosen one.
        if (choice.UploadNewBuild && !choice.PendingUploadId.HasValue)
        {
            var listing = project.Metadata.MobileAppStore;
            if (listing == null || !listing.ContentEquals(capturedChoice.Listing))
                throw new MobilePublishingException("The listing changed before source capture. Save the intended listing and reopen Publish.", false);
            capture = MobilePublicationCapture.Create(solution, project, choice.Connection, selection.OutputDirectory(solution.FilePath, project.Name));
        }
        // Resuming an upload takes the version and listing from the stored operation rather than
        // from the current project.
        if (choice.PendingUploadId is Guid uploadId)
        {
            var operation = new MobilePublicationStore(StudioPaths.AppDataDirectory)
                .Operations(choice.Connection)
                .SingleOrDefault(candidate => candidate.Id == uploadId)
                ?? throw new MobilePublishingException("The captured review upload is unavailable. Reopen Publish before continuing.", false);
            var request = MobilePublicationCapture.ExportRequest(operation, choice.Connection);
            var uploadChoice = capturedChoice with { Version = operation.MarketingVersion };
            uploadChoice.Listing = request.Project.Metadata.MobileAppStore?.DeepClone()
                ?? throw new MobilePublishingException("The captured review upload has no retained listing.", false);
            capturedChoice = uploadChoice;
        }

        // The returned generation later shows whether a newer compilation started during the
        // workflow.
        var generation = InvalidateBackgroundCompilation();
        // Progress callbacks are posted and may arrive after the await. This flag stops them from
        // overwriting the final status.
        var acceptingProgress = true;
        var elapsed = Stopwatch.StartNew();
        var phase = "Checking the captured App Store destination…";
        // Elapsed time is formatted as m:ss. For example, 75 seconds shows as "1:15".
        void ShowPhase() => StatusText = BuildStatusText = $"{phase} ({elapsed.Elapsed:m\\:ss})";
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => ShowPhase();
        timer.Start();
        var progress = new Progress<string>(message =>
        {
            if (!acceptingProgress) return;
            phase = message;
            ShowPhase();
        });
        MobileExportWorkflowResult? exportResult = null;
        try
        {
            ShowPhase();
            // A configured runner replaces the default workflow. Only the default one reports an
            // export result.
            var runner = MobileReviewRunner;
            var result = await (runner == null
                ? RunMobileReviewWorkflowAsync(capturedChoice, capture, authorisation, IsCurrent, progress, exported => exportResult = exported, ct)
                : runner(capturedChoice, capture, authorisation, IsCurrent, progress, ct));
            acceptingProgress = false;
            if (!IsCurrent())
            {
                StatusText = BuildStatusText = "App Store preparation stopped for the captured app because the application changed. Accepted actions and receipts are retained.";
                return;
            }
            if (exportResult != null)
            {
                // Export diagnostics replace analysis diagnostics only if no newer compilation
                // started. Otherwise a source change is signalled instead.
                if (IsCurrentBackgroundCompilationGeneration(generation))
                    ReplaceAnalysisDiagnostics(exportResult.Diagnostics, null);
                else
                    NotifySourceChanged();
                if (!exportResult.Succeeded) ShowDiagnosticsPanel();
            }
            StatusText = BuildStatusText = result.Message;
            EndBuildProgress();
            var showResults = RequestMobileReviewResultsDialog;
            if (showResults != null) await showResults(result);
        }
        finally
        {
            // Runs even on failure or cancellation, so the one-second timer never keeps rewriting
            // the status.
            acceptingProgress = false;
            timer.Stop();
        }
    }
}

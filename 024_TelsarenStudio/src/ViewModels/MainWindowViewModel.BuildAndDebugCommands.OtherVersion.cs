/*
 * Implements the main window's run-control, build and publish packaging, debugger stepping and
 * bottom-panel commands. Stop sends the request to whichever activity is live, in this order:
 * tests, IDE script debugging, then the application run. Build and Publish share one packaging
 * workflow. It checks the read-only state, plugins and the license, then compiles Workers and
 * packages once per runtime identifier, and it maps errors back into the diagnostics list;
 * _buildCts ties that workflow to CancelBuild. The debugger methods forward to the current session
 * only while it is paused, and they drop late results if the session changed or resumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Builds a separate BuildSettings for packaging. TargetRids and WorkerProjectIds are copied
    /// into new lists, so changes to the project's lists during a long build do not reach this
    /// instance.
    /// </summary>
    private static BuildSettings CreateEffectiveBuildSettings(TelsarenProject project)
    {
        // The app name falls back to "TelsarenApp" when the project name is blank, and a non-blank
        // AppName in the build settings overrides both. For example, Name " Demo " with an empty
        // AppName gives "Demo".
        string appName = string.IsNullOrWhiteSpace(project.Name)
            ? "TelsarenApp"
            : project.Name.Trim();
        string explicitAppName = string.IsNullOrWhiteSpace(project.BuildSettings.AppName)
            ? appName
            : project.BuildSettings.AppName.Trim();

        return new BuildSettings
        {
            AppName = explicitAppName,
            MajorVersion = project.BuildSettings.MajorVersion,
            MinorVersion = project.BuildSettings.MinorVersion,
            PatchVersion = project.BuildSettings.PatchVersion,
            CommandLineArgs = project.BuildSettings.CommandLineArgs,
            TargetRids = new List<string>(project.BuildSettings.TargetRids),
            IncludeODBCSupport = project.BuildSettings.IncludeODBCSupport,
            IncludeVideoSupport = project.BuildSettings.IncludeVideoSupport,
            DefaultWindow = project.BuildSettings.DefaultWindow,
            DefaultWebPage = project.BuildSettings.DefaultWebPage,
            WorkerProjectIds = new List<string>(project.BuildSettings.WorkerProjectIds)
        };
    }

    // --- Commands ---

    [RelayCommand]
    private void Stop()
    {
        // Tests and IDE script debugging take priority and return early, so stopping them never
        // also stops the application run.
        if (IsTesting)
        {
            StopTests();
            return;
        }

        if (_activeIdeScriptDebugTab is not null)
        {
            StopIdeScript();
            return;
        }

        // The "Stopping..." texts are set only while a run is still being prepared; in other
        // states these texts are left unchanged here.
        if (IsPreparingRun)
        {
            RunStatusText = "Stopping...";
            StatusText = "Stopping...";
        }
        // Every step tolerates absent state through the null-conditional calls. While profiling,
        // the process is not stopped through _runService; the session, debugger and token are
        // still stopped or cancelled.
        _debugSession?.Stop();
        _debugger.RequestStop();
        if (!_isProfiling) _runService.StopProcess();
        _cts?.Cancel();
    }

    [RelayCommand(CanExecute = nameof(CanOpenWebApp))]
    private void OpenWebApp()
    {
        // Reads the field once so the check and the launch use the same URL.
        string? launchUrl = _activeWebAppLaunchUrl;
        if (string.IsNullOrEmpty(launchUrl))
            return;

        // On success, the launcher's own notice is preferred over the generic message that names
        // the browser.
        if (WebBrowserLauncher.TryLaunch(launchUrl, out string? errorMessage))
        {
            StatusText = WebBrowserLauncher.LastLaunchNotice
                ?? $"Opened the Web app in {WebBrowserLauncher.LastBrowserDisplayName}.";
        }
        else
        {
            // Failures are reported both in the status bar and on the terminal error stream, with
            // a trailing newline.
            string message = errorMessage ?? "Could not open the configured Web browser.";
            StatusText = message;
            WriteTerminalError?.Invoke(message + "\n");
        }
    }

    /// <summary>
    /// Returns without raising notifications when the URL is unchanged, compared ordinally, so two
    /// nulls also count as equal. Otherwise it refreshes both the CanOpenWebApp property and the
    /// command's CanExecute state, so bound UI updates.
    /// </summary>
    internal void SetActiveWebAppLaunchUrl(string? url)
    {
        if (string.Equals(_activeWebAppLaunchUrl, url, StringComparison.Ordinal))
            return;

        _activeWebAppLaunchUrl = url;
        OnPropertyChanged(nameof(CanOpenWebApp));
        OpenWebAppCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns true at once when nothing is running. Otherwise it stops tests or the run, polls
    /// until both busy flags clear or the deadline passes, and reports whether they cleared. The
    /// deadline is only checked between delays.
    /// </summary>
    internal async Task<bool> StopRunForShutdownAsync(TimeSpan timeout)
    {
        if (!IsRunBusy && !IsTesting)
            return true;

        if (IsTesting)
            StopTests();
        else
            Stop();
        DateTime deadline = DateTime.UtcNow + timeout;
        while ((IsRunBusy || IsTesting) && DateTime.UtcNow < deadline)
            await Task.Delay(MaxSavedProjectWorkspaceStates);

        return !IsRunBusy && !IsTesting;
    }

    public void NotifyAppearanceChanged()
    {
        _runService.NotifyAppearanceChanged();
    }

    /// <summary>
    /// False once cancellation has been requested, so the cancel command cannot fire twice for one
    /// build.
    /// </summary>
    bool CanCancelBuild => IsBuildProgressVisible && !IsBuildCancellationRequested;

    [RelayCommand(CanExecute = nameof(CanCancelBuild))]
    private void CancelBuild()
    {
        // The guard is repeated because the method can be reached without a CanExecute check; the
        // pattern also takes a local copy of _buildCts.
        if (!CanCancelBuild || _buildCts is not { } cancellation)
            return;

        // The flag is set before Cancel, so CanCancelBuild is already false when cancellation
        // callbacks run.
        IsBuildCancellationRequested = true;
        cancellation.Cancel();
    }

    /// <summary>
    /// Resets both flags together; it is called on success and again in the finally block, and a
    /// second call has no further effect.
    /// </summary>
    private void EndBuildProgress()
    {
        IsBuildProgressVisible = false;
        IsBuildCancellationRequested = false;
    }

    [RelayCommand(CanExecute = nameof(CanBuild))]
    private Task BuildAsync() => StartBuildOrPublishAsync(isPublish: false);

    [RelayCommand(CanExecute = nameof(CanPublish))]
    private Task PublishAsync() => StartBuildOrPublishAsync(isPublish: true);

    /// <summary>
    /// Uses the workflow defaults: a folder for Windows, automatic Linux format, and no Web publish
    /// override.
    /// </summary>
    private async Task StartBuildOrPublishAsync(bool isPublish)
    {
        await ExecutePackagingWorkflowAsync(isPublish);
    }

    /// <summary>
    /// Runs the whole Build or Publish sequence. Guards run first, then the canvas client compiles
    /// once, then Workers, resources and the package are produced for each target in turn. Any
    /// failure stops the loop and reports the first failing stage.
    /// </summary>
    private async Task ExecutePackagingWorkflowAsync(
        bool isPublish,
        WindowsPublishFormat windowsPublishFormat = WindowsPublishFormat.Folder,
        LinuxPublishFormat linuxPublishFormat = LinuxPublishFormat.Auto,
        WebPublishSettings? webPublishing = null)
    {
        string operationLabel = isPublish ? "Publish" : "Build";
        string operationVerb = isPublish ? "Publishing" : "Building";

        // Gives messages such as "Nothing to build" when no solution or application project is
        // loaded.
        if (CurrentSolution is null || ApplicationProject is null)
        {
            StatusText = $"Nothing to {operationLabel.ToLowerInvariant()}";
            return;
        }

        // Captured locals let later checks detect that the user switched solution or project
        // during an await.
        TelsarenSolution solution = CurrentSolution;
        TelsarenProject project = ApplicationProject;
        RuntimeBackendSelection packageBackend = _runService.ResolveBackend(project);
        // The guards run in this order: read-only state, missing plugins, license. Each of them
        // sets its own status before returning.
        if (BlockReadOnlyMutation($"{operationLabel.ToLowerInvariant()} the solution"))
            return;
        if (await BlockWhenProjectPluginsMissingAsync(solution, project, operationLabel))
            return;

        var authorisation = await AuthoriseLicensedFeatureAsync(operationLabel);
        if (authorisation is null)
            return;
        // The license step may show a dialog, so the solution or project can change meanwhile; the
        // operation is then cancelled instead of packaging the wrong project.
        if (!ReferenceEquals(solution, CurrentSolution) || !ReferenceEquals(project, ApplicationProject))
        {
            StatusText = $"{operationLabel} cancelled";
            return;
        }

        // _buildCts points at this source so CancelBuild can reach it; the finally block clears
        // the field before the using declaration disposes the source.
        using var cancellation = new CancellationTokenSource();
        _buildCts = cancellation;
        var ct = cancellation.Token;
        BuildStatusText = "Preparing...";
        BuildTitleText = $"{operationVerb} {project.Name}...";
        StatusText = BuildTitleText;

        try
        {
            IsBuildProgressVisible = true;
            // Yields to the dispatcher so the progress UI can render before the heavy work starts.
            await Dispatcher.Yield(DispatcherPriority.Background);
            ct.ThrowIfCancellationRequested();
            // This generation value is compared later to tell whether edits made during packaging
            // have made the results stale.
            long packagingGeneration = InvalidateBackgroundCompilation();

            // A Web publish with explicit settings packages only that settings' RID; every other
            // case uses the project's configured RIDs. With an empty list the loop never runs and
            // no success is reported.
            List<string> rids = isPublish && project.Type == ProjectType.Web && webPublishing is not null
                ? [webPublishing.TargetRid]
                : [.. PublishTargetSelection.FromProject(project).ConfiguredRids];
            // The raw sources and nested segments are kept so every later error list can be mapped
            // back to editor lines.
            CompilationSources compilation = solution.GetCompilationSourcesWithMap(project);
            List<(string name, string source)> sources = compilation.Sources;
            Dictionary<string, string> rawSources = compilation.RawSourceByFile;
            Dictionary<string, List<NestedSourceSegment>> nestedSegments = compilation.NestedSegments;
            // The build-distribution warning is cleared here and added back only after a
            // successful Build.
            RemoveBuildDistributionWarningDiagnostic();
            ShowDiagnosticsPanel();

            // Compute output path once for the whole operation
            string baseOutputDir = PublishOutputPathResolver.GetBaseOutputDirectory(solution.FilePath, project.Name, isPublish);

            BuildSettings effectiveBuildSettings = CreateEffectiveBuildSettings(project);
            ApplicationIconSet appIcons = project.AppIcons;

            // Only Web projects get an installation build, and TryBuild may still return null.
            WebInstallationBuild? webInstallation = project.Type == ProjectType.Web
                ? WebInstallationDeploymentBuilder.TryBuild(project)
                : null;
            // The base resources are shared by all targets and copied into a fresh list for each
            // RID.
            var baseDeployResources = ProjectAssetDeployment.CollectResources(solution, project, webInstallation);
            var adjustedWorkerWarnings = new List<CompilationError>();
            // Reports are posted to the UI thread and applied only while this operation still owns
            // _buildCts and progress is visible, so late reports cannot overwrite the status of a
            // finished or newer build.
            var progress = new Progress<string>(status =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (ReferenceEquals(_buildCts, cancellation) && IsBuildProgressVisible)
                        BuildStatusText = status;
                });
            });

            // The canvas client is compiled once for all RIDs, on the thread pool and with
            // cancellation.
            WebCanvasClientCompiler.Result? canvasClient = project.Type == ProjectType.Web
                ? await Task.Run(() => WebCanvasClientCompiler.Compile(solution, project, false, ct), ct)
                : null;
            // A canvas client failure stops the operation before any target is packaged. The count
            // picks the singular or plural form, for example 1 gives "1 error" and 3 gives "3
            // errors".
            if (canvasClient is not null && !canvasClient.Success)
            {
                var canvasClientErrors = AdjustErrorDisplayLines(
                    canvasClient.Errors.ToList(),
                    rawSources,
                    nestedSegments);
                ReplaceAnalysisDiagnostics(canvasClientErrors, rawSources);

                BuildStatusText = "ListBox client compilation failed";
                StatusText = $"{operationLabel} failed while compiling ListBox client event code ({canvasClient.Errors.Count} error{(canvasClient.Errors.Count == 1 ? "" : "s")})";
                ShowDiagnosticsPanel();
                return;
            }

            // Compile once per RID (runtime binary differs per architecture)
            PublishResult? lastResult = null;
            var completedResults = new List<PublishResult>();

            for (int i = 0; i < rids.Count; i++)
            {
                string rid = rids[i];
                string label = BuildTargetInfo.GetOutputFolderName(rid);

                BuildStatusText = $"Compiling Worker projects for {label}...";
                // Workers are rebuilt for each RID and passed the same token, so a cancel stops
                // this stage too.
                var workerBuild = await Task.Run(() => WorkerDeploymentBuilder.Build(solution, project, false, ct, rid: rid), ct);
                if (!workerBuild.Success)
                {
                    // On failure, both errors and warnings are shown, but the status count covers
                    // only errors.
                    var workerErrors = AdjustErrorDisplayLines(
                        workerBuild.Errors.Concat(workerBuild.Warnings).ToList(),
                        rawSources,
                        nestedSegments);
                    ReplaceAnalysisDiagnostics(workerErrors, rawSources);

                    BuildStatusText = "Worker compilation failed";
                    StatusText = $"{operationLabel} failed while compiling Workers ({workerBuild.Errors.Count} error{(workerBuild.Errors.Count == 1 ? "" : "s")})";
                    ShowDiagnosticsPanel();
                    return;
                }
                // Worker warnings from every RID are collected and shown only if the whole
                // operation succeeds.
                adjustedWorkerWarnings.AddRange(AdjustErrorDisplayLines(
                    workerBuild.Warnings.ToList(),
                    rawSources,
                    nestedSegments));

                // A new list for each RID keeps one target's Worker and plugin resources out of
                // the next target's package.
                var resources = new List<DeployResource>(baseDeployResources);
                resources.AddRange(workerBuild.Resources);
                resources.AddRange(PluginDeploymentBuilder.BuildResources(solution, project, rid));
                // The Web deployment input gets the relative paths of every resource collected for
                // this RID, including Worker and plugin ones.
                var webDeploymentInput = project.Type == ProjectType.Web
                    ? WebDeploymentInputFactory.Create(
                        compilation.WebLayoutManifest,
                        project,
                        resources.Select(static resource => resource.RelativePath).ToArray(),
                        canvasClient,
                        ProjectAssetDeployment.CollectWebImageAssets(solution, project),
                        ProjectAssetDeployment.CollectWebAudioAssets(resources),
                        installation: webInstallation?.Deployment)
                    : null;

                // A missing host runtime ends the loop; clearing lastResult keeps the success path
                // from running even if earlier targets finished.
                string? hostProjectPath = ResolvePublishHostProjectPath(project.Type, rid);
                if (hostProjectPath is null)
                {
                    // The host name only feeds the error message and follows the project type,
                    // with CLI as the fallback.
                    string hostName = project.Type switch
                    {
                        ProjectType.Desktop => "Telsaren.Host.Desktop",
                        ProjectType.Web => "Telsaren.Host.Web",
                        _ => "Telsaren.Host.CLI"
                    };
                    BuildStatusText = $"Missing bundled runtime for {label}";
                    StatusText = $"{operationLabel} Error: Cannot locate {hostName} runtime for {label}";
                    lastResult = null;
                    break;
                }

                // With several targets the title shows progress; for example, the second of three
                // RIDs gives "[2/3]".
                BuildTitleText = rids.Count > 1
                    ? $"{operationVerb} {project.Name} for {label} [{i + 1}/{rids.Count}]..."
                    : $"{operationVerb} {project.Name} for {label}...";

                // Each RID gets its own subfolder under the shared base directory, named by its
                // output label.
                string currentOutputDir = Path.Combine(baseOutputDir, label);

                WriteTerminalOutput?.Invoke(packageBackend.LogMessage + "\n");

                var publishRequest = new PublishRequest(
                    sources,
                    effectiveBuildSettings,
                    project.Metadata,
                    currentOutputDir,
                    hostProjectPath,
                    rid,
                    appIcons.DefaultPng,
                    resources,
                    isPublish,
                    solution.FilePath,
                    project.MacDmgBackgroundData,
                    windowsPublishFormat,
                    linuxPublishFormat,
                    EventHandlerSources: compilation.EventHandlerSources,
                    BuiltInApiCatalog: compilation.BuiltInApiCatalog,
                    WebLayoutDiagnostics: compilation.WebLayoutDiagnostics,
                    TargetKind: project.Type.ToCompilationTargetKind(),
                    WebDeploymentInput: webDeploymentInput,
                    CanvasClient: canvasClient?.Image,
                    WebPublishOverride: webPublishing,
                    AppIconSet: appIcons);
                // For the compiled backend the request is preprocessed on the thread pool, and the
                // returned request replaces the original.
                if (packageBackend.Backend == OperationBackend.Compiled)
                {
                    publishRequest = await Task.Run(
                        () => CompiledPublishCompiler.Prepare(publishRequest, ct),
                        ct);
                }

                // If no runner is configured, the exception is caught by the general handler and
                // reported as "... failed: No publish runner is configured."
                Func<PublishRequest, Telsaren.Studio.Services.Licensing.LicensedFeatureAuthorisation, CancellationToken, IProgress<string>, Task<PublishResult>>
                    runPublish = PublishRequestRunner
                    ?? throw new InvalidOperationException("No publish runner is configured.");
                // The check after the await makes a cancel during a successful run still end as
                // "cancelled".
                var publishResult = await Task.Run(() => runPublish(publishRequest, authorisation, ct, progress), ct);
                ct.ThrowIfCancellationRequested();

                if (!publishResult.Success)
                {
                    var adjustedErrors = AdjustErrorDisplayLines(
                        publishResult.Errors,
                        rawSources,
                        nestedSegments);
                    // Edits made during packaging make these errors stale, so they are not shown;
                    // NotifySourceChanged starts analysis of the current sources instead.
                    if (!IsCurrentBackgroundCompilationGeneration(packagingGeneration))
                    {
                        StatusText = $"{operationLabel} superseded by newer edits";
                        NotifySourceChanged();
                        lastResult = null;
                        break;
                    }
                    ReplaceAnalysisDiagnostics(adjustedErrors, rawSources);
                    // With two targets and a known stage, this yields a status of the form
                    // "Publish failed for label during stage (2 errors)".
                    string rideSuffix = rids.Count > 1 ? $" for {label}" : "";
                    string stageSuffix = publishResult.FailedStage is { } stage
                        ? $" during {stage.ToFailureDescription()}"
                        : "";
                    BuildStatusText = publishResult.FailedStage is { } failedStage
                        ? $"Failed during {failedStage.ToFailureDescription()}"
                        : $"{operationLabel} failed";
                    StatusText = $"{operationLabel} failed{rideSuffix}{stageSuffix} ({publishResult.Errors.Count} error{(publishResult.Errors.Count == 1 ? "" : "s")})";
                    ShowDiagnosticsPanel();
                    lastResult = null;
                    break;
                }

                // lastResult is non-null after the loop only if the final iteration succeeded,
                // because every failing path clears it before break.
                lastResult = publishResult;
                completedResults.Add(publishResult);
            }

            if (lastResult != null)
            {
                // Success is also discarded if edits arrived during packaging, so the build output
                // does not claim to match the current sources.
                if (!IsCurrentBackgroundCompilationGeneration(packagingGeneration))
                {
                    StatusText = $"{operationLabel} superseded by newer edits";
                    NotifySourceChanged();
                    return;
                }
                string multiSuffix = rids.Count > 1 ? $" for {rids.Count} targets" : "";
                StatusText = $"{operationLabel} successful{multiSuffix} — {baseOutputDir}";
                // On success the diagnostics list is replaced with only the collected Worker
                // warnings.
                ReplaceAnalysisDiagnostics(adjustedWorkerWarnings, rawSources);
                if (!isPublish)
                    ShowBuildDistributionWarningDiagnostic();
                // Progress is hidden before the results dialog is awaited, so it does not stay
                // visible behind the dialog.
                EndBuildProgress();
                if (isPublish && RequestPublishResultsDialog is not null)
                    await RequestPublishResultsDialog(project, completedResults);
                if (_preferences.RevealBuildInExplorer)
                    RevealBuildOutput(baseOutputDir);
            }
        }
        catch (OperationCanceledException)
        {
            // This covers both CancelBuild and cancellation thrown inside the awaited tasks.
            StatusText = $"{operationLabel} cancelled";
        }
        catch (Exception ex)
        {
            StatusText = $"{operationLabel} failed: {ex.Message}";
        }
        finally
        {
            // Clearing the field first makes any pending progress callbacks from this operation
            // ignore themselves.
            _buildCts = null;
            EndBuildProgress();
        }
    }

    /// <summary>
    /// Validates the license and returns an authorisation, or null with a status message when
    /// licensed features are not allowed.
    /// </summary>
    private async Task<Telsaren.Studio.Services.Licensing.LicensedFeatureAuthorisation?>
        AuthoriseLicensedFeatureAsync(string operationLabel, CancellationToken ct = default)
    {
        LicenseState licenseState = (await _licenseService.ValidateAsync(cancellationToken: ct)).State;
        // The dialog is shown only when features are blocked and a dialog handler exists. The
        // state is validated again afterwards because the dialog may have changed it.
        if (!licenseState.CanUseLicensedFeatures && RequestLicenseRequiredDialog is not null)
        {
            await RequestLicenseRequiredDialog(licenseState).WaitAsync(ct);
            licenseState = (await _licenseService.ValidateAsync(cancellationToken: ct)).State;
        }

        // FromState returning null is the only signal that the operation must not proceed.
        var authorisation = Telsaren.Studio.Services.Licensing.LicensedFeatureAuthorisation.FromState(licenseState);
        if (authorisation is not null)
            return authorisation;

        StatusText = $"{operationLabel} requires an Telsaren Studio license";
        // FailureReason is appended only when present, giving "... requires an Telsaren Studio
        // license: reason".
        if (!string.IsNullOrWhiteSpace(licenseState.FailureReason))
            StatusText += $": {licenseState.FailureReason}";
        return null;
    }

    internal static void RevealInExplorer(string filePath) =>
        FileSystemRevealService.RevealItem(filePath);

    // --- Debug stepping commands ---

    [RelayCommand]
    private void ContinueExecution()
    {
        // Continue has no effect unless execution is paused.
        if (!IsPaused) return;
        _debugSession?.Continue();
    }

    [RelayCommand]
    private void ResumePauseDebugging()
    {
        // Toggles between resume and pause, but only while a run is active.
        if (!IsRunning) return;
        if (IsPaused)
            ContinueExecution();
        else
            Pause();
    }

    [RelayCommand]
    private void Pause()
    {
        if (!IsRunning || IsPaused) return;
        _debugSession?.Pause();
    }

    [RelayCommand]
    private void StepOver()
    {
        // Each step command needs both a paused session and CanStep.
        if (!IsPaused || !CanStep) return;
        _debugSession?.StepOver();
    }

    [RelayCommand]
    private void StepInto()
    {
        if (!IsPaused || !CanStep) return;
        _debugSession?.StepInto();
    }

    [RelayCommand]
    private void StepOut()
    {
        if (!IsPaused || !CanStep) return;
        _debugSession?.StepOut();
    }

    /// <summary>
    /// Evaluates a computed property in the selected stack frame and writes the result or the error
    /// into the entry, only if still paused.
    /// </summary>
    public async Task EvaluateComputedPropertyAsync(LocalVariableEntry entry)
    {
        if (!IsPaused || _debugSession is null || string.IsNullOrWhiteSpace(entry.EvaluationExpression))
            return;

        // Defaults to frame 0 unless the selected call-stack index is in range, in which case that
        // entry's FrameIndex is used.
        int frameIndex = 0;
        if (SelectedCallStackIndex >= 0 && SelectedCallStackIndex < CallStack.Count)
            frameIndex = CallStack[SelectedCallStackIndex].FrameIndex;

        entry.BeginComputedPropertyEvaluation();
        try
        {
            LocalVariableEntry evaluated = await _debugSession
                .EvaluateExpressionAsync(entry.Name, entry.EvaluationExpression!, frameIndex);
            // Execution may have resumed during the await; the result is then dropped, since it
            // belongs to a stale pause.
            if (!IsPaused)
                return;
            entry.ApplyComputedPropertyEvaluation(evaluated);
            StatusText = $"Evaluated {entry.EvaluationExpression}";
        }
        catch (Exception ex)
        {
            if (!IsPaused)
                return;
            entry.ApplyComputedPropertyEvaluationError(ex.Message);
            StatusText = $"Could not evaluate {entry.EvaluationExpression}: {ex.Message}";
        }
    }

    /// <summary>
    /// Loads one range of an entry's child variables and applies it only if the same session is
    /// still current and paused.
    /// </summary>
    public async Task LoadVariableRangeAsync(LocalVariableEntry entry)
    {
        // The session is captured so that a replacement during the await can be detected by
        // reference.
        IDebugSession? session = _debugSession;
        // Nothing is requested when BeginRangeLoad declines the load.
        if (!IsPaused || session is null || !entry.BeginRangeLoad())
            return;
        try
        {
            (int start, int length) = entry.GetLoadRequest();
            IReadOnlyList<LocalVariableEntry> children = await session.GetVariableRangeAsync(
                entry.VariablesReference, start, length, entry.ExpressionPath);
            // Both a replaced session and a resumed session make the fetched children stale.
            if (!ReferenceEquals(session, _debugSession) || !IsPaused)
                return;
            entry.ApplyRangeChildren(children);
        }
        catch (Exception ex)
        {
            if (!ReferenceEquals(session, _debugSession) || !IsPaused)
                return;
            entry.ApplyRangeError(ex.Message);
            StatusText = $"Could not load {entry.Name}: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RunToCursorAsync()
    {
        // IDE script debugging has its own document identity and does not map
        // through the application file navigation cache used below.
        if (ActiveTab is IdeScriptTabViewModel ideScriptTab)
        {
            // While paused in this same script tab, the cursor target is set directly. When
            // nothing is running, the line is stored as pending and script debugging starts. While
            // a run is active but not paused, nothing happens.
            string sourceName = ideScriptTab.SourceName;
            if (IsPaused && ReferenceEquals(ideScriptTab, _activeIdeScriptDebugTab))
                _debugSession?.SetRunToCursor(sourceName, CursorLine);
            else if (!IsRunning)
            {
                _pendingIdeScriptRunToCursorLine = CursorLine;
                await DebugIdeScriptAsync(ideScriptTab);
            }
            return;
        }

        // Application debugging maps an editor file to the runtime's project
        // source key before arming the breakpoint.
        string fileName = (ActiveTab as ItemTabViewModel)?.FileName ?? "";
        // When paused, the editor file name is mapped to the runtime's source key. When idle, the
        // raw file name and line are stored as pending before RunAsync starts; a running, unpaused
        // session is left alone.
        if (IsPaused)
            _debugSession?.SetRunToCursor(ResolveRuntimeSourceFileKey(fileName), CursorLine);
        else if (!IsRunning)
        {
            _pendingRunToCursorLine = CursorLine;
            _pendingRunToCursorFile = fileName;
            await RunAsync();
        }
    }

    [RelayCommand]
    private void SelectBottomPanel(string? indexStr)
    {
        // A null or non-numeric command parameter is ignored.
        if (indexStr is null || !int.TryParse(indexStr, out int index)) return;
        ShowBottomPanel(index);
    }

    private void ShowBottomPanel(int index)
    {
        // Choosing the panel that is already selected toggles the collapse state instead of
        // selecting it again.
        if (index == SelectedBottomPanelIndex)
        {
            IsBottomPanelCollapsed = !IsBottomPanelCollapsed;
            return;
        }

        SelectedBottomPanelIndex = index;
        if (IsBottomPanelCollapsed)
            IsBottomPanelCollapsed = false;
    }

    internal static int GetInitialBottomPanelIndex(int savedIndex)
    {
        // Restores saved indices 0 to 6 and 8; anything else, including 7, which ShowProfilerPanel
        // uses, becomes 0. For example, 7 gives 0 and 8 gives 8.
        return savedIndex is >= 0 and <= 6 or 8 ? savedIndex : 0;
    }

    /// <summary>
    /// The default index 2 is the one ShowDebuggerPanel selects.
    /// </summary>
    internal void BeginDebugRunBottomPanelSession(int initialPanelIndex = 2)
    {
        ResetInitialDebugPausePresentation();
        // The collapse state from before the run is stored so EndDebugRunBottomPanelSession can
        // restore it.
        _restoreCollapsedBottomPanelAfterRun = IsBottomPanelCollapsed;
        SelectedBottomPanelIndex = initialPanelIndex;
        if (IsBottomPanelCollapsed)
            IsBottomPanelCollapsed = false;
    }

    internal void EndDebugRunBottomPanelSession(bool keepPanelVisible = false, bool collapseAfterRun = false)
    {
        // keepPanelVisible overrides both collapseAfterRun and the stored state; the stored flag
        // is reset either way.
        if (!keepPanelVisible && (collapseAfterRun || _restoreCollapsedBottomPanelAfterRun))
            IsBottomPanelCollapsed = true;

        _restoreCollapsedBottomPanelAfterRun = false;
        ResetInitialDebugPausePresentation();
    }

    /// <summary>
    /// Only the first pause of a session switches to the debugger panel, so later pauses keep
    /// whatever panel the user picked.
    /// </summary>
    internal void PresentDebuggerPanelForInitialPause()
    {
        if (_hasPresentedInitialDebugPause)
            return;

        _hasPresentedInitialDebugPause = true;
        SelectedBottomPanelIndex = 2;
    }

    private void ResetInitialDebugPausePresentation()
    {
        _hasPresentedInitialDebugPause = false;
    }

    [RelayCommand]
    private void ShowOutputPanel() => ShowBottomPanel(0);

    [RelayCommand]
    private void ShowErrorsPanel() => ShowBottomPanel(1);

    [RelayCommand]
    private void ShowDebuggerPanel() => ShowBottomPanel(2);

    [RelayCommand]
    private void ShowBreakpointsPanel() => ShowBottomPanel(3);

    [RelayCommand]
    private void ShowSearchPanel() => ShowBottomPanel(4);

    [RelayCommand]
    private void ShowSymbolInfoPanel() => ShowBottomPanel(5);

    [RelayCommand]
    private void ShowPragmasPanel() => ShowBottomPanel(6);

    [RelayCommand]
    private void ShowProfilerPanel() => ShowBottomPanel(7);

    [RelayCommand]
    private void FocusTestExplorer()
    {
        // Unlike ShowBottomPanel, this always expands the panel and never toggles it collapsed.
        TestExplorer.OpenExplicitly();
        SelectedBottomPanelIndex = 8;
        IsBottomPanelCollapsed = false;
    }

    [RelayCommand]
    private void ClearProfileSessions()
    {
        // The selection is cleared too, so it does not point at a removed session.
        ProfileSessions.Clear();
        SelectedProfileSession = null;
    }

    internal void NavigateToProfileMethod(Profiler.ProfileMethodResult? method)
    {
        // Only results of Method kind with a file can be opened. A line of zero or less is passed
        // as null.
        if (method is null || method.Kind != Profiler.ProfileMethodKind.Method || string.IsNullOrWhiteSpace(method.File))
            return;

        NavigateToFile(method.File, method.Line <= 0 ? null : method.Line);
    }
}

/*
 * Drives the main window's build and publish workflow, the Stop and debugger stepping commands,
 * and the bottom panel tabs. Build and publish share one path: project and licence guards come
 * first, then one compilation whose sources are packaged once per target runtime. Progress is
 * posted back to the UI thread, and cancellation flows through a token that CancelBuild reaches
 * via _buildCts. Debug commands forward to the current debug session only when the running and
 * paused flags allow it, and asynchronous variable requests drop their results if the pause ended
 * while they were waiting. Bottom panel commands select a tab by index, and selecting the tab
 * already shown toggles the panel's collapse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AvaloniaEdit.Highlighting;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Views;
using Telsaren.DebugProtocol;
using AvaloniaEdit.Document;
using Telsaren.AppThemes;
using Telsaren.Profiler;
using Telsaren.TestProtocol;
using Telsaren.Studio.Automation;
using MsAutomationProperties = Avalonia.Automation.AutomationProperties;

namespace Telsaren.Studio.ViewModels;
/// <summary>
/// Main window view model. Handles file tree, tabs, toolbar state, and status.
/// </summary>
public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Builds the settings handed to the packager. The app name falls back from the trimmed AppName
    /// to the trimmed project name and then to "TelsarenApp". For example, Name "  Demo " with a
    /// blank AppName gives "Demo". Both lists are copied into new lists, so later edits to the
    /// project's lists do not reach a build already under way.
    /// </summary>
    private static BuildSettings CreateEffectiveBuildSettings(TelsarenProject project)
    {
        var projectName = string.IsNullOrWhiteSpace(project.Name)
            ? "TelsarenApp"
            : project.Name.Trim();

        var appName = string.IsNullOrWhiteSpace(project.BuildSettings.AppName)
            ? projectName
            : project.BuildSettings.AppName.Trim();

        return new BuildSettings
        {
            AppName = appName,
            MajorVersion = project.BuildSettings.MajorVersion,
            MinorVersion = project.BuildSettings.MinorVersion,
            PatchVersion = project.BuildSettings.PatchVersion,
            CommandLineArgs = project.BuildSettings.CommandLineArgs,
            TargetRids = new List<string>(project.BuildSettings.TargetRids),
            IncludeODBCSupport = project.BuildSettings.IncludeODBCSupport,
            IncludeVideoSupport = project.BuildSettings.IncludeVideoSupport,
            DefaultWindow = project.BuildSettings.DefaultWindow,
            DefaultWebPage = project.BuildSettings.DefaultWebPage,
            WorkerProjectIds = new List<string>(project.BuildSettings.WorkerProjectIds),
        };
    }

    /// <summary>
    /// Stops whatever is active, in priority order. A test run or an IDE script debug run is
    /// stopped on its own and returns early. Otherwise the debug session, the debugger and the run
    /// cancellation token are all signalled.
    /// </summary>
    [RelayCommand]
    private void Stop()
    {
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

        // While a run is still being prepared there is no process yet, so only the status text
        // shows that a stop is pending.
        if (IsPreparingRun)
        {
            RunStatusText = "Stopping...";
            StatusText = "Stopping...";
        }

        _debugSession?.Stop();
        _debugger.RequestStop();
        // The run process is stopped directly only when not profiling; while profiling, only the
        // debugger stop request and the token cancellation are issued.
        if (!_isProfiling)
        {
            _runService.StopProcess();
        }

        _cts?.Cancel();
    }

    [RelayCommand(CanExecute = nameof(CanOpenWebApp))]
    private void OpenWebApp()
    {
        var url = _activeWebAppLaunchUrl;
        if (string.IsNullOrEmpty(url))
        {
            return;
        }

        // On success the launcher's own notice is preferred over the generic message. On failure
        // the message goes to both the status bar and the terminal, with a trailing newline so
        // terminal output stays line-separated.
        if (WebBrowserLauncher.TryLaunch(url, out var failure))
        {
            StatusText = WebBrowserLauncher.LastLaunchNotice
                ?? $"Opened the Web app in {WebBrowserLauncher.LastBrowserDisplayName}.";
        }
        else
        {
            var message = failure ?? "Could not open the configured Web browser.";
            StatusText = message;
            WriteTerminalError?.Invoke(message + "\n");
        }
    }

    /// <summary>
    /// Records the URL used by OpenWebApp. The ordinal equality check skips redundant
    /// notifications. When the URL does change, both the CanOpenWebApp property and the command's
    /// CanExecute are refreshed so toolbar bindings update.
    /// </summary>
    internal void SetActiveWebAppLaunchUrl(string? url)
    {
        if (string.Equals(_activeWebAppLaunchUrl, url, StringComparison.Ordinal))
        {
            return;
        }

        _activeWebAppLaunchUrl = url;
        OnPropertyChanged(nameof(CanOpenWebApp));
        OpenWebAppCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Stops any run or test session and waits until both are idle or the timeout passes, returning
    /// true only when both are idle. An idle state returns true at once. A zero timeout skips the
    /// wait and reports the state right after the stop request.
    /// </summary>
    internal async Task<bool> StopRunForShutdownAsync(TimeSpan timeout)
    {
        if (!IsRunBusy && !IsTesting)
        {
            return true;
        }

        if (IsTesting)
        {
            StopTests();
        }
        else
        {
            Stop();
        }

        var deadline = DateTime.UtcNow + timeout;
        while ((IsRunBusy || IsTesting) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(MaxSavedProjectWorkspaceStates);
        }

        return !IsRunBusy && !IsTesting;
    }

    public void NotifyAppearanceChanged()
    {
        _runService.NotifyAppearanceChanged();
    }

    /// <summary>
    /// Turns false as soon as a cancellation is requested, so the Cancel command disables itself
    /// after the first click.
    /// </summary>
    private bool CanCancelBuild => IsBuildProgressVisible && !IsBuildCancellationRequested;

    [RelayCommand(CanExecute = nameof(CanCancelBuild))]
    private void CancelBuild()
    {
        // Repeats the CanExecute condition because the method can be reached without the command's
        // check. A null _buildCts means no packaging run is current.
        if (!CanCancelBuild || _buildCts is not { } cts)
        {
            return;
        }

        IsBuildCancellationRequested = true;
        cts.Cancel();
    }

    /// <summary>
    /// Used both on success and in the finally block; both flags must be reset together, or the
    /// Cancel command could stay disabled for the next build.
    /// </summary>
    private void EndBuildProgress()
    {
        IsBuildProgressVisible = false;
        IsBuildCancellationRequested = false;
    }

    [RelayCommand(CanExecute = nameof(CanBuild))]
    private Task BuildAsync() => StartBuildOrPublishAsync(false);

    [RelayCommand(CanExecute = nameof(CanPublish))]
    private Task PublishAsync() => StartBuildOrPublishAsync(true);

    private Task StartBuildOrPublishAsync(bool isPublish)
        => ExecutePackagingWorkflowAsync(isPublish);

    /// <summary>
    /// Runs a build or publish for the application project. Guards and licence authorisation run
    /// first. The project is compiled once, and then each target runtime gets its Worker projects
    /// compiled, its resources gathered and a publish request run. The first failure stops the loop
    /// and leaves result null. Only when every target succeeds does the success path run.
    /// </summary>
    private async Task ExecutePackagingWorkflowAsync(
        bool isPublish,
        WindowsPublishFormat windowsPublishFormat = WindowsPublishFormat.Msix,
        LinuxPublishFormat linuxPublishFormat = LinuxPublishFormat.AppImage,
        WebPublishSettings? webPublishing = null)
    {
        var operationLabel = isPublish ? "Publish" : "Build";
        var operationVerb = isPublish ? "Publishing" : "Building";
        if (CurrentSolution == null || ApplicationProject == null)
        {
            StatusText = $"Nothing to {operationLabel.ToLowerInvariant()}";
            return;
        }

        var solution = CurrentSolution;
        var project = ApplicationProject;
        var packageBackend = _runService.ResolveBackend(project);

        // Each guard returns true when the operation must not proceed. The licence check returns
        // null in that case.
        if (BlockReadOnlyMutation($"{operationLabel.ToLowerInvariant()} the solution"))
        {
            return;
        }

        if (await BlockWhenProjectPluginsMissingAsync(
                solution,
                new TelsarenProject?[] { project },
                operationLabel))
        {
            return;
        }

        var authorisation = await AuthoriseLicensedFeatureAsync(operationLabel);
        if (authorisation is null)
        {
            return;
        }

        // The guards and the licence dialog awaited above, so the user may have switched solution
        // or project meanwhile. Packaging the old references would publish something no longer
        // shown.
        if (!ReferenceEquals(solution, CurrentSolution)
            || !ReferenceEquals(project, ApplicationProject))
        {
            StatusText = $"{operationLabel} cancelled";
            return;
        }

        // The source is disposed when the method returns. _buildCts is cleared in finally so
        // CancelBuild and the progress callback stop referring to it.
        using var cancellation = new CancellationTokenSource();
        _buildCts = cancellation;
        var ct = cancellation.Token;
        BuildStatusText = "Preparing...";
        BuildTitleText = $"{operationVerb} {project.Name}...";
        StatusText = BuildTitleText;

        try
        {
            IsBuildProgressVisible = true;
            // Yields once so the progress UI can render before the heavy work begins, then honours
            // a cancel clicked in that gap.
            await Dispatcher.Yield(DispatcherPriority.Background);
            ct.ThrowIfCancellationRequested();
            // The generation captured here is compared after packaging to tell whether newer edits
            // have made the results stale.
            var packagingGeneration = InvalidateBackgroundCompilation();
            // A Web publish with explicit Web publishing settings targets only that setting's
            // runtime. Every other case uses the runtimes configured on the project, e.g. two
            // configured runtimes give two loop passes.
            var rids = isPublish && project.Type == ProjectType.Web && webPublishing is not null
                ? new List<string> { webPublishing.TargetRid }
                : PublishTargetSelection.FromProject(project).ConfiguredRids.ToList();

            // Compile once; each target gets its own output folder and bundled runtime.
            var compilation = solution.GetCompilationSourcesWithMap(project);
            var sources = compilation.Sources;
            var rawSources = compilation.RawSourceByFile;
            var nestedSegments = compilation.NestedSegments;
            RemoveBuildDistributionWarningDiagnostic(keepBackgroundAnalysisDiagnostics: true);
            ShowErrorsPanel();
            var baseOutputDir = PublishOutputPathResolver.GetBaseOutputDirectory(solution.FilePath, project.Name, isPublish);
            var effectiveBuildSettings = CreateEffectiveBuildSettings(project);
            var appIcons = project.AppIcons;
            var webInstallation = project.Type == ProjectType.Web
                ? WebInstallationDeploymentBuilder.TryBuild(project)
                : null;
            var baseDeployResources = ProjectAssetDeployment.CollectResources(
                solution,
                project,
                webInstallation);
            var adjustedWorkerWarnings = new List<CompilationError>();
            // Progress reports are marshalled to the UI thread. They are applied only while this
            // run's token source is still current and the progress UI is visible, so late reports
            // from a finished or replaced run are ignored.
            var progress = new Progress<string>(status =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (ReferenceEquals(_buildCts, cancellation) && IsBuildProgressVisible)
                    {
                        BuildStatusText = status;
                    }
                });
            });
            // The client image is compiled once for Web projects, off the UI thread, and reused by
            // every target below.
            var canvasClient = project.Type == ProjectType.Web
                ? await Task.Run(
                    () => WebCanvasClientCompiler.Compile(solution, project, false, ct),
                    ct)
                : null;
            if (canvasClient is not null && !canvasClient.Success)
            {
                var adjusted = AdjustErrorDisplayLines(
                    canvasClient.Errors.ToList(),
                    rawSources,
                    nestedSegments);
                ReplaceAnalysisDiagnostics(adjusted, rawSources);
                BuildStatusText = "ListBox client compilation failed";
                StatusText = $"{operationLabel} failed while compiling ListBox client event code ({canvasClient.Errors.Count} " +
                             $"error{(canvasClient.Errors.Count == 1 ? "" : "s")})";
                ShowErrorsPanel();
                return;
            }
            // Holds the last target's result. Every failure path sets it back to null before
            // breaking, so a non-null value after the loop means all targets succeeded.
            PublishResult? result = null;
            var completedResults = new List<PublishResult>();
            for (var publishTargetIndex = 0; publishTargetIndex < rids.Count; publishTargetIndex++)
            {
                var rid = rids[publishTargetIndex];
                var label = BuildTargetInfo.GetOutputFolderName(rid);
                BuildStatusText = $"Compiling Worker projects for {label}...";
                // Worker projects are compiled per runtime because their output is bundled into
                // that target's folder.
                var workerResult = await Task.Run(
                    () => WorkerDeploymentBuilder.Build(
                        solution,
                        project,
                        false,
                        ct,
                        targetRid: rid),
                    ct);
                if (!workerResult.Success)
                {
                    // On failure, errors and warnings are mapped back to the lines the user sees
                    // and replace the current analysis diagnostics.
                    var adjusted = AdjustErrorDisplayLines(
                        workerResult.Errors.Concat(workerResult.Warnings).ToList(),
                        rawSources,
                        nestedSegments);
                    ReplaceAnalysisDiagnostics(adjusted, rawSources);
                    BuildStatusText = "Worker compilation failed";
                    StatusText = $"{operationLabel} failed while compiling Workers ({workerResult.Errors.Count} " +
                                 $"error{(workerResult.Errors.Count == 1 ? "" : "s")})";
                    ShowErrorsPanel();
                    return;
                }
                // Warnings from successful Worker builds accumulate across targets and are shown
                // together only when the whole run succeeds.
                adjustedWorkerWarnings.AddRange(AdjustErrorDisplayLines(
                    workerResult.Warnings.ToList(),
                    rawSources,
                    nestedSegments));

                // A fresh copy per target keeps one runtime's Worker and plugin resources out of
                // the next target's package.
                var deployResources = new List<DeployResource>(baseDeployResources);
                deployResources.AddRange(workerResult.Resources);
                deployResources.AddRange(PluginDeploymentBuilder.BuildResources(solution, project, rid));
                var webInput = project.Type == ProjectType.Web
                    ? WebDeploymentInputFactory.Create(
                        compilation.WebLayoutManifest,
                        project,
                        deployResources.Select(resource => resource.RelativePath).ToArray(),
                        canvasClient,
                        ProjectAssetDeployment.CollectWebImageAssets(solution, project),
                        ProjectAssetDeployment.CollectWebAudioAssets(deployResources),
                        webInstallation?.Deployment)
                    : null;

                var hostProjectPath = ResolvePublishHostProjectPath(project.Type, rid);
                if (hostProjectPath is null)
                {
                    // The host name appears only in the error text. Any project type other than
                    // Desktop or Web is reported as the CLI host.
                    var hostKind = project.Type switch
                    {
                        ProjectType.Desktop => "Telsaren.Host.Desktop",
                        ProjectType.Web => "Telsaren.Host.Web",
                        _ => "Telsaren.Host.CLI",
                    };
                    BuildStatusText = $"Missing bundled runtime for {label}";
                    StatusText = $"{operationLabel} Error: Cannot locate {hostKind} runtime for {label}";
                    result = null;
                    break;
                }

                // With several targets the title shows the position, e.g. index 1 of 3 runtimes
                // gives "[2/3]".
                BuildTitleText = rids.Count > 1
                    ? $"{operationVerb} {project.Name} for {label} [{publishTargetIndex + 1}/{rids.Count}]..."
                    : $"{operationVerb} {project.Name} for {label}...";
                var publishDir = Path.Combine(baseOutputDir, label);

                WriteTerminalOutput?.Invoke(packageBackend.LogMessage + "\n");

                var publishRequest = new PublishRequest(
                    sources,
                    effectiveBuildSettings,
                    project.Metadata,
                    publishDir,
                    hostProjectPath,
                    rid,
                    appIcons.DefaultPng,
                    deployResources,
                    isPublish,
                    solution.FilePath,
                    project.MacDmgBackgroundData,
                    windowsPublishFormat,
                    linuxPublishFormat,
                    compilation.EventHandlerSources,
                    compilation.BuiltInApiCatalog,
                    compilation.WebLayoutDiagnostics,
                    Target: project.Type.ToCompilationTargetKind(),
                    WebDeploymentInput: webInput,
                    WebCanvasClientImage: canvasClient?.Image,
                    WebPublishing: webPublishing,
                    AppIcons: appIcons);
                // For the C# backend the request is rewritten off the UI thread
                // before it is handed to the runner.
                if (packageBackend.Backend == OperationBackend.CSharp)
                {
                    publishRequest = await Task.Run(
                        () => CompiledPublishCompiler.Prepare(publishRequest, ct),
                        ct);
                }

                // A missing runner throws inside the try block, so it surfaces through the general
                // catch as "Build failed: No publish runner is configured.".
                result = await (PublishRequestRunner ?? throw new InvalidOperationException(
                        "No publish runner is configured."))(publishRequest, authorisation, ct, progress);
                // Checked after the runner returns, so a run cancelled during packaging reports
                // cancellation rather than a success or failure result.
                ct.ThrowIfCancellationRequested();
                if (!result.Success)
                {
                    var adjusted = AdjustErrorDisplayLines(result.Errors, rawSources, nestedSegments);
                    // If the source changed while packaging ran, these errors refer to stale text.
                    // They are dropped, and NotifySourceChanged triggers fresh analysis instead.
                    if (!IsCurrentBackgroundCompilationGeneration(packagingGeneration))
                    {
                        StatusText = $"{operationLabel} superseded by newer edits";
                        NotifySourceChanged();
                        result = null;
                        break;
                    }
                    ReplaceAnalysisDiagnostics(adjusted, rawSources);
                    var targetDescription = rids.Count > 1 ? $" for {label}" : "";
                    // For example, a publish over two runtimes failing at a stage for label X with
                    // one error reads "Publish failed for X during <stage> (1 error)".
                    var failedStageDescription = result.FailedStage is { } failedStage
                        ? $" during {failedStage.ToFailureDescription()}"
                        : "";
                    BuildStatusText = result.FailedStage is { } stage
                        ? $"Failed during {stage.ToFailureDescription()}"
                        : $"{operationLabel} failed";
                    StatusText = $"{operationLabel} failed{targetDescription}{failedStageDescription} " +
                                 $"({result.Errors.Count} error{(result.Errors.Count == 1 ? "" : "s")})";
                    ShowErrorsPanel();
                    result = null;
                    break;
                }

                completedResults.Add(result);
            }
            
            if (result is not null)
            {
                // Even a fully successful run is discarded as stale when newer edits arrived, so
                // its diagnostics and output messages are never shown.
                if (!IsCurrentBackgroundCompilationGeneration(packagingGeneration))
                {
                    StatusText = $"{operationLabel} superseded by newer edits";
                    NotifySourceChanged();
                    return;
                }

                var targetsDescription = rids.Count > 1 ? $" for {rids.Count} targets" : "";
                StatusText = $"{operationLabel} successful{targetsDescription} — {baseOutputDir}";
                // Replaces earlier diagnostics with the Worker warnings gathered across all
                // targets. An empty list clears them.
                ReplaceAnalysisDiagnostics(adjustedWorkerWarnings, rawSources);
                if (!isPublish)
                {
                    ShowBuildDistributionWarningDiagnostic();
                }
                // Progress is hidden before the results dialog is awaited, so the overlay does not
                // stay up behind the dialog.
                EndBuildProgress();
                if (isPublish && RequestPublishResultsDialog is not null)
                {
                    await RequestPublishResultsDialog(project, completedResults);
                }
                if (_preferences.RevealBuildInExplorer)
                    RevealBuildOutput(baseOutputDir);
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = $"{operationLabel} cancelled";
        }
        catch (Exception ex)
        {
            StatusText = $"{operationLabel} failed: {ex.Message}";
        }
        finally
        {
            _buildCts = null;
            EndBuildProgress();
        }
    }

    /// <summary>
    /// Returns the authorisation for a licensed operation, or null after setting a status
    /// explaining the refusal. When the licence does not allow licensed features and a dialog
    /// handler exists, the dialog is awaited and the licence validated again, so a licence
    /// activated in the dialog takes effect within the same attempt.
    /// </summary>
    private async Task<LicensedFeatureAuthorisation?> AuthoriseLicensedFeatureAsync(
        string operationLabel,
        CancellationToken ct = default)
    {
        var validation = await _licenseService.ValidateAsync(force: false, ct);
        var state = validation.State;
        if (!state.CanUseLicensedFeatures
            && RequestLicenseRequiredDialog is not null)
        {
            await RequestLicenseRequiredDialog(state).WaitAsync(ct);
            validation = await _licenseService.ValidateAsync(force: false, ct);
            state = validation.State;
        }

        // A null result from FromState is the refusal signal. The failure reason, when present, is
        // appended after a colon.
        var authorisation = LicensedFeatureAuthorisation.FromState(state);
        if (authorisation is not null)
        {
            return authorisation;
        }

        StatusText = $"{operationLabel} requires an Telsaren Studio license";
        if (!string.IsNullOrWhiteSpace(state.FailureReason))
        {
            StatusText = $"{StatusText}: {state.FailureReason}";
        }

        return null;
    }

    internal static void RevealInExplorer(string filePath)
    {
        FileSystemRevealService.RevealItem(filePath);
    }

    // ----- Debug commands -----

    [RelayCommand]
    private void ContinueExecution()
    {
        // Ignored unless paused, so the shortcut cannot resume a session that is already running.
        if (!IsPaused) return;
        _debugSession?.Continue();
    }
    
    [RelayCommand]
    private void ResumePauseDebugging()
    {
        // A single toggle for one toolbar button: continues when paused, pauses when running, and
        // does nothing when no run is active.
        if (!IsRunning) return;
        if (IsPaused)
        {
            ContinueExecution();
        }
        else {
            Pause();
        }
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
        // Stepping needs both a pause and CanStep. The same guard applies to StepInto and StepOut.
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
    /// Evaluates a computed property of a variable entry on demand. The frame index comes from the
    /// selected call stack row, or is 0 when the selection is out of range. Results and errors are
    /// applied only if the debugger is still paused after the await, because resuming invalidates
    /// the values.
    /// </summary>
    public async Task EvaluateComputedPropertyAsync(LocalVariableEntry entry)
    {
        if (!IsPaused
            || _debugSession is null
            || string.IsNullOrWhiteSpace(entry.EvaluationExpression))
        {
            return;
        }

        var frameIndex = 0;
        if (SelectedCallStackIndex >= 0 && SelectedCallStackIndex < CallStack.Count)
        {
            frameIndex = CallStack[SelectedCallStackIndex].FrameIndex;
        }

        // Marks the entry as evaluating before the await. The success and error paths both
        // complete it, unless the pause ended meanwhile.
        entry.BeginComputedPropertyEvaluation();
        try
        {
            var evaluated = await _debugSession.EvaluateExpressionAsync(
                entry.Name,
                entry.EvaluationExpression,
                frameIndex);
            if (!IsPaused)
            {
                return;
            }

            entry.ApplyComputedPropertyEvaluation(evaluated);
            StatusText = $"Evaluated {entry.EvaluationExpression}";
        }
        catch (Exception ex)
        {
            if (!IsPaused)
            {
                return;
            }

            entry.ApplyComputedPropertyEvaluationError(ex.Message);
            StatusText = $"Could not evaluate {entry.EvaluationExpression}: {ex.Message}";
        }
    }

    public async Task LoadVariableRangeAsync(LocalVariableEntry entry)
    {
        // The session is captured before awaiting, so a reply can be recognised as belonging to a
        // session that has since been replaced.
        var session = _debugSession;
        // When BeginRangeLoad returns false no request is sent.
        if (!IsPaused || session is null || !entry.BeginRangeLoad())
        {
            return;
        }

        try
        {
            var (start, count) = entry.GetLoadRequest();
            var children = await session.GetVariableRangeAsync(
                entry.VariablesReference,
                start,
                count,
                entry.ExpressionPath);
            // A reply is discarded if the session changed or execution resumed, because variable
            // references belong to one specific pause.
            if (!ReferenceEquals(session, _debugSession) || !IsPaused)
            {
                return;
            }

            entry.ApplyRangeChildren(children);
        }
        catch (Exception ex)
        {
            if (!ReferenceEquals(session, _debugSession) || !IsPaused)
            {
                return;
            }

            entry.ApplyRangeError(ex.Message);
            StatusText = $"Could not load {entry.Name}: {ex.Message}";
        }
    }
    
    [RelayCommand]
    private async Task RunToCursorAsync()
    {
        // In an IDE script tab, run-to-cursor applies to a paused debug of that same script, or
        // starts a new script debug that stops at the cursor line. Any other state returns without
        // action.
        if (ActiveTab is IdeScriptTabViewModel scriptTab)
        {
            var scriptFileKey = scriptTab.SourceName;
            if (IsPaused && ReferenceEquals(scriptTab, _activeIdeScriptDebugTab))
            {
                _debugSession?.SetRunToCursor(scriptFileKey, CursorLine);
            }
            else if (!IsRunning)
            {
                _pendingIdeScriptRunToCursorLine = CursorLine;
                await DebugIdeScriptAsync(scriptTab);
            }
            return;
        }

        // Outside script tabs the file name is resolved to the runtime's source key when paused.
        // When idle, the line and file are stored as pending before RunAsync starts the program.
        var fileName = (ActiveTab as ItemTabViewModel)?.FileName ?? "";
        if (IsPaused)
        {
            _debugSession?.SetRunToCursor(ResolveRuntimeSourceFileKey(fileName), CursorLine);
        }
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
        // The index arrives as a string command parameter. Null or non-numeric values are ignored.
        if (indexStr is null || !int.TryParse(indexStr, out var index))
            return;

        ShowBottomPanel(index);
    }

    private void ShowBottomPanel(int index)
    {
        // Choosing the tab that is already selected toggles the panel, e.g. pressing the Errors
        // shortcut twice collapses it again. Choosing another tab selects it and always expands
        // the panel.
        if (index == SelectedBottomPanelIndex)
        {
            IsBottomPanelCollapsed = !IsBottomPanelCollapsed;
            return;
        }

        SelectedBottomPanelIndex = index;
        if (IsBottomPanelCollapsed)
        {
            IsBottomPanelCollapsed = false;
        }
    }

    /// <summary>
    /// Accepts saved indices 0 to 6 and 8, and maps anything else to 0. For example, 7 and -1 both
    /// give 0, while 8 stays 8.
    /// </summary>
    internal static int GetInitialBottomPanelIndex(int savedIndex)
        => savedIndex is >= 0 and <= 6 or 8 ? savedIndex : 0;


    /// <summary>
    /// Expands the bottom panel and switches to the Debugger tab for a debug run.
    /// Remembers whether the panel was collapsed so it can be restored afterwards.
    /// </summary>
    internal void BeginDebugRunBottomPanelSession(int initialPanelIndex = 2)
    {
        // Resetting here lets the first pause of this new run bring the Debugger tab forward
        // again.
        ResetInitialDebugPausePresentation();
        _restoreCollapsedBottomPanelAfterRun = IsBottomPanelCollapsed;
        SelectedBottomPanelIndex = initialPanelIndex;
        if (IsBottomPanelCollapsed)
            IsBottomPanelCollapsed = false;
    }

    /// <summary>
    /// Collapses the bottom panel again if it was collapsed before a debug run.
    /// Pass <paramref name="keepPanelVisible"/> to leave the Debugger tab open (e.g. after a Stop pause).
    /// </summary>
    internal void EndDebugRunBottomPanelSession(bool keepPanelVisible = false)
    {
        if (!keepPanelVisible && _restoreCollapsedBottomPanelAfterRun)
            IsBottomPanelCollapsed = true;
        _restoreCollapsedBottomPanelAfterRun = false;
        ResetInitialDebugPausePresentation();
    }

    /// <summary>
    /// Brings the bottom panel into view only for the first pause of a breakpoint session.
    /// Later breakpoint pauses must not steal focus from the editor.
    /// </summary>
    internal void PresentDebuggerPanelForInitialPause()
    {
        if (_hasPresentedInitialDebugPause) return;
        _hasPresentedInitialDebugPause = true;
        // Selects the Debugger tab only; collapse state is not touched here.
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
        // Sets the collapse flag directly instead of using ShowBottomPanel, so repeated calls
        // never toggle the panel closed.
        TestExplorer.OpenExplicitly();
        SelectedBottomPanelIndex = 8;
        IsBottomPanelCollapsed = false;
    }

    [RelayCommand]
    private void ClearProfileSessions()
    {
        // The selection is cleared too, so no view keeps showing a session that is no longer in
        // the list.
        ProfileSessions.Clear();
        SelectedProfileSession = null;
    }

    internal void NavigateToProfileMethod(ProfileMethodResult? method)
    {
        // Only entries from Telsaren code with a file can be opened; a line of zero or less opens
        // the file without moving to a line.
        if (method?.Kind != ProfileMethodKind.Telsaren || string.IsNullOrWhiteSpace(method.File))
        {
            return;
        }

        NavigateToFile(method.File, method.Line > 0 ? method.Line : null);
    }

    internal void NavigateToProfileCall(ProfileCallNode? node)
    {
        // Same filter as NavigateToProfileMethod: only Telsaren entries with a file are opened,
        // and a line of zero or less opens the file without moving.
        if (node?.Kind != ProfileMethodKind.Telsaren || string.IsNullOrWhiteSpace(node.File))
        {
            return;
        }

        NavigateToFile(node.File, node.Line > 0 ? node.Line : null);
    }

    // ----- Terminal -----

    [RelayCommand]
    private void ClearOutput()
    {
        // Does nothing when no view has attached a ClearTerminal handler.
        ClearTerminal?.Invoke();
    }

}

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Compiler;
using Telsaren.VM;
using Telsaren.DebugProtocol;
using Telsaren.Profiler;
using Telsaren.Studio.Automation;
using Telsaren.TestProtocol;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{

    /// <summary>
    /// Compiles one project for a run, test or profile: licence check, analysis or emit, optional
    /// profile packaging, bar-graph parsing and diagnostics, then a CompileResult. Passing
    /// compileOutput skips analysis and reuses it, but the permit check is still awaited before
    /// anything is used. Cancellation rethrows after aborting the HUD; any other exception becomes
    /// a single O000 error result instead of propagating.
    /// </summary>
    private async Task<CompileResult> RunLocalCompileAsync(TelsarenProject project, TelsarenSolution solution, RunConfigurationSnapshot runBackend, bool profile = false, EntitlementOperation profileBackend = EntitlementOperation.ProfileLocalDebug, CompilationTargetOS runTargetOS = CompilationTargetOS.Auto, bool testMode = false, MultiFileCompiler.CompileResult? compileOutput = null)
    {
        // Use the workbench-managed cancellation lifecycle. A late disposal callback from a
        // replaced terminal session must not cancel this current exact-generation lifecycle.
        var ct = _buildCts?.Token ?? CancellationToken.None;
        _compilationHud.Start($"Compiling {project.Name}");
        try
        {
            // Editor-chrome tabs take the plain collected sources; otherwise renames are resolved
            // first through the stable source map.
            var currentSources = EditorController.IsEditorChromeSource(_mainTabVm.OpenedFile) ? CollectSources() : BuildCurrentSourceMap();
            // The token folds in project name, target and run-session generation, so two runs with
            // identical sources but a different generation get different output tokens.
            var runToken = MultiFileCompiler.CreateOutputToken(project.Name + ":" + runBackend.Target + ":" + _runSessionGeneration, currentSources);
            EnsureNotCancelled(ct);
            var remotePluginCapabilities = _activeRemoteNativePluginCapabilities;
            var runContext = new ProjectRunContext(
                runBackend.Target,
                profile ? ExecutionMode.Profile : ExecutionMode.Run,
                testMode ? RuntimeMode.Test : RuntimeMode.Watch,
                testMode || project.Type == ProjectType.Web
                    ? CompilationUiStyle.Automatic
                    : project.EffectiveUiStyle,
                (testMode ? project.DefaultTestPipeline : project.DefaultRunPipeline)
                    ?? (testMode || project.Type == ProjectType.Web ? RuntimePipelineKind.BytecodeJit : RuntimePipelineKind.BytecodeInterpreter),
                !testMode && project.Type == ProjectType.Cli,
                runTargetOS);
            // An account override of DebugAndTest replaces the asynchronous licence call with a
            // synchronous unlock check; when locked, the exception is thrown here, before any
            // analysis starts, and lands in the general catch as an O000 result.
            var accountOverride = _activeRunAccountFeature;
            var compilationTask = accountOverride == RunAccountFeature.DebugAndTest
                ? (_licensing.IsDebugAndTestUnlockedFor(project)
                    ? Task.CompletedTask
                    : throw new PaidFeatureLockedException(RunAccountFeature.DebugAndTest))
                : _licensing.EnsureCompilationAllowedAsync(
                    project, runContext, ct,
                    (profile, profileBackend),
                    accountOverride is null ? null : new[] { accountOverride.Value });

            // The permit task is started before analysis so the licence check overlaps
            // compilation; it is awaited only after analysis returns, so a refused licence still
            // prevents any result from being returned.
            Task compilationPermitCheck;

            if (compileOutput is not null)
            {
                compilationPermitCheck = compilationTask;
            }
            else
            {
                // The profile table deliberately handles the very large local module set concurrently.
                // Ordinary compilation keeps the familiar whole-project analysis result; results are
                // now attributed per generated file and sorted by source so headed worker threads
                // cannot duplicate or vary diagnostic order.
                // Reuse the one prepared editor source for the active file. Profiling a large
                // web project must not copy hundreds of unsaved sources three times before a
                // proprietary worker has even been consulted for authoritative diagnostics.
                var rawSources = new Dictionary<string, string>(currentSources, StringComparer.Ordinal);
                // Analysis uses debug-build options retargeted to this project's type and the
                // requested OS.
                var nestedSegments = CollectNestedSourceSegments(project);
                var analysisOptions = CompilationOptions.DebugBuild with
                {
                    Target = project.Type.ToCompilationTargetKind(),
                    TargetOS = runTargetOS,
                };
                compileOutput = await Task.Run(() =>
                {
                    var analysis = MultiFileCompiler.Analyze(
                        currentSources, runToken, rawSources,
                        nestedSegments, compilation.BuiltInApiCatalog, analysisOptions,
                        eventHandlerSources: compilation.EventHandlerSources,
                        webLayoutDiagnostics: compilation.WebLayoutDiagnostics);
                    // Non-VM backends need only the analysed programme and diagnostics, so
                    // bytecode emission is skipped and chunks stay null.
                    if (runBackend.Backend != OperationBackend.TelsarenVm)
                    {
                        return new MultiFileCompiler.CompileResult(
                            null, analysis.Errors.ToList(), analysis.TypeCheckResult,
                            analysis.Pragmas.ToList(), analysis.Warnings.ToList()) { Programme = analysis.Programme };
                    }
                    return MultiFileCompiler.EmitBytecode(analysis, runToken);
                }, ct);
                // Checked before taking the permit task so a cancelled run does not wait on the
                // licence call.
                EnsureNotCancelled(ct);
                compilationPermitCheck = compilationTask;
                // The copy is only needed during analysis; clearing it releases the duplicated
                // source strings before the remaining awaits.
                rawSources.Clear();

            }

            // Both branches await the permit here, so a licence failure surfaces even when
            // compileOutput was supplied by the caller.
            await compilationPermitCheck;

            EnsureNotCancelled(ct);

            // Analysis errors return the raw output immediately; profile packaging, bar graphs and
            // integrity planning are skipped, and the HUD failure stays visible for at least 350
            // ms.
            if (compileOutput!.Errors.Count > 0)
            {
                _compilationHud.Fail(min: TimeSpan.FromMilliseconds(350));
                return compileOutput;
            }

            BytecodeManifest? runtimeManifest = null;
            RuntimeCompatibilityReport? runtimeReport = null;
            string? runtimePackage = null;
            // Profile runs only: the compatibility report is built only when a manifest exists,
            // and the package only when both exist. The run-target store is updated and reloaded
            // so the rows reflect this build.
            if (profile)
            {
                runtimeManifest = compile.BytecodeManifest;
                runtimeReport = runtimeManifest is null ? null : await ProjectHelper.CheckProductionCompatibilityAsync(runtimeManifest, BinaryRoot, BinaryManager, ct, runtimeTarget: runContext.EffectiveRuntimeTarget);
                if (runtimeManifest is not null && runtimeReport is not null) runtimePackage = await ProjectHelper.CacheCompatibilityArtefactsAsync(runtimeManifest, runtimeReport, SourceRoot, BinaryRoot, ct, runtimeTarget: runContext.EffectiveRuntimeTarget);
                EnsureNotCancelled(ct);
                _runTargetStore.ApplyMetadata(BuildRunTargetMetadata(profileBackend, runtimePackage, profileBackend == EntitlementOperation.ProfileProductionRelease, runtimeReport, compileOutput, project, runtimeManifest), project, solution.ConfigPath);
                _runTargetRows = _runTargetStore.LoadForWorkspace(project, solution.ConfigPath);
            }
            BarGraphCompilationSummary? summary = null;
            // Mobile teaching projects declare live values into pre-rendered varN slots. UI
            // elaborates those cells before validating every generated bar attachment.
            var uiSources = compileOutput.PreparedSources?.Count > 0 ? compileOutput.PreparedSources : currentSources;
            // Reuse the same complete static UI tree which already produced the immutable
            // generated artefacts. A second elaboration offers no additional guarantee,
            // while duplicating UI for a greater-than-a-byte note is a measurable main-thread stall.
            var uiProject = compile.UiProject ?? BuildTelsarenUiProjectSnapshot(project, uiSources, solution.ConfigPath);
            // Bar graphs are parsed from the prepared sources when any exist, so generated slots
            // are seen; otherwise the editor sources are used.
            var barParse = ParseAndCacheBarGraphsForSources(uiSources, runToken, uiProject);
            // With a separate debug window, bar graphs are parsed but not evaluated here.
            if (!UsesSeparateDebugWindow)
            {
                foreach (var parsedBarGraph in barParse.Programmes)
                    await EvaluateBarGraphCompilationAsync(parsedBarGraph, compileOutput!.SourcePath, ct);
            }
            // Bar-graph parse errors are appended after the early error check, so they reach the
            // result without suppressing the integrity plan or the result object.
            if (barParse.Errors.Count > 0)
            {
                compileOutput!.Errors.AddRange(barParse.Errors);
            }
            if (barParse.Programmes.Count > 0)
            {
                compileOutput!.BarGraphProgrammes = barParse.Programmes;
            }
            compileOutput!.WebLayoutDiagnostics = compilation.WebLayoutDiagnostics;
            var consoleBarGraphDiagnostics = RunSurfaceFilter.Retain(compileOutput.Errors, RunSurfaceFilter.ConsoleCategories).ToList();
            // Only web projects get an integrity plan; it dereferences Programme, so the web
            // analysis path must always produce one.
            var executableIntegrity = project.Type != ProjectType.Web
                ? null
                : await Task.Run(() => ProjectHelper.CreateExecutableIntegrityPlan(
                    compileOutput.Programme!.Statements, "TelsarenWebStartup"), ct);
            EnsureNotCancelled(ct);
            // Only console-category diagnostics feed the summary; summary is null here, so nothing
            // is carried over.
            summary = BuildDiagnosticSummary(RunSurfaceFilter.Retain(compileOutput.Errors, RunSurfaceFilter.ConsoleCategories), summary);
            var result = new CompileResult(
                null, (compile.BuildOutput is not null && compile.BuildOutput.ExecutionBackend != OperationBackend.TelsarenVm) ? null : compileOutput.Chunks,
                compileOutput.Errors, compile.TypeCheckResult, compileOutput.Pragmas,
                compileOutput.Warnings, summary)
            {
                Programme = project.Type == ProjectType.Web ? await Task.Run(() => CloneLatestImmutableProgramme(compileOutput, runToken), ct) : null,
                PreparedSources = compileOutput.PreparedSources,
                OperationBackend = runBackend.Backend,
                RequestedRuntimePipeline = runBackend.Pipeline,
                WebLayoutDiagnostics = compileOutput.WebLayoutDiagnostics,
                ExecutableIntegrity = executableIntegrity,
                BatchResult = compileOutput.TestManifest?.BatchResults.FirstOrDefault(),
                TestManifest = compileOutput.TestManifest,
                Formatter = compileOutput.Formatter,
            };
            // The fingerprint is attached before the screenshot, manifest and package fields are
            // set below.
            ProgrammeFingerprint.Attach(result);
            result.ScreenshotRegions = compileOutput.ScreenshotRegions;
            result.TestScreenshotRegions = compileOutput.TestScreenshotRegions;
            result.BytecodeManifest = runtimeManifest;
            result.RuntimeCompatibilityReport = runtimeReport;
            result.RuntimePackagePath = runtimePackage;
            // The locked flag is set only when the result has errors and at least one of them
            // carries an external-native build reason.
            result.ExternalNativePluginsLocked = result.HasErrors
                && result.Errors.Any(e => e.Index == BuildFailureReasons.ExternalNativeRemote
                    || e.Index == BuildFailureReasons.ExternalNativeLocal);

            // A late cancellation still prevents diagnostics being written to the editor for a
            // superseded run.
            EnsureNotCancelled(ct);
            // Integrated diagnostics are skipped when there are no bar-graph sources and no
            // errors, avoiding editor updates on a clean ordinary run.
            if (HasBarGraphSourcesForRunState(currentSources) || result.Errors.Count > 0)
                ApplyIntegratedDiagnostics([NormaliseLoadedProject(project)], currentSources, result);

            // On success the HUD stays up for at least one second and anchors at the editor
            // location of the compiled source.
            _compilationHud.Finish(result.HasErrors, anchorIndex: FindEditorCompilationHudAnchor(compileOutput.SourcePath), min: TimeSpan.FromSeconds(1));
            return result;
        }
        catch (OperationCanceledException)
        {
            // A terminal session generation replacement is not a completed workbench
            // compile, so its HUD finisher must not write a dead-window status message.
            _compilationHud.Abort();
            throw;
        }
        catch (Exception ex)
        {
            CrashReporter.Log(ex, "Local compile pipeline");
            _compilationHud.Fail();
            // Reported at position 0,0 under the internal stage, so the message is not tied to a
            // source location.
            return new CompileResult(null, null, [new CompilationError("O000", $"Compilation failed: {ex.Message}", 0, 0, Telsaren.Compiler.CompilationStage.Internal, "TelsarenUI", Telsaren.Compiler.DiagnosticSeverity.Error)], null, null);
        }
    }

    /// <summary>
    /// Returns null for an empty list and for a single project-level blocker (reload, external
    /// native, circular merge, import syntax), so those keep their own message; any other list
    /// yields a count, e.g. three errors give "3 errors".
    /// </summary>
    private static string? LocalModuleCompilationFailure(string? moduleKey, IReadOnlyList<CompilationError> errors)
    {
        if (errors.Count == 0)
            return null;

        // Project blockers and parent graph-construction failures persist after batching.
        var single = errors.Count == 1 ? errors[0] : null;
        if (single?.Index == BuildFailureReasons.ProjectReloadRequired
            || single?.Index == BuildFailureReasons.ExternalNativeRemote
            || single?.Index == BuildFailureReasons.ExternalNativeLocal
            || single?.Index == BuildFailureReasons.CircularModuleMerge
            || single?.Index == BuildFailureReasons.InvalidImportSyntax) return null;
        return $"{errors.Count} errors";
    }

    private async Task<SolutionCompilation> CompileSolutionAsync(TelsarenSolution solution, CancellationToken ct, ProjectType? runTarget = null)
    {
        // Web and Website runs compile only the first project of that type, with frontends built
        // and a preview context; having none of that type throws.
        if (runTarget is ProjectType.Web or ProjectType.Website)
        {
            var selected = solution.Projects.FirstOrDefault(p => p.Type == runTarget)
                ?? throw new InvalidOperationException(runTarget == ProjectType.Web
                    ? "Select a web project."
                    : "Select a website project.");
            return await CompileProjectGroupAsync(solution, [selected],
                ct, incrementalFeedback: false, progress: null, liveReportProject: null, buildFrontends: true,
                projectContext: ProjectRunContext.CreateSource(runTarget.Value == ProjectType.Website ? RuntimeMode.WebsitePreview : RuntimeMode.WebPreview));
        }
        // Group compilation owns graph construction and preserves selected-target equality.
        var primary = HasBarGraphSourcesForRunState(CollectSources()) ? ApplicationProject : null;
        var source = await CompileProjectGroupAsync(solution, [primary], ct, buildFrontends: false);
        if (source.HasErrors) return source;

        // Prepared sources from the group compile are preferred; the live collection is used only
        // when none were produced.
        var prepared = source.Compile.PreparedSources ?? CollectSources();
        return CloneCompilationForTarget(source.WithSources(prepared), runTarget);
    }

    /// <summary>
    /// Compiles a project group: usage-limit and reload blockers return early, then sources are
    /// assembled, frontends are built in three watch passes, mirrors are filtered, the tiered
    /// compile runs, and cached artefacts are overlaid. Cancellation during post-processing returns
    /// the raw tiered result rather than throwing.
    /// </summary>
    private async Task<SolutionCompilation> CompileProjectGroupAsync(
        TelsarenSolution solution,
        IEnumerable<TelsarenProject?> projects,
        CancellationToken ct,
        IReadOnlyList<TelsarenProject>? savedProjects = null,
        bool incrementalFeedback = true,
        IProgress<GroupCompilationProgress>? progress = null,
        TelsarenProject? liveReportProject = null,
        bool buildFrontends = true,
        bool overlaySource = false,
        ProjectRunContext? projectContext = null)
    {
        // Duplicates, including repeated nulls, are collapsed; nulls are dropped later by OfType.
        var group = projects.Distinct().ToList();
        var analysis = group.OfType<TelsarenProject>().FirstOrDefault(project =>
            project.Kind == ProjectKind.Analysis
            || project.Type is ProjectType.Youtube or ProjectType.Twitter);
        var affected = new LocalProjectComputation(solution, analysis).ComputeAffectedModules(
            _liveWorkspaceController.TryApply(analysis));
        IncrementApproximateTelemetry("IncrementalCompileTotal");
        // A teaching blocker should reach the console immediately, before the ordinary
        // source compiler and before any optional web-layout preflight.
        var workbenchLimit = TelsarenWorkbenchUsageLimits.TryCreateImmediate();
        // The usage-limit result uses phase "Compiling" with the flag false, unlike the reload
        // blocker below, which sets it to true.
        if (workbenchLimit is not null)
        {
            return new SolutionCompilation(
                new CompilationResult(
                    [workbenchLimit.Error],
                    null,
                    "new",
                    false,
                    new CompilationResult.PhaseInfo(1, "Compiling", "", 0, "")),
                null,
                null);
        }

        var sources = overlaySource
            ? await UpdateCurrentSourcesAsync(ct)
            : await Task.Run(BuildStableSourceMap, ct);
        ct.ThrowIfCancellationRequested();
        var analysisSources = analysis is null ? null : await EnsureMergedSelectSourceAsync(solution, analysis, ct);
        // Analysis-select sources are layered onto the base map only when the merge produced
        // entries.
        if (analysisSources is { Count: > 0 })
            sources = overlaySource
                ? await UpdateCurrentSourcesAsync(analysisSources, ct)
                : await Task.Run(() => CreateLocalSourceMap(sources, analysisSources), ct);
        // Structural helper preflight can build and audit large shared library files on the
        // UI thread. Web and Website do not consume those frontend artefacts.
        if (buildFrontends && group.OfType<TelsarenProject>().Any(project => project.Type is not (ProjectType.Web or ProjectType.Website)))
            await EnsureFrontendEventHandlersCurrentForSourcesAsync(solution, group, [], sources, ct);
        // An unsaved newly linked native library becomes authoritative only for
        // its exact whole-library closure. Completely unrelated callbacks remain
        // cached while suspended targets wait for a complete new DLL build.
        var reload = group.OfType<TelsarenProject>().Select(p => new
        {
            Project = p,
            Probe = savedProjects?.FirstOrDefault(saved => saved.Id == p.Id) ?? p,
        }).Select(t => new
        {
            t.Project,
            Probe = AddSharedNativeProjects([t.Probe], savedProjects ?? solution.Projects),
        }).FirstOrDefault(t => BuildPreflight.RequiresProjectReload(
            t.Project,
            t.Probe,
            HostBuildPaths.TryResolveProjectOutput(BinaryRoot, solution.ConfigPath ?? t.Project.ProjectFilePath, t.Project.Id)));
        if (reload is not null)
        {
            return new SolutionCompilation(
                new CompilationResult(
                    [new CompilationError(BuildFailureReasons.ProjectReloadRequired, BuildPreflight.ReloadRequiredMessage(reload.Project), 0, 0, CompilationStage.Build, "build")],
                    null,
                    "new",
                    true,
                    new CompilationResult.PhaseInfo(1, "Native project needs to reload", "", 0, "")),
                null,
                null);
        }
        if (liveReportProject is not null)
            await inFileProjectReports.ReportAsync(this, group.OfType<TelsarenProject>().Select(p => p.Id).ToHashSet(), liveReportProject, sources, ct);

        // The authoring controller is already on the best API. Ask remote uses an
        // overlay tracked with Add/Close, and other service callers retain this
        // conservative safety path while sharing the one solution-graph cache.
        solution = await _liveWorkspaceController.ProjectAsync(
            solution, sources, savedProjects, ct);

        // Merged select-only system projects come only from savedProjects; with none given,
        // nothing auxiliary is added.
        var auxiliary = savedProjects?.Where(project => project.Kind == ProjectKind.MergedSelectOnlySystem)
            .ToHashSet() ?? [];
        var fullGroup = group.OfType<TelsarenProject>().Concat(auxiliary)
            .Where(project => !project.Kind.ExcludedFromBuildGraph())
            .DistinctBy(project => project.Id).ToList();
        var frontendRoots = new HashSet<TelsarenProject>();
        // Every buildable root of a frontend type contributes its whole dependency graph, so a
        // group compile also covers frontends that are not selected.
        if (buildFrontends)
        {
            foreach (var root in solution.Projects)
            {
                if (root.Kind.ExcludedFromBuildGraph()
                    || root.Type is not (ProjectType.Console or ProjectType.Gui or ProjectType.Web or ProjectType.Website or ProjectType.SystemLibrary))
                    continue;
                foreach (var dependency in SolutionCompilationService.ExpandGraph(solution, [root], sources))
                    frontendRoots.Add(dependency);
            }
            // Roots are appended only by Id so existing entries are not duplicated; the formatter
            // expansion that follows is appended without that check.
            fullGroup.AddRange(frontendRoots.Where(project => fullGroup.All(existing => existing.Id != project.Id)));
            fullGroup.AddRange(SolutionCompilationService.ExpandGraph(solution, frontendRoots, sources, includeFormatters: true));
        }
        var compilationGroup = compilationGraph.ExpandSelectionShallow(solution, fullGroup, sources);
        var preparedCompilationGroup = PrepareCompilationGroupForWeb(compilationGroup, projectContext, solution.ConfigPath);
        ct.ThrowIfCancellationRequested();

        // One-line body flattening produced by successful mirror generation must also
        // be present in the returned public source map before the snapshot is handed
        // to output emission, watch execution, or immutable web runtime construction.
        // Do not restore the previous source root here: active-artefact source
        // invalidation can legitimately make an unchanged PageBuilder source replace
        // an old fragment instead of appending to it.
        sources = loadedGeneratedOverlay.MergeInto(sources);
        var currentSources = overlaySource ? CollectSources() : sources;
        // Frontend mirrors and projection ASTs depend upon StudioDesign's shaped tree,
        // but full worker mirrors do not touch StudioDesign unless required targets
        // explicitly request realisation. Frontend preflight owns the StudioDesign
        // worker's dirty edges; do not let one dependency-agnostic edge version turn
        // into an unresolved native process.
        if (buildFrontends)
            StaticUiFrontend.ApplyValidatedDeclarationEditCheckpoint(sources, validateCurrentWorkerModel: true);
        var nestedSegments = CollectNestedSourceSegments(solution, preparedCompilationGroup);
        var runToken = MultiFileCompiler.CreateOutputToken(ApplicationProject.Name + ":" + editorRunGeneration, currentSources);
        IrRenderLoadAnalysis? irLoadAnalysis = null;

        // The call list is copied per element with "with { }" so that tagging below cannot alter
        // the shared catalogue records.
        var analysisIo = new FileIoTask();
        // Deep-clone the call list: the session-affinity dedup pass below rewrites
        // names for symbols it considers reused, and that rewrite must not bleed
        // back into this immutable cached model or the global catalogue, both of
        // which are shared across concurrent async operations (the library debug
        // session opener, an open source file's document language service).
        var sourceCalls = (runtimeApiCatalog.CallsForTarget(projectContext?.EffectiveRuntimeTarget
                ?? project.Type.ToRuntimeExecutionTarget())
            ?? runtimeApiCatalog.Calls)
            .Select(c => c with { })
            .ToList();
        string previousSessionHash = "";
        await Task.Run(() =>
        {
            previousSessionHash = ProjectHelper.ComputeSessionHash(sourceCalls);
            // Defensive session-affinity pass: build functions synthesised only
            // for provenance (implicitWrapper — the entry-point.co or
            // module.co top-level wrapper of a built .o/.so) are functions the
            // OS loader already mapped at its baked address for the whole
            // process, and their bytecode bakes its own operand pools
            // (constants, lambdas, intrinsic calls resolved against the
            // build-time session's symbol layout) into a module-private
            // image slice the parent never receives. They must never win the
            // canonical catalogue — leaving one in does not steal the address
            // (the build-time catalogue already contains the real source
            // function at that address from the entry, prepended by
            // BuildDependentSessionBackends) but produces a catalogue entry
            // no source line could ever invoke. Run-time re-synthesis
            // (SolutionBinaryRuntimeStore) has only this real call list to
            // work from, so strip them here, before catalogue ordering.
            try
            {
                // Tagging runs with an empty entry table, so any wrapper detection here has no
                // binary entries to compare against.
                BuildOutputIndexLoader.TagImplicitWrapperCalls(sourceCalls, new Dictionary<string, BinaryFunctionEntry>(StringComparer.OrdinalIgnoreCase));
            }
            catch
            {
                // Provenance detection is best-effort for absence of output
                // data: without a cache there are no implicit wrappers to
                // detect. A genuine error here must not discard the whole
                // source catalogue; compilation continues with the unfiltered
                // call list.
            }
        }, ct);

        analysisIo.Set("watch");
        // Editor work for unrelated projects completes while completed static UI
        // watch builds remain blocked. Start only ready watch frontends now,
        // capture their still-current results with a complete debounce watermark,
        // and let every remaining edge finish concurrently with ordinary tier one.
        for (var pipe = 0; pipe < 3; pipe++)
        {
            var eligibleWatchProjects = BuildPreflight.ReadyStaticUiFrontendProjects(
                    preparedCompilationGroup, solution, BinaryRoot, resident: false)
                .ToList();
            if (eligibleWatchProjects.Count > 0)
            {
                solution = await FrontendBuildWatchGate.BuildAndApplyAsync(
                    this,
                    solution,
                    eligibleWatchProjects,
                    pipe,
                    ApplicationProject,
                    FrontendBuildPriority.Active,
                    ct);
                await SolutionCompilationService.PrepareFrontSessionsAsync(
                    this, solution, preparedCompilationGroup, BinaryRoot, interior: true, ct);
            }
            var installed = await Task.Run(() =>
                PreparedFrontendBuildResults.Capture(sources, AllProjectsSnapshot, compilationGroup, preparedCompilationGroup, compilationGraph), ct);
            var awaitingCompletedUi = installed.Keys.FirstOrDefault(project =>
                BuildPreflight.NeedsBackendUiStructureProtocolUpdate(
                    project,
                    AllProjectsSnapshot,
                    compilationGroup,
                    BinaryRoot));
            // A stale frontend is only reported as a diagnostic; the loop continues without
            // rebuilding it.
            if (awaitingCompletedUi is not null)
                AddIncrementalDiagnostic(
                    "Discarded stale " + awaitingCompletedUi.Name + " frontend so changed source is rebuilt.");
            sources = await Task.Run(() => compilationGraph.AddInstalledCacheRoots(
                [.. preparedCompilationGroup], installed, AllProjectsSnapshot, sources), ct);
            ReportInFileProgress(progress, solution, liveReportProject);
            // Edits made while the parent waited for frontends still require another
            // authoring-state merge and a newly keyed tier-one dependency capture.
            sources = overlaySource
                ? await UpdateCurrentSourcesAsync(sources, ct)
                : await Task.Run(() => loadedGeneratedOverlay.MergeInto(sources), ct);
        }
        // The application root's emitted executable-entry source is build-only routing
        // for editor-selected bar graphs. Keep the bar graph in the immutable analysis
        // snapshot, but do not expose the helper page source as ordinary user source.
        // Nested and loaded graph artefacts carry selector bindings beneath the
        // currently emitted page shape. Ordinary authoring edits defer source
        // mirrors until an explicit complete structural gate, but carrying one
        // such mirror across tier-one mutation would choose request slots before
        // the new selector-range solution is computed.
        sources = sources
            .Where(pair => pair.Key is not StudioDesignInternals.TransientCurrentSourceKey
                and not null and not ""
                && (preparedCompilationGroup.Contains(solution.Projects.FirstOrDefault(candidate => Path.GetFileNameWithoutExtension(candidate.ProjectFilePath).Equals(pair.Key, StringComparison.OrdinalIgnoreCase)))
                    || !StudioDesignInternals.LooksLikeSourceMirrorText(pair.Value)))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // A website emission pass (tier C) can itself install new helper or template
        // sources after tier A spawned process children from the snapshot above. Those
        // children cannot observe a parent assignment made later. Representation at the
        // render boundary, not semantic source compilation, is the only valid correction.
        if (TryRenderTelsarenUiIrPages(sources, out var sourceMirrors))
            sources = sourceMirrors;
        else
        {
            irLoadAnalysis = ReferenceColourDeclarationCacheAudit.Audit(sources, compilation.ProjectParseWorker);
            sources = irLoadAnalysis.Sources;
        }
        var buildSources = LocalCompilationSet.RestrictBuildSources(
            sources, ApplicationProject, AllProjectsSnapshot);
        var progressPrepared = FrontendBuildProgress.PrepareProjects(
            compilationGroup, ApplicationProject, AllProjectsSnapshot);
        // Layout latency belongs to the UI structure and requesting page, not to an
        // arbitrary helper that recursively compiles its imported form graph. Exact
        // per-template keys protect descendants while the warm worker rebuilds.
        if (projectContext?.EffectiveRuntimeTarget == RuntimeExecutionTarget.Worker)
            buildSources.RemoveWhere(pair => LooksLikeWebHelperPageSource(pair.Key));
        var webLayoutPreparation = compilation.PrepareWebLayouts(buildSources);
        ReportInFileProgress(progress, solution, liveReportProject);
        var result = await tieredSystem.CompileAsync(solution, compilationGroup, sources,
            incrementalFeedback, progress, ct, liveReportProject, buildFrontends, projectContext, buildSources);
        SolutionCompilation visibleResult;
        try
        {
            // Integrity is invalidated, with a reason added, when the project carries transient UI
            // checkpoint markers; the result is otherwise unchanged.
            visibleResult = result = result with
            {
                Compile = result.Compile?.WithExecutableIntegrity(TransientUiCheckpointState.DetectMarkers(project)
                    ? result.Compile.ExecutableIntegrity with
                    {
                        Invalidated = true,
                        InvalidationReasons = result.Compile.ExecutableIntegrity.InvalidationReasons.Add("project carries a UI transient checkpoint")
                    }
                    : result.Compile.ExecutableIntegrity),
            };

            // Ordinary program files keep provenance from the mixed parent graph while
            // their canonical source text stays in StudioDesign. A child result cannot see
            // a mirror introduced earlier in this graph, so project the validated overlay
            // into its loaded artefact environment before that final provenance corrects it.
            if (visibleResult.Compile?.PreparedSources is { Count: > 0 } programSources)
            {
                var completedEnvironment = new Dictionary<string, BinaryLoadedFunctionArtefact>(StringComparer.Ordinal);
                try
                {
                    foreach (var artefact in loadedArtefactStore.Load(SourceRoot, BinaryRoot))
                    {
                        if (string.IsNullOrEmpty(artefact.FunctionKey))
                            continue;
                        // Only artefacts owned by a project other than the StaticUiFrontend
                        // project enter the environment; keys without a name are skipped.
                        if (artefact.DeclarationProjectId is { Length: > 0 } owner
                            && !ProjectMatching.IdsMatchLoose(owner, StaticUiFrontend.Project.Id))
                        {
                            completedEnvironment[artefact.FunctionKey] = artefact;
                        }
                    }
                }
                catch
                {
                    // A load failure clears any partial environment instead of keeping half a set.
                    completedEnvironment.Clear();
                }
                var isolatedArtefactSet = loadedArtefactSet.Combine(
                    new BinaryLoadedFunctionSet(completedEnvironment.Values.ToList()));
                var completedEnvironmentSurface = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                try
                {
                    completedEnvironmentSurface = BuildWorkerLoader.ReadImportedUiSurfaceNativeFragments(BinaryRoot, SourceRoot);
                }
                catch { }

                // Preferred usertype cache heads replace their ordinary index rows. Verify
                // the cached artefact in isolation first; any mismatch safely returns to the
                // ordinary coordinated graph.
                if (TryVerifyPreferredUsertypeTeachingArtefacts(result, projectContext))
                {
                    // Ordinary-file synchronisation is intentionally bypassed, so replay the
                    // identical StudioDesign Web fixups that AddInstalledCacheRoots would have
                    // applied before the ordinary direct-call support catalogue is used below.
                    var snapshot = new System.Diagnostics.Stopwatch();
                    // The timeout doubles as a telemetry switch: with zero, the stopwatch is never
                    // started and no timing is recorded.
                    int timeout = visibleResult.Compile?.ExecutableInterpreter?.EffectiveTimeoutMs ?? 0;
                    if (timeout > 0) snapshot.Restart();
                    StudioDesignWebProvenanceFixup.ArmIfUiCompilationRan(StaticUiFrontend.Project.Output);
                    try
                    {
                        var designOutput = HostBuildPaths.TryResolveProjectOutput(
                            BinaryRoot, null, StaticUiFrontend.Project.Id);
                        StudioDesignWebProvenanceFixup.RetargetLoadsToCachedBinaryIfMissing(
                            BinaryRoot.LocalPath, StaticUiFrontend.Project.Output, designOutput);
                        if (timeout > 0) IncrementApproximateTelemetryByMilliseconds(
                            "SnapshotPrepareDesignProvenance", snapshot.ElapsedMilliseconds);
                    }
                    catch
                    {
                        // Never let best-effort graph-identity repair preempt the ordinary
                        // exact comparison below with a hidden exception.
                    }
                    timeout = visibleResult.Compile?.ExecutableInterpreter?.EffectiveTimeoutMs ?? 0;
                    if (timeout > 0) snapshot.Restart();
                    LocalBinaryCompilationSynchronization.ApplyDesignProvenance(
                        StaticUiFrontend.Project, program, MakeDetachedProvenanceSnapshot());
                    if (timeout > 0) IncrementApproximateTelemetryByMilliseconds(
                        "SnapshotPrepareDesignFunctions", snapshot.ElapsedMilliseconds);
                    // The cached index is accepted only when both isolated verification and the
                    // overlay succeed; otherwise the completed-environment overlay path is used,
                    // as it is when the preferred check fails.
                    if (TryVerifyCachedIsolatedBackendArtefactsWithEnvironment(projectContext?.EffectiveRuntimeTarget,
                            isolatedArtefactSet, completedEnvironmentSurface)
                        && TryOverlayCachedBackendIndex(result, loadedArtefactSet.HitCount, isolatedArtefactSet, completedEnvironmentSurface))
                    {
                        visibleResult = result;
                    }
                    else
                        visibleResult = await OverlayCompletedEnvironmentAsync(
                            visibleResult, loadedArtefactSet,
                            projectContext?.EffectiveRuntimeTarget,
                            ct, completedEnvironmentSurface);
                }
                else
                    visibleResult = await OverlayCompletedEnvironmentAsync(
                        visibleResult, loadedArtefactSet,
                        projectContext?.EffectiveRuntimeTarget,
                        ct, completedEnvironmentSurface);
                var mergedSources = MergeChildSources(programSources,
                    solution.Projects.Where(project =>
                        savedProjects?.FirstOrDefault(saved =>
                            saved.Id == project.Id) is not null).ToList());
                // The result is rebuilt only when merging returned a new map instance.
                if (!ReferenceEquals(mergedSources, programSources))
                {
                    visibleResult = visibleResult with
                    {
                        Compile = visibleResult.Compile with { PreparedSources = mergedSources },
                    };
                }
            }

            visibleResult = MergeCachedTestsForUnchangedSourcesIfApplicable(visibleResult, projectContext, solution);
            visibleResult = MergeAndCacheWebLayoutPreflightResult(visibleResult, projectContext, webLayoutPreparation, overlaySource);
            if (irLoadAnalysis?.Enabled == true)
                visibleResult = NoteObsoleteLoadIndexLiveHints(visibleResult, irLoadAnalysis);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during post-processing returns the tiered result without the overlays,
            // test merge or layout merge.
            return result;
        }

        return visibleResult;
    }

    /// <summary>
    /// Returns the current source map, adding the rendered merged Select for an analysis project.
    /// </summary>
    private async Task<Dictionary<string, string>> EnsureMergedSelectSourceAsync(TelsarenSolution solution, TelsarenProject analysis, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var sources = BuildCurrentSourceMap();

        // The temporary Merged Select-Only System is solely a loaded-content
        // environment for its owning Analysis project. It must never be handed to the
        // ordinary root graph that contains Analysis; that would create a self-cycle.
        if (solution.Projects.Any(p => p.Id != analysis.Id && p.LoadedProjectIds.Contains(analysis.Id, StringComparer.OrdinalIgnoreCase)))
            return sources;

        var merged = await _liveWorkspaceController.MergeSelectAsync(analysis, solution, sources, ct);
        if (merged.Statements.Count == 0)
        {
            InvalidateLoadedArtefacts(); // Eliminates stale environment functions after a failed/no-op analysis refresh.
            return sources;
        }

        SourceFile? sf;
        lock (_sourceFilesLock)
        {
            // Flags are set under the lock. Indexing by analysis.Id throws when the project has no
            // source list.
            sf = _sourceFiles[analysis.Id].FirstOrDefault(s => s.Kind == SourceKind.Module && s.Name.Equals("Select", StringComparison.OrdinalIgnoreCase));
            if (sf is not null) { sf.TemporarilyParsed = true; sf.Origin = SourceOrigin.TelsarenUnited; }
        }
        // With no Select module, the text is written under a SampleSet.select path in the project
        // folder.
        var sourcePath = sf?.FilePath ?? Path.Combine(analysis.ProjectFilePath, "SampleSet.select");
        sources[sourcePath] = _liveWorkspaceController.Render(merged);
        // The same text is also stored under an Id/Select key.
        sources[analysis.Id + "/Select"] = sources[sourcePath];
        return sources;
    }

    private async Task<Dictionary<string, string>> UpdateCurrentSourcesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ResolveRenamesOnProjects();

        var sources = CollectSources();
        await ApplyGeneratedSourceOverlaysAsync(sources, AllProjectsSnapshot, ct);
        return sources;
    }

    private async Task<Dictionary<string, string>> UpdateCurrentSourcesAsync(Dictionary<string, string> mergedSources, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ResolveRenamesOnProjects();

        var sources = CollectSources();
        // Merged entries override existing keys; new keys are added only when absent, except that
        // sidecar and helper pages always overwrite.
        ReplaceAddedSources(sources, mergedSources);
        await ApplyGeneratedSourceOverlaysAsync(sources, AllProjectsSnapshot, ct);
        return sources;
    }

    private static void ReplaceAddedSources(Dictionary<string, string> sources, Dictionary<string, string> mergedSources)
    {
        foreach (var (path, source) in mergedSources)
        {
            if (sources.ContainsKey(path) || StaticUiFrontend.IsSidecarPath(path) || LooksLikeWebHelperPageSource(path))
            {
                sources[path] = source;
                continue;
            }

            sources.TryAdd(path, source);
        }
    }

    /// <summary>
    /// Currently the same as the stable map, including rename resolution.
    /// </summary>
    private Dictionary<string, string> BuildCurrentSourceMap()
    {
        return BuildStableSourceMap();
    }

    private Dictionary<string, string> BuildStableSourceMap()
    {
        ResolveRenamesOnProjects();
        return CollectSources();
    }

}

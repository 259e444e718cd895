/*
 * Schedules background compilation for the editor's active language project and rebuilds the
 * solution navigator tree while keeping each node's expansion. A single generation counter ties
 * each compilation pass together. BeginBackgroundCompilationGeneration raises it and tells the
 * application and canvas compilers to cancel older pending work. Test discovery drops any result
 * whose generation or solution revision has moved on. Application, canvas and test results are
 * kept in separate fields and merged into one diagnostics list by RefreshCombinedLiveDiagnostics.
 * The navigator rebuild records expansion flags under two keys per node, builds fresh nodes,
 * applies default expansion and then restores the recorded flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Compiler;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Starts a new generation before flushing edits and reading sources, so pending work from the
    /// old generation is cancelled before the new sources are gathered. It returns that generation,
    /// or 0 when nothing was scheduled; IsCurrentBackgroundCompilationGeneration never treats 0 as
    /// current.
    /// </summary>
    private long ScheduleBackgroundCompilation(bool flushOpenEdits = true, TimeSpan? compilerDebounce = null)
    {
        if (CurrentSolution is null || _isPreparingSolutionOpening) return 0;
        var project = ResolveEditorLanguageProject();
        if (project is null) return 0;

        CompilationPreparationCount++;
        var generation = BeginBackgroundCompilationGeneration();
        // With flushOpenEdits false, editor buffers are not pushed into the solution, so the
        // sources read next reflect the model as it already stands.
        if (flushOpenEdits) FlushAllEdits();
        // This one compilation object feeds both the application compile and the web canvas
        // preparation below.
        var compilation = CurrentSolution.GetCompilationSourcesWithMap(project);
        ApplyPreparedApplicationCompilation(
            generation, CurrentSolution, project, compilation, compilerDebounce);
        ScheduleCanvasCompilation(generation, CurrentSolution, project, compilerDebounce, compilation);
        ScheduleTestDiscovery(generation, CurrentSolution, project);

        // The nested type map is rebuilt synchronously on every scheduled pass, independent of the
        // background compilers.
        CompletionProvider.UpdateNestedTypeMap(BuildNestedTypeMap(project));
        return generation;
    }

    /// <summary>
    /// Compares the project instance and plugin graph signature with those recorded on the previous
    /// call. When either differs, every cached type-check result, diagnostic list and diagnostic
    /// source map for the application, canvas and test targets is dropped and the completion
    /// context is reset. Otherwise only the built-in API catalog is refreshed. The sources are then
    /// queued on the application compiler with the given debounce.
    /// </summary>
    private void ApplyPreparedApplicationCompilation(
        long generation,
        TelsarenSolution solution,
        TelsarenProject project,
        CompilationSources compilation,
        TimeSpan? compilerDebounce)
    {
        var pluginState = solution.PluginState;
        var pluginGraphSignature = GetPluginGraphSignature(solution, project);
        // ReferenceEquals means a different project instance counts as a change even if it holds
        // the same data.
        var pluginStateChanged = !ReferenceEquals(project, _languageServiceProject) ||
                                 pluginGraphSignature != _languageServicePluginGraphSignature;
        // These are recorded on every call, so the next call compares against this one whether or
        // not anything changed.
        _languageServiceProject = project;
        _languageServicePluginState = pluginState;
        _languageServicePluginGraphSignature = pluginGraphSignature;

        // Receives the new raw sources before they replace _latestRawSources on the next line.
        InvalidateDiagnosticsForChangedSources(compilation.RawSourceByFile);
        _latestSources = compilation.Sources;
        _latestRawSources = compilation.RawSourceByFile;
        _latestNestedSegments = compilation.NestedSegments;
        var builtInApiCatalog = compilation.BuiltInApiCatalog;
        _latestApplicationBuiltInApiCatalog = builtInApiCatalog;
        if (pluginStateChanged)
        {
            _latestApplicationTypeCheckResult = null;
            _latestCanvasTypeCheckResult = null;
            _latestTestTypeCheckResult = null;
            _latestCanvasCompilationSources = null;
            _latestTestCompilationSources = null;
            _latestApplicationDiagnostics = Array.Empty<CompilationError>();
            _latestCanvasDiagnostics = Array.Empty<CompilationError>();
            _latestTestDiagnostics = Array.Empty<CompilationError>();
            // Fresh maps keep case-insensitive file keys, matching the other source maps in this
            // file.
            _latestCanvasDiagnosticSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _latestTestDiagnosticSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            CompletionProvider.ResetCompilationContext(builtInApiCatalog);
            ClearAnalysisDiagnostics();
            ClearPragmas();
        }
        else
            CompletionProvider.UpdateBuiltInApiCatalog(builtInApiCatalog);

        _backgroundCompiler.NotifySourceChanged(
            generation,
            compilation.Sources,
            compilation.RawSourceByFile,
            compilation.NestedSegments,
            compilation.EventHandlerSources,
            builtInApiCatalog,
            compilation.WebLayoutDiagnostics,
            compilerDebounce,
            project.Type.ToCompilationTargetKind());
    }

    /// <summary>
    /// Only WebApp projects get a prepared canvas compilation. Every other project type passes
    /// null, which clears canvas state in SchedulePreparedCanvasCompilation.
    /// </summary>
    private void ScheduleCanvasCompilation(
        long generation,
        TelsarenSolution solution,
        TelsarenProject project,
        TimeSpan? compilerDebounce,
        CompilationSources application)
    {
        var prepared = project.Type == ProjectType.WebApp
            ? WebCanvasClientCompiler.Prepare(solution, project, application)
            : null;
        SchedulePreparedCanvasCompilation(generation, project, compilerDebounce, prepared);
    }

    private void SchedulePreparedCanvasCompilation(
        long generation,
        TelsarenProject project,
        TimeSpan? compilerDebounce,
        WebCanvasClientCompiler.PreparedCompilation? prepared)
    {
        // A missing preparation or one with zero pages cancels pending canvas work and empties all
        // canvas facts.
        if (prepared is null || prepared.Pages.Count == 0)
        {
            // Captured before clearing so the combined diagnostics are refreshed only when
            // something was actually removed.
            var hadCanvasFacts = _latestCanvasDiagnostics.Count > 0 ||
                                  _latestCanvasTypeCheckResult is not null ||
                                  _latestCanvasCompilationSources is not null ||
                                  _latestCanvasDiagnosticSources.Count > 0;
            _canvasBackgroundCompiler.CancelPending(generation);
            _latestCanvasDiagnostics = Array.Empty<CompilationError>();
            _latestCanvasTypeCheckResult = null;
            _latestCanvasCompilationSources = null;
            _latestCanvasDiagnosticSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (hadCanvasFacts) RefreshCombinedLiveDiagnostics();
            return;
        }

        // Wraps the prepared pages in a CompilationSources with empty nested-segment and
        // source-info maps, the canvas client catalog as the built-in API catalog and no layout
        // manifest entries. The preparation errors go in the slot that carries web layout
        // diagnostics for the application compile.
        var canvasCompilation = new CompilationSources(
            prepared.Sources.ToList(),
            new Dictionary<string, string>(prepared.RawSources, StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, List<NestedSourceSegment>>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, CompilationSourceInfo>(StringComparer.OrdinalIgnoreCase),
            prepared.EventHandlerSources,
            Telsaren.WebCanvas.Client.WebCanvasClientCatalog.Catalog,
            Array.Empty<Telsaren.Studio.Models.WebLayout.WebPageLayoutManifestEntry>(),
            prepared.Errors);
        InvalidateDiagnosticsForChangedSources(canvasCompilation.RawSourceByFile);
        _latestCanvasCompilationSources = canvasCompilation;
        _latestCanvasDiagnosticSources = canvasCompilation.RawSourceByFile;
        _canvasBackgroundCompiler.NotifySourceChanged(
            generation,
            canvasCompilation.Sources,
            canvasCompilation.RawSourceByFile,
            canvasCompilation.NestedSegments,
            prepared.EventHandlerSources,
            canvasCompilation.BuiltInApiCatalog,
            prepared.Errors,
            compilerDebounce,
            CompilationTargetKind.Canvas);
    }

    /// <summary>
    /// Cancels any earlier discovery run. Plugin projects and projects with no test-scoped source
    /// clear the test facts and remove the project from the Test Explorer. Otherwise a background
    /// task waits briefly, compiles the tests and posts the results to the UI thread if they are
    /// still current.
    /// </summary>
    private void ScheduleTestDiscovery(long generation, TelsarenSolution solution, TelsarenProject project)
    {
        _testDiscoveryCancellation?.Cancel();
        // The running task already holds its token, so it still sees the cancellation after this
        // source is disposed.
        _testDiscoveryCancellation?.Dispose();
        _testDiscoveryCancellation = null;
        if (project.Type == ProjectType.Plugin ||
            !project.Sources.Any(source => source.BuildScope == SourceBuildScope.Test))
        {
            var hadTestFacts = _latestTestDiagnostics.Count > 0 ||
                                _latestTestTypeCheckResult is not null ||
                                _latestTestCompilationSources is not null ||
                                _latestTestDiagnosticSources.Count > 0;
            if (hadTestFacts)
            {
                _latestTestDiagnostics = Array.Empty<CompilationError>();
                _latestTestTypeCheckResult = null;
                _latestTestCompilationSources = null;
                _latestTestDiagnosticSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            // Runs even when there were no test facts, so the explorer never keeps entries for a
            // project without tests.
            TestExplorer.RemoveProject(project.Id);
            if (hadTestFacts) RefreshCombinedLiveDiagnostics();
            return;
        }

        _testDiscoveryCancellation = new CancellationTokenSource();
        var cancellationToken = _testDiscoveryCancellation.Token;
        // Passing the token to Task.Run means a run cancelled before it starts never executes.
        _ = Task.Run(async () =>
        {
            try
            {
                // Give live compilation a small head start before test discovery.
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
                // Read before compiling, so any edit made during the compile makes the result
                // stale.
                var revision = solution.SolutionRevision;
                var compilation = _testCompilationService.Compile(
                    solution, project, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Checking on the worker avoids posting results that a newer generation or
                // solution edit has already replaced.
                if (generation != Volatile.Read(ref _backgroundCompilationGeneration) ||
                    revision != solution.SolutionRevision)
                {
                    return;
                }

                // Errors and warnings are merged into one array, which
                // RefreshCombinedLiveDiagnostics later combines with the other targets.
                var diagnostics = compilation.Errors.Concat(compilation.Warnings).ToArray();
                Dispatcher.UIThread.Post(() =>
                {
                    // Checked again on the UI thread because a new generation or edit can arrive
                    // between the post and its execution.
                    if (cancellationToken.IsCancellationRequested ||
                        generation != Volatile.Read(ref _backgroundCompilationGeneration) ||
                        revision != solution.SolutionRevision)
                    {
                        return;
                    }

                    _latestTestDiagnostics = diagnostics;
                    _latestTestDiagnosticSources = compilation.CompilationSources.RawSourceByFile;
                    _latestTestTypeCheckResult = compilation.TypeCheckResult;
                    _latestTestCompilationSources = compilation.CompilationSources;
                    // With no manifest, the Test Explorer keeps its previous discovery.
                    if (compilation.Manifest is not null)
                        TestExplorer.UpdateDiscovery(compilation.Manifest);
                    // Re-applied here because the active tab may be a test file whose completion
                    // depends on the results just stored.
                    ApplyCompletionProfileForActiveSource();
                    RefreshCombinedLiveDiagnostics();
                });
            }
            catch (OperationCanceledException)
            {
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Picks the test completion data when the active tab is a test-scoped source and both test
    /// results exist. Otherwise it falls back to the application results. If neither is available,
    /// the completion provider is left as it was.
    /// </summary>
    private void ApplyCompletionProfileForActiveSource()
    {
        if (ActiveTab is ItemTabViewModel sourceTab &&
            sourceTab.SourceFile is { BuildScope: SourceBuildScope.Test } &&
            _latestTestTypeCheckResult is not null &&
            _latestTestCompilationSources is not null)
        {
            CompletionProvider.UpdateBuiltInApiCatalog(
                _latestTestCompilationSources.BuiltInApiCatalog);
            CompletionProvider.UpdateTypeCheckResult(
                _latestTestTypeCheckResult,
                _latestTestCompilationSources.NestedSegments);
            CompletionProvider.UpdateDescriptions(
                BuildDescriptionMap(_latestTestCompilationSources.Sources));
            RebuildCanonicalTypeNames(_latestTestTypeCheckResult);
            RebuildCanonicalMemberNames(_latestTestTypeCheckResult);
            return;
        }

        if (_latestApplicationTypeCheckResult is not null)
        {
            if (_latestApplicationBuiltInApiCatalog is not null)
                CompletionProvider.UpdateBuiltInApiCatalog(_latestApplicationBuiltInApiCatalog);
            CompletionProvider.UpdateTypeCheckResult(_latestApplicationTypeCheckResult, _latestNestedSegments);
            if (_latestSources is not null)
                CompletionProvider.UpdateDescriptions(BuildDescriptionMap(_latestSources));
            RebuildCanonicalTypeNames(_latestApplicationTypeCheckResult);
            RebuildCanonicalMemberNames(_latestApplicationTypeCheckResult);
        }
    }

    /// <summary>
    /// Does nothing while live error checking is off or a run is busy. Raw sources are merged in
    /// the order application, test, canvas, so for a file key present in both the application and
    /// canvas maps, the canvas text wins. Keys are compared case-insensitively.
    /// </summary>
    private void RefreshCombinedLiveDiagnostics()
    {
        if (!_liveErrorChecking || IsRunBusy) return;
        var rawSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_latestRawSources is not null)
            foreach (var entry in _latestRawSources) rawSources[entry.Key] = entry.Value;
        foreach (var entry in _latestTestDiagnosticSources) rawSources[entry.Key] = entry.Value;
        foreach (var entry in _latestCanvasDiagnosticSources) rawSources[entry.Key] = entry.Value;
        ReplaceAnalysisDiagnostics(
            _latestApplicationDiagnostics
                .Concat(_latestCanvasDiagnostics)
                .Concat(_latestTestDiagnostics),
            rawSources);
    }

    /// <summary>
    /// Cancels the editor preparation token without replacing it. The atomic increment gives each
    /// caller a distinct generation even when calls arrive from several threads.
    /// </summary>
    private long BeginBackgroundCompilationGeneration()
    {
        _editorCompilationPreparationCancellation?.Cancel();
        var generation = Interlocked.Increment(ref _backgroundCompilationGeneration);
        // Both compilers discard pending work older than the new generation, so results from
        // superseded sources are never applied.
        _backgroundCompiler.CancelPending(generation);
        _canvasBackgroundCompiler.CancelPending(generation);
        return generation;
    }

    /// <summary>
    /// A volatile read sees increments made on other threads. Generation 0, the value returned when
    /// nothing was scheduled, is never current.
    /// </summary>
    private bool IsCurrentBackgroundCompilationGeneration(long generation)
        => generation > 0 && generation == Volatile.Read(ref _backgroundCompilationGeneration);

    /// <summary>
    /// Starts a generation without scheduling anything, so every in-flight result fails the
    /// current-generation checks.
    /// </summary>
    private long InvalidateBackgroundCompilation() => BeginBackgroundCompilationGeneration();

    internal void CancelBackgroundCompilationForTests()
        => InvalidateBackgroundCompilation();

    /// <summary>
    /// Maps each parent module name to the names of files that declare it, reading shared code
    /// first and then the project. Files without a parent module are skipped. For example, two
    /// files named A and B with parent "Main" give map["Main"] = [A, B]. Keys ignore case, so
    /// "main" and "Main" share one list. A duplicate file name is added twice.
    /// </summary>
    private Dictionary<string, List<string>> BuildNestedTypeMap(TelsarenProject project)
    {
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        void CollectFromFiles(IEnumerable<SourceFile> files)
        {
            foreach (var file in files)
            {
                if (string.IsNullOrEmpty(file.ParentModule)) continue;
                if (!map.TryGetValue(file.ParentModule, out var children))
                {
                    children = [];
                    map[file.ParentModule] = children;
                }
                children.Add(file.Name);
            }
        }
        // With no solution the map comes back empty.
        if (CurrentSolution is null) return map;
        CollectFromFiles(CurrentSolution.SharedCode);
        CollectFromFiles(project.Sources);
        return map;
    }

    /// <summary>
    /// Switches to the navigator and selects the first node found for the file across all roots. It
    /// optionally starts the initial name edit, asks the view to select the node and focuses the
    /// name field. If no node matches, only the tab switch takes effect.
    /// </summary>
    private void SelectAndEditNewNode(SourceFile sourceFile, bool initialNameEdit = false)
    {
        ActiveTab = NavigatorTab;
        foreach (var root in NavigatorNodes)
        {
            var node = FindNodeBySourceFile(root, sourceFile);
            if (node != null)
            {
                SelectedNavigatorNode = node;
                if (initialNameEdit) Inspector.BeginInitialSourceNameEdit();
                SelectNodeRequested?.Invoke(node);
                Inspector.RequestFocusName();
                return;
            }
        }
    }

    private void RebuildNavigator(bool preserveExpansion = true)
    {
        // Expansion must be captured before the Clear below, because capture walks NavigatorNodes.
        // With preserveExpansion false, an empty state leaves only the defaults.
        var expandedState = preserveExpansion ? CaptureNavigatorExpansionState() : new Dictionary<string, bool>();

        NavigatorNodes.Clear();
        if (CurrentSolution is null)
        {
            // Open tab identities are refreshed even when there is no solution, so tabs stop
            // pointing at the old tree.
            RefreshOpenTabIdentities();
            return;
        }

        var solutionNode = new NavigatorNodeViewModel
        {
            Name = CurrentSolution.Name,
            NodeKind = NavigatorNodeKind.SolutionRoot
        };

        var sharedNode = new NavigatorNodeViewModel
        {
            Name = "Shared",
            NodeKind = NavigatorNodeKind.SharedCodeFolder
        };
        // Shared icons are built from shared code alone. Project icons use shared plus project
        // sources as the lookup set.
        var sharedControlIcons = BuildNavigatorControlIconMap(
            CurrentSolution.SharedCode, CurrentSolution.SharedCode);
        BuildFolderTree(sharedNode, CurrentSolution.SharedCode, null, CurrentSolution.EmptySharedFolders,
            sharedControlIcons);
        BuildAssetTree(sharedNode, CurrentSolution.SharedImageAssets, null);
        BuildProjectResourceTree(sharedNode, CurrentSolution.SharedResourceFiles, null);
        BuildPluginTree(sharedNode, null);
        solutionNode.Children.Add(sharedNode);

        BuildSolutionIdeScriptTree(solutionNode);

        // Projects are ordered by name ignoring case, so the tree order doesn't depend on the
        // order of the project list.
        foreach (var project in CurrentSolution.Projects.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            var projectNode = new NavigatorNodeViewModel
            {
                Name = project.Name,
                NodeKind = NavigatorNodeKind.ProjectFolder,
                Project = project,
                IsActiveProject = project == ActiveProject
            };

            var projectControlIcons = BuildNavigatorControlIconMap(
                project.Sources, CurrentSolution.SharedCode.Concat(project.Sources));
            var applicationSources = project.Sources
                .Where(source => source.BuildScope == SourceBuildScope.Application)
                .ToArray();
            var testSources = project.Sources
                .Where(source => source.BuildScope == SourceBuildScope.Test)
                .ToArray();
            BuildFolderTree(projectNode, applicationSources, project, project.EmptyFolders,
                projectControlIcons);
            if (testSources.Length > 0)
            {
                var testsRoot = new NavigatorNodeViewModel
                {
                    Name = "Tests",
                    NodeKind = NavigatorNodeKind.TestsRoot,
                    Project = project,
                    BuildScope = SourceBuildScope.Test
                };
                // A new empty list is passed for empty folders, so a project's empty folders
                // appear only under its application tree.
                BuildFolderTree(testsRoot, testSources, project, new List<string>(),
                    projectControlIcons);
                projectNode.Children.Add(testsRoot);
            }
            BuildAssetTree(projectNode, project.ImageAssets, project);
            BuildProjectResourceTree(projectNode, project.ResourceFiles, project);
            BuildPluginTree(projectNode, project);
            BuildApplicationThemeTree(projectNode, project);

            solutionNode.Children.Add(projectNode);
        }

        // Defaults are applied first so restore can override them. Nodes with no recorded key,
        // such as newly added ones, keep their default.
        ApplyDefaultExpansion(solutionNode);
        RestoreExpansionState(solutionNode, expandedState);

        NavigatorNodes.Add(solutionNode);
        // Builds one colon-joined identity line per definition or designer-markup source across
        // all projects, sorted so list order does not matter. Web designer tabs refresh their
        // navigation definitions only when this text differs ordinally from the last one.
        var catalogue = string.Join(
            "\n",
            CurrentSolution.Projects
                .SelectMany(project => project.Sources
                    .Where(source =>
                        source.Kind is SourceKind.Definition or
                        SourceKind.DesignerMarkup)
                    .Select(source =>
                        project.Id + ":" + source.Id + ":" + source.Name + ":" +
                        source.Namespace + ":" + source.ParentModuleId))
                .OrderBy(identity => identity));
        if (!string.Equals(_navigationDefinitionCatalogue, catalogue, StringComparison.Ordinal))
        {
            _navigationDefinitionCatalogue = catalogue;
            foreach (var tab in OpenTabs.OfType<ItemTabViewModel>().Where(tab => tab.IsWebDesignerFile))
                tab.WebDesigner?.RefreshNavigationDefinitions();
        }
        ApplyGitChangeSnapshotToNavigator();
        // The automatic git refresh starts after the stored snapshot is applied, so the tree shows
        // the previous change state until the new one arrives.
        BeginRefreshGitChangeState(automatic: true);
        RefreshOpenTabIdentities();
    }

    /// <summary>
    /// Selects the active project's node, and raises SelectNodeRequested only when
    /// requestViewSelection is true. Selection is cleared when there is no active project or no
    /// node matches.
    /// </summary>
    private void SelectActiveProjectNavigatorNode(bool requestViewSelection)
    {
        if (ActiveProject is null)
        {
            SelectedNavigatorNode = null;
            return;
        }

        foreach (var root in NavigatorNodes)
        {
            var activeNode = FindNodeByProject(root, ActiveProject);
            if (activeNode != null)
            {
                SelectedNavigatorNode = activeNode;
                if (requestViewSelection)
                    SelectNodeRequested?.Invoke(activeNode);
                return;
            }
        }

        SelectedNavigatorNode = null;
    }

    private Dictionary<string, bool> CaptureNavigatorExpansionState()
    {
        var state = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in NavigatorNodes)
            CaptureNavigatorExpansionState(node, state);
        return state;
    }

    /// <summary>
    /// Each node is stored under its id-based key, overwriting, and under its name-based key
    /// through TryAdd. When two nodes share a name-based key, the first one visited in this
    /// depth-first walk keeps its value.
    /// </summary>
    private static void CaptureNavigatorExpansionState(NavigatorNodeViewModel node, Dictionary<string, bool> state)
    {
        state[GetNavigatorExpansionKey(node)] = node.IsExpanded;
        state.TryAdd(GetLegacyNavigatorExpansionKey(node), node.IsExpanded);
        foreach (var child in node.Children)
            CaptureNavigatorExpansionState(child, state);
    }

    /// <summary>
    /// Expands the solution, IDE scripts, shared, project, tests, asset, resource and plugin roots.
    /// Every other node kind, including folders and leaves, starts collapsed.
    /// </summary>
    private static void ApplyDefaultExpansion(NavigatorNodeViewModel node)
    {
        node.IsExpanded = node.NodeKind is
            NavigatorNodeKind.SolutionRoot or
            NavigatorNodeKind.IdeScriptsRoot or
            NavigatorNodeKind.SharedCodeFolder or
            NavigatorNodeKind.ProjectFolder or
            NavigatorNodeKind.TestsRoot or
            NavigatorNodeKind.AssetRoot or
            NavigatorNodeKind.ResourceRoot or
            NavigatorNodeKind.PluginsRoot;

        foreach (var child in node.Children)
            ApplyDefaultExpansion(child);
    }

    /// <summary>
    /// The id-based key takes precedence. The name-based key is used only when the id-based key has
    /// no entry.
    /// </summary>
    private static void RestoreExpansionState(NavigatorNodeViewModel node, Dictionary<string, bool> state)
    {
        if (state.TryGetValue(GetNavigatorExpansionKey(node), out var expanded) ||
            state.TryGetValue(GetLegacyNavigatorExpansionKey(node), out expanded))
        {
            node.IsExpanded = expanded;
        }

        foreach (var child in node.Children)
            RestoreExpansionState(child, state);
    }

    /// <summary>
    /// Builds the id-based expansion key. Nodes without a project use "shared" in place of a
    /// project id. For example, a shared folder "UI" gives "folder:shared:UI", and the same folder
    /// in project id "p1" gives "folder:p1:UI". Source leaves use the source id alone, so their
    /// state survives moves between folders. Kinds not listed fall back to kind:project:name.
    /// </summary>
    private static string GetNavigatorExpansionKey(NavigatorNodeViewModel node)
    {
        var projectId = node.Project?.Id ?? "shared";
        return node.NodeKind switch
        {
            NavigatorNodeKind.SolutionRoot => "solution",
            NavigatorNodeKind.SharedCodeFolder => "shared",
            NavigatorNodeKind.ProjectFolder => "project-id:" + projectId,
            NavigatorNodeKind.TestsRoot => "tests-root:" + projectId,
            NavigatorNodeKind.Folder => "folder:" + projectId + ":" + node.FolderPath,
            NavigatorNodeKind.AssetRoot => "asset-root:" + projectId,
            NavigatorNodeKind.AssetFolder => "asset-folder:" + projectId + ":" + node.FolderPath,
            NavigatorNodeKind.ImageAssetLeaf => "image:" + projectId + ":" + (node.ImageAsset?.LogicalPath ?? node.Name),
            NavigatorNodeKind.ResourceRoot => "resource-root:" + projectId,
            NavigatorNodeKind.PluginsRoot => "plugins-root:" + projectId,
            NavigatorNodeKind.PluginLeaf => "plugin:" + projectId + ":" + node.PluginPackageId,
            NavigatorNodeKind.ResourceFolder => "resource-folder:" + projectId + ":" + node.FolderPath,
            NavigatorNodeKind.ResourceFileLeaf => "resource:" + projectId + ":" +
                                                  (node.ProjectResourceFile?.RelativePath ?? node.Name),
            NavigatorNodeKind.SourceFileLeaf => "source-id:" + (node.SourceFile?.Id ?? node.Name),
            _ => $"{node.NodeKind}:{projectId}:{node.Name}"
        };
    }

    /// <summary>
    /// Builds the second key from project and file names rather than ids. Shared nodes get an empty
    /// project name, so a shared folder "UI" gives "folder::UI". Renaming a project changes these
    /// keys but not the id-based ones. The solution root key includes the solution name.
    /// </summary>
    private static string GetLegacyNavigatorExpansionKey(NavigatorNodeViewModel node)
    {
        var projectName = node.Project?.Name ?? "";
        return node.NodeKind switch
        {
            NavigatorNodeKind.SolutionRoot => "solution:" + node.Name,
            NavigatorNodeKind.SharedCodeFolder => "shared",
            NavigatorNodeKind.ProjectFolder => "project:" + projectName,
            NavigatorNodeKind.TestsRoot => "tests-root:" + projectName,
            NavigatorNodeKind.Folder => "folder:" + projectName + ":" + node.FolderPath,
            NavigatorNodeKind.AssetRoot => "asset-root:" + projectName,
            NavigatorNodeKind.AssetFolder => "asset-folder:" + projectName + ":" + node.FolderPath,
            NavigatorNodeKind.ImageAssetLeaf => "image:" + projectName + ":" + (node.ImageAsset?.LogicalPath ?? node.Name),
            NavigatorNodeKind.ResourceRoot => "resource-root:" + projectName,
            NavigatorNodeKind.PluginsRoot => "plugins-root:" + projectName,
            NavigatorNodeKind.PluginLeaf => "plugin:" + projectName + ":" + node.PluginPackageId,
            NavigatorNodeKind.ResourceFolder => "resource-folder:" + projectName + ":" + node.FolderPath,
            NavigatorNodeKind.ResourceFileLeaf => "resource:" + projectName + ":" +
                                                  (node.ProjectResourceFile?.RelativePath ?? node.Name),
            NavigatorNodeKind.SourceFileLeaf => "source:" + projectName + ":" + (node.SourceFile?.Name ?? node.Name),
            _ => $"{node.NodeKind}:{projectName}:{node.Name}"
        };
    }
}

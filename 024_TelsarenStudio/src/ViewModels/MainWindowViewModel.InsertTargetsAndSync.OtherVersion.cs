/*
 * Decides where new or pasted sources may go in the navigator tree, keeps breakpoints, watchpoints
 * and watches in step with the solution model, and drives the compile and background-checking
 * paths. Each insert-target resolver maps the selected navigator node to an InsertTarget, which
 * holds a collection, a project, a folder, a module name and id, a namespace and a build scope.
 * Without a usable node, most resolvers fall back to the active project, and the Can* properties
 * combine a resolver with the read-only check. The Load and Sync methods copy debugger state
 * between the view-model collections and CurrentSolution in opposite directions.
 * CompileAndGetErrorsAsync serializes full builds through _compileScheduler. Editor edits restart
 * two debounce timers, and their ticks start background preparation that is discarded if the
 * solution, its revision or the compilation generation changed meanwhile.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Automation;
using Telsaren.DebugProtocol;
using Telsaren.WorkerProtocol;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Classifies a parsed source by its type keyword and inherits clause. A class's kind depends
    /// on an exact, case-insensitive match of the whole inherits clause; for example, "Class"
    /// inheriting "window" gives CustomWindow, and any other base gives plain Class.
    /// </summary>
    private static SourceKind? InferClipboardSourceKind(ParsedSourceFile parsed)
    {
        if (parsed.TypeKeyword.Equals("Class", StringComparison.OrdinalIgnoreCase))
        {
            if (parsed.InheritsClause?.Equals("MobilePage", StringComparison.OrdinalIgnoreCase) == true)
                return SourceKind.CustomMobilePage;
            if (parsed.InheritsClause?.Equals("Window", StringComparison.OrdinalIgnoreCase) == true)
                return SourceKind.CustomWindow;
            if (parsed.InheritsClause?.Equals("ContainerControl", StringComparison.OrdinalIgnoreCase) == true)
                return SourceKind.Container;
            return SourceKind.Class;
        }

        // Keywords other than module, interface and enum give null, which callers treat as an
        // unrecognized kind.
        return parsed.TypeKeyword.ToLowerInvariant() switch
        {
            "module" => SourceKind.Module,
            "interface" => SourceKind.Interface,
            "enum" => SourceKind.Enumeration,
            _ => null,
        };
    }

    /// <summary>
    /// Builds starting layout markup for visual kinds. Container ignores the name, and every
    /// non-visual kind gets null.
    /// </summary>
    private static string? CreateDefaultNavigatorClipboardLayout(SourceKind kind, string name) => kind switch
    {
        SourceKind.CustomWindow => $"""<Window width="800" height="600" title="{name}" />""",
        SourceKind.Container => """<Container width="300" height="200" />""",
        SourceKind.MenuBar => $"""<MenuBar name="{name}" />""",
        SourceKind.Toolbar => $"""<Toolbar name="{name}" />""",
        SourceKind.CustomWebPage => Telsaren.Studio.Models.WebPageLayoutFactory.CreateEmpty(name),
        SourceKind.WebContainer => WebContainerDefinition.CreateLayout(),
        SourceKind.WebNavigation => WebNavigationDefinition.CreateLayout(name),
        _ => null,
    };

    /// <summary>
    /// The order of checks matters. Mobile and web kinds go to their dedicated resolvers before the
    /// generic rules. A Library project with nothing selected accepts only logic kinds. Desktop
    /// visuals are checked last, against the final target.
    /// </summary>
    private InsertTarget? GetNavigatorPasteTarget(SourceKind pastedKind)
    {
        if (CurrentSolution is null)
            return null;

        var selected = SelectedNavigatorNode;
        if (pastedKind == SourceKind.CustomMobilePage)
            return GetMobilePageInsertTarget(selected);

        if (pastedKind is SourceKind.CustomWebPage or SourceKind.WebContainer or SourceKind.WebNavigation)
            return GetWebPageInsertTarget(selected);
        // With no node selected, GetInsertTarget would fall back to the active project, so a
        // Library project would otherwise accept visual kinds, including Container, this way.
        if (selected == null && ActiveProject?.Type == ProjectType.Library
            && pastedKind is not (SourceKind.Class or SourceKind.Module or SourceKind.Interface or SourceKind.Enumeration))
            return null;

        var target = GetInsertTarget(selected);
        if (target is null)
            return null;

        // When a non-logic kind is pasted on a module leaf, the target is rebuilt as the module's
        // folder. The rebuild clears the module name and id that GetInsertTarget fills in for
        // module leaves and takes the module's inherited namespace.
        if (pastedKind is not (SourceKind.Class or SourceKind.Module or SourceKind.Interface or SourceKind.Enumeration or SourceKind.Container)
            && selected?.NodeKind == NavigatorNodeKind.SourceFileLeaf
            && selected.SourceFile is { Kind: SourceKind.Module } module)
        {
            target = new InsertTarget(target.Value.Collection, target.Value.Project, module.Folder, "", "", GetInheritedNamespace(module), module.BuildScope);
        }
        // Window, MenuBar, Toolbar and Container are refused wherever CanInsertDesktopSourceAt
        // fails, such as tests scope or a non-Desktop project.
        if (pastedKind is (SourceKind.CustomWindow or SourceKind.MenuBar or SourceKind.Toolbar or SourceKind.Container)
            && !CanInsertDesktopSourceAt(target.Value))
            return null;

        return target;
    }

    private InsertTarget? GetInsertTarget()
    {
        return GetInsertTarget(SelectedNavigatorNode);
    }

    /// <summary>
    /// Returns null only when there is no solution, or when neither the node nor the active project
    /// gives a target. Unhandled node kinds, and ProjectFolder or TestsRoot nodes without a
    /// project, fall through to the active project in Normal scope.
    /// </summary>
    private InsertTarget? GetInsertTarget(NavigatorNodeViewModel? node)
    {
        if (CurrentSolution is null)
            return null;

        if (node != null)
            switch (node.NodeKind)
            {
                case NavigatorNodeKind.SharedCodeFolder:
                    return new InsertTarget(CurrentSolution.SharedCode, null, "", "", "", "", SourceBuildScope.Normal);

                case NavigatorNodeKind.Folder:
                    // A folder without a project belongs to shared code, which always builds in
                    // Normal scope.
                    if (node.Project is null)
                        // Shared code folder
                        return new InsertTarget(CurrentSolution.SharedCode, null, node.FolderPath, "", "", "", SourceBuildScope.Normal);
                    // The folder's own build scope is carried forward, so items added under a
                    // tests folder stay in the Tests scope.
                    return new InsertTarget(node.Project.Sources, node.Project, node.FolderPath, "", "", "", node.BuildScope);

                // A module leaf yields a target that carries the module's name and id. Shared code
                // ignores the file's build scope, while a project keeps it.
                case NavigatorNodeKind.SourceFileLeaf:
                    // Shared code file
                    if (node.Project is null && node.SourceFile?.Kind == SourceKind.Module)
                        return new InsertTarget(CurrentSolution.SharedCode, null, node.SourceFile.Folder, node.SourceFile.Name, node.SourceFile.Id, "", SourceBuildScope.Normal);
                    if (node.Project is not null && node.SourceFile?.Kind == SourceKind.Module)
                    {
                        return new InsertTarget(node.Project.Sources, node.Project,
                            node.SourceFile.Folder, node.SourceFile.Name, node.SourceFile.Id,
                            "", node.SourceFile.BuildScope);
                    }
                    // A non-module leaf targets the file's folder. It inherits the file's
                    // namespace, or "" when the file sits in a parent module.
                    if (node.Project is not null)
                    {
                        return new InsertTarget(node.Project.Sources, node.Project, node.SourceFile?.Folder ?? "", "", "",
                            GetInheritedNamespace(node.SourceFile), node.SourceFile?.BuildScope ?? SourceBuildScope.Normal);
                    }
                    return new InsertTarget(CurrentSolution.SharedCode, null, node.SourceFile?.Folder ?? "", "", "",
                        GetInheritedNamespace(node.SourceFile), SourceBuildScope.Normal);

                case NavigatorNodeKind.ProjectFolder:
                    if (node.Project is not null)
                        return new InsertTarget(node.Project.Sources, node.Project, "", "", "", "", SourceBuildScope.Normal);
                    // Falling out of the switch leads to the active-project fallback below.
                    break;

                case NavigatorNodeKind.TestsRoot:
                    if (node.Project is not null)
                        return new InsertTarget(node.Project.Sources, node.Project, "", "", "", "", SourceBuildScope.Tests);
                    break;
            }

        // No node selected or unhandled kind — use active project
        if (ActiveProject is not null)
            return new InsertTarget(ActiveProject.Sources, ActiveProject, "", "", "", "", SourceBuildScope.Normal);

        return null;
    }

    private InsertTarget? GetEnumerationSourceInsertTarget()
    {
        return GetEnumerationSourceInsertTarget(SelectedNavigatorNode);
    }

    /// <summary>
    /// Stricter than GetInsertTarget. Source-file leaves and any other unlisted kind return null
    /// instead of falling back, and the active project is used only when no node is selected.
    /// </summary>
    private InsertTarget? GetEnumerationSourceInsertTarget(
        NavigatorNodeViewModel? node)
    {
        if (CurrentSolution is null)
            return null;

        if (node != null)
        {
            switch (node.NodeKind)
            {
                case NavigatorNodeKind.SharedCodeFolder:
                    return new InsertTarget(CurrentSolution.SharedCode, null, "", "", "", "", SourceBuildScope.Normal);

                case NavigatorNodeKind.ProjectFolder:
                    if (node.Project is not null)
                        return new InsertTarget(node.Project.Sources, node.Project, "", "", "", "", SourceBuildScope.Normal);
                    break;

                case NavigatorNodeKind.TestsRoot:
                    if (node.Project is not null)
                        return new InsertTarget(node.Project.Sources, node.Project, "", "", "", "", SourceBuildScope.Tests);
                    break;

                case NavigatorNodeKind.Folder:
                    if (node.Project is null)
                        return new InsertTarget(CurrentSolution.SharedCode, null, node.FolderPath, "", "", "", SourceBuildScope.Normal);
                    if (node.Project is not null)
                        return new InsertTarget(node.Project.Sources, node.Project, node.FolderPath, "", "", "", node.BuildScope);
                    break;
            }

            // A selected node that matched no case rejects the insert outright.
            return null;
        }

        if (ActiveProject is null)
            return null;

        return new InsertTarget(ActiveProject.Sources, ActiveProject, "", "", "", "", SourceBuildScope.Normal);
    }

    internal bool CanAddEnumerationSourceAt(NavigatorNodeViewModel? node)
    {
        return !IsSolutionReadOnly && GetEnumerationSourceInsertTarget(node).HasValue;
    }

    private InsertTarget? GetWebPageInsertTarget()
    {
        if (CurrentSolution is null)
            return null;
        return GetWebPageInsertTarget(SelectedNavigatorNode);
    }

    /// <summary>
    /// Web items go only into Web projects. Folders must be in Normal scope. File leaves must be
    /// non-module, Normal scope and not inside a parent module, and then resolve to the file's
    /// folder.
    /// </summary>
    private InsertTarget? GetWebPageInsertTarget(NavigatorNodeViewModel? node)
    {
        if (CurrentSolution is null)
            return null;

        if (node != null)
        {
            switch (node.NodeKind)
            {
                case NavigatorNodeKind.ProjectFolder:
                    if (node.Project?.Type == ProjectType.Web)
                        return new InsertTarget(node.Project.Sources, node.Project, "", "", "", "", SourceBuildScope.Normal);
                    break;

                case NavigatorNodeKind.Folder:
                    if (node.Project?.Type == ProjectType.Web && node.BuildScope == SourceBuildScope.Normal)
                        return new InsertTarget(node.Project.Sources, node.Project, node.FolderPath, "", "", "", SourceBuildScope.Normal);
                    break;

                case NavigatorNodeKind.SourceFileLeaf:
                    if (node.Project?.Type == ProjectType.Web &&
                        node.SourceFile is { Kind: not SourceKind.Module, BuildScope: SourceBuildScope.Normal } sourceFile &&
                        string.IsNullOrWhiteSpace(sourceFile.ParentModule) &&
                        string.IsNullOrWhiteSpace(sourceFile.ParentModuleId))
                    {
                        return new InsertTarget(node.Project.Sources, node.Project, sourceFile.Folder, "", "", "", SourceBuildScope.Normal);
                    }
                    break;
            }

            return null;
        }

        // This is also true when ActiveProject is null, so past this check the active project
        // exists and is a Web project.
        if (ActiveProject?.Type != ProjectType.Web)
            return null;

        return new InsertTarget(ActiveProject.Sources, ActiveProject, "", "", "", "", SourceBuildScope.Normal);
    }

    internal bool CanAddWebPageAt(NavigatorNodeViewModel? node)
    {
        return !IsSolutionReadOnly && GetWebPageInsertTarget(node).HasValue;
    }

    public bool CanAddWebPage => !IsSolutionReadOnly && GetWebPageInsertTarget().HasValue;

    /// <summary>
    /// Request handlers reuse the web page placement rules.
    /// </summary>
    internal bool CanAddWebRequestHandlerAt(NavigatorNodeViewModel? node)
    {
        return !IsSolutionReadOnly && GetWebPageInsertTarget(node).HasValue;
    }

    public bool CanAddWebRequestHandler => !IsSolutionReadOnly && GetWebPageInsertTarget().HasValue;

    /// <summary>
    /// A null project means shared code.
    /// </summary>
    private bool CanInsertDesktopSourceAt(InsertTarget target)
    {
        // Automated tests are compiled in a shared Tests workspace. Keep them
        // project-owned as logic sources rather than exposing visual purposes
        // such as Window, Menu Bar, Toolbar, or Container.
        if (target.BuildScope == SourceBuildScope.Tests)
            return false;

        // Shared code accepts desktop visuals only when the solution has at least one project and
        // every project is Desktop. The Count check is needed because All returns true on an empty
        // list. For example, a Desktop plus Web solution refuses them.
        return target.Project == null
            ? CurrentSolution is not null && CurrentSolution.Projects.Count > 0 && CurrentSolution.Projects.All(project => project.Type == ProjectType.Desktop)
            : target.Project.Type == ProjectType.Desktop;
    }

    /// <summary>
    /// Runs the generic resolution first, then drops any target that fails the desktop rule.
    /// </summary>
    private InsertTarget? GetDesktopSourceInsertTarget(NavigatorNodeViewModel? node)
    {
        var target = GetInsertTarget(node);
        return target is not null && CanInsertDesktopSourceAt(target.Value) ? target : null;
    }

    private InsertTarget? GetDesktopSourceInsertTarget()
        => GetDesktopSourceInsertTarget(SelectedNavigatorNode);

    internal bool CanAddDesktopSourceAt(NavigatorNodeViewModel? node)
        => !IsSolutionReadOnly && GetDesktopSourceInsertTarget(node).HasValue;

    public bool CanAddDesktopSource => !IsSolutionReadOnly && GetDesktopSourceInsertTarget().HasValue;

    /// <summary>
    /// Sources inside a parent module, by either id or name, pass on an empty namespace. Top-level
    /// files pass on their own.
    /// </summary>
    private static string? GetInheritedNamespace(SourceFile? sourceFile)
    {
        if (sourceFile is null
            || !string.IsNullOrWhiteSpace(sourceFile.ParentModuleId)
            || !string.IsNullOrWhiteSpace(sourceFile.ParentModule))
        {
            return "";
        }

        return sourceFile.Namespace;
    }

    /// <summary>
    /// Only the four logic kinds carry namespace metadata; Container and the visual kinds do not.
    /// </summary>
    private static bool SupportsNamespaceMetadata(SourceKind kind)
        => kind is SourceKind.Module or SourceKind.Class or SourceKind.Interface or SourceKind.Enumeration;

    /// <summary>Controls Insert menu state. Enabled when any valid project/folder/shared code is selected.</summary>
    public bool CanInsertItem => !IsSolutionReadOnly && GetInsertTarget() is not null;

    /// <summary>Controls Add Unit Test menu state.</summary>
    public bool CanAddUnitTest => !IsSolutionReadOnly
        && (SelectedNavigatorNode?.Project ?? ActiveProject) is not null;

    /// <summary>
    /// The asset and resource flags follow the same pattern: they are enabled only when the
    /// solution is writable and their resolver finds a target.
    /// </summary>
    public bool CanAddImageAssets => !IsSolutionReadOnly && GetImageAssetInsertTarget().HasValue;

    public bool CanAddProjectResources => !IsSolutionReadOnly && GetProjectResourceInsertTarget().HasValue;

    /// <summary>
    /// Rebuilds the solution's breakpoint map from _breakpoints. Files with no entries are left
    /// out, and each remaining per-file dictionary is copied, so later edits to _breakpoints do not
    /// reach the solution's copy.
    /// </summary>
    private void SyncBreakpointsToSolution()
    {
        if (CurrentSolution == null) return;
        CurrentSolution.Breakpoints.Clear();
        foreach (var (filePath, fileBreakpoints) in _breakpoints)
        {
            if (fileBreakpoints.Count > 0)
                CurrentSolution.Breakpoints[filePath] = new Dictionary<int, string>(fileBreakpoints);
        }
    }

    private void LoadWatchpointsFromSolution(TelsarenSolution solution)
    {
        // Handlers are detached before clearing, so discarded entries no longer report changes.
        foreach (var watchpoint in Watchpoints)
            watchpoint.PropertyChanged -= OnWatchpointEntryPropertyChanged;
        Watchpoints.Clear();
        foreach (var spec in solution.Watchpoints)
        {
            // Specs missing an expression or an expected expression are skipped. A blank id gets a
            // new 32-hex-digit GUID, and a blank name falls back to the expression.
            if (string.IsNullOrWhiteSpace(spec.Expression) || string.IsNullOrWhiteSpace(spec.ExpectedExpression))
                continue;
            var entry = new WatchpointEntry(
                string.IsNullOrWhiteSpace(spec.Id) ? Guid.NewGuid().ToString("N") : spec.Id,
                string.IsNullOrWhiteSpace(spec.Name) ? spec.Expression : spec.Name,
                spec.Expression,
                spec.ExpectedExpression,
                spec.IsEnabled);
            // Change notification is held back per entry and raised once after the loop.
            AddWatchpointEntry(entry, raiseChanged: false);
        }
        NotifyWatchpointStateChanged();
    }

    private void SyncWatchpointsToSolution()
    {
        if (CurrentSolution == null)
            return;

        CurrentSolution.Watchpoints.Clear();
        // Replaces, rather than merges, the solution's watchpoints with freshly built specs.
        foreach (var spec in CreateWatchpointSpecs())
            CurrentSolution.Watchpoints.Add(spec);
    }

    private void LoadWatchesFromSolution(TelsarenSolution solution)
    {
        Watches.Clear();
        // Ids must be unique under ordinal comparison. A blank or repeated id is replaced by fresh
        // GUIDs until one is unused; for example, two specs with id "a" keep "a" for the first and
        // give the second a GUID.
        var usedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var spec in solution.Watches)
        {
            // Skipped specs do not reserve their ids.
            if (string.IsNullOrWhiteSpace(spec.Expression))
                continue;

            var id = spec.Id;
            if (string.IsNullOrWhiteSpace(id) || !usedIds.Add(id))
            {
                do
                {
                    id = Guid.NewGuid().ToString("N");
                } while (!usedIds.Add(id));
            }

            Watches.Add(new WatchExpressionEntry(id, spec.Expression));
        }

        NotifyWatchStateChanged();
    }

    private void SyncWatchesToSolution()
    {
        if (CurrentSolution == null)
            return;

        CurrentSolution.Watches.Clear();
        // Only watches with a non-blank expression are written back, with their ids unchanged.
        foreach (var watch in Watches.Where(watch => !string.IsNullOrWhiteSpace(watch.Expression)))
        {
            CurrentSolution.Watches.Add(new WatchExpressionSpec
            {
                Id = watch.Id,
                Expression = watch.Expression,
            });
        }
    }

    /// <summary>Flush all open code editors to their source files.</summary>
    private void FlushAllEdits()
    {
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>())
            tab.FlushEdits();
    }

    /// <summary>
    /// Sets the structural flag before recomputing dirty state, so the recomputation sees it.
    /// </summary>
    internal void MarkAutomationStructureChanged() { _structureDirty = true; UpdateDirtyState(); }
internal void PushUndoAction(IUndoAction action) => _undoManager.Push(action);
/// <summary>
/// Automation actions are coalesced under the invocation's id and description until
/// EndAutomationUndoGroup closes that id.
/// </summary>
internal void PushAutomationUndoAction(IUndoAction action, AutomationInvocationContext invocation)
    => _undoManager.PushCoalesced(action, invocation.InvocationId, invocation.UndoDescription);
internal void EndAutomationUndoGroup(AutomationInvocationContext invocation)
    => _undoManager.EndCoalescingGroup(invocation.InvocationId);
internal string NextGlobalUndoDescription => _undoManager.NextUndoDescription;

/// <summary>
/// Resumes the ordinary request/build pipeline and waits for an exact
/// translated compilation result. Automation uses this instead of scraping the
/// panel's bounded, relevance-filtered log after a shared test helper enters
/// the Test workspace. Only one full compile may be live at a time; the deferred
/// package is always flushed by FlushPendingSave before returning.
/// </summary>
internal async Task<List<CompilationError>> CompileAndGetErrorsAsync(CancellationToken ct = default)
{
    // This throw happens before the try, so a missing solution faults the returned task instead of
    // becoming an error entry.
    var sol = CurrentSolution
        ?? throw new InvalidOperationException(Msg.NoSolution);

    // True only while this call holds _compileScheduler. It is set after WaitAsync succeeds, so
    // the finally releases only what was acquired.
    var swapping = false;
    try
    {
        ct.ThrowIfCancellationRequested();
        await _compileScheduler.WaitAsync(ct);
        swapping = true;
        try
        {
            var compilation = await PrepareCompilationSessionAsync(sol, ct);

            int remaining;
            try
            {
                // Earlier debug sessions must stop first. Any process left running, or a failed
                // shutdown, becomes a single error and no compile runs.
                remaining = await _debugSessionSwapper!.TerminateAsync(ct);
                if (remaining > 0)
                    return [new CompilationError(
                        $"Cannot run: {remaining} previous debug session process(es) did not stop.",
                        0,
                        0,
                        "")];
            }
            catch (Exception ex)
            {
                return [new CompilationError(
                    $"Cannot run: previous debug session did not shut down cleanly: {ex.Message}",
                    0, 0, "")];
            }

            // Cancellation is checked by the shared package builder only before
            // package generation starts, and PreparedCompilationSession does not
            // expose a way to request cancellation after that. Once an accepted
            // build begins, keep the topology and generated artifacts together
            // unconditionally so a caller abort cannot expose a stale runtime.
            List<CompilationError> errors;
            try
            {
                // The flush sits in a finally, so the pending save is written even when
                // compilation throws.
                errors = await compilation.CompileWithErrorsAsync(CancellationToken.None);
            }
            finally
            {
                await compilation.FlushPendingSaveAsync(CancellationToken.None);
            }

            DiagnosticCount = errors.Count;
            // Launch preparation starts while the scheduler is still held. The scheduler is
            // released before that preparation is awaited, so the next compile can begin while it
            // runs. Clearing swapping first stops the finally from releasing a second time.
            var heavyPreparation = PreparePreparedRuntimeLaunchDuringSwap(compilation, CancellationToken.None);
            swapping = false;
            _compileScheduler.Release();
            await heavyPreparation;
            return errors;
        }
        finally
        {
            if (swapping)
                _compileScheduler.Release();
        }
    }
    catch (OperationCanceledException) when (ct.IsCancellationRequested)
    {
        return [new CompilationError("Cancelled before it could start.", 0, 0, "")];
    }
    catch (Exception ex)
    {
        return [new CompilationError(ex.Message, 0, 0, "")];
    }
}

    /// <summary>
    /// The full change path does its work at once, so both debounce timers are stopped to avoid a
    /// duplicate pass. Cached diagnostic raw sources are cleared here.
    /// </summary>
    public void NotifySourceChanged()
    {
        _editorCompilationPreparationTimer.Stop();
        _editorGitRefreshTimer.Stop();
        RefreshDeferredSourceMetadata();
        ScheduleBackgroundCompilation(clearDiagnosticRawSources: true);
        this.RefreshNavigatorControlIcons();
        BeginRefreshGitChangeState(updateFileStatuses: true);
    }

    /// <summary>Called after user edits source code for immediate structural cache invalidation without running the full build.</summary>
    internal void NotifyEditorTextChanged(SourceFile sourceFile)
    {
        // Starting a new generation makes in-flight preparations treat themselves as stale.
        ArgumentNullException.ThrowIfNull(sourceFile);
        if (CurrentSolution == null)
            return;

        var generation = BeginBackgroundCompilationGeneration();
        // Invalidates a file's diagnostics at most once, and only when its cached raw source
        // differs from its current code. A file with no cached source is marked, but nothing is
        // invalidated.
        if (_diagnosticRawSourceByFile.Count > 0 && AnalysisErrors.Count > 0 && !_invalidatedEditorDiagnosticSources.Contains(sourceFile))
        {
            var key = GetSourceNavigationKey(sourceFile);
            if (!_diagnosticRawSourceByFile.TryGetValue(key, out var rawSource)
                || !string.Equals(rawSource, sourceFile.Code, StringComparison.Ordinal))
            {
                _invalidatedEditorDiagnosticSources.Add(sourceFile);
                if (rawSource is not null)
                    InvalidateDiagnosticsForSources(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { key });
            }
        }
        // Stopping and then starting each timer restarts its interval, so a burst of keystrokes
        // leads to one tick.
        _testDiscoveryCancellation?.Cancel();
        _editorCompilationPreparationTimer.Stop();
        _editorCompilationPreparationTimer.Start();
        _editorGitRefreshTimer.Stop();
        _editorGitRefreshTimer.Start();
    }

    private void OnEditorCompilationPreparationTimerTick(object? sender, EventArgs e)
    {
        // Each tick is one-shot, and it is skipped after disposal or once the solution is closed.
        _editorCompilationPreparationTimer.Stop();
        if (_disposed || CurrentSolution is null) return;
        if (_editorSourceMetadataRefreshPending)
        {
            RefreshDeferredSourceMetadata();
            this.RefreshNavigatorControlIcons();
        }
        // The preparation is not awaited; it reports its own failures.
        _ = PrepareEditorCompilationAsync();
    }

    private void OnEditorGitRefreshTimerTick(object? sender, EventArgs e)
    {
        _editorGitRefreshTimer.Stop();
        if (_disposed || CurrentSolution is null) return;
        // This lighter refresh leaves per-file statuses untouched.
        BeginRefreshGitChangeState(updateFileStatuses: false);
    }

    /// <summary>Called after an in-memory automation edit without launching the GUI editor's asynchronous checker.</summary>
    internal void NotifyAutomationSourceChanged()
    {
        _editorCompilationPreparationTimer.Stop();
        _editorGitRefreshTimer.Stop();
        RefreshDeferredSourceMetadata();
        // Unlike NotifySourceChanged, cached diagnostic raw sources are kept.
        ScheduleBackgroundCompilation(clearDiagnosticRawSources: false);
        this.RefreshNavigatorControlIcons();
        BeginRefreshGitChangeState(updateFileStatuses: true);
    }

    /// <summary>Number of off-thread editor preparations that reached the shared pipeline; used by integration tests.</summary>
    internal int CompilationPreparationCount { get; private set; }

    /// <summary>
    /// A snapshot is captured on the calling thread and prepared on the thread pool.
    /// </summary>
    private async Task PrepareEditorCompilationAsync(CancellationToken openingToken = default)
    {
        var solution = CurrentSolution;
        var project = ResolveEditorLanguageProject();
        if (solution is null || project is null)
            return;

        var generation = BeginBackgroundCompilationGeneration();
        var revision = solution.SolutionRevision;
        var snapshot = EditorCompilationSnapshot.Capture(solution, project, false);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(openingToken);
        // The token source is published so other code can cancel it. The using disposes it when
        // the method ends.
        _editorCompilationPreparationCancellation = cancellation;
        var token = cancellation.Token;
        var prepare = PrepareEditorCompilation;
        CompilationPreparationCount++;
        try
        {
            // WaitAsync ends the await on cancellation even if the background work is still
            // running.
            var (sources, canvasCompilation) = await Task.Run(() => prepare(snapshot, token), token).WaitAsync(token);
            // Results are applied only if nothing moved on: not disposed, not cancelled, the same
            // solution instance and revision, and a current generation.
            if (_disposed
                || token.IsCancellationRequested
                || !ReferenceEquals(solution, CurrentSolution)
                || revision != solution.SolutionRevision
                || !IsCurrentBackgroundCompilationGeneration(generation))
                return;

            ApplyPreparedApplicationCompilation(generation, solution, project, sources, EditorCompilerDebounce);
            SchedulePreparedCanvasCompilation(generation, project, EditorCompilerDebounce, canvasCompilation);
            ScheduleTestDiscovery(generation, solution, project);
            CompletionProvider.UpdateNestedTypeMap(BuildNestedTypeMap(project));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures are shown only for the current generation, so stale runs stay silent.
            if (!_disposed && IsCurrentBackgroundCompilationGeneration(generation))
                StatusText = $"Background checking failed: {ex.Message}";
        }
        finally
        {
            // The field is cleared only if it still holds this run's source, since a newer run may
            // have replaced it.
            if (ReferenceEquals(_editorCompilationPreparationCancellation, cancellation))
                _editorCompilationPreparationCancellation = null;
        }
    }
}

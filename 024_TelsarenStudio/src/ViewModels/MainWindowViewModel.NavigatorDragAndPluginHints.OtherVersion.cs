/*
 * Runs a managed iOS toolchain action with progress, cancellation and state notifications; copies
 * and moves navigator source items and folders by drag, clipboard and direct calls; and loads a
 * plugin library inventory that adds hints to diagnostics. Every transfer follows one path:
 * validate the node, take a snapshot, resolve a destination, let NavigatorTransferPlanner.Prepare
 * build a plan, then ApplyNavigatorTransfer runs it as an undoable action. The Can* methods build
 * the same plan and only read HasChanges. Drag contexts hold the solution instance and revision,
 * so a drag goes stale once either changes. Concurrent inventory loads share one task, and the
 * result goes into _pluginTypeHintInventory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    [RelayCommand(CanExecute = nameof(CanManageMobileToolchains))]
    private async Task ManageMobileIosSupportAsync(string actionName)
    {
        // The guard is checked again because the command can be executed directly. Enum.TryParse
        // also accepts numeric text such as "42", which is why Enum.IsDefined must reject values
        // with no named member.
        if (!CanManageMobileToolchains
            || !Enum.TryParse(actionName, out MobileToolchainAction action)
            || !Enum.IsDefined(action))
            return;
        // The token source is set before the notifications and cleared in finally, so the same
        // notifications run at both ends of the action and any bound state is re-evaluated each
        // time.
        _mobileSetupActionCancellation = new CancellationTokenSource();
        OnPropertyChanged(nameof(MobileSetupActionRunning));
        NotifyMobilePreviewStates();
        NotifyBuildPublishStatesChanged();
        ManageMobileIosSupportCommand.NotifyCanExecuteChanged();
        CancelMobileSetupActionCommand.NotifyCanExecuteChanged();
        MobileSetupActionProgress = "Checking iOS support…";
        try
        {
            // The first report value detected under "xcode.path" wins. If no report has one, the
            // saved Xcode developer path is used, and if that is null too, an empty string is
            // passed.
            var xcodePath = _mobileHostReports.Values
                   .Select(report => report.DetectedValues.GetValueOrDefault("xcode.path"))
                   .FirstOrDefault(path => path is not null)
               ?? _preferences.MobileHostXcodeDeveloperPath ?? "";
            await MobileHostReadiness.ManagedToolchains.RunAsync(action, xcodePath,
                new Progress<string>(line =>
                {
                    // Only lines that start with one of these prefixes (ordinal, case-sensitive)
                    // replace the visible progress text. All other tool output is dropped.
                    if (new[] { "Checking the complete", "Downloading iOS support", "Installing iOS support",
                        "Repairing iOS support", "Unpacking iOS support", "Testing the iOS", "iOS support is ready",
                        "Previous iOS support" }.Any(prefix => line.StartsWith(prefix, StringComparison.Ordinal)))
                        MobileSetupActionProgress = line;
                }), _mobileSetupActionCancellation.Token);
            // These steps run only when RunAsync returns normally: the saved dotnet root is
            // cleared and persisted, and then readiness is checked again.
            _preferences.MobileHostDotnetRoot = null;
            PreferencesService.Save(_preferences);
            await RefreshMobilePreviewReadinessAsync(true, null);
            MobileSetupActionProgress = "iOS build tools are ready. Complete any remaining checklist steps before Run.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation through CancelMobileSetupActionCommand lands here rather than in the
            // general handler.
            MobileSetupActionProgress = "Setup cancelled. Your previous iOS support is unchanged.";
        }
        catch (Exception exception) when (exception is
            IOException or InvalidOperationException or UnauthorizedAccessException or
            System.Net.Http.HttpRequestException)
        {
            // Messages up to 400 characters are shown as they are; longer ones give way to a fixed
            // summary. Exception types not listed here propagate, but only after finally has run.
            MobileSetupActionProgress = exception.Message.Length <= 400
                ? exception.Message
                : "iOS support setup could not finish. Your previous installation is unchanged. "
                    + "Open Setup Log in Mobile Setup for details, then try again.";
        }
        finally
        {
            // This runs on success, cancellation and propagating failure alike, so the command
            // never stays stuck in its running state.
            _mobileSetupActionCancellation.Dispose();
            _mobileSetupActionCancellation = null;
            OnPropertyChanged(nameof(MobileSetupActionRunning));
            NotifyMobilePreviewStates();
            NotifyBuildPublishStatesChanged();
            OnPropertyChanged(nameof(ManagedIosSupportStatus));
            ManageMobileIosSupportCommand.NotifyCanExecuteChanged();
            CancelMobileSetupActionCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Throws InvalidOperationException with user-facing text when the node is stale or is the
    /// wrong kind. CreateNavigatorDrag catches it and shows the text.
    /// </summary>
    internal NavigatorTransferSnapshot CaptureNavigatorTransfer(NavigatorNodeViewModel node)
    {
        if (CurrentSolution is null ||
            node.Project is not null && !CurrentSolution.Projects.Contains(node.Project))
            throw new InvalidOperationException("The selected item no longer belongs to this solution.");
        // Only a folder or a single source file can be copied. Projects and Shared Code roots are
        // rejected.
        if (node.NodeKind is not (NavigatorNodeKind.Folder or NavigatorNodeKind.SourceFileLeaf))
            throw new InvalidOperationException("Select a source item or folder to copy.");
        // A null project means the node belongs to the solution's shared code.
        var sources = node.Project?.Sources ?? CurrentSolution.SharedCode;
        // A folder counts as gone once no source in the same build scope and no empty folder lies
        // within its path.
        if (node.NodeKind == NavigatorNodeKind.Folder &&
            !NavigatorFolderExists(CurrentSolution, node))
            throw new InvalidOperationException("The selected folder is no longer available.");
        // The folder path is passed only for folder nodes, so a source leaf is captured as its
        // file alone.
        return NavigatorTransferSnapshot.Collect(
            sources,
            GetEmptyFolderList(node.Project),
            node.SourceFile,
            node.NodeKind == NavigatorNodeKind.Folder ? node.FolderPath : null,
            node.BuildScope);
    }

    /// <summary>
    /// The owner is held through a WeakReference, so a pending drag does not keep a closed window's
    /// view model alive. A null return means the status text already explains why.
    /// </summary>
    internal NavigatorDragContext? CreateNavigatorDrag(NavigatorNodeViewModel node)
    {
        try
        {
            var snapshot = CaptureNavigatorTransfer(node);
            return new NavigatorDragContext(
                new WeakReference<MainWindowViewModel>(this),
                CurrentSolution!,
                CurrentSolution!.SolutionRevision,
                node,
                snapshot);
        }
        catch (InvalidOperationException exception)
        {
            StatusText = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// A drag stays valid only while this instance is not disposed, the solution is the same
    /// instance at the same revision, and the dragged project, source file and folder all still
    /// exist. Any revision change invalidates it, even if the items remain.
    /// </summary>
    internal bool IsCurrentNavigatorDrag(NavigatorDragContext drag) =>
        !_disposed &&
        ReferenceEquals(CurrentSolution, drag.Solution) &&
        CurrentSolution.SolutionRevision == drag.Revision &&
        (drag.Node.Project is null || CurrentSolution.Projects.Contains(drag.Node.Project)) &&
        (drag.Node.SourceFile is null ||
         (drag.Node.Project?.Sources ?? CurrentSolution.SharedCode).Contains(drag.Node.SourceFile)) &&
        (drag.Node.NodeKind != NavigatorNodeKind.Folder || NavigatorFolderExists(CurrentSolution, drag.Node));

    /// <summary>
    /// Sources must match the node's build scope, but empty folders are matched by path alone.
    /// </summary>
    private static bool NavigatorFolderExists(TelsarenSolution solution, NavigatorNodeViewModel node) =>
        (node.Project?.Sources ?? solution.SharedCode)
            .Any(source => source.BuildScope == node.BuildScope &&
                NavigatorTransferSnapshot.IsWithin(source.Folder, node.FolderPath)) ||
        (node.Project?.EmptyFolders ?? solution.EmptySharedFolders)
            .Any(folder => NavigatorTransferSnapshot.IsWithin(folder, node.FolderPath));

    /// <summary>
    /// Throws InvalidOperationException for a null, stale or unsupported target. Every caller
    /// catches it and turns the message into status text or a false result.
    /// </summary>
    private NavigatorTransferDestination ResolveNavigatorTransferDestination(NavigatorNodeViewModel node)
    {
        if (CurrentSolution is null)
            throw new InvalidOperationException("Open a solution before pasting source items.");
        if (node is null || node.Project is not null && !CurrentSolution.Projects.Contains(node.Project))
            throw new InvalidOperationException("Select a project, Shared Code, folder or module as the destination.");
        if (node.NodeKind is not (NavigatorNodeKind.Project or NavigatorNodeKind.SharedCode or
            NavigatorNodeKind.Folder or NavigatorNodeKind.MobileRootUi or NavigatorNodeKind.SourceFileLeaf))
            throw new InvalidOperationException("Source items cannot be placed at this destination.");
        if (node.NodeKind == NavigatorNodeKind.Folder &&
            !NavigatorFolderExists(CurrentSolution, node))
            throw new InvalidOperationException("The destination folder is no longer available.");
        // Dropping onto a module makes that module the parent. Dropping onto any other kind of
        // source file uses that file's folder and sets no parent.
        var parent = node.SourceFile?.Kind == SourceKind.Module ? node.SourceFile : null;
        var sources = node.Project?.Sources ?? CurrentSolution.SharedCode;
        if (node.SourceFile is not null && !sources.Contains(node.SourceFile))
            throw new InvalidOperationException("The destination source no longer belongs to this solution.");
        // Folder nodes use their own path. Source leaves use their file's folder. Project, Shared
        // Code and mobile root nodes fall through to "", the root.
        var folder = node.NodeKind == NavigatorNodeKind.Folder
            ? node.FolderPath
            : node.SourceFile?.Folder ?? "";
        return new NavigatorTransferDestination(CurrentSolution, node.Project, folder, parent, node.BuildScope);
    }

    /// <summary>
    /// Runs on the target window's view model, while the drag may come from another window, which
    /// is why validity is checked on the owner. It plans the transfer without applying it.
    /// </summary>
    internal bool CanTransferNavigatorDrag(
        NavigatorDragContext drag,
        NavigatorNodeViewModel targetNode,
        bool copy)
    {
        if (IsSolutionReadOnly ||
            !drag.Owner.TryGetTarget(out var owner) ||
            !owner.IsCurrentNavigatorDrag(drag))
            return false;
        var sameSolution = ReferenceEquals(CurrentSolution, drag.Solution);
        // A move across solutions is refused here, and only a copy can cross.
        if (!sameSolution && !copy)
            return false;
        try
        {
            var destination = ResolveNavigatorTransferDestination(targetNode);
            // A folder move also requires the same solution and passes the tab-folder rules.
            if (!copy && drag.Node.NodeKind == NavigatorNodeKind.Folder &&
                (!sameSolution || !NavigatorTabFolderMoveIsValid(drag.Node, targetNode)))
                return false;
            // Moves pass the original source list so the planner can remove items from it, and
            // folder moves also pass the folder path. A copy passes null for both.
            var plan = NavigatorTransferPlanner.Prepare(
                drag.Snapshot, destination,
                copy ? null : drag.Node.Project?.Sources ?? CurrentSolution!.SharedCode,
                copy || drag.Node.NodeKind != NavigatorNodeKind.Folder ? null : drag.Node.FolderPath);
            return plan.HasChanges;
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike CanTransferNavigatorDrag, a drop from another solution is quietly turned into a copy
    /// rather than refused. Read-only solutions are blocked later, in ApplyNavigatorTransfer.
    /// </summary>
    internal bool TransferNavigatorDrag(
        NavigatorDragContext drag,
        NavigatorNodeViewModel targetNode,
        bool copy)
    {
        if (!drag.Owner.TryGetTarget(out var owner) || !owner.IsCurrentNavigatorDrag(drag))
            return RejectNavigatorTransfer(
                "The dragged selection changed or its source window closed. Start the drag again.");
        if (!ReferenceEquals(CurrentSolution, drag.Solution))
            copy = true;
        // Because of the forced copy above, reaching this check implies the same solution, so only
        // the folder rules remain.
        if (!copy && drag.Node.NodeKind == NavigatorNodeKind.Folder &&
            !NavigatorTabFolderMoveIsValid(drag.Node, targetNode))
            return RejectNavigatorTransfer(
                "This folder cannot be moved here. Use Copy to transfer it to another project.");
        try
        {
            var destination = ResolveNavigatorTransferDestination(targetNode);
            var plan = NavigatorTransferPlanner.Prepare(
                drag.Snapshot, destination,
                copy ? null : drag.Node.Project?.Sources ?? CurrentSolution!.SharedCode,
                copy || drag.Node.NodeKind != NavigatorNodeKind.Folder ? null : drag.Node.FolderPath);
            return ApplyNavigatorTransfer(plan);
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or ArgumentException)
        {
            return RejectNavigatorTransfer(exception.Message);
        }
    }

    /// <summary>
    /// Snapshot copies pass null for both the removal list and the folder, so the plan is always a
    /// copy.
    /// </summary>
    internal bool CanCopyNavigatorSnapshot(
        NavigatorTransferSnapshot snapshot,
        NavigatorNodeViewModel target)
    {
        if (IsSolutionReadOnly)
            return false;
        try
        {
            var destination = ResolveNavigatorTransferDestination(target);
            return NavigatorTransferPlanner.Prepare(snapshot, destination, null, null).HasChanges;
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    internal bool CopyNavigatorSnapshot(
        NavigatorTransferSnapshot snapshot,
        NavigatorNodeViewModel target)
    {
        try
        {
            var destination = ResolveNavigatorTransferDestination(target);
            return ApplyNavigatorTransfer(
                NavigatorTransferPlanner.Prepare(snapshot, destination, null, null));
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or ArgumentException)
        {
            return RejectNavigatorTransfer(exception.Message);
        }
    }

    /// <summary>
    /// A folder move is allowed only within the same project (both null means shared code) and the
    /// same build scope, onto a project, Shared Code, folder or mobile root node. The target must
    /// not lie within the moved folder, and it must not match, ignoring case, the value
    /// FolderHelper.GetParent gives for the source path.
    /// </summary>
    private static bool NavigatorTabFolderMoveIsValid(
        NavigatorNodeViewModel source,
        NavigatorNodeViewModel target) =>
        ReferenceEquals(source.Project, target.Project) &&
        source.BuildScope == target.BuildScope &&
        target.NodeKind is NavigatorNodeKind.Project or NavigatorNodeKind.SharedCode or
            NavigatorNodeKind.Folder or NavigatorNodeKind.MobileRootUi &&
        !NavigatorTransferSnapshot.IsWithin(target.FolderPath, source.FolderPath) &&
        !FolderHelper.GetParent(source.FolderPath).Equals(target.FolderPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// If no node is selected, ResolveNavigatorTransferDestination gets null and throws, and the
    /// paste is reported as Rejected.
    /// </summary>
    private NavigatorClipboardPasteResult PasteNavigatorTransfer(NavigatorTransferSnapshot snapshot)
    {
        try
        {
            var destination = ResolveNavigatorTransferDestination(SelectedNavigatorNode!);
            var changed = ApplyNavigatorTransfer(
                NavigatorTransferPlanner.Prepare(snapshot, destination, null, null));
            // On NoChange the message is the status text that ApplyNavigatorTransfer set when it
            // declined.
            return new NavigatorClipboardPasteResult(
                changed ? NavigatorClipboardPasteOutcome.Changed : NavigatorClipboardPasteOutcome.NoChange,
                changed ? null : StatusText);
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or ArgumentException)
        {
            RejectNavigatorTransfer(exception.Message);
            return new NavigatorClipboardPasteResult(
                NavigatorClipboardPasteOutcome.Rejected,
                exception.Message);
        }
    }

    /// <summary>
    /// Moves one module by snapshotting only that source in its own build scope. Passing the source
    /// list makes the plan a move, and recordUndo lets automation capture the undo action.
    /// </summary>
    private bool MoveNavigatorModule(
        SourceFile source,
        TelsarenProject? fromProject,
        NavigatorTransferDestination destination,
        Action<IUndoAction>? recordUndo = null)
    {
        if (BlockReadOnlyMutation("move an item"))
            return false;
        if (CurrentSolution is null ||
            fromProject is not null && !CurrentSolution.Projects.Contains(fromProject))
            return false;
        try
        {
            var sourceList = fromProject?.Sources ?? CurrentSolution.SharedCode;
            var snapshot = NavigatorTransferSnapshot.Collect(
                sourceList, GetEmptyFolderList(fromProject), source, null, source.BuildScope);
            var plan = NavigatorTransferPlanner.Prepare(
                snapshot, destination, sourceList, null);
            return ApplyNavigatorTransfer(plan, recordUndo);
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or ArgumentException)
        {
            return RejectNavigatorTransfer(exception.Message);
        }
    }

    /// <summary>Queued tests use the same undoable production path as UI move commands.</summary>
    internal bool MoveModuleForAutomation(SourceFile source, SourceFile parent, Action<IUndoAction> recordUndo) =>
        CurrentSolution is not null && MoveNavigatorModule(source, FindProjectContainingSource(source),
            new NavigatorTransferDestination(CurrentSolution, FindProjectContainingSource(parent),
                parent.Folder, parent, parent.BuildScope), recordUndo);

    /// <summary>
    /// Folder moves are limited to one project or shared code. Any mismatch between the two project
    /// references returns false and leaves the status text unchanged.
    /// </summary>
    private bool MoveNavigatorFolder(
        string folder,
        TelsarenProject? from,
        string destinationFolder,
        TelsarenProject? to)
    {
        if (CurrentSolution is null || !ReferenceEquals(from, to))
            return false;
        try
        {
            var sources = from?.Sources ?? CurrentSolution.SharedCode;
            // A null build scope is given for the snapshot, while module moves use the source's
            // scope.
            var snapshot = NavigatorTransferSnapshot.Collect(
                sources, GetEmptyFolderList(from), null, folder, null);
            var destination = new NavigatorTransferDestination(CurrentSolution, to, destinationFolder);
            return ApplyNavigatorTransfer(NavigatorTransferPlanner.Prepare(
                snapshot, destination, sources, folder));
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or ArgumentException)
        {
            return RejectNavigatorTransfer(exception.Message);
        }
    }

    /// <summary>
    /// Applies a prepared plan as one undoable action. Most failures set the status text and return
    /// false, so callers can return the result directly.
    /// </summary>
    private bool ApplyNavigatorTransfer(NavigatorTransferPlan plan, Action<IUndoAction>? recordUndo = null)
    {
        if (BlockReadOnlyMutation(plan.IsCopy ? "copy source items" : "move source items"))
            return false;
        // The plan was built against a specific solution instance; if another solution was opened
        // since then, the plan is refused.
        if (!ReferenceEquals(CurrentSolution, plan.Solution))
            return RejectNavigatorTransfer("The destination solution changed. Try again.");
        if (!plan.HasChanges)
            return RejectNavigatorTransfer("The selected items already occupy this destination.");
        var designerReferences = CaptureDesignerTypeReferences();
        var repairedDesignerReferences = false;
        var previousSelection = SelectedNavigatorNode;
        var detachedTabs = new Dictionary<ItemTabViewModel, int>();
        // An undo checkpoint is captured before the action is built. It is invoked only if the
        // initial apply fails.
        var undoCheckpoint = _undoManager.CaptureRenameCheckpoint();
        // The first callback reloads project caches after a transfer. The second reloads them and
        // then either restores selection and the editor or detaches the affected tabs, depending
        // on restore.
        var action = new TransferNavigatorSubtreeAction(
            plan,
            completeTransfer => ReloadProjectCaches(),
            restore =>
            {
                ReloadProjectCaches();
                if (restore)
                {
                    // This is the first project named in the plan's before-state, not the
                    // ActiveProject property.
                    var activeProject = CurrentSolution?.Projects.FirstOrDefault(project =>
                        plan.BeforeProjectIds.Contains(project.Id));
                    // True when any shared source or any source of that project is touched by the
                    // plan.
                    var targetMatches = CurrentSolution?.SharedCode.Any(source =>
                        plan.Affects(source.Id)) == true ||
                        activeProject?.Sources.Any(source => plan.Affects(source.Id)) == true;
                    // True when the open editor tab shows a source the plan touches.
                    var ownsEditor =
                        SelectedTabItem is ItemTabViewModel selectedTab &&
                        plan.Affects(selectedTab.SourceFile.Id);
                    // The whole chain is the condition of the conditional. AfterProject is
                    // reopened if it matches the before project, if the current selection, the
                    // open editor or the previous selection touches the plan, or if the active
                    // project is the Shared Code pseudo-project for the plan's before scope. For
                    // example, a scope named X is compared against "Shared Code (X)".
                    var editorProject = plan.AfterProject == activeProject ||
                        SelectedNavigatorNode?.SourceFile is not null &&
                        plan.Affects(SelectedNavigatorNode.SourceFile.Id) ||
                        ownsEditor ||
                        previousSelection?.SourceFile is not null &&
                        plan.Affects(previousSelection.SourceFile.Id) ||
                        ActiveProject is TelsarenProject current && previousSelection?.Project is null &&
                        (ownsEditor || targetMatches) &&
                        string.Equals(current.Name, plan.BeforeBuildScope == SourceBuildScope.Production
                            ? TelsarenProject.SharedCodeName : $"Shared Code ({plan.BeforeBuildScope})",
                            StringComparison.Ordinal)
                            ? plan.AfterProject
                            : null;
                    if (editorProject is not null &&
                        FindNavigatorNode(editorProject, NavigatorNodeKind.Project) is { } editorNode)
                    {
                        // The tab is cleared before selecting the project node, then opening
                        // starts without being awaited.
                        SelectedTabItem = null;
                        SelectedNavigatorNode = editorNode;
                        _ = OpenSelectedNavigatorAsync();
                    }
                    else
                        SelectedNavigatorNode = previousSelection;
                }
                else
                {
                    // Tabs under the after project and folder, subfolders included, are removed,
                    // and each tab's index in Items is recorded first.
                    BeginRemoveItemTabs(
                        plan.AfterProject, plan.AfterFolder, plan.BuildScope, tabs =>
                        {
                            foreach (var tab in tabs)
                                detachedTabs[tab] = Items.IndexOf(tab);
                        }, includeSubfolders: true, owner: plan);
                }
            },
            () => _undoManager.CaptureRenameCheckpoint());
        // The callback repairs designer type references for the plan before recording undo. A
        // non-null result is an error message.
        var result = action.ApplyInitial(() =>
        {
            designerReferences.Repair(plan);
            repairedDesignerReferences = true;
            recordUndo?.Invoke(action);
        });
        if (result is not null)
        {
            undoCheckpoint();
            return RejectNavigatorTransfer(result);
        }
        var verb = plan.IsCopy ? "Copied" : "Moved";
        // For example, 1 source gives "Copied 1 source item." and 3 give "Moved 3 source items." A
        // plan with only folders gets the folder message.
        StatusText = plan.Sources.Count == 0
            ? "Transferred the selected folders."
            : $"{verb} {plan.Sources.Count} source {(plan.Sources.Count == 1 ? "item" : "items")}. " +
              "Check the project for references to items outside the selection.";
        return true;
    }

    /// <summary>
    /// Depth-first pre-order: the node itself, then each child's subtree in order.
    /// </summary>
    private static IEnumerable<NavigatorNodeViewModel> NavigatorDescendants(NavigatorNodeViewModel node) =>
        new[] { node }.Concat(node.Children.SelectMany(NavigatorDescendants));

    /// <summary>
    /// Always returns false, so rejections can be returned in one statement.
    /// </summary>
    private bool RejectNavigatorTransfer(string message)
    {
        StatusText = message;
        return false;
    }

    /// <summary>
    /// Reads the plugin state off the UI thread from a copy that holds only each project's id, name
    /// and type. The inventory is read at the same time, and both results apply only if nothing
    /// changed meanwhile.
    /// </summary>
    public async Task RefreshPluginLibraryReferencesAsync(PluginLibraryService library)
    {
        var solution = CurrentSolution;
        if (solution is null)
            return;
        var before = solution.PluginState;
        var projectIdentities = solution.Projects
            .Select(project => (project.Id, project.Type))
            .ToArray();
        var snapshot = new TelsarenSolution();
        foreach (var project in solution.Projects)
            snapshot.Projects.Add(new TelsarenProject
            {
                Id = project.Id, Name = project.Name, Type = project.Type
            });
        var refreshed = await Task.Run(() => snapshot.PluginState);
        var inventory = await library.GetInventoryAsync();
        // Results are discarded if the view model was disposed, another solution was opened, the
        // plugin state object was replaced, or the project id and type sequence changed. For
        // example, adding a project during the awaits discards them.
        if (_disposed
            || !ReferenceEquals(CurrentSolution, solution)
            || !ReferenceEquals(solution.PluginState, before)
            || !solution.Projects.Select(project => (project.Id, project.Type)).SequenceEqual(projectIdentities))
            return;
        _pluginTypeHintInventory = inventory;
        // The solution is refreshed only when the recomputed state is a different instance.
        if (!ReferenceEquals(before, refreshed))
            solution.RefreshPluginLibraryState(refreshed);
        RebuildNavigator(true);
        RefreshEditorLanguageContext();
    }

    /// <summary>
    /// A load still in progress is shared by all callers. Once it has finished, whether it
    /// succeeded or failed, the next call starts a new one.
    /// </summary>
    private Task RefreshPluginTypeHintInventoryAsync()
    {
        if (_disposed)
            return Task.CompletedTask;
        var load = _pluginTypeHintInventoryLoad;
        return load is { IsCompleted: false }
            ? load
            : _pluginTypeHintInventoryLoad = ReadPluginTypeHintInventoryAsync();
    }

    /// <summary>
    /// On any of the listed failures the stored inventory stays as it was, possibly null. A later
    /// call can then try again.
    /// </summary>
    private async Task ReadPluginTypeHintInventoryAsync()
    {
        try
        {
            var inventory = await new PluginLibraryService().GetInventoryAsync();
            if (!_disposed)
                _pluginTypeHintInventory = inventory;
        }
        // Missing library access is ordinary for a project without plugins.
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or
            InvalidOperationException or Telsaren.Runtime.Abstractions.PluginContractException)
        {
        }
    }

    /// <summary>
    /// A load starts only when no inventory is held yet and some diagnostic has code "TYP002".
    /// Otherwise a completed task is returned.
    /// </summary>
    private Task EnsurePluginTypeHintInventoryAsync(List<CompilationError> diagnostics) =>
        _pluginTypeHintInventory is null &&
        diagnostics.Any(diagnostic => diagnostic.Code == "TYP002")
            ? RefreshPluginTypeHintInventoryAsync()
            : Task.CompletedTask;

    /// <summary>
    /// Returns the list it was given when no solution, project or non-empty inventory is present,
    /// or when no candidates remain. Otherwise the hints come back as a new list.
    /// </summary>
    private List<CompilationError> EnrichWithPluginTypeHints(List<CompilationError> diagnostics)
    {
        var solution = CurrentSolution;
        var project = ActiveProject;
        var inventory = _pluginTypeHintInventory;
        if (solution is null || project is null || inventory is null || inventory.Items.Count == 0)
            return diagnostics;
        // Namespaces of archives already loaded for the project are excluded, ignoring case.
        var loadedNamespaces = new HashSet<string>(
            solution.PluginState.GetProjectArchives(solution, project).Select(archive => archive.Manifest.Namespace),
            StringComparer.OrdinalIgnoreCase);
        var selections = new Dictionary<string, string>(StringComparer.Ordinal);
        // Maps package id to the version selected for each missing package. The first selection
        // for an id wins.
        foreach (var selection in solution.PluginState.GetMissingProjectPackages(solution, project))
            selections.TryAdd(selection.PackageId.Value, selection.Version.Value);
        var candidates = new List<PluginTypeHintPackage>();
        var seenNamespaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in inventory.Items)
        {
            if (!item.IsValid || item.Manifest is null)
                continue;
            var @namespace = item.Manifest.Namespace;
            // Skips empty namespaces and loaded ones. Only the first valid item for each namespace
            // (ignoring case) becomes a candidate.
            if (@namespace.Length == 0 || loadedNamespaces.Contains(@namespace) || !seenNamespaces.Add(@namespace))
                continue;
            // The version stays null when the package is not among the missing selections.
            selections.TryGetValue(item.PackageId.Value, out var version);
            candidates.Add(new PluginTypeHintPackage(@namespace, item.Manifest.Name, version));
        }
        if (candidates.Count == 0)
            return diagnostics;
        return PluginTypeDiagnosticHints.Enrich(diagnostics, candidates).ToList();
    }

    /// <summary>
    /// Joins "identity:hash" pairs with "|", giving "" when there are no archives. The signature
    /// changes if any identity, hash or their order changes.
    /// </summary>
    private static string GetPluginGraphSignature(TelsarenSolution solution, TelsarenProject project) =>
        string.Join("|", solution.PluginState.GetProjectArchives(solution, project)
            .Select(archive => archive.Identity + ":" + archive.ArchiveSha256));

    /// <summary>
    /// True if the project references plugins itself, or if any worker it lists does. Workers are
    /// matched by id ignoring case, the first match is used, and unknown ids are ignored.
    /// </summary>
    private static bool HasExecutionPlugins(TelsarenSolution solution, TelsarenProject project) =>
        solution.PluginState.HasProjectReferences(solution, project)
        || project.BuildSettings.WorkerProjectIds.Any(id =>
            solution.Projects.FirstOrDefault(worker => worker.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                is { } worker
            && solution.PluginState.HasProjectReferences(solution, worker));
}

/*
 * Handles three jobs for the main window: running the managed iOS toolchain actions from mobile
 * setup, copying and moving navigator source items and folders, and keeping plugin library state
 * and plugin type hints current. Every navigator transfer path (drag and drop, clipboard paste,
 * automation and folder moves) follows the same route: it captures a NavigatorTransferSnapshot of
 * the selection, resolves a NavigatorTransferDestination from the target node, and has
 * NavigatorTransferPlanner.Prepare build a plan, which ApplyNavigatorTransfer then runs as one
 * undoable action. A drag context keeps a weak reference to the view model it came from, along
 * with the solution and its revision, so a drop can be checked for staleness even in another
 * window. Plugin type hints rely on an inventory that is loaded lazily, once TYP002 diagnostics
 * appear, and is then used to enrich those diagnostics.
 */
using System.IO;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.AppThemes;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.StdLib.Web;
using AvaTextBox = Avalonia.Controls.TextBox;
using System.Collections.Concurrent;
using Telsaren.TestProtocol;
using Telsaren.WorkerProtocol;
using System.Text.Json;
using Telsaren.DebugProtocol;
using Telsaren.Profiler;
using Telsaren.CompiledRuntime;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// The command parameter names a MobileToolchainAction, and the command is enabled only while
    /// CanManageMobileToolchains holds.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageMobileToolchains))]
    private async Task ManageMobileIosSupportAsync(string? actionName)
    {
        // CanManageMobileToolchains is checked again because the method can be reached without
        // going through the command. Enum.IsDefined is also required because Enum.TryParse accepts
        // numeric strings, so "99" would parse to a value that is not a declared action.
        if (
            !CanManageMobileToolchains
            || !Enum.TryParse<Services.MobileHost.MobileToolchainAction>(
                actionName,
                out var action
            )
            || !Enum.IsDefined(action)
        )
            return;

        // The running state and both commands' CanExecute are re-raised right after the source is
        // created, so that bindings and buttons pick up the new state before the first await.
        _mobileSetupActionCancellation = new();
        OnPropertyChanged(nameof(MobileSetupActionRunning));
        NotifyMobilePreviewStates();
        NotifyBuildPublishStatesChanged();
        ManageMobileIosSupportCommand.NotifyCanExecuteChanged();
        CancelMobileSetupActionCommand.NotifyCanExecuteChanged();
        MobileSetupActionProgress = "Checking iOS support…";
        try
        {
            // The first host report that detected "xcode.path" wins, then the saved developer
            // path, then an empty string. For example, if no report has the key and no preference
            // is saved, RunAsync gets "".
            var xcodePath =
                _mobileHostReports
                    .Values.Select(report =>
                        report.DetectedValues.GetValueOrDefault("xcode.path")
                    )
                    .FirstOrDefault(path => path is not null)
                ?? _preferences.MobileHostXcodeDeveloperPath
                ?? "";
            // The progress callback filters the toolchain output, and the shared cancellation
            // token lets CancelMobileSetupActionCommand stop the run.
            await MobileHostReadiness.ManagedToolchains.RunAsync(
                action,
                xcodePath,
                new Progress<string>(line =>
                {
                    // Only lines that start with one of these prefixes reach the visible progress
                    // text, using an ordinal, case-sensitive match. Every other output line is
                    // dropped here.
                    if (
                        new[]
                        {
                            "Checking the complete",
                            "Downloading iOS support",
                            "Installing iOS support",
                            "Repairing iOS support",
                            "Unpacking iOS support",
                            "Testing the iOS",
                            "iOS support is ready",
                            "Previous iOS support",
                        }.Any(prefix => line.StartsWith(prefix, StringComparison.Ordinal))
                    )
                        MobileSetupActionProgress = line;
                }),
                _mobileSetupActionCancellation.Token
            );
            // The saved dotnet root is cleared and persisted before the readiness recheck. The
            // recheck is forced so that it reflects the newly installed toolchain.
            _preferences.MobileHostDotnetRoot = null;
            PreferencesService.Save(_preferences);
            await RefreshMobilePreviewReadinessAsync(forceRecheck: true);
            // This message is reached only when both RunAsync and the readiness refresh finish
            // without throwing.
            MobileSetupActionProgress =
                "iOS build tools are ready. Complete any remaining checklist steps before Run.";
        }
        catch (OperationCanceledException)
        {
            MobileSetupActionProgress = "Setup cancelled. Your previous iOS support is unchanged.";
        }
        catch (Exception ex)
            when (ex is IOException or InvalidOperationException or UnauthorizedAccessException
                or HttpRequestException)
        {
            // A message of up to 400 characters is shown as it stands, and a longer one is
            // replaced by the generic text. Exception types outside this filter are not caught
            // here and propagate.
            MobileSetupActionProgress =
                ex.Message.Length <= 400
                    ? ex.Message
                    : "iOS support setup could not finish. Your previous installation is unchanged. Open Setup Log in Mobile Setup for details, then try again.";
        }
        finally
        {
            // This runs on success, cancellation and failure alike. It releases the cancellation
            // source and re-raises the same notifications as at the start, plus the managed iOS
            // support status.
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
    /// Validates that the node still belongs to the open solution and is a folder or a source leaf,
    /// then snapshots what it covers. The InvalidOperationException messages are meant for the
    /// user, and callers show them as status text.
    /// </summary>
    internal NavigatorTransferSnapshot CaptureNavigatorTransfer(NavigatorNodeViewModel node)
    {
        if (
            CurrentSolution is null
            || (node.Project is not null && !CurrentSolution.Projects.Contains(node.Project))
        )
            throw new InvalidOperationException("The selected item no longer belongs to this solution.");

        if (node.NodeKind is not (NavigatorNodeKind.Folder or NavigatorNodeKind.SourceFileLeaf))
            throw new InvalidOperationException("Select a source item or folder to copy.");

        // A node without a project belongs to Shared Code, so its sources come from the solution's
        // shared collection.
        var sources = node.Project?.Sources ?? CurrentSolution.SharedCode;
        if (
            node.NodeKind == NavigatorNodeKind.Folder
            && !NavigatorFolderExists(CurrentSolution, node)
        )
            throw new InvalidOperationException("The selected folder is no longer available.");

        // A folder node passes its folder path, while a source leaf passes only its SourceFile
        // with a null folder.
        return NavigatorTransferSnapshot.Collect(
            sources,
            GetEmptyFolderList(node.Project),
            node.SourceFile,
            node.NodeKind == NavigatorNodeKind.Folder ? node.FolderPath : null,
            node.BuildScope
        );
    }

    /// <summary>
    /// Returns null and sets StatusText when the node cannot be captured. The weak reference means
    /// that a pending drag does not keep this view model alive, and the captured SolutionRevision
    /// lets later checks detect edits made during the drag.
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
                snapshot
            );
        }
        catch (InvalidOperationException ex)
        {
            StatusText = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// A drag is stale after disposal, after the solution is replaced or its revision changes, or
    /// once the dragged project, source or folder has disappeared.
    /// </summary>
    internal bool IsCurrentNavigatorDrag(NavigatorDragContext drag)
    {
        if (
            _disposed
            || CurrentSolution != drag.Solution
            || CurrentSolution.SolutionRevision != drag.Revision
        )
            return false;

        if (
            drag.Node.Project is not null
            && !CurrentSolution.Projects.Contains(drag.Node.Project)
        )
            return false;

        if (
            drag.Node.SourceFile is not null
            && !(
                (drag.Node.Project?.Sources ?? CurrentSolution.SharedCode).Contains(
                    drag.Node.SourceFile
                )
            )
        )
            return false;

        return drag.Node.NodeKind != NavigatorNodeKind.Folder
            || NavigatorFolderExists(CurrentSolution, drag.Node);
    }

    /// <summary>
    /// A folder exists if any source with the node's build scope lies within its path, or if any
    /// recorded empty folder does. Empty folders are not filtered by build scope.
    /// </summary>
    private static bool NavigatorFolderExists(TelsarenSolution solution, NavigatorNodeViewModel node)
    {
        var sources = node.Project?.Sources ?? solution.SharedCode;
        return sources.Any(source =>
                source.BuildScope == node.BuildScope
                && NavigatorTransferSnapshot.IsWithin(source.Folder, node.FolderPath)
            )
            || (node.Project?.EmptyFolders ?? solution.EmptySharedFolders).Any(folder =>
                NavigatorTransferSnapshot.IsWithin(folder, node.FolderPath)
            );
    }

    /// <summary>
    /// Turns a target node into a destination and throws an InvalidOperationException with a
    /// user-facing message when the node is missing, out of date or of a kind that cannot receive
    /// items.
    /// </summary>
    private NavigatorTransferDestination ResolveNavigatorTransferDestination(
        NavigatorNodeViewModel? node
    )
    {
        if (CurrentSolution is null)
            throw new InvalidOperationException("Open a solution before pasting source items.");
        if (
            node is null
            || (node.Project is not null && !CurrentSolution.Projects.Contains(node.Project))
        )
            throw new InvalidOperationException(
                "Select a project, Shared Code, folder or module as the destination."
            );

        if (
            node.NodeKind
            is not (
                NavigatorNodeKind.ProjectFolder
                or NavigatorNodeKind.SharedCodeFolder
                or NavigatorNodeKind.Folder
                or NavigatorNodeKind.SourceFileLeaf
                or NavigatorNodeKind.SourceFileLeaf
            )
        )
            throw new InvalidOperationException("Source items cannot be placed at this destination.");
        if (
            node.NodeKind == NavigatorNodeKind.Folder
            && !NavigatorFolderExists(CurrentSolution, node)
        )
            throw new InvalidOperationException("The destination folder is no longer available.");

        // Dropping onto a module leaf makes that module the parent of the items. Any other leaf
        // gives a null parent, and the items land in that leaf's folder.
        var parent = node.SourceFile?.Kind == SourceKind.Module ? node.SourceFile : null;
        var sources = node.Project?.Sources ?? CurrentSolution.SharedCode;
        if (node.SourceFile is not null && !sources.Contains(node.SourceFile))
            throw new InvalidOperationException(
                "The destination source no longer belongs to this solution."
            );
        // A folder node uses its own path. A leaf uses its source's folder, and project or Shared
        // Code roots, which have no SourceFile, resolve to "" as the root.
        var folder =
            node.NodeKind != NavigatorNodeKind.Folder
                ? node.SourceFile?.Folder ?? ""
                : node.FolderPath;
        return new NavigatorTransferDestination(
            CurrentSolution,
            node.Project,
            folder,
            parent,
            node.BuildScope
        );
    }

    /// <summary>
    /// A side-effect-free check that returns false instead of setting status text. Staleness is
    /// checked on the view model that owns the drag, which may belong to another window.
    /// </summary>
    internal bool CanTransferNavigatorDrag(
        NavigatorDragContext drag,
        NavigatorNodeViewModel targetNode,
        bool copy
    )
    {
        if (IsSolutionReadOnly || !drag.Owner.TryGetTarget(out var owner) || !owner.IsCurrentNavigatorDrag(drag))
            return false;
        // Moving across solutions is refused, so only a copy can leave the source solution.
        var sameSolution = CurrentSolution == drag.Solution;
        if (!sameSolution && !copy)
            return false;
        try
        {
            var destination = ResolveNavigatorTransferDestination(targetNode);
            // A folder move also requires the same solution and a valid target according to
            // NavigatorTabFolderMoveIsValid.
            if (!copy && drag.Node.NodeKind == NavigatorNodeKind.Folder && !(sameSolution && NavigatorTabFolderMoveIsValid(drag.Node, targetNode)))
                return false;
            // For a move, the planner receives the collection to remove from, plus the folder path
            // when a folder is being moved. For a copy, both are null. The answer is whether the
            // plan would change anything.
            var plan = NavigatorTransferPlanner.Prepare(
                drag.Snapshot,
                destination,
                copy ? null : (drag.Node.Project?.Sources ?? CurrentSolution!.SharedCode),
                !copy && drag.Node.NodeKind == NavigatorNodeKind.Folder ? drag.Node.FolderPath : null
            );
            return plan.HasChanges;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Performs the drop and reports each failure through StatusText. Unlike
    /// CanTransferNavigatorDrag, it turns a cross-solution move into a copy instead of refusing it.
    /// </summary>
    internal bool TransferNavigatorDrag(
        NavigatorDragContext drag,
        NavigatorNodeViewModel targetNode,
        bool copy
    )
    {
        if (!drag.Owner.TryGetTarget(out var owner) || !owner.IsCurrentNavigatorDrag(drag))
            return RejectNavigatorTransfer(
                "The dragged selection changed or its source window closed. Start the drag again."
            );
        // For example, a move dragged from another window's solution proceeds as a copy, leaving
        // the original items in place.
        if (CurrentSolution != drag.Solution)
            copy = true;
        if (
            !copy
            && drag.Node.NodeKind == NavigatorNodeKind.Folder
            && !NavigatorTabFolderMoveIsValid(drag.Node, targetNode)
        )
            return RejectNavigatorTransfer(
                "This folder cannot be moved here. Use Copy to transfer it to another project."
            );
        try
        {
            var destination = ResolveNavigatorTransferDestination(targetNode);
            var plan = NavigatorTransferPlanner.Prepare(
                drag.Snapshot,
                destination,
                copy ? null : (drag.Node.Project?.Sources ?? CurrentSolution!.SharedCode),
                !copy && drag.Node.NodeKind == NavigatorNodeKind.Folder ? drag.Node.FolderPath : null
            );
            return ApplyNavigatorTransfer(plan);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return RejectNavigatorTransfer(ex.Message);
        }
    }

    /// <summary>
    /// Clipboard-style check that always plans a copy, so nothing is removed from the snapshot's
    /// origin.
    /// </summary>
    internal bool CanCopyNavigatorSnapshot(
        NavigatorTransferSnapshot snapshot,
        NavigatorNodeViewModel? target
    )
    {
        // The read-only check is made here explicitly. CopyNavigatorSnapshot relies on
        // BlockReadOnlyMutation inside ApplyNavigatorTransfer instead.
        if (IsSolutionReadOnly)
            return false;
        try
        {
            var plan = NavigatorTransferPlanner.Prepare(
                snapshot,
                ResolveNavigatorTransferDestination(target),
                null,
                null
            );
            return plan.HasChanges;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Applies a copy of a previously captured snapshot at the target, and any failure message ends
    /// up in StatusText.
    /// </summary>
    internal bool CopyNavigatorSnapshot(
        NavigatorTransferSnapshot snapshot,
        NavigatorNodeViewModel? target
    )
    {
        try
        {
            return ApplyNavigatorTransfer(
                NavigatorTransferPlanner.Prepare(
                    snapshot,
                    ResolveNavigatorTransferDestination(target),
                    null,
                    null
                )
            );
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return RejectNavigatorTransfer(ex.Message);
        }
    }

    /// <summary>
    /// A folder move needs the same project and build scope and a target kind that can hold items.
    /// The target must not lie within the moved folder, as judged by IsWithin. It also must not
    /// already be the folder's parent (compared ignoring case), since that move would change
    /// nothing.
    /// </summary>
    private static bool NavigatorTabFolderMoveIsValid(
        NavigatorNodeViewModel source,
        NavigatorNodeViewModel target
    ) =>
        source.Project == target.Project
        && source.BuildScope == target.BuildScope
        && target.NodeKind is NavigatorNodeKind.ProjectFolder
            or NavigatorNodeKind.SharedCodeFolder
            or NavigatorNodeKind.Folder
            or NavigatorNodeKind.SourceFileLeaf
        && !NavigatorTransferSnapshot.IsWithin(target.FolderPath, source.FolderPath)
        && !FolderHelper
            .GetParent(source.FolderPath)
            .Equals(target.FolderPath, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The paste target is the current navigator selection. When the apply is refused, StatusText
    /// already holds the message from RejectNavigatorTransfer, and that text is returned with the
    /// Rejected outcome.
    /// </summary>
    private NavigatorClipboardPasteResult PasteNavigatorTransfer(
        NavigatorTransferSnapshot snapshot
    )
    {
        try
        {
            var destination = ResolveNavigatorTransferDestination(SelectedNavigatorNode);
            var plan = NavigatorTransferPlanner.Prepare(snapshot, destination, null, null);
            var applied = ApplyNavigatorTransfer(plan);
            return new(
                applied
                    ? NavigatorClipboardPasteOutcome.Pasted
                    : NavigatorClipboardPasteOutcome.Rejected,
                applied ? null : StatusText
            );
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            RejectNavigatorTransfer(ex.Message);
            return new(NavigatorClipboardPasteOutcome.Rejected, ex.Message);
        }
    }

    /// <summary>
    /// Moves one source, captured with its own build scope, by passing its current collection as
    /// the removal source. recordUndo is forwarded so that callers can take the undo action
    /// themselves.
    /// </summary>
    private bool MoveNavigatorModule(
        SourceFile source,
        TelsarenProject? fromProject,
        NavigatorTransferDestination destination,
        Action<IUndoAction>? recordUndo = null
    )
    {
        // The read-only check comes before the snapshot is captured, so a read-only solution is
        // refused without any planning work.
        if (BlockReadOnlyMutation("move an item"))
            return false;
        if (
            CurrentSolution is null
            || (fromProject is not null && !CurrentSolution.Projects.Contains(fromProject))
        )
            return false;
        try
        {
            var sourceCollection = fromProject?.Sources ?? CurrentSolution.SharedCode;
            var snapshot = NavigatorTransferSnapshot.Collect(
                sourceCollection,
                GetEmptyFolderList(fromProject),
                source,
                null,
                source.BuildScope
            );
            return ApplyNavigatorTransfer(
                NavigatorTransferPlanner.Prepare(
                    snapshot,
                    destination,
                    sourceCollection,
                    null
                ),
                recordUndo
            );
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return RejectNavigatorTransfer(ex.Message);
        }
    }

    /// <summary>
    /// Returns false when no solution is open. Both projects are found from the sources themselves,
    /// and the destination is the parent module's folder and build scope, with that module as the
    /// parent.
    /// </summary>
    internal bool MoveModuleForAutomation(
        SourceFile source,
        SourceFile parent,
        Action<IUndoAction>? recordUndo
    ) =>
        CurrentSolution is not null
        && MoveNavigatorModule(
            source,
            FindProjectContainingSource(source),
            new NavigatorTransferDestination(
                CurrentSolution,
                FindProjectContainingSource(parent),
                parent.Folder,
                parent,
                parent.BuildScope
            ),
            recordUndo
        );

    /// <summary>
    /// Moves a whole folder within a single project or within Shared Code. The destination build
    /// scope is fixed to Application.
    /// </summary>
    private bool MoveNavigatorFolder(
        string folder,
        TelsarenProject? from,
        string destinationFolder,
        TelsarenProject? to
    )
    {
        // Two null projects compare equal, so Shared Code to Shared Code passes this check, while
        // any move between different projects is refused.
        if (CurrentSolution is null || from != to)
            return false;
        try
        {
            var sources = from?.Sources ?? CurrentSolution.SharedCode;
            var snapshot = NavigatorTransferSnapshot.Collect(
                sources,
                GetEmptyFolderList(from),
                null,
                folder,
                null
            );
            return ApplyNavigatorTransfer(
                NavigatorTransferPlanner.Prepare(
                    snapshot,
                    new NavigatorTransferDestination(
                        CurrentSolution,
                        to,
                        destinationFolder,
                        null,
                        SourceBuildScope.Application
                    ),
                    sources,
                    folder
                )
            );
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return RejectNavigatorTransfer(ex.Message);
        }
    }

    /// <summary>
    /// The transfer's state (NavigatorTransfer) gives the action its three callbacks: applying a
    /// direction, the applying flag, and the restore hook taken before anything changes.
    /// </summary>
    private bool ApplyNavigatorTransfer(
        NavigatorTransferPlan plan,
        Action<IUndoAction>? recordUndo = null
    )
    {
        // The checks come in this order: read-only state, then a solution that was replaced after
        // planning, then a plan that changes nothing. Each one sets StatusText through
        // RejectNavigatorTransfer.
        if (BlockReadOnlyMutation(plan.IsCopy ? "copy source items" : "move source items"))
            return false;
        if (CurrentSolution != plan.Solution)
            return RejectNavigatorTransfer(
                "The destination solution changed. Try again."
            );
        if (!plan.HasChanges)
            return RejectNavigatorTransfer("The selected items already occupy this destination.");

        // Tab names are checkpointed before anything changes, so the failure path can put them
        // back.
        var restoreTabNames = _undoManager.CaptureRenameCheckpoint();
        // Designer type references, an empty map of detached tabs and the current selection are
        // captured before the action runs, so the transfer can put them back or update them.
        var transfer = new NavigatorTransfer
        {
            viewModel = this,
            recordUndo = recordUndo,
            plan = plan,
            designerReferences = CaptureDesignerTypeReferences(),
            detachedTabs = new Dictionary<ItemTabViewModel, int>(),
            previousSelection = SelectedNavigatorNode
        };
        transfer.action = new TransferNavigatorSubtreeAction(
            plan,
            transfer.Apply,
            transfer.SetApplying,
            transfer.CaptureRestore
        );
        // The undo step is recorded only once the whole transfer has been applied.
        var result = transfer.action.ApplyInitial(transfer.RecordUndo);
        // A non-null result is the failure message; the tab names are restored because the
        // partial apply may have renamed tabs.
        if (result is not null)
        {
            restoreTabNames();
            return RejectNavigatorTransfer(result);
        }

        // A plan with no sources moved only folders. For example, moving three sources reads
        // "Moved 3 source items.", and copying one reads "Copied 1 source item.", each followed by
        // the reference reminder.
        StatusText =
            plan.Sources.Count == 0
                ? "Transferred the selected folders."
                : $"{(plan.IsCopy ? "Copied" : "Moved")} {plan.Sources.Count} source {(plan.Sources.Count == 1 ? "item" : "items")}. "
                    + "Check the project for references to items outside the selection.";
        return true;
    }

    /// <summary>
    /// Yields the node itself and then every descendant in depth-first pre-order. The recursion
    /// goes as deep as the tree does.
    /// </summary>
    private static IEnumerable<NavigatorNodeViewModel> NavigatorDescendants(
        NavigatorNodeViewModel node
    ) => new[] { node }.Concat(node.Children.SelectMany(NavigatorDescendants));

    /// <summary>
    /// Returns false so that callers can end with a single return statement while still leaving the
    /// message in StatusText.
    /// </summary>
    private bool RejectNavigatorTransfer(string message)
    {
        StatusText = message;
        return false;
    }

    /// <summary>
    /// Refreshes plugin library references in the background and discards the result if the
    /// solution changed while the work was running.
    /// </summary>
    public async Task RefreshPluginLibraryReferencesAsync(PluginLibraryService library)
    {
        var solution = CurrentSolution;
        if (solution is null)
            return;
        var before = solution.PluginState;
        var projectIdentities = solution
            .Projects.Select(project => (project.Id, project.Type))
            .ToArray();
        // The background refresh works on a bare copy that holds only each project's Id, Name and
        // Type, so the live solution is never touched off the calling thread.
        var snapshot = new TelsarenSolution();
        foreach (var project in solution.Projects)
            snapshot.Projects.Add(
                new TelsarenProject
                {
                    Id = project.Id,
                    Name = project.Name,
                    Type = project.Type,
                }
            );
        var refreshed = await Task.Run(() =>
            before.RefreshLibrary(snapshot, library.ResolveExactForSolution)
        );
        // The inventory is read after the refresh and saved for plugin type hints, but only if the
        // checks below pass.
        var inventory = await library.GetInventoryAsync();
        // Results are dropped if the view model was disposed, the solution or its plugin state
        // object was replaced, or the list of project ids and types changed in content or order.
        if (
            _disposed
            || !ReferenceEquals(CurrentSolution, solution)
            || !ReferenceEquals(solution.PluginState, before)
            || !solution.Projects.Select(project => (project.Id, project.Type))
                .SequenceEqual(projectIdentities)
        )
            return;
        _pluginTypeHintInventory = inventory;
        // The new state is applied only when RefreshLibrary returned a different object, but the
        // navigator and the editor language context are rebuilt either way.
        if (!ReferenceEquals(before, refreshed))
            solution.RefreshPluginLibraryState(refreshed);
        RebuildNavigator(true);
        RefreshEditorLanguageContext();
    }

    /// <summary>
    /// Single-flight loader: a load still in progress is returned to every caller, and only a
    /// completed or absent load starts a new read.
    /// </summary>
    private Task RefreshPluginTypeHintInventoryAsync()
    {
        if (_disposed)
            return Task.CompletedTask;
        var load = _pluginTypeHintInventoryLoad;
        if (load is not null && !load.IsCompleted)
            return load;
        return _pluginTypeHintInventoryLoad = ReadPluginTypeHintInventoryAsync();
    }

    /// <summary>
    /// Failures of the listed types are ignored, which leaves the inventory null so that a later
    /// TYP002 diagnostic triggers another attempt.
    /// </summary>
    private async Task ReadPluginTypeHintInventoryAsync()
    {
        try
        {
            var inventory = await new PluginLibraryService().GetInventoryAsync();
            if (!_disposed)
                _pluginTypeHintInventory = inventory;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidOperationException
                or PluginContractException)
        {
        }
    }

    /// <summary>
    /// The inventory is loaded only while it is still null and at least one diagnostic has the code
    /// TYP002.
    /// </summary>
    private Task EnsurePluginTypeHintInventoryAsync(List<CompilationError> diagnostics) =>
        _pluginTypeHintInventory is null
        && diagnostics.Any(diagnostic => diagnostic.Code == "TYP002")
            ? RefreshPluginTypeHintInventoryAsync()
            : Task.CompletedTask;

    /// <summary>
    /// Returns the original list unchanged when there is no solution, no active project or no
    /// inventory items.
    /// </summary>
    private List<CompilationError> EnrichWithPluginTypeHints(List<CompilationError> diagnostics)
    {
        var solution = CurrentSolution;
        var project = ActiveProject;
        var inventory = _pluginTypeHintInventory;
        if (solution is null || project is null || inventory is null || inventory.Items.Count == 0)
            return diagnostics;

        var includedNamespaces = new HashSet<string>(
            solution.PluginState.GetProjectArchives(solution, project).Select(archive =>
                archive.Manifest.Namespace
            ),
            StringComparer.OrdinalIgnoreCase
        );
        // Maps each missing package id to a version. TryAdd keeps the first version seen when an
        // id repeats.
        var missingReleases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (
            var package in solution.PluginState.GetMissingProjectPackages(solution, project)
        )
            missingReleases.TryAdd(package.PackageId.Value, package.Version.Value);
        var hints = new List<PluginTypeHintPackage>();
        var suggested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in inventory.Items)
        {
            if (!item.IsValid || item.Manifest is null)
                continue;
            var ecosystemNamespace = item.Manifest.Namespace;
            // Skips empty namespaces, namespaces the project already includes, and namespaces
            // already suggested (compared ignoring case). Because of short-circuiting,
            // suggested.Add runs only after the first two tests pass.
            if (
                ecosystemNamespace.Length == 0
                || includedNamespaces.Contains(ecosystemNamespace)
                || !suggested.Add(ecosystemNamespace)
            )
                continue;
            // releaseVersion stays null when the package is not among the project's missing
            // packages.
            missingReleases.TryGetValue(item.PackageId.Value, out var releaseVersion);
            hints.Add(
                new PluginTypeHintPackage(
                    ecosystemNamespace,
                    item.Manifest.Name,
                    releaseVersion
                )
            );
        }
        // With no hints, the same list instance is returned and nothing is enriched.
        return hints.Count > 0
            ? PluginTypeDiagnosticHints.Enrich(diagnostics, hints).ToList()
            : diagnostics;
    }

    /// <summary>
    /// Joins "identity:sha256" for each archive with "|", in the order GetProjectArchives returns
    /// them. The result is empty when there are no archives and changes whenever any archive's hash
    /// changes.
    /// </summary>
    private static string GetPluginGraphSignature(TelsarenSolution solution, TelsarenProject project) =>
        string.Join(
            "|",
            solution
                .PluginState.GetProjectArchives(solution, project)
                .Select(archive => archive.Identity + ":" + archive.ArchiveSha256)
        );

    /// <summary>
    /// True when the project itself references plugins, or when any worker project listed in its
    /// build settings does. Worker ids are matched ignoring case, and ids with no matching project
    /// are ignored.
    /// </summary>
    private static bool HasExecutionPlugins(TelsarenSolution solution, TelsarenProject project) =>
        solution.PluginState.HasProjectReferences(solution, project)
        || project.BuildSettings.WorkerProjectIds.Any(id =>
            solution
                .Projects.FirstOrDefault(worker =>
                    worker.Id.Equals(id, StringComparison.OrdinalIgnoreCase)
                )
                is { } worker
            && solution.PluginState.HasProjectReferences(solution, worker)
        );
}

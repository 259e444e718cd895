/*
 * Carries out one navigator transfer of source files and the undo or redo of it. Apply brings
 * every dependent view up to date for the current direction: designer type references or layouts,
 * dirty-change subscriptions, open tabs and their projects, the navigator tree and its selection,
 * test staleness, app startup choices, dirty state and background compilation. CaptureRestore
 * snapshots the tabs, active tab, selection, structure flag and original layouts, and returns a
 * closure that puts them back. Tabs whose sources leave every collection are kept in detachedTabs
 * across Apply calls, so a later call can reinsert them.
 */
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    // Moved from MainWindowViewModel.HelperRecords.OtherVersion.cs (kept out of the build): the state of one navigator
    // transfer, whose Apply, SetApplying and CaptureRestore are the callbacks of
    // TransferNavigatorSubtreeAction (ApplyNavigatorTransfer).
    private sealed class NavigatorTransfer
    {
        public MainWindowViewModel viewModel;
        public Action<IUndoAction> recordUndo;
        public TransferNavigatorSubtreeAction action;
        /// <summary>
        /// Lets only the first Apply run the repair. Each later call instead replays the Before or
        /// After layouts of designerReferences.
        /// </summary>
        public bool repairedDesignerReferences;
        public DesignerTypeReferenceChange designerReferences;
        public NavigatorTransferPlan plan;
        /// <summary>
        /// Maps each tab closed by a transfer to its index at removal. The dictionary outlives a
        /// single Apply call, so a later undo or redo can reopen the tab at roughly the same place.
        /// </summary>
        public Dictionary<ItemTabViewModel, int> detachedTabs;
        public NavigatorNodeViewModel previousSelection;

        internal void SetApplying(bool value)
        {
            viewModel._applyingNavigatorTransfer = value;
        }

        /// <summary>
        /// Uses the supplied recorder when there is one, and otherwise pushes the action onto the
        /// view model's undo manager.
        /// </summary>
        internal void RecordUndo()
        {
            (recordUndo ?? new Action<IUndoAction>(viewModel._undoManager.Push)).Invoke(action);
        }

        internal void Apply(bool undo)
        {
            if (!repairedDesignerReferences)
            {
                viewModel.RepairDesignerTypeReferences(designerReferences, null, null);
                repairedDesignerReferences = true;
            }
            else
            {
                viewModel.ApplySourceLayouts(undo ? designerReferences.Before : designerReferences.After);
            }

            ResubscribeSources();

            // ToArray copies the matching tabs first, because the loop removes items from
            // OpenTabs.
            foreach (ItemTabViewModel tab in viewModel.OpenTabs.OfType<ItemTabViewModel>().Where(IsTransferredTab).ToArray())
            {
                if (viewModel.FindSourceCollectionContaining(tab.SourceFile) == null)
                {
                    // TryAdd keeps the index from the first removal if the same tab is detached
                    // again.
                    detachedTabs.TryAdd(tab, viewModel.OpenTabs.IndexOf(tab));
                    viewModel.OpenTabs.Remove(tab);
                }
            }

            // Only tabs whose source is back in some collection are reinserted, and tabs already
            // open are skipped.
            foreach (KeyValuePair<ItemTabViewModel, int> entry in detachedTabs.Where(entry => viewModel.FindSourceCollectionContaining(entry.Key.SourceFile) != null))
            {
                if (!viewModel.OpenTabs.Contains(entry.Key))
                {
                    // Clamps the saved index to the current tab count. With a saved index of 5 and
                    // three open tabs, the tab is appended at index 3.
                    viewModel.OpenTabs.Insert(Math.Min(entry.Value, viewModel.OpenTabs.Count), entry.Key);
                }
            }

            foreach (ItemTabViewModel tab in viewModel.OpenTabs.OfType<ItemTabViewModel>().Where(IsTransferredTab))
            {
                tab.SetProject(viewModel.FindProjectContainingSource(tab.SourceFile));
            }

            // If the active tab was just closed, focus falls back to the navigator tab.
            if (viewModel.ActiveTab is ItemTabViewModel activeTab && !viewModel.OpenTabs.Contains(activeTab))
            {
                viewModel.ActiveTab = viewModel.NavigatorTab;
            }

            viewModel._structureDirty = true;
            viewModel.RebuildNavigator(true);
            viewModel.RefreshOpenTabIdentities();

            // Undo restores the selection from before the transfer, while a forward apply selects
            // the first root of the plan, if any.
            if (undo)
            {
                RestoreSelection(previousSelection);
            }
            else
            {
                SourceFile root = plan.Roots.FirstOrDefault();
                if (root != null)
                {
                    viewModel.SelectSourceFileInNavigator(root);
                }
            }

            // Every project is marked stale and its tabs refresh their default web page choices,
            // not only the projects the plan touches.
            foreach (TelsarenProject project in viewModel.CurrentSolution.Projects)
            {
                viewModel.TestExplorer.MarkProjectStale(project.Id);
                foreach (ItemTabViewModel tab in viewModel.OpenTabs.OfType<ItemTabViewModel>().Where(tab => ReferenceEquals(tab.Project, project)))
                {
                    tab.RefreshDefaultWebPageChoices();
                }
            }

            // Startup choices are refreshed for each qualifying transferred source against each
            // project in the solution.
            foreach (SourceFile source in plan.Sources.Where(IsStartupChoiceSource))
            {
                foreach (TelsarenProject project in viewModel.CurrentSolution.Projects)
                {
                    viewModel.RefreshOpenAppStartupChoicesForSource(source, project);
                }
            }

            viewModel.UpdateDirtyState();
            viewModel.ScheduleBackgroundCompilation(false);
        }

        internal bool IsTransferredTab(ItemTabViewModel tab)
        {
            return plan.Sources.Contains(tab.SourceFile);
        }

        internal Action CaptureRestore()
        {
            // The snapshot is taken now, while the closure runs later, so it restores the state as
            // it was at capture time.
            object[] tabs = viewModel.OpenTabs.ToArray();
            object active = viewModel.ActiveTab;
            NavigatorNodeViewModel selection = viewModel.SelectedNavigatorNode;
            bool dirty = viewModel._structureDirty;
            SourceLayoutSnapshot[] layouts = designerReferences.OriginalLayouts
                .Select(pair => new SourceLayoutSnapshot(pair.Key, pair.Value))
                .ToArray();

            return () =>
            {
                // Layouts are restored before resubscribing, because ResubscribeSources decides
                // from collection membership which sources get the handler again.
                viewModel.ApplySourceLayouts(layouts);
                ResubscribeSources();

                viewModel.OpenTabs.Clear();
                foreach (object tab in tabs)
                {
                    viewModel.OpenTabs.Add(tab);
                }

                foreach (ItemTabViewModel tab in viewModel.OpenTabs.OfType<ItemTabViewModel>().Where(IsTransferredTab))
                {
                    tab.SetProject(viewModel.FindProjectContainingSource(tab.SourceFile));
                }

                viewModel._structureDirty = dirty;
                viewModel.RebuildNavigator(true);
                RestoreSelection(selection);
                viewModel.ActiveTab = active;
                viewModel.UpdateDirtyState();
            };
        }

        internal void RestoreSelection(NavigatorNodeViewModel selection)
        {
            // Tries three fallbacks in turn. First the same source if it is still in a collection,
            // then the same folder path in the same project, and last the first node of the same
            // kind and project. A null selection ends with no node selected.
            SourceFile source = selection?.SourceFile;
            if (source != null && viewModel.FindSourceCollectionContaining(source) != null)
            {
                viewModel.SelectSourceFileInNavigator(source);
                return;
            }

            if (selection?.NodeKind == NavigatorNodeKind.Folder)
            {
                viewModel.SelectedNavigatorNode = viewModel.FindFolderNode(selection.FolderPath, selection.Project);
                return;
            }

            viewModel.SelectedNavigatorNode = viewModel.NavigatorNodes
                .SelectMany(NavigatorDescendants)
                .FirstOrDefault(node => node.NodeKind == selection?.NodeKind && ReferenceEquals(node.Project, selection.Project));
        }

        private void ResubscribeSources()
        {
            foreach (SourceFile source in plan.Sources)
            {
                // The handler is detached first and reattached only for sources still found in a
                // collection, so sources moved out of every collection stay unsubscribed.
                source.PropertyChanged -= viewModel.OnSourceFileDirtyChanged;
                if (viewModel.FindSourceCollectionContaining(source) != null)
                {
                    viewModel.SubscribeToSourceFile(source);
                }
            }
        }
    }
}

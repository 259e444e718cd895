/*
 * Routes menu clicks, search panel input, view-model property changes and open-tab collection
 * changes to methods on mev and commands on vm, and hosts the dialogs and file pickers the shell
 * opens. One PropertyChanged event can start several independent updates, because each property
 * check below runs in turn unless an ActiveTab change returns early. When a tab leaves
 * vm.OpenTabs, its cached views are dropped from mev's per-tab dictionaries and any handlers
 * stored for it are unsubscribed. Async void handlers await their dialog or save work, since the
 * event signature returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.CodeCompletion;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Printing;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;
using Telsaren.StdLib.Web;

namespace Telsaren.Studio.Views {
    public partial class MainWindow : Window, IApplicationShutdownParticipant {
        private sealed partial class ShellHandlers
        {
            internal void OnEditMenuOpened(object? sender, RoutedEventArgs e)
            {
                mev.UpdateEditMenuState(vm);
                // The toggle-comment shortcut text is refreshed each time the Edit menu opens, not
                // once at setup, so it shows the gesture in effect at that moment.
                RefreshToggleCommentShortcutDisplay(toggleCommentMenuItem);
            }

            internal void OnGoToDefinitionClick(object? sender, RoutedEventArgs e)
            {
                mev.InvokeGoToDefinition(vm);
            }

            internal void OnZoomInClick(object? sender, RoutedEventArgs e)
            {
                // Each click changes the editor font size by one step, and zoom out passes -1 to
                // the same method.
                mev.AdjustEditorFontSize(1);
            }

            internal void OnZoomOutClick(object? sender, RoutedEventArgs e)
            {
                mev.AdjustEditorFontSize(-1);
            }

            internal void OnExpandAllSectionsClick(object? sender, RoutedEventArgs e)
            {
                mev.ExpandAllInspectorSections(vm);
            }

            internal void OnExpandAllSectionsMenuOpened(object? sender, RoutedEventArgs e)
            {
                mev.UpdateExpandAllSectionsMenuState(vm);
            }

            /// <summary>
            /// Event handlers must return void, so the About window is awaited here rather than
            /// returned as a task.
            /// </summary>
            internal async void OnAboutClick(object? sender, RoutedEventArgs e)
            {
                await App.ShowAboutWindowAsync(mev);
            }

            internal void OnSettingsClick(object? sender, RoutedEventArgs e)
            {
                mev.ShowSettingsWindow();
            }

            internal void OnPrintSourceClick(object? sender, RoutedEventArgs e)
            {
                // Printing runs only when the DataContext is a MainWindowViewModel; otherwise the
                // click does nothing. The scope is the current item and the last argument is
                // passed as null.
                if (mev.DataContext is MainWindowViewModel viewModel)
                    PrintSourceWindow.Show(viewModel, SourcePrintScope.CurrentItem, null);
            }

            internal void OnAppThemeChanged(object? sender, EventArgs e)
            {
                mev.OnThemeChanged();
            }

            internal void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
            {
                // Properties are matched by their name as a string, so a renamed view-model
                // property would stop triggering its update here.
                if (args.PropertyName == "IsBuildProgressVisible")
                    mev.UpdateBuildProgressWindow(vm);

                if (args.PropertyName is "CanUndo" or "CanRedo")
                    mev.UpdateUndoRedoMenuState(vm);

                if (args.PropertyName == "CanRenameSymbol")
                    mev.UpdateEditMenuState(vm);

                if (args.PropertyName is "ActiveTab" or "IsLeftSidebarVisible")
                {
                    // If restoring a dragged tab selection succeeds, the method returns at once.
                    // For an ActiveTab change this also skips the editor highlight refresh further
                    // down.
                    if (args.PropertyName == "ActiveTab" && mev.RestoreDraggedOpenTabSelection(vm))
                        return;

                    mev.UpdateContentForActiveTab(vm);
                    mev.UpdateEditMenuState(vm);
                    if (args.PropertyName == "ActiveTab")
                    {
                        // The tab strip is scrolled only when both the control and an active tab
                        // exist. Keyboard focus is then queued for the active code editor.
                        var tabStrip = mev.FindControl<ListBox>("TabStrip");
                        if (tabStrip != null && vm.ActiveTab != null)
                            tabStrip.ScrollIntoView(vm.ActiveTab);
                        QueueActiveCodeEditorFocus(vm);
                    }
                }

                // ActiveTab is listed here as well, so a tab switch also refreshes the highlight
                // after the content has been updated above.
                if (args.PropertyName is "CurrentPausedLine" or "CurrentPausedFile" or "ActiveTab" or "DebugHighlightLine")
                    mev.UpdateActiveEditorHighlight(vm);

                if (args.PropertyName is "CanDuplicateSelectedNavigatorSourceFile" or "IsSolutionReadOnly")
                    mev.UpdateEditMenuState(vm);

                if (args.PropertyName == "IsBottomPanelCollapsed")
                    mev.SetBottomPanelCollapsed(vm.IsBottomPanelCollapsed);

                if (args.PropertyName is "IsChatPanelOpen" or "IsChatPanelDetached")
                    mev.UpdateChatPanelPresentation(vm);

                if (args.PropertyName is "CanRun" or "CanRunRemotely" or "HasRemoteRunTargets")
                    mev.RebuildRunRemotelyMenus(vm);

                if (args.PropertyName == "CanRunPersonalIdeScript")
                {
                    // Both script menus are rebuilt in a posted callback at Background priority,
                    // so the rebuild runs after the current property-change handling has finished.
                    Dispatcher.UIThread.Post(() =>
                    {
                        mev.RebuildInWindowPersonalIdeScriptsMenu(vm);
                        mev.RebuildNativePersonalIdeScriptsMenu(vm);
                    }, DispatcherPriority.Background);
                }
            }

            internal void OnSearchResultsTapped(object? sender, TappedEventArgs args)
            {
                // The tap source can be any visual nested inside a list item, so the code walks up
                // to the enclosing ListBoxItem. Only a SearchResultEntry data context triggers
                // navigation, and taps outside items are ignored.
                if (args.Source is Visual visual
                    && visual.FindAncestorOfType<ListBoxItem>()?.DataContext is SearchResultEntry entry)
                {
                    vm.NavigateToSearchResultCommand.Execute(entry);
                }
            }

            internal void OnSearchResultsSelectionChanged(object? sender, SelectionChangedEventArgs e)
            {
                // Items that are not SearchResultEntry are filtered out. A null SelectedItems
                // becomes an empty array, so vm always receives a sequence.
                vm.SetSelectedSearchResults(
                    searchResultsList.SelectedItems?.OfType<SearchResultEntry>()
                    ?? Array.Empty<SearchResultEntry>());
            }

            internal void OnClearSearchClick(object? sender, RoutedEventArgs e)
            {
                // The field is cleared before the search runs, so the search command sees empty
                // text. Focus then returns to the field.
                searchPanelField.Clear();
                vm.ExecuteSearchCommand.Execute(null);
                searchPanelField.Focus();
            }

            internal void OnSearchFieldKeyDown(object? sender, KeyEventArgs e)
            {
                // Only Enter runs the search. Marking the event handled stops it from being
                // processed any further.
                if (e.Key == Key.Enter)
                {
                    vm.ExecuteSearchCommand.Execute(null);
                    e.Handled = true;
                }
            }

            internal void OnOpenTabsChanged(object? sender, NotifyCollectionChangedEventArgs args)
            {
                // Changes that carry no OldItems, such as additions, have nothing to release.
                if (args.OldItems == null)
                    return;

                foreach (var item in args.OldItems)
                {
                    // A Move or Replace can list a tab in OldItems while it is still open. The
                    // Contains check keeps the cached views of such tabs.
                    if (item is ItemTabViewModel itemTab && !vm.OpenTabs.Contains(itemTab))
                    {
                        mev._itemTabViews.Remove(itemTab);
                        mev._windowDesignerViews.Remove(itemTab);
                        mev._webDesignerViews.Remove(itemTab);
                        mev._mobileDesignerViews.Remove(itemTab);
                        mev._windowToggleBars.Remove(itemTab);
                        mev._menuBarEditorViews.Remove(itemTab);
                        mev._toolbarEditorViews.Remove(itemTab);
                        mev._navigationBarEditorViews.Remove(itemTab);
                        mev._designerViewSubscribed.Remove(itemTab);

                        // Remove with an out value returns the exact delegate that was subscribed,
                        // and that same instance is needed to unsubscribe.
                        if (mev._designerViewHandlers.Remove(itemTab, out var designerViewHandler))
                            itemTab.DesignerViewChanged -= designerViewHandler;

                        if (mev._webDesignerSelectionHandlers.Remove(itemTab, out var webSelectionHandler))
                        {
                            // If the tab no longer has a WebDesigner, the stored handler is
                            // dropped without being unsubscribed.
                            var webDesigner = itemTab.WebDesigner;
                            if (webDesigner != null)
                                webDesigner.SelectionChanged -= webSelectionHandler;
                        }

                        if (mev._desktopDesignerSelectionHandlers.Remove(itemTab, out var desktopSelectionHandler))
                            itemTab.PropertyChanged -= desktopSelectionHandler;
                    }
                    else if (item is LocalisationEditorViewModel localisation && !vm.OpenTabs.Contains(localisation))
                    {
                        mev._localisationViews.Remove(localisation);
                    }
                    else if (item is IdeScriptTabViewModel ideScript && !vm.OpenTabs.Contains(ideScript))
                    {
                        mev._ideScriptViews.Remove(ideScript);
                    }
                }
            }

            internal async Task ShowDesignerCommandPaletteAsync()
            {
                // The focus target is captured before the palette opens, so the callback can
                // return focus to it when the palette closes.
                var focus = mev.GetEditCommandFocusTarget();
                var dlg = new CommandPaletteDialog(vm, () => mev.FocusEditCommandTarget(focus));
                await dlg.ShowDialog(mev);
            }

            /// <summary>
            /// Returns the dialog's Confirmed flag after the modal delete dialog closes.
            /// </summary>
            internal async Task<bool> ConfirmProjectDeletionAsync(TelsarenProject project)
            {
                // Every project that lists this project id in its BuildSettings.WorkerProjectIds.
                var workerOwnerNames = vm.CurrentSolution?.Projects
                    .Where(owner => owner.BuildSettings.WorkerProjectIds.Contains(project.Id, StringComparer.OrdinalIgnoreCase))
                    .Select(owner => owner.Name)
                    .ToArray()
                    ?? Array.Empty<string>();

                // When no solution is loaded, the owner list is empty. Project ids are matched
                // ordinally and ignore case.
                var dialog = new DeleteProjectDialog(project, workerOwnerNames);
                await dialog.ShowDialog(mev);
                return dialog.Confirmed;
            }

            internal async void OnImportSolutionIdeScriptClick(object? sender, RoutedEventArgs e)
            {
                await mev.ImportSolutionIdeScriptAsync(vm);
            }

            internal async void OnSaveSolutionAsClick(object? sender, RoutedEventArgs e)
            {
                await mev.OnSaveSolutionAs(vm, false);
            }

            internal async Task<IReadOnlyList<string>> PickImageAssetPathsAsync()
            {
                // The start folder comes from the folder history for the ImageAssets purpose. The
                // chosen files are remembered afterwards, so the next image picker opens in the
                // same place. The All filter is offered next to the image patterns.
                var options = new FilePickerOpenOptions
                {
                    Title = "Import Image Assets",
                    AllowMultiple = true,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Images")
                        {
                            Patterns = new[] { "*.svg", "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.tif", "*.tiff", "*.webp" }
                        },
                        FilePickerFileTypes.All
                    },
                    SuggestedStartLocation = await App.FilePickerFolderHistory.TryResolveStartLocationAsync(
                        mev.PickerDialogs,
                        FilePickerPurpose.ImageAssets)
                };

                // The macOS edit-menu scope is disposed once the paths are collected, or if an
                // await throws.
                using (App.BeginMacOSFilePickerEditMenuScope())
                {
                    var files = await mev.PickerDialogs.OpenFilePickerAsync(options);
                    App.FilePickerFolderHistory.RememberSelection(FilePickerPurpose.ImageAssets, files);
                    // Files without a local path, or with a blank one, are dropped. The Cast only
                    // narrows the nullable type after that filter, and an empty selection gives an
                    // empty list.
                    return files.Select(f => f.TryGetLocalPath())
                                .Where(path => !string.IsNullOrWhiteSpace(path))
                                .Cast<string>()
                                .ToList();
                }
            }

            internal async Task<IReadOnlyList<string>> PickResourceFilePathsAsync()
            {
                // Unlike the image picker, this one calls mev.StorageProvider directly and uses no
                // folder history. It suggests no start folder and remembers no selection.
                using (App.BeginMacOSFilePickerEditMenuScope())
                {
                    var files = await mev.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = "Import Resource Files",
                        AllowMultiple = true,
                        FileTypeFilter = new[] { FilePickerFileTypes.All }
                    });
                    return files.Select(f => f.TryGetLocalPath())
                                .Where(path => !string.IsNullOrWhiteSpace(path))
                                .Cast<string>()
                                .ToList();
                }
            }
        }
    }
}

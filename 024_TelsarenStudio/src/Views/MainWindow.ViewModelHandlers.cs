/*
 * Event handlers for the main window: menu clicks and menu openings, view-model property changes,
 * search panel input, open-tab removals, dialogs and file pickers. Most menu handlers only forward
 * to helpers defined elsewhere in the class. OnViewModelPropertyChanged routes each changed
 * property name to the refresh it needs, such as menus, editor highlight, panels or run menus.
 * When tabs close, the window drops every per-tab view it cached and detaches the handlers it
 * attached for that tab. The file pickers return only the chosen items that resolve to a local
 * path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Reflection.Metadata;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ColorDocument.Avalonia;
using ColorTextBlock.Avalonia;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Automation;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Search;
using AvaloniaEdit.TextMate;
using Markdown.Avalonia;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Printing;
using Telsaren.Studio.ViewModels;
using DataFormats = Avalonia.Input.DataFormats;

namespace Telsaren.Studio.Views
{
    public partial class MainWindow : Window, IApplicationShutdownParticipant
    {
        private void OnEditMenuOpened(MainWindowViewModel vm, MenuItem toggleCommentMenuItem)
        {
            // Both refreshes run each time the menu opens, so its enabled items and the
            // toggle-comment shortcut text match the current state rather than the state when the
            // menu was built.
            UpdateEditMenuState(vm);
            RefreshToggleCommentShortcutDisplay(toggleCommentMenuItem);
        }

        private void OnGoToDefinitionClick(MainWindowViewModel vm)
        {
            InvokeGoToDefinition(vm);
        }

        private void OnZoomInClick()
        {
            // Steps the editor font size up by one unit through the shared helper; zoom out passes
            // -1 to the same helper.
            AdjustEditorFontSize(1);
        }

        private void OnZoomOutClick()
        {
            AdjustEditorFontSize(-1);
        }

        private void OnExpandAllSectionsClick(MainWindowViewModel vm)
        {
            ExpandAllInspectorSections(vm);
        }

        private void OnExpandAllSectionsMenuOpened(MainWindowViewModel vm)
        {
            UpdateExpandAllSectionsMenuState(vm);
        }

        /// <summary>
        /// This is async void because it is an event handler, so no caller observes an exception
        /// thrown by the About window task.
        /// </summary>
        private async void OnAboutClick()
        {
            await App.ShowAboutWindowAsync(this);
        }

        private void OnSettingsClick()
        {
            ShowSettingsWindow();
        }

        private void OnPrintSourceClick()
        {
            // If the DataContext is not the main view model, nothing is printed; otherwise
            // printing covers only the current item.
            if (DataContext is MainWindowViewModel viewModel)
            {
                PrintSourceWindow.Show(viewModel, SourcePrintScope.CurrentItem, null);
            }
        }

        private void OnThemeVariantChanged(object? sender, EventArgs e)
        {
            OnThemeChanged();
        }

        /// <summary>
        /// Each check is a separate if, so one property name can hit several branches; "ActiveTab",
        /// for example, runs the tab block and then the highlight refresh.
        /// </summary>
        private void OnViewModelPropertyChanged(MainWindowViewModel vm, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "IsBuildProgressVisible")
            {
                UpdateBuildProgressWindow(vm);
            }

            if (args.PropertyName is "CanUndo" or "CanRedo")
            {
                UpdateUndoRedoMenuState(vm);
            }

            if (args.PropertyName == "CanRenameSymbol")
            {
                UpdateEditMenuState(vm);
            }

            if (args.PropertyName is "ActiveTab" or "IsLeftSidebarVisible")
            {
                // If a dragged tab's selection is restored, the method returns early, which also
                // skips the highlight, panel and menu checks below for this notification.
                if (args.PropertyName == "ActiveTab" && RestoreDraggedOpenTabSelection(vm))
                {
                    return;
                }

                UpdateContentForActiveTab(vm);
                UpdateEditMenuState(vm);
                if (args.PropertyName == "ActiveTab")
                {
                    // FindControl returns null when no control has that name, and then scrolling
                    // is skipped.
                    var tabStrip = this.FindControl<ListBox>("TabStrip");
                    if (tabStrip != null && vm.ActiveTab != null)
                    {
                        tabStrip.ScrollIntoView(vm.ActiveTab);
                    }
                    QueueActiveCodeEditorFocus(vm);
                }
            }

            // The debug highlight is recomputed both when the paused location changes and when
            // another tab becomes active.
            if (args.PropertyName is "CurrentPausedLine" or "CurrentPausedFile" or "ActiveTab" or "DebugHighlightLine")
            {
                UpdateActiveEditorHighlight(vm);
            }

            if (args.PropertyName is "CanDuplicateSelectedNavigatorSourceFile" or "IsSolutionReadOnly")
            {
                UpdateEditMenuState(vm);
            }

            if (args.PropertyName == "IsBottomPanelCollapsed")
            {
                SetBottomPanelCollapsed(vm.IsBottomPanelCollapsed);
            }

            if (args.PropertyName is "IsChatPanelOpen" or "IsChatPanelDetached")
            {
                UpdateChatPanelPresentation(vm);
            }

            if (args.PropertyName is "CanRun" or "CanRunRemotely" or "HasRemoteRunTargets")
            {
                RebuildRunRemotelyMenus(vm);
            }

            if (args.PropertyName == "CanRunPersonalIdeScript")
            {
                // The two script menus are rebuilt at Background priority, so the rebuild runs
                // later on the UI thread instead of inside this property-change notification.
                Dispatcher.UIThread.Post(() =>
                {
                    RebuildInWindowPersonalIdeScriptsMenu(vm);
                    RebuildNativePersonalIdeScriptsMenu(vm);
                }, DispatcherPriority.Background);
            }
        }

        private void OnSearchResultTapped(MainWindowViewModel vm, TappedEventArgs args)
        {
            // A tap can land on a nested visual, so the code walks up to the enclosing ListBoxItem
            // to find its entry; taps outside an item do nothing.
            if (args.Source is Visual visual &&
                visual.FindAncestorOfType<ListBoxItem>()?.DataContext is SearchResultEntry entry)
            {
                vm.NavigateToSearchResultCommand.Execute(entry);
            }
        }

        private void OnSearchResultsSelectionChanged(MainWindowViewModel vm, ListBox searchResultsList)
        {
            // SelectedItems can be null, and then an empty sequence is passed; OfType drops any
            // selected item that is not a search result.
            vm.SetSelectedSearchResults(
                searchResultsList.SelectedItems?.OfType<SearchResultEntry>() ?? Array.Empty<SearchResultEntry>());
        }

        private void OnClearSearchClick(MainWindowViewModel vm, TextBox searchPanelField)
        {
            searchPanelField.Clear();
            vm.ExecuteSearchCommand.Execute(null);
            // Focus returns to the field so the user can type a new query straight away.
            searchPanelField.Focus();
        }

        private void OnSearchFieldKeyDown(MainWindowViewModel vm, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                vm.ExecuteSearchCommand.Execute(null);
                // Marking Enter as handled stops the routed key event from reaching later handlers
                // that ignore handled events.
                e.Handled = true;
            }
        }

        private void OnOpenTabsCollectionChanged(MainWindowViewModel vm, NotifyCollectionChangedEventArgs args)
        {
            // Adds carry no OldItems, so only removals and replacements reach the cleanup loop.
            if (args.OldItems == null)
            {
                return;
            }

            foreach (var item in args.OldItems)
            {
                // A tab still in OpenTabs, for example one that was moved, keeps its cached views
                // and subscriptions.
                if (item is ItemTabViewModel tab && !vm.OpenTabs.Contains(tab))
                {
                    _itemTabViews.Remove(tab);
                    _windowDesignerViews.Remove(tab);
                    _webDesignerViews.Remove(tab);
                    _mobileDesignerViews.Remove(tab);
                    _windowToggleBars.Remove(tab);
                    _menuBarEditorViews.Remove(tab);
                    _toolbarEditorViews.Remove(tab);
                    _navigationBarEditorViews.Remove(tab);
                    _designerViewSubscribed.Remove(tab);
                    // Removing the stored delegate and unsubscribing it together means the tab no
                    // longer calls back into this window after it closes.
                    if (_designerViewHandlers.Remove(tab, out var designerViewHandler))
                    {
                        tab.DesignerViewChanged -= designerViewHandler;
                    }
                    if (_webDesignerSelectionHandlers.Remove(tab, out var webSelectionHandler))
                    {
                        // The web designer can be null by now, and in that case its selection
                        // handler cannot be detached.
                        var webDesigner = tab.WebDesigner;
                        if (webDesigner != null)
                        {
                            webDesigner.SelectionChanged -= webSelectionHandler;
                        }
                    }
                    if (_desktopDesignerSelectionHandlers.Remove(tab, out var desktopSelectionHandler))
                    {
                        tab.PropertyChanged -= desktopSelectionHandler;
                    }
                }
                else if (item is IdeScriptTabViewModel scriptTab && !vm.OpenTabs.Contains(scriptTab))
                {
                    _ideScriptViews.Remove(scriptTab);
                }
            }
        }

        private async Task ShowCommandPaletteAsync(MainWindowViewModel vm)
        {
            // Focus is captured before the dialog takes it; the callback passed to the dialog sets
            // the editor and navigator focus flags from this snapshot.
            var focus = GetEditCommandFocusTarget();
            var dlg = new CommandPaletteDialog(vm, () =>
            {
                vm.IsEditorFocused = focus == EditCommandFocusTarget.Editor;
                vm.IsNavigatorFocused = focus == EditCommandFocusTarget.Navigator;
            });
            await dlg.ShowDialog(this);
        }

        private async Task<bool> ShowDeleteProjectConfirmationAsync(MainWindowViewModel vm, TelsarenProject project)
        {
            // Collects the names of projects whose build settings list this project's id as a
            // worker, comparing ids case-insensitively; with no solution the list is empty.
            var worker = vm.CurrentSolution?.Projects
                .Where(owner => owner.BuildSettings.WorkerProjectIds.Contains(project.Id, StringComparer.OrdinalIgnoreCase))
                .Select(owner => owner.Name)
                .ToArray() ?? Array.Empty<string>();
            var dlg = new DeleteProjectDialog(project, worker);
            await dlg.ShowDialog(this);
            // The result is read after the modal dialog closes.
            return dlg.Confirmed;
        }

        private async void OnImportSolutionIdeScriptOnMac(MainWindowViewModel vm)
        {
            await ImportSolutionIdeScriptAsync(vm);
        }

        private async void OnSaveSolutionAsOnMac(MainWindowViewModel vm)
        {
            // saveACopy is false, so this runs a regular Save As and not a save of a copy.
            await OnSaveSolutionAs(vm, saveACopy: false);
        }

        private async Task<IReadOnlyList<string>> PickImageAssetFilesAsync()
        {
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
                }
            };
            options.SuggestedStartLocation = await App.FilePickerFolderHistory.TryResolveStartLocationAsync(PickerDialogs, FilePickerPurpose.ImageAssets);

            // The scope stays open until the picker returns and the path list has been built.
            using (App.BeginMacOSFilePickerEditMenuScope())
            {
                var files = await PickerDialogs.OpenFilePickerAsync(options);
                App.FilePickerFolderHistory.RememberSelection(FilePickerPurpose.ImageAssets, files);
                // Items with no local path, or only whitespace, are dropped; if three files are
                // picked and one has no local path, two paths come back. Cast only narrows the
                // nullable type.
                return files
                    .Select(f => f.TryGetLocalPath())
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Cast<string>()
                    .ToList();
            }
        }

        private async Task<IReadOnlyList<string>> PickResourceFilesAsync()
        {
            // Unlike the image picker, this one calls StorageProvider directly and neither reads
            // nor updates the folder history.
            using (App.BeginMacOSFilePickerEditMenuScope())
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Import Resource Files",
                    AllowMultiple = true,
                    FileTypeFilter = new[] { FilePickerFileTypes.All }
                });
                return files
                    .Select(f => f.TryGetLocalPath())
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Cast<string>()
                    .ToList();
            }
        }
    }
}

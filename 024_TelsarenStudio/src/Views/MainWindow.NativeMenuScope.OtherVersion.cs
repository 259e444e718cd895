/*
 * Handles the main window's native menu bar. Click handlers pass the work to view-model operations
 * or to window helpers, and menu-open handlers refresh item state just before a menu is shown.
 * OnViewModelPropertyChanged keeps each menu item's IsEnabled, IsChecked, IsVisible or Header in
 * step with its view-model property, so menu state follows change notifications instead of being
 * polled. Both publish paths first ask to close an active mobile-preview tab and give up the
 * action if that close is refused. All handlers read the same vm reference and the named menu
 * items of the partial class.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Printing;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    /// <summary>
    /// Awaits the solution chooser. vm! only silences the nullable warning and adds no runtime
    /// check.
    /// </summary>
    private async void OpenChooser(object? _, EventArgs __)
    {
        await OnOpenSolution(vm!);
    }
    private void OnMenuOpen(object? _, EventArgs __)
    {
        // Reads the chooser flag once so that New Solution and the chooser item always get the
        // same value. Printing needs an active project, whatever the chooser state.
        bool chooserOpen = App.IsChooserOpen;
        newSolution.IsEnabled = !chooserOpen;
        solutionChooser.IsEnabled = !chooserOpen;
        printSource.IsEnabled = vm.HasActiveProject;
    }

    /// <summary>
    /// Undo and Redo share ExecuteUndoRedo and differ only in the redo flag.
    /// </summary>
    private void OnUndoFromEditMenu(object? sender, EventArgs e)
    {
        ExecuteUndoRedo(vm, redo: false);
    }

    private void OnRedoFromEditMenu(object? sender, EventArgs e)
    {
        ExecuteUndoRedo(vm, redo: true);
    }

    private void OnPrintSourceFile(object? sender, EventArgs e)
    {
        // Opens the print window limited to the current item. The third argument is passed as
        // null.
        PrintSourceWindow.Show(vm, SourcePrintScope.CurrentItem, null);
    }
    private async void OnPublish(object? sender, EventArgs e)
    {
        // With no active tab, preferred is null and the pattern test fails, so no close is
        // requested and publishing goes ahead.
        ItemTabViewModel? preferred = vm.ActiveItemTab;
        // A mobile-preview tab must close before publishing. If RequestCloseAsync returns false,
        // the handler returns and nothing is published.
        if (preferred?.Document is IMobilePreviewDocument
            && !await RequestCloseAsync(preferred))
        {
            return;
        }

        // Local publish takes the mobileTarget menu item rather than a resolved run target.
        vm.Publish(mobileTarget);
    }
    private async void OnPublishRemote(object? sender, EventArgs e)
    {
        ItemTabViewModel? preferred = vm.ActiveItemTab;
        if (preferred?.Document is IMobilePreviewDocument
            && !await RequestCloseAsync(preferred))
        {
            return;
        }

        // With no active tab, the view model's active run target is used. Otherwise the first
        // non-local run target whose SelectionValue equals the tab document's MobileBuildTarget
        // and whose DeviceName equals its DeployDeviceName is used. If none match, target is null.
        RunTargetItem? target = preferred == null
            ? vm.ActiveRunTarget
            : vm.RunTargets.FirstOrDefault(candidate =>
                candidate.Type != RunTargetType.Local
                && candidate.SelectionValue == preferred.Document.MobileBuildTarget
                && candidate.DeviceName == preferred.Document.DeployDeviceName);

        // Only an iOS target, or an Android target with a non-blank Serial, is published directly
        // to the device. For example, an Android target whose Serial is "  " fails
        // IsNullOrWhiteSpace. A null target fails both tests. Either case falls through to
        // PublishRemote.
        if (target?.Type == RunTargetType.Ios
            || (target?.Type == RunTargetType.Android
                && !string.IsNullOrWhiteSpace(target.Serial)))
        {
            // The return stops the fallback PublishRemote call from also running after a direct
            // device publish.
            await vm.PublishRemotelyAsync(target);
            return;
        }

        vm.PublishRemote(mobileTarget);
    }

    /// <summary>
    /// Runs when any native menu closes. It saves the sidebar split without holding the UI for
    /// long.
    /// </summary>
    private async void OnNativeMenuClosed(object? sender, EventArgs e)
    {
        try
        {
            // WaitAsync stops waiting after 750 ms and throws a TimeoutException. The persistence
            // task itself is not cancelled and keeps running.
            await vm.PersistSidebarPanelSplit()
                .WaitAsync(TimeSpan.FromMilliseconds(750));
        }
        catch (Exception ex)
        {
            // Timeouts and persistence errors are only traced. Rethrowing from an async void
            // handler would raise the exception on the UI synchronization context.
            Trace.WriteLine($"Telsaren Studio main-menu source-pane persistence failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Works out the insert items that depend on two inputs. It is called from both the
    /// CanInsertItem and CanAddDesktopSource notifications, because a change in either one can
    /// change the result.
    /// </summary>
    private void UpdateNewDesktopWindowShortcutEligibility()
    {
        // Desktop items need both flags. For example, CanInsertItem true with CanAddDesktopSource
        // false disables all four. The two web items depend only on CanAddWebPage.
        bool newItem = vm.CanInsertItem && vm.CanAddDesktopSource;
        insertContainer.IsEnabled = newItem;
        insertWindow.IsEnabled = newItem;
        insertMenuBar.IsEnabled = newItem;
        insertToolbar.IsEnabled = newItem;
        insertNavigationBar.IsEnabled = vm.CanAddWebPage;
        insertWebContainer.IsEnabled = vm.CanAddWebPage;
    }
    /// <summary>
    /// Maps one changed view-model property to the menu items it affects. It always reads current
    /// values from vm rather than using anything carried in the event args. Property names with no
    /// case are ignored.
    /// </summary>
    private void OnViewModelPropertyChanged(object? _, PropertyChangedEventArgs args)
    {
        // This sits outside the switch because IsBuilding is also a case label in the run/debug
        // group below. Keeping it separate lets a single IsBuilding notification update both
        // pluginLibrary and that group.
        if (args.PropertyName == nameof(MainWindowViewModel.IsBuilding))
        {
            pluginLibrary.IsEnabled = !vm.IsBuilding;
        }
        switch (args.PropertyName)
        {
            case nameof(MainWindowViewModel.IsBuildProgressVisible):
                // Sets every top-level NativeMenuItem to the same value. OfType skips entries that
                // are not NativeMenuItem. When progress hides, all of them become enabled again,
                // whatever individual state they had before.
                foreach (NativeMenuItem item in nativeMenu.Items.OfType<NativeMenuItem>())
                {
                    item.IsEnabled = !vm.IsBuildProgressVisible;
                }
                break;
            case nameof(MainWindowViewModel.CanAddSolutionIdeScript):
                newSolutionScript.IsEnabled = vm.CanAddSolutionIdeScript;
                importSolutionScript.IsEnabled = vm.CanAddSolutionIdeScript;
                break;
            case nameof(MainWindowViewModel.CanAddCurrentScriptToSolution):
                addCurrentScript.IsEnabled = vm.CanAddCurrentScriptToSolution;
                break;
            case nameof(MainWindowViewModel.CanSave):
                save.IsEnabled = vm.CanSave;
                break;
            case nameof(MainWindowViewModel.CanSaveAs):
                saveAs.IsEnabled = vm.CanSaveAs;
                break;
            case nameof(MainWindowViewModel.CanRefreshGitStatus):
                refreshSourceControl.IsEnabled = vm.CanRefreshGitStatus;
                break;
            case nameof(MainWindowViewModel.CanSetUpGitRepository):
                setupSourceControl.IsEnabled = vm.CanSetUpGitRepository;
                break;
            case nameof(MainWindowViewModel.CanCreateGitBranch):
                createBranchSourceControl.IsEnabled = vm.CanCreateGitBranch;
                break;
            case nameof(MainWindowViewModel.CanSwitchGitBranch):
                switchSourceControl.IsEnabled = vm.CanSwitchGitBranch;
                break;
            case nameof(MainWindowViewModel.CanCommitGitChanges):
                commitSourceControl.IsEnabled = vm.CanCommitGitChanges;
                break;
            case nameof(MainWindowViewModel.SourceControlAvailabilityText):
                sourceControlStatus.Header = vm.SourceControlAvailabilityText;
                break;
            // Any of these notifications refreshes the whole run, build, publish and debug set
            // from current values. The items stay consistent even when only one input changed.
            case nameof(MainWindowViewModel.IsRunning):
            case nameof(MainWindowViewModel.IsPreparingRun):
            case nameof(MainWindowViewModel.IsBuilding):
            case nameof(MainWindowViewModel.CanRun):
            case nameof(MainWindowViewModel.CanProfile):
            case nameof(MainWindowViewModel.CanOpenWebApp):
            case nameof(MainWindowViewModel.HasRemoteRunTargets):
            case nameof(MainWindowViewModel.CurrentSolution):
            case nameof(MainWindowViewModel.ActiveProject):
            case nameof(MainWindowViewModel.CanRunRemotely):
            case nameof(MainWindowViewModel.CanProfileRemotely):
                run.IsEnabled = vm.CanRun;
                profileApp.IsEnabled = vm.CanProfile;
                openWebApp.IsEnabled = vm.CanOpenWebApp;
                build.IsEnabled = vm.CanBuild;
                publish.IsEnabled = vm.CanPublish;
                // Resume/Pause is enabled from IsRunning directly, not from a Can property.
                resumePause.IsEnabled = vm.IsRunning;
                stopDebugging.IsEnabled = vm.CanStopDebugging;
                stepSubmenu.IsEnabled = vm.CanStep;
                stepOver.IsEnabled = vm.CanStep;
                stepInto.IsEnabled = vm.CanStep;
                stepOut.IsEnabled = vm.CanStep;
                profileRemotely.IsEnabled = vm.CanProfileRemotely;
                // The remote run submenu is rebuilt from scratch because its entries depend on the
                // current run targets.
                RebuildNativeRunRemotelyMenu(vm);
                break;
            // Any mobile-target notification refreshes visibility, check marks and enablement
            // together. This keeps the three mode items' checked states matched to the view model.
            case nameof(MainWindowViewModel.IsMobilePreviewSelected):
            case nameof(MainWindowViewModel.IsMobileSimulatorSelected):
            case nameof(MainWindowViewModel.IsMobileDeviceSelected):
            case nameof(MainWindowViewModel.CanSelectMobileTarget):
            case nameof(MainWindowViewModel.HasMobileApplication):
            case nameof(MainWindowViewModel.CanResetMobilePreviewData):
                mobileTarget.IsVisible = vm.HasMobileApplication;
                mobilePreview.IsChecked = vm.IsMobilePreviewSelected;
                mobileSimulator.IsChecked = vm.IsMobileSimulatorSelected;
                mobileDevice.IsChecked = vm.IsMobileDeviceSelected;
                // The chained assignment runs right to left, so all three mode items get
                // vm.CanSelectMobileTarget.
                mobilePreview.IsEnabled = mobileSimulator.IsEnabled = mobileDevice.IsEnabled = vm.CanSelectMobileTarget;
                mobileReset.IsEnabled = vm.CanResetMobilePreviewData;
                break;
            case nameof(MainWindowViewModel.CanRunSolutionTests):
                runSolutionTests.IsEnabled = vm.CanRunSolutionTests;
                break;
            // Run, caret-run, caret-debug and rerun-failed share CanRunTests. Only Stop uses
            // CanStopTests, and either notification refreshes all five.
            case nameof(MainWindowViewModel.CanRunTests):
            case nameof(MainWindowViewModel.CanStopTests):
                runActiveProjectTests.IsEnabled = vm.CanRunTests;
                runTestAtCaret.IsEnabled = vm.CanRunTests;
                debugTestAtCaret.IsEnabled = vm.CanRunTests;
                rerunFailedTests.IsEnabled = vm.CanRunTests;
                stopTests.IsEnabled = vm.CanStopTests;
                break;
            case nameof(MainWindowViewModel.CanAddUnitTest):
                addUnitTest.IsEnabled = vm.CanAddUnitTest;
                addTestHelper.IsEnabled = vm.CanAddUnitTest;
                break;
            // A change of IsPaused updates the header text from DebugResumePauseMenuHeader.
            // Enablement is left to the run/debug group.
            case nameof(MainWindowViewModel.IsPaused):
                resumePause.Header = vm.DebugResumePauseMenuHeader;
                break;
            // Repeats the step updates from the run/debug group so that a lone CanStep
            // notification also reaches the step submenu and its three items.
            case nameof(MainWindowViewModel.CanStep):
                stepSubmenu.IsEnabled = vm.CanStep;
                stepOver.IsEnabled = vm.CanStep;
                stepInto.IsEnabled = vm.CanStep;
                stepOut.IsEnabled = vm.CanStep;
                break;
            case nameof(MainWindowViewModel.CanStopDebugging):
                stopDebugging.IsEnabled = vm.CanStopDebugging;
                break;
            case nameof(MainWindowViewModel.CanRunCurrentIdeScript):
                runCurrentIdeScript.IsEnabled = vm.CanRunCurrentIdeScript;
                break;
            case nameof(MainWindowViewModel.CanDebugCurrentIdeScript):
                debugCurrentIdeScript.IsEnabled = vm.CanDebugCurrentIdeScript;
                break;
            case nameof(MainWindowViewModel.CanStopIdeScript):
                stopIdeScript.IsEnabled = vm.CanStopIdeScript;
                break;
            case nameof(MainWindowViewModel.CanBuild):
                build.IsEnabled = vm.CanBuild;
                break;
            // Build visibility is tracked apart from enablement. A visible build item can still be
            // disabled by CanBuild.
            case nameof(MainWindowViewModel.IsBuildAvailableForApplication):
                build.IsVisible = vm.IsBuildAvailableForApplication;
                break;
            case nameof(MainWindowViewModel.CanPublish):
                publish.IsEnabled = vm.CanPublish;
                break;
            case nameof(MainWindowViewModel.HasActiveProject):
                analyse.IsEnabled = vm.HasActiveProject;
                break;
            case nameof(MainWindowViewModel.CanInsertItem):
                insertClass.IsEnabled = vm.CanInsertItem;
                insertInterface.IsEnabled = vm.CanInsertItem;
                insertModule.IsEnabled = vm.CanInsertItem;
                insertFolder.IsEnabled = vm.CanInsertItem;
                UpdateNewDesktopWindowShortcutEligibility();
                break;
            case nameof(MainWindowViewModel.CanAddDesktopSource):
                UpdateNewDesktopWindowShortcutEligibility();
                break;
            // All three notifications drive a single item from the context-specific flag. A change
            // to either broader flag updates the item only through the value
            // CanAddEnumerationForCurrentContext has at that moment.
            case nameof(MainWindowViewModel.CanAddEnumerationSource):
            case nameof(MainWindowViewModel.CanAddEnumeration):
            case nameof(MainWindowViewModel.CanAddEnumerationForCurrentContext):
                insertEnumeration.IsEnabled = vm.CanAddEnumerationForCurrentContext;
                break;
            case nameof(MainWindowViewModel.CanAddImageAssets):
                insertImageAssets.IsEnabled = vm.CanAddImageAssets;
                break;
            case nameof(MainWindowViewModel.CanAddProjectResources):
                insertProjectResources.IsEnabled = vm.CanAddProjectResources;
                insertProjectResourceFolder.IsEnabled = vm.CanAddProjectResources;
                break;
            case nameof(MainWindowViewModel.BreakpointToggleHeader):
                breakpointToggle.Header = vm.BreakpointToggleHeader;
                break;
            case nameof(MainWindowViewModel.LeftSidebarMenuHeader):
                viewLeftSidebar.Header = vm.LeftSidebarMenuHeader;
                break;
            case nameof(MainWindowViewModel.ChatPanelMenuHeader):
                viewAiAssistant.Header = vm.ChatPanelMenuHeader;
                break;
            case nameof(MainWindowViewModel.ChatPanelLocationMenuHeader):
                viewAiAssistantLocation.Header = vm.ChatPanelLocationMenuHeader;
                break;
            case nameof(MainWindowViewModel.IsAiAssistantEnabled):
                viewAiAssistant.IsEnabled = vm.IsAiAssistantEnabled;
                viewAiAssistantLocation.IsEnabled = vm.IsAiAssistantEnabled;
                break;
            case nameof(MainWindowViewModel.BottomPanelMenuHeader):
                viewBottomPanel.Header = vm.BottomPanelMenuHeader;
                break;
            case nameof(MainWindowViewModel.CanToggleBreakpoint):
                breakpointToggle.IsEnabled = vm.CanToggleBreakpoint;
                break;
            // Show All Breakpoints follows the same flag as Clear All, so both are enabled or
            // disabled together.
            case nameof(MainWindowViewModel.CanClearAllBreakpoints):
                clearAllBreakpoints.IsEnabled = vm.CanClearAllBreakpoints;
                showAllBreakpoints.IsEnabled = vm.CanClearAllBreakpoints;
                break;
            case nameof(MainWindowViewModel.CanAddConstant):
                insertConstant.IsEnabled = vm.CanAddConstant;
                break;
            case nameof(MainWindowViewModel.CanAddMultipleFields):
                insertMultipleFields.IsEnabled = vm.CanAddMultipleFields;
                break;
            case nameof(MainWindowViewModel.CanAddConstructor):
                insertConstructor.IsEnabled = vm.CanAddConstructor;
                break;
            case nameof(MainWindowViewModel.CanAddDestructor):
                insertDestructor.IsEnabled = vm.CanAddDestructor;
                break;
            case nameof(MainWindowViewModel.CanAddEvent):
                insertEvent.IsEnabled = vm.CanAddEvent;
                break;
            case nameof(MainWindowViewModel.CanAddEventHandler):
                insertEventHandler.IsEnabled = vm.CanAddEventHandler;
                break;
            case nameof(MainWindowViewModel.CanAddMethod):
                insertMethod.IsEnabled = vm.CanAddMethod;
                break;
            case nameof(MainWindowViewModel.CanAddExtensionMethod):
                insertExtensionMethod.IsEnabled = vm.CanAddExtensionMethod;
                break;
            case nameof(MainWindowViewModel.CanAddProperty):
                insertProperty.IsEnabled = vm.CanAddProperty;
                break;
            case nameof(MainWindowViewModel.CanAddComputedProperty):
                insertComputedProperty.IsEnabled = vm.CanAddComputedProperty;
                break;
            case nameof(MainWindowViewModel.CanAddNote):
                insertNote.IsEnabled = vm.CanAddNote;
                break;
            case nameof(MainWindowViewModel.CanAddProject):
                addProject.IsEnabled = vm.CanAddProject;
                break;
            case nameof(MainWindowViewModel.CanDeleteProject):
                deleteProject.IsEnabled = vm.CanDeleteProject;
                break;
        }
    }
    /// <summary>
    /// The edit-menu handlers below forward to focused-editor or active-context helpers and add no
    /// checks of their own.
    /// </summary>
    private void HandlePasteWithoutFormattingFromEditMenu(object? sender, EventArgs e)
    {
        HandlePasteWithoutFormatting();
    }
    private void OnNativeDuplicateFromEditMenu(object? sender, EventArgs e)
    {
        DuplicateInActiveContext(vm);
    }

    private void OnNativeSelectAllFromEditMenu(object? sender, EventArgs e)
    {
        SelectAllInActiveContext(vm);
    }

    private void OnNativeCommentCodeFromEditMenu(object? sender, EventArgs e)
    {
        ToggleCommentOnFocusedEditor();
    }

    private void OnNativeLowerCaseFromEditMenu(object? sender, EventArgs e)
    {
        // The lower flag picks the direction: true for lower case, false for upper case.
        TryConvertCaseInFocusedEditor(lower: true);
    }

    private void OnNativeUpperCaseFromEditMenu(object? sender, EventArgs e)
    {
        TryConvertCaseInFocusedEditor(lower: false);
    }

    private void OnNativeDeleteLinesFromEditMenu(object? sender, EventArgs e)
    {
        DeleteLineInFocusedEditor();
    }

    private void OnNativeFindFromEditMenu(object? sender, EventArgs e)
    {
        vm.OpenSearchPanel(showReplace: false);
        FocusSearchPanelField();
    }

    private void OnNativeReplaceFromEditMenu(object? sender, EventArgs e)
    {
        vm.OpenSearchPanel(showReplace: true);
        FocusSearchPanelField();
    }

    /// <summary>
    /// Incremental analysis opens the search panel in find mode and moves focus to its field, the
    /// same as Find.
    /// </summary>
    private void OnNativeAnalyseIncrementalFromEditMenu(object? sender, EventArgs e)
    {
        vm.OpenSearchPanel(showReplace: false);
        FocusSearchPanelField();
    }

    private void OnNativeOpenDeclarationFromEditMenu(object? sender, EventArgs e)
    {
        // Uses vm directly. The Go To Definition handler below reads DataContext instead.
        InvokeGoToDefinition(vm);
    }
    private void OnNativeGoToDefinitionFromEditMenu(object? sender, EventArgs e)
    {
        // If DataContext is not a MainWindowViewModel, the pattern gives null and the handler does
        // nothing.
        MainWindowViewModel? viewModel = DataContext as MainWindowViewModel;
        if (viewModel is not null)
        {
            InvokeGoToDefinition(viewModel);
        }
    }

    /// <summary>
    /// Toggles a breakpoint and records the change for workspace undo when a before-snapshot
    /// exists.
    /// </summary>
    private async void OnNativeBreakpointToggleFromDebugMenu(object? sender, EventArgs e)
    {
        if (!vm.CanToggleBreakpoint)
        {
            return;
        }

        // The tab is captured before the await so that the undo entry refers to the tab that was
        // active when the command started, even if focus changes during the toggle.
        ItemTabViewModel? active = vm.ActiveItemTab;
        if (active is null)
        {
            return;
        }

        // The snapshot must be taken before the toggle. The undo entry needs the state both before
        // and after.
        DebugProtocolBreakpointSnapshot? before = vm.GetDebugProtocolBreakpointSnapshot();
        bool newlyRegistered = await vm.ExecuteToggleBreakpointAsync(CancellationToken.None);

        // With no before-snapshot, the toggle still happens but no undo entry is registered.
        if (before is null)
        {
            return;
        }

        DebugProtocolBreakpointSnapshot? after = vm.GetDebugProtocolBreakpointSnapshot();
        // wasEnabled is always false here. newlyRegistered passes on the result of the toggle.
        WorkspaceCommandUndoService.RegisterBreakpointToggle(
            vm,
            preferredTab: active,
            before,
            after,
            wasEnabled: false,
            newlyRegistered);
    }
    private void PatchDocumentationMenuShortcuts(object? sender, EventArgs e)
    {
        // Schedules the shortcut patch instead of applying it while the menu event is still being
        // handled.
        ScheduleDocumentationMenuShortcutPatch();
    }
    private void OnNativeScriptsMenuOpened(object? sender, EventArgs e)
    {
        // Rebuilds the personal scripts submenu on every open so that it lists the current
        // scripts.
        RebuildNativePersonalIdeScriptsMenu(vm);
    }
    private void OnEditMenuOpened(object? sender, EventArgs e)
    {
        // Edit-menu state is computed on open rather than kept up to date by notifications.
        UpdateEditMenuState(vm);
    }
    private void OnExpandAllSectionsFromViewMenu(object? sender, EventArgs e)
    {
        ExpandAllInspectorSections(vm);
    }

    private void OnIncreaseFontSizeFromViewMenu(object? sender, EventArgs e)
    {
        // Font size moves by one unit per click, up here and down in the handler below.
        AdjustEditorFontSize(1);
    }

    private void OnDecreaseFontSizeFromViewMenu(object? sender, EventArgs e)
    {
        AdjustEditorFontSize(-1);
    }

    private void OnExpandAllSectionsMenuOpened(object? sender, EventArgs e)
    {
        // Refreshes the Expand All item each time its menu opens.
        UpdateExpandAllSectionsMenuState(vm);
    }

    /// <summary>
    /// Builds one click handler for each remote target. The lambda captures vm and target, so each
    /// menu entry runs RunRemotelyCommand for its own target. Being static, the method captures
    /// nothing else from the window.
    /// </summary>
    private static EventHandler<RoutedEventArgs> CreateRunRemotelyClickHandler(MainWindowViewModel vm, RunTargetItem target)
    {
        return async (_, _) => await vm.RunRemotelyCommand.ExecuteAsync(target);
    }
}

/*
 * Keeps a native menu in step with the main view model and routes menu and clipboard shortcuts to
 * the right part of the window. PropertyChangedHandler gets view-model change notifications,
 * matches the property name and copies one or more view-model values onto menu items' IsEnabled,
 * IsVisible, IsChecked or Header. The copy and cut handlers try a fixed list of focus targets in
 * order and stop at the first one that takes the request. Open, open-folder and paste forward
 * straight to window methods, passing the shared vm.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class MainWindow
{
    private sealed partial class NativeMenuScope
    {
        /// <summary>
        /// As an async void event handler this returns to the menu at its first await, so the menu
        /// does not wait for the open-solution flow to finish.
        /// </summary>
        public async void OnMenuOpen(Object? sender, EventArgs e) => await window.OnOpenSolution(vm);

        /// <summary>
        /// Property names the switch does not list are ignored, and a null name matches no case, so
        /// nothing changes for it.
        /// </summary>
        public void PropertyChangedHandler(Object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // This check runs before the switch, so IsBuilding does two things: it toggles
            // pluginLibrary here and then falls into the run group below. For example, when
            // IsBuilding becomes true, pluginLibrary is disabled and the run, build and step items
            // are all read again.
            if (args.PropertyName == nameof(MainWindowViewModel.IsBuilding))
                pluginLibrary.IsEnabled = !vm.IsBuilding;

            switch (args.PropertyName)
            {
                // Only the top-level NativeMenuItem entries of nativeMenu are touched. When the
                // progress becomes hidden, each of them is set enabled again whatever the item's
                // own Can* flag says.
                case nameof(vm.IsBuildProgressVisible):
                    foreach (var nativeMenuItem in nativeMenu.Items.OfType<NativeMenuItem>())
                        nativeMenuItem.IsEnabled = !vm.IsBuildProgressVisible;
                    return;
                // Both solution-script items share the single CanAddSolutionIdeScript flag.
                case nameof(vm.CanAddSolutionIdeScript):
                    newSolutionScript.IsEnabled = vm.CanAddSolutionIdeScript;
                    importSolutionScript.IsEnabled = vm.CanAddSolutionIdeScript;
                    return;
                case nameof(vm.CanAddCurrentScriptToSolution):
                    addCurrentScript.IsEnabled = vm.CanAddCurrentScriptToSolution;
                    return;
                case nameof(vm.CanSave):
                    save.IsEnabled = vm.CanSave;
                    return;
                case nameof(vm.CanSaveAs):
                    saveAs.IsEnabled = vm.CanSaveAs;
                    return;
                case nameof(vm.CanRefreshGitStatus):
                    refreshSourceControl.IsEnabled = vm.CanRefreshGitStatus;
                    return;
                case nameof(vm.CanSetUpGitRepository):
                    setupSourceControl.IsEnabled = vm.CanSetUpGitRepository;
                    return;
                case nameof(vm.CanCreateGitBranch):
                    createBranchSourceControl.IsEnabled = vm.CanCreateGitBranch;
                    return;
                case nameof(vm.CanSwitchGitBranch):
                    switchSourceControl.IsEnabled = vm.CanSwitchGitBranch;
                    return;
                case nameof(vm.CanCommitGitChanges):
                    commitSourceControl.IsEnabled = vm.CanCommitGitChanges;
                    return;
                // This item shows status text, so its Header is replaced rather than its enabled
                // state.
                case nameof(vm.SourceControlAvailabilityText):
                    sourceControlStatus.Header = vm.SourceControlAvailabilityText;
                    return;
                // Any of these names refreshes the whole run and debug group at once. A change to
                // ActiveProject, for instance, re-reads run, profile, build, publish, stop and
                // step together, and the run-remotely submenu is rebuilt on every such
                // notification.
                case nameof(vm.IsRunning):
                case nameof(vm.HasRemoteRunTargets):
                case nameof(vm.CanProfileRemotely):
                case nameof(vm.CurrentSolution):
                case nameof(vm.ActiveProject):
                case nameof(vm.CanOpenWebApp):
                case nameof(vm.IsPreparingRun):
                case nameof(vm.CanRunRemotely):
                case nameof(vm.IsBuilding):
                case nameof(vm.CanProfile):
                case nameof(vm.CanRun):
                    run.IsEnabled = vm.CanRun;
                    profileApp.IsEnabled = vm.CanProfile;
                    openWebApp.IsEnabled = vm.CanOpenWebApp;
                    build.IsEnabled = vm.CanBuild;
                    publish.IsEnabled = vm.CanPublish;
                    resumePause.IsEnabled = vm.IsRunning;
                    stopDebugging.IsEnabled = vm.CanStopDebugging;
                    // The step submenu and its three children all follow CanStep. The separate
                    // CanStep case below sets the same four items.
                    stepSubmenu.IsEnabled = vm.CanStep;
                    stepOver.IsEnabled = vm.CanStep;
                    stepInto.IsEnabled = vm.CanStep;
                    stepOut.IsEnabled = vm.CanStep;
                    profileRemotely.IsEnabled = vm.CanProfileRemotely;
                    window.RebuildNativeRunRemotelyMenu(vm);
                    return;
                // Any mobile-target notification re-reads the whole set. Visibility follows
                // HasMobileApplication, the checks follow the three selection flags, and reset
                // follows its own flag.
                case nameof(vm.IsMobileDeviceSelected):
                case nameof(vm.IsMobilePreviewSelected):
                case nameof(vm.CanSelectMobileTarget):
                case nameof(vm.HasMobileApplication):
                case nameof(vm.IsMobileSimulatorSelected):
                case nameof(vm.CanResetMobilePreviewData):
                    mobileTarget.IsVisible = vm.HasMobileApplication;
                    mobilePreview.IsChecked = vm.IsMobilePreviewSelected;
                    mobileSimulator.IsChecked = vm.IsMobileSimulatorSelected;
                    mobileDevice.IsChecked = vm.IsMobileDeviceSelected;
                    // The chained assignment gives the preview, simulator and device items the
                    // same enabled state from CanSelectMobileTarget.
                    mobilePreview.IsEnabled = mobileSimulator.IsEnabled = mobileDevice.IsEnabled = vm.CanSelectMobileTarget;
                    mobileReset.IsEnabled = vm.CanResetMobilePreviewData;
                    return;
                case nameof(vm.CanRunSolutionTests):
                    runSolutionTests.IsEnabled = vm.CanRunSolutionTests;
                    return;
                // Either test flag refreshes all five test items. The four run-style items share
                // CanRunTests, and only stopTests reads CanStopTests.
                case nameof(vm.CanRunTests):
                case nameof(vm.CanStopTests):
                    runActiveProjectTests.IsEnabled = vm.CanRunTests;
                    runTestAtCaret.IsEnabled = vm.CanRunTests;
                    debugTestAtCaret.IsEnabled = vm.CanRunTests;
                    rerunFailedTests.IsEnabled = vm.CanRunTests;
                    stopTests.IsEnabled = vm.CanStopTests;
                    return;
                case nameof(vm.CanAddUnitTest):
                    addUnitTest.IsEnabled = vm.CanAddUnitTest;
                    addTestHelper.IsEnabled = vm.CanAddUnitTest;
                    return;
                // A change to IsPaused updates the item's label, taken from
                // DebugResumePauseMenuHeader. Its enabled state is set in the run group from
                // IsRunning.
                case nameof(vm.IsPaused):
                    resumePause.Header = vm.DebugResumePauseMenuHeader;
                    return;
                case nameof(vm.CanStep):
                    stepSubmenu.IsEnabled = vm.CanStep;
                    stepOver.IsEnabled = vm.CanStep;
                    stepInto.IsEnabled = vm.CanStep;
                    stepOut.IsEnabled = vm.CanStep;
                    return;
                case nameof(vm.CanStopDebugging):
                    stopDebugging.IsEnabled = vm.CanStopDebugging;
                    return;
                case nameof(vm.CanRunCurrentIdeScript):
                    runCurrentIdeScript.IsEnabled = vm.CanRunCurrentIdeScript;
                    return;
                case nameof(vm.CanDebugCurrentIdeScript):
                    debugCurrentIdeScript.IsEnabled = vm.CanDebugCurrentIdeScript;
                    return;
                case nameof(vm.CanStopIdeScript):
                    stopIdeScript.IsEnabled = vm.CanStopIdeScript;
                    return;
                // CanBuild also appears in the run group. Here only the build item's enabled state
                // is refreshed.
                case nameof(vm.CanBuild):
                    build.IsEnabled = vm.CanBuild;
                    return;
                // This controls whether the build item is shown at all, separate from whether it
                // is enabled.
                case nameof(vm.IsBuildAvailableForApplication):
                    build.IsVisible = vm.IsBuildAvailableForApplication;
                    return;
                case nameof(vm.CanPublish):
                    publish.IsEnabled = vm.CanPublish;
                    return;
                case nameof(vm.HasActiveProject):
                    analyse.IsEnabled = vm.HasActiveProject;
                    return;
                // CanInsertItem enables the four basic insert items and then calls
                // UpdateInsertMenuState. The CanAddDesktopSource case calls that same method.
                case nameof(vm.CanInsertItem):
                    insertClass.IsEnabled = vm.CanInsertItem;
                    insertInterface.IsEnabled = vm.CanInsertItem;
                    insertModule.IsEnabled = vm.CanInsertItem;
                    insertFolder.IsEnabled = vm.CanInsertItem;
                    UpdateInsertMenuState();
                    return;
                case nameof(vm.CanAddDesktopSource):
                    UpdateInsertMenuState();
                    return;
                // All three names set insertEnumeration from CanAddEnumerationForCurrentContext
                // alone. CanAddEnumerationSource and CanAddEnumeration act only as triggers.
                case nameof(vm.CanAddEnumerationSource):
                case nameof(vm.CanAddEnumeration):
                case nameof(vm.CanAddEnumerationForCurrentContext):
                    insertEnumeration.IsEnabled = vm.CanAddEnumerationForCurrentContext;
                    return;
                case nameof(vm.CanAddImageAssets):
                    insertImageAssets.IsEnabled = vm.CanAddImageAssets;
                    return;
                case nameof(vm.CanAddProjectResources):
                    insertProjectResources.IsEnabled = vm.CanAddProjectResources;
                    insertProjectResourceFolder.IsEnabled = vm.CanAddProjectResources;
                    return;
                case nameof(vm.BreakpointToggleHeader):
                    breakpointToggle.Header = vm.BreakpointToggleHeader;
                    return;
                case nameof(vm.LeftSidebarMenuHeader):
                    viewLeftSidebar.Header = vm.LeftSidebarMenuHeader;
                    return;
                case nameof(vm.ChatPanelMenuHeader):
                    viewAiAssistant.Header = vm.ChatPanelMenuHeader;
                    return;
                case nameof(vm.ChatPanelLocationMenuHeader):
                    viewAiAssistantLocation.Header = vm.ChatPanelLocationMenuHeader;
                    return;
                case nameof(vm.IsAiAssistantEnabled):
                    viewAiAssistant.IsEnabled = vm.IsAiAssistantEnabled;
                    viewAiAssistantLocation.IsEnabled = vm.IsAiAssistantEnabled;
                    return;
                case nameof(vm.BottomPanelMenuHeader):
                    viewBottomPanel.Header = vm.BottomPanelMenuHeader;
                    return;
                case nameof(vm.CanToggleBreakpoint):
                    breakpointToggle.IsEnabled = vm.CanToggleBreakpoint;
                    return;
                // Clearing breakpoints and showing all breakpoints are both gated by the one
                // CanClearAllBreakpoints flag.
                case nameof(vm.CanClearAllBreakpoints):
                    clearAllBreakpoints.IsEnabled = vm.CanClearAllBreakpoints;
                    showAllBreakpoints.IsEnabled = vm.CanClearAllBreakpoints;
                    return;
                case nameof(vm.CanAddConstant):
                    insertConstant.IsEnabled = vm.CanAddConstant;
                    return;
                case nameof(vm.CanAddMultipleFields):
                    insertMultipleFields.IsEnabled = vm.CanAddMultipleFields;
                    return;
                case nameof(vm.CanAddConstructor):
                    insertConstructor.IsEnabled = vm.CanAddConstructor;
                    return;
                case nameof(vm.CanAddDestructor):
                    insertDestructor.IsEnabled = vm.CanAddDestructor;
                    return;
                case nameof(vm.CanAddEvent):
                    insertEvent.IsEnabled = vm.CanAddEvent;
                    return;
                case nameof(vm.CanAddEventHandler):
                    insertEventHandler.IsEnabled = vm.CanAddEventHandler;
                    return;
                case nameof(vm.CanAddMethod):
                    insertMethod.IsEnabled = vm.CanAddMethod;
                    return;
                case nameof(vm.CanAddExtensionMethod):
                    insertExtensionMethod.IsEnabled = vm.CanAddExtensionMethod;
                    return;
                case nameof(vm.CanAddProperty):
                    insertProperty.IsEnabled = vm.CanAddProperty;
                    return;
                case nameof(vm.CanAddComputedProperty):
                    insertComputedProperty.IsEnabled = vm.CanAddComputedProperty;
                    return;
                case nameof(vm.CanAddNote):
                    insertNote.IsEnabled = vm.CanAddNote;
                    return;
                case nameof(vm.CanAddProject):
                    addProject.IsEnabled = vm.CanAddProject;
                    return;
                // As the last case, this break has the same effect as the return used elsewhere.
                case nameof(vm.CanDeleteProject):
                    deleteProject.IsEnabled = vm.CanDeleteProject;
                    break;
            }
        }

        /// <summary>
        /// Copy tries targets in this order: mobile designer, chat selection, selectable text,
        /// member sidebar, designer hierarchy, designer selection, navigator, terminal, text box,
        /// menu/toolbar editor, code editor, debug code view. The first target that claims the copy
        /// ends the search. If none does, nothing is copied.
        /// </summary>
        public async void OnShortcutCopy(Object? sender, EventArgs e)
        {
            // This check is synchronous and returns a bool, so a focused mobile edit is settled
            // before any awaited step runs.
            if (window.TryHandleFocusedMobileEdit(vm, MobileDesignerEdit.Copy))
                return;
            if (await window.TryCopyChatSelectionAsync())
                return;
            if (await window.TryCopyFocusedSelectableTextAsync())
                return;
            // Once a sidebar with an ItemTabViewModel has focus, the handler returns even when no
            // clipboard is available, so later targets are never tried.
            if (window.FindFocusedSidebar() is { DataContext: ItemTabViewModel container })
            {
                // The clipboard comes from the window's TopLevel. If that or its Clipboard is
                // null, the write is skipped.
                if (TopLevel.GetTopLevel(window)?.Clipboard is { } memberClipboard)
                    await MemberClipboardTransfer.WriteSelectionAsync(memberClipboard, container);
                return;
            }
            if (window.FindFocusedDesignerHierarchyView() is { } hierarchyView)
            {
                await hierarchyView.CopySelectionAsync();
                return;
            }
            if (await window.TryCopyDesignerSelectionAsync(vm))
                return;
            if (await window.TryCopyNavigatorSelectionAsync(vm))
                return;
            // The terminal copies only when it has a selection and focus is inside it. A selection
            // in an unfocused terminal is ignored.
            if (window._terminal is { HasSelection: true } && window.IsFocusWithin(window._terminal))
            {
                await window._terminal.CopySelectionToClipboardAsync();
                return;
            }

            // TextBox.Copy is synchronous, so nothing is awaited here.
            if (window.GetFocusedTextBox() is { } tb)
            {
                tb.Copy();
                return;
            }

            if (window.FindFocusedMenuToolbarClipboardEditor() is { } mtbClip)
            {
                await mtbClip.CopySelectionAsync();
                return;
            }

            if (window.FindFocusedCodeEditor() is { } codeEditor)
            {
                await codeEditor.CopySelectionAsync();
                return;
            }

            // This is the last fallback. It is the one branch with no return, because nothing
            // follows it.
            if (window.FindFocusedDebugCodeView() is { } debugView)
            {
                await debugView.CopySelectionAsync();
            }
        }

        /// <summary>
        /// Cut checks fewer targets than copy: mobile designer, member sidebar, designer hierarchy,
        /// text box, menu/toolbar editor, then code editor. It stops at the first match.
        /// </summary>
        public async void OnShortcutCut(Object? sender, EventArgs e)
        {
            if (window.TryHandleFocusedMobileEdit(vm, MobileDesignerEdit.Cut))
                return;
            if (window.FindFocusedSidebar() is { DataContext: ItemTabViewModel container })
            {
                // The && short-circuits, so selected members are removed only after
                // WriteSelectionAsync reports success. A failed or skipped write leaves the
                // sidebar selection in place.
                if (TopLevel.GetTopLevel(window)?.Clipboard is { } memberClipboard
                    && await MemberClipboardTransfer.WriteSelectionAsync(memberClipboard, container))
                    container.CutSelectedMemberSidebarSelection();
                // The handler returns whether or not the cut succeeded, so a focused sidebar never
                // passes the cut on to other targets.
                return;
            }
            if (window.FindFocusedDesignerHierarchyView() is { } hierarchyView)
            {
                await hierarchyView.CutSelectionAsync();
                return;
            }

            if (window.GetFocusedTextBox() is { } tb)
            {
                tb.Cut();
                return;
            }

            if (window.FindFocusedMenuToolbarClipboardEditor() is { } mtbClip)
            {
                await mtbClip.CutSelectionAsync();
                return;
            }

            if (window.FindFocusedCodeEditor() is { } codeEditor)
            {
                // The code editor is the last target. If none matched, the shortcut does nothing.
                await codeEditor.CutSelectionAsync();
            }
        }

        /// <summary>
        /// Paste needs no focus routing here. HandlePasteAsync on the window receives the request
        /// together with vm.
        /// </summary>
        public async void OnShortcutPaste(Object? sender, EventArgs e) => await window.HandlePasteAsync(vm);

        /// <summary>
        /// Opening a folder follows the same pattern as OnMenuOpen, but calls OnOpenSolutionFolder.
        /// </summary>
        public async void OnMenuOpenFolder(Object? sender, EventArgs e) => await window.OnOpenSolutionFolder(vm);
    }
}

/*
 * Turns keystrokes on the main window and clicks on native menu items into editor, search,
 * navigation, run and script actions on the window and its view model. Small scope classes carry
 * what a handler needs later, such as the window, the view model, a script, a run target or a
 * source file, so one of their methods can be attached as an event handler. OnWindowKeyDown tests
 * gestures in a fixed order and stops at the first match. NativeMenuScope holds references to
 * native menu items so that the menu-opening handlers can rebuild lists and switch items on or off
 * just before a menu is shown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Printing;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    private sealed partial class ViewModelScope
    {
        /// <summary>
        /// Because the method is async void, Avalonia continues routing the event once the first
        /// await is reached, so every branch sets Handled before it awaits anything. The first
        /// check that matches wins, so the order of the checks decides which action a keystroke
        /// triggers when two gesture predicates accept it.
        /// </summary>
        internal async void OnWindowKeyDown(object? sender, KeyEventArgs args)
        {
            KeyModifiers keyModifiers = args.KeyModifiers;
            // Either Control or Meta counts as the command key, so Ctrl+O and Cmd+O both open a
            // solution. Shift must be up so that Shift+O is left to other handlers.
            bool commandPressed = keyModifiers.HasFlag(KeyModifiers.Control) || keyModifiers.HasFlag(KeyModifiers.Meta);
            bool shiftPressed = keyModifiers.HasFlag(KeyModifiers.Shift);
            bool isMacOS = OperatingSystem.IsMacOS();

            bool isClipboardKey = args.Key == Key.C || args.Key == Key.V || args.Key == Key.X;
            // This path runs only when Control is the sole modifier and the platform reports
            // Control as its command modifier. A keystroke with Control plus Shift, for example,
            // skips this block and goes on to the later checks.
            if (isClipboardKey && keyModifiers == KeyModifiers.Control)
            {
                IPlatformSettings? platformSettings = window.GetPlatformSettings();
                bool controlIsCommand = platformSettings != null && platformSettings.HotkeyConfiguration.CommandModifiers == KeyModifiers.Control;
                if (controlIsCommand)
                {
                    // When the key event comes from a menu or toolbar editor, the clipboard
                    // shortcut goes to that editor. If no such editor is found, the keystroke
                    // falls through to the gesture checks below.
                    IMenuToolbarClipboardEditor? menuToolbarClipboardEditor = MainWindow.FindMenuToolbarClipboardShortcutTarget(args.Source as Visual);
                    if (menuToolbarClipboardEditor != null)
                    {
                        args.Handled = true;
                        // C copies and X cuts; anything else reaching this point can only be V, so
                        // it pastes.
                        Task<bool> clipboardTask = args.Key == Key.C
                            ? menuToolbarClipboardEditor.CopySelectionAsync()
                            : (args.Key == Key.X ? menuToolbarClipboardEditor.CutSelectionAsync() : menuToolbarClipboardEditor.PasteSelectionAsync());
                        await clipboardTask;
                        return;
                    }
                }
            }

            if (args.Key == Key.O && commandPressed && !shiftPressed)
            {
                args.Handled = true;
                await window.OnOpenSolution(vm);
                return;
            }

            // Replace in solution is tested before find in solution, and both come before plain
            // replace and find. Each of these four branches opens the search panel and moves focus
            // into its field.
            if (MainWindow.IsReplaceInSolutionGesture(args.Key, args.KeyModifiers, isMacOS))
            {
                vm.OpenSearchPanel(replace: true);
                window.FocusSearchPanelField();
                args.Handled = true;
                return;
            }

            if (MainWindow.IsFindInSolutionGesture(args.Key, args.KeyModifiers, isMacOS))
            {
                vm.OpenSearchPanel(replace: false);
                window.FocusSearchPanelField();
                args.Handled = true;
                return;
            }

            if (MainWindow.IsReplaceGesture(args.Key, args.KeyModifiers, isMacOS))
            {
                vm.OpenSearchPanel(replace: true);
                window.FocusSearchPanelField();
                args.Handled = true;
                return;
            }

            if (MainWindow.IsFindGesture(args.Key, args.KeyModifiers, isMacOS))
            {
                vm.OpenSearchPanel(replace: false);
                window.FocusSearchPanelField();
                args.Handled = true;
                return;
            }

            if (MainWindow.IsToggleCommentGesture(args.Key, args.KeySymbol, args.KeyModifiers))
            {
                window.ToggleCommentOnFocusedEditor();
                args.Handled = true;
                return;
            }

            if (MainWindow.IsGoToLineGesture(args.Key, args.KeyModifiers, isMacOS))
            {
                // When the focused editor cannot go to a line, the method returns without setting
                // Handled, so the keystroke stays available to other handlers.
                if (!window.CanGoToLineInFocusedEditor())
                {
                    return;
                }
                args.Handled = true;
                await window.ShowGoToLineDialogAsync(null);
                return;
            }

            if (!OperatingSystem.IsMacOS() && App.IsSettingsKeyGesture(args.Key, args.KeyModifiers, false))
            {
                window.ShowSettingsWindow();
                args.Handled = true;
                return;
            }

            // On macOS, Cmd+M minimizes the window only when Meta is the sole modifier.
            if (OperatingSystem.IsMacOS() && args.Key == Key.M && keyModifiers == KeyModifiers.Meta)
            {
                App.MinimizeWindow(window);
                args.Handled = true;
                return;
            }

            // F12 triggers go to definition only when no modifier is held.
            if (args.Key == Key.F12 && keyModifiers == KeyModifiers.None)
            {
                window.InvokeGoToDefinition(vm);
                args.Handled = true;
                return;
            }

            // F2 starts a rename only when no modifier is held and the view model allows renaming.
            // Any other key that reaches this point is left unhandled.
            if (args.Key != Key.F2 || keyModifiers != KeyModifiers.None || !vm.CanRenameSymbol)
            {
                return;
            }
            args.Handled = true;
            await window.InvokeSemanticRenameAsync(vm, null);
        }
    }

    private sealed class RenameScope
    {
        /// <summary>
        /// The visual passed to the rename as its focus. The F2 keyboard path passes null here
        /// instead.
        /// </summary>
        public Visual focus;

        public MainWindow.ViewModelScope scope;

        internal void InvokeRename()
        {
            scope.window.InvokeSemanticRenameAsync(scope.vm, focus);
        }
    }

    private sealed class WorkerProjectScope
    {
        public TelsarenProject project;

        internal bool IsWorkerOwner(TelsarenProject owner)
        {
            // Ids are compared without regard to case, so a project with Id "Core" counts as a
            // worker of an owner whose list contains "core".
            return owner.BuildSettings.WorkerProjectIds.Contains(project.Id, StringComparer.OrdinalIgnoreCase);
        }
    }

    private sealed class DesignerPreviewScope
    {
        public SourceFile source;

        public MainWindow.ViewModelScope scope;

        internal void RefreshPreviews()
        {
            // Refreshes the previews of open designer containers, passing the stored source file.
            scope.window.RefreshOpenDesignerContainerPreviews(source);
        }
    }

    private sealed class IdeScriptsMenuScope
    {
        public MainWindowViewModel vm;
    }

    private sealed class IdeScriptEntryScope
    {
        public IdeScriptMenuEntry script;

        public MainWindow.IdeScriptsMenuScope menuScope;

        /// <summary>
        /// Runs the personal IDE script in this entry through the view model held by the shared
        /// menu scope.
        /// </summary>
        internal async void OnRunScriptClick(object? sender, RoutedEventArgs e)
        {
            await menuScope.vm.RunPersonalIdeScriptAsync(script);
        }

        internal async void OnOpenScriptClick(object? sender, RoutedEventArgs e)
        {
            // Opens the script's file at its FilePath instead of running it.
            await menuScope.vm.OpenIdeScriptFileAsync(script.FilePath);
        }
    }

    private sealed class RemoteRunMenuScope
    {
        public MainWindowViewModel vm;
    }

    private sealed class RemoteRunTargetScope
    {
        public RunTargetItem target;

        public MainWindow.RemoteRunMenuScope menuScope;

        internal async void OnRunRemotelyClick(object? sender, RoutedEventArgs e)
        {
            // Passes the stored run target as the parameter of the view model's remote-run
            // command.
            await menuScope.vm.RunRemotelyCommand.ExecuteAsync(target);
        }
    }

    private sealed partial class NativeMenuScope
    {
        /// <summary>
        /// Shared by every handler in this class. OnGoToDefinitionClick is the only one that reads
        /// the view model from the window's DataContext instead of the vm field.
        /// </summary>
        public MainWindow window;

        public MainWindowViewModel vm;

        public NativeMenuItem newSolution;

        public NativeMenuItem solutionChooser;

        public NativeMenuItem printSource;

        /// <summary>
        /// Submenu whose entries are rebuilt from the view model each time the File menu opens.
        /// </summary>
        public NativeMenu openRecentMenu;

        public NativeMenuItem insertContainer;

        public NativeMenuItem insertWindow;

        public NativeMenuItem insertMenuBar;

        public NativeMenuItem insertToolbar;

        public NativeMenuItem insertNavigationBar;

        public NativeMenuItem insertWebContainer;

        public NativeMenuItem pluginLibrary;

        public NativeMenu nativeMenu;

        public NativeMenuItem newSolutionScript;

        public NativeMenuItem importSolutionScript;

        public NativeMenuItem addCurrentScript;

        public NativeMenuItem save;

        public NativeMenuItem saveAs;

        public NativeMenuItem refreshSourceControl;

        public NativeMenuItem setupSourceControl;

        public NativeMenuItem createBranchSourceControl;

        public NativeMenuItem switchSourceControl;

        public NativeMenuItem commitSourceControl;

        public NativeMenuItem sourceControlStatus;

        public NativeMenuItem run;

        public NativeMenuItem profileApp;

        public NativeMenuItem openWebApp;

        public NativeMenuItem build;

        public NativeMenuItem publish;

        public NativeMenuItem resumePause;

        public NativeMenuItem stopDebugging;

        public NativeMenuItem stepSubmenu;

        public NativeMenuItem stepOver;

        public NativeMenuItem stepInto;

        public NativeMenuItem stepOut;

        public NativeMenuItem profileRemotely;

        public NativeMenuItem mobileTarget;

        public NativeMenuItem mobilePreview;

        public NativeMenuItem mobileSimulator;

        public NativeMenuItem mobileDevice;

        public NativeMenuItem mobileReset;

        public NativeMenuItem runSolutionTests;

        public NativeMenuItem runActiveProjectTests;

        public NativeMenuItem runTestAtCaret;

        public NativeMenuItem debugTestAtCaret;

        public NativeMenuItem rerunFailedTests;

        public NativeMenuItem stopTests;

        public NativeMenuItem addUnitTest;

        public NativeMenuItem addTestHelper;

        public NativeMenuItem runCurrentIdeScript;

        public NativeMenuItem debugCurrentIdeScript;

        public NativeMenuItem stopIdeScript;

        public NativeMenuItem analyse;

        public NativeMenuItem insertClass;

        public NativeMenuItem insertInterface;

        public NativeMenuItem insertModule;

        public NativeMenuItem insertFolder;

        public NativeMenuItem insertEnumeration;

        public NativeMenuItem insertImageAssets;

        public NativeMenuItem insertProjectResources;

        public NativeMenuItem insertProjectResourceFolder;

        public NativeMenuItem breakpointToggle;

        public NativeMenuItem viewLeftSidebar;

        public NativeMenuItem viewAiAssistant;

        public NativeMenuItem viewAiAssistantLocation;

        public NativeMenuItem viewBottomPanel;

        public NativeMenuItem clearAllBreakpoints;

        public NativeMenuItem showAllBreakpoints;

        public NativeMenuItem insertConstant;

        public NativeMenuItem insertMultipleFields;

        public NativeMenuItem insertConstructor;

        public NativeMenuItem insertDestructor;

        public NativeMenuItem insertEvent;

        public NativeMenuItem insertEventHandler;

        public NativeMenuItem insertMethod;

        public NativeMenuItem insertExtensionMethod;

        public NativeMenuItem insertProperty;

        public NativeMenuItem insertComputedProperty;

        public NativeMenuItem insertNote;

        public NativeMenuItem addProject;

        public NativeMenuItem deleteProject;

        internal void OnPrintActiveProjectClick(object? sender, EventArgs e)
        {
            // Passes a list built from the active project's sources at the time of the click. When
            // no project is active, null is passed.
            PrintSourceWindow.Show(vm, SourcePrintScope.SelectedItems, vm.ActiveProject?.Sources.ToList());
        }

        internal void OnFileMenuOpening(object? sender, EventArgs e)
        {
            // Recomputed each time the File menu opens. While the chooser is open, New Solution
            // and the chooser item are disabled so a second chooser cannot be started from the
            // menu. Printing is enabled only when a project is active.
            bool isChooserOpen = App.IsChooserOpen;
            newSolution.IsEnabled = !isChooserOpen;
            solutionChooser.IsEnabled = !isChooserOpen;
            printSource.IsEnabled = vm.HasActiveProject;
            MainWindow.RebuildNativeOpenRecentMenu(openRecentMenu, vm);
        }

        internal void OnUndoClick(object? sender, EventArgs e)
        {
            // Undo and redo share one method, and the isRedo flag selects the direction.
            window.ExecuteUndoRedo(vm, isRedo: false);
        }

        internal void OnRedoClick(object? sender, EventArgs e)
        {
            window.ExecuteUndoRedo(vm, isRedo: true);
        }

        internal void OnPasteWithoutFormattingClick(object? sender, EventArgs e)
        {
            window.HandlePasteWithoutFormatting();
        }

        internal void OnDuplicateClick(object? sender, EventArgs e)
        {
            window.DuplicateInActiveContext(vm);
        }

        internal void OnSelectAllClick(object? sender, EventArgs e)
        {
            window.SelectAllInActiveContext(vm);
        }

        internal void OnToggleCommentClick(object? sender, EventArgs e)
        {
            window.ToggleCommentOnFocusedEditor();
        }

        internal void OnUppercaseClick(object? sender, EventArgs e)
        {
            window.TryConvertCaseInFocusedEditor(toUpper: true);
        }

        internal void OnLowercaseClick(object? sender, EventArgs e)
        {
            window.TryConvertCaseInFocusedEditor(toUpper: false);
        }

        internal void OnDeleteLineClick(object? sender, EventArgs e)
        {
            window.DeleteLineInFocusedEditor();
        }

        internal void OnFindClick(object? sender, EventArgs e)
        {
            vm.OpenSearchPanel(replace: false);
            window.FocusSearchPanelField();
        }

        internal void OnReplaceClick(object? sender, EventArgs e)
        {
            vm.OpenSearchPanel(replace: true);
            window.FocusSearchPanelField();
        }

        internal void OnFindInSolutionClick(object? sender, EventArgs e)
        {
            vm.OpenSearchPanel(replace: false);
            window.FocusSearchPanelField();
        }

        internal void OnGoToDefinitionClick(object? sender, EventArgs e)
        {
            // When the DataContext is not a MainWindowViewModel, the click does nothing.
            MainWindowViewModel mainWindowViewModel = window.DataContext as MainWindowViewModel;
            if (mainWindowViewModel != null)
            {
                window.InvokeGoToDefinition(mainWindowViewModel);
            }
        }

        internal void OnEditMenuOpening(object? sender, EventArgs e)
        {
            // Refreshes the Edit menu items from the current editor state before the menu is
            // shown.
            window.UpdateEditMenuState(vm);
        }

        internal void OnExpandAllSectionsClick(object? sender, EventArgs e)
        {
            window.ExpandAllInspectorSections(vm);
        }

        internal void OnIncreaseFontSizeClick(object? sender, EventArgs e)
        {
            // Each click changes the editor font size by one step, up here and down in the next
            // handler.
            window.AdjustEditorFontSize(1);
        }

        internal void OnDecreaseFontSizeClick(object? sender, EventArgs e)
        {
            window.AdjustEditorFontSize(-1);
        }

        internal void OnViewMenuOpening(object? sender, EventArgs e)
        {
            window.UpdateExpandAllSectionsMenuState(vm);
        }

        internal void OnIdeScriptsMenuOpening(object? sender, EventArgs e)
        {
            // The personal IDE scripts submenu is rebuilt on every opening, so scripts added since
            // the last opening appear in it.
            window.RebuildNativePersonalIdeScriptsMenu(vm);
        }

        internal void OnHelpMenuOpening(object? sender, EventArgs e)
        {
            window.ScheduleDocumentationMenuShortcutPatch();
        }

        /// <summary>
        /// The four desktop insert items need both CanInsertItem and CanAddDesktopSource. The two
        /// web items depend only on CanAddWebPage. For example, with CanInsertItem true,
        /// CanAddDesktopSource false and CanAddWebPage true, the container, window, menu bar and
        /// toolbar items are disabled, while the navigation bar and web container items stay
        /// enabled.
        /// </summary>
        internal void UpdateInsertMenuState()
        {
            bool flag = vm.CanInsertItem && vm.CanAddDesktopSource;
            insertContainer.IsEnabled = flag;
            insertWindow.IsEnabled = flag;
            insertMenuBar.IsEnabled = flag;
            insertToolbar.IsEnabled = flag;
            insertNavigationBar.IsEnabled = vm.CanAddWebPage;
            insertWebContainer.IsEnabled = vm.CanAddWebPage;
        }
    }
}

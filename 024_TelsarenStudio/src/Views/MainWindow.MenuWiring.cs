/*
 * Connects this window's menus and its view model's callbacks, and does it once for each owner
 * control. A tag stored on the window stops a repeat call for the same owner. The named menu items
 * are looked up under the owner, and any that are missing are skipped. The window's DataContext
 * must be a MainWindowViewModel. Every request delegate on that view model is then pointed at a
 * modal dialog, picker or helper on this window, so view-model code can ask for user input without
 * touching the UI. Last, menu clicks and File-menu opening are routed to view-model commands and
 * editor helpers. Dialogs, Activated and Close always use this window, even when the window
 * argument is a different one.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Compiler;
using Telsaren.StdLib.Desktop;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using System.Runtime;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Avalonia.Controls.Shapes;
using SkiaSharp;

namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    private void WireMenuHandlers(Window window, Control owner)
    {
        // ── Guard: bail if already wired to this window+owner ──
        const string tag = "menus-wired";
        // The tag has the form "menus-wired:" followed by the owner's hash code, so only a second
        // call with the same owner returns here. The tag is written before the view-model check
        // below, so a later call with the same owner also returns here when that check stopped the
        // first call.
        if (window.Tag is string existing
            && existing == tag + ":" + owner.GetHashCode().ToString())
            return;
        // This replaces whatever the window's Tag held before, so nothing else can keep its own
        // value in Tag on this window.
        window.Tag = tag + ":" + owner.GetHashCode().ToString();

        // ── Main menu controls ──
        var fileMenuParent      = owner.FindControl<MenuItem>("FileMenu");
        // FindControl returns null for any name the owner's layout does not contain, which is why
        // each item is null-checked before it is wired below.
        var editMenuParent      = owner.FindControl<MenuItem>("EditMenu");
        var findMenuItem        = owner.FindControl<MenuItem>("FindInEditorMenuItem");
        var findReplaceMenuItem = owner.FindControl<MenuItem>("FindReplaceInEditorMenuItem");
        var showInExplorerMenu  = owner.FindControl<MenuItem>("ShowInFinderMenuItem");
        var projectOptionsMenuItem = owner.FindControl<MenuItem>("ProjectOptionsMenuItem");
        var newSolutionMenuItem = owner.FindControl<MenuItem>("NewSolutionMenuItem");
        var solutionChooserMenuItem = owner.FindControl<MenuItem>("SolutionChooserMenuItem");
        var openRecentMenuItem  = owner.FindControl<MenuItem>("OpenRecentMenuItem");
        var exitMenuItem        = owner.FindControl<MenuItem>("ExitApplicationMenuItem");
        var undoMenuItem        = owner.FindControl<MenuItem>("UndoMenuItem");
        var redoMenuItem        = owner.FindControl<MenuItem>("RedoMenuItem");
        var cutMenuItem         = owner.FindControl<MenuItem>("CutMenuItem");
        var copyMenuItem        = owner.FindControl<MenuItem>("CopyMenuItem");
        var pasteMenuItem       = owner.FindControl<MenuItem>("PasteMenuItem");
        var pasteNoFormatMenu   = owner.FindControl<MenuItem>("PasteWithoutFormattingMenuItem");
        var duplicateMenuItem   = owner.FindControl<MenuItem>("DuplicateMenuItem");
        var selectAllMenuItem   = owner.FindControl<MenuItem>("SelectAllMenuItem");
        var toggleCommentMenuItem = owner.FindControl<MenuItem>("ToggleCommentMenuItem");
        var uppercaseMenuItem   = owner.FindControl<MenuItem>("UppercaseMenuItem");
        var lowercaseMenuItem   = owner.FindControl<MenuItem>("LowercaseMenuItem");
        var deleteLineMenuItem  = owner.FindControl<MenuItem>("DeleteLineMenuItem");
        var findPanelMenuItem   = owner.FindControl<MenuItem>("FindInFilesMenuItem");
        var replacePanelMenuItem = owner.FindControl<MenuItem>("ReplaceInFilesMenuItem");
        var closeTabMenuItem    = owner.FindControl<MenuItem>("CloseTabMenuItem");

        // The window must expose a DataContext, and a window that does not is a programming error,
        // so it throws rather than silently skipping the menus.
        IDataContextProvider dcp = window as IDataContextProvider
            ?? throw new InvalidOperationException("MenuHandlers requires IDataContextProvider.");

        // When the DataContext is not the main view model, the method returns with no callbacks or
        // menu handlers attached.
        if (dcp.DataContext is not MainWindowViewModel vm)
            return;

        // ── Shared actions — used by BOTH layouts ──

        Task OnNewSolution()
        {
            // A new solution starts from the solution chooser, in a new window.
            vm.NewSolutionCommand.Execute(null);
            // The command runs synchronously, so an already-completed task lets the async click
            // handler await it the same way as the other actions.
            return Task.CompletedTask;
        }

        // These are event subscriptions, so each call that gets past the guard adds one more
        // forwarder to the terminal; the guard is what keeps the output from repeating.
        vm.WriteTerminalOutput += text => _terminal.WriteOutput(text);
        vm.WriteTerminalError += text => _terminal.WriteError(text);
        vm.WriteTerminalOperatingSystemMessage += text => _terminal.WriteOperatingSystemMessage(text);
        vm.ClearTerminal += () => _terminal.Clear();
        // The app's input is asked for off the UI thread (the run's input forwarder waits on it).
        vm.RequestInputLine = ct => Dispatcher.UIThread.InvokeAsync(() => _terminal.ReadLineAsync(ct));
        // Each dialog callback follows one pattern: build the dialog, await ShowDialog over this
        // window, then read the outcome from its properties after it closes. Here a cancelled
        // picker yields null rather than an empty selection.
        vm.EventHandlerPickerRequested = async (className, events) =>
        {
            var dialog = new EventHandlerPickerDialog(className, events);
            await dialog.ShowDialog(this);
            return dialog.Confirmed ? dialog.SelectedEvents : null;
        };
        vm.RequestMultipleFieldsDialog = async tryInsert =>
        {
            var dialog = new MultipleFieldsDialog(tryInsert);
            await dialog.ShowDialog(this);
        };
        vm.RequestAddProjectDialog = async request =>
        {
            var dialog = new AddProjectDialog(request);
            await dialog.ShowDialog(this);
            // All four values are read after the dialog closes, whether or not it was confirmed,
            // and the Confirmed flag tells the caller whether to use the rest.
            return new AddProjectDialogResult(
                dialog.Confirmed,
                dialog.ProjectName,
                dialog.SelectedType,
                dialog.SelectedApplicationProjectId);
        };
        vm.RequestInspectorBehaviourDialog = async (typeName, designerDefaults, candidates, current) =>
        {
            var dialog = new InspectorBehaviourDialog(typeName, candidates, current, designerDefaults);
            await dialog.ShowDialog(this);
            return dialog.Result;
        };
        // ShowDialog with a type argument completes with the value the dialog passes to Close, or
        // the type's default if it closes without one.
        vm.RequestNewApplicationThemeDialog = request =>
            new NewApplicationThemeDialog(request).ShowDialog<ApplicationThemeCreationOptions>(this);
        vm.RequestImportApplicationTheme = project => ThemeEditorView.ImportAsync(this, vm, project);
        vm.ThemeImportErrorRequested = message => App.ShowOpenErrorAsync(message, this);
        vm.RequestPluginVersionSwitch = options =>
            new PluginVersionSwitchWindow(options).ShowDialog<PluginVersionSwitchOption>(this);
        vm.RequestPluginVersionSwitchConfirmation = async confirmation =>
        {
            var choice = await new PluginDecisionWindow(
                    confirmation.Title,
                    confirmation.Message,
                    confirmation.Action,
                    null,
                    confirmation.Details)
                .ShowDialog<PluginImportChoice?>(this);
            // Only the primary button counts as consent; closing the window (null) or any other
            // choice returns false.
            return choice == PluginImportChoice.Primary;
        };
        vm.RequestPluginNotice = async (message, details, options) =>
        {
            var choice = await new PluginDecisionWindow(
                    "Plugin Library",
                    message,
                    "OK",
                    options.Count > 0 ? "Choose Installed Version…" : null,
                    details)
                .ShowDialog<PluginImportChoice?>(this);
            // After the notice closes, the version switch window opens as a separate modal step.
            if (choice == PluginImportChoice.Secondary)
                await PluginVersionSwitchWindow.OfferAsync(this, vm, options);
        };
        vm.RequestConfirmDeleteProjectDialog = async project =>
        {
            // A solution's projects are always moved to Trash: this Studio has no workspace-only
            // workbench, whose removal would only detach the project.
            bool isWorkspaceOnly = false;
            var confirmation = new ProjectRemovalConfirmation
            {
                Title = isWorkspaceOnly
                    ? "Remove project from workspace"
                    : "Move project to Trash",
                Message = isWorkspaceOnly
                    ? $"Remove '{project.Name}' from this workspace? The project files will remain on disk, but the workspace must be saved before changes are kept."
                    : $"Move '{project.Name}' to Trash? You can restore it from Workspace > Recently Deleted Files.",
                ConfirmLabel = isWorkspaceOnly
                    ? "Remove From Workspace"
                    : "Move To Trash",
                ShowRenameToggle = false
            };
            // When the App supplies its own confirmation hook, it takes over, and this window's
            // ConfirmationWindow is never shown.
            if (App.RemoveProjectConfirmation != null)
                return await App.RemoveProjectConfirmation(confirmation);

            var confirmationWindow = new ConfirmationWindow(confirmation);
            await confirmationWindow.ShowDialog(this);
            return confirmationWindow.Confirmed;
        };
        vm.RequestConfirmRemoveImageAssetsDialog = async confirmation =>
        {
            var dialog = new RemoveImageAssetsDialog(confirmation);
            await dialog.ShowDialog(this);
            return dialog.Confirmed;
        };
        vm.RequestResetMobilePreviewDataConfirmation = async request =>
        {
            var dialog = new ResetMobilePreviewDataDialog(request);
            await dialog.ShowDialog(this);
            return dialog.Confirmed;
        };
        vm.RequestOpenMobileSetup = async () =>
        {
            var window = new MobileSetupWindow(vm);
            await window.ShowDialog(this);
        };
        vm.RequestOpenMobileExportSetup = async report =>
        {
            var window = new MobileSetupWindow(vm, report);
            await window.ShowDialog(this);
        };
        vm.RequestPublishDialog = async (project, solutionFilePath) =>
        {
            // Web files publish directly (folder of files) through their own
            // single-page dialog — bypass the native-host readiness gate.
            if (project.Type == ProjectType.Web)
            {
                // Saved web settings are looked up by project Id; with no saved section or no
                // entry for this project, the dialog starts with null.
                var webPrefs = PreferencesService.Load().WebPublishing;
                var savedSettings = webPrefs == null
                    ? null
                    : webPrefs.GetValueOrDefault(project.Id);
                var webDialog = new WebPublishDialog(project, solutionFilePath, savedSettings);
                await webDialog.ShowDialog(this);
                if (webDialog.Confirmed)
                {
                    // Remember everything the user entered per project.
                    var prefs = PreferencesService.Load();
                    (prefs.WebPublishing ??= new())[project.Id] = webDialog.Settings;
                    PreferencesService.Save(prefs);
                }
                // The web dialog picks no Windows or Linux format, so fixed values fill those
                // slots, and the web settings travel in the last argument.
                return new PublishDialogResult(
                    webDialog.Confirmed,
                    WindowsPublishFormat.UnpackagedFolder,
                    LinuxPublishFormat.PortableArchive,
                    webDialog.Settings);
            }

            // Compute the target set from the project config before anything
            // is evaluated, so readiness and the dialog checklist answer for
            // the selected platforms/architectures only.
            var targetSelection = PublishTargetSelection.FromProject(project);

            // The readiness checks see a view of the project limited to the configured runtime
            // identifiers.
            var readinessProject = PublishTargetSelection.CreateReadinessProjectViewForRids(project, targetSelection.ConfiguredRids);
            // The three platform checks run one after another, each awaited, and all finish before
            // the dialog opens with their results.
            var macReadiness = await new MacPublishPrerequisitesService().EvaluateAsync(readinessProject, solutionFilePath);
            var windowsReadiness = await new WindowsPublishPrerequisitesService().EvaluateAsync(readinessProject, solutionFilePath);
            var linuxReadiness = await new LinuxPublishPrerequisitesService().EvaluateAsync(readinessProject, solutionFilePath);
            var dialog = new PublishDialog(project, solutionFilePath, macReadiness, windowsReadiness, linuxReadiness);
            await dialog.ShowDialog(this);
            // The web-settings slot is null on this path because only the web branch fills it.
            return new PublishDialogResult(
                dialog.Confirmed,
                dialog.SelectedWindowsPublishFormat,
                dialog.SelectedLinuxPublishFormat,
                null);
        };
        vm.RequestPublishResultsDialog = async (project, results) =>
        {
            var dialog = new PublishResultsDialog(project, results);
            await dialog.ShowDialog(this);
        };
        vm.RequestMobileExportDialog = async (project, solutionFile, isPublish) =>
        {
            // The same request opens two different windows depending on isPublish, and both report
            // back through a Selection property.
            if (isPublish)
            {
                var publish = new MobilePublishWindow(vm, project, solutionFile);
                await publish.ShowDialog(this);
                return publish.Selection;
            }

            var dialog = new MobileExportDialog(project, solutionFile);
            await dialog.ShowDialog(this);
            return dialog.Selection;
        };
        vm.RequestMobilePublicationResultsDialog = async result =>
        {
            var dialog = new MobilePublicationResultsWindow(result);
            await dialog.ShowDialog(this);
        };
        vm.RequestMobileReviewResultsDialog = async result =>
        {
            var dialog = new MobileReviewResultsWindow(result);
            await dialog.ShowDialog(this);
        };
        vm.RequestMobileExportResultsDialog = async (project, selection, result) =>
        {
            var dialog = new MobileExportResultsDialog(project, selection, result);
            await dialog.ShowDialog(this);
        };
        vm.RequestMobileOperationFailureDialog = async (project, operation, result) =>
        {
            var dialog = new MobileOperationFailureDialog(project, operation, result);
            await dialog.ShowDialog(this);
            // The result tells the caller whether the user asked to go to mobile setup from the
            // failure dialog.
            return dialog.OpenSetup;
        };
        vm.RequestDurationMigrationDialog = async preview =>
        {
            var dialog = new DurationMigrationDialog(preview);
            await dialog.ShowDialog(this);
            return dialog.Confirmed;
        };
        vm.RequestSemanticRenameDialog = async (initial, build) =>
        {
            var dialog = new SemanticRenameDialog(initial, build);
            await dialog.ShowDialog(this);
            return dialog.Result;
        };
        vm.RequestDurationFixDialog = async diagnostic =>
        {
            var dialog = new DurationFixPickerDialog(diagnostic);
            await dialog.ShowDialog(this);
            return dialog.SelectedFix;
        };
        vm.RequestLicenseRequiredDialog = async state =>
        {
            var window = new LicenseRequiredDialog(vm.LicenseService, state);
            await window.ShowDialog(this);
        };
        vm.RequestUpdateAvailableDialog = (update, license) =>
            UpdateAvailableDialog.ShowAsync(this, update, license);
        vm.RequestCommitChangesDialog = async request =>
        {
            var dialog = new CommitChangesDialog(request);
            await dialog.ShowDialog(this);
            return dialog.Selection;
        };
        vm.RequestSwitchGitBranchDialog = async request =>
        {
            var dialog = new SwitchBranchDialog(request);
            await dialog.ShowDialog(this);
            return dialog.Selection;
        };
        vm.RequestGitRepositorySetupDialog = async request =>
        {
            var dialog = new GitRepositorySetupDialog(request);
            await dialog.ShowDialog(this);
            return dialog.Selection;
        };
        // Both Save As and Git setup go through the same save-as flow on this window.
        vm.SaveSolutionAsDialogRequested = () =>
            OnSaveSolutionAs(vm);
        // Git setup asks for the package (.objosln) the repository is made around.
        vm.RequestSaveSolutionForGitSetup = () => OnSaveSolutionAs(vm);
        // Help > Documentation opens the bundled documentation (Docs beside the Studio).
        vm.RequestOpenDocumentationWindow = () =>
        {
            // If no default documentation library loads, nothing opens; otherwise the window opens
            // non-modally, owned by this window.
            if (DocumentationLibrary.TryLoadDefault() is { } library)
                new DocumentationWindow(library).Show(this);
        };
        vm.RequestCreateGitBranchDialog = async request =>
        {
            var dialog = new CreateBranchDialog(request);
            await dialog.ShowDialog(this);
            return dialog.Selection;
        };
        vm.RequestAddCurrentScriptToSolution = async (name, apply) =>
        {
            var dialog = new IdeScriptNameDialog(name, apply, "Add Script to Solution", "Add");
            await dialog.ShowDialog(this);
        };
        // Closing a script tab goes through a confirmation helper that gets the view model and the
        // tab.
        vm.RequestCloseIdeScriptTab = tab => ConfirmCloseIdeScriptTabAsync(vm, tab);

        // This refresh runs on every activation of the window, disk state first and then Git. The
        // handler is async void, so the catch is what keeps a failed refresh from escaping to the
        // dispatcher; the error is shown in the status text instead.
        Activated += async (_, _) =>
        {
            try
            {
                await vm.RefreshSolutionDiskStateAsync(true, default);
                await vm.RefreshGitRepositoryStateAsync();
            }
            catch (Exception ex)
            {
                vm.StatusText = "Could not refresh solution or Git state: " + ex.Message;
            }
        };

        // Opening a file in a new window passes this window to the App, and a close request closes
        // this window, not the window argument.
        vm.OpenWindowRequested += path => App.CreateWindowFromFile(path, this);
        vm.CloseWindowRequested += () => Close();

        // The title with the bundle version is set only when the window being wired is this window
        // itself.
        if  ( window==this )
            Title = "Telsaren Studio 2026.12.2 (Build "+App.BundleVersion+")";

        // ── Configure each menu — same handler, both layouts ──

        if (fileMenuParent != null)
        {
            fileMenuParent.SubmenuOpened += (_, args) =>
            {
                // SubmenuOpened also reaches this handler when a nested submenu such as Open
                // Recent opens, so the Source check limits the refresh to the File menu itself
                // opening.
                if (!ReferenceEquals(args.Source, fileMenuParent)) return;
                // New Solution and the solution chooser are disabled while the chooser is already
                // open, and this is checked again each time the menu opens.
                bool pickerOpen = App.IsChooserOpen;
                if (newSolutionMenuItem != null) newSolutionMenuItem.IsEnabled = !pickerOpen;
                if (solutionChooserMenuItem != null) solutionChooserMenuItem.IsEnabled = !pickerOpen;
                // The recent-solutions submenu is rebuilt each time the File menu opens, so it
                // never shows a stale list.
                if (openRecentMenuItem != null) RebuildInWindowOpenRecentMenu(openRecentMenuItem, vm);
            };
        }

        if (newSolutionMenuItem != null) newSolutionMenuItem.Click += async (_, _) => await OnNewSolution();
        if (solutionChooserMenuItem != null) solutionChooserMenuItem.Click += (_, _) => App.ShowChooser(ChooserCategory.RecentSolutions);
        if (exitMenuItem != null) exitMenuItem.Click += (_, _) => RequestApplicationExit();

        if (undoMenuItem != null) undoMenuItem.Click += (_, _) => ExecuteUndoRedo(vm, isRedo: false);
        if (redoMenuItem != null) redoMenuItem.Click += (_, _) => ExecuteUndoRedo(vm, isRedo: true);

        // Cut, Copy and Paste each pass two alternative actions to the shared clipboard helper;
        // the first is asynchronous and ignores the cancellation token it is given.
        if (cutMenuItem != null) cutMenuItem.Click += async (_, _) => await ExecuteClipboardActionAsync(
            (t, ct) => t.CutSelectionAsync(), g => g.Cut(), vm);
        if (copyMenuItem != null) copyMenuItem.Click += async (_, _) => await ExecuteClipboardActionAsync(
            (t, ct) => t.CopySelectionAsync(), g => g.Copy(), vm);
        if (pasteMenuItem != null) pasteMenuItem.Click += async (_, _) => await ExecuteClipboardActionAsync(
            (t, ct) => t.PasteAsync(), g => g.Paste(), vm);
        // Paste without formatting, Duplicate and Select All go to their own helpers rather than
        // the shared clipboard helper; only the last two get the view model.
        if (pasteNoFormatMenu != null) pasteNoFormatMenu.Click += (_, _) => HandlePasteWithoutFormatting();
        if (duplicateMenuItem != null) duplicateMenuItem.Click += (_, _) => DuplicateInActiveContext(vm);
        if (selectAllMenuItem != null) selectAllMenuItem.Click += (_, _) => SelectAllInActiveContext(vm);
        // Comment toggling, case conversion and line deletion act on the focused editor.
        if (toggleCommentMenuItem != null) toggleCommentMenuItem.Click += (_, _) => ToggleCommentOnFocusedEditor();
        if (uppercaseMenuItem != null) uppercaseMenuItem.Click += (_, _) => TryConvertCaseInFocusedEditor(toUpper: true);
        if (lowercaseMenuItem != null) lowercaseMenuItem.Click += (_, _) => TryConvertCaseInFocusedEditor(toUpper: false);
        if (deleteLineMenuItem != null) deleteLineMenuItem.Click += (_, _) => DeleteLineInFocusedEditor();

        // Find opens the search panel in find mode and moves focus into its field, so the user can
        // type straight away.
        if (findMenuItem != null)
            findMenuItem.Click += (_, _) =>
            {
                vm.OpenSearchPanel(replace: false);
                FocusSearchPanelField();
            };
        if (findReplaceMenuItem != null)
            findReplaceMenuItem.Click += (_, _) =>
            {
                vm.OpenSearchPanel(replace: true);
                FocusSearchPanelField();
            };

        if (showInExplorerMenu  != null) showInExplorerMenu.Click  += (_, _) => ShowOpenSolutionInFinder();
        if (projectOptionsMenuItem != null) projectOptionsMenuItem.Click += async (_, _) => await ShowProjectOptionsAsync(vm);

        // Find in Files and Replace in Files run the same steps as the Find and Find and Replace
        // items above.
        if (findPanelMenuItem   != null)
            findPanelMenuItem.Click += (_, _) =>
            {
                vm.OpenSearchPanel(replace: false);
                FocusSearchPanelField();
            };
        if (replacePanelMenuItem != null)
            replacePanelMenuItem.Click += (_, _) =>
            {
                vm.OpenSearchPanel(replace: true);
                FocusSearchPanelField();
            };

        // Close Tab awaits the helper that closes the active editor tab.
        if (closeTabMenuItem != null)
            closeTabMenuItem.Click += async (_,_) => await CloseActiveEditorTabAsync();
    }
}

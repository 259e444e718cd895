/*
 * Extends the main window with thin adapters that the rest of the window, largely the view model's
 * callbacks, can call: terminal output and input are forwarded to `_terminal`, and each dialog
 * helper builds a dialog, awaits `ShowDialog` with this window as owner, then reads the outcome
 * from the dialog's properties. Publishing takes one of two paths: web projects keep their dialog
 * settings per project in preferences, while desktop projects first have their Mac, Windows and
 * Linux readiness checked. The remaining handlers pass menu actions to editing helpers for the
 * active context, to the search panel, or to application exit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Services.MobilePublishing;
using Telsaren.Studio.ViewModels;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Layout;
using System;
using Avalonia.Threading;

namespace Telsaren.Studio.Views;

public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    /// <summary>
    /// The terminal helpers down to `ReadTerminalLineAsync` only forward to `_terminal`, so output,
    /// errors, system messages, clearing and line reads all go through that one instance.
    /// </summary>
    private void WriteTerminalOutput(string text)
    {
        _terminal.WriteOutput(text);
    }

    private void WriteTerminalError(string text)
    {
        _terminal.WriteError(text);
    }

    private void WriteTerminalOperatingSystemMessage(string text)
    {
        _terminal.WriteOperatingSystemMessage(text);
    }

    private void ClearTerminal()
    {
        _terminal.Clear();
    }

    /// <summary>
    /// The task comes straight from the terminal, and the token is passed on unchanged, so
    /// cancelling it ends the terminal's own pending read.
    /// </summary>
    private Task<string> ReadTerminalLineAsync(CancellationToken ct)
    {
        return _terminal.ReadLineAsync(ct);
    }

    /// <summary>
    /// Null means the dialog was dismissed without confirming, so callers must test for null before
    /// they use the list.
    /// </summary>
    private async Task<IReadOnlyList<EventDefinitionItem>> ShowEventHandlerPickerAsync(string className, List<EventDefinitionItem> events)
    {
        var dialog = new EventHandlerPickerDialog(className, events);
        await dialog.ShowDialog(this);
        return dialog.Confirmed ? dialog.SelectedEvents : null;
    }

    /// <summary>
    /// The dialog receives `tryInsert` and this method returns nothing, so anything the dialog does
    /// goes through that callback's (bool, string) result.
    /// </summary>
    private async Task ShowMultipleFieldsDialogAsync(Func<string, (bool, string)> tryInsert)
    {
        var dialog = new MultipleFieldsDialog(tryInsert);
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// The result is built even when the dialog was not confirmed, so callers must check
    /// `Confirmed` before they trust the name, type or application project id.
    /// </summary>
    private async Task<AddProjectDialogResult> ShowAddProjectDialogAsync(AddProjectDialogRequest request)
    {
        var dialog = new AddProjectDialog(request);
        await dialog.ShowDialog(this);
        return new AddProjectDialogResult(dialog.Confirmed, dialog.ProjectName, dialog.SelectedType, dialog.SelectedApplicationProjectId);
    }

    private async Task<InspectorBehaviourEditResult> ShowInspectorBehaviourDialogAsync(
        string typeName,
        InspectorBehaviourDesignerDefaults designerDefaults,
        IReadOnlyList<ResolvedInspectorProperty> candidates,
        IReadOnlyList<InspectorBehaviourProperty> current)
    {
        // The constructor takes its arguments in a different order from this method, with
        // `designerDefaults` last.
        var dialog = new InspectorBehaviourDialog(typeName, candidates, current, designerDefaults);
        await dialog.ShowDialog(this);
        return dialog.Result;
    }

    private Task<ApplicationThemeCreationOptions> ShowNewApplicationThemeDialogAsync(ApplicationThemeCreationRequest request)
    {
        // The value the dialog closes with becomes the task's result.
        return new NewApplicationThemeDialog(request).ShowDialog<ApplicationThemeCreationOptions>(this);
    }

    private Task ImportThemeAsync(MainWindowViewModel vm, TelsarenProject project)
    {
        return ThemeEditorView.ImportAsync(this, vm, project);
    }

    private Task ShowOpenErrorAsync(string message)
    {
        return App.ShowOpenErrorAsync(message, this);
    }

    private Task<PluginVersionSwitchOption> ChoosePluginVersionAsync(IReadOnlyList<PluginVersionSwitchOption> options)
    {
        return new PluginVersionSwitchWindow(options).ShowDialog<PluginVersionSwitchOption>(this);
    }

    /// <summary>
    /// Only `Primary` counts as consent. `Secondary`, or a null choice from closing the window,
    /// returns false. The null fourth argument gives no secondary action label.
    /// </summary>
    private async Task<bool> ConfirmPluginVersionSwitchAsync(PluginVersionSwitchConfirmation confirmation)
    {
        var choice = await new PluginDecisionWindow(
                confirmation.Title, confirmation.Message, confirmation.Action, null, confirmation.Details, false)
            .ShowDialog<PluginImportChoice?>(this);
        return choice == PluginImportChoice.Primary;
    }

    private async Task ShowPluginLibraryMessageAsync(
        MainWindowViewModel vm,
        string message,
        string details,
        IReadOnlyList<PluginVersionSwitchOption> options)
    {
        // The secondary button label is supplied only when at least one installed version exists
        // to switch to, for example 2 options give "Choose Installed Version…" and 0 options give
        // null.
        var choice = await new PluginDecisionWindow(
                "Plugin Library", message, "OK", options.Count > 0 ? "Choose Installed Version…" : null, details, false)
            .ShowDialog<PluginImportChoice?>(this);
        // A null choice, from the window closing without a button, is turned into the enum's
        // default value before the comparison. Only a `Secondary` choice opens the version switch
        // flow.
        if (choice.GetValueOrDefault() == PluginImportChoice.Secondary)
            await PluginVersionSwitchWindow.OfferAsync(this, vm, options);
    }

    private async Task<bool> ConfirmImageAssetRemovalAsync(ImageAssetRemovalConfirmation confirmation)
    {
        var dialog = new RemoveImageAssetsDialog(confirmation);
        await dialog.ShowDialog(this);
        return dialog.Confirmed;
    }

    private async Task<bool> ConfirmMobilePreviewResetAsync(MobilePreviewResetConfirmation request)
    {
        var dialog = new ResetMobilePreviewDataDialog(request);
        await dialog.ShowDialog(this);
        return dialog.Confirmed;
    }

    private async Task ShowMobileSetupAsync(MainWindowViewModel vm)
    {
        var window = new MobileSetupWindow(vm);
        await window.ShowDialog(this);
    }

    /// <summary>
    /// This overload hands an existing readiness report to the setup window, while the one above
    /// passes only the view model.
    /// </summary>
    private async Task ShowMobileSetupAsync(MainWindowViewModel vm, Services.MobileHost.MobileReadinessReport report)
    {
        var window = new MobileSetupWindow(vm, report);
        await window.ShowDialog(this);
    }

    private async Task<PublishDialogResult> ShowPublishDialogAsync(TelsarenProject project, string solutionFilePath)
    {
        // Web projects skip the platform readiness checks altogether and use their own dialog.
        if (project.Type == ProjectType.Web)
        {
            // The saved settings for this project id seed the dialog. They are null when
            // preferences have no web publishing map or no entry for the id.
            var savedSettings = PreferencesService.Load().WebPublishing?.GetValueOrDefault(project.Id);
            var webDialog = new WebPublishDialog(project, solutionFilePath, savedSettings);
            await webDialog.ShowDialog(this);
            if (webDialog.Confirmed)
            {
                // Preferences are loaded again here instead of reusing the first load, which was
                // only read through a null-conditional chain, and the map is created if it is
                // missing before the entry for this project is overwritten.
                var preferences = PreferencesService.Load();
                preferences.WebPublishing ??= new Dictionary<string, WebPublishSettings>();
                preferences.WebPublishing[project.Id] = webDialog.Settings;
                PreferencesService.Save(preferences);
            }
            // The dialog's settings are returned even when it was cancelled, and the desktop
            // formats are defaulted because they do not apply to web publishing.
            return new PublishDialogResult(webDialog.Confirmed, default(WindowsPublishFormat), default(LinuxPublishFormat), webDialog.Settings);
        }

        // Readiness is checked against a view of the project that covers only the runtime
        // identifiers the selection has configured.
        var selection = PublishTargetSelection.FromProject(project);
        var readinessProject = PublishTargetSelection.CreateReadinessProjectViewForRids(project, selection.ConfiguredRids);
        // The three checks run one after another with null dependencies and a default token, so
        // they cannot be cancelled and the dialog opens only after all of them finish.
        var macReadiness = await new MacPublishPrerequisitesService(null, null)
            .EvaluateAsync(readinessProject, solutionFilePath, default);
        var windowsReadiness = await new WindowsPublishPrerequisitesService(null, null, null)
            .EvaluateAsync(readinessProject, solutionFilePath, default);
        var linuxReadiness = await new LinuxPublishPrerequisitesService(null, null)
            .EvaluateAsync(readinessProject, solutionFilePath, default);
        var dialog = new PublishDialog(project, solutionFilePath, macReadiness, windowsReadiness, linuxReadiness, null, null);
        await dialog.ShowDialog(this);
        // Web settings are null on this path, and the chosen Windows and Linux formats are
        // returned whether or not the dialog was confirmed.
        return new PublishDialogResult(dialog.Confirmed, dialog.SelectedWindowsPublishFormat, dialog.SelectedLinuxPublishFormat, null);
    }

    private async Task ShowPublishResultsAsync(TelsarenProject project, IReadOnlyList<PublishResult> results)
    {
        var dialog = new PublishResultsDialog(project, results);
        await dialog.ShowDialog(this);
    }

    private async Task<MobileExportSelection> ShowMobileExportDialogAsync(
        MainWindowViewModel vm,
        TelsarenProject project,
        string solutionFile,
        bool isPublish)
    {
        // The flag picks between two different windows, and both report the user's choice through
        // a `Selection` property.
        if (isPublish)
        {
            var publish = new MobilePublishWindow(vm, project, solutionFile, null);
            await publish.ShowDialog(this);
            return publish.Selection;
        }
        var dialog = new MobileExportDialog(project, solutionFile);
        await dialog.ShowDialog(this);
        return dialog.Selection;
    }

    private async Task ShowMobilePublicationResultsAsync(MobilePublicationResult result)
    {
        var window = new MobilePublicationResultsWindow(result);
        await window.ShowDialog(this);
    }

    private async Task ShowMobileReviewResultsAsync(MobileReviewResult result)
    {
        var window = new MobileReviewResultsWindow(result);
        await window.ShowDialog(this);
    }

    private async Task ShowMobileExportResultsAsync(TelsarenProject project, MobileExportSelection selection, MobileNativeExportResult result)
    {
        var dialog = new MobileExportResultsDialog(project, selection, result);
        await dialog.ShowDialog(this);
    }

    private async Task<bool> ShowMobileOperationFailureAsync(TelsarenProject project, string operation, MobileOperationFailure result)
    {
        var dialog = new MobileOperationFailureDialog(project, operation, result);
        await dialog.ShowDialog(this);
        // True means the user asked to open mobile setup from the failure dialog.
        return dialog.OpenSetup;
    }

    private async Task<bool> ConfirmDurationMigrationAsync(DurationMigrationPreview preview)
    {
        var dialog = new DurationMigrationDialog(preview);
        await dialog.ShowDialog(this);
        return dialog.Confirmed;
    }

    private async Task<RenameWorkspaceCandidate> ShowSemanticRenameDialogAsync(
        RenameWorkspaceCandidate initial,
        Func<string, CancellationToken, Task<RenameWorkspaceResult>> build)
    {
        // The dialog receives `build`, a function from a string and a cancellation token to a
        // rename result. What the caller gets back is only the dialog's final candidate.
        var dialog = new SemanticRenameDialog(initial, build);
        await dialog.ShowDialog(this);
        return dialog.Result;
    }

    private async Task<Telsaren.Compiler.DiagnosticFix> PickDurationFixAsync(CompilationError diagnostic)
    {
        var dialog = new DurationFixPickerDialog(diagnostic);
        await dialog.ShowDialog(this);
        return dialog.SelectedFix;
    }

    private async Task ShowLicenseRequiredAsync(MainWindowViewModel vm, LicenseState state)
    {
        var dialog = new LicenseRequiredDialog(vm.LicenseService, state, null);
        await dialog.ShowDialog(this);
    }

    private Task<UpdateDialogResult> ShowUpdateAvailableAsync(AvailableUpdate update, LicenseState license)
    {
        return UpdateAvailableDialog.ShowAsync(this, update, license);
    }

    private async Task<GitCommitDialogSelection> ShowCommitChangesDialogAsync(GitCommitDialogRequest request)
    {
        var dialog = new CommitChangesDialog(request);
        await dialog.ShowDialog(this);
        return dialog.Selection;
    }

    private async Task<GitBranchDialogSelection> ShowSwitchBranchDialogAsync(GitBranchDialogRequest request)
    {
        var dialog = new SwitchBranchDialog(request);
        await dialog.ShowDialog(this);
        return dialog.Selection;
    }

    private async Task<GitRepositorySetupDialogSelection> ShowGitRepositorySetupDialogAsync(GitRepositorySetupDialogRequest request)
    {
        var dialog = new GitRepositorySetupDialog(request);
        await dialog.ShowDialog(this);
        return dialog.Selection;
    }

    private Task<bool> SaveSolutionAsForRepositoryAsync(MainWindowViewModel vm)
    {
        // Passes true as the second argument to `OnSaveSolutionAs` and returns its bool task
        // unchanged.
        return OnSaveSolutionAs(vm, true);
    }

    private async Task<GitCreateBranchDialogSelection> ShowCreateBranchDialogAsync(GitCreateBranchDialogRequest request)
    {
        var dialog = new CreateBranchDialog(request);
        await dialog.ShowDialog(this);
        return dialog.Selection;
    }

    private async Task ShowAddIdeScriptDialogAsync(string name, Func<string, string> apply)
    {
        await new IdeScriptNameDialog(name, apply, "Add Script to Solution", "Add").ShowDialog(this);
    }

    private Task<bool> ConfirmCloseIdeScriptTabForViewModelAsync(MainWindowViewModel vm, IdeScriptTabViewModel tab)
    {
        return ConfirmCloseIdeScriptTabAsync(vm, tab);
    }

    /// <summary>
    /// Being async void, nothing awaits this method, so the catch is the only place its failures
    /// are handled, and they end up in the status text. Disk state is refreshed before Git state,
    /// so if the first refresh throws, the Git refresh is skipped.
    /// </summary>
    private async void RefreshSolutionAndGitState(MainWindowViewModel vm)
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
    }

    private void OpenWindowFromFile(string path)
    {
        App.CreateWindowFromFile(path, this);
    }

    private void CloseWindow()
    {
        Close();
    }

    private static void UpdateSolutionMenuItems(MenuItem newSolutionMenuItem, MenuItem solutionChooserMenuItem)
    {
        // `App.IsChooserOpen` is read once, so both items get the same state. Either item may be
        // null and is then skipped, and while the chooser is open both items are disabled.
        bool chooserOpen = App.IsChooserOpen;
        if (newSolutionMenuItem != null)
            newSolutionMenuItem.IsEnabled = !chooserOpen;
        if (solutionChooserMenuItem != null)
            solutionChooserMenuItem.IsEnabled = !chooserOpen;
    }

    private void OnExitMenuItemClick(object sender, RoutedEventArgs e)
    {
        RequestApplicationExit();
    }

    private void UndoInActiveContext(MainWindowViewModel vm)
    {
        // False selects undo and true selects redo in the shared undo/redo routine.
        ExecuteUndoRedo(vm, false);
    }

    private void RedoInActiveContext(MainWindowViewModel vm)
    {
        ExecuteUndoRedo(vm, true);
    }

    private void OnPasteWithoutFormattingClick(object sender, RoutedEventArgs e)
    {
        HandlePasteWithoutFormatting();
    }

    private void OnDuplicateClick(MainWindowViewModel vm)
    {
        DuplicateInActiveContext(vm);
    }

    private void OnSelectAllClick(MainWindowViewModel vm)
    {
        SelectAllInActiveContext(vm);
    }

    private void OnToggleCommentClick(object sender, RoutedEventArgs e)
    {
        ToggleCommentOnFocusedEditor();
    }

    private void OnConvertToUppercaseClick(object sender, RoutedEventArgs e)
    {
        // True converts to uppercase; the lowercase handler below passes false.
        TryConvertCaseInFocusedEditor(true);
    }

    private void OnConvertToLowercaseClick(object sender, RoutedEventArgs e)
    {
        TryConvertCaseInFocusedEditor(false);
    }

    private void OnDeleteLineClick(object sender, RoutedEventArgs e)
    {
        DeleteLineInFocusedEditor();
    }

    private void OnFindClick(MainWindowViewModel vm)
    {
        // False opens the panel for find only, and the find-and-replace handler passes true. Focus
        // moves to the panel's field after it is opened.
        vm.OpenSearchPanel(false);
        FocusSearchPanelField();
    }

    private void OnFindAndReplaceClick(MainWindowViewModel vm)
    {
        vm.OpenSearchPanel(true);
        FocusSearchPanelField();
    }

    private void OnFindInSolutionClick(MainWindowViewModel vm)
    {
        // Makes the same two calls as `OnFindClick`, so this command opens the same find-only
        // panel state.
        vm.OpenSearchPanel(false);
        FocusSearchPanelField();
    }
}

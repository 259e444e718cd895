/*
 * Manages the UI themes of application projects and several main-window commands. Theme creation,
 * import, duplication, deletion, default selection and editor edits all funnel into
 * ChangeApplicationThemes, which validates storage, applies the new theme list and desktop
 * assignments, and records one undo action; that action is merged into a group while a gesture key
 * is set. Applying a change refreshes preview and theme-editor tabs, rebuilds the navigator and
 * marks the structure dirty. The rest covers chat-panel and sidebar toggles, documentation and
 * feedback links, update checks guarded against re-entry, external-agent status, undo/redo
 * availability per active tab, and Git state notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.AppThemes;
using Markdown.Avalonia.Caching;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Services.Licensing;
using Telsaren.StdLib;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Automation;
using Telsaren.Studio.Services.ExternalAgents;
using Telsaren.Studio.Services.SourceControl;
using Telsaren.Testing;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// The navigator selection takes precedence over the active project, and the result is null
    /// when neither is set.
    /// </summary>
    internal TelsarenProject? ApplicationThemeCommandProject => SelectedNavigatorNode?.Project ?? ActiveProject;

    /// <summary>A mutable application project of the current solution is selected or active.</summary>
    public bool CanManageApplicationThemes =>
        !_disposed && !IsSolutionReadOnly &&
        ApplicationThemeCommandProject is { Type: ProjectType.Application } project &&
        CurrentSolution is { } solution && solution.Projects.Contains(project);

    [RelayCommand(CanExecute = nameof(CanManageApplicationThemes))]
    private async Task NewApplicationThemeAsync()
    {
        // The guard is repeated because the command can be executed directly even when its
        // CanExecute state is out of date.
        if (!CanManageApplicationThemes || ApplicationThemeCommandProject is not { } project) return;
        await CreateApplicationThemeAsync(project);
    }

    [RelayCommand(CanExecute = nameof(CanManageApplicationThemes))]
    private async Task ImportApplicationThemeAsync()
    {
        // If the view has supplied no import handler, the command does nothing.
        if (!CanManageApplicationThemes ||
            ApplicationThemeCommandProject is not { } project ||
            RequestImportApplicationTheme is null) return;
        await RequestImportApplicationTheme(project);
    }

    private void NotifyApplicationThemeCommandsChanged()
    {
        // The property notification is raised before the commands re-query CanExecute, which reads
        // the same property.
        OnPropertyChanged(nameof(CanManageApplicationThemes));
        NewApplicationThemeCommand.NotifyCanExecuteChanged();
        ImportApplicationThemeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Commit a picked theme through the same path as the create dialog.
    /// The view owns the picker; nothing is added if the window was closed
    /// or the solution changed while picking.
    /// </summary>
    internal async Task<bool> ImportApplicationThemeFromPickerAsync(
        TelsarenProject project, Func<Task<AppThemeDefinition?>> pick)
    {
        // The project is checked before the picker opens, so an ineligible project never shows a
        // picker.
        if (_disposed || IsSolutionReadOnly ||
            project.Type != ProjectType.Application ||
            CurrentSolution is not { } solution ||
            !solution.Projects.Contains(project)) return false;
        var imported = await pick();
        // The solution is compared by reference after the await, so replacing the solution while
        // the picker is open discards the pick. AddApplicationTheme may still rename the duplicate
        // if its name clashes with an existing theme.
        return imported is not null && !_disposed &&
            ReferenceEquals(CurrentSolution, solution) &&
            AddApplicationTheme(project, imported.Duplicate(imported.Name));
    }

    /// <summary>Mark the global dirty state without replacing the open editor's identity.</summary>
    internal void NotifyApplicationThemeDraftChanged() => UpdateDirtyState();

    /// <summary>Finish every open theme draft; stops at the first one that cannot be flushed.</summary>
    private bool FlushApplicationThemeEdits()
    {
        // The array snapshot keeps the loop valid if OpenTabs changes while edits are being
        // flushed.
        foreach (var tab in OpenTabs.OfType<ThemeEditorViewModel>().ToArray())
        {
            if (tab.FlushEdits()) continue;
            // The first tab that cannot be flushed becomes active, its message is shown, and the
            // tabs after it are not flushed.
            ActiveTab = tab;
            StatusText = "Finish the theme edit: " + tab.Message;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Theme changes made while the returned gesture is alive are coalesced
    /// into one undo group. Dispose exactly once.
    /// </summary>
    internal IDisposable BeginApplicationThemeGesture()
    {
        // Each gesture gets its own key, so ending an older gesture cannot end a newer gesture's
        // group. The field holds only the most recent key.
        var key = "application-theme:" + Guid.NewGuid().ToString("N");
        _applicationThemeGesture = key;
        return new ApplicationThemeGesture(() =>
        {
            // The undo group for this key is always ended. The field is cleared only if no later
            // gesture has replaced the key.
            _undoManager.EndCoalescingGroup(key);
            if (_applicationThemeGesture == key) _applicationThemeGesture = null;
        });
    }

    /// <summary>Open the project-owned visual draft in the editor tab bar.</summary>
    public void OpenApplicationTheme(TelsarenProject project, string id)
    {
        // A project outside the current solution or an unknown theme id is ignored silently.
        if (_disposed || CurrentSolution?.Projects.Contains(project) != true ||
            !project.Themes.Any(x => x.Id == id)) return;
        // Each project and theme id has at most one editor tab, so a second open request activates
        // the existing tab.
        var tab = OpenTabs.OfType<ThemeEditorViewModel>()
            .FirstOrDefault(x => ReferenceEquals(x.Project, project) && x.ThemeId == id);
        if (tab is null)
        {
            tab = new ThemeEditorViewModel(this, project, id);
            OpenTabs.Add(tab);
        }
        ActiveTab = tab;
    }

    /// <summary>Create, persist and open a named founding design system.</summary>
    public async Task<bool> CreateApplicationThemeAsync(TelsarenProject project)
    {
        // _isCreatingApplicationTheme blocks a second dialog while one is open. The read-only
        // check runs again after the dialog because the state can change while it is open.
        if (_disposed || _isCreatingApplicationTheme || BlockReadOnlyMutation("add a UI theme") ||
            project.Type != ProjectType.Application) return false;
        if (CurrentSolution is not { } solution || !solution.Projects.Contains(project)) return false;
        if (RequestNewApplicationThemeDialog is null) return false;
        _isCreatingApplicationTheme = true;
        try
        {
            // The dialog is offered a free default name. For example, if "Untitled Theme" already
            // exists it suggests "Untitled Theme 2". The existing names are passed so the dialog
            // can check the user's choice against them.
            var request = new ApplicationThemeCreationRequest(
                UniqueThemeName(project, "Untitled Theme"),
                project.Themes.Select(x => x.Name).ToArray());
            var selection = await RequestNewApplicationThemeDialog(request);
            // Every eligibility condition is checked again after the await, because the window may
            // have closed or the solution may have been replaced.
            if (selection is null || _disposed || !ReferenceEquals(CurrentSolution, solution) ||
                !solution.Projects.Contains(project) || project.Type != ProjectType.Application ||
                BlockReadOnlyMutation("add a UI theme")) return false;
            // ValidateName returns an error message, or null when the name is acceptable. A
            // message is shown as status and nothing is added.
            var name = ApplicationThemeCreationOptions.ValidateName(
                selection.Name, project.Themes.Select(x => x.Name));
            if (name is not null)
            {
                StatusText = name;
                return false;
            }
            // The chosen base must match the Id of one of the offered choices.
            if (ApplicationThemeBaseOption.Choices.All(x => x.Id != selection.BaseDesignSystem))
            {
                StatusText = "Choose a supported base design system.";
                return false;
            }
            // The name is trimmed here, and AddApplicationTheme may still add a numeric suffix to
            // it.
            return AddApplicationTheme(project, new AppThemeDefinition
            {
                Name = selection.Name.Trim(),
                BaseDesignSystem = selection.BaseDesignSystem,
            });
        }
        finally
        {
            // The flag is reset on every exit path, including exceptions, so creation cannot stay
            // blocked.
            _isCreatingApplicationTheme = false;
        }
    }

    /// <summary>
    /// When the definition's Id already exists in the project, the definition is duplicated under
    /// the unique name. Otherwise only its Name is replaced, through a record copy.
    /// </summary>
    internal bool AddApplicationTheme(TelsarenProject project, AppThemeDefinition definition)
    {
        if (_disposed || BlockReadOnlyMutation("add a UI theme") ||
            project.Type != ProjectType.Application ||
            CurrentSolution?.Projects.Contains(project) != true) return false;
        var unique = UniqueThemeName(project, definition.Name);
        definition = project.Themes.Any(x => x.Id == definition.Id)
            ? definition.Duplicate(unique) : definition with { Name = unique };
        // The new theme is appended at the end, and the desktop assignments are left unchanged.
        var themes = project.Themes.Append(definition).ToArray();
        if (!ChangeApplicationThemes(project, themes, project.Metadata.DesktopAppearance)) return false;
        // The editor opens only after the change was validated and applied.
        OpenApplicationTheme(project, definition.Id);
        return true;
    }

    public void DuplicateApplicationTheme(TelsarenProject project, string id)
    {
        // The copy is named "<name> Copy", and becomes "<name> Copy 2" if that name is taken. An
        // unknown id does nothing.
        if (project.Themes.FirstOrDefault(x => x.Id == id) is { } source)
            AddApplicationTheme(project, source.Duplicate(UniqueThemeName(project, source.Name + " Copy")));
    }

    public void DeleteApplicationTheme(TelsarenProject project, string id)
    {
        // The theme list and the assignments without this id change together, so a single undo
        // restores both.
        var themes = project.Themes.Where(x => x.Id != id).ToArray();
        ChangeApplicationThemes(project, themes, project.Metadata.DesktopAppearance.Without(id));
    }

    public void SetDefaultApplicationTheme(TelsarenProject project, string id)
    {
        // The id is not looked up here. The unchanged theme list and the new default are passed to
        // ValidateStorage inside ChangeApplicationThemes.
        ChangeApplicationThemes(project, project.Themes.ToArray(),
            project.Metadata.DesktopAppearance with { DefaultThemeId = id });
    }

    internal bool ReplaceApplicationTheme(TelsarenProject project, string id, AppThemeDefinition definition)
    {
        // An edit must keep the theme's Id, and a mismatch throws instead of returning false.
        if (definition.Id != id) throw new ArgumentException("A theme edit must retain its identity.");
        var current = project.Themes.FirstOrDefault(x => x.Id == id);
        // An unknown id, or an edit whose serialized form is identical to the stored one, returns
        // true without recording an undo step.
        if (current is null || ThemeCompiler.Serialize(current).AsSpan()
            .SequenceEqual(ThemeCompiler.Serialize(definition)))
            return true;
        // The replaced theme keeps its position in the list.
        var replacement = project.Themes.Select(x => x.Id == id ? definition : x).ToArray();
        return ChangeApplicationThemes(project, replacement, project.Metadata.DesktopAppearance);
    }

    private bool ChangeApplicationThemes(
        TelsarenProject project, AppThemeDefinition[] themes, DesktopThemeAssignments assignments)
    {
        if (BlockReadOnlyMutation("change UI themes") ||
            CurrentSolution?.Projects.Contains(project) != true) return false;
        // Only IOException and InvalidDataException are turned into a status message; any other
        // exception propagates to the caller.
        try { ThemeCompiler.ValidateStorage(themes, assignments); }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            StatusText = "Cannot change UI themes: " + ex.Message;
            return false;
        }
        // The previous list and assignments are captured before applying, so the undo closure
        // restores exactly this state.
        var before = project.Themes.ToArray();
        var previousAssignments = project.Metadata.DesktopAppearance;
        ApplyApplicationThemes(project, themes, assignments);
        // No action is recorded while the undo manager is replaying an undo or redo.
        if (!_undoManager.IsUndoRedoInProgress)
        {
            var action = new ChangeApplicationThemesAction(
                () => ApplyApplicationThemes(project, before, previousAssignments),
                () => ApplyApplicationThemes(project, themes, assignments));
            // While a gesture is alive, changes merge into its group, so a colour drag becomes one
            // undo step.
            if (_applicationThemeGesture is { } gesture)
                _undoManager.PushCoalesced(action, gesture, "Change theme colour");
            else _undoManager.Push(action);
        }
        return true;
    }

    private void ApplyApplicationThemes(
        TelsarenProject project, AppThemeDefinition[] themes, DesktopThemeAssignments assignments)
    {
        // The existing collection is refilled in place rather than replaced.
        project.Themes.Clear();
        foreach (var theme in themes) project.Themes.Add(theme);
        project.Metadata.DesktopAppearance = assignments;
        // Previews are refreshed first, then the navigator is rebuilt, and the change is then
        // marked as unsaved structure.
        RefreshApplicationThemePreviews(project);
        RebuildNavigator(true);
        MarkStructureDirty();
    }

    private void RefreshApplicationThemePreviews(TelsarenProject project)
    {
        foreach (var preview in OpenTabs.OfType<ItemTabViewModel>()
            .Where(x => ReferenceEquals(x.Project, project)))
            preview.RefreshApplicationTheme();
        // The snapshot is needed because CloseApplicationTheme removes tabs from OpenTabs. An
        // editor whose Refresh returns false is closed.
        foreach (var editor in OpenTabs.OfType<ThemeEditorViewModel>()
            .Where(x => ReferenceEquals(x.Project, project)).ToArray())
            if (!editor.Refresh()) CloseApplicationTheme(editor);
    }

    private void CloseApplicationTheme(ThemeEditorViewModel tab)
    {
        // Edits are flushed only while the theme still exists in the current solution. If the
        // flush fails, the tab stays open, becomes active and shows its message. A deleted theme's
        // tab closes without a flush.
        if (CurrentSolution?.Projects.Contains(tab.Project) == true &&
            tab.Project.Themes.Any(x => x.Id == tab.ThemeId) && !tab.FlushEdits())
        {
            ActiveTab = tab;
            StatusText = tab.Message;
            return;
        }
        var index = OpenTabs.IndexOf(tab);
        var active = ReferenceEquals(ActiveTab, tab);
        OpenTabs.Remove(tab);
        // The left neighbour is activated. Closing index 3 activates the new index 2, closing
        // index 0 activates the new first tab, and with no tabs left the navigator tab is
        // activated.
        if (active) ActiveTab = OpenTabs.Count > 0 ? OpenTabs[Math.Max(0, index - 1)] : NavigatorTab;
    }

    private static string UniqueThemeName(TelsarenProject project, string name)
    {
        // Names are cut to 80 characters and compared case-insensitively. On a clash, numeric
        // suffixes from 2 are added. For example, a clashing 80-character name becomes its first
        // 78 characters plus " 2".
        var root = name[..Math.Min(80, name.Length)];
        var candidate = root;
        var counter = 2;
        while (project.Themes.Any(x => x.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
        {
            var suffix = " " + counter;
            candidate = root[..Math.Min(root.Length, 80 - suffix.Length)] + suffix;
            counter++;
        }
        return candidate;
    }

    private static void BuildApplicationThemeTree(NavigatorNodeViewModel parent, TelsarenProject project)
    {
        // Non-application projects and projects without themes get no Themes node.
        if (project.Type != ProjectType.Application || project.Themes.Count == 0) return;
        var root = new NavigatorNodeViewModel
        {
            Name = "Themes", NodeKind = NavigatorNodeKind.ThemesRoot, Project = project,
        };
        // Leaves are sorted by name, case-insensitively, and not by their stored order.
        foreach (var theme in project.Themes.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            root.Children.Add(new NavigatorNodeViewModel
            {
                Name = theme.Name, NodeKind = NavigatorNodeKind.ThemeLeaf,
                Project = project, ThemeId = theme.Id,
            });
        parent.Children.Add(root);
    }

    public Preferences Preferences => _preferences;
    public ILicenseService LicenseService => _licenseService;
    public IReadOnlyDictionary<string, string> CanonicalTypeNames => _canonicalTypeNames;
    public IReadOnlyDictionary<string, string> CanonicalMemberNames => _canonicalMemberNames;

    private void OnExternalAgentGatewayStateChanged(object? sender, EventArgs e)
    {
        void Notify()
        {
            OnPropertyChanged(nameof(IsExternalAgentStatusVisible));
            OnPropertyChanged(nameof(IsExternalAgentConnected));
            OnPropertyChanged(nameof(ExternalAgentConnectionStatusText));
        }

        // The gateway event can arrive on another thread, so the notifications are posted to the
        // UI thread when needed.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) Notify();
        else Avalonia.Threading.Dispatcher.UIThread.Post(Notify);
    }


    [RelayCommand]
    private async Task ShowCommandPaletteAsync()
    {
        if (RequestCommandPalette is not null)
            await RequestCommandPalette();
    }

    public ChatPanelViewModel ChatPanel { get; }

    [RelayCommand]
    private void ToggleChatPanel()
    {
        // While the assistant is disabled, toggling always leaves the panel closed.
        if (!IsAiAssistantEnabled)
        {
            IsChatPanelOpen = false;
            return;
        }

        IsChatPanelOpen = !IsChatPanelOpen;
    }

    [RelayCommand]
    private void OpenChatPanelInSeparateWindow()
    {
        if (!IsAiAssistantEnabled) return;

        IsChatPanelDetached = true;
        IsChatPanelOpen = true;
    }

    [RelayCommand]
    private void DockChatPanelInStudio()
    {
        if (!IsAiAssistantEnabled) return;

        IsChatPanelDetached = false;
        IsChatPanelOpen = true;
    }

    [RelayCommand]
    private void ToggleChatPanelLocation()
    {
        // An open detached panel is docked. A closed or docked panel is opened in a separate
        // window.
        if (IsChatPanelOpen && IsChatPanelDetached) DockChatPanelInStudio();
        else OpenChatPanelInSeparateWindow();
    }

    [RelayCommand]
    private void ToggleLeftSidebar()
    {
        IsLeftSidebarVisible = !IsLeftSidebarVisible;
    }

    private void RevealLeftSidebar()
    {
        IsLeftSidebarVisible = true;
    }

    [RelayCommand]
    private void ToggleBottomPanel()
    {
        IsBottomPanelCollapsed = !IsBottomPanelCollapsed;
    }

    public string LeftSidebarMenuHeader => IsLeftSidebarVisible ? "Hide Left Sidebar" : "Show Left Sidebar";
    public string ChatPanelMenuHeader => IsChatPanelOpen ? "Hide AI Assistant" : "Show AI Assistant";
    public string ChatPanelLocationMenuHeader => IsChatPanelOpen && IsChatPanelDetached
        ? "Dock AI Assistant in Studio"
        : "Open AI Assistant in Separate Window";
    public string BottomPanelMenuHeader => IsBottomPanelCollapsed ? "Show Bottom Panel" : "Hide Bottom Panel";
    [RelayCommand]
    private void OpenFeedback()
    {
        OpenExternalUrl(FeedbackForumUrl, "Opening feedback forum...", "Could not open feedback forum");
    }

    [RelayCommand]
    private void OpenDocumentation()
    {
        // An in-app documentation window is preferred, and the browser is used only when the view
        // has not supplied one.
        if (RequestOpenDocumentationWindow is not null)
        {
            RequestOpenDocumentationWindow();
            StatusText = "Opening documentation...";
            return;
        }

        OpenExternalUrl(DocumentationUrl, "Opening documentation...", "Could not open documentation");
    }

    [RelayCommand]
    private void OpenOnlineDocumentation()
    {
        OpenExternalUrl(DocumentationUrl, "Opening online documentation...", "Could not open online documentation");
    }

    private void OpenExternalUrl(string url, string successStatus, string failureStatus)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            StatusText = successStatus;
        }
        catch (Exception ex)
        {
            StatusText = failureStatus;
            // The failure text, the exception message and the URL are written to the terminal when
            // a listener exists.
            WriteTerminalError?.Invoke($"{failureStatus}: {ex.Message}\n{url}\n");
        }
    }

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        await CheckForUpdatesManuallyAsync();
    }

    internal async Task<string> CheckForUpdatesManuallyAsync(
        Func<AvailableUpdate, LicenseState, Task<UpdateDialogResult>>? requestDialog = null)
    {
        // A check already in progress makes this call return the current status without starting a
        // second check.
        if (IsCheckingForUpdates) return StatusText;

        IsCheckingForUpdates = true;
        StatusText = "Checking for updates...";
        try
        {
            var completed = await _updateSession.CheckManuallyAsync(
                _licenseService, requestDialog ?? RequestUpdateAvailableDialog);
            StatusText = completed;
        }
        catch (Exception ex)
        {
            StatusText = "Could not check for updates: " + ex.Message;
        }
        finally
        {
            IsCheckingForUpdates = false;
        }
        // The final status text is returned so callers can report the outcome.
        return StatusText;
    }

    [RelayCommand]
    private async Task ShowAvailableUpdate()
    {
        // A true result from ShowUpdateAsync is reported as the update being skipped.
        if (AvailableUpdate is { } update &&
            await _updateSession.ShowUpdateAsync(update, _licenseService, RequestUpdateAvailableDialog))
            StatusText = "Skipped update " + update.DisplayVersion + ".";
    }

    internal IStudioAutomationService AutomationService { get; }
    internal ExternalAgentWindowGatewayController ExternalAgentGateway { get; }
    public bool IsExternalAgentStatusVisible =>
        ExternalAgentGateway.IsListening || ExternalAgentGateway.ConnectionCount > 0;

    public bool IsExternalAgentConnected => ExternalAgentGateway.ConnectionCount > 0;

    /// <summary>
    /// With no connections, a recorded error takes precedence over the listening message. Counts of
    /// one and of more than one get singular and plural wording.
    /// </summary>
    public string ExternalAgentConnectionStatusText => ExternalAgentGateway.ConnectionCount switch
    {
        0 when ExternalAgentGateway.LastError is not null => ExternalAgentGateway.LastError,
        0 => "External Agents (MCP) is listening; no client is connected.",
        1 => "1 external-agent connection. Open this menu to manage or disconnect it.",
        var count => count + " external-agent connections. Open this menu to manage or disconnect them."
    };
    internal int? CurrentEditorCaretOffset { get; private set; }
    internal int? CurrentEditorSelectionStart { get; private set; }
    internal int CurrentEditorSelectionLength { get; private set; }

    public string AiAssistantWindowTitle => CurrentSolution is null
        ? "AI Assistant — Telsaren Studio"
        : "AI Assistant — " + CurrentSolution.Name;

    /// <summary>
    /// A script tab uses its own document undo first, and falls back to the global stack only when
    /// allowed. A selected note allows undo only of search replacements. Other tabs can undo
    /// document edits, a pending inspector rename, or global history.
    /// </summary>
    public bool CanUndo
    {
        get
        {
            if (IsSolutionScriptUndoBlocked(redo: false)) return false;
            return ActiveTab switch
            {
                IdeScriptTabViewModel script =>
                    !IsSolutionReadOnlyForScript(script) && (script.Document.UndoStack.CanUndo ||
                        (CanUseGlobalScriptUndo(script, redo: false) && _undoManager.CanUndo)),
                ItemTabViewModel { IsNoteSelected: true } => _undoManager.CanUndoSearchReplacement,
                _ => ActiveItemTabCanUndoDocument() || Inspector.HasPendingRename || _undoManager.CanUndo
            };
        }
    }
    /// <summary>
    /// Unlike undo, a pending inspector rename disables redo entirely for non-script tabs.
    /// </summary>
    public bool CanRedo
    {
        get
        {
            if (IsSolutionScriptUndoBlocked(redo: true)) return false;
            return ActiveTab switch
            {
                IdeScriptTabViewModel script =>
                    !IsSolutionReadOnlyForScript(script) && (script.Document.UndoStack.CanRedo ||
                        (CanUseGlobalScriptUndo(script, redo: true) && _undoManager.CanRedo)),
                ItemTabViewModel { IsNoteSelected: true } => _undoManager.CanRedoSearchReplacement,
                _ => !Inspector.HasPendingRename &&
                     (ActiveItemTabCanRedoDocument() || _undoManager.CanRedo)
            };
        }
    }

    public event Action<NavigatorNodeViewModel>? SelectNodeRequested;
    public event Action<ChooserCategory>? NewWindowRequested;
    public event Action<string>? OpenWindowRequested;
    public event Action? CloseWindowRequested;
    public event Action<bool>? FindRequested;
    public Func<Task>? RequestCommandPalette { get; set; }
    public event Action<string>? WriteTerminalOutput;
    public event Action<string>? WriteTerminalError;
    public event Action<string>? WriteTerminalOperatingSystemMessage;
    public event Action? ClearTerminal;

    internal GitRepositoryState GitRepositoryState
    {
        get => _gitRepositoryState;
        private set
        {
            // The change handler runs only when SetProperty reports a different value.
            if (SetProperty(ref _gitRepositoryState, value)) OnGitRepositoryStateChanged();
        }
    }

    internal Task<string?> FindGitWorktreeRootAsync(
        string solutionPath, CancellationToken cancellationToken) =>
        _gitRepositoryService.FindWorktreeRootAsync(solutionPath, cancellationToken);

    internal GitChangeSnapshot GitChangeSnapshot
    {
        get => _gitChangeSnapshot;
        private set
        {
            // Snapshots are compared by reference, so a new snapshot with equal content still
            // counts as a change and increments the generation.
            if (ReferenceEquals(_gitChangeSnapshot, value)) return;
            _gitChangeSnapshot = value;
            // The generation is incremented before the navigator is updated and the dependent
            // properties are notified.
            GitChangeGeneration++;
            ApplyGitChangeSnapshotToNavigator();
            OnPropertyChanged(nameof(GitChangedItemCount));
            OnPropertyChanged(nameof(GitBranchDisplayText));
            OnPropertyChanged(nameof(GitStatusToolTip));
            NotifyGitCommitAvailabilityChanged();
        }
    }

    /// <summary>
    /// An unavailable snapshot reports zero changed items.
    /// </summary>
    public int GitChangedItemCount => GitChangeSnapshot.IsAvailable
        ? GitChangeSnapshot.ChangedItemCount
        : 0;

    /// <summary>
    /// While cancellation is pending, the build status text is replaced by the cancelling text.
    /// </summary>
    public string BuildProgressText => IsBuildCancellationRequested
        ? "Cancelling…"
        : BuildStatusText;
}

/*
 * Main-window state for the chat panel, the external-agent (MCP) status, documentation and update
 * checks, undo/redo availability, desktop application themes, and the git repository state. Theme
 * changes take one path: the public and internal entry points check that the solution is writable
 * and still contains the project, then ChangeApplicationThemes validates storage, applies the new
 * list and assignments, and records an undo action. ApplyApplicationThemes then refreshes item
 * previews and theme editor tabs and rebuilds the navigator. The flags _isCreatingApplicationTheme
 * and _applicationThemeGesture, shared with the undo manager, control re-entry and the coalescing
 * of theme edits into single undo steps.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.ExternalAgents;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.SourceControl;
using Telsaren.Studio.Services.Automation;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    public Studio.Models.Preferences Preferences => _preferences;
    public ILicenseService LicenseService => _licenseService;
    public IReadOnlyDictionary<string, string> CanonicalTypeNames => _canonicalTypeNames;
    public IReadOnlyDictionary<string, string> CanonicalMemberNames => _canonicalMemberNames;
    public ChatPanelViewModel ChatPanel { get; }


    /// <summary>
    /// Both chat commands do nothing while the AI assistant is disabled; otherwise they open the
    /// panel and only differ in whether it is detached into its own window.
    /// </summary>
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


    private void RevealLeftSidebar()
    {
        IsLeftSidebarVisible = true;
    }


    /// <summary>
    /// The gateway may raise its state event from a non-UI thread, so the three bound properties
    /// are refreshed directly on the UI thread or posted to it.
    /// </summary>
    private void OnExternalAgentGatewayStateChanged(object? sender, EventArgs e)
    {
        void Notify()
        {
            OnPropertyChanged(nameof(IsExternalAgentStatusVisible));
            OnPropertyChanged(nameof(IsExternalAgentConnected));
            OnPropertyChanged(nameof(ExternalAgentConnectionStatusText));
        }

        if (Dispatcher.UIThread.CheckAccess()) Notify();
        else Dispatcher.UIThread.Post(Notify);
    }


    public string LeftSidebarMenuHeader =>
        IsLeftSidebarVisible ? "Hide Left Sidebar" : "Show Left Sidebar";


    public string BottomPanelMenuHeader =>
        IsBottomPanelCollapsed ? "Show Bottom Panel" : "Hide Bottom Panel";


    [RelayCommand]
    private void OpenDocumentation()
    {
        // A host-supplied window callback takes precedence; without one the documentation URL is
        // handed to the operating system instead.
        if (RequestOpenDocumentationWindow is not null)
        {
            RequestOpenDocumentationWindow();
            StatusText = "Opening documentation...";
        }
        else
        {
            OpenExternalUrl(
                DocumentationUrl,
                "Opening documentation...",
                "Could not open documentation");
        }
    }


    private void OpenExternalUrl(
        string url,
        string successStatus,
        string failureStatus)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler; any failure
            // sets the short failure status and writes the exception message plus the URL to the
            // terminal error stream.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
            StatusText = successStatus;
        }
        catch (Exception ex)
        {
            StatusText = failureStatus;
            WriteTerminalError?.Invoke(
                $"{failureStatus}: {ex.Message}\n{url}\n");
        }
    }


    internal async Task<string> CheckForUpdatesManuallyAsync(
        Func<AvailableUpdate, Studio.Services.Licensing.LicenseState,
             Task<UpdateDialogResult>>? requestDialog = null)
    {
        // A check already running makes this return the current status text rather than start a
        // second check; the finally block clears the flag even when the session throws.
        if (IsCheckingForUpdates) return StatusText;
        IsCheckingForUpdates = true;
        StatusText = "Checking for updates...";
        try
        {
            // The caller's dialog callback is used when given, otherwise the window's
            // RequestUpdateAvailableDialog.
            var result = await _updateSession.CheckManuallyAsync(
                _licenseService,
                requestDialog ?? RequestUpdateAvailableDialog);
            StatusText = result;
            return StatusText;
        }
        catch (Exception ex)
        {
            StatusText = $"Could not check for updates: {ex.Message}";
            return StatusText;
        }
        finally
        {
            IsCheckingForUpdates = false;
        }
    }

    [RelayCommand]
    private async Task ShowAvailableUpdate()
    {
        var update = AvailableUpdate;
        // A true result from ShowUpdateAsync is reported as the user skipping that version.
        if (update is not null && await _updateSession.ShowUpdateAsync(
            update, _licenseService, RequestUpdateAvailableDialog))
        {
            StatusText = $"Skipped update {update.DisplayVersion}.";
        }
    }

    internal IStudioAutomationService AutomationService { get; }
    internal ExternalAgentWindowGatewayController ExternalAgentGateway { get; }

    public bool IsExternalAgentStatusVisible =>
        ExternalAgentGateway.IsListening ||
        ExternalAgentGateway.ConnectionCount > 0;

    public bool IsExternalAgentConnected =>
        ExternalAgentGateway.ConnectionCount > 0;

    public string ExternalAgentConnectionStatusText
    {
        get
        {
            var count = ExternalAgentGateway.ConnectionCount;
            // Example: 0 connections with a LastError shows the error text; 0 without one shows
            // the listening message; 3 shows "3 external-agent connections...".
            return count switch
            {
                0 when ExternalAgentGateway.LastError is not null =>
                    ExternalAgentGateway.LastError,
                0 => "External Agents (MCP) is listening; no client is connected.",
                1 => "1 external-agent connection. Open this menu to manage or disconnect it.",
                _ => $"{count} external-agent connections. Open this menu to manage or disconnect them."
            };
        }
    }

    internal int? CurrentEditorCaretOffset { get; private set; }
    internal int? CurrentEditorSelectionStart { get; private set; }
    internal int CurrentEditorSelectionLength { get; private set; }

    public string AiAssistantWindowTitle =>
        CurrentSolution is { } solution
            ? $"AI Assistant — {solution.Name}"
            : "AI Assistant — Telsaren Studio";

    /// <summary>
    /// Which stack decides depends on the active tab: script tabs use their own document stack and
    /// fall back to the global manager only when CanUseGlobalScriptUndo allows; localisation tabs
    /// treat pending drafts as undoable; note selections only undo search replacements; other tabs
    /// also count a pending inspector rename.
    /// </summary>
    public bool CanUndo
    {
        get
        {
            if (IsSolutionScriptUndoBlocked(redo: false)) return false;
            return ActiveTab switch
            {
                IdeScriptTabViewModel tab => !IsSolutionReadOnlyForScript(tab) &&
                    (tab.Document.UndoStack.CanUndo ||
                     CanUseGlobalScriptUndo(tab, redo: false) &&
                     _undoManager.CanUndo),
                LocalisationEditorViewModel localisation =>
                    localisation.CanEdit && (localisation.HasPendingDrafts ||
                        _undoManager.CanUndo),
                ItemTabViewModel { IsNoteSelected: true } =>
                    _undoManager.CanUndoSearchReplacement,
                _ => ActiveItemTabCanUndoDocument() ||
                     Inspector.HasPendingRename ||
                     _undoManager.CanUndo
            };
        }
    }

    public bool CanRedo
    {
        get
        {
            // Mirrors CanUndo with two asymmetries: a localisation tab with pending drafts cannot
            // redo, and a pending inspector rename blocks redo entirely.
            if (IsSolutionScriptUndoBlocked(redo: true)) return false;
            return ActiveTab switch
            {
                IdeScriptTabViewModel tab => !IsSolutionReadOnlyForScript(tab) &&
                    (tab.Document.UndoStack.CanRedo ||
                     CanUseGlobalScriptUndo(tab, redo: true) &&
                     _undoManager.CanRedo),
                LocalisationEditorViewModel localisation =>
                    localisation.CanEdit && !localisation.HasPendingDrafts &&
                    _undoManager.CanRedo,
                ItemTabViewModel { IsNoteSelected: true } =>
                    _undoManager.CanRedoSearchReplacement,
                _ => !Inspector.HasPendingRename && (ActiveItemTabCanRedoDocument() ||
                                                     _undoManager.CanRedo)
            };
        }
    }

    /// <summary>
    /// The navigator's selected project takes precedence over the active project when choosing
    /// where theme commands apply.
    /// </summary>
    internal TelsarenProject ApplicationThemeCommandProject =>
        SelectedNavigatorNode?.Project ?? ActiveProject;

    public bool CanManageApplicationThemes =>
        !_disposed && !IsSolutionReadOnly &&
        ApplicationThemeCommandProject is { Type: ProjectType.Desktop } project &&
        CurrentSolution?.Projects.Contains(project) == true;

    [RelayCommand(CanExecute = nameof(CanManageApplicationThemes))]
    private async Task NewApplicationThemeAsync()
    {
        // CanExecute is rechecked here because the state may have changed between the button
        // enabling and the command running.
        if (!CanManageApplicationThemes ||
            ApplicationThemeCommandProject is not { } project) return;
        await CreateApplicationThemeAsync(project);
    }


    /// <summary>
    /// Called whenever the inputs to CanManageApplicationThemes change, so the property binding and
    /// both theme commands re-evaluate together.
    /// </summary>
    private void NotifyApplicationThemeCommandsChanged()
    {
        OnPropertyChanged(nameof(CanManageApplicationThemes));
        NewApplicationThemeCommand.NotifyCanExecuteChanged();
        ImportApplicationThemeCommand.NotifyCanExecuteChanged();
    }

    internal async Task<bool> ImportApplicationThemeFromPickerAsync(
        TelsarenProject project,
        Func<Task<Telsaren.AppThemes.AppThemeDefinition?>> pick)
    {
        if (_disposed || IsSolutionReadOnly ||
            project.Type != ProjectType.Desktop ||
            CurrentSolution is not { } solution ||
            !solution.Projects.Contains(project)) return false;
        // After the picker is awaited the view model may have been disposed or the solution
        // replaced, so either aborts the import.
        if (await pick() is not { } imported ||
            _disposed || !ReferenceEquals(CurrentSolution, solution))
            return false;
        // The imported definition is passed through Duplicate with its own name before
        // AddApplicationTheme sees it.
        return AddApplicationTheme(project, imported.Duplicate(imported.Name));
    }

    internal void NotifyApplicationThemeDraftChanged() => UpdateDirtyState();

    private bool FlushApplicationThemeEdits()
    {
        // Iterates over a copy because it changes ActiveTab; the first editor whose edits cannot
        // be flushed becomes active, its message is shown, and the scan stops with false.
        foreach (var tab in OpenTabs.OfType<ThemeEditorViewModel>().ToArray())
        {
            if (tab.FlushEdits()) continue;
            ActiveTab = tab;
            StatusText = $"Finish the theme edit: {tab.Message}";
            return false;
        }
        return true;
    }

    internal IDisposable BeginApplicationThemeGesture()
    {
        // Each gesture gets a fresh key, and ChangeApplicationThemes coalesces every change pushed
        // while the key is current into one "Change theme colour" undo step.
        var key = $"application-theme:{Guid.NewGuid():N}";
        _applicationThemeGesture = key;
        return new ApplicationThemeGesture(() =>
        {
            _undoManager.EndCoalescingGroup(key);
            // The field is cleared only if it still holds this key, so disposing an older gesture
            // does not end a newer one started in the meantime.
            if (_applicationThemeGesture == key)
                _applicationThemeGesture = null;
        });
    }

    public void OpenApplicationTheme(TelsarenProject project, string id)
    {
        // Ignores projects outside the current solution and ids not in the project; an existing
        // editor for the same project and id is reused rather than opened twice.
        if (_disposed || CurrentSolution?.Projects.Contains(project) != true ||
            !project.Themes.Any(theme => theme.Id == id)) return;
        var tab = OpenTabs.OfType<ThemeEditorViewModel>()
            .FirstOrDefault(t => t.Project == project && t.ThemeId == id);
        if (tab is null)
        {
            tab = new ThemeEditorViewModel(this, project, id);
            OpenTabs.Add(tab);
        }
        ActiveTab = tab;
    }

    public async Task<bool> CreateApplicationThemeAsync(TelsarenProject project)
    {
        // _isCreatingApplicationTheme stops a second dialog from opening while one is pending; a
        // missing dialog callback also ends the call with false.
        if (_disposed || _isCreatingApplicationTheme ||
            BlockReadOnlyMutation("add a UI theme") ||
            project.Type != ProjectType.Desktop ||
            CurrentSolution is not { } solution ||
            !solution.Projects.Contains(project) ||
            RequestNewApplicationThemeDialog is not { } dialog) return false;

        _isCreatingApplicationTheme = true;
        try
        {
            var request = new ApplicationThemeCreationRequest(
                UniqueThemeName(project, "Untitled Theme"),
                project.Themes.Select(t => t.Name).ToArray());
            var selection = await dialog(request);
            // Every precondition is checked again after the dialog returns, since the solution,
            // project type or read-only state may have changed while it was open.
            if (selection is null || _disposed ||
                !ReferenceEquals(CurrentSolution, solution) ||
                !solution.Projects.Contains(project) ||
                project.Type != ProjectType.Desktop ||
                BlockReadOnlyMutation("add a UI theme")) return false;

            // Name validation runs against the existing theme names, and its message, when
            // present, becomes the status text.
            var message = ApplicationThemeCreationOptions.ValidateName(
                selection.Name,
                project.Themes.Select(theme => theme.Name));
            if (message is not null)
            {
                StatusText = message;
                return false;
            }
            if (!ApplicationThemeBaseOption.Choices.Any(x =>
                    x.Id == selection.BaseDesignSystem))
            {
                StatusText = "Choose a supported base design system.";
                return false;
            }

            // The name is trimmed here; AddApplicationTheme still makes it unique, so it may gain
            // a numeric suffix.
            return AddApplicationTheme(project, new Telsaren.AppThemes.AppThemeDefinition
            {
                Name = selection.Name.Trim(),
                BaseDesignSystem = selection.BaseDesignSystem
            });
        }
        finally
        {
            _isCreatingApplicationTheme = false;
        }
    }

    internal bool AddApplicationTheme(
        TelsarenProject project,
        Telsaren.AppThemes.AppThemeDefinition definition)
    {
        if (_disposed || BlockReadOnlyMutation("add a UI theme") ||
            project.Type != ProjectType.Desktop ||
            CurrentSolution?.Projects.Contains(project) != true) return false;

        // A definition whose Id already exists in the project goes through Duplicate under the
        // unique name; otherwise only its name is replaced with the unique one.
        var name = UniqueThemeName(project, definition.Name);
        if (project.Themes.Any(theme => theme.Id == definition.Id))
            definition = definition.Duplicate(name);
        else
            definition = definition with { Name = name };
        var themes = project.Themes.Append(definition).ToArray();
        // After a successful change the new theme opens in an editor tab; a change rejected by
        // validation or by read-only state returns false and opens nothing.
        if (!ChangeApplicationThemes(project, themes,
                project.Metadata.DesktopAppearance)) return false;
        OpenApplicationTheme(project, definition.Id);
        return true;
    }

    public void DuplicateApplicationTheme(TelsarenProject project, string id)
    {
        if (project.Themes.FirstOrDefault(theme => theme.Id == id) is { } source)
            AddApplicationTheme(project, source.Duplicate(UniqueThemeName(project, source.Name + " Copy")));
    }

    /// <summary>
    /// The deleted theme's id is removed from the list and the assignments are passed through
    /// Without with that id, so both are validated and applied together.
    /// </summary>
    public void DeleteApplicationTheme(TelsarenProject project, string id) =>
        ChangeApplicationThemes(project,
            project.Themes.Where(theme => theme.Id != id).ToArray(),
            project.Metadata.DesktopAppearance.Without(id));

    public void SetDefaultApplicationTheme(TelsarenProject project, string id) =>
        ChangeApplicationThemes(project, project.Themes.ToArray(),
            project.Metadata.DesktopAppearance with { DefaultThemeId = id });

    internal bool ReplaceApplicationTheme(TelsarenProject project, string id,
        Telsaren.AppThemes.AppThemeDefinition definition)
    {
        // An edit that changes the Id is a programming error and throws instead of being treated
        // as a replacement.
        if (definition.Id != id) throw new ArgumentException("A theme edit must retain its identity.");
        // An unknown id or a definition whose serialized form matches the stored one returns true
        // without applying anything, so no-op edits leave no undo entry.
        if (project.Themes.FirstOrDefault(theme => theme.Id == id) is not { } previous ||
            Telsaren.AppThemes.ThemeCompiler.Serialize(previous)
                .AsSpan().SequenceEqual(Telsaren.AppThemes.ThemeCompiler.Serialize(definition))) return true;
        return ChangeApplicationThemes(project,
            project.Themes.Select(x => x.Id == id ? definition : x).ToArray(),
            project.Metadata.DesktopAppearance);
    }

    private bool ChangeApplicationThemes(TelsarenProject project,
        Telsaren.AppThemes.AppThemeDefinition[] themes,
        Telsaren.AppThemes.DesktopThemeAssignments assignments)
    {
        if (BlockReadOnlyMutation("change UI themes") || CurrentSolution?.Projects.Contains(project) != true) return false;
        // Only IOException and InvalidDataException from validation are turned into a status
        // message; the project is left untouched in that case.
        try { Telsaren.AppThemes.ThemeCompiler.ValidateStorage(themes, assignments); }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            StatusText = $"Cannot change UI themes: {ex.Message}";
            return false;
        }
        // Snapshots of the current list and assignments are taken before applying so the undo
        // action can restore them.
        var before = project.Themes.ToArray();
        var previousAssignments = project.Metadata.DesktopAppearance;
        ApplyApplicationThemes(project, themes, assignments);
        // Changes made while the undo manager is replaying an action record no new entry.
        if (!_undoManager.IsUndoRedoInProgress)
        {
            var action = new ChangeApplicationThemesAction(
                () => ApplyApplicationThemes(project, before, previousAssignments),
                () => ApplyApplicationThemes(project, themes, assignments));
            if (_applicationThemeGesture is { } key)
                _undoManager.PushCoalesced(action, key, "Change theme colour");
            else
                _undoManager.Push(action);
        }
        return true;
    }

    private void ApplyApplicationThemes(TelsarenProject project,
        Telsaren.AppThemes.AppThemeDefinition[] themes,
        Telsaren.AppThemes.DesktopThemeAssignments assignments)
    {
        // The project's existing Themes collection is cleared and refilled in place, not replaced
        // with a new instance.
        project.Themes.Clear();
        foreach (var theme in themes) project.Themes.Add(theme);
        project.Metadata.DesktopAppearance = assignments;
        RefreshApplicationThemePreviews(project);
        RebuildNavigator(true);
        MarkStructureDirty();
    }

    private void RefreshApplicationThemePreviews(TelsarenProject project)
    {
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>().Where(t => t.Project == project))
            tab.RefreshApplicationTheme();
        // Editor tabs are copied before iterating because a tab whose Refresh returns false is
        // closed, which removes it from OpenTabs.
        foreach (var tab in OpenTabs.OfType<ThemeEditorViewModel>()
                     .Where(t => t.Project == project).ToArray())
            if (!tab.Refresh()) CloseApplicationTheme(tab);
    }

    private void CloseApplicationTheme(ThemeEditorViewModel tab)
    {
        // Only an editor whose theme still exists in a loaded project is asked to flush; if
        // flushing fails the tab stays open and active with its message shown.
        if (CurrentSolution?.Projects.Contains(tab.Project) == true &&
            tab.Project.Themes.Any(theme => theme.Id == tab.ThemeId) &&
            !tab.FlushEdits())
        {
            ActiveTab = tab;
            StatusText = tab.Message;
            return;
        }
        var index = OpenTabs.IndexOf(tab);
        var wasActive = ActiveTab == tab;
        OpenTabs.Remove(tab);
        // The tab to the left of the closed one becomes active; closing index 0 selects the new
        // first tab, and an empty tab list falls back to the navigator.
        if (wasActive) ActiveTab = OpenTabs.Count > 0 ? OpenTabs[Math.Max(0, index - 1)] : NavigatorTab;
    }

    private static string UniqueThemeName(TelsarenProject project, string name)
    {
        // Names are capped at 80 characters, and suffixed candidates are shortened so the suffix
        // still fits within 80.
        var subject = name[..Math.Min(80, name.Length)];
        var candidate = subject;
        var suffix = 2;
        // The comparison ignores case. Example: with "Dark" and "dark 2" present, "Dark" yields
        // "Dark 3"; an 80-character name that collides becomes its first 78 characters plus " 2".
        while (project.Themes.Any(t => t.Name.Equals(candidate,
                   StringComparison.OrdinalIgnoreCase)))
        {
            var marker = " " + suffix.ToString();
            candidate = subject[..Math.Min(subject.Length, 80 - marker.Length)] + marker;
            suffix++;
        }
        return candidate;
    }

    private static void BuildApplicationThemeTree(NavigatorNodeViewModel parent, TelsarenProject project)
    {
        // Only desktop projects with at least one theme get a Themes folder, and its leaves are
        // sorted by name ignoring case.
        if (project.Type != ProjectType.Desktop || project.Themes.Count == 0) return;
        var folder = new NavigatorNodeViewModel
        {
            Name = "Themes",
            NodeKind = NavigatorNodeKind.ThemesRoot,
            Project = project
        };
        foreach (var theme in project.Themes.OrderBy(t => t.Name,
                     StringComparer.OrdinalIgnoreCase))
            folder.Children.Add(new NavigatorNodeViewModel
            {
                Name = theme.Name,
                NodeKind = NavigatorNodeKind.ThemeLeaf,
                Project = project,
                ThemeId = theme.Id
            });
        parent.Children.Add(folder);
    }

    public event Action<NavigatorNodeViewModel>? SelectNodeRequested;
    public event Action<ChooserCategory>? NewWindowRequested;
    public event Action<string>? OpenWindowRequested;
    public event Action? CloseWindowRequested;
    public event Action<bool>? FindRequested;
    /// <summary>
    /// Unlike the neighbouring events, the command palette is a settable callback that returns a
    /// Task.
    /// </summary>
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
            // OnGitRepositoryStateChanged runs only when SetProperty reports that the value
            // actually changed.
            if (SetProperty(ref _gitRepositoryState, value))
                OnGitRepositoryStateChanged();
        }
    }

    internal Task<string?> FindGitWorktreeRootAsync(string solutionPath,
        CancellationToken cancellationToken) =>
        _gitRepositoryService.FindWorktreeRootAsync(solutionPath,
            cancellationToken);
}

using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Telsaren.StdLib;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    public void OpenLocalisation(TelsarenProject project, bool showBuiltInText = false)
    {
        if (_disposed || CurrentSolution?.Projects.Contains(project) != true) return;
        // At most one localisation editor per project; reopening reuses the existing tab.
        var editor = OpenTabs.OfType<LocalisationEditorViewModel>().FirstOrDefault(tab => tab.Project == project);
        if (editor is null)
        {
            editor = new LocalisationEditorViewModel(project,
                (next, gesture) => CommitLocalisation(project, next, gesture),
                () => IsSolutionReadOnly || CurrentSolution?.Projects.Contains(project) != true,
                () => { UpdateDirtyState(); NotifyUndoRedoAvailabilityChanged(); });
            OpenTabs.Add(editor);
        }
        if (showBuiltInText) editor.SelectedPage = 1;
        ActiveTab = editor;
    }

    private void CommitLocalisation(TelsarenProject project, ProjectLocalisationSnapshot next, string? gesture)
    {
        if (IsSolutionReadOnly || CurrentSolution?.Projects.Contains(project) != true) return;
        var before = ProjectLocalisationSnapshot.Capture(project);
        // An unchanged snapshot pushes no undo action and marks nothing dirty.
        if (before.ContentEquals(next)) return;
        ApplyLocalisation(project, next);
        // During undo or redo the snapshot is still applied, but no action is pushed, or the stack
        // would record its own replay.
        if (_undoManager.IsUndoRedoInProgress) return;
        // Edits with the same gesture fold into the pending undo action, so one undo reverts the
        // whole gesture to the state before its first edit.
        if (gesture is not null && _undoManager.NextUndoAction is ChangeProjectLocalisationAction pending &&
            pending.Matches(project, gesture))
        {
            pending.Update(next);
            return;
        }
        _undoManager.Push(new ChangeProjectLocalisationAction(this, project, before, next, gesture));
    }

    internal void ApplyLocalisation(TelsarenProject project, ProjectLocalisationSnapshot snapshot)
    {
        if (IsSolutionReadOnly || CurrentSolution?.Projects.Contains(project) != true) return;
        snapshot.Apply(project);
        _structureDirty = true;
        UpdateDirtyState();
    }

    private bool FlushProjectEditorEdits()
    {
        // Stops at the first editor whose edits fail validation and focuses it; theme edits are
        // flushed only after every localisation editor succeeded.
        foreach (var editor in OpenTabs.OfType<LocalisationEditorViewModel>())
        {
            if (!editor.FlushEdits())
            {
                ActiveTab = editor;
                StatusText = editor.LocalisationValidationMessage;
                return false;
            }
        }
        return FlushApplicationThemeEdits();
    }

    private void CloseLocalisationEditor(LocalisationEditorViewModel editor, bool discardDraft = false)
    {
        // An invalid draft keeps the tab open and focused unless discardDraft is set.
        if (!discardDraft && !editor.FlushEdits())
        {
            ActiveTab = editor;
            StatusText = editor.LocalisationValidationMessage;
            return;
        }
        var index = OpenTabs.IndexOf(editor);
        var wasActive = ActiveTab == (object)editor;
        editor.Dispose();
        OpenTabs.Remove(editor);
        // Activates the tab before the closed one, or the new first tab when index 0 closed; the
        // navigator takes over when no tabs remain.
        if (wasActive) ActiveTab = OpenTabs.Count > 0 ? OpenTabs[Math.Max(index - 1, 0)] : NavigatorTab;
        UpdateDirtyState();
    }

    private static string GetLocalisationWorkspaceKey(TelsarenProject project) => "localisation:" + project.Id;

    private bool RestoreLocalisationWorkspaceTab(ProjectWorkspaceTabState state)
    {
        // Matches the key from GetLocalisationWorkspaceKey; a project no longer in the solution
        // leaves the tab unrestored.
        var project = CurrentSolution?.Projects.FirstOrDefault(candidate => state.SourceKey == GetLocalisationWorkspaceKey(candidate));
        if (project is null) return false;
        OpenLocalisation(project, false);
        if (ActiveTab is LocalisationEditorViewModel editor && Enum.TryParse<LocalisationPlatform>(state.ViewMode, out var platform))
            editor.SelectedPlatform = editor.PlatformOptions.FirstOrDefault(option => option.Platform == platform) ?? editor.PlatformOptions[0];
        return true;
    }


    private SourceFile? AddMobilePageCore(
        InsertTarget? target, string? coalescingKey = null,
        string coalescingDescription = "Add Mobile page")
    {
        if (BlockReadOnlyMutation("add a mobile page")) return null;
        if (target is null) return null;
        var name = GenerateUniqueNumberedName("Page", target.Value.Collection);
        var file = new SourceFile
        {
            Name = name, Kind = SourceKind.MobilePage, Code = $"Class {name} Inherits MobilePage\n\nEnd Class",
            Folder = target.Value.FolderPath
        };
        // The layout's PageId is bound to the file's Id, so Id must be a GUID string.
        file.Layout = MobilePageLayoutFactory.CreateEmpty(Guid.Parse(file.Id));
        target.Value.Collection.Add(file);
        SubscribeToSourceFile(file);
        MobileStructureChanged();
        RefreshOpenAppStartupChoicesForSource(file, target.Value.Project);
        if (!_undoManager.IsUndoRedoInProgress)
        {
            var action = new AddItemAction(this, file, target.Value.Project);
            // With a coalescing key the add joins the grouped undo entry named by
            // coalescingDescription.
            if (coalescingKey is null) _undoManager.Push(action); else _undoManager.PushCoalesced(action, coalescingKey, coalescingDescription);
        }
        return file;
    }


    private bool ChangeMobileNavigationCore(
        TelsarenProject project, MobileNavigationDocument document,
        string? coalescingKey, string coalescingDescription)
    {
        if (BlockReadOnlyMutation("change mobile navigation") || CurrentSolution is null ||
            !CurrentSolution.Projects.Contains(project) || project.Type != ProjectType.Mobile) return false;
        var errors = document.Validate();
        if (errors.Count != 0) { StatusText = string.Join(" ", errors.Select(error => error.Message)); return false; }
        // Cloned before applying so the undo action holds the earlier state; null means the
        // project had no navigation document.
        var before = project.Metadata.MobileNavigation?.DeepClone();
        var legacy = project.BuildSettings.DefaultMobilePage;
        var after = document.DeepClone();
        // A legacy DefaultMobilePage forces the change through even when the navigation content is
        // unchanged, because applying always clears that legacy value and the undo action keeps it
        // for restoring.
        if (legacy.Length == 0 && before?.ContentEquals(after) == true) return false;
        ApplyMobileNavigation(project, after, "");
        if (!_undoManager.IsUndoRedoInProgress)
        {
            var action = new ChangeMobileNavigationAction(this, project, before, legacy, after);
            if (coalescingKey is null) _undoManager.Push(action); else _undoManager.PushCoalesced(action, coalescingKey, coalescingDescription);
        }
        return true;
    }


}

/*
 * Opens, edits and closes localisation editor tabs for projects in the current solution, and
 * records their edits for undo. Each editor reports edits through CommitLocalisation, which
 * captures the project's current snapshot, applies the new one, and either extends the pending
 * undo action or pushes a new one. Flushing and closing stop when an editor's draft fails
 * validation, focusing that editor and showing its message. Workspace restore finds the project by
 * its key and reselects the saved platform.
 */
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
        // An existing tab for the project is reused, so a project gets at most one editor here.
        var editor = OpenTabs.OfType<LocalisationEditorViewModel>().FirstOrDefault(tab => tab.Project == project);
        if (editor is null)
        {
            // The read-only callback is checked on every call, so the editor turns read-only once
            // its project leaves the solution.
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
        // An unchanged snapshot leaves the project untouched and adds no undo entry.
        if (before.ContentEquals(next)) return;
        ApplyLocalisation(project, next);
        // During undo or redo the change is applied but not recorded again.
        if (_undoManager.IsUndoRedoInProgress) return;
        // Edits sharing a non-null gesture on the same project merge into the top undo action; a
        // null gesture always pushes a new one.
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
        foreach (var editor in OpenTabs.OfType<LocalisationEditorViewModel>())
        {
            // The first failing editor stops the loop, and theme edits are not flushed.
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
        // Example: closing the active tab at index 2 activates index 1, closing index 0 activates
        // the new first tab, and an empty list falls back to NavigatorTab.
        if (wasActive) ActiveTab = OpenTabs.Count > 0 ? OpenTabs[Math.Max(index - 1, 0)] : NavigatorTab;
        UpdateDirtyState();
    }

    private static string GetLocalisationWorkspaceKey(TelsarenProject project) => "localisation:" + project.Id;

    private bool RestoreLocalisationWorkspaceTab(ProjectWorkspaceTabState state)
    {
        var project = CurrentSolution?.Projects.FirstOrDefault(candidate => state.SourceKey == GetLocalisationWorkspaceKey(candidate));
        if (project is null) return false;
        OpenLocalisation(project, false);
        // An unparseable view mode keeps the editor's platform; a parsed platform with no option
        // falls back to the first option.
        if (ActiveTab is LocalisationEditorViewModel editor && Enum.TryParse<LocalisationPlatform>(state.ViewMode, out var platform))
            editor.SelectedPlatform = editor.PlatformOptions.FirstOrDefault(option => option.Platform == platform) ?? editor.PlatformOptions[0];
        return true;
    }

}

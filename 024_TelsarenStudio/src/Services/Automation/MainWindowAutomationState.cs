using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// Read-only snapshot of the Studio-side state that backs the
/// automation server's external <c>studio/state</c>,
/// <c>runtime/diagnostics_snapshot</c>, and <c>studio/types</c> methods.
/// Kept as a small interface so the dispatch logic is unit-testable
/// without standing up a full <see cref="MainWindowViewModel"/>.
///
/// All implementations are read-only today. Write paths
/// (<c>studio/open_project</c>, <c>studio/create_project</c>,
/// <c>studio/build_all</c>) deliberately remain out of this slice
/// because they overlap with the menu-driven project lifecycle and
/// would race with the GUI itself.
/// </summary>
internal interface IStudioAutomationState
{
    TelsarenSolution? CurrentSolution { get; }
    TelsarenProject? ActiveProject { get; }
    IReadOnlyList<CompilationError> CurrentDiagnostics { get; }
    StudioAutomationEditorState? GetEditorState();
    /// <summary>
    /// Pushes pending editor text into the model before state is read.
    /// </summary>
    void FlushOpenEditorEdits();

    /// <summary>
    /// Whether a document currently has committed in-memory source text
    /// that has not yet been forced through compiler analysis. This
    /// mirrors the GUI's compile scheduler, which intentionally waits
    /// for an idle pause and then asks the already-running native
    /// analysis server to replace the document.
    /// </summary>
    public bool HasUncommittedSourceDraft(string? documentId = null) => false;
}

internal sealed class MainWindowAutomationState : IStudioAutomationState
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindowAutomationState(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    public TelsarenSolution? CurrentSolution => _viewModel.CurrentSolution;

    public TelsarenProject? ActiveProject => _viewModel.ActiveProject;

    /// <summary>
    /// Copied to an array so callers hold a stable list while the view model's error collection
    /// keeps changing.
    /// </summary>
    public IReadOnlyList<CompilationError> CurrentDiagnostics =>
        _viewModel.AnalysisErrors.ToArray();

    public bool HasUncommittedSourceDraft(string? documentId = null)
        => _viewModel.HasUncommittedSourceDraft(documentId);

    public StudioAutomationEditorState? GetEditorState()
    {
        // Only item tabs carry a source file and caret, so any other active tab, or none, yields
        // null.
        if (_viewModel.ActiveTab is not ItemTabViewModel tab)
            return null;

        // Falls back to the first solution project whose sources contain the tab's file, so a file
        // shared by several projects resolves to the earliest one.
        var project = tab.Project
            ?? _viewModel.CurrentSolution?.Projects.FirstOrDefault(candidate =>
                candidate.Sources.Contains(tab.SourceFile));

        return new StudioAutomationEditorState(
            project,
            tab.SourceFile,
            _viewModel.CurrentEditorCaretOffset,
            _viewModel.CurrentEditorSelectionStart,
            _viewModel.CurrentEditorSelectionLength,
            tab.CurrentMemberInfo);
    }

    /// <summary>
    /// Every open item tab is flushed, not just the active one, so later reads see all unsaved
    /// edits.
    /// </summary>
    public void FlushOpenEditorEdits()
    {
        foreach (var tab in _viewModel.OpenTabs.OfType<ItemTabViewModel>())
            tab.FlushEdits();
    }
}

/*
 * Applies text, create, move and rename edits to source documents through the shared main window
 * view model, and records each completed change as an undo action. Each public edit first changes
 * state through a private Core helper, then pushes an action whose Undo and Redo call those same
 * helpers, so replayed edits mark documents dirty and raise the same change notifications. When an
 * invocation context is supplied, actions go to the view model's automation undo path; otherwise
 * they go to the ordinary undo stack. CompleteInvocation ends the automation undo group for an
 * invocation, after its last edit.
 */
using System;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// Editor-synchronized mutation seam for source documents.
/// Each completed edit is recorded as an undoable action.
/// </summary>
internal sealed class AutomationEditService : IStudioAutomationEditService
{
    /// <summary>
    /// Every mutation, undo push and change notification in this service goes through this view
    /// model.
    /// </summary>
    private readonly MainWindowViewModel _viewModel;

    public AutomationEditService(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    // Document-text edits.
    private sealed class DocumentTextAction : IUndoAction
    {
        private readonly AutomationEditService _service;
        private readonly SourceFile _document;

        /// <summary>
        /// Whole texts are kept, so undo restores the prior text exactly rather than replaying a
        /// diff.
        /// </summary>
        private readonly string _oldText;
        private readonly string _newText;

        public DocumentTextAction(AutomationEditService service, SourceFile document, string oldText, string newText)
        {
            _service = service;
            _document = document;
            _oldText = oldText;
            _newText = newText;
        }

        /// <summary>
        /// Replays through ApplyDocumentTextCore rather than ApplyDocumentText, so undoing or
        /// redoing pushes no further undo action.
        /// </summary>
        public void Undo() => _service.ApplyDocumentTextCore(_document, _oldText);

        public void Redo() => _service.ApplyDocumentTextCore(_document, _newText);
    }

    // Source addition, reversible by removal.
    private sealed class CreateSourceAction : IUndoAction
    {
        private readonly AutomationEditService _service;
        private readonly SourceFile _document;

        private readonly TelsarenProject _project;

        public CreateSourceAction(AutomationEditService service, SourceFile document, TelsarenProject project)
        {
            _service = service;
            _document = document;
            _project = project;
        }

        /// <summary>
        /// Undo removes and Redo re-adds the same document instance in the same project.
        /// </summary>
        public void Undo() => _service.RemoveSourceCore(_document, _project);

        public void Redo() => _service.AddSourceCore(_document, _project);
    }

    // Source rename.
    private sealed class RenameSourceAction : IUndoAction
    {
        private readonly AutomationEditService _service;
        private readonly SourceFile _document;

        private readonly string _oldName;
        private readonly string _newName;

        public RenameSourceAction(AutomationEditService service, SourceFile document, string oldName, string newName)
        {
            _service = service;
            _document = document;
            _oldName = oldName;
            _newName = newName;
        }

        /// <summary>
        /// Both directions go through RenameSourceCore, so each one also flags a structure change.
        /// </summary>
        public void Undo() => _service.RenameSourceCore(_document, _oldName);

        public void Redo() => _service.RenameSourceCore(_document, _newName);
    }

    #region Core mutations

    public void ApplyDocumentText(SourceFile document, string newText, AutomationInvocationContext? invocation = null)
    {
        // Captured before the change, because ApplyDocumentTextCore overwrites Code.
        string oldText = document.Code;

        // Ordinal comparison means a case-only change such as "abc" to "Abc" is still applied and
        // recorded.
        if (string.Equals(oldText, newText, StringComparison.Ordinal))
            return;

        // The undo action is pushed only after the change; if the Core step throws, nothing is
        // recorded.
        ApplyDocumentTextCore(document, newText);
        PushUndoAction(new DocumentTextAction(this, document, oldText, newText), invocation);
    }

    public void CreateSource(SourceFile document, TelsarenProject project, AutomationInvocationContext? invocation = null)
    {
        AddSourceCore(document, project);
        PushUndoAction(new CreateSourceAction(this, document, project), invocation);
    }

    public void MoveSourceIntoModule(
        SourceFile document,
        SourceFile parentModule,
        AutomationInvocationContext? invocation = null)
    {
        // For modules, the view model builds the undo actions and hands each one to the callback;
        // a false return becomes an exception carrying its status text.
        if (document.Kind == SourceKind.Module)
        {
            if (!_viewModel.MoveModuleForAutomation(
                    document,
                    parentModule,
                    action => PushUndoAction(action, invocation)))
                throw new InvalidOperationException(_viewModel.StatusText);
            return;
        }

        _viewModel.PerformMoveItemToModule(document, parentModule, action => PushUndoAction(action, invocation));
        // Only this non-module path raises the change notification here.
        _viewModel.NotifyAutomationSourceChanged();
    }

    public void RenameSource(SourceFile document, string newName, AutomationInvocationContext? invocation = null)
    {
        string oldName = document.Name;

        if (string.Equals(oldName, newName, StringComparison.Ordinal))
            return;

        // Same ordinal no-op rule as text edits: an identical name records nothing.
        RenameSourceCore(document, newName);
        PushUndoAction(new RenameSourceAction(this, document, oldName, newName), invocation);
    }

    public void CompleteInvocation(AutomationInvocationContext invocation)
    {
        _viewModel.EndAutomationUndoGroup(invocation);
    }

    #endregion

    private void PushUndoAction(IUndoAction action, AutomationInvocationContext? invocation)
    {
        if (invocation is null)
        {
            _viewModel.PushUndoAction(action);
            return;
        }

        _viewModel.PushAutomationUndoAction(action, invocation);
    }

    private void ApplyDocumentTextCore(SourceFile document, string text)
    {
        // Setting Code alone does not flag the document; IsDirty and the notification follow.
        document.Code = text;
        document.IsDirty = true;
        _viewModel.NotifyAutomationSourceChanged();
    }

    private void AddSourceCore(SourceFile document, TelsarenProject project)
    {
        _viewModel.UndoAddSourceFile(document, project);
        _viewModel.NotifyAutomationSourceChanged();
    }

    private void RemoveSourceCore(SourceFile document, TelsarenProject project)
    {
        _viewModel.UndoRemoveSourceFile(document, project);
        _viewModel.NotifyAutomationSourceChanged();
    }

    private void RenameSourceCore(SourceFile document, string name)
    {
        _viewModel.ApplyItemRename(document, name);
        document.IsDirty = true;
        // Renames flag a structure change before the source change notification.
        _viewModel.MarkAutomationStructureChanged();
        _viewModel.NotifyAutomationSourceChanged();
    }
}

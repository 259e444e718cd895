using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Services;

/// <summary>
/// Two stacks plus a toggle. The toggle records whether the most recent action
/// was one of ours (pushed here) or a document action reported through
/// <see cref="MarkDocumentAction"/>. Each pushed <see cref="IUndoAction"/> is
/// what our undo and redo hand back to the thing that recorded it.
/// </summary>
public class UndoManager
{
    /// <summary>
    /// Raised whenever the undo/redo state changes.
    /// </summary>
    public event Action? StateChanged;

    /// <summary>
    /// True while <see cref="UndoGlobal"/> / <see cref="RedoGlobal"/> is
    /// applying an action. Pushes made during that time are ignored, so the
    /// state the action leaves behind is not recorded as a new undo step.
    /// </summary>
    public bool IsUndoRedoInProgress { get; private set; }

    private readonly Stack<IUndoAction> _undoStack = new();
    private readonly Stack<IUndoAction> _redoStack = new();

    /// <summary>
    /// True when the most recent action was pushed onto this manager's stacks;
    /// false after a document action or <see cref="Clear"/>.
    /// </summary>
    public bool LastActionWasGlobal
    {
        get { return _lastActionWasGlobal; }
        set
        {
            // Redundant sets do not raise StateChanged.
            if (_lastActionWasGlobal == value) {
                return;
            }

            _lastActionWasGlobal = value;
            StateChanged?.Invoke();
        }
    }
    private bool _lastActionWasGlobal;
    private CoalescedUndoAction? _openCoalescingGroup;

    /// <summary>
    /// What the top of the undo stack IS, without being able to undo it.
    /// </summary>
    internal IUndoAction? NextUndoAction =>
        _undoStack.TryPeek(out var action) ? action : null;

    /// <summary>
    /// What the top of the redo stack IS.
    /// </summary>
    internal IUndoAction? NextRedoAction =>
        _redoStack.TryPeek(out var action) ? action : null;

    /// <summary>
    /// True while the undo stack has something on it that can still be applied.
    /// </summary>
    public bool CanUndo
    {
        get
        {
            if (!_undoStack.TryPeek(out var action)) {
                return false;
            }

            // A search replacement can only be undone while the document text still matches what
            // it left behind; any other action is always undoable.
            return action is not ISearchReplacementAction replacement ||
                   replacement.MatchesCurrentState(undo: true);
        }
    }

    public bool CanRedo
    {
        get
        {
            if (!_redoStack.TryPeek(out var action)) {
                return false;
            }

            return action is not ISearchReplacementAction replacement ||
                   replacement.MatchesCurrentState(undo: false);
        }
    }

    /// <summary>
    /// The description <see cref="PushCoalesced"/> gave the action that
    /// <see cref="UndoGlobal"/> would undo next, or null when that action is
    /// not a coalesced group.
    /// </summary>
    internal string? NextUndoDescription =>
        _undoStack.TryPeek(out var action) ? action is CoalescedUndoAction coalescing
            ? coalescing.Description
            : null : null;

    /// <summary>
    /// Ends any open group, so the next coalesced push after a document edit starts a new undo
    /// entry.
    /// </summary>
    public void MarkDocumentAction()
    {
        CloseCoalescingGroup();
        // Set directly rather than through the property, so StateChanged is always raised here,
        // even if the flag was already false.
        _lastActionWasGlobal = false;
        StateChanged?.Invoke();
    }

    public void Push(IUndoAction action)
    {
        // Ignored before the null check, so a null pushed during undo or redo does not throw.
        if (IsUndoRedoInProgress) {
            return;
        }

        ArgumentNullException.ThrowIfNull(action);

        CloseCoalescingGroup();
        PushCore(action);
    }

    /// <summary>
    /// Pushes a transaction whose child actions are produced while a
    /// continuously repeating user input gesture is in progress. Successive
    /// children for the same checkpoint share one undo/redo entry until a
    /// document action, different checkpoint, global action, or undo/redo
    /// closes that group.
    /// </summary>
    internal void PushCoalesced(IUndoAction action, string coalescingKey,
                                string description)
    {
        if (IsUndoRedoInProgress) {
            return;
        }

        ArgumentNullException.ThrowIfNull(action);
        ArgumentException.ThrowIfNullOrWhiteSpace(coalescingKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);

        // Only append while the open group is still the stack's top.
        if (_openCoalescingGroup is null ||
            !_openCoalescingGroup.Key.Equals(coalescingKey, StringComparison.Ordinal) ||
            !_undoStack.TryPeek(out var top) ||
            !ReferenceEquals(top, _openCoalescingGroup)) {
            CloseCoalescingGroup();
            _openCoalescingGroup = new CoalescedUndoAction(coalescingKey, description);
            _openCoalescingGroup.Add(action);
            PushCore(_openCoalescingGroup);
        } else {
            _openCoalescingGroup.Add(action);
            // Appending is a new edit, so any redo history is discarded just as PushCore would,
            // even though nothing new is pushed.
            _redoStack.Clear();
            _lastActionWasGlobal = true;
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Closes <paramref name="coalescingKey"/>'s open group, so a later
    /// <see cref="PushCoalesced"/> with the same key begins a new action
    /// instead of appending.
    /// </summary>
    internal void EndCoalescingGroup(string coalescingKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(coalescingKey);

        // Only closes a group with the given key; a call for another key leaves the open group
        // alone.
        if (_openCoalescingGroup?.Key.Equals(coalescingKey, StringComparison.Ordinal)
            == true) {
            CloseCoalescingGroup();
        }
    }

    public bool UndoGlobal()
    {
        if (_undoStack.Count == 0) return false;

        // A repeating input gesture can contain several pushes for one control
        // action. Closing the group before applying undo prevents a later push
        // from appending to a child that is about to sit above the redo entry.
        CloseCoalescingGroup();

        // The action stays on the undo stack until Undo returns; if Undo throws, both stacks are
        // left unchanged and the flag is still reset by the finally block.
        var action = _undoStack.Peek();
        IsUndoRedoInProgress = true;
        try
        {
            action.Undo();
        }
        finally
        {
            IsUndoRedoInProgress = false;
        }

        // Moved only after a successful Undo, so a failing action can be retried rather than being
        // lost or sitting on the redo stack.
        _undoStack.Pop();
        _redoStack.Push(action);
        StateChanged?.Invoke();
        return true;
    }

    public bool RedoGlobal()
    {
        if (_redoStack.Count == 0) return false;

        CloseCoalescingGroup();

        // Same order as UndoGlobal: the action is moved to the undo stack only after Redo returns.
        var action = _redoStack.Peek();
        IsUndoRedoInProgress = true;
        try
        {
            action.Redo();
        }
        finally
        {
            IsUndoRedoInProgress = false;
        }

        _redoStack.Pop();
        _undoStack.Push(action);
        StateChanged?.Invoke();
        return true;
    }

    public void Clear()
    {
        // Dropping the open group matters: it would otherwise refer to an entry that is no longer
        // on the stack.
        CloseCoalescingGroup();
        _undoStack.Clear();
        _redoStack.Clear();
        _lastActionWasGlobal = false;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Captures both stacks, the open coalescing group and the toggle, and
    /// returns an action that restores them exactly. Used by semantic rename
    /// transactions.
    /// </summary>
    internal Action CaptureRenameCheckpoint()
    {
        var undo = _undoStack.ToArray();
        var redo = _redoStack.ToArray();
        var coalescing = _openCoalescingGroup;
        var lastGlobal = _lastActionWasGlobal;

        // The restore does not raise StateChanged, and it also restores the captured open group,
        // so a later PushCoalesced with the same key can append to it again.
        return () =>
        {
            _undoStack.Clear();
            // ToArray lists a stack from top to bottom, so pushing it back in reverse restores the
            // original order with the old top on top again.
            foreach (var action in Enumerable.Reverse(undo))
                _undoStack.Push(action);

            _redoStack.Clear();
            foreach (var action in Enumerable.Reverse(redo))
                _redoStack.Push(action);

            _openCoalescingGroup = coalescing;
            _lastActionWasGlobal = lastGlobal;
        };
    }

    /// <summary>
    /// Undoes a workspace rename sitting on top of the undo stack: through its
    /// pending document when it has one, otherwise through
    /// <see cref="UndoGlobal"/>.
    /// </summary>
    internal bool TryUndoWorkspaceRename()
    {
        if (!_undoStack.TryPeek(out var action) ||
            action is not SemanticRenameTransaction.WorkspaceRenameAction workspace)
        {
            return false;
        }

        var document = workspace.PendingUndoDocument;
        // A rename with a pending document is undone through that editor's own history, so that
        // history must still have a step to undo.
        if (document is not null) {
            if (!document.UndoStack.CanUndo) {
                throw new InvalidOperationException(
                    "The editor history needed by rename is no longer available.");
            }

            workspace.UndoPendingDocument(document);
        }
        else {
            // The result of UndoGlobal is not checked; the stack was just seen to be non-empty, so
            // it returns true unless Undo throws.
            UndoGlobal();
        }
        return true;
    }

    internal bool TryRedoWorkspaceRename()
    {
        // A rename waiting on the redo stack is redone as a whole; otherwise a rename still on top
        // of the undo stack may redo its pending document.
        if (_redoStack.TryPeek(out var action) &&
            action is SemanticRenameTransaction.WorkspaceRenameAction) {
            return RedoGlobal();
        }

        return _undoStack.TryPeek(out action) &&
               action is SemanticRenameTransaction.WorkspaceRenameAction workspace &&
               workspace.RedoPendingDocument();
    }

    /// <summary>
    /// Unlike CanUndo, this is false for any top action that is not a search replacement.
    /// </summary>
    internal bool CanUndoSearchReplacement =>
        _undoStack.TryPeek(out var action) &&
        action is ISearchReplacementAction replacement &&
        replacement.MatchesCurrentState(undo: true);

    internal bool CanRedoSearchReplacement =>
        _redoStack.TryPeek(out var action) &&
        action is ISearchReplacementAction replacement &&
        replacement.MatchesCurrentState(undo: false);

    /// <summary>
    /// The match check runs first, so a stale replacement is never handed to UndoGlobal.
    /// </summary>
    internal bool TryUndoSearchReplacement() =>
        CanUndoSearchReplacement && UndoGlobal();

    internal bool TryRedoSearchReplacement() =>
        CanRedoSearchReplacement && RedoGlobal();

    private void PushCore(IUndoAction action)
    {
        _undoStack.Push(action);
        // Any new push ends the redo history.
        _redoStack.Clear();
        _lastActionWasGlobal = true;
        StateChanged?.Invoke();
    }

    private void CloseCoalescingGroup()
    {
        _openCoalescingGroup = null;
    }

    /// <summary>
    /// One push holding a whole stream of child actions, undone in reverse
    /// order and redone in original order.
    /// </summary>
    private sealed class CoalescedUndoAction : IUndoAction
    {
        private readonly List<IUndoAction> _actions = new();

        public CoalescedUndoAction(string key, string description)
        {
            Key = key;
            Description = description;
        }

        public string Key { get; }
        public string Description { get; }

        public void Add(IUndoAction action) => _actions.Add(action);

        public void Undo()
        {
            // Children are undone newest first, so each one sees the state it left behind.
            for (int i = _actions.Count - 1; i >= 0; i--) {
                _actions[i].Undo();
            }
        }

        public void Redo()
        {
            foreach (var action in _actions) {
                action.Redo();
            }
        }
    }
}

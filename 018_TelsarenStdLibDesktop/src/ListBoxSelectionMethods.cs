/*
 * Sits between native DataGrid selection changes and the script's SelectionChanging and
 * SelectionChanged events. A user change is adopted directly when there are no SelectionChanging
 * handlers; otherwise it is put to them synchronously, and the result is approved or restored.
 * While a decision is pending, further native changes only update the proposal, and writes can be
 * queued to run once the decision finishes. The scope objects raise depth counters to batch
 * changes. Whichever scope closes last, bringing both depths to zero, decides whether the batch is
 * handled as a programmatic or a user change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Telsaren.Compiler;
using Telsaren.VM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Holds rows by reference rather than by index, so a selection can be found again after a handler
/// inserts or removes rows.
/// </summary>
internal sealed class ListBoxSelectionDecision {
  public ListBoxSelectionDecision(ListBoxState lbs, List<int> proposed) {
    // The pre-change rows are captured once; only the proposal changes later.
    CurrentRows = CaptureRows(lbs, lbs.EffectiveSelection);
    UpdateProposal(lbs, proposed);
  }

  private ListBoxRowData[] CurrentRows { get; }
  private ListBoxRowData[] ProposedRows { get; set; } = [];
  public List<int> Proposed { get; private set; } = [];

  public void UpdateProposal(ListBoxState lbs, List<int> proposed) {
    Proposed = proposed;
    ProposedRows = CaptureRows(lbs, proposed);
  }

  public void Rebase(ListBoxState lbs) {
    lbs.EffectiveSelection = ResolveIndexes(lbs, CurrentRows);
    Proposed = ResolveIndexes(lbs, ProposedRows);
  }

  /// <summary>
  /// Out-of-range indexes are dropped: with 3 rows, indexes [1, 7] capture only row 1.
  /// </summary>
  private static ListBoxRowData[] CaptureRows(ListBoxState lbs, IReadOnlyList<int> indexes) =>
    indexes.Where(index => index >= 0 && index < lbs.Rows.Count).Select(index => lbs.Rows[index]).ToArray();

  /// <summary>
  /// Results come in grid order, not captured order. With rows [A, B, C] and captured [C, A], this
  /// gives [0, 2], or only [0] in Single mode.
  /// </summary>
  private static List<int> ResolveIndexes(ListBoxState lbs, ListBoxRowData[] rows) {
    // Compares by identity, not by any Equals override, so rows with equal contents stay distinct.
    var rowSet = rows.ToHashSet(ReferenceEqualityComparer.Instance);
    var indexes = new List<int>(rows.Length);
    for (var index = 0; index < lbs.Rows.Count; ++index) {
      if (!rowSet.Contains(lbs.Rows[index])) continue;
      indexes.Add(index);
      if (lbs.DataGrid.SelectionMode == DataGridSelectionMode.Single) break;
    }
    return indexes;
  }
}

internal static class ListBoxSelectionMethods {
  internal static void HandleNativeSelectionChanged(VM.VM vm, TelsarenInstance instance, ListBoxState lbs, DataGrid dataGrid) {
    // These flags mark grid events raised by this code's own restores or column reordering.
    if (lbs.IsRestoringRejectedSelection || lbs.IsSynchronisingColumnOrder)
      return;

    // Inside a scope the change is left for the closing scope to process as a batch.
    if (lbs.ProgrammaticSelectionDepth > 0 || lbs.UserSelectionGestureDepth > 0)
      return;

    var proposed = ListBoxMethods.ReadLiveSelectedRowIndexes(lbs, dataGrid);
    // A change made while handlers are deciding replaces the proposal instead of starting a second
    // decision.
    if (lbs.PendingSelectionDecision is { } decision) {
      decision.UpdateProposal(lbs, proposed);
      return;
    }

    // The comparison depends on order, so the same indexes in a new order count as a change.
    if (SameIndexes(proposed, lbs.EffectiveSelection))
      return;

    ProcessUserSelectionChange(vm, instance, lbs, dataGrid, proposed);
  }

  internal static void ProcessBatchedProgrammaticChange(
    VM.VM vm,
    TelsarenInstance instance,
    ListBoxState lbs,
    DataGrid dataGrid) {
    if (lbs.IsRestoringRejectedSelection || lbs.IsSynchronisingColumnOrder)
      return;

    // A programmatic change during a decision only re-maps the stored rows to their new positions.
    if (lbs.PendingSelectionDecision is { } decision) {
      decision.Rebase(lbs);
      return;
    }

    lbs.SelectionRevision++;
    var proposed = ListBoxMethods.ReadLiveSelectedRowIndexes(lbs, dataGrid);
    if (SameIndexes(proposed, lbs.EffectiveSelection))
      return;

    // Programmatic changes skip SelectionChanging but still queue SelectionChanged.
    AdoptProposal(lbs, proposed, notify: true);
  }

  internal static void ProcessBatchedUserChange(VM.VM vm, TelsarenInstance instance, ListBoxState lbs, DataGrid dataGrid) {
    lbs.SelectionRevision++;
    HandleNativeSelectionChanged(vm, instance, lbs, dataGrid);
  }

  internal static IDisposable EnterProgrammaticSelection(ListBoxState lbs)
    => new ProgrammaticSelectionScope(lbs);

  internal static IDisposable EnterUserSelectionGesture(ListBoxState lbs)
    => new UserSelectionGestureScope(lbs);

  /// <summary>
  /// When this returns true, the write has been queued and the caller should not perform it now.
  /// </summary>
  internal static bool TryDeferWriteWhileDeciding(ListBoxState lbs, Action write) {
    if (lbs.PendingSelectionDecision is null)
      return false;

    lbs.DeferredSelectionWrites.Enqueue(write);
    return true;
  }

  internal static void DrainDeferredSelectionWrites(ListBoxState lbs) {
    while (lbs.DeferredSelectionWrites.Count > 0)
      lbs.DeferredSelectionWrites.Dequeue().Invoke();
  }

  private static void ProcessUserSelectionChange(
    VM.VM vm,
    TelsarenInstance instance,
    ListBoxState lbs,
    DataGrid dataGrid,
    List<int> proposed) {
    if (!ControlMethods.HasEventHandlers(instance, "SelectionChanging")) {
      AdoptProposal(lbs, proposed, notify: true);
      return;
    }

    // Kept so the code can tell whether rebasing moved the effective selection even when the
    // change is rejected.
    var approvedSelection = lbs.EffectiveSelection;
    var decision = new ListBoxSelectionDecision(lbs, proposed);
    lbs.PendingSelectionDecision = decision;
    bool approved;
    try {
      approved = RunDecision(vm, instance, lbs, decision) == SelectionDecisionOutcome.Approved;
    } finally {
      // Cleared even if the decision throws, so later native changes are not absorbed into a
      // finished decision.
      lbs.PendingSelectionDecision = null;
    }

    // Handlers may have changed the rows, so both selections are re-mapped to current positions
    // before being applied.
    decision.Rebase(lbs);
    if (approved) {
      // The grid is rewritten only when it differs from the rebased proposal.
      if (!SameIndexes(ListBoxMethods.ReadLiveSelectedRowIndexes(lbs, dataGrid), decision.Proposed))
        ApplySelectionSilently(lbs, dataGrid, decision.Proposed);
      AdoptProposal(lbs, decision.Proposed, notify: true);
    } else {
      // Both Rejected and Failed put the grid back to the effective selection.
      ApplySelectionSilently(lbs, dataGrid, lbs.EffectiveSelection);
      // If a row was inserted above selected index 2 during the handler, rebasing gives 3, and
      // SelectionChanged still fires.
      if (!SameIndexes(approvedSelection, lbs.EffectiveSelection))
        AdoptProposal(lbs, lbs.EffectiveSelection, notify: true);
    }

    // Queued writes run only after the grid is settled and no decision is pending.
    DrainDeferredSelectionWrites(lbs);
  }

  private static SelectionDecisionOutcome RunDecision(
    VM.VM vm,
    TelsarenInstance instance,
    ListBoxState lbs,
    ListBoxSelectionDecision decision) {
    // The arrays are snapshotted before the callback, so handlers see fixed values.
    var current = lbs.EffectiveSelection.ToArray();
    var proposed = decision.Proposed.ToArray();
    try {
      return vm.InvokeCallbackSynchronously(
        coreVm => {
          var (value, state) = ListBoxSelectionChangingDataMethods.Create(vm, current, proposed);
          // The value is held for the length of the event and released even when a handler throws.
          vm.RetainValue(value);
          try {
            ControlMethods.FireEvent(vm, instance, "SelectionChanging", [value]);
            // Cancel is read after every handler has run, so the last value set wins.
            return state.Cancel ? SelectionDecisionOutcome.Rejected : SelectionDecisionOutcome.Approved;
          } finally {
            vm.ReleaseValue(value);
          }
        },
        ControlMethods.WaitForSynchronousVmCallback,
        SelectionDecisionOutcome.Failed);
    }
    catch {
      // Any exception counts as Failed, which the caller handles as a rejection.
      return SelectionDecisionOutcome.Failed;
    }
  }

  private static void AdoptProposal(ListBoxState lbs, List<int> proposed, bool notify) {
    lbs.EffectiveSelection = proposed;
    if (notify)
      lbs.Vm.EnqueueCallback(_ => ControlMethods.FireEvent(lbs.Vm, lbs.Instance, "SelectionChanged"));
  }

  private static void ApplySelectionSilently(ListBoxState lbs, DataGrid dataGrid, IReadOnlyList<int> indexes) {
    // The flag makes the grid events raised by this write be ignored by the handlers above.
    lbs.IsRestoringRejectedSelection = true;
    try {
      ApplySelectionIndexes(lbs, dataGrid, indexes);
    }
    finally {
      lbs.IsRestoringRejectedSelection = false;
    }
  }

  private static void ApplySelectionIndexes(ListBoxState lbs, DataGrid dataGrid, IReadOnlyList<int> indexes) {
    var rows = new List<ListBoxRowData>(indexes.Count);
    foreach (var index in indexes) {
      if (index >= 0 && index < lbs.Rows.Count)
        rows.Add(lbs.Rows[index]);
    }

    if (dataGrid.SelectionMode == DataGridSelectionMode.Extended)
      dataGrid.SelectedItems.Clear();
    dataGrid.SelectedIndex = -1;
    dataGrid.SelectedItem = null;
    // An empty selection stops here after clearing and bumps the revision.
    if (rows.Count == 0) {
      lbs.SelectionRevision++;
      return;
    }

    if (dataGrid.SelectionMode == DataGridSelectionMode.Extended) {
      foreach (var row in rows)
        dataGrid.SelectedItems.Add(row);
    } else {
      // Outside Extended mode only the first row is selected.
      dataGrid.SelectedItem = rows[0];
    }
  }

  private static bool SameIndexes(IReadOnlyList<int> first, IReadOnlyList<int> second) {
    if (first.Count != second.Count)
      return false;
    for (var index = 0; index < first.Count; ++index) {
      if (first[index] != second[index])
        return false;
    }
    return true;
  }

  private enum SelectionDecisionOutcome {
    Approved,
    Rejected,
    Failed
  }

  private sealed class ProgrammaticSelectionScope : IDisposable {
    private readonly ListBoxState _lbs;

    public ProgrammaticSelectionScope(ListBoxState lbs) {
      _lbs = lbs;
      _lbs.ProgrammaticSelectionDepth++;
    }

    /// <summary>
    /// When a gesture scope is nested inside a programmatic one, the programmatic scope closes
    /// last, so the batch is handled as programmatic.
    /// </summary>
    public void Dispose() {
      _lbs.ProgrammaticSelectionDepth--;
      if (_lbs.ProgrammaticSelectionDepth == 0 && _lbs.UserSelectionGestureDepth == 0)
        ProcessBatchedProgrammaticChange(_lbs.Vm, _lbs.Instance, _lbs, _lbs.DataGrid);
    }
  }

  private sealed class UserSelectionGestureScope : IDisposable {
    private readonly ListBoxState _lbs;

    public UserSelectionGestureScope(ListBoxState lbs) {
      _lbs = lbs;
      _lbs.UserSelectionGestureDepth++;
    }

    /// <summary>
    /// Runs the user path only when no programmatic scope is still open.
    /// </summary>
    public void Dispose() {
      _lbs.UserSelectionGestureDepth--;
      if (_lbs.ProgrammaticSelectionDepth == 0 && _lbs.UserSelectionGestureDepth == 0)
        ProcessBatchedUserChange(_lbs.Vm, _lbs.Instance, _lbs, _lbs.DataGrid);
    }
  }
}

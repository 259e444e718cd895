/*
 * Replays one navigator transfer forward (redo or initial apply) or backward (undo), covering
 * source-file collections, source placements and folder lists. Execute first checks that every
 * participant still holds the state this direction starts from. It then snapshots the current
 * state, stages the target state, publishes it and refreshes. If any step throws, it restores the
 * snapshots, republishes and rolls the UI back.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Atomically replays every source, placement and solution-folder change made by
/// one navigator transfer. Composite undo preserves unrelated edits that occurred
/// between its original participants.
/// </summary>
internal sealed class TransferNavigatorSubtreeAction(
    NavigatorTransferPlan plan,
    Action<bool> refresh,
    Action<bool>? setApplying = null,
    Func<Action>? captureUiRollback = null) : IUndoAction
{
    private readonly NavigatorTransferPlan _plan = plan;

    /// <summary>
    /// The commit callback runs only after publish and refresh succeed, so a failed first apply
    /// never commits.
    /// </summary>
    internal string? ApplyInitial(Action commit) =>
        _plan.Solution.SolutionRevision != _plan.Revision
            ? "The solution changed while the transfer was being prepared. Try again."
            : Execute(undo: false, commit);

    public void Undo() => Require(Execute(undo: true));
    public void Redo() => Require(Execute(undo: false));

    /// <summary>
    /// Undo and Redo return void, so a refusal or rollback message is raised as an exception
    /// instead.
    /// </summary>
    private static void Require(string? error)
    {
        if (error is not null) throw new InvalidOperationException(error);
    }
    private string? Execute(bool undo, Action? commit = null)
    {
        // Undo expects each participant to still match its After state, and redo expects its
        // Before state. Any later edit aborts before anything is mutated.
        foreach (var collectionChange in _plan.Collections)
            if (!collectionChange.Collection.SequenceEqual(undo ? collectionChange.After : collectionChange.Before))
                return "Undo the later structural changes before replaying this transfer.";
        // IsDirty is forced to true on both sides so that only a dirty-flag difference does not
        // block replay. Copy plans skip this placement check.
        foreach (var change in _plan.Placements)
            if (!_plan.IsCopy &&
                change.Source.CapturePlacement() with { IsDirty = true } != (undo ? change.After : change.Before) with { IsDirty = true })
                return $"'{change.Source.Name}' changed placement after this transfer. Undo its later changes first.";
        foreach (var folderChange in _plan.Folders)
            if (!folderChange.Folders.SequenceEqual(undo ? folderChange.After : folderChange.Before))
                return "Undo the later folder changes before replaying this transfer.";

        // These snapshots are the rollback targets used by the catch block.
        var previousCollections = _plan.Collections
            .Select(change => change.Collection.ToArray()).ToArray();
        var previousPlacements = _plan.Placements
            .Select(change => change.Source.CapturePlacement()).ToArray();
        var previousFolders = _plan.Folders.Select(change => change.Folders.ToArray()).ToArray();
        // The UI rollback is captured before setApplying or any staging, so it reflects the
        // pre-transfer UI.
        var rollbackUi = captureUiRollback?.Invoke();
        try
        {
            // The finally block resets this flag on both success and failure.
            setApplying?.Invoke(true);
            for (var i = 0; i < _plan.Collections.Count; i++)
                ((SourceFileCollection)_plan.Collections[i].Collection).Stage(undo ? _plan.Collections[i].Before : _plan.Collections[i].After);
            foreach (var change in _plan.Placements)
                change.Source.StagePlacement(undo ? change.Before : change.After);
            foreach (var change in _plan.Folders)
            {
                change.Folders.Clear();
                change.Folders.AddRange(undo ? change.Before : change.After);
            }
            // The pre-change placements are passed so each source can publish its move from old to
            // new.
            Publish(previousPlacements);
            refresh(undo);
            commit?.Invoke();
            return null;
        }
        catch (Exception ex)
        {
            // This is read before restoring, so the republish below goes from the partly applied
            // state back to the original.
            var failedPlacements = _plan.Placements.Select(placement => placement.Source.CapturePlacement()).ToArray();
            for (var i = 0; i < _plan.Collections.Count; i++)
                ((SourceFileCollection)_plan.Collections[i].Collection).Stage(previousCollections[i]);
            for (var i = 0; i < _plan.Placements.Count; i++)
                _plan.Placements[i].Source.StagePlacement(previousPlacements[i]);
            for (var i = 0; i < _plan.Folders.Count; i++)
            {
                _plan.Folders[i].Folders.Clear();
                _plan.Folders[i].Folders.AddRange(previousFolders[i]);
            }
            // Secondary failures are swallowed so the original exception message is the one
            // reported.
            try { Publish(failedPlacements); } catch { }
            try { rollbackUi?.Invoke(); } catch { }
            return "The complete transfer was rolled back: " + ex.GetBaseException().Message;
        }
        finally { setApplying?.Invoke(false); }
    }

    /// <summary>
    /// Every collection and placement is attempted even after an earlier one throws. All failures
    /// are combined into one AggregateException, which triggers the caller's rollback.
    /// </summary>
    private void Publish(SourcePlacementState[] previous)
    {
        var failures = new List<Exception>();
        foreach (var change in _plan.Collections)
            try { ((SourceFileCollection)change.Collection).Publish(); } catch (Exception ex) { failures.Add(ex); }
        for (var i = 0; i < _plan.Placements.Count; i++)
            try { _plan.Placements[i].Source.PublishPlacement(previous[i]); }
            catch (Exception ex) { failures.Add(ex); }
        if (failures.Count > 0) throw new AggregateException(failures);
    }
}

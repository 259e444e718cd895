/*
 * Holds back a shutdown request while participants with unsaved changes or active debug sessions
 * are asked to confirm, then completes or cancels the shutdown through the supplied callbacks.
 * ShouldDeferShutdown is the entry point: it starts one asynchronous confirmation run and reports
 * deferral, and repeated calls during that run only bring the current dialog forward. The run asks
 * every participant with unsaved changes in turn, then asks one debug-session participant. Only
 * after all answers does it discard changes, stop sessions and prepare participants. Three fields
 * are shared between the entry point and the run: the in-progress flag, the approval flag and the
 * active participant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telsaren.Studio.Services;

/// <summary>
/// Coordinates application shutdown, confirming unsaved changes and active debug sessions.
/// </summary>
internal sealed class ApplicationShutdownCoordinator
{
    /// <summary>
    /// Participants are fetched on each shutdown request, not cached.
    /// </summary>
    private readonly Func<IReadOnlyList<IApplicationShutdownParticipant>> _getParticipants;
    private readonly Action _completeShutdown;
    private readonly Action _cancelShutdown;
    private bool _confirmationInProgress;
    private bool _shutdownApproved;
    private IApplicationShutdownParticipant _activeParticipant;

    public ApplicationShutdownCoordinator(
        Func<IReadOnlyList<IApplicationShutdownParticipant>> getParticipants,
        Action completeShutdown,
        Action cancelShutdown)
    {
        _getParticipants = getParticipants;
        _completeShutdown = completeShutdown;
        _cancelShutdown = cancelShutdown;
    }

    internal Task CurrentConfirmationTask { get; private set; }

    internal bool ShouldDeferShutdown()
    {
        // Once approved, the close raised by the complete-shutdown callback passes straight
        // through instead of starting a new confirmation.
        if (_shutdownApproved)
            return false;
        // A second close request during confirmation re-activates the open dialog rather than
        // starting a parallel run.
        if (_confirmationInProgress)
        {
            _activeParticipant?.ActivateShutdownConfirmationDialog();
            return true;
        }

        // Distinct ensures a participant listed twice is asked only once.
        IApplicationShutdownParticipant[] participants = _getParticipants()
            .Distinct()
            .ToArray();
        // Only the first participant needing attention becomes active here; the whole list goes to
        // the confirmation run.
        IApplicationShutdownParticipant participant = participants.FirstOrDefault(
            candidate => candidate.HasUnsavedChanges || candidate.HasActiveDebugSession);
        if (participant is null)
            return false;

        _activeParticipant = participant;
        _confirmationInProgress = true;
        // The task is stored, not awaited; the Task.Yield in the run lets this method set its
        // flags and return true before any dialog opens.
        CurrentConfirmationTask = ConfirmAndCompleteShutdownAsync(participants);
        return true;
    }

    internal bool TryActivateCurrentConfirmation()
    {
        if (!_confirmationInProgress)
            return false;
        _activeParticipant?.ActivateShutdownConfirmationDialog();
        return true;
    }

    private async Task ConfirmAndCompleteShutdownAsync(
        IReadOnlyList<IApplicationShutdownParticipant> participants)
    {
        await Task.Yield();
        try
        {
            var discardChanges = new List<IApplicationShutdownParticipant>();
            foreach (var participant in participants)
            {
                if (!participant.HasUnsavedChanges)
                    continue;
                _activeParticipant = participant;
                // Saved needs no further action, DontSave queues the participant for discarding,
                // and Cancel aborts the whole shutdown at once.
                switch (await participant.ConfirmUnsavedChangesAsync())
                {
                    case ShutdownUnsavedChangesResult.Saved:
                        break;
                    case ShutdownUnsavedChangesResult.DontSave:
                        discardChanges.Add(participant);
                        break;
                    case ShutdownUnsavedChangesResult.Cancel:
                        CancelShutdown();
                        return;
                    default:
                        // An unrecognised result throws, and the catch below turns it into a
                        // cancelled shutdown.
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Only the first participant with a debug session is asked; its answer decides for all
            // of them, and all are stopped later.
            var activeDebugSessions = participants.Where(
                participant => participant.HasActiveDebugSession).ToArray();
            if (activeDebugSessions.Length > 0)
            {
                _activeParticipant = activeDebugSessions[0];
                if (await activeDebugSessions[0].ConfirmActiveDebugSessionAsync()
                    == ShutdownActiveDebugSessionResult.Cancel)
                {
                    CancelShutdown();
                    return;
                }
            }

            // Discarding and stopping wait until every confirmation passed, so a Cancel at any
            // point leaves nothing discarded or stopped.
            foreach (var participant in discardChanges)
                participant.DiscardUnsavedChanges();
            foreach (var participant in activeDebugSessions)
                await participant.StopActiveDebugSessionAsync();
            // Every participant is prepared, including those that had nothing to confirm.
            foreach (var participant in participants)
                participant.PrepareForShutdown();
            // Approval is set before the callback so the close it raises is not deferred again.
            _shutdownApproved = true;
            _completeShutdown();
        }
        catch (Exception)
        {
            // Any failure during confirmation or cleanup cancels the shutdown rather than
            // completing it.
            CancelShutdown();
        }
        finally
        {
            // The state is reset on every exit, so the next close request starts a fresh
            // confirmation.
            _activeParticipant = null;
            _confirmationInProgress = false;
            CurrentConfirmationTask = null;
        }
    }

    private void CancelShutdown()
    {
        _shutdownApproved = false;
        _cancelShutdown();
    }
}

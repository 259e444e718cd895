/*
 * Dispatchers that carry browser requests for canvas, combo box, ListBox and TreeView controls
 * onto the VM's callback queue and pass the result back through a TaskCompletionSource the caller
 * awaits. Each checks the token first, queues a callback that computes the result, and awaits the
 * completion with ConfigureAwait(false). The canvas and combo box dispatchers delegate to Core
 * handlers and cancel the completion from a token registration. The ListBox and TreeView
 * dispatchers decide inside the callback, checking the page activation and the control, and stop
 * waiting through WaitAsync.
 */
using Telsaren.Compiler;
using Telsaren.MarkdownCore;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.StdLib.Web.TreeView;
using Telsaren.VM;
using SkiaSharp;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Telsaren.StdLib.Web;

// Repeats of WebRuntimeSession members (the built ones are in WebRuntimeSession.Canvas.cs and
// WebRuntimeSession.cs); kept out of the build.
public sealed partial class WebRuntimeSession
{
    /// <summary>
    /// Runs HandleCanvasReadyCore inside a VM callback and returns its result; the same token also
    /// goes to the handler.
    /// </summary>
    public async Task<WebDispatchResult> DispatchCanvasReadyAsync(
        WebCanvasReadyRequest request,
        CancellationToken cancellationToken)
    {
        // A token that is already cancelled fails here, before any callback is queued.
        cancellationToken.ThrowIfCancellationRequested();
        // RunContinuationsAsynchronously keeps the awaiting code from resuming inline on the
        // thread that completes the task from inside the callback.
        var completion = new TaskCompletionSource<WebDispatchResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _vm!.EnqueueCallback(_ =>
        {
            try
            {
                // TrySetResult rather than SetResult: the token registration may already have
                // cancelled the completion, and then this call does nothing.
                completion.TrySetResult(HandleCanvasReadyCore(request, cancellationToken));
            }
            catch (Exception ex)
            {
                // An exception from the handler is stored in the task, so it is rethrown to the
                // awaiting caller.
                completion.TrySetException(ex);
            }
        });
        // Cancelling after the callback is queued only cancels the wait; the callback still runs
        // later and its TrySet call is ignored. The registration is disposed when the method
        // returns.
        using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
        return await completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Same queue-and-await shape as DispatchCanvasReadyAsync, running HandleComboBoxChangeCore.
    /// </summary>
    public async Task<WebDispatchResult> DispatchComboBoxChangeAsync(
        WebComboBoxChangeRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var completion = new TaskCompletionSource<WebDispatchResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _vm!.EnqueueCallback(_ =>
        {
            try
            {
                completion.TrySetResult(HandleComboBoxChangeCore(request, cancellationToken));
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        });
        using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
        return await completion.Task.ConfigureAwait(false);
    }

    // Another version of the ListBox and TreeView dispatch, for a request model and processors
    // that exist nowhere; the built ones run ListBoxCommandRuntime and TreeViewCommandRuntime.
    public async Task<WebListBoxCommandResult> DispatchListBoxCommandAsync(WebListBoxCommandRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        TaskCompletionSource<WebListBoxCommandResult> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _vm.EnqueueCallback(_ =>
        {
            try
            {
                // Reads _current once, so every check below works on the same page session.
                WebPageSession? current = _current;
                // Rejects a request for another activation, or for a page with no registered
                // controls.
                if (current is null || current.ActivationId != request.ActivationId || current.ById.Count == 0)
                {
                    completion.SetResult(WebListBoxCommandResult.Rejected());
                    return;
                }

                // The control must exist on this page and have ListBox data.
                if (!current.ById.TryGetValue(request.ControlId, out WebControlState? state) || state.ListBoxData is null)
                {
                    completion.SetResult(WebListBoxCommandResult.Rejected());
                    return;
                }

                // Command codes, as the switch below fires them: 1 double-click, 2 focus change, 3
                // commit edit, 4 cancel edit, 5 generate a row, 6 delete a row. The browser's
                // selection must also pass IsCanonicalListBoxSelection.
                if (request.Command < 1 || request.Command > 6
                    || !IsCanonicalListBoxSelection(state, request.SelectedRowIndex, request.SelectedRowIndexes))
                {
                    completion.SetResult(WebListBoxCommandResult.Rejected());
                    return;
                }

                // A secondary command is accepted only as a generate-row (5) riding on a commit
                // edit (3); its row is added from the source row first, and if that fails the
                // whole request is rejected.
                if (request.SecondaryCommand is not null)
                {
                    if (request.Command != 3 || request.SecondaryCommand.Command != 5)
                    {
                        completion.SetResult(WebListBoxCommandResult.Rejected());
                        return;
                    }

                    if (!state.ListBoxData.TryAddRowFromSource(
                        request.SecondaryCommand.NewRowIndex,
                        request.SecondaryCommand.SourceRowIndex))
                    {
                        completion.SetResult(WebListBoxCommandResult.Rejected());
                        return;
                    }

                    // A generated editable row gets identity state 0, not deferred, and the
                    // browser's external key generation under the "temporary" key.
                    if (request.SecondaryCommand.GeneratedEditableRow)
                    {
                        state.ListBoxData.ForceRowIdentityState(
                            request.SecondaryCommand.NewRowIndex,
                            IdentityState: 0,
                            Defer: false
                        );
                        state.ListBoxData.ForceRowExternalKeyGeneration(
                            request.SecondaryCommand.NewRowIndex,
                            "temporary",
                            request.SecondaryCommand.NewRowExternalKeyGeneration
                        );
                    }
                }

                // A positive expected handle means the browser already changed the editable-row
                // identity. From here failures throw instead of rejecting, so they fault the
                // returned task.
                if (request.ExpectedCurrentEditableRowHandle > 0)
                {
                    try
                    {
                        Int64Boundary.ToVmRequired(request.ExpectedCurrentEditableRowHandle);
                        Int64Boundary.ToVmRequired(request.ExpectedRowHandle);
                    }
                    catch (Exception exception)
                    {
                        throw new InvalidOperationException("ListBox identity must be representable as a 64-bit VM integer.", exception);
                    }

                    // The grid's current editable row must be the one the browser expected, or the
                    // transition is out of order.
                    if (state.ListBoxData.CurrentEditableRowHandle
                        != request.ExpectedCurrentEditableRowHandle)
                    {
                        throw new InvalidOperationException(
                            "The browser committed a row-identity state transition before its structural mutation was dispatched.");
                    }

                    bool mutated = false;
                    try
                    {
                        // Only commands 5 and 6 change the grid structure here; generating a row
                        // suppresses its event, since the event is fired by the switch below.
                        mutated = request.Command switch
                        {
                            5 => state.ListBoxData.TryGenerateEditableRow(
                                request.NewRowIndex,
                                suppressEvent: true
                            ),
                            6 => state.ListBoxData.TryDeleteRow(request.RemoveRowIndex),
                            _ => false
                        };
                    }
                    catch (Exception exception)
                    {
                        throw new InvalidOperationException("ListBox grid mutation failed.", exception);
                    }

                    // With a positive handle, a generate or delete that the grid refuses is an
                    // error; other commands leave mutated false without throwing.
                    if (!mutated && request.Command is 5 or 6)
                    {
                        throw new InvalidOperationException(
                            "The browser's editable-row authority could not be applied by the VM grid state.");
                    }
                }

                // A negative required row gives window start 0; otherwise the checked cast throws
                // OverflowException above int.MaxValue, which the outer catch turns into a faulted
                // task. For example, 42 gives 42.
                int minimumWindowStart = request.RequiredRowIndex < 0
                    ? 0
                    : checked((int)request.RequiredRowIndex);
                // The browser's selection and scroll are applied to the grid before the command
                // fires.
                state.ListBoxData.ApplyBrowserSelection(request.SelectedRowIndex, request.SelectedRowIndexes);
                state.ListBoxData.ApplyBrowserScroll(request.ScrollX, request.ScrollY, request.ScrollRequestId);
                // Stays true for commands 4, 5 and 6, whose Fire calls report nothing.
                bool commandAccepted = true;
                switch (request.Command)
                {
                    case 1: commandAccepted = state.ListBoxData.FireDoubleClick((int)request.CommandRowIndex, (int)request.CommandColumnIndex, request.Alt, request.Control, request.Shift, minimumWindowStart, request.WindowRows); break;
                    case 2: commandAccepted = state.ListBoxData.FireFocusChanged((int)request.HadFocus, (int)request.CommandRowIndex, (int)request.CommandColumnIndex, minimumWindowStart, request.WindowRows); break;
                    case 3: commandAccepted = state.ListBoxData.FireCommitEdit((int)request.CommandRowIndex, (int)request.CommandColumnIndex, request.EditValue, request.RowExternalKeyGeneration, minimumWindowStart, request.WindowRows); break;
                    case 4: state.ListBoxData.FireCancelEdit((int)request.CommandRowIndex, (int)request.CommandColumnIndex, minimumWindowStart, request.WindowRows); break;
                    case 5: state.ListBoxData.FireGenerateCellValue((int)request.NewRowIndex, minimumWindowStart, request.WindowRows); break;
                    case 6: state.ListBoxData.FireDeleteRowEnabled((int)request.RemoveRowIndex, request.WindowRows); break;
                }
                completion.SetResult(commandAccepted
                    ? WebListBoxCommandResult.Applied()
                    : WebListBoxCommandResult.Rejected());
            }
            catch (ScriptThrowSignal exception)
            {
                // A value thrown by script code during the command reaches the caller wrapped in
                // WebControlMethodException.
                completion.SetException(new WebControlMethodException(exception.ThrownValue));
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        });

        // WaitAsync abandons only the wait on cancellation; the callback still runs, and SetResult
        // is safe because nothing else completes this source.
        return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

  /// <summary>
  /// Routes an expand, collapse, select or activate gesture to WebTreeViewRequestProcessor inside a
  /// VM callback; a stale activation, an unknown control, a control that is not a TreeView, or an
  /// unknown kind gives Rejected.
  /// </summary>
  public async Task<WebTreeViewEventResult> DispatchTreeViewEventAsync(WebTreeViewEventRequest request,
    CancellationToken cancellationToken) {
    cancellationToken.ThrowIfCancellationRequested();
    TaskCompletionSource<WebTreeViewEventResult> completion =
      new(TaskCreationOptions.RunContinuationsAsynchronously);

    _vm.EnqueueCallback(_ => {
      WebTreeViewEventResult result;
      // The activation check, the control lookup and the processor call all run under _stateLock.
      lock (_stateLock) {
        if (_current is null || _current.ActivationId != request.ActivationId) {
          result = WebTreeViewEventResult.Rejected;
        } else if (!_current.ById.TryGetValue(request.ControlId, out WebControlState? state) || !state.IsTreeView) {
          result = WebTreeViewEventResult.Rejected;
        } else {
          // Stamps the control with the tree's current generation and the page activation before
          // the processor handles the request.
          WebTreeViewControl control = WebTreeViewRequestProcessor.Control(state.Instance);
          control.Generation = state.TreeViewData.Generation;
          control.ActivationId = _current.ActivationId;
          switch (request.Kind) {
            case WebTreeViewEventKind.Expand:
              result = WebTreeViewRequestProcessor.Expand(_vm, this, state, request);
              break;
            case WebTreeViewEventKind.Collapse:
              result = WebTreeViewRequestProcessor.Collapse(_vm, this, state, request);
              break;
            case WebTreeViewEventKind.Select:
              result = WebTreeViewRequestProcessor.Select(_vm, this, state, request);
              break;
            case WebTreeViewEventKind.Activate:
              result = WebTreeViewRequestProcessor.Activate(_vm, this, state, request);
              break;
            default:
              result = WebTreeViewEventResult.Rejected;
              break;
          }
        }
      }

      // The result is set after the lock is released.
      completion.TrySetResult(result);
    });

    return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
  }
}

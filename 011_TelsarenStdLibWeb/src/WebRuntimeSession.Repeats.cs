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

// Repeats of WebRuntimeSession members (the built ones are in WebRuntimeSession.3.cs and
// WebRuntimeSession.cs); kept out of the build.
public sealed partial class WebRuntimeSession
{
    public async Task<WebDispatchResult> DispatchCanvasReadyAsync(
        WebCanvasReadyRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the
        // interpreter thread; otherwise it would run inline inside the callback and block the VM
        // queue.
        var completion = new TaskCompletionSource<WebDispatchResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _vm!.EnqueueCallback(_ =>
        {
            try
            {
                completion.TrySetResult(HandleCanvasReadyCore(request, cancellationToken));
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        });
        // Cancellation only abandons the wait. The queued callback still runs later, and its
        // TrySetResult or TrySetException then does nothing because the task is already cancelled.
        using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
        return await completion.Task.ConfigureAwait(false);
    }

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
}

/*
 * Runs list-box window requests and other work on the VM thread from async callers, and holds the
 * per-page and per-control state the web runtime keeps between calls. Async methods queue a
 * callback on the VM, finish a TaskCompletionSource from inside it, and also cancel that source
 * when the caller's token fires. WebPageSession indexes control state by VM instance and by Guid
 * for one activation. The segmented button glue registers natives whose model changes are
 * serialized to JSON and pushed as a "SegmentState" property patch, with a SelectionChanged event
 * when the change came from a selection.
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

public sealed partial class WebRuntimeSession : IDisposable
{
    /// <summary>
    /// Outcome codes for loading a PDF in the viewer; None is the default zero value, so an unset
    /// field reads as no error.
    /// </summary>
    private enum WebPdfViewerError
    {
        None,
        InvalidDocument,
        PasswordRequired,
        ResourceNotFound,
        TooLarge,
        LoadFailed,
        UnsupportedDocument,
    }

    /// <summary>
    /// Unlike RunOnVmThreadAsync, this always queues, even when called on the VM thread, and all
    /// validation runs inside the callback so it sees _current as it is when the VM gets to it.
    /// </summary>
    public async Task<WebListBoxWindow> LoadListBoxWindowAsync(
        WebListBoxWindowRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
        // inline on the VM thread when TrySetResult is called there.
        var completion = new TaskCompletionSource<WebListBoxWindow>(TaskCreationOptions.RunContinuationsAsynchronously);
        _vm!.EnqueueCallback(_ =>
        {
            try
            {
                var scope = _current ?? throw new InvalidOperationException("ListBox windows require an active page.");
                ArgumentNullException.ThrowIfNull(request);
                // A request made for an earlier page activation is rejected rather than answered
                // against the current page.
                if (request.ActivationId != scope.ActivationId) throw new WebProtocolException("Stale ListBox window request.");
                completion.TrySetResult(HandleListBoxWindowRequestCore(request, scope, cancellationToken));
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        });
        // Cancellation completes the task as canceled even if the callback has not run yet; a
        // later TrySetResult from the callback is then ignored.
        using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
        return await completion.Task.ConfigureAwait(false);
    }

    private async Task<T> RunOnVmThreadAsync<T>(
        Func<CancellationToken, T> compute,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Already on the VM thread, the work is computed synchronously instead of waiting for the
        // queue to reach it.
        if (_vm!.IsOnVmThread) return compute(cancellationToken);
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _vm.EnqueueCallback(_ =>
        {
            try
            {
                tcs.TrySetResult(compute(cancellationToken));
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        return await tcs.Task.ConfigureAwait(false);
    }
}
/// <summary>
/// Per-activation state for one rendered page: the page instance, its optional deployment entry and
/// render document, plus lookup tables filled as controls are created.
/// </summary>
internal sealed class WebPageSession
{
    public WebPageSession(
        long activationId,
        TelsarenInstance page,
        WebDeploymentPage? deploymentPage,
        WebRenderDocument document)
    {
        ActivationId = activationId;
        Page = page ?? throw new ArgumentNullException(nameof(page));
        DeploymentPage = deploymentPage;
        Document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public long ActivationId { get; }
    public TelsarenInstance Page { get; }
    public WebDeploymentPage? DeploymentPage { get; }
    public WebRenderDocument Document { get; }
    /// <summary>
    /// Keys compare by reference, so two instances that would otherwise compare equal still get
    /// separate states.
    /// </summary>
    public Dictionary<TelsarenInstance, WebControlState> ByInstance { get; } = new(ReferenceEqualityComparer.Instance);
    public Dictionary<Guid, WebControlState> ById { get; } = [];
    public Dictionary<Guid, WebCanvasConnectionState> CanvasConnections { get; } = [];
    public long LastClientSequence { get; set; }
}
internal sealed class WebCanvasConnectionState
{
    public long Generation { get; set; }
}
internal sealed class WebListBoxCommandHistory
{
    /// <summary>
    /// Each entry keeps the request's fingerprint alongside its result task, so a repeated command
    /// id can be matched against what was first sent. Order records insertion order, for trimming oldest
    /// first.
    /// </summary>
    public Dictionary<Guid, (byte[] Fingerprint,
        Task<WebListBoxCommandResult> Completion)> Entries { get; } = [];
    public Queue<Guid> Order { get; } = [];
}
internal sealed class WebTreeViewCommandHistory
{
    public Dictionary<Guid, (byte[] Payload,
        Task<WebTreeViewEventResult> Result)> Entries { get; } = [];
    /// <summary>
    /// Same shape as the list-box history, keyed by command id, with the raw payload kept for
    /// comparing repeats.
    /// </summary>
    public Queue<Guid> Order { get; } = [];
}
public sealed record WebMarkdownImageContext(
    long ActivationId,
    Guid ControlId,
    long Revision,
    IReadOnlyList<string> ImageUrls,
    string BasePath,
    int MaximumImageDownloadSize);
internal static class WebSegmentedButton
{
    public static void Register(Telsaren.VM.VM vm, WebRuntimeSession session)
    {
        SegmentedButtonNatives.Register(vm,
            (instance, model) =>
            {
                var state = session.GetOrCreateState(instance);
                state.Initialise("SegmentedButton");
                // The flag makes sure a second create callback for the same instance does not
                // register a second finalizer.
                if (!state.NativeFinalizerRegistered)
                {
                    state.NativeFinalizerRegistered = true;
                    // When the VM finalizes the owner, the state drops its native values.
                    vm.RegisterNativeFinalizer(instance, (owner, _) =>
                    {
                        state.ReleaseNativeValues(owner);
                    });
                }
                Publish(session, instance, model, selection: false);
            },
            (instance, model, selection) => Publish(session, instance, model, selection),
            session.Pictures.IsPicture,
            "SegmentedButton");
    }

    /// <summary>
    /// Handlers that fire during activation publish with selection false; the previous Changed
    /// handler is restored in finally even if Activate throws.
    /// </summary>
    public static void Activate(WebRuntimeSession session, TelsarenInstance instance,
        SegmentedButtonModel model, long index)
    {
        var previous = model.Changed;
        model.Changed = _ => Publish(session, instance, model, selection: false);
        try { model.Activate(index); }
        finally { model.Changed = previous; }
    }

    private sealed record SegmentIcon(string? Asset, byte[]? Png);
    private static void Publish(WebRuntimeSession session, TelsarenInstance instance,
        SegmentedButtonModel model, bool selection)
    {
        var state = session.GetOrCreateState(instance);
        // Cache local to one publish, so a picture shared by several rows is looked up or
        // PNG-encoded only once.
        var icons = new Dictionary<TelsarenInstance, SegmentIcon>();
        SegmentIcon? IconFor(TelsarenInstance? picture)
        {
            if (picture is null) return null;
            if (!icons.TryGetValue(picture, out var icon))
            {
                var asset = session.Pictures.TryGetAssetName(picture);
                // A named asset is preferred; only pictures without one are encoded to PNG bytes.
                icon = asset is not null
                    ? new(Asset: asset, Png: null)
                    : new(Asset: null, Png: session.Pictures.EncodeControlIconPng(picture));
                icons.Add(picture, icon);
            }
            return icon;
        }
        // Numbers go out as invariant-culture strings; a row without a picture has icon null,
        // which the options drop, so the key is missing from that row.
        var payload = JsonSerializer.Serialize(new
        {
            revision = model.Revision.ToString(CultureInfo.InvariantCulture),
            multiple = model.Multiple,
            equalSegmentWidths = model.EqualSegmentWidths,
            allowEmptySelection = model.AllowEmptySelection,
            rows = model.Rows.Select(row => new
            {
                id = row.Id.ToString(CultureInfo.InvariantCulture),
                text = row.Text,
                icon = IconFor(row.Icon),
                symbol = SystemSymbolRegistry.All[row.Symbol].Name,
                enabled = row.Enabled,
                selected = row.Selected
            }).ToArray()
        }, JsonOptions);
        var value = Telsaren.StdLib.Web.Controls.WebPropertyValue.String(
            payload, 1048576);
        // The value is stored on the state first, then patched to the client for the active
        // control.
        state.SetProperty("SegmentState", value);
        session.EnqueuePropertyPatchForActiveControl(
            instance, "SegmentState", value);
        // SelectionChanged is raised only for selection-driven publishes and only when the
        // instance is the active control.
        if (selection && session.IsActiveControl(instance))
            session.EnqueueControlEvent(instance, "SegmentedButton",
                "SelectionChanged", null);
    }
    /// <summary>
    /// Relaxed escaping leaves characters such as &lt; unescaped; camel case turns SegmentIcon's
    /// Asset and Png into asset and png, and Png bytes serialize as a base64 string.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}

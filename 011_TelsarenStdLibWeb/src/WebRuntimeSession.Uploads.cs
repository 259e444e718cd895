/*
 * Tracks file uploads for a web session and includes a few other session helpers. IsUploading is
 * kept in step with the active upload. A VM value for each upload record is created once and
 * retained in native storage. Upload events are queued onto the VM, and that retention is released
 * after the UploadFinished event. DisposeUploads marks the upload set disposed, cancels unfinished
 * records and releases their resources. The rest builds the active control tree from deployment
 * data, resolves patched property values, clamps list box column widths, and defines audio,
 * barcode and upload outcome types.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Loader;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.StdLib.Web.Uploads;
using System.Runtime.Versioning;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.StdLib.Web.ComboBox;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.ListBox;
using Telsaren.VM;
using Telsaren.Compiler;

namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession : IDisposable
{
    /// <summary>
    /// Counts the control as uploading only while its active upload is Pending or Uploading. The
    /// property is set and a patch is queued only when that flag changes, so repeated calls with
    /// the same state send nothing to the client.
    /// </summary>
    private void UpdateIsUploadingLocked(WebControlState state)
    {
        var active = state.UploadData?.Active;
        var isUploading = active != null
            && active.State is WebFileUploadStateValue.Pending or WebFileUploadStateValue.Uploading;
        if (state.GetProperty("IsUploading").BooleanValue == isUploading)
        {
            return;
        }

        state.SetProperty("IsUploading", WebPropertyValue.Boolean(isUploading));
        EnqueuePropertyPatchForActiveControl(state.Instance, "IsUploading", WebPropertyValue.Boolean(isUploading));
    }

    /// <summary>
    /// State and error code go out as enum names via ToString, so the client receives their text
    /// rather than numbers.
    /// </summary>
    private static WebUploadFinishedMessage TerminalMessage(WebFileUploadRecord record) => new(
        record.ActivationId,
        record.UploadId,
        record.State.ToString(),
        record.ErrorCode.ToString(),
        record.ErrorMessage);

    /// <summary>
    /// Creates the event value once per record and caches it. On that first call both the value and
    /// the uploader object are retained in native storage, and EventValuesRetained records that
    /// this pair must be released. Later calls return the cached value without retaining again, so
    /// each record holds at most one retained pair.
    /// </summary>
    private Value UploadValue(WebFileUploadRecord record)
    {
        if (record.UploadValue is { } existing)
        {
            return existing;
        }

        var value = _fileUploads.Create(record);
        _vm.RetainValueForNativeStorage(value);
        _vm.RetainValueForNativeStorage(Value.Obj(record.Uploader));
        record.EventValuesRetained = true;
        record.UploadValue = value;
        return value;
    }

    /// <summary>
    /// Clears the flag before releasing, so a second call does nothing and never releases the pair
    /// twice.
    /// </summary>
    private void ReleaseUploadEventValues(WebFileUploadRecord record)
    {
        if (!record.EventValuesRetained)
        {
            return;
        }

        record.EventValuesRetained = false;
        _vm.ReleaseValueFromNativeStorage(record.UploadValue.Value);
        _vm.ReleaseValueFromNativeStorage(Value.Obj(record.Uploader));
    }

    /// <summary>
    /// The session state is checked here and again inside the callback, because the lifecycle may
    /// end or uploads may be disposed between queuing and running.
    /// </summary>
    private void PostUploadEvent(WebFileUploadRecord record, string eventName)
    {
        if (_lifecycleEnded)
        {
            return;
        }

        _vm.EnqueueCallback(vm =>
        {
            if (_lifecycleEnded || _uploadsDisposed)
            {
                return;
            }

            // The retained pair is released only after UploadFinished; earlier events leave it
            // held for the events that follow.
            var uploadValue = UploadValue(record);
            var releaseDeferred = false;
            try
            {
                // In hosted web execution the handler runs asynchronously, so the release moves
                // into its completion callback instead of the finally block below.
                if (_vm.IsHostedWebExecution || _vm.HostedWebWorkAvailable != null)
                {
                    _vm.BeginInvokeEventForHostedWeb(
                        Value.Obj(record.Uploader),
                        "FileUploader",
                        eventName,
                        new[] { uploadValue },
                        (_, _, _) =>
                        {
                            if (eventName == "UploadFinished")
                            {
                                ReleaseUploadEventValues(record);
                            }
                        },
                        CancellationToken.None);
                    // Set only after BeginInvokeEventForHostedWeb returns. If that call throws a
                    // RuntimeError, the finally block still releases the pair.
                    releaseDeferred = true;
                    return;
                }

                vm.InvokeEventForHost(
                    Value.Obj(record.Uploader),
                    "FileUploader",
                    eventName,
                    new[] { uploadValue },
                    default);
            }
            catch (RuntimeError)
            {
            }
            finally
            {
                if (eventName == "UploadFinished" && !releaseDeferred)
                {
                    ReleaseUploadEventValues(record);
                }
            }
        });
    }

    /// <summary>
    /// Safe to call more than once because the flag is checked and set under _uploadSync. Upload
    /// storage itself is disposed after the lock is released.
    /// </summary>
    private void DisposeUploads()
    {
        lock (_uploadSync)
        {
            if (_uploadsDisposed)
            {
                return;
            }

            _uploadsDisposed = true;
            foreach (var record in _uploadsById.Values)
            {
                // An IOException while closing a stream is ignored, so one bad stream does not
                // stop cleanup of the other records.
                try
                {
                    record.Stream?.Dispose();
                }
                catch (IOException)
                {
                }

                if (record.State is WebFileUploadStateValue.Pending or WebFileUploadStateValue.Uploading)
                {
                    record.State = WebFileUploadStateValue.Cancelled;
                }

                record.Hash?.Dispose();
                record.Hash = null;
                record.Stream = null;
                ReleaseUploadStorage(record);
                // The pair is released on the VM thread, directly when already there and otherwise
                // through a queued callback.
                if (_vm.IsOnVmThread)
                {
                    ReleaseUploadEventValues(record);
                }
                else
                {
                    _vm.EnqueueCallback(_ => ReleaseUploadEventValues(record));
                }
            }

            _uploadsById.Clear();
            _selections.Clear();
            UploadFinishedReady = null;
            UploadControlCancelled = null;
        }

        _uploadStorage.Dispose();
    }

    private static readonly string[] PdfResourcePrefixes = ["Resources/Files/", "Resources/", "Files/"];

    /// <summary>
    /// Walks the deployment controls depth-first, looking up each control's instance in fieldOwner
    /// by name. If that field is missing or not an object, the control and its whole subtree are
    /// skipped. Each state is added to state.result before its children, so the result is in
    /// pre-order.
    /// </summary>
    private void BuildActiveTree(
        WebDeploymentControl control,
        TelsarenInstance parent,
        TelsarenInstance fieldOwner,
        List<TelsarenInstance>? siblings,
        ref ActiveTreeState state)
    {
        if (!fieldOwner.TryGetField(control.Name, out var fieldValue) || !fieldValue.IsObject)
        {
            return;
        }

        var instance = fieldValue.AsObject;
        if (string.Equals(control.Type, "ContainerControl", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(instance.Class.Name, control.InstanceClass, StringComparison.OrdinalIgnoreCase))
        {
            throw new Telsaren.VM.RuntimeError(
                $"Container '{control.Name}' requires definition '{control.InstanceClass}', but its generated field contains '{instance.Class.Name}'.",
                Telsaren.Compiler.SourceLocation.None,
                Telsaren.VM.ErrorCategory.General);
        }

        var activeState = GetOrCreateState(instance);
        activeState.Initialise(control.Type);
        activeState.Id = control.Id;
        activeState.Name = control.Name;
        activeState.Parent = parent;
        if (control.Type == "NavigationBar")
        {
            PrepareNavigationBar(fieldOwner, control, activeState);
        }

        // Tabs and pages are set up only when the walk requests it and only once per state, so
        // earlier runtime changes are not overwritten.
        if (state.initialiseTabStructure
            && activeState.IsTabPanel
            && !activeState.TabsInitialised)
        {
            activeState.InitialiseTabs(
                control.ChildSlots.Select(slot => slot.Caption).ToArray(),
                control.ChildSlots.Select(slot => slot.Id).ToArray());
        }

        if (state.initialiseTabStructure
            && activeState.IsPagePanel
            && !activeState.PagesInitialised)
        {
            activeState.InitialisePages(control.ChildSlots.Count);
        }

        siblings?.Add(instance);
        var activeChildren = new List<TelsarenInstance>();
        activeState.SetChildren(activeChildren);
        state.result.Add(activeState);
        var activeSlotChildren = new List<IReadOnlyList<TelsarenInstance>>();
        foreach (var slot in control.ChildSlots)
        {
            var slotChildren = new List<TelsarenInstance>();
            foreach (var child in slot.Controls)
            {
                // Children of a ContainerControl are fields of the container's own instance.
                // Children of any other control are fields of the same owner. For example, a
                // button inside a panel on a form is looked up on the form.
                var childFieldOwner = control.Type == "ContainerControl" ? instance : fieldOwner;
                BuildActiveTree(child, instance, childFieldOwner, activeChildren, ref state);
                // The field is read again to fill the slot list, so a child whose field is missing
                // or not an object is left out of both the slot list and activeChildren.
                if (childFieldOwner.TryGetField(child.Name, out var childValue) && childValue.IsObject)
                {
                    slotChildren.Add(childValue.AsObject);
                }
            }

            activeSlotChildren.Add(slotChildren);
        }

        activeState.SetSlotChildren(activeSlotChildren);
    }

    /// <summary>
    /// The last update for the property wins, matched case-insensitively. When none matches,
    /// LastOrDefault yields a default tuple with a null second item, so the value falls back to the
    /// control's stored property.
    /// </summary>
    private static WebPropertyValue? PatchValue(
        string propertyName,
        ref PatchProbe probe) =>
        probe.updates
            .LastOrDefault(update => update.Item1.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            .Item2 ?? probe.state.GetProperty(propertyName);

    /// <summary>
    /// Without a horizontal scrollbar the width is capped at the column's maximum, with that cap
    /// never below 20. For example, a maximum of 15 and a request of 50 give 20. With a scrollbar
    /// the requested width passes through unchanged.
    /// </summary>
    internal static double ClampListBoxColumnResizeWidth(
        WebListBoxData data,
        WebControlState state,
        int column,
        double width)
    {
        if (!state.GetProperty("HasHorizontalScrollbar").BooleanValue)
        {
            return Math.Min(width, Math.Max(20d, data.ColumnResizeMaximumWidth(column)));
        }

        return width;
    }

    /// <summary>
    /// Holds one audio player's state. Its Id is a new GUID in 32-digit form. It starts at revision
    /// 1 with full volume and the pause action.
    /// </summary>
    private sealed class AudioState
    {
        public AudioState(TelsarenInstance instance, TelsarenInstance owner)
        {
            Instance = instance;
            Owner = owner;
            Id = Guid.NewGuid().ToString("N");
            Revision = 1;
            Volume = 1;
            Action = "pause";
        }

        public TelsarenInstance Instance { get; }
        public TelsarenInstance Owner { get; set; }
        public string Id { get; }
        public WebAudioAssetDeployment? Asset;
        public long Revision;
        public long PlayRevision;
        public long SeekRevision;
        public long ResourceRevision;
        public long LastSequence;
        public double Position;
        public double Duration;
        public double Volume;
        public bool Loop;
        public bool IsPlaying;
        public bool Retired;
        public bool Retained;
        public string Action;

        /// <summary>
        /// With no asset, both the name and the URL are empty. Otherwise the URL is /audio/
        /// followed by the asset's Sha256.
        /// </summary>
        public WebAudioPlayerState Snapshot() => new(
            Id,
            Revision,
            Asset?.LogicalName ?? "",
            Asset == null ? "" : $"/audio/{Asset.Sha256}",
            Action,
            Position,
            Volume,
            Loop,
            PlayRevision,
            SeekRevision,
            ResourceRevision);
    }

    private sealed class BarcodeScannerConfiguration
    {
        public string PreferredCameraId = "";
        public WebBarcodeScanFormat Format = WebBarcodeScanFormat.UpcA;
    }

    /// <summary>
    /// Timeout is a settable field, so it can be attached after the record is created, unlike the
    /// positional members.
    /// </summary>
    private sealed record PendingBarcodeScan(
        WebBarcodeScanShowMessage Show,
        TelsarenInstance Scanner,
        IExecutionNativeOperation Operation)
    {
        public Timer? Timeout;
    }

    /// <summary>
    /// Respond says whether a reply is sent; Admission carries the reply when there is one.
    /// </summary>
    public sealed record WebUploadBeginOutcome(
        bool Respond,
        WebUploadAdmissionMessage? Admission);

    private sealed record PreparedAdmission(
        WebFileUploadRecord Record,
        WebUploadBeginOutcome Result);

    public sealed record WebUploadChunkOutcome(
        bool Respond,
        WebUploadAckMessage? Ack);

    public sealed record WebUploadCompleteOutcome(
        bool Respond,
        WebUploadFinishedMessage? Finished);
}

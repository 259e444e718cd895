/*
 * Exposes a PDFViewer control to Telsaren programs. Each instance gets a PdfViewerState held in a
 * weak table, and a NativeWebView that shows only the page served by that state's PdfViewerServer.
 * Loads from a MemoryBlock, a project resource or a file all go through Begin, which resets the
 * state, marks it loading and arms a 30-second deadline; file bytes are read on a background task.
 * Every state change is pushed to the server as a snapshot, and the page answers with JSON
 * messages handled by Receive, which completes or fails the load and relays page, zoom and save
 * requests. Generation invalidates callbacks from an abandoned load, and Revision rejects page
 * messages built on an outdated snapshot.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Telsaren.VM;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Telsaren.StdLib.Desktop;

internal static class PdfViewerMethods
{
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes. It is enforced on MemoryBlock loads and on the file's
    /// reported length, and again while reading, where the copy loop stops as soon as the running
    /// total would exceed it.
    /// </summary>
    internal const int MaximumDocumentBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Checked only against the pageCount the page reports in its "ready" message; a count of 1,001
    /// fails the load with code 4.
    /// </summary>
    internal const int MaximumPageCount = 1000;

    /// <summary>
    /// Keyed weakly on the instance, so a state lives as long as its instance. GetState throws
    /// rather than create a state for an instance whose constructor never ran.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, PdfViewerState> States = new();
    /// <summary>
    /// Indexed by error code. Position 0 is None, and 1 to 6 follow the PDFViewerError members
    /// registered below, so Fail(4) reports the size message and the enum's TooLarge reads 4.
    /// </summary>
    private static readonly string[] Errors =
    [
        "",
        "The document is not a valid PDF.",
        "The document is encrypted and requires a password.",
        "The PDF resource or file is missing or unreadable.",
        "The document exceeds the 16 MB or 1,000 page limit.",
        "The PDF could not be loaded or displayed.",
        "The document has no supported static page presentation."
    ];

    /// <summary>
    /// Per-instance viewer model. Script setters and the page's messages both end in Publish, so
    /// the served snapshot matches the properties scripts read.
    /// </summary>
    internal sealed class PdfViewerState
    {
        internal readonly Telsaren.VM.VM Vm;
        internal readonly TelsarenInstance Instance;
        internal readonly PdfViewerServer Server = new();
        internal IExecutionNativeCallbacks? Callbacks;
        internal NativeWebView? View;
        /// <summary>
        /// Carried between calls to HTMLViewerMethods.ApplyLinuxGtkZoom, which receives the
        /// previous value and returns the one to remember.
        /// </summary>
        internal double LastAppliedLinuxGtkZoom;
        internal ControlState? ControlState;
        /// <summary>
        /// Bumped by every ResetDocument. Posted callbacks capture it and drop themselves if it has
        /// moved, and the page must echo it in each message.
        /// </summary>
        internal long Generation;
        /// <summary>
        /// Bumped by every Publish. Messages other than ready and failed must carry the current
        /// value, so a page acting on an older snapshot is ignored.
        /// </summary>
        internal long Revision;
        private Timer? _deadline;
        private CancellationTokenSource? _read;
        /// <summary>
        /// An int rather than a bool so ReleaseNative can set it once with Interlocked.Exchange;
        /// Released reads it with Volatile.Read because timer, UI and posted callbacks check it.
        /// </summary>
        private int _released;

        internal bool Released => Volatile.Read(ref _released) != 0;
        internal string ResourceName = "";
        internal string DocumentName = "";
        internal bool IsLoaded;
        internal bool IsLoading;
        internal double EffectiveZoom;
        internal int PageCount;
        internal int ErrorCode;
        internal string ErrorMessage = "";
        internal bool ShowToolbar = true;
        internal bool ShowDownloadButton = true;
        internal double Zoom = 1.0;
        /// <summary>
        /// Values 0, 1 and 2 match PDFZoomMode Custom, FitWidth and FitPage, so a new viewer starts
        /// in FitWidth.
        /// </summary>
        internal int ZoomMode = 1;
        /// <summary>
        /// -1 means no page; it becomes 0 when the page reports ready.
        /// </summary>
        internal int PageIndex = -1;
        internal byte[] Document = [];

        /// <summary>
        /// Publishes at once so the server holds a snapshot with revision 1 and no document before
        /// CreateView builds the web view.
        /// </summary>
        internal PdfViewerState(Telsaren.VM.VM vm, TelsarenInstance instance)
        {
            Vm = vm;
            Instance = instance;
            Publish();
        }

        /// <summary>
        /// Increments Revision before serialising, so the JSON carries the new value. The document
        /// bytes travel in the snapshot beside the JSON, which holds only a hasDocument flag;
        /// EffectiveZoom and ErrorCode are not sent.
        /// </summary>
        internal void Publish()
        {
            Revision++;
            Server.Publish(new PdfViewerServer.Snapshot(
                Generation,
                Document,
                JsonSerializer.SerializeToUtf8Bytes(new
                {
                    generation = Generation, revision = Revision, resource = ResourceName,
                    hasDocument = Document.Length != 0, document = DocumentName, loaded = IsLoaded,
                    loading = IsLoading, pageCount = PageCount, pageIndex = PageIndex,
                    zoom = Zoom, zoomMode = ZoomMode, toolbar = ShowToolbar,
                    download = ShowDownloadButton, message = ErrorMessage
                })));
        }

        /// <summary>
        /// Captures Generation now and posts the event through Callbacks, so an event queued for a
        /// document that has since been replaced, cleared or released never reaches the script.
        /// </summary>
        private void Fire(string name, params Value[] arguments)
        {
            var expected = Generation;
            Callbacks?.Post(_ =>
            {
                if (!Released && expected == Generation)
                    ControlMethods.FireEvent(Vm, Instance, "PDFViewer", name, arguments);
            });
        }

        /// <summary>
        /// Bumping Generation first makes every pending timer, read and posted callback of the old
        /// load stale. The names are kept; callers set or clear them.
        /// </summary>
        private void ResetDocument()
        {
            Generation++;
            _deadline?.Dispose(); _deadline = null;
            _read?.Cancel(); _read?.Dispose(); _read = null;
            Document = [];
            IsLoaded = IsLoading = false;
            PageCount = 0; PageIndex = -1; EffectiveZoom = 0; ErrorCode = 0; ErrorMessage = "";
        }

        /// <summary>
        /// Used when ResourceName is set to an empty string and by the Clear method; unlike Fail it
        /// raises no event.
        /// </summary>
        internal void Clear()
        {
            ResetDocument(); ResourceName = DocumentName = ""; Publish();
        }

        /// <summary>
        /// Shared start of every load. Each caller runs it only after its own argument checks pass,
        /// so a rejected argument leaves the current document as it was.
        /// </summary>
        private void Begin(string name, string resource = "")
        {
            if (Released) throw Invalid("The viewer has been released.");
            ResetDocument();
            DocumentName = name;
            ResourceName = resource;
            IsLoading = true;
            Publish();
            var expected = Generation;
            // Fires once after 30 seconds. If the same load is still loading, it fails with code
            // 5; a load that completed, failed or was replaced in the meantime is left alone.
            _deadline = new Timer(_ => Callbacks?.Post(__ =>
            {
                if (!Released && Generation == expected && IsLoading)
                    Fail(5);
            }), null, TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan);
        }

        internal void Load(Value data, string name)
        {
            // Empty blocks and values that are not MemoryBlocks are rejected before anything is
            // reset.
            if (Vm.MemoryBlockBridge?.TryGetBytes(data, out var bytes) != true || bytes.Length == 0)
                throw Invalid("Load requires a non-empty MemoryBlock.");
            ValidateFileName(name);
            Begin(name);
            // Oversized data still goes through Begin so the name is set, then fails with code 4
            // and raises LoadFailed.
            if (bytes.Length > MaximumDocumentBytes)
            {
                Fail(4);
                return;
            }
            // Publishing the bytes lets the page parse them; IsLoading stays true until its ready
            // or failed message arrives.
            Document = bytes.ToArray();
            Publish();
        }

        internal void LoadResource(string name, bool reload)
        {
            if (name.Length == 0) { Clear(); return; }
            // Accepts only forward-slash relative paths of at most 512 characters, such as
            // "docs/manual.pdf". "../x.pdf", "/x.pdf", "a//b.pdf", "C:x.pdf" and "a\b.pdf" are all
            // rejected.
            if (name.Length > 512 || name.Any(char.IsControl) || name.Contains('\\') ||
                name.Contains(':') || Path.IsPathRooted(name) ||
                name.Split('/').Any(part => part.Length == 0 || part is "." or ".."))
                throw Invalid("Resource names must be canonical project-relative paths.");
            var parts = name.Split('/');
            ValidateFileName(parts[^1]);
            // Only the ResourceName setter passes reload false, so assigning the current name
            // again, in any letter case, does nothing; the LoadResource method always reloads.
            if (!reload && ResourceName.Equals(name, StringComparison.OrdinalIgnoreCase)) return;
            var root = Vm.ResourceRootDirectory ?? Environment.CurrentDirectory;
            // For example, "docs/manual.pdf" resolves to root/Resources/Files/docs/manual.pdf, and
            // the document name becomes "manual.pdf".
            var path = Path.Combine(root, "Resources", "Files", name.Replace('/', Path.DirectorySeparatorChar));
            Begin(parts[^1], name);
            ReadFile(path);
        }

        internal void LoadFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw Invalid("LoadFile requires a file path.");
            string full;
            // Relative paths are resolved against the current directory; malformed ones become a
            // script-level invalid-argument error.
            try { full = Path.GetFullPath(path); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            { throw Invalid("Invalid file path."); }
            var name = Path.GetFileName(full);
            ValidateFileName(name);
            Begin(name);
            ReadFile(full);
        }

        /// <summary>
        /// Reads on a thread-pool task and returns the result through Callbacks.Post. The
        /// cancellation source is stored in _read so the next ResetDocument or ReleaseNative can
        /// stop it.
        /// </summary>
        private void ReadFile(string path)
        {
            var expected = Generation;
            _read = new CancellationTokenSource();
            var token = _read.Token;
            _ = Task.Run(async () =>
            {
                byte[] bytes = [];
                var error = 0;
                try
                {
                    await using var stream = new FileStream(
                        path, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, useAsync: true);
                    // Rejects a file already over the limit without reading it.
                    if (stream.Length > MaximumDocumentBytes)
                        error = 4;
                    else
                    {
                        using var output = new MemoryStream();
                        var buffer = new byte[8192]; int count;
                        while ((count = await stream.ReadAsync(buffer, token)) > 0)
                        {
                            // Also checked per chunk, because a file can grow after its length was
                            // read.
                            if (output.Length + count > MaximumDocumentBytes)
                            { error = 4; break; }
                            output.Write(buffer, 0, count);
                        }
                        if (error == 0) bytes = output.ToArray();
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { error = 3; }
                // Cancellation exits above without posting, because the load that wanted the bytes
                // has been replaced or released. IO and permission errors arrive here as code 3.
                Callbacks?.Post(_ =>
                {
                    // Drops the result if the load was replaced, failed by the deadline or
                    // released while reading. An empty file counts as an invalid PDF (code 1).
                    if (Released || expected != Generation || !IsLoading) return;
                    if (error != 0) Fail(error);
                    else if (bytes.Length == 0) Fail(1);
                    else { Document = bytes; Publish(); }
                });
            }, token);
        }

        /// <summary>
        /// Validates both values before changing anything; when neither changes, it returns without
        /// publishing or raising ZoomChanged. The Zoom setter passes mode 0 (Custom), and the
        /// ZoomMode setter keeps the current zoom.
        /// </summary>
        internal void SetZoom(double zoom, long mode)
        {
            if (!double.IsFinite(zoom) || zoom < 0.1 || zoom > 8.0)
                throw Invalid("Zoom must be between 0.1 and 8.0.");
            if (mode is < 0 or > 2) throw Invalid("ZoomMode requires Custom, FitWidth or FitPage.");
            if (Zoom == zoom && ZoomMode == mode) return;
            Zoom = zoom; ZoomMode = (int)mode; Publish(); Fire("ZoomChanged");
        }

        /// <summary>
        /// Page indexes are zero-based, so with PageCount 3 the valid values are 0, 1 and 2.
        /// Passing the current page raises no PageChanged.
        /// </summary>
        internal void Navigate(long page)
        {
            if (!IsLoaded || page < 0 || page >= PageCount)
                throw Invalid("PageIndex requires a loaded document and a valid zero-based page index.");
            if (PageIndex == page) return;
            PageIndex = (int)page; Publish(); Fire("PageChanged");
        }

        /// <summary>
        /// Resets first, so Fire captures the already-bumped Generation and LoadFailed is still
        /// delivered. Codes must lie within Errors, from 0 to 6.
        /// </summary>
        internal void Fail(int error)
        {
            ResetDocument();
            ErrorCode = error; ErrorMessage = Errors[error]; Publish();
            Fire("LoadFailed", Value.Int(error), Value.Str(ErrorMessage));
        }

        /// <summary>
        /// Handles messages from the viewer page of the form {name:"pdf", payload:"&lt;JSON
        /// text&gt;"}, where the payload holds kind and generation. Any malformed, mistyped or
        /// missing field is swallowed by the catch at the end, so a bad message changes nothing.
        /// </summary>
        internal void Receive(string body)
        {
            if (Released) return;
            try
            {
                using var message = JsonDocument.Parse(body);
                var root = message.RootElement;
                // A body that is itself a JSON string is unwrapped one level and handled again.
                if (root.ValueKind == JsonValueKind.String)
                {
                    Receive(root.GetString()!);
                    return;
                }
                if (root.GetProperty("name").GetString() != "pdf") return;
                using var payload = JsonDocument.Parse(root.GetProperty("payload").GetString()!);
                var p = payload.RootElement;
                // Messages about an earlier load are ignored.
                if (p.GetProperty("generation").GetInt64() != Generation) return;
                var kind = p.GetProperty("kind").GetString();
                switch (kind)
                {
                    // Out-of-range codes from the page are mapped to 5. A "failed" or "ready"
                    // message whose when-guard is false falls to default, where no inner case
                    // matches it.
                    case "failed" when IsLoading:
                        var code = p.GetProperty("code").GetInt32();
                        Fail(code is >= 1 and <= 6 ? code : 5);
                        return;
                    case "ready" when IsLoading && Document.Length != 0:
                        var pages = p.GetProperty("pageCount").GetInt32();
                        var effective = p.GetProperty("effectiveZoom").GetDouble();
                        // More than 1,000 pages fails as too large; zero pages, or a non-finite or
                        // negative effective zoom, fails as invalid.
                        if (pages > MaximumPageCount) { Fail(4); return; }
                        if (pages < 1 || !double.IsFinite(effective) || effective < 0)
                        { Fail(1); return; }
                        // Loading ends here: the deadline is disposed and the viewer starts on the
                        // first page.
                        _deadline?.Dispose(); _deadline = null;
                        IsLoading = false; IsLoaded = true; PageCount = pages; PageIndex = 0;
                        EffectiveZoom = effective; Publish(); Fire("DocumentLoaded");
                        return;
                    default:
                        // Requires a loaded document and the current Revision, so a request made
                        // on a snapshot older than the latest Publish is dropped.
                        if (!IsLoaded || p.GetProperty("revision").GetInt64() != Revision) return;
                        switch (kind)
                        {
                            case "page":
                                var page = p.GetProperty("pageIndex").GetInt64();
                                // Values are range-checked here so Navigate and SetZoom never
                                // throw for page input; both publish and raise their events only
                                // on a change.
                                if (page >= 0 && page < PageCount) Navigate(page);
                                break;
                            case "zoom":
                                var z = p.GetProperty("zoom").GetDouble();
                                var mode = p.GetProperty("zoomMode").GetInt64();
                                if (double.IsFinite(z) && z >= 0.1 && z <= 8.0 && mode is >= 0 and <= 2)
                                    SetZoom(z, mode);
                                break;
                            case "effective":
                                var value = p.GetProperty("effectiveZoom").GetDouble();
                                // EffectiveZoom is not part of the published snapshot, so it
                                // changes without Publish and only ZoomChanged is raised.
                                if (double.IsFinite(value) && value > 0 && EffectiveZoom != value)
                                { EffectiveZoom = value; Fire("ZoomChanged"); }
                                break;
                            case "save":
                                // Honoured only while both the toolbar and its download button are
                                // shown. The bytes and name are captured now, so a later load
                                // cannot change what is saved.
                                if (ShowToolbar && ShowDownloadButton)
                                {
                                    var bytes = Document;
                                    var name = DocumentName;
                                    Dispatcher.UIThread.Post(() => _ = SaveCopyAsync(bytes, name));
                                }
                                break;
                        }
                        break;
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException
                or KeyNotFoundException or FormatException or OverflowException) { }
        }

        /// <summary>
        /// Runs on the UI thread. It returns quietly when the viewer is released or has no top
        /// level, or when the picker is cancelled and file is null.
        /// </summary>
        private async Task SaveCopyAsync(byte[] bytes, string name)
        {
            try
            {
                if (Released || ControlState == null ||
                    TopLevel.GetTopLevel(ControlState.AvaloniaControl) is not { } topLevel) return;
                var file = await topLevel.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title = "Save PDF Copy",
                    SuggestedFileName = HTMLViewerDownloadPathPolicy.SanitiseSuggestedFileName(name),
                    DefaultExtension = "pdf",
                    FileTypeChoices =
                    [
                        new Avalonia.Platform.Storage.FilePickerFileType("PDF document")
                        { Patterns = ["*.pdf"] }
                    ]
                });
                if (file is null) return;
                using (file)
                {
                    await using var output = await file.OpenWriteAsync();
                    // Truncating first means an existing longer file keeps no trailing bytes past
                    // the new copy.
                    output.SetLength(0);
                    await output.WriteAsync(bytes);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Write failures show a small message window, modal to the owning window while the
                // control still has one; other exceptions are not caught here.
                var window = new Avalonia.Controls.Window
                {
                    Title = "Could not save PDF copy",
                    Width = 400, Height = 120,
                    Content = new TextBlock
                    {
                        Text = "The PDF copy could not be written to the selected location.",
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16)
                    }
                };
                if (!Released && ControlState != null &&
                    TopLevel.GetTopLevel(ControlState.AvaloniaControl) is Avalonia.Controls.Window owner)
                    await window.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Only the first call proceeds past the exchange. Timers, reads and the server are stopped
        /// on the calling thread, and the web view is torn down later on the UI thread.
        /// </summary>
        internal void ReleaseNative()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            _deadline?.Dispose();
            // The source may already have been disposed by ResetDocument before being nulled, so
            // ObjectDisposedException is ignored.
            try { _read?.Cancel(); } catch (ObjectDisposedException) { }
            Server.Dispose();
            Document = [];
            Dispatcher.UIThread.Post(() =>
            {
                if (View == null) return;
                try { View.Stop(); } catch { }
                // Detaches the view from its host Border, then disposes its platform handle except
                // on macOS.
                if (ControlState?.AvaloniaControl is Border host) host.Child = null;
                if (!OperatingSystem.IsMacOS() && View.TryGetPlatformHandle() is IDisposable platformView)
                { try { platformView.Dispose(); } catch { } }
                View = null;
            });
        }
    }

    /// <summary>
    /// Requires a bare file name of 1 to 128 characters ending in .pdf in any case, such as
    /// "Report.PDF"; slashes, backslashes and control characters are rejected.
    /// </summary>
    private static void ValidateFileName(string name)
    {
        if (name.Length is 0 or > 128 || name.Any(char.IsControl) ||
            name.IndexOfAny(['/', '\\']) >= 0 ||
            !name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            throw Invalid("Document names must be PDF file names of at most 128 characters.");
    }

    internal static PdfViewerState GetState(TelsarenInstance instance) =>
        States.GetValue(instance, _ => throw new InvalidOperationException("PDFViewer has not been constructed."));

    /// <summary>
    /// Builds PDFViewer as a subclass of the VM's Control class, declares its events and enums, and
    /// binds each property and method to the state found through GetState.
    /// </summary>
    internal static void Register(Telsaren.VM.VM vm)
    {
        vm.TryGetGlobal("Control", out var control);
        var cls = new TelsarenClass("PDFViewer", null);
        cls.InheritFrom(control.AsClass);
        foreach (var name in new[]
        { "DocumentLoaded", "LoadFailed", "PageChanged", "ZoomChanged" })
            cls.DeclareEvent(name);
        // KeyDown and KeyUp are wired to the web view in CreateView.
        foreach (var name in new[] { "KeyDown", "KeyUp", "CharacterPressed" })
            cls.DeclareEvent(name);
        vm.RegisterBuiltInClass(cls);
        // Enum member values are their positions, so PDFZoomMode matches SetZoom's 0 to 2 and
        // PDFViewerError matches the Errors table.
        RegisterEnum(vm, "PDFZoomMode", "Custom", "FitWidth", "FitPage");
        RegisterEnum(vm, "PDFViewerError", "None", "InvalidDocument", "PasswordRequired",
            "ResourceNotFound", "TooLarge", "LoadFailed", "UnsupportedDocument");
        vm.RegisterNativeMethod("PDFViewer", "Constructor", 0, static (v, args) =>
        {
            var instance = args[0].AsInstance;
            var state = new PdfViewerState(v, instance);
            state.Callbacks = v.NativeCallbacks;
            States.Add(instance, state);
            // Uses Invoke rather than Post because CreateView must set ControlState before
            // AttachWithEvents reads it on the next line.
            Dispatcher.UIThread.Invoke(() => CreateView(state));
            ControlMethods.AttachWithEvents(v, instance, state.ControlState!);
            // When the instance is finalised, the native side is released and the callbacks
            // disposed.
            v.RegisterNativeFinalizer(instance, (_, _) => { state.ReleaseNative(); state.Callbacks.Dispose(); });
            return Value.Nil;
        });
        // Assigning ResourceName loads that resource, or clears the viewer when the name is empty.
        Property(vm, "ResourceName", static s => Value.Str(s.ResourceName), static (s, v) => s.LoadResource(v.AsString, false));
        Property(vm, "ShowToolbar", static s => Value.Bool(s.ShowToolbar), static (s, v) =>
        { s.ShowToolbar = v.AsBool; s.Publish(); });
        Property(vm, "ShowDownloadButton", static s => Value.Bool(s.ShowDownloadButton), static (s, v) =>
        { s.ShowDownloadButton = v.AsBool; s.Publish(); });
        Property(vm, "Zoom", static s => Value.Dbl(s.Zoom), static (s, v) => s.SetZoom(v.AsNumber, 0));
        Property(vm, "ZoomMode", static s => Value.Int(s.ZoomMode), static (s, v) => s.SetZoom(s.Zoom, v.AsInt));
        Property(vm, "PageIndex", static s => Value.Int(s.PageIndex), static (s, v) => s.Navigate(v.AsInt));
        Property(vm, "DocumentName", static s => Value.Str(s.DocumentName));
        Property(vm, "EffectiveZoom", static s => Value.Dbl(s.EffectiveZoom));
        Property(vm, "ErrorCode", static s => Value.Int(s.ErrorCode));
        Property(vm, "ErrorMessage", static s => Value.Str(s.ErrorMessage));
        Property(vm, "IsLoaded", static s => Value.Bool(s.IsLoaded));
        Property(vm, "IsLoading", static s => Value.Bool(s.IsLoading));
        Property(vm, "PageCount", static s => Value.Int(s.PageCount));
        vm.RegisterNativeMethod("PDFViewer", "Clear", 0, static (vm, args) =>
        { GetState(args[0].AsInstance).Clear(); return Value.Nil; });
        // Load with one argument names the document "document.pdf".
        vm.RegisterNativeMethod("PDFViewer", "Load", 1, static (vm, args) =>
        { GetState(args[0].AsInstance).Load(args[1], "document.pdf"); return Value.Nil; });
        vm.RegisterNativeMethod("PDFViewer", "Load", 2, static (vm, args) =>
        { GetState(args[0].AsInstance).Load(args[1], args[2].AsString); return Value.Nil; });
        vm.RegisterNativeMethod("PDFViewer", "LoadResource", 1, static (vm, args) =>
        { GetState(args[0].AsInstance).LoadResource(args[1].AsString, true); return Value.Nil; });
        vm.RegisterNativeMethod("PDFViewer", "LoadFile", 1, static (vm, args) =>
        { GetState(args[0].AsInstance).LoadFile(args[1].AsString); return Value.Nil; });
    }

    /// <summary>
    /// Registers an abstract module whose shared properties return each member's index; for
    /// example, PDFViewerError.TooLarge returns 4.
    /// </summary>
    private static void RegisterEnum(Telsaren.VM.VM vm, string name, params string[] members)
    {
        vm.RegisterBuiltInClass(new TelsarenClass(name, null) { IsAbstract = true, IsModule = true });
        for (var i = 0; i < members.Length; i++)
        {
            // Copies the loop variable, which a for loop shares across iterations, so each getter
            // returns its own index instead of members.Length.
            var value = i;
            vm.RegisterNativeSharedProperty(name, members[i], (_, __) => Value.Int(value));
        }
    }

    /// <summary>
    /// Registers a getter for every property but a setter only when one is given, so DocumentName,
    /// ErrorCode and the other state values are read-only to scripts.
    /// </summary>
    private static void Property(Telsaren.VM.VM vm, string name, Func<PdfViewerState, Value> get, Action<PdfViewerState, Value>? set = null)
    {
        vm.RegisterNativeProperty("PDFViewer", name, (_, args) => get(GetState(args[0].AsInstance)));
        if (set != null)
            vm.RegisterNativePropertySetter("PDFViewer", name, (_, args) =>
            { set(GetState(args[0].AsInstance), args[1]); return Value.Nil; });
    }

    /// <summary>
    /// Runs on the UI thread. It builds a 400 by 480 clipped Border around a stretched
    /// NativeWebView and wires its events so the view shows only the viewer URL and reports back
    /// through Callbacks.Post.
    /// </summary>
    private static void CreateView(PdfViewerState state)
    {
        var view = new NativeWebView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        HTMLViewerMethods.PreferHeadlessWithoutDisplay(view);
        var host = new Border { Width = 400, Height = 480, Child = view, ClipToBounds = true };
        state.View = view;
        state.ControlState = new ControlState { AvaloniaControl = host, InnerControl = view };
        // Sets the message handler name for macOS WebKit, asks the Linux WPE backend for WebKitGTK
        // instead, and turns on offscreen rendering for the GTK backend.
        view.EnvironmentRequested += (_, args) =>
        {
            if (args is AppleWKWebViewEnvironmentRequestedEventArgs apple)
                apple.ScriptHandlerMessageName = "postAvWebViewMessage";
            if (args is LinuxWpeWebViewEnvironmentRequestedEventArgs wpe)
                wpe.PreferWebKitGtkInstead = true;
            if (args is GtkWebViewEnvironmentRequestedEventArgs linux)
                linux.ExperimentalOffscreen = true;
        };
        view.AdapterCreated += (_, _) =>
        {
            if (state.Released) return;
            state.LastAppliedLinuxGtkZoom = HTMLViewerMethods.ApplyLinuxGtkZoom(
                view, state.LastAppliedLinuxGtkZoom);
            // The viewer page is loaded only once the native adapter exists, and not after
            // release.
            view.Source = state.Server.ViewerUrl;
        };
        // Cancels navigation to anything other than the viewer URL; pop-up window requests are
        // marked handled so none opens.
        view.NavigationStarted += (_, args) =>
            args.Cancel = args.Request != state.Server.ViewerUrl;
        view.NewWindowRequested += (_, args) => args.Handled = true;
        view.NavigationCompleted += (_, args) =>
        {
            if (state.Released) return;
            state.LastAppliedLinuxGtkZoom = HTMLViewerMethods.ApplyLinuxGtkZoom(
                view, state.LastAppliedLinuxGtkZoom);
            // A failed page load fails a document that is still loading with code 5.
            if (!args.IsSuccess) state.Callbacks.Post(_ =>
            {
                if (state.IsLoading) state.Fail(5);
            });
        };
        view.WebMessageReceived += (_, args) =>
        {
            // Bodies that are null or longer than 4,096 characters are dropped; others are handed
            // to Receive through Callbacks.Post.
            if (args.Body is { Length: <= 4096 } body)
                state.Callbacks.Post(_ => state.Receive(body));
        };
        KeyboardMethods.WireKeyEvents(state.Vm, state.Instance, view, "KeyDown", "KeyUp");
    }

    internal static void ReleaseNativeView(TelsarenInstance instance)
    {
        // Does nothing for an instance that never got a state.
        if (States.TryGetValue(instance, out var state)) state.ReleaseNative();
    }

    /// <summary>The viewer page's text for the key in the user's locale, or the fallback where the application has none.</summary>
    internal static string Localise(ILocalisationProvider? localisation, string key, string fallback)
    {
        var name = "PDFViewer." + key;
        var text = localisation?.Localise(name, System.Globalization.CultureInfo.CurrentUICulture.Name);
        // Falls back when there is no provider, the text is empty, or the provider returned the
        // lookup name itself, such as "PDFViewer.Save" unchanged.
        return string.IsNullOrEmpty(text) || text == name ? fallback : text;
    }

    /// <summary>
    /// Builds argument errors for scripts: the message is prefixed with "PDFViewer." and carries no
    /// source location.
    /// </summary>
    private static RuntimeError Invalid(string message) =>
        new("PDFViewer." + message, Telsaren.Compiler.SourceLocation.None, ErrorCategory.InvalidArgument);
}

/*
 * Runs a verified client bytecode image for one web page inside its own VM and drives that page's
 * Canvas and ListBox handlers for the host. Create verifies the image and runs its module
 * initializer. It then creates the page instance and binds each manifest Canvas field into a
 * shared runtime context. After that, each paint or input call resets an instruction budget,
 * dispatches one event, and records metrics or a diagnostic. Script output is buffered under
 * per-callback count and byte caps until DrainOutput hands it over. A failing Canvas paint or
 * event marks the isolate faulted, and EnsureUsable then refuses further callbacks; ListBox
 * failures only record a diagnostic.
 */
using System;
using System.Linq;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.VM;

namespace Telsaren.WebCanvas.Client;

public sealed class WebCanvasClientIsolate : IDisposable
{
    private readonly VM.VM _vm;
    private readonly VM.Value _page;
    /// <summary>
    /// Maps each manifest Canvas id to the page instance's field value; Paint and InvokeEvent
    /// accept only these ids.
    /// </summary>
    private readonly Dictionary<Guid, VM.Value> _canvases;
    private readonly VM.Value _graphics;
    private readonly WebCanvasClientRuntimeRegistration _runtime;
    private readonly WebCanvasClientRuntimeContext _context;
    private readonly WebCanvasGraphicsFrameBuilder _frames;
    /// <summary>
    /// Output buffered since the last drain, with its running UTF-8 byte total beside it;
    /// CaptureOutput caps the pair at 1024 entries and 65536 bytes.
    /// </summary>
    private readonly List<WebCanvasClientOutput> _pendingOutput = new();
    private int _pendingOutputBytes;
    private bool _disposed;
    /// <summary>
    /// Set when a Canvas paint or event throws RuntimeError or InvalidOperationException;
    /// EnsureUsable then rejects every callback except DrainOutput.
    /// </summary>
    private bool _faulted;

    private WebCanvasClientIsolate(VM.VM vm, VM.Value page,
        Dictionary<Guid, VM.Value> canvases,
        WebCanvasClientRuntimeRegistration runtime,
        WebCanvasClientRuntimeContext context,
        WebCanvasGraphicsFrameBuilder frames,
        VerifiedWebCanvasClientImage image)
    {
        _vm = vm;
        _page = page;
        _canvases = canvases;
        _runtime = runtime;
        // Wraps the runtime's Graphics object once, so every paint handler receives the same value
        // as its first argument.
        _graphics = VM.Value.Obj(runtime.Graphics);
        _context = context;
        _frames = frames;
        Image = image;
    }

    public VerifiedWebCanvasClientImage Image { get; }

    public WebCanvasClientCallbackMetrics? LastMetrics { get; private set; }

    public WebCanvasClientDiagnostic? LastDiagnostic { get; private set; }

    public bool IsFaulted => _faulted;

    /// <summary>
    /// Verifies the image and resolves the page before any VM is built. The initializer and
    /// instance creation each get a fresh 10,000,000-instruction budget. Output they print is
    /// buffered in locals and copied into the isolate.
    /// </summary>
    public static WebCanvasClientIsolate Create(ReadOnlySpan<byte> imageBytes, Guid pageSourceId,
        bool allowDebugInfo,
        IReadOnlyDictionary<string, int>? assetHandles = null)
    {
        var verified = WebCanvasClientImage.Verify(imageBytes, allowDebugInfo);
        var page = verified.ResolvePage(pageSourceId);
        var frames = new WebCanvasGraphicsFrameBuilder();
        var context = new WebCanvasClientRuntimeContext(assetHandles);
        // Caps the objects the VM tracks for this isolate.
        var vm = new VM.VM { MaxTrackedObjects = 250_000 };
        var runtime = WebCanvasClientCatalog.RegisterRuntime(vm, context, frames);
        // The isolate does not exist yet, so output printed during initialisation is collected
        // here under the same limits CaptureOutput applies.
        var pendingOutput = new List<WebCanvasClientOutput>();
        int pendingOutputBytes = 0;
        Action<string> captureStandardOutput = text => CaptureOutputBeforeIsolate(text, false);
        Action<string> captureErrorOutput = text => CaptureOutputBeforeIsolate(text, true);
        void CaptureOutputBeforeIsolate(string text, bool isError)
        {
            int byteCount = Encoding.UTF8.GetByteCount(text);
            // Subtracting from the cap avoids an overflowing sum: with 65000 bytes pending, a
            // 600-byte text fails because 600 > 536.
            if (pendingOutput.Count >= 1024 || byteCount > 65536 - pendingOutputBytes)
            {
                throw new InvalidOperationException("Canvas client output exceeded its per-callback limit.");
            }

            pendingOutput.Add(new WebCanvasClientOutput(text, isError));
            pendingOutputBytes += byteCount;
        }
        vm.OnOutput += captureStandardOutput;
        vm.OnErrorOutput += captureErrorOutput;
        vm.ResetInstructionBudget(10_000_000);
        // Any result other than Ok aborts creation, rethrowing the VM's last error or a generic
        // RuntimeError without a location.
        if (vm.Execute(new VM.TelsarenClosure(verified.Function), VM.VMExecutionEntryPoint.ModuleInitializer)
            != VM.InterpretResult.Ok)
        {
            throw vm.LastError ?? new VM.RuntimeError(
                "Canvas client bytecode initialisation failed.",
                Telsaren.Compiler.SourceLocation.None);
        }
        vm.ResetInstructionBudget(10_000_000);
        var instance = vm.CreateInstanceForHost(page.EntryPoint);
        var canvases = new Dictionary<Guid, VM.Value>();
        // Every manifest Canvas must exist as an object field after the entry point's instance is
        // built, or creation fails naming the field.
        foreach (var control in page.Canvases)
        {
            if (!instance.AsObject.TryGetField(control.Name, out var value) || !value.IsObject)
            {
                throw new RuntimeError(
                    $"Web page '{page.EntryPoint}' did not initialise Canvas '{control.Name}'.",
                    Telsaren.Compiler.SourceLocation.None,
                    ErrorCategory.General);
            }
            context.Bind(control.Id, value.AsObject);
            // The control type seen by the context after binding must equal the manifest's type.
            if (context.Get(control.Id).Type != control.Type)
                throw new InvalidDataException("The client control type does not match its image manifest.");
            // Async handlers are rejected here, at creation, rather than when the event first
            // fires.
            EnsureSynchronousClientHandlers(value.AsObject, control.Type);
            canvases.Add(control.Id, value);
        }
        var isolate = new WebCanvasClientIsolate(vm, instance, canvases,
            runtime, context, frames, verified);
        // Output buffered before the isolate existed is carried over with its byte total. The
        // count and byte limits therefore span initialisation and the first callback until a
        // drain.
        isolate._pendingOutput.AddRange(pendingOutput);
        isolate._pendingOutputBytes = pendingOutputBytes;
        // The local capture handlers are swapped for the isolate's, so later output lands in
        // _pendingOutput.
        vm.OnOutput -= captureStandardOutput;
        vm.OnErrorOutput -= captureErrorOutput;
        vm.OnOutput += isolate.CaptureOutput;
        vm.OnErrorOutput += isolate.CaptureErrorOutput;
        return isolate;
    }

    public byte[] Paint(Guid canvasId)
    {
        EnsureUsable();
        LastDiagnostic = null;
        if (!_canvases.TryGetValue(canvasId, out var canvas))
            throw new ArgumentException($"Canvas '{canvasId:D}' is not part of the active page.", nameof(canvasId));

        var context = _context.Get(canvasId);
        // Read before the budget reset so the metric below is the difference across this callback.
        long before = _vm.InstructionsExecuted;
        try
        {
            // Starts a frame at the context's current size and scale; Complete or Abort must
            // follow, which the catch guarantees.
            _frames.Begin(context.Width, context.Height, context.ScaleFactor);
            _runtime.BeginFrame(context);
            context.ConsumeRefresh();
            _vm.ResetInstructionBudget(3_000_000);
            var stopwatch = Stopwatch.StartNew();
            _vm.InvokeEventForHost(canvas, "Canvas", "Paint", new[] { _graphics },
                CancellationToken.None);
            stopwatch.Stop();
            var frame = _frames.Complete();
            // The completed frame is checked before metrics are recorded, and its command count
            // feeds them.
            var frameInfo = WebCanvasGraphicsFrameBuilder.Verify(frame);
            long instructions = _vm.InstructionsExecuted - before;
            int tracked = _vm.TrackedObjectCount;
            int highWater = _vm.TrackedObjectHighWaterMark;
            // Process-wide managed heap size, not memory attributable to this callback.
            long managedBytes = GC.GetTotalMemory(false);
            LastMetrics = new WebCanvasClientCallbackMetrics(
                instructions,
                tracked,
                highWater,
                managedBytes,
                stopwatch.Elapsed.TotalMilliseconds,
                frame.Length,
                frameInfo.CommandCount);
            return frame;
        }
        catch (Exception exception) when (exception is RuntimeError or InvalidOperationException)
        {
            // Discards the partial frame, faults the isolate, and keeps a diagnostic. Non-runtime
            // errors get an empty file and zero line and column.
            _frames.Abort();
            _faulted = true;
            LastDiagnostic = exception is RuntimeError runtime
                ? ToDiagnostic(runtime)
                : new WebCanvasClientDiagnostic(exception.Message, "", 0, 0);
            throw;
        }
    }

    /// <summary>
    /// ScaleFactorChanged fires only when earlier metrics existed, the scale differs and the
    /// control is a Canvas. For example, 1 then 2 fires, while 2 then 2, or a first call, does not.
    /// </summary>
    public void SetMetrics(Guid canvasId, float width, float height, float scaleFactor)
    {
        EnsureUsable();
        var context = _context.Get(canvasId);
        bool scaleChanged = context.HasMetrics && context.ScaleFactor != scaleFactor;
        context.SetMetrics(width, height, scaleFactor);
        if (scaleChanged && context.Type == "Canvas")
            InvokeEvent(canvasId, "ScaleFactorChanged", Array.Empty<double>());
    }

    public void InvokeEvent(Guid canvasId, string eventName, IReadOnlyList<double>? arguments = null)
    {
        EnsureUsable();
        LastDiagnostic = null;
        if (!_canvases.TryGetValue(canvasId, out var canvas))
            throw new ArgumentException($"Canvas '{canvasId:D}' is not part of the active page.", nameof(canvasId));
        // Fixed arity per browser event; any other name is rejected before the VM runs.
        int arity = eventName switch
        {
            "FocusLost" or "MouseExit" or "FocusReceived" or "MouseEnter" or "ScaleFactorChanged" => 0,
            "Pressed" or "DoublePressed" => 2,
            _ => throw new ArgumentException($"Canvas event '{eventName}' is not browser-dispatchable.", nameof(eventName))
        };
        arguments ??= Array.Empty<double>();
        // Payload must match the arity, and each value must be finite and within ±1,000,000.
        // Pressed with (10, 20) passes, while NaN or 2e6 throws.
        if (arguments.Count != arity ||
            arguments.Any(argument => !double.IsFinite(argument) || Math.Abs(argument) > 1_000_000))
        {
            throw new ArgumentException($"Canvas event '{eventName}' has an invalid payload.", nameof(arguments));
        }
        try
        {
            _vm.ResetInstructionBudget(3_000_000);
            _vm.InvokeEventForHost(canvas, "Canvas", eventName,
                arguments.Select(Value.Dbl).ToArray(), CancellationToken.None);
        }
        catch (Exception exception) when (exception is RuntimeError or InvalidOperationException)
        {
            _faulted = true;
            LastDiagnostic = exception is RuntimeError runtime
                ? ToDiagnostic(runtime)
                : new WebCanvasClientDiagnostic(exception.Message, "", 0, 0);
            throw;
        }
    }

    /// <summary>
    /// Skips EnsureUsable, so status stays readable after a fault.
    /// </summary>
    public WebCanvasClientStatus GetStatus(Guid canvasId)
    {
        var context = _context.Get(canvasId);
        return new WebCanvasClientStatus(context.RefreshPending, _faulted);
    }

    public string GetMetricsJson()
    {
        return JsonSerializer.Serialize(LastMetrics, WebCanvasClientJsonContext.Default.WebCanvasClientCallbackMetrics);
    }

    public string GetDiagnosticJson()
    {
        return JsonSerializer.Serialize(LastDiagnostic, WebCanvasClientJsonContext.Default.WebCanvasClientDiagnostic);
    }

    public IReadOnlyList<WebCanvasClientOutput> DrainOutput()
    {
        // Allowed while faulted so output printed before the failure can still be collected.
        EnsureUsable(allowFaulted: true);
        if (_pendingOutput.Count == 0) return Array.Empty<WebCanvasClientOutput>();
        var outputs = _pendingOutput.ToArray();
        _pendingOutput.Clear();
        // Resetting the byte total gives the next callback the full 65536-byte allowance.
        _pendingOutputBytes = 0;
        return outputs;
    }

    public string DrainOutputJson()
    {
        return JsonSerializer.Serialize(DrainOutput().ToArray(),
            WebCanvasClientJsonContext.Default.WebCanvasClientOutputArray);
    }

    public string GetStatusJson(Guid canvasId)
    {
        return JsonSerializer.Serialize(GetStatus(canvasId), WebCanvasClientJsonContext.Default.WebCanvasClientStatus);
    }

    public void Dispose()
    {
        // A second Dispose is a no-op.
        if (_disposed) return;
        _disposed = true;
        _vm.OnOutput -= CaptureOutput;
        _vm.OnErrorOutput -= CaptureErrorOutput;
        _frames.Abort();
        _vm.Reset();
    }

    private void CaptureOutput(string text)
    {
        CaptureOutput(text, false);
    }

    private void CaptureErrorOutput(string text)
    {
        CaptureOutput(text, true);
    }

    private void CaptureOutput(string text, bool isError)
    {
        int byteCount = Encoding.UTF8.GetByteCount(text);
        // A throw here happens inside the VM's output call. In Paint or InvokeEvent, an exception
        // of either caught type then faults the isolate.
        if (_pendingOutput.Count >= 1024 || byteCount > 65536 - _pendingOutputBytes)
        {
            throw new InvalidOperationException("Canvas client output exceeded its per-callback limit.");
        }
        _pendingOutput.Add(new WebCanvasClientOutput(text, isError));
        _pendingOutputBytes += byteCount;
    }

    /// <summary>
    /// Inspects only events described as BothZeroArgument for this control type. Each handler list
    /// lives in a field named "$event_&lt;type&gt;_&lt;event&gt;", and missing or non-array fields
    /// are skipped.
    /// </summary>
    private static void EnsureSynchronousClientHandlers(VM.TelsarenInstance canvas, string type)
    {
        foreach (string eventName in WebControlApiDescriptors.Find(type).Members
            .Where(member => member.Kind == WebApiMemberKind.Event &&
                member.ExecutionSide == WebApiExecutionSide.BothZeroArgument)
            .Select(member => member.Name))
        {
            if (!canvas.TryGetField("$event_" + type + "_" + eventName, out Value handlers) ||
                !handlers.IsArray)
            {
                continue;
            }
            foreach (Value handler in handlers.AsArray)
            {
                // Bound methods and closures are checked; any other handler value yields no
                // function and is ignored.
                var function = handler.IsBoundMethod ? handler.AsBoundMethod.Method.Function :
                               handler.IsClosure ? handler.AsClosure.Function : null;
                if (function?.IsAsync == true)
                {
                    // Points the error at the handler's first source map entry, or the default
                    // location when it has none.
                    throw new RuntimeError($"Canvas {eventName} handler '{function.DisplayName}' cannot be Async.",
                        function.Chunk.SourceMap.FirstOrDefault(), ErrorCategory.General);
                }
            }
        }
    }

    private static WebCanvasClientDiagnostic ToDiagnostic(RuntimeError error)
    {
        return new WebCanvasClientDiagnostic(
            error.DiagnosticMessage,
            error.Location.File,
            error.Location.Line,
            error.Location.Column);
    }

    private void EnsureUsable(bool allowFaulted = false)
    {
        // Disposal is checked first, so a disposed isolate throws ObjectDisposedException even
        // when also faulted.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_faulted && !allowFaulted)
            throw new InvalidOperationException("The Canvas client page is faulted and cannot execute more callbacks.");
    }

    /// <summary>
    /// Replaces the ListBox view used by input and paint calls, also taking its size and scale.
    /// </summary>
    public void SetListBoxSnapshot(Guid controlId, string json)
    {
        EnsureUsable();
        var context = _context.Get(controlId);
        if (context.Type != "ListBox")
            throw new ArgumentException("This client control is not a ListBox.", nameof(controlId));
        var snapshot = WebListBoxClientSnapshot.Parse(json);
        var current = context.ListBoxSnapshot;
        // With current Revision 5 and PaintRevision 7, a snapshot of 5/7 or 4/9 is rejected and
        // 5/8 is accepted.
        if (current is not null &&
            (snapshot.Revision < current.Revision || snapshot.PaintRevision <= current.PaintRevision))
        {
            throw new ArgumentException("The ListBox drawing snapshot is stale.", nameof(json));
        }
        context.SetMetrics(snapshot.Width, snapshot.Height, snapshot.ScaleFactor);
        context.ListBoxSnapshot = snapshot;
    }

    /// <summary>
    /// Returns true only when the handler result is the boolean true. A RuntimeError records a
    /// diagnostic without faulting the isolate.
    /// </summary>
    public bool InvokeListBoxKey(Guid controlId, string eventName, string keyName)
    {
        EnsureUsable();
        if (eventName is not ("KeyDown" or "KeyUp") ||
            keyName.Length is < 1 or > 128)
        {
            throw new ArgumentException("The ListBox key event is invalid.");
        }
        var context = _context.Get(controlId);
        if (context.Type != "ListBox" || context.ListBoxSnapshot is null)
            throw new InvalidOperationException("A ListBox keyboard callback requires a current view.");
        LastDiagnostic = null;
        try
        {
            _vm.ResetInstructionBudget(3_000_000);
            var output = _vm.InvokeEventForHost(Value.Obj(context.Instance), "ListBox",
                eventName, new[] { Value.Str(keyName) }, CancellationToken.None);
            return output.IsBool && output.AsBool;
        }
        catch (RuntimeError error)
        {
            LastDiagnostic = ToDiagnostic(error);
            throw;
        }
    }

    public void InvokeListBoxInput(Guid controlId, string eventName, double x, double y,
        int button, double deltaX, double deltaY)
    {
        EnsureUsable();
        var context = _context.Get(controlId);
        if (context.Type != "ListBox" || context.ListBoxSnapshot is null)
            throw new InvalidOperationException("A ListBox input callback requires a current view.");
        Value[] arguments;
        // All four numbers are validated for every event, so zero-argument events still need
        // finite, in-range values. Button must be 0, 1 or 2.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(deltaX) || !double.IsFinite(deltaY) ||
            Math.Abs(x) > 1_000_000 || Math.Abs(y) > 1_000_000 ||
            Math.Abs(deltaX) > 1_000_000 || Math.Abs(deltaY) > 1_000_000 ||
            button is < 0 or > 2)
        {
            throw new ArgumentException("The ListBox input event is invalid.");
        }
        // Each event takes only the prefix of values it uses, such as x and y for MouseMove, or
        // all four for MouseWheel.
        arguments = eventName switch
        {
            "FocusLost" or "MouseExit" or
            "FocusReceived" or "MouseEnter" => Array.Empty<Value>(),
            "MouseDown" or "MouseUp" =>
                new[] { Value.Dbl(x), Value.Dbl(y), Value.Int(button) },
            "MouseMove" or "MouseDrag" =>
                new[] { Value.Dbl(x), Value.Dbl(y) },
            "MouseWheel" =>
                new[] { Value.Dbl(x), Value.Dbl(y), Value.Dbl(deltaX), Value.Dbl(deltaY) },
            _ => throw new ArgumentException($"ListBox event '{eventName}' is not browser-dispatchable.")
        };
        LastDiagnostic = null;
        try
        {
            _vm.ResetInstructionBudget(3_000_000);
            _vm.InvokeEventForHost(Value.Obj(context.Instance), "ListBox",
                eventName, arguments, CancellationToken.None);
        }
        catch (RuntimeError exception)
        {
            LastDiagnostic = ToDiagnostic(exception);
            throw;
        }
    }

    /// <summary>
    /// Renders two whole frames from the current snapshot, background then content, each walking
    /// every cell. It returns them with the snapshot revisions and the cells whose default text was
    /// suppressed.
    /// </summary>
    public WebListBoxClientPaintResult PaintListBox(Guid controlId)
    {
        EnsureUsable();
        var context = _context.Get(controlId);
        var snapshot = context.ListBoxSnapshot ??
            throw new InvalidOperationException("ListBox painting requires a current view.");
        var instance = Value.Obj(context.Instance);
        var suppressed = new List<WebListBoxTextSuppression>();

        // Builds one frame for one layer. Each cell runs its header or cell handler for that
        // layer, and cells without handlers are skipped.
        byte[] Layer(bool content)
        {
            _frames.Begin(snapshot.Width, snapshot.Height, snapshot.ScaleFactor);
            foreach (var cell in snapshot.Cells)
            {
                string eventName = cell.Header
                    ? (content ? "PaintHeaderContent" : "PaintHeaderBackground")
                    : (content ? "PaintCellText" : "PaintCellBackground");
                if (!context.Instance.TryGetField(Telsaren.VM.EventRuntimeNames.EventField("ListBox",
                        eventName), out Value handlers) || !handlers.IsArray ||
                    handlers.AsArray.Count == 0)
                {
                    continue;
                }
                // A cell whose row has no state entry is painted as unselected.
                var rowState = snapshot.Rows.FirstOrDefault(row => row.Index == cell.Row);
                bool selected = rowState?.Selected ?? false;
                bool hover = snapshot.HoverRow == cell.Row && snapshot.HoverColumn == cell.Column;
                bool sorted = snapshot.SortedColumnIndex == cell.Column;
                // The checkpoint precedes the clip, so a rewind removes the clip commands along
                // with anything drawn.
                var checkpoint = _frames.Mark();
                _frames.BeginCellClip(cell.X, cell.Y, cell.Width, cell.Height,
                    cell.ClipLeft, cell.ClipTop);
                // A fresh per-cell state gives the handler the cell's own size and the snapshot's
                // scale.
                var cellContext = new WebCanvasClientControlState(context.Instance);
                cellContext.SetListBoxCellMetrics(cell.Width, cell.Height, snapshot.ScaleFactor);
                _runtime.BeginFrame(cellContext);
                // Content handlers get a text origin of x 8 and y at half the cell height; a
                // 24-high cell gives y 12.
                var arguments = cell.Header
                    ? (content
                        ? new[]
                        {
                            _graphics, Value.Int(cell.Column), Value.Dbl(8),
                            Value.Dbl(cell.Height / 2), Value.Bool(sorted),
                            Value.Bool(snapshot.SortAscending), Value.Bool(hover)
                        }
                        : new[]
                        {
                            _graphics, Value.Int(cell.Column), Value.Bool(sorted),
                            Value.Bool(snapshot.SortAscending), Value.Bool(hover)
                        })
                    : (content
                        ? new[]
                        {
                            _graphics, Value.Int(cell.Row), Value.Int(cell.Column),
                            Value.Dbl(8), Value.Dbl(cell.Height / 2),
                            Value.Bool(selected), Value.Bool(hover)
                        }
                        : new[]
                        {
                            _graphics, Value.Int(cell.Row), Value.Int(cell.Column),
                            Value.Bool(selected), Value.Bool(hover)
                        });
                var result = _vm.InvokeEventForHost(instance, "ListBox",
                    eventName, arguments, CancellationToken.None);
                _frames.EndCellClip();
                // Background drawing is kept only when the handler returns true; otherwise the
                // cell's commands are rewound.
                if ((!content && (!result.IsBool || !result.AsBool)))
                    _frames.Rewind(checkpoint);
                // A content handler returning true keeps its drawing and records the cell so the
                // caller can skip its own text.
                if (content && result.IsBool && result.AsBool)
                    suppressed.Add(new WebListBoxTextSuppression(cell.Row, cell.Column, cell.Header));
            }
            return _frames.Complete();
        }

        LastDiagnostic = null;
        // One 3,000,000-instruction budget covers both layers and every cell.
        _vm.ResetInstructionBudget(3_000_000);
        try
        {
            byte[] background = Layer(false);
            byte[] content = Layer(true);
            // Refresh is consumed only after both layers succeed.
            context.ConsumeRefresh();
            return new WebListBoxClientPaintResult(snapshot.Revision, snapshot.PaintRevision,
                background, content, suppressed);
        }
        catch (Exception exception) when (exception is RuntimeError or InvalidOperationException)
        {
            // Unlike Paint, a ListBox paint failure leaves the isolate usable.
            _frames.Abort();
            LastDiagnostic = exception is RuntimeError runtime
                ? ToDiagnostic(runtime)
                : new WebCanvasClientDiagnostic(exception.Message, "", 0, 0);
            throw;
        }
    }

    /// <summary>
    /// Serialises through the ListBox context, not WebCanvasClientJsonContext.
    /// </summary>
    public string PaintListBoxJson(Guid controlId)
    {
        return JsonSerializer.Serialize(PaintListBox(controlId), WebListBoxClientJsonContext.Default.WebListBoxClientPaintResult);
    }
}

/// <summary>
/// One buffered text chunk, with IsError marking error-stream output.
/// </summary>
public readonly record struct WebCanvasClientOutput(string Text, bool IsError);

/// <summary>
/// Figures from the last successful Canvas paint; the ListBox paths leave them unchanged.
/// </summary>
public sealed record WebCanvasClientCallbackMetrics(
    long InstructionsExecuted,
    int TrackedObjects,
    int ObjectHighWaterMark,
    long ManagedBytes,
    double WallClockMilliseconds,
    int FrameBytes,
    int FrameCommands);

/// <summary>
/// Refresh flag of one control plus the isolate-wide fault flag.
/// </summary>
public sealed record WebCanvasClientStatus(bool RefreshPending, bool IsFaulted);

/// <summary>
/// File is empty and Line and Column are zero when the failure was not a RuntimeError.
/// </summary>
public sealed record WebCanvasClientDiagnostic(string Message, string File, int Line, int Column);

[JsonSourceGenerationOptions(WriteIndented = false, PropertyNamingPolicy = JsonKnownNamingPolicy.Unspecified)]
[JsonSerializable(typeof(WebCanvasClientCallbackMetrics))]
[JsonSerializable(typeof(WebCanvasClientDiagnostic))]
[JsonSerializable(typeof(WebCanvasClientOutput[]))]
[JsonSerializable(typeof(WebCanvasClientStatus))]
public sealed partial class WebCanvasClientJsonContext : JsonSerializerContext
{
}

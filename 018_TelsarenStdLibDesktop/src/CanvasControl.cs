using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The Canvas control: when it first shows, when its size changes and on Refresh, its Paint
/// handler runs on the VM thread with a Graphics, and the control draws the frame it recorded.
/// </summary>
internal sealed class CanvasControl : Control
{
    private readonly VM.VM _vm;
    private readonly TelsarenInstance _instance;
    private Size _size;
    private int _paintQueued;

    private CanvasControl(VM.VM vm, TelsarenInstance instance)
    {
        _vm = vm;
        _instance = instance;
        Width = 100;
        Height = 100;
        Focusable = false;
        ClipToBounds = true;
        ControlMethods.AllowExplicitSize(this);
    }

    /// <summary>The commands the last Paint recorded, which Render draws.</summary>
    internal IReadOnlyList<DrawCommand> Frame { get; private set; } = [];

    internal static void Register(VM.VM vm)
    {
        var canvas = new TelsarenClass("Canvas");
        vm.TryGetGlobal("Control", out var control);
        canvas.InheritFrom(control.AsClass);
        canvas.DeclareEvent("Paint");
        vm.RegisterBuiltInClass(canvas);

        vm.RegisterNativeMethod("Canvas", "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            var state = Dispatcher.UIThread.Invoke(() => new ControlState { AvaloniaControl = new CanvasControl(v, instance) });
            ControlMethods.AttachWithEvents(v, instance, state);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Canvas", "Refresh", 0, (_, args) =>
        {
            Native(args[0]).RequestPaint();
            return Value.NothingValue;
        });
        ControlMethods.RegisterProperty<CanvasControl>(vm, "Canvas", "AllowFocus", c => Value.Bool(c.Focusable),
            (c, v) => c.Focusable = ControlMethods.RequireBoolPropertyValue(v, "Canvas", "AllowFocus"));
        ControlMethods.RegisterProperty<CanvasControl>(vm, "Canvas", "AllowFocusRing", c => Value.Bool(c.FocusAdorner != null),
            (c, v) => { if (!ControlMethods.RequireBoolPropertyValue(v, "Canvas", "AllowFocusRing")) c.FocusAdorner = null; });
    }

    private static CanvasControl Native(Value receiver) => ControlMethods.Native<CanvasControl>(receiver);

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        _size = e.NewSize;
        RequestPaint();
    }

    /// <summary>Runs the Paint handler on the VM thread, once however often it is asked before it runs.</summary>
    internal void RequestPaint()
    {
        if (Interlocked.Exchange(ref _paintQueued, 1) == 1) return;
        _vm.EnqueueCallback(vm =>
        {
            Volatile.Write(ref _paintQueued, 0);
            var size = _size;
            var (graphics, recording) = GraphicsMethods.Begin(vm, size.Width, size.Height);
            ControlMethods.FireEvent(vm, _instance, "Paint", graphics);
            var frame = recording.Commands.ToArray();
            Dispatcher.UIThread.Post(() =>
            {
                Frame = frame;
                InvalidateVisual();
            });
        });
    }

    public override void Render(DrawingContext context)
    {
        // A transparent fill makes the whole canvas take the pointer.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        GraphicsMethods.Replay(context, Frame, Bounds.Size);
    }
}

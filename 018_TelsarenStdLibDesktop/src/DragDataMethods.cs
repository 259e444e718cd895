/*
 * Exposes drag and drop on Avalonia controls to scripts. Register adds an abstract DragData class
 * whose native properties read a DragState stored beside each instance in a weak table. Wire hooks
 * one control's drag events. DragEnter and DragOver capture the dragged data once per drag, run
 * the script handlers synchronously on the VM and read back AcceptDrop to set the drop effect.
 * DragLeave and Drop queue their handlers without waiting and reset the drag, and a drop that was
 * never accepted fires nothing.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Drag and drop onto a control: DragEnter and DragOver ask the control's handlers (on the VM,
/// while the drag waits) whether to accept, through the DragData's AcceptDrop; DragExit and Drop
/// follow. DragData carries the dragged files and text.
/// </summary>
internal static class DragDataMethods
{
    /// <summary>
    /// One drag's snapshot, shared by every DragData created during that drag, so AcceptDrop set in
    /// DragEnter is still seen at DragOver and Drop.
    /// </summary>
    private sealed class DragState
    {
        internal string[] Files = [];
        internal string? Text;
        internal bool AcceptDrop;
    }

    private static readonly ConditionalWeakTable<TelsarenInstance, DragState> States = new();

    internal static void Register(VM.VM vm)
    {
        var data = new TelsarenClass("DragData") { IsAbstract = true };
        if (vm.TryGetGlobal("Object", out var objectClass)) data.InheritFrom(objectClass.AsClass);
        vm.RegisterBuiltInClass(data);
        vm.RegisterNativeProperty("DragData", "HasFiles", (_, args) => Value.Bool(Require(args[0]).Files.Length > 0));
        vm.RegisterNativeProperty("DragData", "Files", (v, args) => v.CreateArray(Require(args[0]).Files.Select(Value.Str).ToList()));
        vm.RegisterNativeProperty("DragData", "HasText", (_, args) => Value.Bool(Require(args[0]).Text != null));
        vm.RegisterNativeProperty("DragData", "Text", (_, args) => Value.Str(Require(args[0]).Text ?? ""));
        vm.RegisterNativeProperty("DragData", "AcceptDrop", (_, args) => Value.Bool(Require(args[0]).AcceptDrop));
        vm.RegisterNativePropertySetter("DragData", "AcceptDrop", (_, args) =>
        {
            // The setter writes into the shared state, which is how a handler's answer reaches Ask
            // once the synchronous callback returns.
            Require(args[0]).AcceptDrop = ControlMethods.RequireBoolPropertyValue(args[1], "DragData", "AcceptDrop");
            return args[1];
        });
    }

    /// <summary>Lets the control take drops and passes each stage of a drag to its handlers; on the UI thread.</summary>
    internal static void Wire(VM.VM vm, TelsarenInstance instance, Control control)
    {
        DragDrop.SetAllowDrop(control, true);
        // Captured by the local functions and handlers, so it persists across the events of one
        // drag on this control; it is null between drags.
        DragState? current = null;
        void Ask(DragEventArgs e, string eventName)
        {
            // With no handler for this stage and nothing accepted yet, the drag is refused without
            // calling the VM.
            if (!ControlMethods.HasEventHandlers(instance, eventName) && !(current?.AcceptDrop ?? false))
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }
            // Data is captured only on the first asked event of a drag; later DragOver events
            // reuse it.
            current ??= Capture(e);
            var state = current;
            var point = e.GetPosition(control);
            // Blocks the UI thread while the VM runs the handlers, waiting up to
            // WaitForSynchronousVmCallback, with false passed as the fallback result.
            var accepted = vm.InvokeCallbackSynchronously(v =>
            {
                ControlMethods.FireEvent(v, instance, eventName, Value.Dbl(point.X), Value.Dbl(point.Y), Create(v, state));
                return state.AcceptDrop;
            }, ControlMethods.WaitForSynchronousVmCallback, false);
            e.DragEffects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }
        // Clears state left from an earlier drag, so a new drag starts unaccepted and recaptures
        // its data.
        control.AddHandler(DragDrop.DragEnterEvent, (_, e) => { current = null; Ask(e, "DragEnter"); });
        control.AddHandler(DragDrop.DragOverEvent, (_, e) => Ask(e, "DragOver"));
        control.AddHandler(DragDrop.DragLeaveEvent, (_, e) => Finish(e, "DragExit"));
        control.AddHandler(DragDrop.DropEvent, (_, e) => Finish(e, "Drop"));
        void Finish(DragEventArgs e, string eventName)
        {
            var state = current ?? Capture(e);
            current = null;
            // current is already cleared, so a refused drop ends the drag without firing Drop or
            // marking the event handled.
            if (eventName == "Drop" && !state.AcceptDrop) return;
            var point = e.GetPosition(control);
            vm.EnqueueCallback(v => ControlMethods.FireEvent(v, instance, eventName, Value.Dbl(point.X), Value.Dbl(point.Y), Create(v, state)));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Keeps only files with a local path; no file list gives an empty array, and missing text
    /// stays null.
    /// </summary>
    private static DragState Capture(DragEventArgs e) => new()
    {
        Files = e.DataTransfer.TryGetFiles()?.Select(item => item.TryGetLocalPath()).OfType<string>().ToArray() ?? [],
        Text = e.DataTransfer.TryGetText(),
    };

    private static Value Create(VM.VM vm, DragState state)
    {
        vm.TryGetGlobal("DragData", out var klass);
        var instance = new TelsarenInstance(klass.AsClass);
        vm.TrackInstance(instance);
        States.AddOrUpdate(instance, state);
        return Value.Obj(instance);
    }

    /// <summary>
    /// Any value that is not a DragData made by Create fails with a runtime error.
    /// </summary>
    private static DragState Require(Value receiver) =>
        receiver.IsObject && States.TryGetValue(receiver.AsObject, out var state)
            ? state
            : throw new RuntimeError("The drag data is not available.", SourceLocation.None);
}

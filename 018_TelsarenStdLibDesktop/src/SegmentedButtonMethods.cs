/*
 * Registers a two-value SelectionMode enum and a SegmentedButton class built on the global Control
 * class, then passes SegmentedButtonNatives.Register two callbacks. The first builds the Avalonia
 * view on the UI thread, stores its state and routes segment clicks back through the VM callback
 * queue to the model. The second snapshots the model, posts it to the view with captured icon
 * images and can queue a SelectionChanged event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>Registers the SegmentedButton class, its SelectionMode enum and the view wiring.</summary>
internal static class SegmentedButtonMethods
{
    public static void Register(VM.VM vm)
    {
        var selectionMode = new TelsarenClass("SelectionMode", (TelsarenClass?)null) { IsAbstract = true, IsEnum = true };
        selectionMode.AddDeclaredField("Single", Value.Int(0L));
        selectionMode.AddDeclaredField("Multiple", Value.Int(1L));
        vm.RegisterBuiltInClass(selectionMode);

        // Control must already be a registered global, because its class becomes the base of
        // SegmentedButton.
        vm.TryGetGlobal("Control", out Value control);
        var segmented = new TelsarenClass("SegmentedButton", (TelsarenClass?)null);
        segmented.InheritFrom(control.AsClass);
        segmented.AddDeclaredField("$segmentedTags", Value.NothingValue);
        segmented.AddDeclaredField("$segmentedIcons", Value.NothingValue);
        segmented.DeclareEvent("SelectionChanged");
        vm.RegisterBuiltInClass(segmented);

        SegmentedButtonNatives.Register(
            vm,
            (instance, model) =>
            {
                // Invoke blocks until the view exists, so the returned state can be stored and
                // wired on the calling thread.
                ControlState state = Dispatcher.UIThread.Invoke(() =>
                {
                    var view = new SegmentedButtonView { Width = 240, Height = 34 };
                    var controlState = new ControlState { AvaloniaControl = view };
                    view.Activated = (id, revision) =>
                    {
                        vm.EnqueueCallback(_ =>
                        {
                            // A click carries the revision the view was drawn from; if the view
                            // was at revision 3 but the model is now at 4, the click is dropped.
                            if (revision != model.Revision) return;
                            // Rows are matched by id rather than position, and missing or disabled
                            // rows are ignored.
                            int index = model.Rows.ToList().FindIndex(row => row.Id == id);
                            if (index < 0 || !model.Rows[index].Enabled) return;
                            model.Activate(index);
                        });
                    };
                    view.TabTargetChanged = target => ControlMethods.SetTabNavigationTarget(controlState, target);
                    return controlState;
                });
                ControlMethods.StateTable.AddOrUpdate(instance, state);
                ControlMethods.WireBaseEvents(vm, instance, state, false);
            },
            (instance, model, selectionChanged) =>
            {
                // These values are read before posting, so the UI update uses them rather than
                // whatever the model holds when the post runs.
                SegmentedButtonRow[] rows = model.Rows.ToArray();
                long revision = model.Revision;
                bool multiple = model.Multiple;
                bool equal = model.EqualSegmentWidths;
                if (ControlMethods.GetState(instance)?.AvaloniaControl is SegmentedButtonView view)
                {
                    IImage?[] images = CaptureImages(rows);
                    Dispatcher.UIThread.Post(() => view.Update(rows, multiple, equal, revision, images));
                }
                // The event is queued even when no view state exists.
                if (selectionChanged)
                {
                    vm.EnqueueCallback(_ => ControlMethods.FireEvent(vm, instance, "SelectionChanged"));
                }
            },
            value => PictureMethods.GetState(value.AsObject) != null,
            "SegmentedButton");
    }

    /// <summary>
    /// Returns one entry per row, with null where there is no icon or picture state; pending
    /// graphics are flushed before each image is taken.
    /// </summary>
    internal static IImage?[] CaptureImages(IReadOnlyList<SegmentedButtonRow> rows) =>
        Dispatcher.UIThread.Invoke(() => rows.Select<SegmentedButtonRow, IImage?>(row =>
        {
            if (row.Icon is null) return null;
            PictureState? picture = PictureMethods.GetState(row.Icon);
            if (picture is null) return null;
            PictureMethods.FlushGraphics(picture);
            return picture.GetImage();
        }).ToArray());
}

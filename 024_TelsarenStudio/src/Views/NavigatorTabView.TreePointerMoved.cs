/*
 * Turns a pending press on a navigator tree node into a drag-and-drop once the left button has
 * been held long enough and the pointer has moved far enough. It relies on the class's shared drag
 * fields (flags, source node, trigger event, press time, start point), asks the main view model
 * for a drag payload, and clears that state once the drag ends or fails.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using MainWindowViewModel = Telsaren.Studio.ViewModels.MainWindowViewModel;
using Telsaren.Studio.ViewModels;
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Telsaren.Studio.Views;

public partial class NavigatorTabView : UserControl
{
    private async void OnTreeNodePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDragPending || _isDragInProgress || _dragSourceNode == null || _tree == null)
            return;

        // If the button was released before the drag started, the pending drag is cancelled so
        // later moves are ignored.
        if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
        {
            _isDragPending = false;
            _dragSourceNode = null;
            _dragTriggerEvent = null;
            return;
        }

        // Both thresholds must pass: DragHoldMs since the press, then 5 pixels on either axis; a
        // delta of (3,6) starts a drag, (4,4) does not.
        if (Environment.TickCount64 - _dragPressTimestamp < DragHoldMs)
            return;

        var pos = e.GetPosition(_tree);
        var delta = pos - _dragStartPoint;
        if (Math.Abs(delta.X) < 5 && Math.Abs(delta.Y) < 5)
            return;

        // The flags flip before the await, so pointer moves during the drag return at the first
        // check.
        _isDragPending = false;
        _isDragInProgress = true;
        try
        {
            var vm = FindMainViewModel();
            var drag = vm?.CreateNavigatorDrag(_dragSourceNode);
            // A missing view model or a null drag both end the attempt quietly.
            if (drag == null)
            {
                _isDragInProgress = false;
                _dragSourceNode = null;
                _dragTriggerEvent = null;
                return;
            }

            var data = StudioDragData.Create(NavigatorNodeDragFormat, drag, drag.Snapshot.Serialize());
            await DragDrop.DoDragDropAsync(
                _dragTriggerEvent ?? throw new InvalidOperationException("Drag trigger event is missing."),
                data,
                DragDropEffects.Copy | DragDropEffects.Move);
        }
        catch (InvalidOperationException ex)
        {
            // Failures, including a missing trigger event, go to the status text, because the
            // caller of an async void handler cannot catch them.
            var vm = FindMainViewModel();
            if (vm != null)
                vm.StatusText = ex.Message;
        }
        finally
        {
            _isDragInProgress = false;
            _dragSourceNode = null;
            _dragTriggerEvent = null;
        }
    }
}

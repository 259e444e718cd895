/*
 * Builds click handlers that delete or import scripts, and turns a held, moved left press on the
 * tree into a drag of a node. The pointer-move handler reads drag state set elsewhere (pending
 * flag, source node, trigger event, press time, start point), starts the drag only after the hold
 * time and movement threshold pass, then clears that state.
 */
using System;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class NavigatorTabView : UserControl
{
    /// <summary>
    /// Captures the view model and one script, so each handler deletes only that script.
    /// </summary>
    private EventHandler<RoutedEventArgs> CreateRemoveHandler(MainWindowViewModel vm, SolutionIdeScript script)
        => (_, _) => vm.DeleteSolutionIdeScript(script);

    private EventHandler<RoutedEventArgs> CreateImportHandler(MainWindowViewModel vm)
        => async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is MainWindow mainWindow)
                await mainWindow.ImportSolutionIdeScriptAsync(vm);
        };

    private async void Tree_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDragPending || _isDragInProgress || _dragSourceNode is null || _tree is null)
            return;
        // If the button was released before a drag began, the pending drag is dropped.
        if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
        {
            _isDragPending = false;
            _dragSourceNode = null;
            _dragTriggerEvent = null;
            return;
        }
        if (Environment.TickCount64 - _dragPressTimestamp < DragHoldMs) return;
        var dp = e.GetPosition(_tree) - _dragStartPoint;
        // Movement under 5 pixels on both axes still counts as a click: (3,-4) returns, (6,0)
        // starts a drag.
        if (Math.Abs(dp.X) < 5 && Math.Abs(dp.Y) < 5) return;
        _isDragPending = false;
        // This is set before awaiting, so further moves during the drag return at the first check.
        _isDragInProgress = true;
        try
        {
            var vm = FindMainViewModel();
            var context = vm?.CreateNavigatorDrag(_dragSourceNode);
            if (context is null)
                return;

            var payload = context.Snapshot.Serialize();
            var dragData = StudioDragData.Create(NavigatorNodeDragFormat, context, payload);
            await DragDrop.DoDragDropAsync(
                _dragTriggerEvent ?? throw new InvalidOperationException("Drag trigger event is missing."),
                dragData,
                DragDropEffects.Copy | DragDropEffects.Move);
        }
        catch (InvalidOperationException ex)
        {
            // A missing trigger event throws here, and its message becomes the status text.
            var vm = FindMainViewModel();
            if (vm is not null)
                vm.StatusText = ex.Message;
        }
        finally
        {
            // Runs on every exit path, including a null drag context.
            _isDragInProgress = false;
            _dragSourceNode = null;
            _dragTriggerEvent = null;
        }
    }
}

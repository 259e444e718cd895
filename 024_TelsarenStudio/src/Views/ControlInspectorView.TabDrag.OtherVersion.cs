/*
 * Starts a tab drag once a pending press has been held for TabDragHoldMs and moved far enough. It
 * relies on press state set elsewhere in the class. That state and the drop highlight are reset
 * after the drag ends or throws.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ControlInspectorView : UserControl, IInspectorSectionExpansion
{
    private async void OnTabPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isTabDragPending || _tabDragSource is null) return;

        var point = e.GetCurrentPoint(this);
        // Button released before the drag began, so the pending press is dropped.
        if (!point.Properties.IsLeftButtonPressed)
        {
            ClearTabDragState();
            return;
        }

        // Require a hold duration before starting the drag
        var elapsed = Environment.TickCount64 - _tabDragPressTimestamp;
        if (elapsed < TabDragHoldMs)
            return;

        // Minimum drag threshold to avoid accidental starts
        var current = e.GetPosition(this);
        var delta = current - _tabDragStartPoint;
        // Either axis must move at least 4: a delta of (3, 2) waits, (5, 0) starts.
        if (Math.Abs(delta.X) < 4 && Math.Abs(delta.Y) < 4)
            return;

        var target = _tabDragSource;
        // Cleared before awaiting so move events during the drag exit at the first check instead
        // of starting a second drag.
        _isTabDragPending = false;

        try
        {
            var data = StudioDragData.Create(TabDragFormat, EncodeTabDragTarget(target), $"Telsaren Studio tab: {target.TabIndex}");
            var trigger = _tabDragTriggerEvent ?? throw new InvalidOperationException("Drag trigger event is missing.");
            _ = await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Move);
        }
        finally
        {
            ClearTabDragState();
            ClearTabDropHighlight();
        }
    }

}

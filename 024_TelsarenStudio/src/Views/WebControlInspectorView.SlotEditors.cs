/*
 * Builds the inspector rows for editing the slot lists of tab and page containers, and lets the
 * user reorder those rows by drag and drop. Each row stores a SlotDragTarget (control id plus slot
 * index) in the Tag of both its drag handle and its row surface. Pressing a handle records pending
 * drag state in shared fields. Holding and then moving the handle starts a drag that carries the
 * target as "guid:index" text, which rows decode on drag-over and drop. A drop counts only within
 * the same control and onto a different index; it goes to the view model's page or tab move, and
 * then the whole inspector is rebuilt.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.Views;

public partial class WebControlInspectorView : UserControl, IInspectorSectionExpansion
{
    private void AddTabCollectionEditor(WebDesignerItemViewModel control)
    {
        // The slots are copied to an array once, so the row loop and the count-based enable rules
        // below all read the same list.
        var slots = control.Model.Slots.ToArray();
        var collection = new StackPanel { Spacing = 2, Margin = new Thickness(0, 2) };

        for (int index = 0; index < slots.Length; index++)
        {
            // The loop index is copied so that each closure and drag target keeps its own row's
            // index rather than the shared loop variable.
            int tabIndex = index;
            // The same instance goes on the handle and on the row surface: pointer handlers read
            // it from the handle, and drag-over and drop handlers read it from the row.
            var rowIdentity = new SlotDragTarget(control.Id, tabIndex);
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            // The handle is hidden when there is only one tab, because there is nothing to
            // reorder.
            var dragHandle = new Border
            {
                Name = $"TabDragHandle_{tabIndex}",
                Tag = rowIdentity,
                Width = 22,
                Margin = new Thickness(0, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsVisible = slots.Length > 1,
                Cursor = new Cursor(StandardCursorType.SizeAll),
                Child = new TextBlock
                {
                    Text = "⋮",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = GetBrush("SecondaryText", Brushes.Gray)
                }
            };
            ToolTip.SetTip(dragHandle, "Drag to reorder tabs.");
            dragHandle.PointerPressed += OnSlotDragHandlePointerPressed;
            dragHandle.PointerMoved += OnSlotDragHandlePointerMoved;
            dragHandle.PointerReleased += OnSlotDragHandlePointerReleased;
            Grid.SetColumn(dragHandle, 0);
            row.Children.Add(dragHandle);

            var editor = InspectorVisualContract.CreateTextBox(slots[tabIndex].Caption);
            editor.Name = $"TabCaptionEditor_{tabIndex}";
            // The focus key is built from the slot's Id rather than its index, for example
            // "tab:<id>:caption".
            InspectorFocusScope.SetKey(editor, $"tab:{slots[tabIndex].Id}:caption");
            editor.MinWidth = 0;
            editor.HorizontalAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(editor, $"Tab {tabIndex} caption");
            // A commit renames the tab at the captured index, and a null Text is sent as an empty
            // caption; no rebuild follows a rename.
            InspectorVisualContract.AttachCollectionTextCommitHandlers(
                editor,
                () => _vm?.RenameTab(control, tabIndex, editor.Text ?? ""));
            Grid.SetColumn(editor, 1);
            row.Children.Add(editor);

            var remove = InspectorVisualContract.CreateCollectionDeleteButton("Delete this tab.", allowTransparent: false);
            remove.Name = $"DeleteTabButton_{tabIndex}";
            // The last remaining tab cannot be deleted from here, so this editor never empties the
            // container.
            remove.IsEnabled = slots.Length > 1;
            remove.Click += (_, _) =>
            {
                // The rows are rebuilt only when the view model reports success, so every row is
                // recreated with indices that match the new list.
                if (_vm?.RemoveTab(control, tabIndex) == true)
                    Rebuild();
            };
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);

            var rowSurface = new Border
            {
                Name = $"TabRow_{tabIndex}",
                Tag = rowIdentity,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                Child = row
            };
            // With a single row there is no valid drop target, so drops are turned off.
            DragDrop.SetAllowDrop(rowSurface, slots.Length > 1);
            // Direct and bubble routing let drag events raised over the handle, text box or button
            // inside the row reach this surface.
            rowSurface.AddHandler(DragDrop.DragOverEvent, OnSlotRowDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            rowSurface.AddHandler(DragDrop.DragLeaveEvent, OnSlotRowDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            rowSurface.AddHandler(DragDrop.DropEvent, OnSlotRowDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            collection.Children.Add(rowSurface);
        }

        RowsTarget.Children.Add(collection);

        // Adding is disabled once there are 16 tabs.
        var button = new Button
        {
            Name = "AddTabButton",
            Content = "+ Add Tab",
            FontSize = 11,
            Padding = new Thickness(8, 2),
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            IsEnabled = slots.Length < 16
        };
        InspectorFocusScope.SetKey(button, button.Name);
        button.Click += (_, _) => { if (_vm?.AddTab(control) == true) Rebuild(); };
        RowsTarget.Children.Add(button);
    }
    /// <summary>
    /// This mirrors the tab editor, but each page's Name is shown read-only instead of an editable
    /// caption.
    /// </summary>
    private void AddPageCollectionEditor(WebDesignerItemViewModel control)
    {
        var slots = control.Model.Slots.ToArray();
        var collection = new StackPanel { Spacing = 2, Margin = new Thickness(0, 2) };

        for (int index = 0; index < slots.Length; index++)
        {
            int pageIndex = index;
            var rowIdentity = new SlotDragTarget(control.Id, pageIndex);
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            var dragHandle = new Border
            {
                Name = $"PageDragHandle_{pageIndex}",
                Tag = rowIdentity,
                Width = 22,
                Margin = new Thickness(0, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsVisible = slots.Length > 1,
                Cursor = new Cursor(StandardCursorType.SizeAll),
                Child = new TextBlock
                {
                    Text = "⋮",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = GetBrush("SecondaryText", Brushes.Gray)
                }
            };
            ToolTip.SetTip(dragHandle, "Drag to reorder pages.");
            dragHandle.PointerPressed += OnSlotDragHandlePointerPressed;
            dragHandle.PointerMoved += OnSlotDragHandlePointerMoved;
            dragHandle.PointerReleased += OnSlotDragHandlePointerReleased;
            Grid.SetColumn(dragHandle, 0);
            row.Children.Add(dragHandle);

            var nameBlock = new TextBlock { Text = slots[pageIndex].Name, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(nameBlock, "Pages have no captions; the visible page is switched from code.");
            Grid.SetColumn(nameBlock, 1);
            row.Children.Add(nameBlock);

            var remove = InspectorVisualContract.CreateCollectionDeleteButton("Delete this page and its controls.");
            remove.Name = $"DeletePageButton_{pageIndex}";
            remove.IsEnabled = slots.Length > 1;
            remove.Click += (_, _) =>
            {
                if (_vm?.RemovePage(control, pageIndex) == true)
                    Rebuild();
            };
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);

            var rowSurface = new Border
            {
                Name = $"PageRow_{pageIndex}",
                Tag = rowIdentity,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                Child = row
            };
            // As with tabs, drops are allowed only when there is more than one page.
            DragDrop.SetAllowDrop(rowSurface, slots.Length > 1);
            rowSurface.AddHandler(DragDrop.DragOverEvent, OnSlotRowDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            rowSurface.AddHandler(DragDrop.DragLeaveEvent, OnSlotRowDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            rowSurface.AddHandler(DragDrop.DropEvent, OnSlotRowDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            collection.Children.Add(rowSurface);
        }

        RowsTarget.Children.Add(collection);

        var button = new Button
        {
            Name = "AddPageButton",
            Content = "+ Add Page",
            FontSize = 11,
            Padding = new Thickness(8, 2),
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            IsEnabled = slots.Length < 16
        };
        // The rows are rebuilt only after the view model confirms that a page was added.
        button.Click += (_, _) => { if (_vm?.AddPage(control) == true) Rebuild(); };
        RowsTarget.Children.Add(button);
    }
    private void OnSlotDragHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press on a handle tagged with a SlotDragTarget starts tracking; any
        // other press is left unhandled.
        if (sender is not Border { Tag: SlotDragTarget source } || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        _slotDragSource = source;
        // The press event is kept because DoDragDropAsync needs the pointer event that began the
        // gesture.
        _slotDragTriggerEvent = e;
        _slotDragStartPoint = e.GetPosition(this);
        _slotDragPressTimestamp = Environment.TickCount64;
        _isSlotDragPending = true;
        // The press is marked handled so the row's other elements do not react to it.
        e.Handled = true;
    }

    private async void OnSlotDragHandlePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isSlotDragPending || _slotDragSource == null ||
            !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        var current = e.GetPosition(this);
        var delta = current - _slotDragStartPoint;
        // The drag starts only when the pointer has moved at least 3 units on either axis and at
        // least 500 ms have passed since the press. For example, moving 5 units after 200 ms does
        // nothing, but the next move event after 600 ms starts the drag.
        bool thresholdExceeded = Math.Abs(delta.X) >= 3 || Math.Abs(delta.Y) >= 3;
        bool tapTimedOut = Environment.TickCount64 - _slotDragPressTimestamp >= 500;
        if (!thresholdExceeded || !tapTimedOut)
            return;

        // The pending flag is cleared before awaiting, so move events during the drag cannot start
        // a second drag.
        _isSlotDragPending = false;
        var data = new DataTransfer();
        // The payload is the source target as text, for example "<guid>:2" for the third slot.
        data.Add(DataTransferItem.Create(SlotDragFormat, EncodeSlotDragTarget(_slotDragSource)));
        try
        {
            // This awaits the end of the drag; the finally block resets the state whether the drag
            // is dropped, cancelled or throws.
            await DragDrop.DoDragDropAsync(_slotDragTriggerEvent!, data, DragDropEffects.Move);
        }
        catch (Exception ex)
        {
            // A failure to start the drag is only written to debug output, and the inspector stays
            // as it was.
            Debug.WriteLine($"Could not begin a web navigation container drag: {ex.Message}");
        }
        finally
        {
            ClearSlotDragState();
        }
    }

    /// <summary>
    /// Releasing the button before the drag starts cancels the pending gesture.
    /// </summary>
    private void OnSlotDragHandlePointerReleased(object? sender, PointerReleasedEventArgs e)
        => ClearSlotDragState();

    private void OnSlotRowDragOver(object? sender, DragEventArgs e)
    {
        // A missing or undecodable payload, a row from another control, or the source row itself
        // gives no effect and clears any highlight.
        var source = DecodeSlotDragTarget(e.DataTransfer.TryGetValue(SlotDragFormat));
        if (source == null ||
            sender is not Border { Tag: SlotDragTarget destination } border ||
            source.ControlId != destination.ControlId ||
            source.SlotIndex == destination.SlotIndex)
        {
            e.DragEffects = DragDropEffects.None;
            ClearSlotDropHighlight();
            return;
        }
        e.DragEffects = DragDropEffects.Move;
        ApplySlotDropHighlight(border);
        // The event is marked handled only when the drop would be accepted.
        e.Handled = true;
    }

    private void OnSlotRowDragLeave(object? sender, DragEventArgs e)
        => ClearSlotDropHighlight();

    private void OnSlotRowDrop(object? sender, DragEventArgs e)
    {
        // The checks from drag-over are repeated here, and the control is then found by Id in the
        // view model's control list before the move is attempted.
        var source = DecodeSlotDragTarget(e.DataTransfer.TryGetValue(SlotDragFormat));
        if (source != null &&
            sender is Border { Tag: SlotDragTarget destination } &&
            source.ControlId == destination.ControlId &&
            source.SlotIndex != destination.SlotIndex &&
            _vm?.AllControls.FirstOrDefault(candidate => candidate.Id == source.ControlId) is { } control &&
            MoveSlot(control, source.SlotIndex, destination.SlotIndex))
        {
            e.DragEffects = DragDropEffects.Move;
            Rebuild();
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }

        // On both outcomes the highlight is removed and the drop is marked handled.
        ClearSlotDropHighlight();
        e.Handled = true;
    }

    /// <summary>
    /// A type of "PagePanel", in any letter case, uses the page move; every other type uses the tab
    /// move.
    /// </summary>
    private bool MoveSlot(WebDesignerItemViewModel control, int sourceIndex, int destinationIndex) =>
        control.Type.Equals("PagePanel", StringComparison.OrdinalIgnoreCase)
            ? _vm?.MovePage(control, sourceIndex, destinationIndex) == true
            : _vm?.MoveTab(control, sourceIndex, destinationIndex) == true;

    private void ApplySlotDropHighlight(Border border)
    {
        // Only one row is highlighted at a time, so the previous row's border is reset before the
        // new one is marked.
        if (_slotDropHighlight is not null && _slotDropHighlight != border)
            _slotDropHighlight.BorderBrush = Brushes.Transparent;
        _slotDropHighlight = border;
        border.BorderBrush = GetBrush("DragDropBorder", Brushes.DodgerBlue);
    }

    private void ClearSlotDropHighlight()
    {
        if (_slotDropHighlight is not null)
            _slotDropHighlight.BorderBrush = Brushes.Transparent;
        _slotDropHighlight = null;
    }

    private void ClearSlotDragState()
    {
        _isSlotDragPending = false;
        _slotDragSource = null;
        _slotDragTriggerEvent = null;
    }

    /// <summary>
    /// The "D" format writes the Guid as hyphenated hex digits, which contain no colon, followed by
    /// ':' and the invariant index.
    /// </summary>
    private static string EncodeSlotDragTarget(SlotDragTarget target) =>
        $"{target.ControlId:D}:" +
        target.SlotIndex.ToString(CultureInfo.InvariantCulture);

    private static SlotDragTarget? DecodeSlotDragTarget(string? value)
    {
        // LastIndexOf finds the separator. A null value gives -1, and the check separator > 0 also
        // rejects a string with nothing before the colon.
        var separator = value?.LastIndexOf(':') ?? -1;
        return separator > 0 &&
               Guid.TryParse(value!.Substring(0, separator), out var id) &&
               int.TryParse(value.Substring(separator + 1), NumberStyles.None,
                   CultureInfo.InvariantCulture, out var index) &&
               index >= 0
            ? new SlotDragTarget(id, index)
            : null;
    }

    /// <summary>
    /// The brush is looked up by resource key relative to this view, and the fallback is used when
    /// the lookup does not supply one.
    /// </summary>
    private IBrush GetBrush(string key, IBrush fallback) =>
        InspectorVisualContract.GetBrush(this, key, fallback);
}

/*
 * Navigation-bar editing for the web control inspector. Nearly every action wraps a
 * WebLayoutModelEditor call in a lambda and passes it to Apply, together with the bar's Id and,
 * for item edits, the selected item's Id. The shared fields bar, selected, all, choices and picker
 * supply those Ids and the current selection. Each item's summary text block gets pointer handlers
 * that start a drag carrying a "barId/itemId" string. Its drop handler decodes that string and
 * either nests the dragged item or reorders it, depending on where the pointer lands. Part slots
 * use a separate drag path built on fields that are set when the pointer is pressed.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class WebControlInspectorView : UserControl, IInspectorSectionExpansion
{
    /// <summary>
    /// Adds a captioned button to the actions panel that runs the given action on each click;
    /// enabled controls only whether the button can be clicked.
    /// </summary>
    private void AddProfessionalActionButton(
        string caption,
        Action action,
        bool enabled = true)
    {
        var b = new Button
        {
            Content = caption,
            Margin = new Thickness(0, 3, 4, 3),
            IsEnabled = enabled
        };
        b.Click += (_, _) =>
            action();
        actions.Children.Add(b);
    }

    /// <summary>
    /// Passing a null parent Id adds the item at the bar's top level.
    /// </summary>
    private void AddNavigationItem()
    {
        Apply((code, xml) =>
            WebLayoutModelEditor.AddNavigationItem(
                code,
                xml,
                bar.Id,
                null,
                false,
                false));
    }

    /// <summary>
    /// Differs from AddNavigationItem only in the last flag passed to the editor.
    /// </summary>
    private void AddNavigationSeparator()
    {
        Apply((code, xml) =>
            WebLayoutModelEditor.AddNavigationItem(
                code,
                xml,
                bar.Id,
                null,
                false,
                true));
    }

    /// <summary>
    /// Uses selected.Id as the parent, so an item must be selected before this is called.
    /// </summary>
    private void AddChildNavigationItem()
    {
        Apply((code, xml) =>
            WebLayoutModelEditor.AddNavigationItem(
                code,
                xml,
                bar.Id,
                selected.Id,
                false,
                false));
    }

    private void AddPeerNavigationItem()
    {
        Apply((code, xml) =>
        {
            // A top-level or missing selection gives a null parent, so the peer is added at top
            // level. Otherwise the parent is the first entry in all whose Children holds the
            // selection, and First throws if no entry does.
            var nestedParent = selected == null || bar.NavigationItems.Contains(selected)
                ? (Guid?)null
                : all.First(parent => parent.Children.Contains(selected)).Id;

            return WebLayoutModelEditor.AddNavigationItem(
                code,
                xml,
                bar.Id,
                nestedParent,
                true,
                false);
        });
    }

    private void DeleteNavigationItem()
    {
        Apply((code, xml) =>
            WebLayoutModelEditor.DeleteNavigationItem(
                code,
                xml,
                bar.Id,
                selected.Id));
    }

    private bool ContainsSelectedNavigationItem(WebNavigationBarItemModel item) =>
        item.Children.Contains(selected);

    /// <summary>
    /// Builds a picker label as parent text, " / ", item text and name. For example, "Products /
    /// Shoes (nav2)". A top-level item has no parent, so the null text and the empty separator
    /// concatenate to nothing and give "Home (nav1)".
    /// </summary>
    private (Guid?, string) NavigationChoice(WebNavigationBarItemModel item) =>
        ((Guid?)item.Id,
            all.FirstOrDefault(parent => parent.Children.Contains(item))?.Text +
            (bar.NavigationItems.Contains(item) ? "" : " / ") +
            item.Text +
            $" ({item.Name})");

    private bool IsSelectedNavigationChoice((Guid?, string) choice) =>
        choice.Item1 == bar.SelectedNavigationItemId;

    private void HandleNavigationPickerSelectionChanged(
        object? sender,
        SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the picker has no selection, and indexing choices with it would
        // throw.
        if (picker.SelectedIndex < 0)
            return;

        Apply((code, xml) =>
            WebLayoutModelEditor.SelectNavigationItem(
                code,
                xml,
                bar.Id,
                choices[picker.SelectedIndex].Item1));
    }

    /// <summary>
    /// Every property setter below goes through here, so each edit targets whatever selected points
    /// to when Apply runs the lambda.
    /// </summary>
    private void Commit(Action<WebNavigationBarItemModel> change) =>
        Apply((code, xml) =>
            WebLayoutModelEditor.UpdateNavigationItem(
                code, xml, bar.Id, selected.Id, change));

    private void SetNavigationItemName(string value) =>
        Commit(item => item.Name = value);

    private void SetNavigationItemVisible(bool value) =>
        Commit(item => item.Visible = value);

    private void SetNavigationItemEnabled(bool value) =>
        Commit(item => item.Enabled = value);

    private void SetNavigationItemTag(string value) =>
        Commit(item => item.Tag = value);

    private void SetNavigationItemText(string value) =>
        Commit(item => item.Text = value);

    private void SetNavigationItemURL(string value) =>
        Commit(item => item.URL = value);

    private void SetNavigationItemAccessibleName(string value) =>
        Commit(item => item.AccessibleName = value);

    private void HandleNavigationSymbolSelected(
        object? sender,
        SystemSymbolSelectedEventArgs args) =>
        Commit(item => item.Symbol = args.Symbol);

    private void SetNavigationItemOpenInNewTab(bool value) =>
        Commit(item => item.OpenInNewTab = value);

    private void HandleSetTargetPageSourceClicked(
        object? sender,
        RoutedEventArgs e)
    {
        // The out value is discarded, and this handler shows no error text.
        _vm.OpenNavigationActionHandler(
            bar.Id,
            selected.Id,
            out _);
    }

    /// <summary>
    /// Page source Ids are compared case-insensitively against the selected item's target.
    /// </summary>
    private bool IsSelectedPageChoice((string, string) choice) =>
        choice.Item1.Equals(
            selected.TargetWebPageSourceId,
            StringComparison.OrdinalIgnoreCase);

    private void AttachTargetPagePicker(
        ComboBox targetPage,
        (string, string)[] pageChoices)
    {
        targetPage.SelectionChanged += (_, _) =>
        {
            // Skips the -1 index raised when the combo box selection is cleared.
            if (targetPage.SelectedIndex < 0) return;
            _vm.SetNavigationPageDestination(
                bar.Id,
                selected.Id,
                pageChoices[targetPage.SelectedIndex].Item1,
                out string message);
            // A null message hides the error text, and any other value shows it.
            error.Text = message;
            error.IsVisible = message != null;
        };
    }

    private void AttachNavigationItemDrag(
        TextBlock summary,
        WebNavigationBarItemModel item)
    {
        // The press event is kept because DoDragDropAsync needs the triggering pointer event, not
        // just a position.
        PointerPressedEventArgs? trigger = null;
        var start = default(Point);

        summary.PointerPressed += (_, args) =>
        {
            if (args.GetCurrentPoint(summary).Properties.IsLeftButtonPressed)
            {
                trigger = args;
                start = args.GetPosition(summary);
            }
        };

        summary.PointerReleased += (_, _) =>
            trigger = null;

        summary.PointerMoved += async (_, args) =>
        {
            if (trigger == null ||
                !args.GetCurrentPoint(summary).Properties.IsLeftButtonPressed)
                return;

            // Movement under 5 pixels on both axes counts as a click, not a drag.
            if (Math.Abs(args.GetPosition(summary).X - start.X) < 5 &&
                Math.Abs(args.GetPosition(summary).Y - start.Y) < 5)
                return;

            // The trigger is cleared before awaiting so that later moves during the drag cannot
            // start a second one.
            var pressed = trigger;
            trigger = null;
            await DragDrop.DoDragDropAsync(
                pressed,
                StudioDragData.Create<string>(
                    NavigationDragFormat,
                    $"{bar.Id:D}/{item.Id:D}",
                    item.Name),
                DragDropEffects.Move);
        };

        summary.AddHandler(DragDrop.DropEvent, (_, args) =>
        {
            var parts = args.DataTransfer
                .TryGetValue<string>(NavigationDragFormat)
                ?.Split('/');
            // Rejects data that is not exactly two parts, that comes from a different bar, or
            // whose item Id is not a valid Guid.
            if (parts == null ||
                parts.Length != 2 ||
                parts[0] != bar.Id.ToString("D") ||
                !Guid.TryParse(parts[1], out var source))
                return;

            var y = args.GetPosition(summary).Y;
            var parent = all.FirstOrDefault(candidate =>
                candidate.Children.Any(child => child.Id == item.Id));
            // Dropping an item onto its own summary does nothing.
            if (source == item.Id)
                return;

            // A drop in the middle half of the row nests the source under this item. This happens
            // only if the item is top-level, is not a separator or action, and has no target page.
            if (y > summary.Bounds.Height / 4 &&
                y < summary.Bounds.Height * 3 / 4 &&
                parent == null &&
                !item.IsSeparator &&
                !item.IsAction &&
                item.TargetWebPageSourceId.Length == 0)
            {
                // The new index is the end of the child list, minus one if the source is already a
                // child. For example, with 3 children including the source, the index is 2, which
                // accounts for the shift once the source is removed.
                Apply((code, xml) =>
                    WebLayoutModelEditor.MoveNavigationItem(
                        code,
                        xml,
                        bar.Id,
                        source,
                        item.Id,
                        item.Children.Count -
                            (item.Children.Any(child => child.Id == source) ? 1 : 0)));
            }
            else
            {
                // Otherwise the source is reordered among this item's siblings, before it for the
                // upper half and after it for the lower half.
                var siblings = parent?.Children ?? bar.NavigationItems;
                var index = siblings.IndexOf(item) +
                    (y >= summary.Bounds.Height / 2 ? 1 : 0);
                var current = siblings.FindIndex(candidate => candidate.Id == source);
                // Removing the source from earlier in the same list shifts later slots down. For
                // example, in [A,B,C], dropping A below C gives 3, which is reduced to 2.
                if (current >= 0 && current < index)
                    index--;
                Apply((code, xml) =>
                    WebLayoutModelEditor.MoveNavigationItem(
                        code,
                        xml,
                        bar.Id,
                        source,
                        parent?.Id,
                        index));
            }

            // Handled is set only when a move was applied, and rejected drops return before
            // reaching this.
            args.Handled = true;
        });
    }

    /// <summary>
    /// Targets the slot one before index in the same parent, and no bounds check is made here.
    /// </summary>
    private void MoveNavigationItemUp(
        WebNavigationBarItemModel? parent,
        int index)
    {
        Apply((code, xml) =>
            WebLayoutModelEditor.MoveNavigationItem(
                code,
                xml,
                bar.Id,
                selected.Id,
                parent?.Id,
                index - 1));
    }

    private void MoveNavigationItemDown(
        WebNavigationBarItemModel? parent,
        int index)
    {
        Apply((code, xml) =>
            WebLayoutModelEditor.MoveNavigationItem(
                code,
                xml,
                bar.Id,
                selected.Id,
                parent?.Id,
                index + 1));
    }

    /// <summary>
    /// Indenting makes the selection the last child of the previous sibling.
    /// </summary>
    private void IndentNavigationItem(WebNavigationBarItemModel previous)
    {
        Apply((code, xml) =>
            WebLayoutModelEditor.MoveNavigationItem(
                code,
                xml,
                bar.Id,
                selected.Id,
                previous.Id,
                previous.Children.Count));
    }

    /// <summary>
    /// Outdenting places the selection at top level, directly after its former parent.
    /// </summary>
    private void OutdentNavigationItem(WebNavigationBarItemModel parent)
    {
        Apply((code, xml) =>
            WebLayoutModelEditor.MoveNavigationItem(
                code,
                xml,
                bar.Id,
                selected.Id,
                null,
                bar.NavigationItems.IndexOf(parent) + 1));
    }

    /// <summary>
    /// The pending flag, source, press time and start point are set elsewhere when a slot is
    /// pressed. This handler only turns that press into a drag.
    /// </summary>
    private async void HandlePartPointerMoved(object? sender, PointerEventArgs e)
    {
        var d = default(SlotDragTarget);
        if (!_isSlotDragPending || _slotDragSource == null)
            return;
        // Releasing the button before the drag starts cancels the pending drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            ClearSlotDragState();
            return;
        }

        // The button must be held for SlotDragHoldMs milliseconds, measured with
        // Environment.TickCount64, before any movement counts.
        if (Environment.TickCount64 - _slotDragPressTimestamp < SlotDragHoldMs)
            return;

        var delta = e.GetPosition(this) - _slotDragStartPoint;
        if (Math.Abs(delta.X) < 4 &&
            Math.Abs(delta.Y) < 4)
            return;

        d = _slotDragSource;
        // Pending is cleared before the await so that further pointer moves cannot start another
        // drag while this one runs.
        _isSlotDragPending = false;

        try
        {
            var data = StudioDragData.Create(
                SlotDragFormat,
                EncodeSlotDragTarget(d),
                $"Telsaren Studio Web tab: {d.SlotIndex}");
            // A missing trigger event throws, but the finally block still clears the drag state
            // and the drop highlight.
            await DragDrop.DoDragDropAsync(
                _slotDragTriggerEvent ??
                    throw new InvalidOperationException(
                        "Drag trigger event is missing."),
                data,
                DragDropEffects.Move);
        }
        finally
        {
            ClearSlotDragState();
            ClearSlotDropHighlight();
        }
    }
}

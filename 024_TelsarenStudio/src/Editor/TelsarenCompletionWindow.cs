/*
 * Extends AvaloniaEdit's completion window so that the window and its single description popup
 * render in the overlay layer. After each change of selection in the completion list, an open
 * popup is re-anchored to the list, placed 2 units to the side and vertically at the selected row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Editing;
using System.Linq;
using AvaloniaControl = Avalonia.Controls;

namespace Telsaren.Studio.Editor;

internal sealed class TelsarenCompletionWindow : CompletionWindow
{
    private readonly Popup _descriptionPopup;

    public TelsarenCompletionWindow(TextArea textArea) : base(textArea)
    {
        ShouldUseOverlayLayer = true;
        // Single throws unless the window's logical tree holds exactly one Popup.
        _descriptionPopup = this.GetLogicalDescendants().OfType<Popup>().Single();
        _descriptionPopup.ShouldUseOverlayLayer = true;
        CompletionList.SelectionChanged += RetargetDescriptionPopup;
    }

    private void RetargetDescriptionPopup(object? sender, SelectionChangedEventArgs e)
    {
        // A closed popup is left alone, so only an open one is moved.
        if (!_descriptionPopup.IsOpen)
        {
            return;
        }

        _descriptionPopup.PlacementTarget = CompletionList;
        _descriptionPopup.HorizontalOffset = 2;
        _descriptionPopup.VerticalOffset = SelectedItemYWithinList();
    }

    private double SelectedItemYWithinList()
    {
        var listBox = CompletionList.ListBox;
        var selectedIndex = listBox.SelectedIndex;
        // Falls back to 0 when nothing is selected, no container exists for the index, or the
        // point cannot be translated into list coordinates.
        if (selectedIndex >= 0 &&
            listBox.ContainerFromIndex(selectedIndex) is { } itemControl &&
            itemControl.TranslatePoint(default, CompletionList) is { } itemPoint)
        {
            return itemPoint.Y;
        }

        return 0;
    }
}

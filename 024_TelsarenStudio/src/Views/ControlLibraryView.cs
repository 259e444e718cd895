using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Telsaren.Mobile.Layout;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The control library of the designers' sidebars: the controls the page designer in the
/// DataContext (or of the tab in it), or the tab's window or container, can add. Double-clicking one (or Enter) adds it at the designer's
/// insertion point; dragging one onto the page or window drops it where it lands.
/// </summary>
internal sealed class ControlLibraryView : UserControl
{
    private const double DragThreshold = 4;
    internal static readonly DataFormat<string> ControlTypeDragFormat =
        DataFormat.CreateInProcessFormat<string>("dev.telsaren.designer.controltype");

    private readonly ListBox _list = new();
    private PointerPressedEventArgs? _dragTrigger;
    private Point _dragStart;

    public ControlLibraryView()
    {
        Content = _list;
        _list.DoubleTapped += (_, _) => AddSelected();
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && AddSelected()) e.Handled = true;
        };
        _list.AddHandler(PointerPressedEvent, (_, e) =>
        {
            _dragTrigger = e.GetCurrentPoint(_list).Properties.IsLeftButtonPressed ? e : null;
            _dragStart = e.GetPosition(_list);
        }, handledEventsToo: true);
        _list.AddHandler(PointerReleasedEvent, (_, _) => _dragTrigger = null, handledEventsToo: true);
        _list.PointerMoved += async (_, e) =>
        {
            if (_dragTrigger is not { } trigger || _list.SelectedItem is not string type) return;
            var moved = e.GetPosition(_list) - _dragStart;
            if (Math.Abs(moved.X) < DragThreshold && Math.Abs(moved.Y) < DragThreshold) return;
            _dragTrigger = null;
            await DragDrop.DoDragDropAsync(trigger,
                StudioDragData.Create(ControlTypeDragFormat, type, "Telsaren control: " + type),
                DragDropEffects.Copy);
        };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        _list.ItemsSource = ControlTypes(Designer);
    }

    /// <summary>
    /// The designer: the DataContext itself, or the page designer of the tab it is, or the tab
    /// itself when it designs a window or container.
    /// </summary>
    private object? Designer => DataContext is ItemTabViewModel tab
        ? (object?)tab.WebDesigner ?? tab.MobileDesigner ?? (tab.IsDesignerLayoutFile ? (object)tab : null)
        : DataContext;

    private static IReadOnlyList<string> ControlTypes(object? designer) => designer switch
    {
        WebPageDesignerViewModel => WebControlDescriptors.PaletteControls.Select(descriptor => descriptor.TypeName).ToArray(),
        MobilePageDesignerViewModel => Enum.GetNames<MobileLayoutControlType>(),
        ItemTabViewModel => DesignerControlViewModel.BuiltInControlTypes.ToArray(),
        _ => [],
    };

    private bool AddSelected() => _list.SelectedItem is string type && Designer switch
    {
        WebPageDesignerViewModel web => web.AddControl(type),
        MobilePageDesignerViewModel mobile => mobile.AddControl(type),
        ItemTabViewModel window => window.AddDesignerLibraryControl(type),
        _ => false,
    };
}

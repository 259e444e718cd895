using System;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Telsaren.Studio.Controls;

/// <summary>
/// An inspector row that picks a system symbol by name: a caption (above, to the left, or
/// hidden) beside a <see cref="SystemSymbolCombobox"/>. Choosing a symbol raises
/// SelectionConfirmed; setting Symbol shows it without raising the event.
/// </summary>
public class SystemSymbolInspectorField : UserControl
{
    private readonly TextBlock _caption = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly SystemSymbolCombobox _picker = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Grid _layout = new();
    private SystemSymbolLabelPlacement _labelPlacement;
    private string _symbol = "None";

    public SystemSymbolInspectorField()
    {
        _picker.SymbolSelected += (_, args) =>
        {
            _symbol = args.Symbol;
            SelectionConfirmed?.Invoke(this, args);
        };
        _layout.Children.Add(_caption);
        _layout.Children.Add(_picker);
        Content = _layout;
        Arrange();
        _picker.Select(_symbol);
    }

    public event EventHandler<SystemSymbolSelectedEventArgs>? SelectionConfirmed;

    public string Label
    {
        get => _caption.Text ?? "";
        set => _caption.Text = value;
    }

    public SystemSymbolLabelPlacement LabelPlacement
    {
        get => _labelPlacement;
        set { _labelPlacement = value; Arrange(); }
    }

    public string Symbol
    {
        get => _symbol;
        set { _symbol = value ?? "None"; _picker.Select(_symbol); }
    }

    // Whether the symbol list is open; callers close it after handling a choice.
    public bool IsPickerOpen
    {
        get => _picker.IsDropDownOpen;
        set => _picker.IsDropDownOpen = value;
    }

    private void Arrange()
    {
        _layout.RowDefinitions.Clear();
        _layout.ColumnDefinitions.Clear();
        _caption.IsVisible = _labelPlacement != SystemSymbolLabelPlacement.Hidden;
        if (_labelPlacement == SystemSymbolLabelPlacement.Left)
        {
            _layout.ColumnDefinitions = new ColumnDefinitions("Auto,*");
            _caption.Margin = new(0, 0, 6, 0);
            Grid.SetRow(_picker, 0);
            Grid.SetColumn(_picker, 1);
        }
        else
        {
            _layout.RowDefinitions = new RowDefinitions("Auto,Auto");
            _caption.Margin = new(0, 0, 0, 2);
            Grid.SetColumn(_picker, 0);
            Grid.SetRow(_picker, 1);
        }
    }
}

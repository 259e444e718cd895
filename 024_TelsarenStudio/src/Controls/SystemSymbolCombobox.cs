using System;
using System.Linq;
using Avalonia.Controls;
using Telsaren.Compiler;

namespace Telsaren.Studio.Controls;

/// <summary>The symbol the user chose in a system-symbol box.</summary>
public sealed class SystemSymbolSelectedEventArgs(string symbol) : EventArgs
{
    public string Symbol { get; } = symbol;
}

/// <summary>
/// A drop-down of the built-in system symbols by name. Choosing one raises SymbolSelected;
/// Select shows a symbol without raising it.
/// </summary>
public class SystemSymbolCombobox : ComboBox
{
    private bool _selecting;

    public SystemSymbolCombobox()
    {
        ItemsSource = SystemSymbolRegistry.All.Select(definition => definition.Name).ToArray();
        SelectionChanged += (_, _) =>
        {
            if (!_selecting && SelectedItem is string symbol)
                SymbolSelected?.Invoke(this, new SystemSymbolSelectedEventArgs(symbol));
        };
    }

    protected override Type StyleKeyOverride => typeof(ComboBox);

    public event EventHandler<SystemSymbolSelectedEventArgs>? SymbolSelected;

    /// <summary>Shows the named symbol (matched without regard to case); an unknown name shows none.</summary>
    public void Select(string? symbol)
    {
        _selecting = true;
        try
        {
            SelectedItem = SystemSymbolRegistry.TryGetDefinition(symbol ?? "", out var definition)
                ? definition.Name
                : null;
        }
        finally { _selecting = false; }
    }
}

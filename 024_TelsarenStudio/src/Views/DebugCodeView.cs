using System.Threading.Tasks;
using Avalonia.Input.Platform;
using Avalonia.Controls;

namespace Telsaren.Studio.Views;

/// <summary>
/// The code pane of the debugger tab, shown by the main window. Plainest working form: read-only,
/// selectable text; Copy puts the selection on the clipboard.
/// </summary>
public class DebugCodeView : UserControl
{
    private readonly SelectableTextBlock _text = new() { FontFamily = new Avalonia.Media.FontFamily("monospace"), Margin = new Avalonia.Thickness(6) };

    public DebugCodeView()
    {
        Content = new ScrollViewer { Content = _text };
    }

    public string? Text
    {
        get => _text.Text;
        set => _text.Text = value;
    }

    internal async Task<bool> CopySelectionAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        var selected = _text.SelectedText;
        if (clipboard is null || string.IsNullOrEmpty(selected))
            return false;
        await clipboard.SetTextAsync(selected);
        return true;
    }
}

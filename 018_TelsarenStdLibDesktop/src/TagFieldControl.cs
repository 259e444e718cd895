using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The view of a TagField: its tags as chips in a row, followed by the editor where the next tag
/// is typed.
/// </summary>
internal sealed class TagFieldControl : Border
{
    private readonly WrapPanel _tags = new() { Orientation = Orientation.Horizontal };

    public TagFieldControl()
    {
        Editor = new TextBox { MinWidth = 60, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        _tags.Children.Add(Editor);
        Child = _tags;
    }

    internal TextBox Editor { get; }

    /// <summary>Replaces the chips with one for each tag, in order.</summary>
    internal void ResetTags(IEnumerable<string> tags)
    {
        _tags.Children.Clear();
        foreach (var tag in tags)
        {
            _tags.Children.Add(new Border
            {
                Margin = new Thickness(2),
                Padding = new Thickness(6, 2),
                CornerRadius = new CornerRadius(8),
                Background = Brushes.LightGray,
                Child = new TextBlock { Text = tag, VerticalAlignment = VerticalAlignment.Center },
            });
        }
        _tags.Children.Add(Editor);
    }
}

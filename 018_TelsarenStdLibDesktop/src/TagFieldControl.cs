using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The view of a TagField: its tags as chips in a row, followed by the editor where the next tag
/// is typed. Enter (or a comma) ends a typed tag, Backspace in the empty editor removes the last
/// one, and a chip's close button removes it.
/// </summary>
internal sealed class TagFieldControl : Border
{
    private readonly WrapPanel _tags = new() { Orientation = Orientation.Horizontal };
    private readonly ScrollViewer _scroller;
    private List<string> _texts = [];

    public TagFieldControl()
    {
        Editor = new TextBox { MinWidth = 60, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        _tags.Children.Add(Editor);
        _scroller = new ScrollViewer { Content = _tags, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Child = _scroller;
        // On the way in: the editor itself handles Backspace before a KeyDown handler would see it.
        Editor.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter) { Commit(Editor.Text ?? ""); e.Handled = true; }
            else if (e.Key == Key.Back && string.IsNullOrEmpty(Editor.Text) && _texts.Count > 0 && !Editor.IsReadOnly) RemoveRequested?.Invoke(_texts.Count - 1, false);
        }, RoutingStrategies.Tunnel);
        // A press anywhere in the field puts the caret in the editor.
        PointerPressed += (_, _) => Editor.Focus();
        Editor.TextChanged += (_, _) =>
        {
            if (ParseOnComma && Editor.Text?.Contains(',') == true) Commit(Editor.Text);
        };
    }

    internal TextBox Editor { get; }

    internal IReadOnlyList<string> Texts => _texts;

    internal bool TagsHaveCloseButton { get; set; } = true;
    internal bool ParseOnComma { get; set; } = true;
    internal IBrush TagBackground { get; set; } = Brushes.LightGray;
    internal IBrush? TagForeground { get; set; }

    /// <summary>Whether the chips wrap onto more lines, or stay on one that scrolls.</summary>
    internal bool Multiline
    {
        get => _scroller.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled;
        set
        {
            _scroller.HorizontalScrollBarVisibility = value ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden;
            _scroller.VerticalScrollBarVisibility = value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        }
    }

    /// <summary>The texts the user typed as new tags, in order.</summary>
    internal event Action<IReadOnlyList<string>>? TagsTyped;

    /// <summary>The user asked to remove the tag at the index: by its close button (true) or by Backspace.</summary>
    internal event Action<int, bool>? RemoveRequested;

    /// <summary>The user pressed the tag at the index.</summary>
    internal event Action<int>? TagPressed;

    private void Commit(string text)
    {
        Editor.Text = "";
        var typed = (ParseOnComma ? text.Split(',') : [text]).Select(part => part.Trim()).Where(part => part.Length > 0).ToList();
        if (typed.Count > 0) TagsTyped?.Invoke(typed);
    }

    /// <summary>Replaces the chips with one for each tag, in order; the editor stays after them, keeping its focus.</summary>
    internal void ResetTags(IEnumerable<string> tags)
    {
        _texts = tags.ToList();
        while (_tags.Children.Count > 1) _tags.Children.RemoveAt(0);
        for (var index = 0; index < _texts.Count; index++)
        {
            var at = index;
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
            var text = new TextBlock { Text = _texts[index], VerticalAlignment = VerticalAlignment.Center };
            if (TagForeground != null) text.Foreground = TagForeground;
            row.Children.Add(text);
            if (TagsHaveCloseButton && !Editor.IsReadOnly)
            {
                var close = new Button { Content = "×", Padding = new Thickness(2, 0), MinHeight = 0, MinWidth = 0, Background = Brushes.Transparent };
                if (TagForeground != null) close.Foreground = TagForeground;
                close.Click += (_, _) => RemoveRequested?.Invoke(at, true);
                row.Children.Add(close);
            }
            var chip = new Border
            {
                Margin = new Thickness(2),
                Padding = new Thickness(6, 2),
                CornerRadius = new CornerRadius(8),
                Background = TagBackground,
                Child = row,
            };
            chip.PointerReleased += (_, _) => TagPressed?.Invoke(at);
            _tags.Children.Insert(index, chip);
        }
    }
}

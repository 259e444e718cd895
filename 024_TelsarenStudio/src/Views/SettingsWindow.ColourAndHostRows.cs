/*
 * Builds an editable row for one remote target and keeps the preferences in sync with it. Each
 * edit writes back to the shared RemoteTarget and saves all preferences unless _suppressSave is
 * set. Remove deletes both the target and its row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Bundles the controls of one colour entry with its key, label and category.
    /// </summary>
    private record ColourRow(string Key, string Label, Button Swatch, TextBox HexBox,
        ToggleButton BoldButton, ToggleButton ItalicButton, ToggleButton UnderlineButton, Button ResetButton, ColourCategory Category);

    private Control BuildRemoteHostRow(RemoteTarget target)
    {
        var nameBox = new TextBox { Text = target.Name ?? "", Watermark = "Name", Width = 120 };
        var hostBox = new TextBox { Text = target.Host ?? "", Watermark = "Hostname or IP", Width = 220 };
        // A port of zero or less shows as 9740. That value is stored only after a user edit,
        // because the handlers are attached after these initial values are set.
        var portBox = new NumericUpDown { Value = target.Port <= 0 ? 9740 : target.Port, Minimum = 1, Maximum = 65535, Width = 118 };
        var removeButton = new Button { Content = "Remove", Padding = new Thickness(10, 7) };

        // Name and host are saved when focus leaves the box, not on each keystroke.
        nameBox.LostFocus += (_, _) => { if (!_suppressSave) { target.Name = nameBox.Text ?? ""; PreferencesService.Save(_preferences); } };
        hostBox.LostFocus += (_, _) => { if (!_suppressSave) { target.Host = hostBox.Text ?? ""; PreferencesService.Save(_preferences); } };
        // A cleared port box stores 9740.
        portBox.ValueChanged += (_, _) => { if (!_suppressSave) { target.Port = (int?)portBox.Value ?? 9740; PreferencesService.Save(_preferences); } };

        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(nameBox);
        row.Children.Add(hostBox);
        row.Children.Add(portBox);
        row.Children.Add(removeButton);

        var listPanel = this.FindControl<StackPanel>("RemoteTargetsList")!;
        var container = new Border
        {
            BorderBrush = this.FindResource("BorderBrush") as Avalonia.Media.IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Child = row
        };

        // This handler is wired after the border exists because it removes that exact container
        // from the list panel.
        removeButton.Click += (_, _) =>
        {
            _preferences.RemoteTargets?.Remove(target);
            listPanel.Children.Remove(container);
            PreferencesService.Save(_preferences);
        };

        return container;
    }
}

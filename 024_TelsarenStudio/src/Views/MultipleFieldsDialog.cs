/*
 * Collects one block of field declarations and hands all of it to the caller's tryInsert when Add
 * is pressed. The caller parses and inserts, and the dialog closes only if tryInsert reports
 * success; otherwise it stays open and shows the returned message. Cancel closes without calling
 * tryInsert.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.Studio.Views;

/// <summary>
/// Adds several fields at once: one declaration a line. The caller's check inserts them and
/// answers whether they were valid; an invalid entry keeps the dialog open with the message shown.
/// </summary>
public sealed class MultipleFieldsDialog : Window
{
    public MultipleFieldsDialog(Func<string, (bool isValid, string? errorMessage)> tryInsert)
    {
        Title = "Add Multiple Fields";
        Width = 460;
        Height = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var fields = new TextBox { AcceptsReturn = true, PlaceholderText = "One field a line, e.g. Count As Integer" };
        var error = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var add = new Button { Content = "Add", IsDefault = true };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        add.Click += (_, _) =>
        {
            // A null box text is passed as an empty string, so tryInsert always receives a string.
            var (isValid, errorMessage) = tryInsert(fields.Text ?? string.Empty);
            if (isValid)
            {
                Close();
                return;
            }
            error.Text = errorMessage;
            // A failure with a null or empty message hides the error line, which leaves the dialog
            // open with nothing shown.
            error.IsVisible = !string.IsNullOrEmpty(errorMessage);
        };
        cancel.Click += (_, _) => Close();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, add } };
        var layout = new DockPanel { Margin = new Thickness(12) };
        // Bottom-docked children stack in the order they are added: the buttons sit lowest, the
        // error line sits above them, and the text box, added last, fills the rest.
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(error, Dock.Bottom);
        layout.Children.Add(buttons);
        layout.Children.Add(error);
        layout.Children.Add(fields);
        Content = layout;
    }
}

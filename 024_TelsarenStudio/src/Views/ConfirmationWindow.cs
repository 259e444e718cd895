/*
 * A fixed-width modal dialog that shows a message with Cancel and a confirm button whose text
 * comes from the confirmation. The caller shows it with ShowDialog and reads Confirmed after it
 * closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

/// <summary>
/// Asks a yes/no question with the confirmation's wording. Confirmed stays false unless the
/// confirm button is clicked; Escape and closing the window decline.
/// </summary>
internal sealed class ConfirmationWindow : Window
{
    public bool Confirmed { get; private set; }

    public ConfirmationWindow(ProjectRemovalConfirmation confirmation)
    {
        Title = confirmation.Title;
        Width = 440;
        // The width stays at 440 and the height follows the wrapped message.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var confirm = new Button { Content = confirmation.ConfirmLabel, MinWidth = 80 };
        confirm.Click += (_, _) =>
        {
            Confirmed = true;
            Close();
        };
        // Cancel is both the default and the cancel button, so Enter and Escape both close the
        // dialog with Confirmed still false. Only a click on the confirm button confirms.
        var cancel = new Button { Content = "Cancel", IsCancel = true, IsDefault = true, MinWidth = 80 };
        cancel.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = confirmation.Message, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, confirm },
                },
            },
        };
    }
}

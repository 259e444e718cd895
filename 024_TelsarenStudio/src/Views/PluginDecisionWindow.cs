/*
 * Builds a modal choice dialog whose ShowDialog result is a PluginImportChoice: Primary or
 * Secondary from those buttons, or null from Cancel. The message and optional details sit in a
 * height-capped scroll area above a right-aligned button row. A Details button shows or hides the
 * details in place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.Studio.Views
{
    internal sealed class PluginDecisionWindow : Window
    {
        public PluginDecisionWindow(string title, string message, string primary, string? secondary = null, string? details = null, bool showDetailsInitially = false, bool destructive = false)
        {
            Title = title;
            Width = 560;
            // Width is fixed and height follows the content, so a long message grows the window
            // until the scroll area's cap is reached.
            SizeToContent = SizeToContent.Height;
            MinHeight = 180;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var primaryButton = new Button { Content = primary };
            primaryButton.Click += (_, _) => Close(PluginImportChoice.Primary);
            buttons.Children.Add(primaryButton);

            // With a null secondary label only the primary action and Cancel are offered, as in a
            // one-button notice.
            if (secondary is not null)
            {
                var secondaryButton = new Button { Content = secondary };
                secondaryButton.Click += (_, _) => Close(PluginImportChoice.Secondary);
                buttons.Children.Add(secondaryButton);
            }

            TextBlock? detailsText = null;
            if (details is not null)
            {
                detailsText = new TextBlock { Text = details, TextWrapping = TextWrapping.Wrap, IsVisible = showDetailsInitially };
                // The label follows the visibility, so with showDetailsInitially true the button
                // starts as "Hide Details".
                Button showDetails = new Button { Content = showDetailsInitially ? "Hide Details" : "Details…" };
                // detailsText is non-null in this branch, and each click flips its visibility and
                // then relabels the button to match.
                showDetails.Click += (_, _) =>
                {
                    detailsText.IsVisible = !detailsText.IsVisible;
                    showDetails.Content = detailsText.IsVisible ? "Hide Details" : "Details…";
                };
                buttons.Children.Add(showDetails);
            }

            var cancel = new Button { Content = "Cancel" };
            cancel.Click += (_, _) => Close(null);
            // For a destructive primary action Enter picks Cancel, so the action needs a click.
            cancel.IsDefault = destructive;
            buttons.Children.Add(cancel);

            var content = new StackPanel { Spacing = 16 };
            content.Children.Add(text);
            if (detailsText is not null)
            {
                content.Children.Add(detailsText);
            }
            // Only the text area scrolls: past 520 pixels the message and details scroll while the
            // buttons stay in view. Horizontal scrolling is disabled so the text blocks get a
            // bounded width and wrap.
            Content = new StackPanel
            {
                Spacing = 16,
                Margin = new Thickness(20),
                Children =
                {
                    new ScrollViewer { Content = content, MaxHeight = 520, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
                    buttons
                }
            };
        }
    }
}

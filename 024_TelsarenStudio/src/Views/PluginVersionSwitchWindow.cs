/*
 * Lists other installed plugin versions and closes with the chosen PluginVersionSwitchOption from
 * Review, or null from Cancel. OfferAsync runs the view model's version-switch flow and shows any
 * exception it throws in a one-button PluginDecisionWindow.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views
{
    internal sealed class PluginVersionSwitchWindow : Window
    {
        internal PluginVersionSwitchWindow(IReadOnlyList<PluginVersionSwitchOption> options)
        {
            Title = "Choose Installed Plugin Version";
            Width = 620; MinWidth = 450; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var choices = new ListBox
            {
                Name = "VersionChoices", ItemsSource = options, MinHeight = 100, MaxHeight = 240,
                SelectedIndex = options.Count > 0 ? 0 : -1
            };
            var review = new Button { Name = "ReviewVersionChange", Content = "Review Change…", IsEnabled = options.Count > 0 };
            // The button is re-checked on each selection change, so Review only closes the window
            // with an actual option.
            choices.SelectionChanged += (_, _) => review.IsEnabled = choices.SelectedItem is PluginVersionSwitchOption;
            review.Click += (_, _) => Close(choices.SelectedItem as PluginVersionSwitchOption);
            var cancel = new Button { Content = "Cancel" };
            cancel.Click += (_, _) => Close(null);
            Content = new StackPanel
            {
                Spacing = 16,
                Margin = new Avalonia.Thickness(20),
                Children =
                {
                    new TextBlock { Text = "These other versions are installed in your Plugin Library. Choose a version and reference to review its compatibility and affected projects. The solution changes only after you confirm.", TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    choices,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { review, cancel } }
                }
            };
        }

        internal static async Task OfferAsync(Window owner, MainWindowViewModel studio, IReadOnlyList<PluginVersionSwitchOption> options)
        {
            // Any exception from the switch flow, including cancellation, is caught here and not
            // passed on to the caller.
            try { await studio.OfferPluginVersionSwitchAsync(options); }
            catch (System.Exception error)
            {
                // The dialog's result is ignored, because it only shows the error message with a
                // Close button and waits to be dismissed.
                await new PluginDecisionWindow("Plugin Version Switch Failed", error.Message, "Close", null, null, false).ShowDialog<PluginImportChoice?>(owner);
            }
        }
    }
}

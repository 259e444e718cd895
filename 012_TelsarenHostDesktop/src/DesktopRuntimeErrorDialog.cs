/*
 * Builds a non-modal error window on the UI thread and returns a task that finishes only when that
 * window has closed. The work is marshalled through the dispatcher, so callers on any thread may
 * await it.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Telsaren.Host.Desktop;

/// <summary>The dialog that tells the user the app stopped with an error; it closes with OK.</summary>
internal static class DesktopRuntimeErrorDialog
{
    internal static Task ShowAsync(string title, string message) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // This is awaited inside the dispatched lambda, so the Task from ShowAsync stays
            // incomplete until the window closes.
            var closed = new TaskCompletionSource();
            // IsDefault lets Enter press OK.
            var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            var dialog = new Window
            {
                Title = title,
                Width = 480,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = new StackPanel
                {
                    Margin = new Avalonia.Thickness(16),
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                        ok,
                    },
                },
            };
            ok.Click += (_, _) => dialog.Close();
            // Completion hangs on Closed rather than on OK, so closing from the title bar also
            // ends the wait. TrySetResult tolerates a second Closed event.
            dialog.Closed += (_, _) => closed.TrySetResult();
            // Show with no owner gives an unowned, non-modal window; other windows stay usable
            // while it is open.
            dialog.Show();
            await closed.Task;
        });
}

/*
 * Shows an indeterminate progress dialog that starts the given operation on a thread-pool thread
 * once the window opens. It closes with true on success, or false on cancellation or failure, and
 * keeps any failure in Error. Both the Cancel button and attempts to close the window only request
 * cancellation through the shared token. The window stays open until the operation returns or
 * throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Telsaren.Studio.Views
{
    internal sealed class PluginOperationWindow : Window
    {
        private readonly Func<CancellationToken, Task> _operation;
        private readonly CancellationTokenSource _cancellation = new();
        /// <summary>
        /// This flag is set before each Close call, so the Closing handler lets that close go
        /// through.
        /// </summary>
        private bool _completed;
        public Exception? Error { get; private set; }

        public PluginOperationWindow(string description, Func<CancellationToken, Task> operation)
        {
            _operation = operation;
            Title = "Installing Plugin";
            Width = 470;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var cancel = new Button { Content = "Cancel", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            // Cancellation is cooperative, so this only ends the work if the operation observes
            // the token.
            cancel.Click += (_, _) => _cancellation.Cancel();
            Content = new StackPanel
            {
                Spacing = 14,
                Margin = new Avalonia.Thickness(20),
                Children =
                {
                    new TextBlock { Text = description, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new ProgressBar { IsIndeterminate = true, MinHeight = 5 },
                    cancel
                }
            };
            Closing += (_, args) =>
            {
                if (_completed) return;
                args.Cancel = true;
                _cancellation.Cancel();
            };
            Opened += async (_, _) =>
            {
                try
                {
                    await Task.Run(() => _operation(_cancellation.Token));
                    _completed = true;
                    // The dialog closes only if the window is still shown.
                    if (IsVisible) Close(true);
                }
                catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
                {
                    _completed = true;
                    if (IsVisible) Close(false);
                }
                catch (Exception ex)
                {
                    Error = ex;
                    _completed = true;
                    if (IsVisible) Close(false);
                }
            };
        }
    }
}

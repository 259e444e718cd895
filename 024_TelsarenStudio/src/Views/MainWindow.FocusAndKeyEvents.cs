/*
 * Routes window-level focus and key events: when focus moves from a text box into menu chrome, the
 * box's selection is remembered, and every focus change queues a refresh of the case-conversion
 * menu state. On Linux, the settings shortcut is caught in the key-down tunnel, and the comma text
 * input that follows it is swallowed once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views
{
    public partial class MainWindow : Window, IApplicationShutdownParticipant
    {
        #region UI controls

        private void OnFocusChanging(object? sender, global::Avalonia.Input.FocusChangingEventArgs args)
        {
            // Records the selection only when leaving a TextBox for menu chrome.
            if (args.OldFocusedElement is TextBox textBox && args.NewFocusedElement is Avalonia.Visual newFocus && IsWithinMenuChrome(newFocus))
            {
                _textBoxSelectionBeforeMenu = (textBox, textBox.SelectionStart, textBox.SelectionEnd);
            }
        }
        /// <summary>
        /// Posting defers the menu update until this focus event has finished.
        /// </summary>
        private void OnFocusChanged(object? sender, Avalonia.Input.FocusChangedEventArgs e) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateCaseConversionMenuState);

        private void OnKeyDownTunnel(object? sender, global::Avalonia.Input.KeyEventArgs args)
        {
            if (App.ShouldHandleSettingsShortcutEarlyForLinux(true, args.Key, args.KeyModifiers))
            {
                args.Handled = true;
                // Sets the one-shot flag so OnTextInputTunnel drops the comma this keystroke also
                // produces.
                SuppressNextLinuxSettingsCommaTextInput();
                ShowSettingsWindow();
            }
        }
        private void OnTextInputTunnel(object? sender, global::Avalonia.Input.TextInputEventArgs args)
        {
            if (App.ShouldSuppressLinuxSettingsShortcutTextInput(_suppressNextLinuxSettingsCommaTextInput, args.Text))
            {
                args.Handled = true;
                // Clearing the flag means only the single following text input is suppressed.
                _suppressNextLinuxSettingsCommaTextInput = false;
            }
        }
        #endregion

        internal static void SetDataContextIfChanged(global::Avalonia.Controls.Control view, object dataContext)
        {
            // Compares by reference, so an equal but distinct object is still assigned.
            if (ReferenceEquals(view.DataContext, dataContext))
            {
                return;
            }

            view.DataContext = dataContext;
        }
        private void FocusSearchPanelField()
        {
            var searchField = this.FindControl<TextBox>("SearchPanelField");
            // Does nothing if no control named SearchPanelField is found. Selecting all lets
            // typing replace the previous query.
            searchField?.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            searchField?.SelectAll();
        }
    }
}

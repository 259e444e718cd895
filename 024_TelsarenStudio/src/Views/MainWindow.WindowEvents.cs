/*
 * Menu-state refreshes are posted to the UI dispatcher rather than run inline, and the preview
 * key-down and text-input handlers share _suppressNextLinuxSettingsCommaTextInput so the settings
 * shortcut opens settings and its following text input is swallowed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace Telsaren.Studio.Views;

public partial class MainWindow
{
    private void OnApplicationFocusLost(object? sender, FocusChangedEventArgs e) =>
        Dispatcher.UIThread.Post(UpdateCaseConversionMenuState, DispatcherPriority.Default);

    /// <summary>
    /// Posted rather than run inline, so the update happens after the undo manager's change
    /// notification returns.
    /// </summary>
    private void OnUndoManagerChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(UpdateLocalUndoMenuState, DispatcherPriority.Render);

    private void OnPreviewKeyDown(object? sender, KeyEventArgs args)
    {
        if (!App.ShouldHandleSettingsShortcutEarlyForLinux(
                true,
                args.Key,
                args.KeyModifiers))
        {
            return;
        }

        // Marking the key handled stops further routing of this key.
        args.Handled = true;
        SuppressNextLinuxSettingsCommaTextInput();
        ShowSettingsWindow();
    }

    private void OnPreviewTextInput(object? sender, TextInputEventArgs args)
    {
        if (!App.ShouldSuppressLinuxSettingsShortcutTextInput(
                _suppressNextLinuxSettingsCommaTextInput,
                args.Text))
        {
            return;
        }

        args.Handled = true;
        // Clearing the flag limits suppression to a single text input event.
        _suppressNextLinuxSettingsCommaTextInput = false;
    }

    internal static void SetViewDataContextIfChanged(Control view, object dataContext)
    {
        // Compares references, so an equal but distinct object is still assigned.
        if (ReferenceEquals(view.DataContext, dataContext))
            return;

        view.DataContext = dataContext;
    }

    private void FocusSearchPanel()
    {
        var searchPanelField = this.FindControl<TextBox>("SearchPanelField");
        // FindControl can return null when no control has that name, so both calls are then
        // skipped.
        searchPanelField?.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        searchPanelField?.SelectAll();
    }
}

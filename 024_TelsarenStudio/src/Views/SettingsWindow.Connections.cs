/*
 * Wires the AI connection controls and the add-remote-target button to edits of the preferences.
 * Changing the connection combo selection sets _editedAiConnectionId and refills the AI controls.
 * The add, rename, use and remove actions each first call PrepareAiEdit, then change
 * _preferences.AiSettings, save through SaveAiPreferences and refresh the controls. _suppressSave
 * makes handlers ignore the change events that the refills themselves cause. Each call adds
 * another set of handlers.
 */
using Avalonia.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

// The AI connection and remote target handlers of SettingsWindow.Constructor.OtherVersion.cs's and SettingsWindow.WireEvents.OtherVersion.cs's
// wiring (kept out of the build), on the controls of the window's markup.
public partial class SettingsWindow
{
    private void WireConnectionEvents()
    {
        this.FindControl<ComboBox>("AiConnectionCombo")!.SelectionChanged += (_, _) =>
        {
            // A refill sets the combo's items and selection itself, so reacting here would start a
            // refill from inside a refill.
            if (_suppressSave) return;
            // No selection gives a null id, so EditedAiConnection falls back to the settings'
            // active values.
            _editedAiConnectionId = (this.FindControl<ComboBox>("AiConnectionCombo")!.SelectedItem as AiConnection)?.Id;
            RefreshAiControls();
        };
        this.FindControl<Button>("AiAddConnectionButton")!.Click += (_, _) =>
        {
            // Passing false skips copying the fields' text into the connection edited until now;
            // the call only stops here while a save is under way.
            if (!PrepareAiEdit(false)) return;
            var settings = _preferences.AiSettings;
            string name = "Connection";
            int suffix = 2;
            // Tries "Connection", then "Connection (2)", "Connection (3)" and so on until
            // validation returns no error; if the first two names are taken, the result is
            // "Connection (3)".
            while (settings.ValidateConnectionName(name, null) != null)
            {
                name = $"Connection ({suffix})";
                suffix++;
            }
            // The new connection becomes the edited one, so the refresh selects it and fills the
            // fields from it.
            _editedAiConnectionId = settings.AddConnection(name, Telsaren.Studio.Models.AiProvider.Ollama).Id;
            SaveAiPreferences();
            RefreshAiControls();
            var nameBox = this.FindControl<TextBox>("AiConnectionNameBox")!;
            // SelectAll makes the first keystroke replace the default name.
            if (nameBox.Focus())
                nameBox.BringIntoView();
            nameBox.SelectAll();
        };
        this.FindControl<TextBox>("AiConnectionNameBox")!.TextChanged += (_, _) =>
        {
            // Nothing is stored while controls are being filled, while the settings' own values
            // are edited, or during a save. PrepareAiEdit(true) also copies the base URL and API
            // key into the edited connection.
            if (_suppressSave || EditedAiConnection is not AiConnection || !PrepareAiEdit(true)) return;
            var name = this.FindControl<TextBox>("AiConnectionNameBox")!.Text;
            // The edited id is passed so the connection's own current name is not counted as a
            // clash.
            var error = _preferences.AiSettings.ValidateConnectionName(name, _editedAiConnectionId);
            this.FindControl<TextBlock>("AiConnectionNameError")!.Text = error ?? "";
            this.FindControl<Button>("AiUseConnectionButton")!.IsEnabled = error == null;
            // Trimmed text equal to the stored name means there is nothing to save.
            if (error != null || EditedAiConnection is not AiConnection edited || edited.Name == name!.Trim()) return;
            edited.Name = name.Trim();
            SaveAiPreferences();
            // Resetting the combo's items and selection raises SelectionChanged; suppressing it
            // prevents a full refill that would overwrite the name box while the user types.
            var wasSuppressed = _suppressSave;
            _suppressSave = true;
            try
            {
                var connectionCombo = this.FindControl<ComboBox>("AiConnectionCombo")!;
                connectionCombo.ItemsSource = _preferences.AiSettings.Connections;
                connectionCombo.SelectedItem = EditedAiConnection;
            }
            finally
            {
                _suppressSave = wasSuppressed;
            }
            // The full refresh is skipped here, so only the active-connection line is updated to
            // show a renamed active connection.
            var activeConnection = _preferences.AiSettings.ActiveConnection;
            this.FindControl<TextBlock>("AiActiveConnectionText")!.Text = activeConnection != null
                ? $"Active connection: {activeConnection.Name}"
                : "No active connection. Choose a connection and select Use connection.";
        };
        this.FindControl<Button>("AiUseConnectionButton")!.Click += (_, _) =>
        {
            if (!PrepareAiEdit(true)) return;
            _preferences.AiSettings.ActivateConnection(_editedAiConnectionId);
            SaveAiPreferences();
            RefreshAiControls();
        };
        this.FindControl<Button>("AiRemoveConnectionButton")!.Click += async (_, _) =>
        {
            if (!PrepareAiEdit(true)) return;
            // Captured before the dialog is awaited, because the edited id can change while the
            // dialog is open.
            var connectionId = _editedAiConnectionId;
            if (EditedAiConnection is not AiConnection connection) return;
            var dialog = new RemoveAiConnectionDialog(connection.Name, _preferences.AiSettings.ActiveConnectionId == connectionId);
            await dialog.ShowDialog(this);
            if (!dialog.Confirmed) return;
            // Checked again after the dialog, because a save may have started while it was open.
            if (!PrepareAiEdit(false)) return;
            _preferences.AiSettings.RemoveConnection(connectionId);
            SaveAiPreferences();
            RefreshAiControls();
        };

        // Remote target buttons
        AddRemoteTargetButton.Click += (_, _) =>
        {
            // Stored preferences may have no list, so it is created on the first add.
            _preferences.RemoteTargets ??= new List<RemoteTarget>();
            var target = new RemoteTarget { Name = "New Target", Host = "192.168.1.100", Port = 9740 };
            _preferences.RemoteTargets.Add(target);
            AddRemoteTargetRow(target);

            PreferencesService.Save(_preferences);
        };
    }
}

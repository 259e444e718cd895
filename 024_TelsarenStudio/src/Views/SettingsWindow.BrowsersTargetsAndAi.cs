/*
 * Fills and saves the settings sections for the browser that opens Web apps, the default folders
 * for new solutions and copied examples, the remote target list, and the AI provider fields.
 * Populate methods load controls from _preferences or an AI connection configuration while
 * _suppressSave is raised, so change handlers that check the flag return without saving. They put
 * back the flag's earlier value afterwards, so a call made inside another suppressed block does
 * not end that block's suppression early. User edits write the new value into _preferences and
 * call PreferencesService.Save straight away. The browser combo, its handlers and the status text
 * share _selectedWebBrowser, the choice last committed to the combo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Builds the combo list in a fixed order: the system default at index 0, then the discovered
    /// browsers, then a custom entry (only when the saved identifier is "custom" and its path
    /// yields a browser), and the Choose Other entry last. A saved identifier that matches no entry
    /// falls back to index 0.
    /// </summary>
    private void PopulateWebBrowserChoices(string? statusMessage = null)
    {
        var installedBrowsers = _webBrowserDiscoveryService.DiscoverInstalledBrowsers();
        var choices = new List<InstalledWebBrowser>
        {
            new(
                "system-default",
                "System Default",
                WebBrowserLaunchKind.Executable,
                ""),
        };
        choices.AddRange(installedBrowsers);

        InstalledWebBrowser? customBrowserChoice = null;
        // If TryCreateCustomBrowser yields null (for example, the saved path no longer works), no
        // custom entry is added. The lookup below then finds no match and the selection resets to
        // the system default.
        if (string.Equals(
            _preferences.WebBrowserIdentifier,
            "custom",
            StringComparison.OrdinalIgnoreCase))
        {
            _webBrowserDiscoveryService.TryCreateCustomBrowser(
                _preferences.CustomWebBrowserPath ?? "",
                out customBrowserChoice,
                out _);
            if (customBrowserChoice is not null)
            {
                // The record copy adds a " (Custom)" suffix for display only. SetWebBrowserStatus
                // removes it again before naming the browser.
                customBrowserChoice = customBrowserChoice with
                {
                    DisplayName = customBrowserChoice.DisplayName + " (Custom)",
                };
                choices.Add(customBrowserChoice);
            }
        }

        // This entry is a command, not a browser. Picking it opens the file browser instead of
        // saving a preference.
        choices.Add(new InstalledWebBrowser(
            ChooseOtherWebBrowserIdentifier,
            "Choose Other...",
            WebBrowserLaunchKind.Executable,
            ""));

        // A blank or missing identifier counts as the system default.
        var selectedIdentifier = string.IsNullOrWhiteSpace(_preferences.WebBrowserIdentifier)
            ? "system-default"
            : _preferences.WebBrowserIdentifier;
        var selectedChoice = choices.FirstOrDefault(choice =>
            string.Equals(choice.Identifier, selectedIdentifier, StringComparison.OrdinalIgnoreCase));
        // Example: the saved identifier is "custom", but the stored path no longer creates a
        // browser. Nothing matches, so the preference resets to the system default, is saved, and
        // the user is told why.
        if (selectedChoice is null
            || string.Equals(selectedChoice.Identifier, ChooseOtherWebBrowserIdentifier, StringComparison.Ordinal))
        {
            // A blank or system-default identifier is not reported as unavailable. In that case
            // the reset stays in memory, with no save and no message.
            var hadUnavailableSelection = !string.Equals(
                selectedIdentifier,
                "system-default",
                StringComparison.OrdinalIgnoreCase);
            selectedChoice = choices[0];
            _preferences.WebBrowserIdentifier = "system-default";
            _preferences.CustomWebBrowserPath = null;
            if (hadUnavailableSelection)
            {
                PreferencesService.Save(_preferences);
                statusMessage = "The previously selected browser is no longer available. "
                    + "Studio will use the system default browser.";
            }
        }

        var combo = this.FindControl<ComboBox>("WebBrowserCombo")!;
        // The earlier flag value is kept so that an outer suppressed block is still suppressed
        // after this one ends.
        var previousSuppress = _suppressSave;
        _suppressSave = true;
        try
        {
            // Replacing ItemsSource and SelectedItem can raise selection changes. With the flag
            // raised, WebBrowserSelectionChangedAsync returns early instead of saving them.
            combo.ItemsSource = choices;
            combo.SelectedItem = selectedChoice;
            _selectedWebBrowser = selectedChoice;
        }
        finally
        {
            _suppressSave = previousSuppress;
        }

        SetWebBrowserStatus(statusMessage);
    }

    /// <summary>
    /// Saves a user's combo pick. Changes made while _suppressSave is set, and selections that are
    /// not browser entries, are ignored.
    /// </summary>
    private async Task WebBrowserSelectionChangedAsync()
    {
        if (_suppressSave)
        {
            return;
        }

        if (this.FindControl<ComboBox>("WebBrowserCombo")!.SelectedItem is not InstalledWebBrowser choice)
        {
            return;
        }

        // Choosing "Choose Other..." opens the browse handler and returns. _selectedWebBrowser and
        // the preferences stay as they were, so RestoreSelectedWebBrowser can put the earlier
        // selection back.
        if (string.Equals(choice.Identifier, ChooseOtherWebBrowserIdentifier, StringComparison.Ordinal))
        {
            await OnBrowseWebBrowserClicked(this, new RoutedEventArgs());
            return;
        }

        _selectedWebBrowser = choice;
        _preferences.WebBrowserIdentifier = choice.Identifier;
        // The stored custom path is kept only while the custom entry is the selection. Any other
        // pick clears it.
        if (!string.Equals(
            choice.Identifier,
            "custom",
            StringComparison.OrdinalIgnoreCase))
        {
            _preferences.CustomWebBrowserPath = null;
        }

        PreferencesService.Save(_preferences);
        SetWebBrowserStatus();
    }

    /// <summary>
    /// Sets the combo back to _selectedWebBrowser under suppression, so the reselection is not
    /// treated as a new user choice.
    /// </summary>
    private void RestoreSelectedWebBrowser()
    {
        var combo = this.FindControl<ComboBox>("WebBrowserCombo")!;
        var previousSuppress = _suppressSave;
        _suppressSave = true;
        try
        {
            combo.SelectedItem = _selectedWebBrowser;
        }
        finally
        {
            _suppressSave = previousSuppress;
        }
    }

    /// <summary>
    /// A non-blank message always wins. Otherwise the text comes from _selectedWebBrowser, and null
    /// counts as the system default.
    /// </summary>
    private void SetWebBrowserStatus(string? message = null)
    {
        var status = this.FindControl<TextBlock>("WebBrowserStatusText")!;
        if (!string.IsNullOrWhiteSpace(message))
        {
            status.Text = message;
            return;
        }

        if (_selectedWebBrowser is null
            || string.Equals(
                _selectedWebBrowser.Identifier,
                "system-default",
                StringComparison.OrdinalIgnoreCase))
        {
            status.Text = "Studio will use the operating system's default browser.";
            return;
        }

        // Example: a selected entry shown as "Tool (Custom)" gives "Studio will open Web apps in
        // Tool."
        status.Text = "Studio will open Web apps in "
            + _selectedWebBrowser.DisplayName.Replace(" (Custom)", "", StringComparison.Ordinal) + ".";
    }

    /// <summary>
    /// Lets the user pick the examples folder. If the user cancels, or the folder has no local
    /// file-system path, the box and preferences stay unchanged.
    /// </summary>
    private async Task ChooseExamplesCopyDirectoryAsync()
    {
        // The scope stays open while the picker is awaited and is disposed when the method
        // returns.
        using var editMenuScope = App.BeginMacOSFilePickerEditMenuScope();
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose Examples Folder",
            AllowMultiple = false
        });
        if (folders.Count == 0)
        {
            return;
        }

        var path = folders[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The box is updated first and then the path is saved. Under suppression only the box
        // changes.
        this.FindControl<TextBox>("ExamplesCopyDirectoryBox")!.Text = path;
        SaveExamplesCopyDirectory(path);
    }

    /// <summary>
    /// Same flow as the examples picker, but for the folder where new solutions are created.
    /// </summary>
    private async Task ChooseNewSolutionDirectoryAsync()
    {
        using var editMenuScope = App.BeginMacOSFilePickerEditMenuScope();
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose New Solution Folder",
            AllowMultiple = false
        });
        if (folders.Count == 0)
        {
            return;
        }

        var path = folders[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        this.FindControl<TextBox>("NewSolutionDirectoryBox")!.Text = path;
        SaveNewSolutionDirectory(path);
    }

    /// <summary>
    /// After saving, the box is rewritten with the directory SolutionDirectoryService resolves from
    /// the saved preference, or left empty when that resolves to null. This way the box shows the
    /// saved result rather than the raw text.
    /// </summary>
    private void SaveNewSolutionDirectoryFromTextBox()
    {
        if (_suppressSave)
        {
            return;
        }

        var box = this.FindControl<TextBox>("NewSolutionDirectoryBox")!;
        SaveNewSolutionDirectory(box.Text);
        box.Text = SolutionDirectoryService.ResolveNewSolutionDirectory(_preferences) ?? "";
    }

    /// <summary>
    /// Trims the input and stores null for blank input. Example: "  /work/solutions  " is saved as
    /// "/work/solutions", and "   " clears the preference.
    /// </summary>
    private void SaveNewSolutionDirectory(string? path)
    {
        if (_suppressSave)
        {
            return;
        }

        var trimmed = path?.Trim();
        _preferences.NewSolutionDirectory = string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
        PreferencesService.Save(_preferences);
    }

    /// <summary>
    /// Same pattern as the new-solution box. The text is saved, then replaced with the directory
    /// ExampleCatalogService resolves from the preferences.
    /// </summary>
    private void SaveExamplesCopyDirectoryFromTextBox()
    {
        if (_suppressSave)
        {
            return;
        }

        var box = this.FindControl<TextBox>("ExamplesCopyDirectoryBox")!;
        SaveExamplesCopyDirectory(box.Text);
        box.Text = ExampleCatalogService.ResolveExamplesCopyDirectory(_preferences);
    }

    /// <summary>
    /// Stores null when the input is blank or names the default examples directory. Any other path
    /// is stored as the trimmed text the user typed.
    /// </summary>
    private void SaveExamplesCopyDirectory(string? path)
    {
        if (_suppressSave)
        {
            return;
        }

        var trimmed = path?.Trim();
        var defaultDirectory = ExampleCatalogService.GetDefaultUserExamplesDirectory();
        // Environment variables are expanded only for the comparison below. The saved value keeps
        // them unexpanded.
        var expanded = string.IsNullOrWhiteSpace(trimmed)
            ? ""
            : Environment.ExpandEnvironmentVariables(trimmed);
        // The default counts as matched only if both paths normalize and compare equal under
        // FilePathIdentity.Comparison. If either normalization fails, the trimmed text is stored
        // even when it might name the default.
        _preferences.ExamplesCopyDirectory = string.IsNullOrWhiteSpace(trimmed) ||
            (FilePathIdentity.TryNormalize(expanded, out var normalized) &&
             FilePathIdentity.TryNormalize(defaultDirectory, out var normalizedDefault) &&
             string.Equals(normalized, normalizedDefault, FilePathIdentity.Comparison))
            ? null
            : trimmed;
        PreferencesService.Save(_preferences);
    }

    private void PopulateRemoteTargets()
    {
        var listPanel = this.FindControl<StackPanel>("RemoteTargetsList")!;
        // The window's own saves sync the controls again; rows that already show these targets
        // stay, so the field being typed in keeps its focus.
        if (_preferences.RemoteTargets is { } shown && listPanel.Children.Select(row => row.Tag).SequenceEqual(shown))
            return;
        // When rows differ from the list, the panel is rebuilt from scratch. A null list leaves it
        // empty.
        listPanel.Children.Clear();

        if (_preferences.RemoteTargets is null)
        {
            return;
        }

        foreach (var target in _preferences.RemoteTargets)
        {
            AddRemoteTargetRow(target);
        }
    }

    /// <summary>
    /// Adds one editable row for a target. Border.Tag holds the target so PopulateRemoteTargets can
    /// match rows to the list. The row's handlers write edits straight into that target object and
    /// save the whole preferences object.
    /// </summary>
    private void AddRemoteTargetRow(RemoteTarget target)
    {
        var listPanel = this.FindControl<StackPanel>("RemoteTargetsList")!;

        // Uses the SplitterBackground brush when that resource exists and is a brush, and gray
        // otherwise.
        var border = new Border
        {
            BorderBrush = this.TryFindResource("SplitterBackground", out var splitterResource)
                && splitterResource is Avalonia.Media.IBrush splitterBrush
                    ? splitterBrush
                    : Avalonia.Media.Brushes.Gray,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(4),
            Padding = new Avalonia.Thickness(12, 8),
            Tag = target
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };

        var nameLabel = new TextBlock
        {
            Text = "Name",
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 8, 4)
        };

        var nameBox = new TextBox
        {
            Text = target.Name,
            MinWidth = 200,
            Margin = new Avalonia.Thickness(0, 0, 0, 4)
        };

        Grid.SetRow(nameLabel, 0);
        Grid.SetColumn(nameLabel, 0);

        var hostPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 0, 0, 4)
        };

        var hostLabel = new TextBlock
        {
            Text = "Host",
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        var hostBox = new TextBox
        {
            Text = target.Host,
            MinWidth = 180
        };

        var portLabel = new TextBlock
        {
            Text = "Port",
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        // The range 1 to 65535 covers the valid TCP port numbers. The "0" format shows whole
        // numbers only.
        var portBox = new NumericUpDown
        {
            Value = target.Port,
            Minimum = 1,
            Maximum = 65535,
            Width = 100,
            FormatString = "0"
        };

        hostPanel.Children.Add(hostLabel);
        hostPanel.Children.Add(hostBox);
        hostPanel.Children.Add(portLabel);
        hostPanel.Children.Add(portBox);

        var removeButton = new Button
        {
            Content = "Remove",
            Padding = new Avalonia.Thickness(8, 4),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
        };

        // The left column stacks the name row over the host and port row, and the Remove button
        // sits in the Auto-width right column.
        var leftPanel = new StackPanel { Spacing = 4 };
        var namePanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        namePanel.Children.Add(new TextBlock
        {
            Text = "Name",
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Width = 36
        });
        namePanel.Children.Add(nameBox);
        leftPanel.Children.Add(namePanel);
        leftPanel.Children.Add(hostPanel);

        Grid.SetColumn(leftPanel, 0);
        Grid.SetColumn(removeButton, 1);

        grid.Children.Add(leftPanel);
        grid.Children.Add(removeButton);

        border.Child = grid;
        listPanel.Children.Add(border);

        // Name and host are saved when the field loses focus rather than on every keystroke. Null
        // text is stored as an empty string.
        nameBox.LostFocus += (_, _) =>
        {
            if (_suppressSave) return;
            target.Name = nameBox.Text ?? "";
            PreferencesService.Save(_preferences);
        };

        hostBox.LostFocus += (_, _) =>
        {
            if (_suppressSave) return;
            target.Host = hostBox.Text ?? "";
            PreferencesService.Save(_preferences);
        };

        portBox.ValueChanged += (_, _) =>
        {
            if (_suppressSave) return;
            // A cleared box has a null Value, which is saved as 9740. The cast to int drops any
            // fractional part.
            target.Port = (int)(portBox.Value ?? 9740);
            PreferencesService.Save(_preferences);
        };

        // Removes the target from the list and its row from the panel together. Because both drop
        // the same entry, PopulateRemoteTargets still finds them matching and keeps the remaining
        // rows. This handler does not check _suppressSave.
        removeButton.Click += (_, _) =>
        {
            _preferences.RemoteTargets?.Remove(target);
            listPanel.Children.Remove(border);
            PreferencesService.Save(_preferences);
        };
    }

    /// <summary>
    /// Shows the base URL panel only for Ollama, LM Studio and OpenAI-compatible providers. Shows
    /// the API key panel only for Anthropic, OpenAI, Gemini and OpenAI-compatible. Context size
    /// controls are always visible, with a hint that depends on the provider.
    /// </summary>
    private void UpdateAiFieldVisibility(AiProvider provider)
    {
        switch (provider)
        {
            case AiProvider.Ollama or AiProvider.LmStudio or AiProvider.OpenAiCompatible:
                this.FindControl<StackPanel>("AiBaseUrlPanel")!.IsVisible = true;
                break;
            default:
                this.FindControl<StackPanel>("AiBaseUrlPanel")!.IsVisible = false;
                break;
        }

        var baseUrlBox = this.FindControl<TextBox>("AiBaseUrlBox")!;
        // Providers without their own placeholder keep whatever placeholder the box already shows.
        baseUrlBox.PlaceholderText = provider switch
        {
            AiProvider.Ollama => "http://localhost:11434",
            AiProvider.LmStudio => "http://localhost:1234",
            AiProvider.OpenAiCompatible => "https://openrouter.ai/api/v1",
            _ => baseUrlBox.PlaceholderText
        };

        // The key is marked optional only for OpenAI-compatible endpoints. For Ollama and LM
        // Studio the key panel is hidden below anyway.
        this.FindControl<TextBox>("AiApiKeyBox")!.PlaceholderText =
            provider == AiProvider.OpenAiCompatible ? "Optional" : "Required";

        this.FindControl<StackPanel>("AiApiKeyPanel")!.IsVisible = provider is
            AiProvider.Anthropic or AiProvider.OpenAi or AiProvider.Gemini or AiProvider.OpenAiCompatible;

        this.FindControl<StackPanel>("AiContextSizePanel")!.IsVisible = true;

        var automaticContextToggle = this.FindControl<CheckBox>("AiUseDefaultContextSizeCheck")!;
        var automaticContextValuePanel = this.FindControl<StackPanel>("AiContextSizeValuePanel")!;
        var automaticContextInfo = this.FindControl<TextBlock>("AiContextSizeInfo")!;
        automaticContextToggle.IsVisible = true;
        automaticContextValuePanel.IsVisible = true;
        automaticContextInfo.IsVisible = true;
        automaticContextInfo.Text = provider switch
        {
            AiProvider.Ollama =>
                "An explicit value is also sent to Ollama as num_ctx.",
            AiProvider.LmStudio =>
                "Set this to the context size configured for the loaded model in LM Studio.",
            _ =>
                "Optional: set the model's total context window so Studio can trim long conversations safely."
        };
    }

    /// <summary>
    /// Turning AI off disables the whole field panel, clears the three status indicators and hides
    /// the thinking warning. Turning it back on re-enables the panel but does not restore those
    /// indicators.
    /// </summary>
    private void UpdateAiEnabledState(bool enabled)
    {
        var platformItems = this.FindControl<TextBlock>("AiPlatformItemsLabel")!;
        platformItems.Foreground = enabled
            ? Avalonia.Media.Brushes.Gray
            : Avalonia.Media.Brushes.DarkGray;

        this.FindControl<StackPanel>("AiSettingsFieldsPanel")!.IsEnabled = enabled;
        if (!enabled)
        {
            ClearStatusIndicator("AiBaseUrlStatus");
            ClearStatusIndicator("AiApiKeyStatus");
            ClearStatusIndicator("WebSearchApiKeyStatus");
            this.FindControl<Control>("AiThinkingWarning")!.IsVisible = false;
        }
    }

    /// <summary>
    /// A null timeout means no limit: the checkbox is ticked and the number box disabled. The box
    /// still shows 15, so it holds a value if the limit is turned back on.
    /// </summary>
    private void PopulateProviderInactivityTimeoutControls(AiConnectionConfiguration settings)
    {
        var unlimitedCheck = this.FindControl<CheckBox>("AiNoProviderInactivityTimeoutCheck")!;
        var timeoutBox = this.FindControl<NumericUpDown>("AiProviderInactivityTimeoutUpDown")!;

        var previousSuppress = _suppressSave;
        _suppressSave = true;
        try
        {
            var timeoutMinutes = settings.ProviderInactivityTimeoutMinutes;
            unlimitedCheck.IsChecked = !timeoutMinutes.HasValue;
            timeoutBox.IsEnabled = timeoutMinutes.HasValue;
            timeoutBox.Value = timeoutMinutes ?? 15;
        }
        finally
        {
            _suppressSave = previousSuppress;
        }
    }

    /// <summary>
    /// A null token count means automatic sizing: the checkbox is ticked and the value controls
    /// disabled. The box shows 262144, so it holds a value if the user switches to a fixed size.
    /// </summary>
    private void PopulateWorkingContextControls(AiConnectionConfiguration settings)
    {
        var automaticCheck = this.FindControl<CheckBox>("AiUseAutomaticWorkingContextCheck")!;
        var valuePanel = this.FindControl<StackPanel>("AiWorkingContextValuePanel")!;
        var valueBox = this.FindControl<NumericUpDown>("AiWorkingContextTokensUpDown")!;

        var previousSuppress = _suppressSave;
        _suppressSave = true;
        try
        {
            var automatic = !settings.WorkingContextTokens.HasValue;
            automaticCheck.IsChecked = automatic;
            valuePanel.IsEnabled = !automatic;
            valueBox.IsEnabled = !automatic;
            valueBox.Value = settings.WorkingContextTokens
                ?? 262144;
        }
        finally
        {
            _suppressSave = previousSuppress;
        }
    }

    private void PopulateCumulativeInputLimitControls(AiConnectionConfiguration settings)
    {
        var modeCombo = this.FindControl<ComboBox>("AiCumulativeInputLimitModeCombo")!;
        var fixedValueBox = this.FindControl<NumericUpDown>("AiFixedCumulativeInputTokensUpDown")!;

        var previousSuppress = _suppressSave;
        _suppressSave = true;
        try
        {
            // The enum value is used as the combo index, so the combo's items must be in the same
            // order as the enum's numeric values.
            modeCombo.SelectedIndex = (int)settings.CumulativeInputLimitMode;
            fixedValueBox.Value = settings.FixedCumulativeInputTokens;
            UpdateCumulativeInputLimitControls(settings);
        }
        finally
        {
            _suppressSave = previousSuppress;
        }
    }

    /// <summary>
    /// Shows the fixed-value panel only in Fixed mode, and picks the explanation text for the mode.
    /// An enum value outside the three known modes throws.
    /// </summary>
    private void UpdateCumulativeInputLimitControls(AiConnectionConfiguration settings)
    {
        var fixedPanel = this.FindControl<StackPanel>("AiFixedCumulativeInputValuePanel")!;
        var fixedValueBox = this.FindControl<NumericUpDown>("AiFixedCumulativeInputTokensUpDown")!;
        var info = this.FindControl<TextBlock>("AiCumulativeInputLimitInfo")!;
        var fixedMode = settings.CumulativeInputLimitMode == AiCumulativeInputLimitMode.Fixed;
        fixedPanel.IsVisible = fixedMode;
        fixedValueBox.IsEnabled = fixedMode;
        info.Text = settings.CumulativeInputLimitMode switch
        {
            AiCumulativeInputLimitMode.Automatic =>
                settings.WorkingContextTokens.HasValue
                    ? $"Automatic limit: {settings.ResolveMaximumCumulativeInputTokens(null):N0} tokens "
                      + "(the larger of 500,000 or twice the working context target)."
                    : "Resolved for each request from the available model context, "
                      + "with a minimum allowance of 500,000 input tokens.",
            AiCumulativeInputLimitMode.Fixed =>
                "Studio stops before the next tool round after this cumulative input is exceeded.",
            AiCumulativeInputLimitMode.NoLimit =>
                "The model-call and repeated-read safeguards remain active.",
            _ => throw new ArgumentOutOfRangeException(),
        };
    }
}

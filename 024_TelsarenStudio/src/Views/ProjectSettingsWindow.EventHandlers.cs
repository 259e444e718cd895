/*
 * Pushes the user's choices from radio buttons, row buttons and a save picker into the settings
 * view model, and redraws the web appearance and hosting controls when the view model reports
 * property changes. Radio handlers write view-model properties, and OnViewModelPropertyChanged
 * routes those property names back to the Sync methods, which re-check the buttons and repaint
 * colour swatches. UpdateVisibleSection and ShowSettingsSection tie section-list indices to
 * panels. ApplyCurrentState validates sections in a fixed order, jumps to the first failing one,
 * and calls the apply callback only when a fresh snapshot differs from the last applied one.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Telsaren.Studio;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web;

namespace Telsaren.Studio.Views;

public partial class ProjectSettingsWindow : Window
{
    private async void OnExportLocalisationJsonClick(object sender, RoutedEventArgs e)
    {
        // Without a selected locale, or with a blank identifier, no picker opens; the trimmed
        // identifier names the file, so " fr " suggests "fr.json".
        if (_viewModel?.SelectedLocalisationLocale == null ||
            string.IsNullOrWhiteSpace(_viewModel.SelectedLocalisationLocale.Identifier))
            return;
        var locale = _viewModel.SelectedLocalisationLocale.Identifier.Trim();

        // The scope lives until the method returns, so it covers the whole time the picker is
        // open.
        using var _ = App.BeginMacOSFilePickerEditMenuScope();
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Localisation JSON",
            SuggestedFileName = locale + ".json",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("JSON Files")
                {
                    Patterns = new[] { "*.json" }
                },
                FilePickerFileTypes.All
            }
        });

        // A null result means the picker closed without a file, so nothing is written.
        if (file == null)
            return;

        await using var stream = await file.OpenWriteAsync();
        // The writer is disposed before the stream, which flushes the JSON into it; Encoding.UTF8
        // makes StreamWriter start the file with a byte order mark.
        await using var writer = new StreamWriter(stream, Encoding.UTF8);
        await writer.WriteAsync(_viewModel.ExportLocalisationJson(locale));
    }

    private void OnRemoveFileAssociationClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its row item; a button with any other Tag, or no view model,
        // does nothing.
        if (sender is Button { Tag: EditableFileAssociationViewModel item } && _viewModel != null)
            _viewModel.RemoveFileAssociation(item);
    }

    private void OnRemoveUrlSchemeClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: EditableUrlSchemeViewModel item } && _viewModel != null)
            _viewModel.RemoveUrlScheme(item);
    }

    /// <summary>
    /// Index 1 hides the scrolling host and shows only the localisation panel; every other index
    /// shows the host with one inner panel, and General also covers -1, when nothing is selected.
    /// </summary>
    private void UpdateVisibleSection(int selectedIndex)
    {
        this.FindControl<Control>("ScrollableSettingsPanel")!.IsVisible = selectedIndex != 1;
        this.FindControl<Control>("GeneralPanel")!.IsVisible = selectedIndex <= 0 && selectedIndex != 1;
        this.FindControl<Control>("LocalisationPanel")!.IsVisible = selectedIndex == 1;
        this.FindControl<Control>("DesktopIntegrationPanel")!.IsVisible = selectedIndex == 2;
        this.FindControl<Control>("SigningPanel")!.IsVisible = selectedIndex == 3;
        this.FindControl<Control>("InstallerPanel")!.IsVisible = selectedIndex == 4;
        this.FindControl<Control>("WorkersPanel")!.IsVisible = selectedIndex == 5;
        this.FindControl<Control>("WebPanel")!.IsVisible = selectedIndex == 6;
        this.FindControl<Control>("MobilePanel")!.IsVisible = selectedIndex == 7;
        this.FindControl<Control>("MobilePrivacyPanel")!.IsVisible = selectedIndex == 8;
        // Resets the scroll position so a newly shown section starts at its top.
        this.FindControl<ScrollViewer>("ScrollableSettingsPanel")!.Offset = default;
    }

    private void ShowSettingsSection(ProjectSettingsSection section)
    {
        var sectionList = this.FindControl<ListBox>("SectionList")!;
        // The enum's integer value is used as the list index, so the enum order must match the
        // list order; the index is assigned only when it differs.
        if (sectionList.SelectedIndex != (int)section)
            sectionList.SelectedIndex = (int)section;
    }

    private void OnRuntimeBackendChecked(object? sender, RoutedEventArgs e)
    {
        // Only the button that is now checked updates the model, so the button being unchecked in
        // the same group is ignored.
        if (_viewModel == null || sender is not RadioButton { IsChecked: true } radio)
            return;

        // Any checked button not named RuntimeCSharpButton turns the C# backend off.
        _viewModel.UseCSharpRuntimeBackend = radio.Name == "RuntimeCSharpButton";
    }

    private void OnWebThemeModeChecked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null || sender is not RadioButton { IsChecked: true } radio)
            return;

        // Every name other than the Light and Dark buttons, including the System button, maps to
        // System.
        var mode = radio.Name switch
        {
            "WebThemeLightButton" => WebThemeMode.Light,
            "WebThemeDarkButton" => WebThemeMode.Dark,
            _ => WebThemeMode.System
        };
        _viewModel.WebThemeMode = mode;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The checks are separate ifs rather than else-ifs, so WebThemeMode and WebAccentColour
        // match both the first and third check and run both Sync paths.
        if (e.PropertyName is nameof(ProjectSettingsViewModel.WebThemeMode)
            or nameof(ProjectSettingsViewModel.WebAccentColour))
        {
            SyncWebAppearanceView();
        }

        if (e.PropertyName is nameof(ProjectSettingsViewModel.WebUseAutomaticDevelopmentPort)
            or nameof(ProjectSettingsViewModel.WebDeploymentNetworkAccess))
        {
            SyncWebHostingView();
        }

        if (e.PropertyName is nameof(ProjectSettingsViewModel.WebInstallationThemeColour)
            or nameof(ProjectSettingsViewModel.WebInstallationBackgroundColour)
            or nameof(ProjectSettingsViewModel.WebAccentColour)
            or nameof(ProjectSettingsViewModel.WebThemeMode))
        {
            SyncWebInstallationView();
        }
    }

    private void SyncWebAppearanceView()
    {
        if (_viewModel == null)
            return;

        // Setting IsChecked here can trigger OnWebThemeModeChecked, which writes back the mode
        // that is already in the model.
        this.FindControl<RadioButton>("WebThemeSystemButton")!.IsChecked = _viewModel.WebThemeMode == WebThemeMode.System;
        this.FindControl<RadioButton>("WebThemeLightButton")!.IsChecked = _viewModel.WebThemeMode == WebThemeMode.Light;
        this.FindControl<RadioButton>("WebThemeDarkButton")!.IsChecked = _viewModel.WebThemeMode == WebThemeMode.Dark;

        // If the accent does not normalise or parse, the preview keeps whatever brush it had
        // before.
        var normalisedAccent = WebAppearanceValidator.NormaliseAccentColour(_viewModel.WebAccentColour.Trim());
        if (normalisedAccent != null)
        {
            var preview = this.FindControl<Border>("WebAccentPreview");
            if (preview != null && Color.TryParse(normalisedAccent, out var accentColour))
                preview.Background = new SolidColorBrush(accentColour);
        }

        // The installation swatches fall back to inherited colours, so they are repainted after
        // any appearance change.
        SyncWebInstallationView();
    }

    private void SyncWebInstallationView()
    {
        if (_viewModel == null)
            return;

        SyncColourSwatch(
            "WebInstallationThemePreview",
            _viewModel.WebInstallationThemeColour,
            _viewModel.WebInstallationInheritedThemeColour);
        SyncColourSwatch(
            "WebInstallationBackgroundPreview",
            _viewModel.WebInstallationBackgroundColour,
            _viewModel.WebInstallationInheritedBackgroundColour);
    }

    private void SyncColourSwatch(string swatchName, string overrideColour, string inheritedColour)
    {
        var preview = this.FindControl<Border>(swatchName);
        if (preview == null)
            return;

        // The override wins when it normalises; a blank or invalid override falls back to the
        // inherited colour, and if neither is valid the swatch keeps its old brush.
        var effective = WebAppearanceValidator.NormaliseAccentColour(overrideColour.Trim())
            ?? WebAppearanceValidator.NormaliseAccentColour(inheritedColour.Trim());
        if (effective != null && Color.TryParse(effective, out var colour))
            preview.Background = new SolidColorBrush(colour);
    }

    private void OnResetWebInstallationClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.ResetWebInstallationAppearance();
    }

    private void OnWebDevelopmentPortModeChecked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null || sender is not RadioButton { IsChecked: true } radio)
            return;

        // Any checked button other than the automatic one selects a fixed port.
        _viewModel.WebUseAutomaticDevelopmentPort = radio.Name == "WebDevelopmentAutomaticPortButton";
    }

    private void OnWebDeploymentNetworkAccessChecked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null || sender is not RadioButton { IsChecked: true } radio)
            return;

        // Only the loopback button gives LoopbackOnly; any other checked button means all
        // interfaces.
        _viewModel.WebDeploymentNetworkAccess = radio.Name == "WebDeploymentLoopbackButton"
            ? WebDeploymentNetworkAccess.LoopbackOnly
            : WebDeploymentNetworkAccess.AllInterfaces;
    }

    private void SyncWebHostingView()
    {
        if (_viewModel == null)
            return;

        // Both buttons of each pair are set explicitly, so the view matches the model even when
        // neither button raised the change.
        this.FindControl<RadioButton>("WebDevelopmentAutomaticPortButton")!.IsChecked = _viewModel.WebUseAutomaticDevelopmentPort;
        this.FindControl<RadioButton>("WebDevelopmentFixedPortButton")!.IsChecked = !_viewModel.WebUseAutomaticDevelopmentPort;
        this.FindControl<RadioButton>("WebDeploymentAllInterfacesButton")!.IsChecked = _viewModel.WebDeploymentNetworkAccess == WebDeploymentNetworkAccess.AllInterfaces;
        this.FindControl<RadioButton>("WebDeploymentLoopbackButton")!.IsChecked = _viewModel.WebDeploymentNetworkAccess == WebDeploymentNetworkAccess.LoopbackOnly;
    }

    /// <summary>
    /// Returns true when the settings were applied or nothing changed, and false when validation or
    /// applying fails.
    /// </summary>
    private bool ApplyCurrentState()
    {
        if (_viewModel == null)
            return false;

        if (!_viewModel.ValidateLocalisation())
        {
            ShowSettingsSection(ProjectSettingsSection.Localisation);
            return false;
        }

        // The || short-circuits, so installation settings are only validated once hosting passes.
        if (!_viewModel.ValidateWebHosting() || !_viewModel.ValidateWebInstallation())
        {
            ShowSettingsSection(ProjectSettingsSection.Web);
            return false;
        }

        if (!_viewModel.ValidateMobileExportSettings())
        {
            // Index 7 shows the mobile panel and 8 the mobile privacy panel, so export errors take
            // precedence over privacy errors.
            this.FindControl<ListBox>("SectionList")!.SelectedIndex = _viewModel.HasMobileExportErrors
                ? 7
                : 8;
            this.FindControl<ScrollViewer>("ScrollableSettingsPanel")!.Offset = default;
            return false;
        }

        // Cloning keeps later edits in the view model from altering the snapshot; if it equals the
        // last applied one, the callback is skipped.
        var snapshot = _viewModel.CreateSnapshot().DeepClone();
        if (_lastAppliedSnapshot.ContentEquals(snapshot))
            return true;

        try
        {
            // Each argument is a separate clone, so the callback cannot change the stored
            // snapshots; with no callback set, the change counts as applied.
            _applyChanges?.Invoke(
                _lastAppliedSnapshot.DeepClone(),
                snapshot.DeepClone());
        }
        catch (Exception error) when (error is IOException or InvalidDataException)
        {
            // Only IO and invalid-data failures are reported here, on the General section; the
            // last applied snapshot is left unchanged, so the next call retries the same change.
            _viewModel.ApplicationThemeError = error.Message;
            ShowSettingsSection(ProjectSettingsSection.General);
            return false;
        }
        _viewModel.ApplicationThemeError = "";
        // The snapshot is recorded only after the callback succeeds.
        _lastAppliedSnapshot = snapshot;
        return true;
    }
}

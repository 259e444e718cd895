/*
 * Presents the outcome of a mobile export in a window. The parameterless constructor loads the
 * layout and wires the close button. The data constructor chains to it, so the named controls
 * exist before it fills them. It sets the heading, a configuration summary and next-step text that
 * depends on the export method. It adds one row for each artifact path that is present. For
 * non-App Store exports with an app bundle, it shows a Terminal install command built by
 * InstallationCommand, with a button that copies it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Views;

public partial class MobileExportResultsDialog : Window
{
    public MobileExportResultsDialog()
    {
        InitializeComponent();
        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();
    }

    internal MobileExportResultsDialog(TelsarenProject project, MobileExportSelection selection,
        MobileNativeExportResult result) : this()
    {
        // App Store IPA is treated as the only distribution method; every other method counts as
        // development in the summary and keeps the installation panel visible.
        bool appStore = selection.Method == MobileExportMethod.AppStoreIpa;
        this.FindControl<TextBlock>("HeadingText")!.Text = $"{project.Name} is exported";
        var configuration = this.FindControl<TextBlock>("ConfigurationText")!;
        configuration.Text = $"{selection.Configuration} · {(appStore ? "App Store distribution" : "Development")} · Studio debugger {(selection.DebugCapability ? "included" : "excluded")}";
        var nextStep = this.FindControl<TextBlock>("NextStepText")!;
        // Any method other than the simulator and device cases falls through to the archive and
        // App Store guidance.
        nextStep.Text = selection.Method switch
        {
            MobileExportMethod.SimulatorApp => "Install the app bundle in an available iOS Simulator, then open the app from its Home Screen. Keep the debug symbols with this build.",
            MobileExportMethod.DevelopmentDeviceApp => "Connect and unlock an iPhone or iPad covered by your development provisioning profile. Install this app bundle, then open it on the device. Keep the debug symbols with this build.",
            _ => "Open the Xcode archive in Xcode to validate the app, review its privacy report and follow Apple’s distribution steps. A matching App Store Connect app record is required for validation. This export has not uploaded or submitted the app to Apple, and signing does not establish App Store acceptance."
        };

        // Rows are appended in this order, and any null or blank path is skipped by AddArtifact.
        AddArtifact("App bundle", result.AppBundlePath);
        AddArtifact("Xcode archive", result.ArchivePath);
        AddArtifact("Signed IPA", result.IpaPath);
        AddArtifact("Debug symbols", result.SymbolsPath);

        this.FindControl<StackPanel>("InstallationPanel")!.IsVisible = !appStore;
        // Command help is filled in only when a bundle path exists; the panel's visibility depends
        // on the method alone.
        if (!appStore && result.AppBundlePath is { } bundle)
        {
            bool isSimulator = selection.Method == MobileExportMethod.SimulatorApp;
            string command = InstallationCommand(selection.Method, bundle);
            this.FindControl<TextBlock>("CommandHelpText")!.Text = isSimulator
                ? "In Terminal, use xcrun simctl list devices available to find a simulator. Boot it first, then replace SIMULATOR_ID below with its identifier."
                : "In Terminal, use xcrun devicectl list devices to find the connected device. Replace DEVICE_ID below with its identifier.";
            this.FindControl<SelectableTextBlock>("InstallCommandText")!.Text = command;
            this.FindControl<Button>("CopyCommandButton")!.Click += async (_, _) =>
            {
                // If the window has no clipboard, the click does nothing.
                if (Clipboard is { } clipboard)
                    await clipboard.SetTextAsync(command);
            };
        }
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for any method without an install command, so callers
    /// must not pass AppStoreIpa.
    /// </summary>
    internal static string InstallationCommand(MobileExportMethod method, string appBundle)
    {
        // POSIX single-quote escaping: the path My 'App'.app becomes 'My '\''App'\''.app', so
        // spaces and quotes survive the shell.
        string quoted = "'" + appBundle.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
        return method switch
        {
            MobileExportMethod.SimulatorApp => $"xcrun simctl install SIMULATOR_ID {quoted}",
            MobileExportMethod.DevelopmentDeviceApp => $"xcrun devicectl device install app --device DEVICE_ID {quoted}",
            _ => throw new ArgumentOutOfRangeException(nameof(method))
        };
    }

    private void AddArtifact(string label, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(new TextBlock { Text = label, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        row.Children.Add(new SelectableTextBlock { Text = path, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var button = new Button
        {
            Content = "Reveal " + label,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };
        // The lambda captures this row's path, so each button reveals its own artifact.
        button.Click += (_, _) => FileSystemRevealService.RevealItem(path);
        row.Children.Add(button);
        this.FindControl<StackPanel>("ArtifactsPanel")!.Children.Add(row);
    }
}

/*
 * Shows an Avalonia window where the user picks a mobile export target, build configuration and
 * debugger option. It shows signing notes and the output folder for that choice, and returns the
 * choice only when the build button is pressed. The project-taking constructor fills both combo
 * boxes, wires each control to Refresh, then runs it once so the texts match the defaults.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Views;

public partial class MobileExportDialog : Window
{
    /// <summary>
    /// Stays null if the window closes by Cancel or any way other than the build button, so callers
    /// can read null as cancelled.
    /// </summary>
    internal MobileExportSelection? Selection { get; private set; }
    private readonly string _solutionFile;
    private readonly string _projectName = "Mobile App";

    public MobileExportDialog()
    {
        InitializeComponent();
    }

    internal MobileExportDialog(TelsarenProject project, string solutionFile) : this()
    {
        _solutionFile = solutionFile;
        _projectName = project.Name;

        Title = "Build Mobile App";
        HeadingText.Text = "Build your Mobile app";
        IntroductionText.Text = "Export an app for an iOS Simulator or a development device. You do not need a connected device, and this choice does not change your Run target.";

        var method = MethodBox;
        method.ItemsSource = new[] { "iOS Simulator", "iPhone or iPad (development)" };
        method.SelectedIndex = 0;
        var configuration = ConfigurationBox;
        configuration.ItemsSource = new[] { "Release", "Debug" };
        configuration.SelectedIndex = 0;

        method.SelectionChanged += (_, _) => Refresh();
        configuration.SelectionChanged += (_, _) => Refresh();
        DebuggerCheckBox.IsCheckedChanged += (_, _) => Refresh();
        CancelButton.Click += (_, _) => Close();
        var export = ExportButton;
        export.Content = "Build App";
        export.Click += (_, _) =>
        {
            Selection = CurrentSelection;
            Close();
        };
        Refresh();
    }

    /// <summary>
    /// Index 1 means development device or Debug; any other index, including -1 with nothing
    /// selected, falls back to simulator and Release.
    /// </summary>
    internal MobileExportSelection CurrentSelection => new(
        MethodBox.SelectedIndex == 1 ? MobileExportMethod.DevelopmentDeviceApp : MobileExportMethod.SimulatorApp,
        ConfigurationBox.SelectedIndex == 1 ? "Debug" : "Release",
        DebuggerCheckBox.IsChecked == true);

    /// <summary>
    /// Rebuilds the signing, outcome and output texts from a fresh selection after every control
    /// change.
    /// </summary>
    private void Refresh()
    {
        var selection = CurrentSelection;
        SigningText.Text = selection.Method == MobileExportMethod.SimulatorApp
            ? "Simulator apps do not require an Apple development certificate or provisioning profile."
            : "Studio selects a matching Apple Development certificate and provisioning profile installed on this Mac. Mobile Setup explains any missing signing requirements.";
        OutcomeText.Text = "App bundle and debug symbols";
        OutputText.Text = $"Save to: {selection.OutputDirectory(_solutionFile, _projectName)}";
    }
}

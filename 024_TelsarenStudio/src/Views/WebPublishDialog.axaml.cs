/*
 * A modal window for choosing web publish options. The internal constructor fills the controls
 * from saved settings, or from defaults, and wires every control change to Refresh. Settings is
 * rebuilt from the controls on each read, and Refresh uses it to update the texts, panel
 * visibility and Create button. A caller reads Confirmed and Settings after the window closes.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class WebPublishDialog : Window
{
    /// <summary>
    /// Becomes true only when Create is clicked while validation passes; Cancel or closing the
    /// window leaves it false.
    /// </summary>
    public bool Confirmed { get; private set; }

    /// <summary>
    /// When no target is selected, the RID falls back to "linux-x64", and a null origin becomes an
    /// empty string.
    /// </summary>
    public WebPublishSettings Settings =>
        new()
        {
            Destination = ServerRadio.IsChecked == true
                ? WebPublishDestination.Server
                : WebPublishDestination.ThisComputer,
            ServerRid = (TargetBox.SelectedItem as ServerTarget)?.Rid ?? "linux-x64",
            PublicOrigin = OriginBox.Text?.Trim() ?? "",
            IncludeDeploymentKit = KitCheckBox.IsChecked == true,
        };

    /// <summary>
    /// Only loads the XAML; the controls stay empty and no handlers are attached.
    /// </summary>
    public WebPublishDialog() => InitializeComponent();

    internal WebPublishDialog(
        TelsarenProject project,
        string solutionPath,
        WebPublishSettings? saved)
        : this()
    {
        // Without saved settings, the origin defaults to the project's hosting public URL, or to
        // an empty string.
        saved ??= new WebPublishSettings
        {
            PublicOrigin = project.Metadata.WebHosting?.PublicUrl ?? "",
        };
        _outputRoot = PublishOutputPathResolver.GetBaseOutputDirectory(solutionPath, project.Name, true);
        IntroductionText.Text =
            $"Create a standalone server application for {project.Name}. " +
            "Your visitors will use a browser.";

        var targets = BuildTargetInfo.AllTargets
            .Select(target => new ServerTarget(
                target.Rid,
                target.Rid == "linux-x64"
                    ? "Linux — Intel / AMD 64-bit (DigitalOcean guide)"
                    : $"{target.PlatformLabel} — {target.ArchLabel}"))
            .ToArray();
        TargetBox.ItemsSource = targets;
        // A saved RID that matches no target falls back to linux-x64; First throws if that target
        // is absent.
        TargetBox.SelectedItem = targets.FirstOrDefault(target => target.Rid == saved.ServerRid)
            ?? targets.First(target => target.Rid == "linux-x64");

        OriginBox.Text = saved.PublicOrigin;
        KitCheckBox.IsChecked = saved.IncludeDeploymentKit;
        // Any destination other than Server opens as the local test, so exactly one
        // radio starts checked.
        LocalRadio.IsChecked = saved.Destination != WebPublishDestination.Server;
        ServerRadio.IsChecked = saved.Destination == WebPublishDestination.Server;

        LocalRadio.IsCheckedChanged += (_, _) => Refresh();
        ServerRadio.IsCheckedChanged += (_, _) => Refresh();
        TargetBox.SelectionChanged += (_, _) => Refresh();
        OriginBox.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property, so only text edits trigger a refresh.
            if (e.Property == TextBox.TextProperty)
                Refresh();
        };
        KitCheckBox.IsCheckedChanged += (_, _) => Refresh();
        CancelButton.Click += (_, _) => Close();
        CreateButton.Click += (_, _) =>
        {
            // Validation runs again on click, so an invalid state keeps the dialog open.
            if (Settings.Validate() is not null)
                return;
            Confirmed = true;
            Close();
        };
        // Runs once so the loaded values show before the user changes anything.
        Refresh();
    }

    /// <summary>
    /// Set once by the internal constructor and joined with each target's folder name to show the
    /// save path.
    /// </summary>
    private string _outputRoot = "";

    private void Refresh()
    {
        var settings = Settings;
        var server = settings.Destination == WebPublishDestination.Server;
        ServerSettings.IsVisible = server;
        OriginBox.IsEnabled = settings.CreatesDeploymentKit;
        OutcomeText.Text = server
            ? (settings.CreatesDeploymentKit ? "Ready for your Linux server" : $"Ready for {BuildTargetInfo.GetOutputFolderName(settings.TargetRid)}")
            : "Ready to test on this computer";
        NextStepText.Text = server
            ? "Creating the app does not put it online. Next, we’ll guide you through copying it to your server and connecting your domain."
            : "After creating the app, choose Start Test to open it locally. Only this computer can reach the test.";
        OutputText.Text = $"Save to: {System.IO.Path.Combine(_outputRoot, BuildTargetInfo.GetOutputFolderName(settings.TargetRid))}";
        // A null message hides the validation text and enables Create.
        ValidationText.Text = settings.Validate();
        ValidationText.IsVisible = settings.Validate() is not null;
        CreateButton.IsEnabled = settings.Validate() is null;
    }

    private sealed record ServerTarget(string Rid, string Label)
    {
        /// <summary>
        /// The ComboBox shows items through ToString, so the label appears instead of the record
        /// text.
        /// </summary>
        public override string ToString() => Label;
    }
}

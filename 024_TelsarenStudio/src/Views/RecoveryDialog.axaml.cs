/*
 * Shows a crash-recovery prompt for a manifest and records the user's choice in Result, which the
 * caller reads after the window closes. Configure fills in the message and path text and hides the
 * open-saved option for untitled projects. It also wires each button to set Result and close the
 * window. Closing the window any other way leaves Result as Cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

public partial class RecoveryDialog : Window
{
    public RecoveryDialogResult Result { get; private set; } = RecoveryDialogResult.Cancel;

    public RecoveryDialog()
    {
        InitializeComponent();
    }

    public RecoveryDialog(CrashRecoveryManifest manifest)
        : this()
    {
        Configure(manifest);
    }

    private void Configure(CrashRecoveryManifest manifest)
    {
        // Reset so that dismissing the window without a button reports Cancel.
        Result = RecoveryDialogResult.Cancel;

        var messageText = this.FindControl<TextBlock>("MessageText")!;
        var pathText = this.FindControl<TextBlock>("PathText")!;
        var openSavedButton = this.FindControl<Button>("OpenSavedButton")!;
        var notNowButton = this.FindControl<Button>("NotNowButton")!;

        // The "f" format gives the culture's full date with short time, after converting the
        // stored UTC time to local time.
        var recoveredAt = manifest.LastUpdatedUtc.ToLocalTime().ToString("f");
        if (manifest.IsUntitled)
        {
            messageText.Text = $"Telsaren Studio found an unsaved recovery checkpoint for \"{manifest.SolutionName}\" from {recoveredAt}.";
            pathText.Text = "This project had not been saved to disk yet.";
            // An untitled project has no saved file to open, so that choice is hidden and the
            // dismiss button reads "Not Now" instead of "Cancel".
            openSavedButton.IsVisible = false;
            notNowButton.Content = "Not Now";
        }
        else
        {
            messageText.Text = $"Telsaren Studio found a newer recovery checkpoint for \"{manifest.SolutionName}\" from {recoveredAt}.";
            // Falls back to an empty string when the manifest carries no original path.
            pathText.Text = manifest.OriginalFilePath ?? "";
            openSavedButton.IsVisible = true;
            notNowButton.Content = "Cancel";
        }

        this.FindControl<Button>("RecoverButton")!.Click += (_, _) =>
        {
            Result = RecoveryDialogResult.Recover;
            Close();
        };

        openSavedButton.Click += (_, _) =>
        {
            Result = RecoveryDialogResult.OpenSavedVersion;
            Close();
        };

        this.FindControl<Button>("DiscardButton")!.Click += (_, _) =>
        {
            Result = RecoveryDialogResult.DiscardRecovery;
            Close();
        };

        notNowButton.Click += (_, _) =>
        {
            Result = RecoveryDialogResult.Cancel;
            Close();
        };
    }
}

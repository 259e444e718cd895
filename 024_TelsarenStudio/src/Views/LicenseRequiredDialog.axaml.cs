/*
 * Shows a modal prompt when a licensed iPhone/iPad operation has no valid license, and offers
 * buying, activating or repairing, managing activations, or cancelling. The constructor reads the
 * passed LicenseState to choose between the Activate and Repair buttons. It also ties the Manage
 * Activations button's enabled state to the key box and the saved key. The Activate and Repair
 * handlers disable the controls, await the license service, and close with LicenseActivated set on
 * success; otherwise they show the error. The _licenseButtonsEnabled flag is shared by the
 * handlers and UpdateManagementButton. The management service is disposed on close only when this
 * dialog created it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Telsaren.Studio.Services.Licensing;

namespace Telsaren.Studio.Views;

/// <summary>
/// The dialog that launches when no valid iPhone/iPad license is present. Every path here leads to a
/// license key rather than an account:
/// Buy License (opens <c>LicenseConfiguration.CheckoutUrl</c> in the browser), Activate / Repair
/// (validates the key, refreshes the saved activation, and closes becoming <see cref="LicenseActivated"/>
/// true on success), and Manage Activations (opens the activation-management window). Cancel just closes.
/// </summary>
public partial class LicenseRequiredDialog : Window
{
    private readonly ILicenseService _licenseService;
    private readonly ILicenseManagementService _licenseManagementService;
    /// <summary>
    /// True only when no management service was passed in, so the Closed handler disposes only an
    /// instance this dialog created and leaves an injected one to its caller.
    /// </summary>
    private readonly bool _ownsLicenseManagementService;
    private readonly LicenseConfiguration _configuration;
    private readonly LicenseState _state;
    /// <summary>
    /// Mirrors the last value given to SetLicenseButtonsEnabled; UpdateManagementButton and
    /// OnManageActivationsClick read it to tell that an operation is still running.
    /// </summary>
    private bool _licenseButtonsEnabled = true;

    /// <summary>
    /// Builds a fresh LicenseService and LicenseState and passes no management service, so the
    /// dialog creates and later disposes its own.
    /// </summary>
    public LicenseRequiredDialog()
        : this(
            new LicenseService(),
            new LicenseState())
    {
    }

    internal LicenseRequiredDialog(
        ILicenseService licenseService,
        LicenseState state,
        ILicenseManagementService? licenseManagementService = null)
    {
        InitializeComponent();

        _licenseService = licenseService;
        _ownsLicenseManagementService = licenseManagementService is null;
        _licenseManagementService = licenseManagementService
            ?? new LicenseManagementService();
        _configuration = LicenseConfiguration.Default;
        _state = state;

        MessageText.Text =
            "Editing, Check and desktop Mobile Preview are free. A licence covering this Studio release is required for native iOS Run/Debug, Build, Publish and Profile. Covered releases remain usable after expiry.";
        StatusText.Text = state.Summary;
        // The Buy button stays disabled without a checkout URL; OnBuyClick checks again before
        // launching anything.
        BuyButton.IsEnabled = !string.IsNullOrWhiteSpace(_configuration.CheckoutUrl);

        // If a key is already staged but the activation didn't go through, offer Repair instead of
        // Activate. It refreshes/claims with whatever is already in LicenseState rather than needing
        // the key re-typed.
        bool hasKeyToRepair = !string.IsNullOrWhiteSpace(state.LicenseKey)
            && state.Condition is LicenseCondition.NoActivation or LicenseCondition.ActivationLimitReached;
        // For example, a saved key with condition ActivationLimitReached shows Repair and the
        // limit message. A blank saved key falls through to Activate whatever the condition.
        if (hasKeyToRepair)
        {
            RepairButton.IsVisible = true;
            ActivateButton.IsVisible = false;
            StatusText.Text = state.Condition == LicenseCondition.ActivationLimitReached
                ? "The activation limit for this license is full. Use Manage Activations to remove an instance you no longer use. Your saved license key is kept."
                : "Your saved activation is no longer recognised on this computer. Repair will clear the stale local record and create one fresh activation (if a slot is available).";
        }

        // Re-evaluated on each text change because a typed key alone can enable Manage Activations
        // when no key is saved.
        LicenseKeyBox.TextChanged += (_, _) => UpdateManagementButton();
        UpdateManagementButton();
        // Runs after the window closes by any path, whether success, Cancel or the title bar.
        Closed += (_, _) =>
        {
            if (_ownsLicenseManagementService)
                (_licenseManagementService as IDisposable)?.Dispose();
        };
    }

    /// <summary>True once the user validated and saved a license (or the key was already valid). The caller
    /// uses this to decide whether to proceed with a licensed iPhone/iPad operation.</summary>
    public bool LicenseActivated { get; private set; }

    private void OnBuyClick(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_configuration.CheckoutUrl))
            return;

        try
        {
            // UseShellExecute hands the URL to the operating system so it opens in the default
            // browser instead of being run as an executable.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(_configuration.CheckoutUrl)
                {
                    UseShellExecute = true
                });
        }
        catch
        {
            // If launching fails, the URL is shown in the status line so the user can still reach
            // it.
            StatusText.Text = _configuration.CheckoutUrl;
        }
    }

    private async void OnActivateClick(object? sender, RoutedEventArgs e)
    {
        // Disabling first stops a second click while the await is pending; the finally block
        // re-enables the controls after success, failure or an exception.
        SetLicenseButtonsEnabled(false);
        StatusText.Text = "Activating license...";
        StatusText.Foreground = GetBrush("StatusNeutralText", Brushes.Gray);

        try
        {
            // A null text box value is sent as an empty string, leaving validation of blank keys
            // to the service.
            var result = await _licenseService.ActivateAsync(LicenseKeyBox.Text ?? "", CancellationToken.None);
            // The state summary is shown by default and is replaced only when the result carries a
            // non-blank error.
            StatusText.Text = result.State.Summary;
            if (result.Success)
            {
                LicenseActivated = true;
                Close();
                return;
            }

            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                StatusText.Text = result.Error;
                StatusText.Foreground = GetBrush("StatusErrorText", Brushes.Firebrick);
            }
        }
        finally
        {
            SetLicenseButtonsEnabled(true);
        }
    }

    private async void OnRepairClick(object? sender, RoutedEventArgs e)
    {
        SetLicenseButtonsEnabled(false);
        StatusText.Text = "Repairing activation...";
        StatusText.Foreground = GetBrush("StatusNeutralText", Brushes.Gray);

        try
        {
            // Takes no key from the text box; the service works from the key already held in its
            // saved state.
            var result = await _licenseService.RepairActivationAsync(CancellationToken.None);
            StatusText.Text = result.State.Summary;
            if (result.Success)
            {
                LicenseActivated = true;
                Close();
                return;
            }

            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                StatusText.Text = result.Error;
                StatusText.Foreground = GetBrush("StatusErrorText", Brushes.Firebrick);
            }
        }
        finally
        {
            SetLicenseButtonsEnabled(true);
        }
    }

    private async void OnManageActivationsClick(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks that arrive while another operation has the controls disabled or the
        // button's conditions are not met.
        if (!_licenseButtonsEnabled || !ManageActivationsButton.IsEnabled)
            return;

        SetLicenseButtonsEnabled(false);
        try
        {
            var window = new LicenseActivationsWindow(
                _licenseManagementService,
                _licenseService,
                _state,
                LicenseKeyBox.Text);
            // Awaiting the modal keeps this dialog disabled until the management window closes.
            await window.ShowDialog(this);
            // Removal of this computer's own activation is checked first, so it takes precedence
            // over the generic "changed" message.
            if (window.CurrentActivationRemoved)
            {
                StatusText.Text =
                    "This computer was deactivated. Activate it again when you want to use licensed operations here.";
            }
            else if (window.ActivationsChanged)
            {
                StatusText.Text = RepairButton.IsVisible
                    ? "An activation was removed. Choose Repair Activation to activate this computer."
                    : "An activation was removed. Choose Activate to activate this computer.";
            }
        }
        finally
        {
            SetLicenseButtonsEnabled(true);
        }
    }

    private void SetLicenseButtonsEnabled(bool enabled)
    {
        _licenseButtonsEnabled = enabled;
        ActivateButton.IsEnabled = enabled;
        RepairButton.IsEnabled = enabled;
        LicenseKeyBox.IsEnabled = enabled;
        UpdateManagementButton();
    }

    private void UpdateManagementButton()
    {
        // Hidden in development builds, and hiding it also forces it disabled on the next line.
        ManageActivationsButton.IsVisible = !_state.IsDevelopmentBuild;
        // For example, with controls enabled, no saved key, text "X" and a management URL set, the
        // button is enabled; clearing the box disables it again.
        ManageActivationsButton.IsEnabled = ManageActivationsButton.IsVisible
            && _licenseButtonsEnabled
            && (!string.IsNullOrWhiteSpace(_state.LicenseKey)
                || !string.IsNullOrWhiteSpace(LicenseKeyBox.Text))
            && !string.IsNullOrWhiteSpace(_configuration.LicenseManagementUrl);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private IBrush GetBrush(string key, IBrush fallback)
    {
        // Resolves the brush for the current theme variant and falls back when the key is missing
        // or does not hold a brush.
        return this.TryFindResource(key, ActualThemeVariant, out var resource)
            && resource is IBrush brush
                ? brush
                : fallback;
    }
}

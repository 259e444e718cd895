/*
 * Lets the user prove ownership of a licence key with an emailed 8-digit code, then list and
 * deactivate the key's activations. Loading the window requests a challenge. Verifying the code
 * exchanges the challenge id for an access token, and that token authorises listing and
 * deactivation. Deactivating this installation's own instance also clears its local activation
 * record. After the window closes, the caller reads ActivationsChanged and
 * CurrentActivationRemoved to decide what to refresh.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Services.Licensing;

namespace Telsaren.Studio.Views;

/// <summary>
/// Signed-in licence activation management.
/// </summary>
public partial class LicenseActivationsWindow : Window
{
    private readonly ILicenseManagementService _managementService;
    private readonly ILicenseService _localLicenseService;
    private readonly string _licenseKey;
    /// <summary>
    /// Null when the key was typed in rather than stored, so no listed activation can be marked as
    /// this computer.
    /// </summary>
    private readonly string? _currentInstanceId;
    /// <summary>
    /// Holds a pending challenge from RequestCodeAsync. A successful verification clears it, so
    /// each code is submitted against one challenge only.
    /// </summary>
    private string? _challengeId;
    /// <summary>
    /// Bearer for every list and deactivate call. Requesting a new code resets it, which ends the
    /// previous session.
    /// </summary>
    private string? _accessToken;

    /// <summary>Gets whether the licence activation list changed.</summary>
    public bool ActivationsChanged { get; private set; }

    /// <summary>Gets whether this installation removed its own activation.</summary>
    public bool CurrentActivationRemoved { get; private set; }

    /// <summary>Initializes a sign-in window for locally stored activations.</summary>
    public LicenseActivationsWindow() : this(
        new LicenseManagementService(),
        new LicenseService(),
        new LicenseState())
    {
    }

    /// <summary>
    /// Dependencies and state are injected here, and the parameterless constructor supplies the
    /// default services.
    /// </summary>
    internal LicenseActivationsWindow(
        ILicenseManagementService managementService,
        ILicenseService localLicenseService,
        LicenseState state,
        string? enteredLicenseKey = null)
    {
        InitializeComponent();
        _managementService = managementService;
        _localLicenseService = localLicenseService;
        var storedKey = !string.IsNullOrWhiteSpace(state.LicenseKey);
        // A stored key always wins over an entered one. For example, a stored " ABC " becomes
        // "ABC". With no stored key and no entered key the result is "", which RequestCodeAsync
        // rejects.
        _licenseKey = (storedKey ? state.LicenseKey : enteredLicenseKey ?? "").Trim();
        _currentInstanceId = storedKey ? state.InstanceId : null;

        CloseButton.Click += (_, _) => Close();
        VerifyButton.Click += async (_, _) => await VerifyCodeAsync();
        RequestAnotherCodeButton.Click += async (_, _) => await RequestCodeAsync();
        VerifyAgainButton.Click += async (_, _) => await RequestCodeAsync();
        RefreshActivationsButton.Click += async (_, _) => await LoadActivationsAsync();
        DeactivateSelectedButton.Click += async (_, _) => await DeactivateSelectedAsync();
        // Deactivation needs a real list item selected, so clearing the selection disables the
        // button again.
        ActivationsList.SelectionChanged += (_, _) =>
            DeactivateSelectedButton.IsEnabled = ActivationsList.SelectedItem is ActivationListItem;
        // The first code is sent as soon as the window appears, without a button press.
        Loaded += async (_, _) => await RequestCodeAsync();
        Closed += (_, _) =>
        {
            _accessToken = null;
            _challengeId = null;
        };
    }

    /// <summary>
    /// Starts a fresh challenge and shows the verification panel. It is used on load and by both
    /// resend buttons.
    /// </summary>
    private async Task RequestCodeAsync()
    {
        // This check runs before SetBusy, so an empty key leaves the buttons enabled.
        if (string.IsNullOrWhiteSpace(_licenseKey))
        {
            ShowError("Enter a licence key before managing activations.");
            return;
        }

        SetBusy(busy: true);
        StatusText.Text = "Sending a verification code...";
        StatusText.Foreground = GetBrush("StatusNeutralText", Avalonia.Media.Brushes.Gray);

        try
        {
            // Exceptions from the service are not caught here, but the finally block still
            // releases the busy state.
            var result = await _managementService.RequestChallengeAsync(_licenseKey, CancellationToken.None);
            if (!result.Success)
            {
                ShowError(result.Error ?? "The verification code could not be sent.");
                return;
            }

            _challengeId = result.ChallengeId;
            _accessToken = null;
            VerificationPanel.IsVisible = true;
            ActivationsPanel.IsVisible = false;
            VerificationCodeBox.Text = "";
            EmailDestinationText.Text =
                $"We sent an 8-digit code to {result.MaskedEmail ?? "the email address used to buy this licence"}.";
            // A server expiry time is shown in local hours and minutes. Without one, the fixed
            // ten-minute text is shown.
            StatusText.Text = result.ExpiresAt is { } expiresAt
                ? $"The code expires at {expiresAt.ToLocalTime():HH:mm}."
                : "The code expires in 10 minutes.";
            VerificationCodeBox.Focus();
        }
        finally
        {
            SetBusy(busy: false);
        }
    }

    private async Task VerifyCodeAsync()
    {
        var code = (VerificationCodeBox.Text ?? "").Trim();
        // The trimmed code must be exactly eight ASCII digits. "1234 5678" is nine characters and
        // fails, and non-ASCII digits fail IsAsciiDigit. A null challenge means the user must
        // request a new code first.
        if (_challengeId is null || code.Length != 8 || code.Any(ch => !char.IsAsciiDigit(ch)))
        {
            ShowError("Enter the 8-digit code from the verification email.");
            return;
        }

        SetBusy(busy: true);
        StatusText.Text = "Verifying the code...";

        try
        {
            var result = await _managementService.VerifyCodeAsync(_challengeId, code, CancellationToken.None);
            if (!result.Success)
            {
                ShowError(result.Error ?? "That verification code could not be verified.");
                return;
            }

            _accessToken = result.AccessToken;
            _challengeId = null;
            VerificationCodeBox.Text = "";
            VerificationPanel.IsVisible = false;
            ActivationsPanel.IsVisible = true;
            // Passes false because this method already holds the busy state, and its own finally
            // releases it once.
            await LoadActivationsAsync(updateBusyState: false);
        }
        finally
        {
            SetBusy(busy: false);
        }
    }

    private async Task LoadActivationsAsync(bool updateBusyState = true)
    {
        // Without a token the user is sent back to the verification panel, but no new code is
        // requested automatically.
        if (string.IsNullOrWhiteSpace(_accessToken))
        {
            ShowError("Your licence management session has expired. Request a new code.");
            VerificationPanel.IsVisible = true;
            ActivationsPanel.IsVisible = false;
            return;
        }

        if (updateBusyState)
            SetBusy(busy: true);

        StatusText.Text = "Loading activations...";

        try
        {
            var result = await _managementService.GetActivationsAsync(_accessToken, CancellationToken.None);
            if (!result.Success)
            {
                ShowError(result.Error ?? "The activations could not be loaded.");
                return;
            }

            UpdateActivations(result.Activations);
            // For example, 1 gives "1 active instance." and 3 gives "3 active instances.".
            StatusText.Text = result.Activations.Count == 0
                ? "This licence currently has no active instances."
                : $"{result.Activations.Count} active {(result.Activations.Count == 1 ? "instance" : "instances")}.";
            StatusText.Foreground = GetBrush("StatusNeutralText", Avalonia.Media.Brushes.Gray);
        }
        finally
        {
            if (updateBusyState)
                SetBusy(busy: false);
        }
    }

    private async Task DeactivateSelectedAsync()
    {
        // Does nothing without both a selected item and a live session token.
        if (ActivationsList.SelectedItem is not ActivationListItem selected || string.IsNullOrWhiteSpace(_accessToken))
            return;

        // The modal dialog is awaited, and Confirmed is read only after it closes.
        var confirmation = new DeactivateLicenseActivationDialog(selected.Name, selected.IsCurrent);
        await confirmation.ShowDialog(this);
        if (!confirmation.Confirmed)
            return;

        SetBusy(busy: true);
        StatusText.Text = $"Deactivating {selected.Name}...";

        try
        {
            // The service result carries the updated activation list, which is rendered below
            // without a separate reload.
            var result = await _managementService.DeactivateAsync(_accessToken, selected.InstanceId, CancellationToken.None);
            if (!result.Success)
            {
                ShowError(result.Error ?? "The activation could not be removed.");
                return;
            }

            // Set before the local cleanup, so the caller learns the remote list changed even if
            // that cleanup fails.
            ActivationsChanged = true;
            if (selected.IsCurrent)
            {
                // Only the activation matching this installation's stored instance id triggers
                // removal of the local record.
                var localResult = await _localLicenseService.ForgetLocalActivationAsync(CancellationToken.None);
                if (!localResult.Success)
                {
                    ShowError("The remote activation was removed, but Studio could not clear its local record. Use Forget Local Activation in Licence settings.");
                    // On local failure the list is still refreshed, but CurrentActivationRemoved
                    // stays false.
                    UpdateActivations(result.Activations);
                    return;
                }

                CurrentActivationRemoved = true;
            }

            UpdateActivations(result.Activations);
            StatusText.Text = selected.IsCurrent
                ? "This computer was deactivated and its local activation was removed."
                : $"{selected.Name} was deactivated.";
            StatusText.Foreground = GetBrush("StatusSuccessText", Avalonia.Media.Brushes.ForestGreen);
        }
        finally
        {
            SetBusy(busy: false);
        }
    }

    /// <summary>
    /// Rebuilds the list items and marks the current instance with a case-insensitive id match. It
    /// then clears the selection, because the old selected item is no longer in the new item set.
    /// </summary>
    internal void UpdateActivations(IReadOnlyList<LicenseActivationInstance> activations)
    {
        ActivationsList.ItemsSource = activations
            .Select(activation => new ActivationListItem(
                activation,
                string.Equals(activation.InstanceId, _currentInstanceId, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        ActivationsList.SelectedItem = null;
        DeactivateSelectedButton.IsEnabled = false;
    }

    /// <summary>
    /// The close button is never disabled. Deactivate re-enables only when a list item is still
    /// selected.
    /// </summary>
    private void SetBusy(bool busy)
    {
        VerifyButton.IsEnabled = !busy;
        RequestAnotherCodeButton.IsEnabled = !busy;
        RefreshActivationsButton.IsEnabled = !busy;
        VerifyAgainButton.IsEnabled = !busy;
        DeactivateSelectedButton.IsEnabled = !busy && ActivationsList.SelectedItem is ActivationListItem;
    }

    private void ShowError(string message)
    {
        StatusText.Text = message;
        StatusText.Foreground = GetBrush("StatusErrorText", Avalonia.Media.Brushes.Firebrick);
    }

    /// <summary>
    /// Looks up a brush for the active theme variant. It falls back when the key is missing or the
    /// resource is not a brush.
    /// </summary>
    private Avalonia.Media.IBrush GetBrush(string key, Avalonia.Media.IBrush fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is Avalonia.Media.IBrush brush
            ? brush
            : fallback;

    /// <summary>
    /// The display row bound by the list, pairing an activation with whether it is this computer.
    /// </summary>
    private sealed record ActivationListItem(string InstanceId, string Name, bool IsCurrent, DateTimeOffset? CreatedAt)
    {
        public ActivationListItem(LicenseActivationInstance activation, bool isCurrent)
            : this(activation.InstanceId, activation.Name, isCurrent, activation.CreatedAt)
        {
        }

        public string DisplayName => IsCurrent ? $"{Name} (this computer)" : Name;
        /// <summary>
        /// For example, a creation time shows as "Activated 2024-03-05 14:30" in local time. A
        /// missing time shows the fallback text.
        /// </summary>
        public string Details => CreatedAt is { } created
            ? $"Activated {created.ToLocalTime():yyyy-MM-dd HH:mm}"
            : "Activation date unavailable";
    }
}

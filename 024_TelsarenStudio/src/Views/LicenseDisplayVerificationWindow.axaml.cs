/*
 * Runs a two-step e-mail check: the address is sent to the licensing service for a challenge, then
 * the typed code is verified against it, and the window closes with true on success or false on
 * Cancel. The challenge from the first step is kept in a field for the second. Both steps run
 * through WithProgressAsync, which locks the panels and uses one cancellation source that is
 * cancelled when the window closes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Services.Licensing;

namespace Telsaren.Studio.Views
{
    // Verifies the purchase email so the licence holder can be shown in
    // Settings (e-mail code challenge).
    public partial class LicenseDisplayVerificationWindow : Window
    {
        /// <summary>
        /// Cancelled and disposed in Closed, so closing the window abandons any request still
        /// waiting.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        /// <summary>
        /// Set by a successful code request and cleared by Change email; while null, Verify does
        /// nothing.
        /// </summary>
        private string? _challenge;

        public LicenseDisplayVerificationWindow()
        {
            InitializeComponent();
            Opened += (_, _) => PurchaseEmailBox.Focus();
            Closed += (_, _) => { _lifetime.Cancel(); _lifetime.Dispose(); };
            CancelButton.Click += (_, _) => Close(false);
        }

        /// <summary>
        /// Only this constructor wires the service buttons; the parameterless one handles just
        /// focus, closing and Cancel.
        /// </summary>
        internal LicenseDisplayVerificationWindow(ILicenseDisplayVerification service, string instance) : this()
        {
            ChangeEmailButton.Click += (_, _) =>
            {
                // Dropping the challenge means a new code must be requested before verification
                // can run again.
                _challenge = null;
                VerificationCodeBox.Text = "";
                StatusText.Text = null;
                CodePanel.IsVisible = false;
                EmailPanel.IsVisible = true;
                PurchaseEmailBox.Focus();
            };

            SendCodeButton.Click += async (_, _) => await WithProgressAsync("Requesting a verification code…", async ct =>
            {
                var (challenge, error) = await service.RequestDisplayCodeAsync(
                    instance, PurchaseEmailBox.Text ?? "", ct);
                // Stops before touching any control if the window closed while the request was
                // pending.
                ct.ThrowIfCancellationRequested();
                if (challenge is null)
                {
                    StatusText.Text = error;
                    return;
                }

                _challenge = challenge;
                StatusText.Text = "If the address matches a purchase, a code will arrive shortly. It expires in 15 minutes.";
                EmailPanel.IsVisible = false;
                CodePanel.IsVisible = true;
            });

            VerifyCodeButton.Click += async (_, _) => await WithProgressAsync("Verifying the code…", async ct =>
            {
                if (_challenge is null) return;
                var error = await service.VerifyDisplayCodeAsync(
                    instance, _challenge, VerificationCodeBox.Text ?? "", ct);
                ct.ThrowIfCancellationRequested();
                // A null error means the code was accepted, so the dialog returns true to its
                // caller.
                if (error is null) Close(true);
                else StatusText.Text = error;
            });
        }

        private async Task WithProgressAsync(string message, Func<CancellationToken, Task> action)
        {
            var ct = _lifetime.Token;
            // Disabling both panels keeps their buttons from starting a second request while one
            // is running.
            EmailPanel.IsEnabled = CodePanel.IsEnabled = false;
            StatusText.Text = message;
            try
            {
                await action(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            finally
            {
                // After closing, the controls are left alone; otherwise, for example after a
                // rejected code, they are re-enabled and focus returns to the code box.
                if (!ct.IsCancellationRequested)
                {
                    EmailPanel.IsEnabled = CodePanel.IsEnabled = true;
                    if (CodePanel.IsVisible) VerificationCodeBox.Focus();
                }
            }
        }
    }
}

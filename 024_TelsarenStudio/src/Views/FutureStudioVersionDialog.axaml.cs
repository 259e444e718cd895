/*
 * Warns that a solution was saved by a newer Studio version. It shows the saved and current
 * version strings and offers cancel, download or read-only opening. Result starts at Cancel and
 * only the read-only button changes it, so any other way of closing reads as Cancel to the caller.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views
{
    public partial class FutureStudioVersionDialog : Window
    {
        private const string DownloadUrl = "https://telsaren.example/download";

        public FutureStudioVersionDialogResult Result { get; private set; }

        public FutureStudioVersionDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the named controls exist before their text
        /// and click handlers are set.
        /// </summary>
        internal FutureStudioVersionDialog(SolutionCompatibilityCheck compatibility)
            : this()
        {
            MessageText.Text = "Opening this solution in an older Studio version may not preserve newer project data. Use the latest Studio version, or open the solution read-only.";
            SavedVersionText.Text = compatibility.SavedStudioVersion;
            CurrentVersionText.Text = compatibility.CurrentStudioVersion;

            CancelButton.Click += (_, _) => Close();
            DownloadButton.Click += (_, _) => OpenDownloadAndClose();
            OpenReadOnlyButton.Click += (_, _) =>
            {
                Result = FutureStudioVersionDialogResult.OpenReadOnly;
                Close();
            };
        }

        private void OpenDownloadAndClose()
        {
            try
            {
                // UseShellExecute hands the address to the system's default handler; the dialog
                // closes only if the launch succeeds, otherwise the error appears in StatusText
                // and the dialog stays open.
                Process.Start(new ProcessStartInfo(DownloadUrl)
                {
                    UseShellExecute = true
                });
                Close();
            }
            catch (System.Exception ex)
            {
                StatusText.Text = "Could not open https://telsaren.example/download: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Cancel is the first member, so it is the default value of Result.
    /// </summary>
    public enum FutureStudioVersionDialogResult
    {
        Cancel,
        OpenReadOnly
    }
}

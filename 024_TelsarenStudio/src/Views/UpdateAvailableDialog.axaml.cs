/*
 * Modal window that presents an available update: it fills its text fields from the update data,
 * renders the release notes as markdown, and warns when the license expiry date falls before the
 * release date. ShowAsync builds the dialog, waits for it to close and returns Result, which only
 * the Skip and Later buttons set. The download button closes the window only when launching the
 * URL succeeds, and leaves Result unchanged. Link colors in the rendered notes are applied after
 * layout by retrying on the UI dispatcher, and again whenever the theme variant changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ColorTextBlock.Avalonia;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;

namespace Telsaren.Studio.Views;

public partial class UpdateAvailableDialog : Window
{
    private readonly string _downloadUrl;
    private readonly string? _releaseNotesUrl;

    public UpdateDialogResult Result { get; private set; }

    internal static async Task<UpdateDialogResult> ShowAsync(Window? owner, AvailableUpdate update, LicenseState license)
    {
        var dialog = new UpdateAvailableDialog(update, license);
        await dialog.ShowDialog(owner);
        return dialog.Result;
    }

    public UpdateAvailableDialog()
    {
        InitializeComponent();
        // Link brushes come from theme resources, so they are applied once the viewer has loaded
        // and again after every theme switch.
        ReleaseNotesViewer.Loaded += (_, _) => ScheduleApplyReleaseNoteLinkTheme();
        ActualThemeVariantChanged += (_, _) => ScheduleApplyReleaseNoteLinkTheme();
    }

    internal UpdateAvailableDialog(AvailableUpdate update, LicenseState licenseState) : this()
    {
        // With no platform-specific download listed, this falls back to the configured downloads
        // page, so the button normally stays usable.
        _downloadUrl = update.PlatformDownload?.Url ?? UpdateConfiguration.Default.DownloadPageUrl.ToString();
        _releaseNotesUrl = update.ReleaseNotesUrl;

        TitleText.Text = $"Telsaren Studio {update.DisplayVersion} is available";
        SummaryText.Text = BuildSummary(update);
        CurrentVersionText.Text = StudioBuildInfo.VersionLabel;
        LatestVersionText.Text = BuildLatestVersionText(update);
        DownloadText.Text = BuildDownloadText(update);
        ReleaseNotesViewer.Markdown = string.IsNullOrWhiteSpace(update.ReleaseNotes)
            ? "No release notes were provided for this release."
            : update.ReleaseNotes!;

        DownloadButton.Content = update.PlatformDownload is null
            ? "Downloads"
            : $"Download {update.PlatformDownload.Name}";
        // A blank URL disables the button; OpenUrl would also refuse it and return false.
        DownloadButton.IsEnabled = !string.IsNullOrWhiteSpace(_downloadUrl);
        ReleaseNotesButton.IsEnabled = !string.IsNullOrWhiteSpace(_releaseNotesUrl);

        var warning = BuildLicenseWarning(update, licenseState);
        // A null or blank warning hides the whole warning border.
        LicenseWarningBorder.IsVisible = !string.IsNullOrWhiteSpace(warning);
        LicenseWarningText.Text = warning ?? "";

        DownloadButton.Click += (_, _) => OpenUrlAndClose(_downloadUrl);
        ReleaseNotesButton.Click += (_, _) => OpenUrl(_releaseNotesUrl);
        SkipButton.Click += (_, _) =>
        {
            Result = UpdateDialogResult.Skip;
            Close();
        };
        LaterButton.Click += (_, _) =>
        {
            Result = UpdateDialogResult.Later;
            Close();
        };
    }

    private void ScheduleApplyReleaseNoteLinkTheme()
    {
        // The local function captures this counter, so it is shared across reposts; each
        // scheduling call starts a fresh one.
        var attempts = 0;

        void ApplyLinkTheme()
        {
            // The link text blocks may not exist until the markdown viewer has built its visual
            // tree. An empty result reposts at Background priority while attempts is 0 through 7,
            // giving at most nine runs before it gives up silently.
            var links = ReleaseNotesViewer.GetVisualDescendants().OfType<CTextBlock>().ToArray();
            if (links.Length == 0)
            {
                if (attempts++ < 8)
                    Dispatcher.UIThread.Post(ApplyLinkTheme, DispatcherPriority.Background);
                return;
            }

            MarkdownLinkTheme.Apply(
                links,
                GetBrush("MarkdownLinkForeground", Brushes.DodgerBlue),
                GetBrush("MarkdownLinkHoverForeground", Brushes.LightBlue));
        }

        Dispatcher.UIThread.Post(ApplyLinkTheme, DispatcherPriority.Background);
    }

    /// <summary>
    /// The lookup uses the current theme variant, so light and dark themes can supply different
    /// brushes. A missing key or a non-brush resource yields the fallback.
    /// </summary>
    private IBrush GetBrush(string key, IBrush fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is IBrush brush ? brush : fallback;

    private static string BuildSummary(AvailableUpdate update)
    {
        return update.ReleasedAt is null
            ? "A newer public release is ready to download."
            : $"A newer public release was published on {update.ReleasedAt.Value.LocalDateTime:MMMM d, yyyy}.";
    }

    private static string BuildLatestVersionText(AvailableUpdate update)
    {
        // For example, DisplayVersion "2.1" with Build 450 gives "2.1 (build 450)", and a release
        // date is appended after a comma.
        var version = update.Build is null
            ? update.DisplayVersion
            : $"{update.DisplayVersion} (build {update.Build.Value})";
        return update.ReleasedAt is null
            ? version
            : $"{version}, released {update.ReleasedAt.Value.LocalDateTime:MMMM d, yyyy}";
    }

    private static string BuildDownloadText(AvailableUpdate update)
    {
        if (update.PlatformDownload is null)
            return "No platform-specific download was listed for this computer. The downloads page will show all available builds.";

        // Blank optional fields are skipped; for example, Name "Windows", FileType "msi" and an
        // empty Architecture and SizeLabel give "Windows, msi".
        var parts = new List<string> { update.PlatformDownload.Name };
        if (!string.IsNullOrWhiteSpace(update.PlatformDownload.FileType))
            parts.Add(update.PlatformDownload.FileType!);
        if (!string.IsNullOrWhiteSpace(update.PlatformDownload.Architecture))
            parts.Add(update.PlatformDownload.Architecture!);
        if (!string.IsNullOrWhiteSpace(update.PlatformDownload.SizeLabel))
            parts.Add(update.PlatformDownload.SizeLabel!);
        return string.Join(", ", parts);
    }

    private static string? BuildLicenseWarning(AvailableUpdate update, LicenseState state)
    {
        // No warning is shown for inactive licenses, development builds or licenses without an
        // expiry.
        if (state is null || !state.IsActivated || state.IsDevelopmentBuild)
            return null;
        if (state.ExpiresAt is null)
            return null;

        if (update.ReleasedAt is null)
        {
            // Without a release date no dates can be compared, so only the RequiresRenewal flag
            // decides.
            return state.RequiresRenewal
                ? "Your license covers this Studio version, but licensed features may require renewal in newer versions."
                : null;
        }

        // Both values are reduced to UTC calendar days, so a release on the same UTC day as the
        // expiry still counts as covered.
        var coveredThrough = DateOnly.FromDateTime(state.ExpiresAt.Value.UtcDateTime);
        var releasedOn = DateOnly.FromDateTime(update.ReleasedAt.Value.UtcDateTime);
        if (coveredThrough >= releasedOn)
            return null;

        return $"Your license covers Studio builds released up to {coveredThrough:yyyy-MM-dd}. " +
               $"This update was released on {releasedOn:yyyy-MM-dd}, so licensed features may require renewal after updating.";
    }

    private void OpenUrlAndClose(string? url)
    {
        if (OpenUrl(url))
            Close();
    }

    private bool OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;
        try
        {
            // UseShellExecute hands the URL to the operating system's default handler. Any
            // exception is shown in StatusText instead of being thrown, and the false return keeps
            // the dialog open.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            StatusText.Text = url;
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open " + url + ": " + ex.Message;
            return false;
        }
    }
}

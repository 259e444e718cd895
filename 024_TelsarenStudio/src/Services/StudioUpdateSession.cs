/*
 * Tracks the currently available IDE update and runs two kinds of feed checks. An automatic check
 * that is throttled to once every eight hours and gated by a preference, and a manual check that
 * always queries and turns the outcome into a status message. Both go through CheckFeedAsync,
 * which shares one in-flight fetch between concurrent callers. FetchUpdateAsync records the check
 * time and updates AvailableUpdate, hiding any version the user skipped. ShowUpdateAsync shows one
 * dialog at a time and saves a Skip choice to preferences.
 */
using Telsaren.Studio.Services.Licensing;

namespace Telsaren.Studio.Services;

/// <summary>
///     Coordinates automatic and manual update checks for the desktop IDE and tracks the update that is currently
///     available, honouring a version the user chose to skip.
/// </summary>
internal sealed class StudioUpdateSession
{
    /// <summary>
    /// The minimum time between automatic checks, measured from the end of the last fetch, whether
    /// it succeeded or failed.
    /// </summary>
    private static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(8);
    private readonly TimeProvider _clock;
    private IUpdateCheckService service;
    /// <summary>
    /// A TimeProvider timestamp, read with GetElapsedTime, so changes to the wall clock do not
    /// affect throttling.
    /// </summary>
    private long? _lastCheckTimestamp;
    /// <summary>
    /// Non-null while a fetch is running. Callers that arrive during that time await the same task.
    /// </summary>
    private Task<UpdateCheckResult>? _pendingCheck;
    private bool _showingUpdateDialog;

    public StudioUpdateSession(IUpdateCheckService service, TimeProvider? timeProvider = null)
    {
        this.service = service;
        _clock = timeProvider ?? TimeProvider.System;
    }

    public AvailableUpdate? AvailableUpdate { get; private set; }

    public event Action<AvailableUpdate?>? AvailableUpdateChanged;

    public async Task CheckAutomaticallyAsync()
    {
        // An automatic request made during a running check returns at once instead of awaiting it.
        if (_pendingCheck != null) return;
        // For example, a check 3 hours ago means nothing happens; after 8 hours or more, a new
        // fetch runs.
        if (_lastCheckTimestamp is { } lastCheck &&
            _clock.GetElapsedTime(lastCheck) < AutomaticCheckInterval)
            return;
        if (!PreferencesService.Load().CheckForUpdatesAutomatically) return;
        await CheckFeedAsync();
    }

    public async Task<string> CheckManuallyAsync(ILicenseService licenseService,
        Func<AvailableUpdate, LicenseState?, Task<UpdateDialogResult>> showDialog)
    {
        var result = await CheckFeedAsync();
        // The returned text reflects the dialog outcome: the skip message only when the user chose
        // Skip.
        if (result.Update is { } update && result.Status == UpdateCheckStatus.UpdateAvailable)
            return await ShowUpdateAsync(update, licenseService, showDialog)
                ? $"Skipped update {update.DisplayVersion}."
                : $"Update available: Telsaren Studio {update.DisplayVersion}";
        return result.Status switch
        {
            UpdateCheckStatus.UpdateAvailable => "The update feed did not include update details.",
            UpdateCheckStatus.UpToDate => "Telsaren Studio is up to date.",
            UpdateCheckStatus.NotAvailable => "No public update is available.",
            _ => result.Message ?? "Could not check for updates."
        };
    }

    public async Task<bool> ShowUpdateAsync(AvailableUpdate update, ILicenseService licenseService,
        Func<AvailableUpdate, LicenseState?, Task<UpdateDialogResult>> showDialog)
    {
        // This guard prevents a second dialog while one is open. Such a request just reports false
        // (not skipped).
        if (showDialog == null || _showingUpdateDialog) return false;
        _showingUpdateDialog = true;
        try
        {
            LicenseState? licenseState = null;
            try
            {
                licenseState = await licenseService.GetStateAsync(CancellationToken.None);
            }
            catch
            {
                // The dialog is shown without license details when licensing is unavailable.
            }

            // Any result other than Skip leaves preferences and AvailableUpdate unchanged.
            if (await showDialog(update, licenseState) != UpdateDialogResult.Skip) return false;
            var prefs = PreferencesService.Load();
            prefs.SkippedUpdateVersion = update.Version;
            PreferencesService.Save(prefs);
            // The available update is cleared only if it is the version just skipped, which raises
            // AvailableUpdateChanged.
            if (AvailableUpdate is { } active && IsSameVersion(active, update.Version)) SetAvailableUpdate(null);
            return true;
        }
        finally
        {
            // The flag is reset in finally, so a throwing dialog does not block later dialogs.
            _showingUpdateDialog = false;
        }
    }

    private async Task<UpdateCheckResult> CheckFeedAsync()
    {
        // ??= reuses a running fetch rather than starting a second one.
        var request = _pendingCheck ??= FetchUpdateAsync();
        try
        {
            return await request;
        }
        finally
        {
            // The field is cleared only if it still holds this request, so a caller finishing late
            // cannot null out a newer fetch.
            if (ReferenceEquals(_pendingCheck, request)) _pendingCheck = null;
        }
    }

    private async Task<UpdateCheckResult> FetchUpdateAsync()
    {
        UpdateCheckResult result;
        try
        {
            result = await service.CheckAsync(StudioBuildInfo.Version, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Exceptions become a Failed result, so callers get a message rather than an
            // exception.
            result = UpdateCheckResult.Failed("Could not check for updates: " + ex.Message);
        }

        _lastCheckTimestamp = _clock.GetTimestamp();

        // Failed or unknown statuses leave AvailableUpdate as it was.
        switch (result.Status)
        {
            case UpdateCheckStatus.UpdateAvailable:
                if (result.Update is { } update)
                {
                    var skippedVersion = PreferencesService.Load().SkippedUpdateVersion;
                    SetAvailableUpdate(IsSameVersion(update, skippedVersion) ? null : update);
                }

                break;
            case UpdateCheckStatus.UpToDate:
            case UpdateCheckStatus.NotAvailable:
                SetAvailableUpdate(null);
                break;
        }

        return result;
    }

    private static bool IsSameVersion(AvailableUpdate update, string? version)
    {
        // The comparison ignores case, and a null skipped version never matches a real one.
        return string.Equals(update.Version, version, StringComparison.OrdinalIgnoreCase);
    }

    private void SetAvailableUpdate(AvailableUpdate? update)
    {
        // Listeners are notified only when the value changes under the type's == operator.
        if (AvailableUpdate == update) return;
        AvailableUpdate = update;
        AvailableUpdateChanged?.Invoke(update);
    }
}

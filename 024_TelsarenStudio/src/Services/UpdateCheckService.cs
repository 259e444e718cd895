/*
 * Checks for a newer release by fetching a JSON manifest from the configured feed and comparing
 * its loosely parsed version with the running one. A missing or unavailable manifest gives
 * NotAvailable, an unparsable feed version gives a failure, and an equal or older version gives
 * UpToDate. Otherwise the result carries this runtime's download, when listed, and the release
 * date, when it parses. Network and JSON exceptions are not caught here and reach the caller.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.Services;

/// <summary>
/// Reads the release feed named by <see cref="UpdateConfiguration"/> and compares its version
/// with the running one.
/// </summary>
public sealed class UpdateCheckService : IUpdateCheckService
{
    private readonly UpdateConfiguration _configuration;

    public UpdateCheckService(UpdateConfiguration? configuration = null)
    {
        _configuration = configuration ?? UpdateConfiguration.Default;
    }

    public async Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken ct)
    {
        // A new client for each check, disposed at the end; the configured timeout bounds the
        // request.
        using var http = new HttpClient { Timeout = _configuration.Timeout };
        var manifest = await http.GetFromJsonAsync<UpdateReleaseManifest>(_configuration.FeedUrl, ct).ConfigureAwait(false);
        if (manifest is null || !manifest.Available)
            return new UpdateCheckResult(UpdateCheckStatus.NotAvailable);
        if (!TryParseVersion(manifest.Version, out var latest))
            return UpdateCheckResult.Failed("The update feed did not give a valid version.");
        // If the running version cannot be parsed, the check falls through and offers the update.
        if (TryParseVersion(currentVersion, out var current) && latest <= current)
            return new UpdateCheckResult(UpdateCheckStatus.UpToDate);

        UpdateReleaseDownload? download = null;
        // Looked up by the process's runtime identifier, for example "linux-x64". A missing key or
        // a null Downloads leaves download null, and the update is still reported.
        manifest.Downloads?.TryGetValue(RuntimeInformation.RuntimeIdentifier, out download);
        // A date without an offset is read as UTC; an unparsable one becomes null.
        DateTimeOffset? releasedAt = DateTimeOffset.TryParse(manifest.ReleasedAt, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var released) ? released : null;
        return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, new AvailableUpdate(
            manifest.Version!, manifest.Version!, manifest.Build, releasedAt, manifest.ReleaseNotesUrl,
            manifest.ReleaseNotes, download));
    }

    /// <summary>Accepts "1.2", "1.2.3" and a leading "v"; anything after '-' or '+' is ignored.</summary>
    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version();
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Trims, drops leading v's, and cuts at the first '-' or '+': " v1.4.0-beta+7 " becomes
        // "1.4.0". Version.TryParse needs two to four parts, so "1" alone fails.
        var core = text.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        if (!Version.TryParse(core, out var parsed))
            return false;
        version = parsed;
        return true;
    }
}

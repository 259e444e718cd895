/*
 * Manages Studio licence activation against a remote licensing service over HTTP. One activation
 * is saved in a local store, and each offline credential the service returns is checked with a
 * public-key verifier before it is trusted. Operations that touch the saved activation run through
 * UseStoreAsync, which serializes them on one static semaphore and turns local storage errors into
 * a "local_storage" failure state. Requests go through SendAsync and PostJsonAsync, replies pass
 * VerifiedActivation, and ReadState turns an activation into a LicenseState by comparing the
 * credential's coverage with the release date. Temporary activations use a random device id, live
 * only in memory, and are released again when they are not accepted.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Services.Licensing;

sealed partial class KeyTowerLicenseService(HttpClient http, Uri origin, string publicKey,
    string directory, DateOnly releaseDate) : ILicenseService, ILicenseDisplayVerification
{
    /// <summary>
    /// Static, so one gate with a single slot is shared by every instance of this service in the
    /// process; temporary activation and scoped deactivation do not take it.
    /// </summary>
    static readonly SemaphoreSlim Operations = new(1);
    const string DisplayUnavailable = "Purchase email verification is unavailable. Try again later.";
    const string ActivationChanged = "The saved activation changed. Reopen purchase email verification to try again.";
    /// <summary>
    /// Create can return null, which makes IsConfigured false, so most operations then report
    /// not_configured or DisplayUnavailable without contacting the service.
    /// </summary>
    readonly KeyTowerCredential? _verifier = KeyTowerCredential.Create(publicKey);
    readonly KeyTowerLicenseStore _store = new(directory);
    /// <summary>
    /// Maps each temporary activation id to the random device id it was created with; it is kept in
    /// memory only and is concurrent because the temporary paths run outside the semaphore.
    /// </summary>
    readonly ConcurrentDictionary<string, string> _temporaryDevices = new(StringComparer.Ordinal);

    bool IsConfigured => origin is not null && _verifier is not null;
    internal bool HasSavedActivation => _store.HasActivation;

    /// <summary>
    /// Only reads the store and re-verifies the saved credential locally; no request is sent.
    /// </summary>
    public Task<LicenseState> GetStateAsync(CancellationToken ct) => UseStoreAsync(
        () => Task.FromResult(ReadState(_store.Load())), state => state, ct);

    public Task<LicenseActivationResult> ActivateAsync(string licenseKey, CancellationToken ct)
    {
        // The previous activation is read with storage errors swallowed, so an unreadable saved
        // file does not block a fresh activation; it only supplies a licensee name to carry over.
        return UseStoreAsync(() => ActivateCoreAsync(licenseKey.Trim(), ct, ReadPreviousActivation()),
            state => new LicenseActivationResult(false, state, state.FailureReason), ct);
    }

    internal Task<LicenseActivationResult> MigrateAsync(string key, string sourceInstance, string? licensedTo, CancellationToken ct)
    {
        // No previous activation is passed, so the licensedTo argument is kept as given; a
        // non-null sourceInstance makes ActivateCoreAsync send "adopt" instead of "activate".
        return UseStoreAsync(() => ActivateCoreAsync(key, ct, null, sourceInstance: sourceInstance, licensedTo: licensedTo),
            state => new LicenseActivationResult(false, state, state.FailureReason), ct);
    }

    public Task<LicenseActivationResult> RepairActivationAsync(CancellationToken ct)
    {
        // Re-activates with the saved key; because that key equals itself, ActivateCoreAsync keeps
        // the saved licensee name.
        return UseStoreAsync(async () =>
        {
            var stored = _store.Load();
            return stored is null
                ? new LicenseActivationResult(false, ReadState(null), "There is no saved licence activation to repair.")
                : await ActivateCoreAsync(stored.Key, ct, stored);
        }, state => new LicenseActivationResult(false, state, state.FailureReason), ct);
    }

    public Task<LicenseValidationResult> ValidateAsync(bool force, CancellationToken ct)
    {
        return UseStoreAsync(async () =>
        {
            var stored = _store.Load();
            var state = ReadState(stored);
            if (!IsConfigured || stored is null)
                return new LicenseValidationResult(false, state, state.FailureReason);
            // Without force, a check younger than 24 hours is reused: a check made 22 hours ago
            // returns the locally verified state with no request, while one made 25 hours ago
            // contacts the service.
            if (!force && DateTimeOffset.UtcNow - stored.CheckedAt < TimeSpan.FromHours(24))
                return new LicenseValidationResult(state.CanUseLicensedFeatures, state, state.FailureReason);
            var device = _store.GetDeviceId();
            var response = await SendAsync("validate", stored.Key, device, stored.Instance, ct);
            // An unreachable service leaves the saved activation unchanged, and whether licensed
            // features stay usable depends only on the local credential's coverage.
            if (response.Unavailable)
            {
                var offline = ReadState(stored, offline: true);
                return new LicenseValidationResult(offline.CanUseLicensedFeatures, offline, offline.FailureReason);
            }
            // Passing the saved instance requires the reply to name that same activation.
            var verified = VerifiedActivation(stored.Key, response, device, stored.Instance);
            // A rejected reply drops the credential and stores the service's error as Denial, so
            // ReadState later reports that error; in both branches CheckedAt moves to now,
            // restarting the 24-hour window.
            verified = verified is null
                ? stored with { Credential = null, Denial = response.Error, CheckedAt = DateTimeOffset.UtcNow, Usage = null }
                : verified with { LicensedTo = stored.LicensedTo };
            _store.Save(verified);
            var current = ReadState(verified);
            return new LicenseValidationResult(current.CanUseLicensedFeatures, current, current.FailureReason);
        }, state => new LicenseValidationResult(false, state, state.FailureReason), ct);
    }

    public Task<(string? Challenge, string? Error)> RequestDisplayCodeAsync(string instance, string email,
        CancellationToken ct)
    {
        return UseStoreAsync(async () =>
        {
            if (!IsConfigured)
                return ((string?)null, DisplayUnavailable);
            // Also fails when nothing is saved, because a null instance never equals the instance
            // the caller passes.
            if (_store.Load()?.Instance != instance)
                return (null, ActivationChanged);
            email = email.Trim();
            if (email.Length > 254 || !MailAddress.TryCreate(email, out var address)
                || address.Address != email)
                return (null, "Enter the email address you used to buy the licence.");
            // This call sends no licence key header and succeeds only on 202 Accepted.
            var response = await PostJsonAsync("v1/recovery/start", new { email }, ct,
                HttpStatusCode.Accepted);
            var challenge = KeyTowerCredential.Text(response.Body, "challenge");
            // Even a successful reply counts as unavailable unless its challenge is exactly 32 hex
            // characters.
            return response.Success && IsHex(challenge, 32)
                ? (challenge, (string?)null)
                : (null, DisplayUnavailable);
        }, state => (null, state.FailureReason), ct);
    }

    public Task<string?> VerifyDisplayCodeAsync(string instance, string challenge, string code,
        CancellationToken ct)
    {
        return UseStoreAsync(async () =>
        {
            if (!IsConfigured)
                return DisplayUnavailable;
            var stored = _store.Load();
            if (stored is null || stored.Instance != instance)
                return ActivationChanged;
            code = code.Trim();
            // Only the code is trimmed; the challenge must arrive exactly as returned by
            // RequestDisplayCodeAsync.
            if (!IsHex(challenge, 32) || !IsHex(code, 12))
                return "Enter the 12-character code from the verification email.";
            var response = await PostJsonAsync("v1/recovery/verify", new { challenge, code, instance }, ct);
            if (!response.Success)
                return response.Unavailable
                    ? DisplayUnavailable
                    : "Could not verify this licence. Check the code and purchase email, or request another code.";
            // A licensee name that CleanLicensee rejects is treated as unavailable and nothing is
            // saved.
            var licensee = LicenseState.CleanLicensee(KeyTowerCredential.Text(response.Body, "licensed_to"));
            if (licensee is null)
                return DisplayUnavailable;
            // Checked before saving, so a cancelled call leaves the saved activation as it was
            // even after the service accepted the code.
            ct.ThrowIfCancellationRequested();
            // Only the licensee name changes; the credential and check time stay as saved.
            _store.Save(stored with { LicensedTo = licensee });
            return null;
        }, state => state.FailureReason, ct);
    }

    /// <summary>
    /// A null text fails the length check, and Uri.IsHexDigit accepts both letter cases.
    /// </summary>
    static bool IsHex(string? text, int length) => text?.Length == length && text.All(Uri.IsHexDigit);

    /// <summary>
    /// Catches the same exception kinds that UseStoreAsync maps to local_storage, but yields no
    /// activation instead.
    /// </summary>
    KeyTowerLocalActivation? ReadPreviousActivation()
    {
        try { return _store.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException) { return null; }
    }

    public Task<LicenseDeactivationResult> DeactivateAsync(CancellationToken ct)
    {
        return UseStoreAsync(async () =>
        {
            var stored = _store.Load();
            // Having nothing saved counts as a successful deactivation.
            if (stored is null) return new LicenseDeactivationResult(true, ReadState(null), null);
            if (!IsConfigured) return new LicenseDeactivationResult(false, ReadState(stored), "Licensing is unavailable in this build of Studio.");
            // The saved activation is cleared only after the service confirms the release, so a
            // failed release can be retried.
            if (!await ReleaseAsync(stored.Key, _store.GetDeviceId(), stored.Instance, ct))
                return new LicenseDeactivationResult(false, ReadState(stored), "Studio could not deactivate this device. Try again.");
            _store.Clear();
            return new LicenseDeactivationResult(true, ReadState(null), null);
        }, state => new LicenseDeactivationResult(false, state, state.FailureReason), ct);
    }

    public Task<LicenseDeactivationResult> ForgetLocalActivationAsync(CancellationToken ct)
    {
        return UseStoreAsync(() =>
        {
            // Clears the saved activation without contacting the service.
            _store.Clear();
            return Task.FromResult(new LicenseDeactivationResult(true, ReadState(null), null));
        }, state => new LicenseDeactivationResult(false, state, state.FailureReason), ct);
    }

    /// <summary>
    /// Does not take the semaphore and never writes the store; an accepted activation is tracked
    /// only in _temporaryDevices.
    /// </summary>
    public async Task<LicenseActivationResult> CreateTemporaryActivationAsync(string licenseKey, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!IsConfigured)
            return ActivationFailure("not_configured");
        var key = licenseKey.Trim();
        if (key.Length == 0)
            return new LicenseActivationResult(false, ReadState(null), "Enter a licence key.");
        // 32 random bytes give a 64-character lowercase hex device id that is new on every call.
        var device = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        KeyTowerReply response;
        KeyTowerLocalActivation? verified;
        try
        {
            // One retry is made when the first attempt finds the service unavailable.
            response = await SendAsync("activate", key, device, null, ct, temporary: true);
            if (response.Unavailable)
                response = await SendAsync("activate", key, device, null, ct, temporary: true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The first request may have reached the service, so activation is re-sent with the
            // same device id and no token, any activation it reports is released, and the
            // cancellation is rethrown.
            var cancelledResponse = await SendAsync("activate", key, device, null,
                CancellationToken.None, temporary: true);
            await ReleaseUnacceptedActivationAsync(key, device, cancelledResponse);
            throw;
        }
        verified = VerifiedActivation(key, response, device, null);
        if (verified is not null)
        {
            var state = ReadState(verified, device: device);
            // The activation is kept only if its coverage allows use, the call was not cancelled,
            // and its id is not already tracked; any other outcome falls through to release.
            if (state.CanUseLicensedFeatures && !ct.IsCancellationRequested
                && _temporaryDevices.TryAdd(verified.Instance, device))
                return new LicenseActivationResult(true, state, null);
        }
        // Releases whatever activation a successful reply named, even one that failed
        // verification.
        await ReleaseUnacceptedActivationAsync(key, device, response);
        ct.ThrowIfCancellationRequested();
        return ActivationFailure(response.Error);
    }

    public async Task<LicenseDeactivationResult> DeactivateScopedInstanceAsync(
        string licenseKey, string instanceId, CancellationToken ct)
    {
        // Only ids created by CreateTemporaryActivationAsync on this instance can be released; an
        // unknown id fails without a request, and a failed release keeps the entry for a retry.
        var released = _temporaryDevices.TryGetValue(instanceId, out var device)
            && await ReleaseAsync(licenseKey.Trim(), device!, instanceId, ct);
        if (released)
        {
            _temporaryDevices.TryRemove(instanceId, out _);
            return new LicenseDeactivationResult(true, ReadState(null), null);
        }
        return new LicenseDeactivationResult(false, ReadState(null),
            "Studio could not release the temporary activation.");
    }

    async Task ReleaseUnacceptedActivationAsync(string key, string device, KeyTowerReply response)
    {
        // Runs with CancellationToken.None, so the release is still sent after the caller has
        // cancelled.
        if (response.Success
            && KeyTowerCredential.Text(response.Body, "activation_id") is { Length: > 0 } instance)
            await ReleaseAsync(key, device, instance, CancellationToken.None);
    }

    async Task<bool> ReleaseAsync(string key, string device, string instance, CancellationToken ct)
    {
        var response = await SendAsync("release", key, device, instance, ct);
        // One retry is made when the service is unavailable.
        if (response.Unavailable)
            response = await SendAsync("release", key, device, instance, ct);
        // && binds tighter than ||: "inactive_device" counts as released on its own, otherwise the
        // reply must be an object whose "released" is literally true.
        return response.Error is "inactive_device"
            || response.Success && response.Body.ValueKind == JsonValueKind.Object
            && response.Body.TryGetProperty("released", out var released)
            && released.ValueKind == JsonValueKind.True;
    }

    async Task<LicenseActivationResult> ActivateCoreAsync(string key, CancellationToken ct,
        KeyTowerLocalActivation? stored, string? sourceInstance = null, string? licensedTo = null)
    {
        if (!IsConfigured)
            return ActivationFailure("not_configured");
        if (string.IsNullOrEmpty(key))
            return new LicenseActivationResult(false, ReadState(null), "Enter a licence key.");
        var device = _store.GetDeviceId();
        // With a source instance the service is asked to adopt that activation for this device
        // instead of creating a new one.
        var response = sourceInstance is null
            ? await SendAsync("activate", key, device, null, ct)
            : await SendAsync("adopt", key, device, null, ct, sourceInstance: sourceInstance);
        var verified = VerifiedActivation(key, response, device, null);
        if (verified is null)
            return ActivationFailure(response.Error);
        // The saved licensee name carries over only when the keys match ignoring case, so
        // "abcd-1234" and "ABCD-1234" count as the same key.
        if (stored is not null && string.Equals(stored.Key, key, StringComparison.OrdinalIgnoreCase))
            licensedTo = stored.LicensedTo;
        verified = verified with { LicensedTo = licensedTo };
        var state = ReadState(verified, device: device);
        // A verified activation that does not cover this release is reported but not saved, so any
        // earlier saved activation stays in place.
        if (state.CanUseLicensedFeatures)
            _store.Save(verified);
        return new LicenseActivationResult(state.CanUseLicensedFeatures, state, state.FailureReason);
    }

    KeyTowerLocalActivation? VerifiedActivation(string key, KeyTowerReply response, string device,
        string? expectedInstance)
    {
        // Requires a successful reply for this product, a non-empty activation id matching any
        // expected one, and an offline_licence that the verifier accepts for this device and
        // activation; Clone keeps the credential valid apart from the reply's document.
        if (response.Success && KeyTowerCredential.Text(response.Body, "product_code") == "telsaren-studio"
            && KeyTowerCredential.Text(response.Body, "activation_id") is { Length: > 0 } instance
            && (expectedInstance is null || instance == expectedInstance)
            && response.Body.TryGetProperty("offline_licence", out var credential)
            && _verifier?.Verify(credential, device, instance) is not null)
            return new KeyTowerLocalActivation(key, instance, credential.Clone(), null, DateTimeOffset.UtcNow,
                ReadDeviceUsage(response.Body));
        return null;
    }

    static KeyTowerDeviceUsage? ReadDeviceUsage(JsonElement body)
    {
        // device_usage must be an integer of at least 1 and device_limit must be present,
        // otherwise no usage is recorded.
        if (!body.TryGetProperty("device_usage", out var usage) || usage.ValueKind != JsonValueKind.Number
            || !usage.TryGetInt32(out var used) || used < 1 || !body.TryGetProperty("device_limit", out var limit))
            return null;
        // A null limit means unlimited: usage 2 with limit null gives (2, null), limit 3 gives (2,
        // 3), and limit 0 drops the usage entirely.
        if (limit.ValueKind == JsonValueKind.Null)
            return new KeyTowerDeviceUsage(used, null);
        return limit.ValueKind == JsonValueKind.Number && limit.TryGetInt32(out var count) && count > 0
            ? new KeyTowerDeviceUsage(used, count) : null;
    }

    LicenseState ReadState(KeyTowerLocalActivation? stored, bool offline = false, string? device = null)
    {
        // An unconfigured build reports not_configured even when an activation is saved.
        if (!IsConfigured) return Failure("not_configured");
        if (stored is null) return new LicenseState { StudioReleaseDate = releaseDate };
        var state = new LicenseState
        {
            IsActivated = true, InstanceId = stored.Instance, LicenseKey = stored.Key,
            StudioReleaseDate = releaseDate, LastValidatedAt = stored.CheckedAt,
            KeyTowerLicensee = stored.LicensedTo
        };
        // The credential is verified again on every read, against the given device or the store's
        // device id; temporary activations pass their random device here.
        var coverage = stored.Credential is { } credential
            ? _verifier?.Verify(credential, device ?? _store.GetDeviceId(), stored.Instance) : null;
        if (coverage is null)
        {
            // Without a credential, the stored Denial or else "bad_receipt" is mapped, and
            // "bad_receipt" falls to Failure's generic message.
            var failure = Failure(stored.Denial ?? "bad_receipt");
            return state with { Condition = failure.Condition, FailureReason = failure.FailureReason };
        }
        var now = DateTimeOffset.UtcNow;
        // Coverage needs an update cutoff no earlier than the release date plus a use period that
        // is unset or still running; a release one day past the cutoff is NotEligible whatever the
        // use period says.
        var covers = coverage.UpdateCutoff is { } cutoff && releaseDate <= cutoff
            && (coverage.UseUntil is null || now < coverage.UseUntil);
        return state with
        {
            Condition = covers ? offline ? LicenseCondition.Offline : LicenseCondition.Active
                : LicenseCondition.NotEligible,
            CanUseLicensedFeatures = covers, IsOffline = offline,
            RequiresRenewal = coverage.UpdateCutoff is { } expiredCutoff
                && expiredCutoff < DateOnly.FromDateTime(now.UtcDateTime),
            FailureReason = covers ? null : "This licence does not cover this Studio release or its use period has ended.",
            ExpiresAt = coverage.UpdateCutoff is { } updateAccessEnds
                ? new DateTimeOffset(updateAccessEnds.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
                : null,
            ActivationUsage = stored.Usage?.Used,
            ActivationLimit = stored.Usage?.Limit,
            IsActivationLimitUnlimited = stored.Usage is { Limit: null }
        };
    }

    LicenseActivationResult ActivationFailure(string? error)
    {
        var failure = Failure(error);
        return new LicenseActivationResult(false, failure, failure.FailureReason);
    }

    LicenseState Failure(string? error)
    {
        // Any code not listed, including null and "bad_receipt", gives NotEligible with the
        // generic verification message.
        var (condition, message) = error switch
        {
            "device_limit" => (LicenseCondition.ActivationLimitReached, "This licence has reached its activation limit. Use Manage Activations to remove an old device."),
            "inactive_device" => (LicenseCondition.RemoteActivationMissing, "Use Repair Activation to register this device again."),
            "inactive_licence" => (LicenseCondition.Disabled, "This licence is no longer active."),
            "licence_expired" or "release_not_covered" => (LicenseCondition.Expired, "This licence does not cover this Studio release or its use period has ended."),
            "invalid_licence" => (LicenseCondition.InvalidKey, "Licence key not recognised. Check that you copied the full key and try again."),
            "unavailable" => (LicenseCondition.Offline, "Studio could not reach the licensing service. Check your connection and try again."),
            "not_configured" => (LicenseCondition.NotConfigured, "Licensing is unavailable in this build of Studio."),
            "local_storage" => (LicenseCondition.NoActivation, "Studio could not read the saved activation. Contact Telsaren support if reactivating does not resolve the problem."),
            _ => (LicenseCondition.NotEligible, "Studio could not verify the licence for this device. Try again or contact Telsaren support.")
        };
        // IsActivated stays false, so failure states never claim a saved activation.
        return new LicenseState { IsConfigured = IsConfigured, Condition = condition, FailureReason = message, StudioReleaseDate = releaseDate };
    }

    Task<KeyTowerReply> SendAsync(string operation, string key, string device, string? instance, CancellationToken ct,
        bool temporary = false, string? sourceInstance = null)
    {
        // A release sends only the product, the device id and the activation id; the other fields
        // are added for every other operation.
        Dictionary<string, string?> body = new() { ["product_code"] = "telsaren-studio", ["device_id"] = device };
        if (operation != "release")
        {
            body["release_date"] = releaseDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Control and format characters are removed and the name is capped at 120 characters
            // after the "CI (" prefix is added.
            var name = temporary ? $"CI ({Environment.MachineName})" : Environment.MachineName;
            body["device_name"] = new string(name.Where(ch => !char.IsControl(ch)
                && char.GetUnicodeCategory(ch) != UnicodeCategory.Format).Take(120).ToArray());
        }
        if (instance is not null) body["activation_id"] = instance;
        if (sourceInstance is not null) body["source_instance_id"] = sourceInstance;
        // The key goes to PostJsonAsync separately so it is sent in the header rather than the
        // body.
        return PostJsonAsync($"v1/licences/{operation}", body, ct, key: key);
    }

    /// <summary>
    /// Posts body as JSON to path under origin; a licence key travels in the Authorization header,
    /// never in the body. Success needs the expected status; the reply's "error" code is kept either
    /// way. An unreachable service, a timeout or a 5xx answer is Unavailable ("unavailable").
    /// </summary>
    async Task<KeyTowerReply> PostJsonAsync(string path, object body, CancellationToken ct,
        HttpStatusCode expected = HttpStatusCode.OK, string? key = null)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, path))
            {
                Content = JsonContent.Create(body)
            };
            if (key is not null)
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
            using var response = await http.SendAsync(request, ct);
            // Any 5xx answer is reported as unavailable without reading its body.
            if ((int)response.StatusCode >= 500)
                return new KeyTowerReply(false, default, "unavailable", Unavailable: true);
            JsonElement reply = default;
            try
            {
                // A body that is not valid JSON is ignored and leaves reply default; success still
                // depends only on the status code.
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                // Cloned so the element outlives the disposed document.
                reply = document.RootElement.Clone();
            }
            catch (JsonException) { }
            var success = response.StatusCode == expected;
            // A failure whose body carries no "error" text is recorded as "unexpected_reply".
            return new KeyTowerReply(success, reply, success ? null : KeyTowerCredential.Text(reply, "error") ?? "unexpected_reply");
        }
        catch (HttpRequestException)
        {
            return new KeyTowerReply(false, default, "unavailable", Unavailable: true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new KeyTowerReply(false, default, "unavailable", Unavailable: true);
        }
    }

    async Task<T> UseStoreAsync<T>(Func<Task<T>> action, Func<LicenseState, T> onError, CancellationToken ct)
    {
        // Waiting sits outside the try, so a cancelled wait throws without ever calling Release.
        await Operations.WaitAsync(ct);
        try { return await action(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
            or JsonException) { return onError(Failure("local_storage")); }
        finally { Operations.Release(); }
    }

    /// <summary>
    /// Body is default when the service was unreachable or returned no valid JSON; Unavailable is
    /// true only for unreachable, timed-out or 5xx calls.
    /// </summary>
    sealed record KeyTowerReply(bool Success, JsonElement Body, string? Error, bool Unavailable = false);
}

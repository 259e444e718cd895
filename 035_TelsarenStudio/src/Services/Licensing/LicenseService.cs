/*
 * Manages one locally stored license activation against a remote license API. It activates,
 * validates, repairs and deactivates that activation and turns each outcome into a LicenseState
 * for callers. Activation, validation and repair call the client, save a LicenseActivation through
 * the store, then reload it so the state is built from the record as the store returns it.
 * BuildState and ResolveCondition decide the condition and whether licensed features may be used,
 * from the saved record, the configured store, product, variant and release date, and any failure
 * text. Most paths add entries to the shared diagnostics journal, which GetDiagnosticsAsync
 * snapshots.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.Licensing;

public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Remote license API client; its responses carry transport-failure, success, error text,
    /// license key, meta and instance parts that the methods below inspect.
    /// </summary>
    private readonly ILemonSqueezyLicenseClient _client;
    /// <summary>
    /// Persists the single saved activation; every remote-backed path reloads from it after saving.
    /// </summary>
    private readonly ILicenseStore _store;
    private readonly LicenseConfiguration _configuration;
    /// <summary>
    /// Source of the current UTC time, used for validation timestamps, the cache window and renewal
    /// checks.
    /// </summary>
    private readonly ILicenseClock _clock;

    /// <summary>
    /// Default wiring with the concrete client, store, default configuration and system clock.
    /// </summary>
    public LicenseService()
        : this(
            new LemonSqueezyLicenseClient(),
            new LicenseStore(),
            LicenseConfiguration.Default,
            new SystemLicenseClock())
    {
    }

    /// <summary>
    /// Lets callers supply their own client, store, configuration and clock; the arguments are
    /// stored as given.
    /// </summary>
    internal LicenseService(
        ILemonSqueezyLicenseClient client,
        ILicenseStore store,
        LicenseConfiguration configuration,
        ILicenseClock clock)
    {
        _client = client;
        _store = store;
        _configuration = configuration;
        _clock = clock;
    }

    public async Task<LicenseState> GetStateAsync(CancellationToken ct)
    {
        // Only reads the saved record; no remote call is made and nothing is saved.
        var stored = await _store.LoadAsync(ct);
        return BuildState(stored, false, null);
    }

    public async Task<LicenseActivationResult> ActivateAsync(string licenseKey, CancellationToken ct)
    {
        // Trimmed first, so the key compared with the saved one and sent to the client has no
        // surrounding whitespace.
        licenseKey = licenseKey.Trim();
        LicenseDiagnosticsJournal.Record("activate", "started", "Activation requested.");
        // Configuration is checked before the key, so an unconfigured build reports that even when
        // the key is empty.
        if (!_configuration.IsConfigured)
            return FailureActivation("Licensing is not configured for this Telsaren Studio build.");
        if (string.IsNullOrWhiteSpace(licenseKey))
            return FailureActivation("Enter a license key.");

        var existing = await _store.LoadAsync(ct);
        // The reuse path applies only when a saved activation exists, is not marked missing
        // remotely, has an instance id and was made with the same key, compared case-sensitively.
        if (existing?.HasActivation == true
            && !existing.RemoteActivationMissing
            && !string.IsNullOrWhiteSpace(existing.InstanceId)
            && string.Equals(_store.TryGetLicenseKey(existing), licenseKey, StringComparison.Ordinal))
        {
            var validation = await _client.ValidateAsync(licenseKey, existing.InstanceId, ct);
            // An expired key still counts when its expiry date is not before this build's release
            // date.
            var expiredForThisBuild = validation.LicenseKey is not null
                && IsExpiredStatus(validation.LicenseKey)
                && ApiLicenseEntitlesThisBuild(validation);
            // A transport failure or a plain failure falls through to a fresh activation instead
            // of returning an error.
            if (!validation.IsTransportFailure && (validation.Succeeded || expiredForThisBuild))
            {
                // Reuse also needs full metadata, no instance-not-found error and a response that
                // passes the store, product, variant and instance checks; otherwise a new instance
                // is created below.
                if (validation.LicenseKey is not null
                    && validation.Meta is not null
                    && LicenseErrorClassifier.Classify(validation.Error) != LemonSqueezyErrorKind.InstanceNotFound
                    && ValidateApiLicense(validation, requireInstance: true) is null)
                {
                    // Re-saving refreshes status, expiry, usage and the validation time without
                    // creating another remote instance.
                    var reusedActivation = CreateActivation(licenseKey, validation);
                    await _store.SaveAsync(reusedActivation, ct);
                    var reusedStored = await _store.LoadAsync(ct);
                    var reusedState = BuildState(reusedStored, false, null);
                    LicenseDiagnosticsJournal.Record("activate", "already-active", "The saved activation is still valid; reused without creating a duplicate.");
                    return new LicenseActivationResult(true, reusedState, null);
                }
            }
        }

        // Reached when the reuse checks fail; the instance is named after this machine.
        var response = await _client.ActivateAsync(licenseKey, BuildInstanceName(), ct);
        return await HandleActivateResponseAsync(licenseKey, response, saveToStore: true, ct);
    }

    public async Task<LicenseActivationResult> CreateTemporaryActivationAsync(string licenseKey, CancellationToken ct)
    {
        // Same input checks as ActivateAsync, but the saved record is neither read nor written;
        // the caller is expected to release the instance later with DeactivateScopedInstanceAsync.
        licenseKey = licenseKey.Trim();
        LicenseDiagnosticsJournal.Record("activate", "started", "Temporary command-scoped activation requested.");
        if (!_configuration.IsConfigured)
            return FailureActivation("Licensing is not configured for this Telsaren Studio build.");
        if (string.IsNullOrWhiteSpace(licenseKey))
            return FailureActivation("Enter a license key.");

        var response = await _client.ActivateAsync(licenseKey, BuildInstanceName(), ct);
        return await HandleActivateResponseAsync(licenseKey, response, saveToStore: false, ct);
    }

    /// <summary>
    /// Shared by persistent and temporary activation; saveToStore decides whether the result is
    /// written to the store or only described in memory.
    /// </summary>
    private async Task<LicenseActivationResult> HandleActivateResponseAsync(
        string licenseKey,
        LicenseApiResponse response,
        bool saveToStore,
        CancellationToken ct)
    {
        // Without key data or meta nothing can be checked, so this fails before any success test.
        if (response.LicenseKey is null || response.Meta is null)
        {
            LicenseDiagnosticsJournal.Record("activate", "failed", response.Error ?? "Activation response did not include licence metadata.");
            return FailureActivation(response.Error ?? "The license key could not be activated.");
        }

        // Lets an expired key through when its expiry still covers this build's release date.
        var expiredForThisBuild = IsExpiredStatus(response.LicenseKey) && ApiLicenseEntitlesThisBuild(response);
        if (!response.Succeeded && !expiredForThisBuild)
        {
            var kind = LicenseErrorClassifier.Classify(response.Error);
            // A key the classifier reports as invalid always gets the fixed message; other
            // failures keep the service text or a generic one.
            var error = kind == LemonSqueezyErrorKind.InvalidKey
                ? "Invalid license key."
                : response.Error ?? "The license key could not be activated.";
            LicenseDiagnosticsJournal.Record("activate", "failed", error);
            return FailureActivation(error, kind);
        }

        // The instance id is waived only when the call failed but the expired key still covers
        // this build: Succeeded false with expiredForThisBuild true gives false; any successful
        // call requires an instance.
        var validationError = ValidateApiLicense(response, requireInstance: response.Succeeded || !expiredForThisBuild);
        if (validationError is not null)
        {
            // Releases the remote instance this call just created so a locally rejected key does
            // not keep it; any exception from that call is ignored and the local error is still
            // returned.
            if (!string.IsNullOrWhiteSpace(response.Instance?.Id))
            {
                try
                {
                    await _client.DeactivateAsync(licenseKey, response.Instance.Id!, ct);
                }
                catch
                {
                }
            }

            LicenseDiagnosticsJournal.Record("activate", "rejected-locally", validationError);
            return FailureActivation(validationError);
        }

        // Reached only after the local checks pass; CreateActivation stamps the current time as
        // the last validation.
        var activation = CreateActivation(licenseKey, response);
        LicenseState state;
        if (saveToStore)
        {
            await _store.SaveAsync(activation, ct);
            var stored = await _store.LoadAsync(ct);
            state = BuildState(stored, false, null);
        }
        else
        {
            // Temporary activations are judged here without the store: usable when the call
            // succeeded or the key is expired but covers this build, and renewal is flagged when
            // the expiry date is already past.
            var canUse = expiredForThisBuild || response.Succeeded;
            var requiresRenewal = canUse && IsExpiredForFutureVersions(activation.ExpiresAt);
            state = BuildActivationState(activation, canUse, requiresRenewal);
        }

        // The result's success flag is the state's usability, not the API success, so a saved
        // activation that BuildState blocks is reported as a failure with its reason.
        LicenseDiagnosticsJournal.Record("activate", state.CanUseLicensedFeatures ? "succeeded" : "blocked", state.FailureReason ?? "Activation saved.");
        return new LicenseActivationResult(
            state.CanUseLicensedFeatures,
            state,
            state.CanUseLicensedFeatures ? null : state.FailureReason);
    }

    /// <summary>
    /// With force false, a record validated within the last 24 hours is answered from the store
    /// without a remote call.
    /// </summary>
    public async Task<LicenseValidationResult> ValidateAsync(bool force, CancellationToken ct)
    {
        LicenseDiagnosticsJournal.Record("validate", "started", force ? "Forced validation requested." : "Cached validation requested.");
        var stored = await _store.LoadAsync(ct);
        // With nothing saved there is nothing to validate; the state is the no-activation state.
        if (stored is null)
        {
            var state = BuildState(null, false, null);
            LicenseDiagnosticsJournal.Record("validate", "no-local-activation", state.StorageState?.UserMessage ?? "No saved licence activation was loaded.");
            return new LicenseValidationResult(false, state, state.FailureReason);
        }

        // Strictly less than the interval: validated 23 hours ago is cached, exactly 24 hours ago
        // triggers a remote check. A missing timestamp always triggers one.
        if (!force
            && stored.LastValidatedAt.HasValue
            && _clock.UtcNow - stored.LastValidatedAt.Value < ValidationRefreshInterval)
        {
            var cachedState = BuildState(stored, false, null);
            LicenseDiagnosticsJournal.Record("validate", "cached", "Using cached licence entitlement.");
            return new LicenseValidationResult(cachedState.CanUseLicensedFeatures, cachedState, cachedState.FailureReason);
        }

        // A record whose key cannot be recovered is cleared, so later calls see no activation
        // rather than a half-usable one.
        var licenseKey = _store.TryGetLicenseKey(stored);
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            await _store.ClearAsync(ct);
            var state = BuildState(null, false, "The saved license activation is incomplete.", failureBlocksBuild: true);
            LicenseDiagnosticsJournal.Record("validate", "local-key-missing", state.FailureReason ?? "The saved licence activation is incomplete.");
            return new LicenseValidationResult(false, state, state.FailureReason);
        }

        // The saved instance id may be null; the call is still made with it.
        var response = await _client.ValidateAsync(licenseKey, stored.InstanceId, ct);
        // Offline: the saved record is kept unchanged and failureBlocksBuild is false, so
        // usability comes from the saved record's own entitlement check.
        if (response.IsTransportFailure)
        {
            var state = BuildState(stored, true, response.Error, failureBlocksBuild: false);
            LicenseDiagnosticsJournal.Record("validate", "transport-failure", response.Error ?? "The licence service could not be reached.");
            return new LicenseValidationResult(
                state.CanUseLicensedFeatures,
                state,
                response.Error);
        }

        // The remote side no longer knows this instance: the old data is kept via preserve but
        // marked missing, which ResolveCondition later reports as missing or, when usage has
        // reached the limit, as limit reached.
        if (LicenseErrorClassifier.Classify(response.Error) == LemonSqueezyErrorKind.InstanceNotFound)
        {
            var missing = CreateActivation(
                licenseKey,
                response,
                preserve: stored,
                remoteActivationMissing: true);
            await _store.SaveAsync(missing, ct);
            var state = BuildState(
                await _store.LoadAsync(ct),
                false,
                LicenseErrorClassifier.ToUserMessage(LemonSqueezyErrorKind.InstanceNotFound),
                failureBlocksBuild: true,
                conditionOverride: LicenseCondition.RemoteActivationMissing);
            LicenseDiagnosticsJournal.Record("validate", "remote-instance-missing", "The saved activation instance is no longer recognised remotely; marked stale.");
            return new LicenseValidationResult(false, state, state.FailureReason);
        }

        // A response without key data or meta leaves the saved record untouched; with the default
        // failureBlocksBuild the error blocks use even when the condition resolves to Active.
        if (response.LicenseKey is null || response.Meta is null)
        {
            var state = BuildState(
                stored,
                false,
                response.Error ?? "The saved license could not be validated.");
            LicenseDiagnosticsJournal.Record("validate", "failed", state.FailureReason ?? "The licence service returned an invalid response.");
            return new LicenseValidationResult(false, state, state.FailureReason);
        }

        // The instance check is required only when the saved record had an instance id.
        var validationError = ValidateApiLicense(response, requireInstance: !string.IsNullOrWhiteSpace(stored.InstanceId));
        // Saved even when validationError is set, without preserve, so the missing flag is reset
        // and fields absent from the response are not carried over; the error then blocks use in
        // BuildState.
        var activation = CreateActivation(licenseKey, response, remoteActivationMissing: false);
        await _store.SaveAsync(activation, ct);
        var stored2 = await _store.LoadAsync(ct);
        var finalState = BuildState(stored2, false, validationError);
        LicenseDiagnosticsJournal.Record("validate", finalState.CanUseLicensedFeatures ? "succeeded" : "blocked", finalState.FailureReason ?? "Licence validation succeeded.");
        return new LicenseValidationResult(
            finalState.CanUseLicensedFeatures,
            finalState,
            finalState.FailureReason);
    }

    /// <summary>
    /// Deactivates remotely only when both a key and an instance id are known; otherwise it just
    /// clears the local record.
    /// </summary>
    public async Task<LicenseDeactivationResult> DeactivateAsync(CancellationToken ct)
    {
        LicenseDiagnosticsJournal.Record("deactivate", "started", "Deactivation requested.");
        var stored = await _store.LoadAsync(ct);
        // Nothing saved counts as already deactivated.
        if (stored is null)
            return new LicenseDeactivationResult(true, BuildState(null, false, null), null);

        var licenseKey = _store.TryGetLicenseKey(stored);
        if (!string.IsNullOrWhiteSpace(licenseKey) && !string.IsNullOrWhiteSpace(stored.InstanceId))
        {
            var response = await _client.DeactivateAsync(licenseKey, stored.InstanceId, ct);
            // Only a transport failure keeps the local record; any other remote answer, including
            // a failure, still clears it below.
            if (response.IsTransportFailure)
            {
                var failedState = BuildState(stored, true, response.Error, failureBlocksBuild: false);
                LicenseDiagnosticsJournal.Record("deactivate", "transport-failure", response.Error ?? "The licence service could not be reached.");
                return new LicenseDeactivationResult(false, failedState, response.Error);
            }
        }

        await _store.ClearAsync(ct);
        LicenseDiagnosticsJournal.Record("deactivate", "succeeded", "Local licence activation cleared.");
        return new LicenseDeactivationResult(true, BuildState(null, false, null), null);
    }

    /// <summary>
    /// Clears the local record without calling the remote service, so any remote instance stays in
    /// place.
    /// </summary>
    public async Task<LicenseDeactivationResult> ForgetLocalActivationAsync(CancellationToken ct)
    {
        LicenseDiagnosticsJournal.Record("forget-local", "started", "Forget local activation requested.");
        await _store.ClearAsync(ct);
        LicenseDiagnosticsJournal.Record("forget-local", "succeeded", "Local licence activation cleared without remote deactivation.");
        return new LicenseDeactivationResult(true, BuildState(null, false, null), null);
    }

    /// <summary>
    /// Releases an instance made by CreateTemporaryActivationAsync; the saved record is only loaded
    /// to describe the current state and is never changed.
    /// </summary>
    public async Task<LicenseDeactivationResult> DeactivateScopedInstanceAsync(string licenseKey, string instanceId, CancellationToken ct)
    {
        LicenseDiagnosticsJournal.Record("deactivate-scoped", "started", "Temporary activation cleanup requested.");
        var response = await _client.DeactivateAsync(licenseKey, instanceId, ct);
        if (response.IsTransportFailure)
        {
            var stored2 = await _store.LoadAsync(ct);
            var failedState = BuildState(stored2, true, response.Error, failureBlocksBuild: false);
            LicenseDiagnosticsJournal.Record("deactivate-scoped", "transport-failure", response.Error ?? "The licence service could not be reached.");
            return new LicenseDeactivationResult(false, failedState, response.Error);
        }

        LicenseDiagnosticsJournal.Record("deactivate-scoped", response.Succeeded ? "succeeded" : "failed", response.Error ?? "Temporary activation deactivated.");
        var success = response.Succeeded;
        var stored = await _store.LoadAsync(ct);
        // failureBlocksBuild is true, so a failed remote deactivation also marks the returned
        // state as unusable.
        var state = BuildState(stored, false, response.Succeeded ? null : response.Error, failureBlocksBuild: true);
        return new LicenseDeactivationResult(success, state, response.Succeeded ? null : response.Error);
    }

    /// <summary>
    /// A missing or non-positive limit never counts as full; usage 3 with limit 3 is full, usage 2
    /// with limit 3 is not.
    /// </summary>
    private static bool IsActivationLimitFull(int? usage, int? limit)
    {
        return limit.HasValue && limit.Value > 0 && usage.HasValue && usage.Value >= limit.Value;
    }

    private static bool IsStatus(LicenseApiResponse response, string status)
    {
        // Case-insensitive, and a missing key or status never matches.
        return string.Equals(response.LicenseKey?.Status, status, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds a saved activation whose instance is stale: it checks the key remotely without an
    /// instance, saves the refreshed data marked missing, and creates a new instance only if no
    /// check below blocks it.
    /// </summary>
    public async Task<LicenseActivationResult> RepairActivationAsync(CancellationToken ct)
    {
        LicenseDiagnosticsJournal.Record("repair", "started", "Repair activation requested.");
        if (!_configuration.IsConfigured)
            return FailureActivation("Licensing is not configured for this Telsaren Studio build.");

        var stored = await _store.LoadAsync(ct);
        if (stored?.HasActivation != true)
            return new LicenseActivationResult(false, BuildState(null, false, "There is no saved licence activation to repair."), "There is no saved licence activation to repair.");

        var licenseKey = _store.TryGetLicenseKey(stored);
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LicenseActivationResult(false, BuildState(stored, false, "The saved licence activation is incomplete."), "The saved licence activation is incomplete.");

        // A null instance id makes the check about the key itself, independent of the stale
        // instance.
        var validate = await _client.ValidateAsync(licenseKey, null, ct);
        if (validate.IsTransportFailure)
        {
            var offlineState = BuildState(stored, true, validate.Error, false);
            LicenseDiagnosticsJournal.Record("repair", "transport-failure", validate.Error ?? "The licence service could not be reached.");
            return new LicenseActivationResult(false, offlineState, validate.Error);
        }

        // Saving with the missing flag set makes the ActivateAsync call below skip its reuse path
        // and create a fresh instance.
        var freshActivation = CreateActivation(licenseKey, validate, preserve: stored, remoteActivationMissing: true);
        await _store.SaveAsync(freshActivation, ct);
        // Falls back to the previously loaded record if the store returns nothing after saving.
        var refreshedStored = await _store.LoadAsync(ct) ?? stored;

        // The checks run in a fixed order: invalid key, wrong store, product or variant, disabled,
        // expired beyond this build, full activation limit; the first match returns with its
        // condition forced.
        var foundKind = LicenseErrorClassifier.Classify(validate.Error);
        if (foundKind == LemonSqueezyErrorKind.InvalidKey)
        {
            var state = BuildState(refreshedStored, false, "Invalid license key.", failureBlocksBuild: true, conditionOverride: LicenseCondition.InvalidKey);
            LicenseDiagnosticsJournal.Record("repair", "invalid-key", "The saved licence key is not recognised.");
            return new LicenseActivationResult(false, state, state.FailureReason);
        }

        var validationError = ValidateApiLicense(validate, requireInstance: false);
        if (validationError is not null)
        {
            var state = BuildState(refreshedStored, false, validationError, failureBlocksBuild: true, conditionOverride: LicenseCondition.NotEligible);
            LicenseDiagnosticsJournal.Record("repair", "not-eligible", validationError);
            return new LicenseActivationResult(false, state, validationError);
        }

        if (foundKind == LemonSqueezyErrorKind.Disabled || IsStatus(validate, "disabled"))
        {
            var state = BuildState(refreshedStored, false, "This license has been disabled.", failureBlocksBuild: true, conditionOverride: LicenseCondition.Disabled);
            LicenseDiagnosticsJournal.Record("repair", "disabled", "The saved licence is disabled.");
            return new LicenseActivationResult(false, state, state.FailureReason);
        }

        // An expired key that still covers this build's release date passes this check.
        if (foundKind == LemonSqueezyErrorKind.Expired && !ApiLicenseEntitlesThisBuild(validate))
        {
            var state = BuildState(refreshedStored, false, "This license has expired and no longer covers this Studio version.", failureBlocksBuild: true, conditionOverride: LicenseCondition.Expired);
            LicenseDiagnosticsJournal.Record("repair", "expired", "The saved licence has expired.");
            return new LicenseActivationResult(false, state, state.FailureReason);
        }

        // Uses the usage and limit just refreshed into the saved record, so a full limit is
        // reported without attempting an activation.
        if (IsActivationLimitFull(refreshedStored.ActivationUsage, refreshedStored.ActivationLimit))
        {
            var state = BuildState(
                refreshedStored,
                false,
                LicenseErrorClassifier.ToUserMessage(LemonSqueezyErrorKind.ActivationLimitReached),
                failureBlocksBuild: true,
                conditionOverride: LicenseCondition.ActivationLimitReached);
            LicenseDiagnosticsJournal.Record("repair", "limit-reached", "Refreshed activation limit is full; the saved key and stale state were retained.");
            return new LicenseActivationResult(false, state, state.FailureReason);
        }

        // Goes through the normal activation path with the saved key, which saves the new instance
        // on success.
        var activate = await ActivateAsync(licenseKey, ct);
        if (activate.Success)
        {
            LicenseDiagnosticsJournal.Record("repair", "succeeded", "Repaired activation with a fresh instance.");
            return activate;
        }

        // An AlreadyActivated answer arrives here as a full limit (ToCondition); the stale saved
        // record is reloaded and kept rather than cleared.
        if (activate.State.Condition is LicenseCondition.ActivationLimitReached)
        {
            // The store is reloaded because the failed activation attempt may have changed
            // nothing; the record saved above is used if the load returns nothing.
            var savedAfterFailure = await _store.LoadAsync(ct) ?? refreshedStored;
            var state = BuildState(
                savedAfterFailure,
                false,
                LicenseErrorClassifier.ToUserMessage(LemonSqueezyErrorKind.ActivationLimitReached),
                failureBlocksBuild: true,
                conditionOverride: LicenseCondition.ActivationLimitReached);
            LicenseDiagnosticsJournal.Record("repair", "limit-reached", "Fresh activation hit the limit; the saved key and stale state were retained.");
            return new LicenseActivationResult(false, state, state.FailureReason);
        }

        // Any other failure is returned as ActivateAsync produced it.
        LicenseDiagnosticsJournal.Record("repair", "failed", activate.Error ?? "Activation repair failed.");
        return activate;
    }

    public async Task<bool> CanUseLicensedFeaturesAsync(CancellationToken ct)
    {
        // Uses the 24-hour cache, so most calls do not reach the remote service.
        var result = await ValidateAsync(false, ct);
        return result.State.CanUseLicensedFeatures;
    }

    [Obsolete("Use CanUseLicensedFeaturesAsync. The entitlement covers all licensed Studio features.")]
    public Task<bool> CanBuildOrPublishAsync(CancellationToken ct)
    {
        return CanUseLicensedFeaturesAsync(ct);
    }

    public async Task<LicenseDiagnosticReport> GetDiagnosticsAsync(CancellationToken ct)
    {
        // Combines the state from the saved record, the store's storage state, the configuration
        // and a journal snapshot; no remote call is made.
        var state = await GetStateAsync(ct);
        return LicenseDiagnosticReport.Create(state, GetStorageState(), _configuration, LicenseDiagnosticsJournal.Snapshot());
    }

    /// <summary>
    /// Builds a failure result with no saved record behind it; each call adds its own activate
    /// failure entry to the journal, including calls from repair.
    /// </summary>
    private LicenseActivationResult FailureActivation(
        string error,
        LemonSqueezyErrorKind? kind = null)
    {
        error = NormalizeError(error);
        // When no kind is given, it is classified from the normalized text, so a not-found key
        // message is classified as "Invalid license key.".
        kind ??= LicenseErrorClassifier.Classify(error);
        var condition = ToCondition(kind.Value);
        LicenseDiagnosticsJournal.Record("activate", "failed", error);
        var state = BuildState(
            null,
            false,
            error,
            failureBlocksBuild: true,
            conditionOverride: condition);
        return new LicenseActivationResult(false, state, error);
    }

    /// <summary>
    /// Used only by FailureActivation; an already-activated answer is treated the same as a full
    /// activation limit, and unlisted kinds fall back to no activation.
    /// </summary>
    private static LicenseCondition ToCondition(LemonSqueezyErrorKind kind)
    {
        return kind switch
        {
            LemonSqueezyErrorKind.InvalidKey => LicenseCondition.InvalidKey,
            LemonSqueezyErrorKind.InstanceNotFound => LicenseCondition.RemoteActivationMissing,
            LemonSqueezyErrorKind.ActivationLimitReached or LemonSqueezyErrorKind.AlreadyActivated => LicenseCondition.ActivationLimitReached,
            LemonSqueezyErrorKind.Disabled => LicenseCondition.Disabled,
            LemonSqueezyErrorKind.Expired => LicenseCondition.Expired,
            _ => LicenseCondition.NoActivation
        };
    }

    private static string NormalizeError(string error)
    {
        // Tolerates surrounding whitespace, trailing periods and letter case, so "License_key not
        // found." becomes "Invalid license key." while other text is returned unchanged.
        return string.Equals(error.Trim().TrimEnd('.'), "license_key not found", StringComparison.OrdinalIgnoreCase)
            ? "Invalid license key."
            : error;
    }

    /// <summary>
    /// Returns the first local mismatch as a user message, or null when the response fits this
    /// build; the checks run as configuration, store, product, variant, then instance.
    /// </summary>
    private string? ValidateApiLicense(LicenseApiResponse response, bool requireInstance)
    {
        if (!_configuration.IsConfigured)
        {
            return "Licensing is not configured for this Telsaren Studio build.";
        }

        if (response.Meta?.StoreId != _configuration.StoreId)
        {
            return "This license key is not valid for Telsaren Studio.";
        }

        if (response.Meta?.ProductId != _configuration.ProductId)
        {
            return "This license key is not for Telsaren Studio.";
        }

        if (!_configuration.AcceptsVariant(response.Meta?.VariantId))
        {
            return "This license key is not for the Telsaren Studio publishing license.";
        }

        if (requireInstance && string.IsNullOrWhiteSpace(response.Instance?.Id))
        {
            return "This license key is not activated on this computer.";
        }

        return null;
    }

    /// <summary>
    /// Without an expiry, entitlement follows the API success flag. With one, only the UTC calendar
    /// date counts: an expiry on the release date itself still entitles this build, one day earlier
    /// does not.
    /// </summary>
    private bool ApiLicenseEntitlesThisBuild(LicenseApiResponse response)
    {
        if (response.LicenseKey?.ExpiresAt is null)
            return response.Succeeded;

        var expiry = DateOnly.FromDateTime(response.LicenseKey.ExpiresAt.Value.UtcDateTime);
        return expiry >= _configuration.StudioReleaseDate;
    }

    private static bool IsExpiredStatus(LemonSqueezyLicenseKey? licenseKey)
    {
        return string.Equals(licenseKey?.Status, "expired", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces three shapes: unconfigured, no saved activation, or a full state copied from the
    /// saved record; conditionOverride replaces the resolved condition.
    /// </summary>
    private LicenseState BuildState(
        StoredLicense? stored,
        bool isOffline,
        string? failureReason,
        bool failureBlocksBuild = true,
        LicenseCondition? conditionOverride = null)
    {
        var storageState = GetStorageState();
        if (!_configuration.IsConfigured)
        {
            return new LicenseState
            {
                IsConfigured = false,
                Condition = LicenseCondition.NotConfigured,
                StudioReleaseDate = _configuration.StudioReleaseDate,
                FailureReason = "Licensing is not configured for this Telsaren Studio build.",
                StorageState = storageState
            };
        }

        var condition = conditionOverride ?? ResolveCondition(stored, isOffline, failureReason);
        // Without a saved activation nothing is usable; the reason defaults by condition unless
        // one was given.
        if (stored?.HasActivation != true)
        {
            return new LicenseState
            {
                IsConfigured = true,
                Condition = condition,
                IsOffline = isOffline,
                StudioReleaseDate = _configuration.StudioReleaseDate,
                FailureReason = failureReason ?? (condition == LicenseCondition.InvalidKey
                    ? "Invalid license key."
                    : "No Telsaren Studio license is activated."),
                StorageState = storageState
            };
        }

        var entitlementError = EvaluateEntitlement(stored);
        // Active is usable unless a blocking failure reason was passed; Offline is usable when the
        // saved record passes the entitlement check; every other condition is not usable.
        var canUse = condition switch
        {
            LicenseCondition.Active => !failureBlocksBuild || failureReason is null,
            LicenseCondition.Offline => entitlementError is null,
            _ => false
        };
        // Renewal is flagged only for usable states whose expiry date is already before today.
        var requiresRenewal = canUse && IsExpiredForFutureVersions(stored);

        return new LicenseState
        {
            IsConfigured = true,
            Condition = condition,
            IsActivated = true,
            CanUseLicensedFeatures = canUse,
            RequiresRenewal = requiresRenewal,
            IsOffline = isOffline,
            InstanceId = stored.InstanceId,
            LicenseKey = _store.TryGetLicenseKey(stored),
            CustomerEmail = stored.CustomerEmail,
            CustomerName = stored.CustomerName,
            LicenseStatus = stored.LicenseStatus,
            ExpiresAt = stored.ExpiresAt,
            LastValidatedAt = stored.LastValidatedAt,
            ActivationUsage = stored.ActivationUsage,
            ActivationLimit = stored.ActivationLimit,
            StudioReleaseDate = _configuration.StudioReleaseDate,
            FailureReason = failureReason ?? entitlementError,
            StorageState = storageState
        };
    }

    /// <summary>
    /// A record marked missing remotely is resolved before the offline flag, so it stays missing or
    /// limit-reached even when the service cannot be reached.
    /// </summary>
    private LicenseCondition ResolveCondition(StoredLicense? stored, bool isOffline, string? failureReason)
    {
        if (stored?.HasActivation == true && stored.RemoteActivationMissing)
        {
            return IsActivationLimitFull(stored.ActivationUsage, stored.ActivationLimit)
                ? LicenseCondition.ActivationLimitReached
                : LicenseCondition.RemoteActivationMissing;
        }

        if (isOffline)
            return LicenseCondition.Offline;

        // Without a saved activation, the condition is taken from the classified failure text.
        if (stored?.HasActivation != true)
        {
            var kind = LicenseErrorClassifier.Classify(failureReason);
            return kind switch
            {
                LemonSqueezyErrorKind.InvalidKey => LicenseCondition.InvalidKey,
                LemonSqueezyErrorKind.ActivationLimitReached or LemonSqueezyErrorKind.AlreadyActivated => LicenseCondition.ActivationLimitReached,
                _ => LicenseCondition.NoActivation
            };
        }

        var entitlementError = EvaluateEntitlement(stored);
        if (entitlementError is not null)
        {
            // Disabled and expired are told apart from the stored status; the
            // expiry-before-release message is recognised by its "released on" text.
            if (string.Equals(stored.LicenseStatus, "disabled", StringComparison.OrdinalIgnoreCase))
                return LicenseCondition.Disabled;
            if (string.Equals(stored.LicenseStatus, "expired", StringComparison.OrdinalIgnoreCase)
                || entitlementError.Contains("released on", StringComparison.Ordinal))
                return LicenseCondition.Expired;
            return LicenseCondition.NotEligible;
        }

        return LicenseCondition.Active;
    }

    private LicenseStorageState GetStorageState()
    {
        // The store supplies storage details only if it also acts as a diagnostics source;
        // otherwise a not-available state is reported.
        return _store is ILicenseDiagnosticsSource diagnosticsSource
            ? diagnosticsSource.GetStorageState()
            : LicenseStorageState.NotAvailable();
    }

    /// <summary>
    /// Checks a saved record offline, in order: store and product, variant, disabled or inactive
    /// status, then expiry against the release date; a missing status passes the status checks.
    /// </summary>
    private string? EvaluateEntitlement(StoredLicense stored)
    {
        if (stored.StoreId != _configuration.StoreId || stored.ProductId != _configuration.ProductId)
            return "The saved license is not for this Telsaren Studio product.";

        if (!_configuration.AcceptsVariant(stored.VariantId))
            return "The saved license is not for the Telsaren Studio publishing license.";

        var licenseStatus = stored.LicenseStatus ?? "";
        if (string.Equals(licenseStatus, "disabled", StringComparison.OrdinalIgnoreCase))
            return "This license has been disabled.";

        if (string.Equals(licenseStatus, "inactive", StringComparison.OrdinalIgnoreCase))
            return "This license is no longer activated on this computer.";

        if (stored.ExpiresAt.HasValue)
        {
            var expiry = DateOnly.FromDateTime(stored.ExpiresAt.Value.UtcDateTime);
            // Compared by UTC date: an expiry on the release day passes, an expiry the day before
            // fails with a message that gives both dates.
            if (expiry < _configuration.StudioReleaseDate)
                return $"This license covers Studio builds released up to {expiry:yyyy-MM-dd}. This build was released on {_configuration.StudioReleaseDate:yyyy-MM-dd}.";
        }

        return null;
    }

    private bool IsExpiredForFutureVersions(StoredLicense? stored)
    {
        return IsExpiredForFutureVersions(stored?.ExpiresAt);
    }

    /// <summary>
    /// True only when the expiry's UTC date is before today's UTC date, so an expiry today is not
    /// yet past; a license can be past expiry and still cover this build, which gives
    /// RequiresRenewal.
    /// </summary>
    private bool IsExpiredForFutureVersions(DateTimeOffset? expiresAt)
    {
        if (!expiresAt.HasValue)
            return false;

        var today = DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime);
        var expiry = DateOnly.FromDateTime(expiresAt.Value.UtcDateTime);
        return expiry < today;
    }

    /// <summary>
    /// Describes a temporary activation that is not in the store; the condition is only Active or
    /// NotEligible, and last validation comes from the activation itself.
    /// </summary>
    private LicenseState BuildActivationState(LicenseActivation activation, bool canUse, bool requiresRenewal)
    {
        if (!_configuration.IsConfigured)
        {
            return new LicenseState
            {
                IsConfigured = false,
                Condition = LicenseCondition.NotConfigured,
                StudioReleaseDate = _configuration.StudioReleaseDate,
                FailureReason = "Licensing is not configured for this Telsaren Studio build.",
                StorageState = GetStorageState()
            };
        }

        return new LicenseState
        {
            IsConfigured = true,
            Condition = canUse ? LicenseCondition.Active : LicenseCondition.NotEligible,
            IsActivated = true,
            CanUseLicensedFeatures = canUse,
            RequiresRenewal = requiresRenewal,
            InstanceId = activation.InstanceId,
            LicenseKey = activation.LicenseKey,
            CustomerEmail = activation.CustomerEmail,
            CustomerName = activation.CustomerName,
            LicenseStatus = activation.LicenseStatus,
            ExpiresAt = activation.ExpiresAt,
            LastValidatedAt = activation.LastValidatedAt,
            ActivationUsage = activation.ActivationUsage,
            ActivationLimit = activation.ActivationLimit,
            StudioReleaseDate = _configuration.StudioReleaseDate,
            FailureReason = canUse
                ? null
                : "A valid Telsaren Studio licence is required for Build, Publish, Profile and native iOS Run/Debug.",
            StorageState = GetStorageState()
        };
    }

    /// <summary>
    /// Each field takes the response value first, then the preserved record, then a fixed default
    /// (0 for store and product, "unknown" for status); the validation time is always now.
    /// </summary>
    private LicenseActivation CreateActivation(
        string licenseKey,
        LicenseApiResponse response,
        StoredLicense? preserve = null,
        bool remoteActivationMissing = false)
    {
        var m = response.Meta;
        var lk = response.LicenseKey;
        // Throws only when there is neither meta, key data nor a record to preserve.
        if (m is null && lk is null && preserve is null)
            throw new InvalidOperationException("Missing license data.");

        return new LicenseActivation(
            licenseKey,
            response.Instance?.Id ?? preserve?.InstanceId,
            lk?.Id ?? preserve?.LicenseKeyId,
            m?.StoreId ?? preserve?.StoreId ?? 0,
            m?.ProductId ?? preserve?.ProductId ?? 0,
            m?.VariantId ?? preserve?.VariantId,
            m?.CustomerEmail ?? preserve?.CustomerEmail,
            m?.CustomerName ?? preserve?.CustomerName,
            lk?.Status ?? preserve?.LicenseStatus ?? "unknown",
            lk?.ExpiresAt ?? preserve?.ExpiresAt,
            _clock.UtcNow,
            remoteActivationMissing || (preserve?.RemoteActivationMissing ?? false),
            lk?.ActivationUsage ?? preserve?.ActivationUsage,
            lk?.ActivationLimit ?? preserve?.ActivationLimit);
    }

    /// <summary>
    /// Gives the fixed label, followed by " on " and the machine name when one is available; a
    /// blank machine name gives the label alone.
    /// </summary>
    private static string BuildInstanceName()
    {
        var machine = Environment.MachineName;
        return string.IsNullOrWhiteSpace(machine)
            ? "Telsaren Studio"
            : "Telsaren Studio on " + machine;
    }

    /// <summary>
    /// Window within which ValidateAsync without force reuses the saved record instead of calling
    /// the service.
    /// </summary>
    private static readonly TimeSpan ValidationRefreshInterval = TimeSpan.FromHours(24);
}

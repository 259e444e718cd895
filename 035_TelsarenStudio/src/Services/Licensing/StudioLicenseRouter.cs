/*
 * Sends licence operations either to a legacy local record or to KeyTowerLicenseService, and holds
 * an exclusive lock file for the whole of most operations. A legacy record only counts while
 * KeyTowerLicenseService reports no saved activation. While it counts, validate, repair,
 * deactivate and activate with the same key first try to move it over through the service's
 * MigrateAsync, and a successful move clears the legacy store. If the lock cannot be taken, the
 * caller-supplied onError builds the result from a state carrying a failure reason.
 */
namespace Telsaren.Studio.Services.Licensing;

internal sealed class StudioLicenseRouter(
    ILicenseStore legacyStore,
    KeyTowerLicenseService keyTower,
    string directory) : ILicenseService, ILicenseDisplayVerification
{
    private readonly ILicenseStore _legacyStore = legacyStore;
    private readonly KeyTowerLicenseService _keyTower = keyTower;
    private readonly string _directory = directory;

    /// <summary>
    /// Reports a legacy key as a pending activation; only the other operations try to migrate it.
    /// </summary>
    public Task<LicenseState> GetStateAsync(CancellationToken ct) => WithProfileLockAsync(async () =>
    {
        var legacy = await ReadLegacyAsync(ct);
        return legacy is null ? await _keyTower.GetStateAsync(ct) : PendingState(legacy.Value.key);
    }, static state => state, ct);

    public Task<LicenseActivationResult> ActivateAsync(string licenseKey, CancellationToken ct) => WithProfileLockAsync(async () =>
    {
        // Keys are trimmed and compared case-insensitively, so " abc-123 " matches a saved
        // "ABC-123".
        var key = licenseKey.Trim();
        var legacy = await ReadLegacyAsync(ct);
        // Re-entering the saved legacy key finishes migration with repair on; any other key is
        // refused until the old record is forgotten.
        if (legacy is not null)
        {
            if (string.Equals(key, legacy.Value.key, StringComparison.OrdinalIgnoreCase))
                return await MigrateAsync(legacy.Value, repair: true, ct);
            var pending = PendingState(legacy.Value.key);
            return new LicenseActivationResult(false, pending,
                "Forget the previous local activation before entering a different key.");
        }

        // The same rule applies to an existing service activation: a different key is refused,
        // while the same key goes on to ActivateAsync.
        var current = await _keyTower.GetStateAsync(ct);
        if (current.LicenseKey is { } existing &&
            !string.Equals(key, existing, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseActivationResult(false, current,
                "Deactivate the current licence on this computer before entering a different key.");
        }

        return await _keyTower.ActivateAsync(key, ct);
    }, static state => new LicenseActivationResult(false, state, state.FailureReason), ct);

    public Task<LicenseValidationResult> ValidateAsync(bool force, CancellationToken ct) => WithProfileLockAsync(async () =>
    {
        var legacy = await ReadLegacyAsync(ct);
        if (legacy is null)
            return await _keyTower.ValidateAsync(force, ct);
        // Validation migrates without repair, so a missing remote activation is reported instead
        // of being recreated.
        var migrated = await MigrateAsync(legacy.Value, repair: false, ct);
        return new LicenseValidationResult(migrated.Success, migrated.State, migrated.Error);
    }, static state => new LicenseValidationResult(false, state, state.FailureReason), ct);

    public Task<LicenseActivationResult> RepairActivationAsync(CancellationToken ct) => WithProfileLockAsync(async () =>
    {
        var legacy = await ReadLegacyAsync(ct);
        return legacy is null
            ? await _keyTower.RepairActivationAsync(ct)
            : await MigrateAsync(legacy.Value, repair: true, ct);
    }, static state => new LicenseActivationResult(false, state, state.FailureReason), ct);

    public Task<LicenseDeactivationResult> DeactivateAsync(CancellationToken ct) => WithProfileLockAsync(async () =>
    {
        var legacy = await ReadLegacyAsync(ct);
        if (legacy is not null)
        {
            // A legacy record must migrate before deactivation; if migration fails, deactivation
            // stops and the legacy record stays.
            var migrated = await MigrateAsync(legacy.Value, repair: false, ct);
            if (!migrated.Success)
                return new LicenseDeactivationResult(false, migrated.State, migrated.Error);
        }
        // The legacy store is cleared before the service call, so no legacy record remains
        // whatever the remote deactivation returns.
        await _legacyStore.ClearAsync(ct);
        return await _keyTower.DeactivateAsync(ct);
    }, static state => new LicenseDeactivationResult(false, state, state.FailureReason), ct);

    public Task<LicenseDeactivationResult> ForgetLocalActivationAsync(CancellationToken ct) => WithProfileLockAsync(async () =>
    {
        await _legacyStore.ClearAsync(ct);
        return await _keyTower.ForgetLocalActivationAsync(ct);
    }, static state => new LicenseDeactivationResult(false, state, state.FailureReason), ct);

    /// <summary>
    /// This call and the next go straight to the service without taking the profile lock.
    /// </summary>
    public Task<LicenseActivationResult> CreateTemporaryActivationAsync(string licenseKey, CancellationToken ct) =>
        _keyTower.CreateTemporaryActivationAsync(licenseKey, ct);

    public Task<LicenseDeactivationResult> DeactivateScopedInstanceAsync(string licenseKey, string instanceId, CancellationToken ct) =>
        _keyTower.DeactivateScopedInstanceAsync(licenseKey, instanceId, ct);

    public Task<(string? Challenge, string? Error)> RequestDisplayCodeAsync(string instance, string? email, CancellationToken ct) =>
        WithProfileLockAsync(() => _keyTower.RequestDisplayCodeAsync(instance, email, ct),
            static state => ((string?)null, state.FailureReason), ct);

    public Task<string?> VerifyDisplayCodeAsync(string instance, string challenge, string code, CancellationToken ct) =>
        WithProfileLockAsync(() => _keyTower.VerifyDisplayCodeAsync(instance, challenge, code, ct),
            static state => state.FailureReason, ct);

    private async Task<(string key, string? instance, string? email)?> ReadLegacyAsync(CancellationToken ct)
    {
        // Returns null once the service has its own saved activation, ignoring any legacy file; it
        // also returns null when the record fails to load or its key is empty. The instance is
        // dropped when the record marks the remote activation as missing.
        if (_keyTower.HasSavedActivation || await _legacyStore.LoadAsync(ct) is not { } stored ||
            _legacyStore.TryGetLicenseKey(stored) is not { Length: > 0 } key)
            return null;
        return (key, stored.RemoteActivationMissing ? null : stored.InstanceId,
            LicenseState.PreferredLicensee(stored.CustomerName, stored.CustomerEmail));
    }

    private async Task<LicenseActivationResult> MigrateAsync((string key, string? instance, string? email) legacy, bool repair, CancellationToken ct)
    {
        // Starts from the pending failure state, so skipping both service calls still gives a
        // failed result.
        var result = new LicenseActivationResult(false, PendingState(legacy.key), PendingState(legacy.key).FailureReason);
        // Only a hyphenated version 4 GUID is offered as the existing instance; null or any other
        // text skips this call.
        if (Guid.TryParseExact(legacy.instance, "D", out var instance) && instance.Version == 4)
            result = await _keyTower.MigrateAsync(legacy.key, instance.ToString("D"), legacy.email, ct);
        // With repair on, a RemoteActivationMissing failure is retried without an instance. The
        // starting pending state has that condition too, so under repair an unusable instance
        // leads straight to this call.
        if (repair && !result.Success && result.State.Condition == LicenseCondition.RemoteActivationMissing)
            result = await _keyTower.MigrateAsync(legacy.key, null, legacy.email, ct);
        if (result.Success)
        {
            await _legacyStore.ClearAsync(ct);
            return result;
        }
        // On failure the state is set to show the legacy key as activated, so the returned state
        // still carries that key.
        return result with { State = result.State with
        {
            IsActivated = true,
            LicenseKey = legacy.key
        } };
    }

    private static LicenseState PendingState(string key) => new LicenseState
    {
        IsActivated = true,
        LicenseKey = key,
        StudioReleaseDate = LicenseConfiguration.Default.StudioReleaseDate,
        Condition = LicenseCondition.RemoteActivationMissing,
        FailureReason = "Check the saved licence to finish updating this activation. Use Manage Activations if you need to remove an old device."
    };

    /// <summary>
    /// Only IOException and UnauthorizedAccessException from taking the lock go through onError;
    /// cancellation and exceptions from the operation itself propagate. Disposing the stream
    /// releases the lock when the operation finishes or throws.
    /// </summary>
    private async Task<T> WithProfileLockAsync<T>(Func<Task<T>> operation, Func<LicenseState, T> onError, CancellationToken ct)
    {
        FileStream gate;
        try { gate = await LockProfileAsync(ct); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return onError(new LicenseState
            {
                StudioReleaseDate = LicenseConfiguration.Default.StudioReleaseDate,
                FailureReason = "Studio could not access local licence storage. Try again after any other licence operation finishes."
            });
        }

        using (gate)
            return await operation();
    }

    /// <summary>
    /// Opens licence.lock with FileShare.None, so no other opener can use it until it is released.
    /// Contention shows up as IOException and is retried every 100 ms; after 30 seconds the filter
    /// stops matching and the IOException passes up to WithProfileLockAsync.
    /// </summary>
    private async Task<FileStream> LockProfileAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, "licence.lock");
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (System.Diagnostics.Stopwatch.GetElapsedTime(started) < TimeSpan.FromSeconds(30))
            {
                await Task.Delay(100, ct);
            }
        }
    }
}

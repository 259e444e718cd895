/*
 * Reads App Store Connect state for a connection's publication, picks the build number, stops
 * pending local receipts and checks that captured export files still match their receipt.
 * Inspection first loads credentials, which requires a Mac, an unchanged saved connection and a
 * readable API key, then reads the stored receipts. At most one non-terminal receipt may exist,
 * and when one does, its marketing version, review scope and build number take precedence over the
 * caller's. StopPending takes the project's signing lock and then a store lease before it rewrites
 * a receipt.
 */
using System.IO;
using System.Security.Cryptography;

namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>
/// Owns the non-UI beta-publication receipts. It inspects the exact App Store
/// Connect state, stops pending receipts under the publication lock, and
/// verifies the captured export inputs.
/// </summary>
internal sealed partial class MobilePublicationService
{
    private IMobileApplePublicationApi _reads;
    private IMobileAppleBuildUploadApi _uploads;
    private IMobilePublishingSecrets _secrets;
    private MobilePublishingConnectionStore _connections;
    private MobilePublicationStore _store;
    private Func<MobilePublishingConnection, CancellationToken, Task<MobilePublishingSetupReport>> _signing;
    private int _processingPolls;
    private readonly Func<bool> _isMacOS;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public MobilePublicationService(IMobileApplePublicationApi reads,
        IMobileAppleBuildUploadApi uploads, IMobilePublishingSecrets secrets,
        MobilePublishingConnectionStore connections,
        MobilePublicationStore store,
        Func<MobilePublishingConnection, CancellationToken, Task<MobilePublishingSetupReport>> signing,
        Func<bool>? isMacOS = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        int processingPolls = 90)
    {
        _reads = reads; _uploads = uploads; _secrets = secrets; _connections = connections;
        _store = store; _signing = signing; _processingPolls = processingPolls;
        // When no delegates are passed, the real macOS check and Task.Delay are used; a caller can
        // substitute both, for example to run off a Mac or without waiting.
        _isMacOS = isMacOS ?? OperatingSystem.IsMacOS;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Inspect the exact ASC/receipt state; this never creates a receipt or build number.</summary>
    internal Task<MobilePublicationPreflight> InspectAsync(
        MobilePublishingConnection connection,
        string version, int authoredNumber, CancellationToken ct)
        => InspectPublicationAsync(connection, version, authoredNumber, false, ct);

    /// <summary>Inspect App Review's upload scope without creating a receipt or number.</summary>
    internal Task<MobilePublicationPreflight> InspectForReviewAsync(
        MobilePublishingConnection connection, string version,
        int authoredNumber, CancellationToken ct)
        => InspectPublicationAsync(connection, version, authoredNumber, true, ct);

    private async Task<MobilePublicationPreflight> InspectPublicationAsync(
        MobilePublishingConnection connection, string version, int authoredNumber,
        bool forReview, CancellationToken ct)
    {
        MobileAppleCredentials credentials = await Credentials(connection, ct);
        IReadOnlyList<MobilePublicationOperation> operations = _store.Operations(connection);
        // Terminal receipts only feed build-number selection; a non-terminal one blocks a fresh
        // start.
        MobilePublicationOperation[] pending = operations.Where(operation => !operation.IsTerminal).ToArray();
        // Two or more pending receipts are ambiguous, so inspection refuses instead of choosing
        // one.
        if (pending.Length > 1)
            throw new MobilePublishingException("Multiple pending publication receipts need inspection before another build can start.", false);
        MobilePublicationOperation? existing = pending.SingleOrDefault();
        // The ?? binds before ?:, so a pending receipt's ForAppReview flag picks the inventory
        // call, and the caller's flag is used only without one. For example, a pending review
        // receipt makes InspectAsync read the upload inventory for that receipt's version.
        MobileApplePublicationInventory inventory = await (existing?.ForAppReview ?? forReview
            ? _reads.UploadInventoryAsync(credentials, connection, existing?.MarketingVersion ?? version, ct)
            : _reads.PublicationInventoryAsync(credentials, connection, existing?.MarketingVersion ?? version, ct));
        // A pending receipt keeps its already-reserved build number. Otherwise NextBuildNumber
        // derives one from the authored number, version, Apple inventory and every stored receipt;
        // nothing is saved here.
        return new MobilePublicationPreflight(
            inventory,
            pending.Length == 1
                ? pending[0].BuildNumber
                : MobilePublicationStore.NextBuildNumber(authoredNumber, version, inventory, operations),
            pending.SingleOrDefault(),
            _store.Destination(connection));
    }

    private async Task<MobileAppleCredentials> Credentials(
        MobilePublishingConnection connection, CancellationToken ct)
    {
        if (!_isMacOS()) throw new MobilePublishingException("Native Mobile publishing is available on a configured Mac.", false);
        MobilePublishingConnection? current = _connections.Load(connection.Project);
        // Comparing fingerprints rejects a connection object that no longer matches the one saved
        // for the project, so reads never run against a different app or team.
        if (current == null || MobilePublishingSetupStore.ConnectionFingerprint(current)
            != MobilePublishingSetupStore.ConnectionFingerprint(connection))
            throw new MobilePublishingException("The saved Apple connection changed. Reopen Publish for the intended app and team.", false);
        string? private_key = await _secrets.ReadAsync(connection.CredentialReference);
        // The secret read takes no token, so cancellation is checked once it returns.
        ct.ThrowIfCancellationRequested();
        if (private_key == null) throw new MobilePublishingException("The saved API key is unavailable. Reconnect in Mobile Setup before publishing.", false);
        return new MobileAppleCredentials(connection.IssuerId, connection.KeyId, private_key);
    }

    /// <summary>Stop a pending receipt locally; nothing is deleted or released at Apple.</summary>
    internal void StopPending(MobilePublishingConnection connection, Guid operationId)
    {
        using IDisposable gate = _connections.LockForSigning(connection.Project);
        using MobilePublicationStore.Lease lease = _store.Acquire(connection);
        // The search covers terminal receipts too; an unknown id throws.
        MobilePublicationOperation operation = _store.Operations(connection).SingleOrDefault(item => item.Id == operationId)
            ?? throw new MobilePublishingException("The selected publication receipt is missing.", false);
        // Terminal receipts are left as they are, so a finished or already cancelled receipt is
        // never overwritten. Saving instead of deleting keeps the receipt, and with it its build
        // number, in the store.
        if (!operation.IsTerminal)
            lease.Save(operation with
            {
                Phase = MobilePublicationPhase.Cancelled,
                Message = "The author stopped this local workflow. Accepted uploads/builds remain with Apple. Its build number stays consumed; no remote deletion or release was requested."
            });
    }

    /// <summary>
    /// Turns an Apple beta state string into author guidance. Review-related states share one
    /// message, and any unlisted state falls back to a generic recheck.
    /// </summary>
    private static string BetaAction(string state) => state switch
    {
        "MISSING_EXPORT_COMPLIANCE" => "Apple requires export-compliance information for this build. Complete the encryption questions for this build in App Store Connect, then resume. For future builds, check the encryption setting in Project Settings > iOS / iPadOS.",
        "READY_FOR_BETA_SUBMISSION" or "WAITING_FOR_BETA_REVIEW" or "IN_BETA_REVIEW" or
        "BETA_REJECTED" or "BETA_APPROVED" => "This build requires beta-review action or an updated Apple review state before external testing. Check TestFlight in App Store Connect, then resume. It is not yet reported available to testers.",
        "IN_EXPORT_COMPLIANCE_REVIEW" => "Apple is reviewing this build's export compliance. Resume after its state changes; tester availability is not established yet.",
        _ => "Apple has not confirmed beta-testing readiness for this build. Recheck its TestFlight state before continuing."
    };

    private static async Task<string> FileHash(string path, CancellationToken ct)
    {
        await using FileStream file = File.OpenRead(path);
        // ToHexString yields uppercase hex, so callers compare case-insensitively.
        return Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
    }

    /// <summary>
    /// Accepts the digest as hex in any case or as exact Base64; a null checksum never matches. A
    /// 32-byte SHA-256 digest appears as 64 hex or 44 Base64 characters.
    /// </summary>
    private static bool MatchesDigest(string? checksum, byte[] digest)
        => checksum != null && (string.Equals(checksum, Convert.ToHexString(digest), StringComparison.OrdinalIgnoreCase) ||
            checksum == Convert.ToBase64String(digest));

    private static async Task VerifyIpa(MobilePublicationOperation operation, CancellationToken ct)
    {
        // The && chain short-circuits, so the IPA is hashed only when it and both directories
        // exist.
        bool exact = operation.IpaPath != null && File.Exists(operation.IpaPath) &&
            operation.ArchivePath != null && Directory.Exists(operation.ArchivePath) &&
            operation.SymbolsPath != null && Directory.Exists(operation.SymbolsPath);
        // A null stored IpaSha256 never equals the computed hash, so such a receipt fails
        // verification.
        if (exact) exact = string.Equals(await FileHash(operation.IpaPath!, ct), operation.IpaSha256, StringComparison.OrdinalIgnoreCase);
        if (!exact) throw new MobilePublishingException("The captured IPA, archive or symbols changed or are missing. Keep this receipt; do not substitute another build into the upload.", false);
    }
}

/// <summary>
/// Destination record; a schema version and scope accompany the beta group, and the destination
/// defaults to TestFlight.
/// </summary>
internal sealed record MobilePublicationDestination(int SchemaVersion, string Scope,
    MobileAppleBetaGroup Group, string Destination = "TestFlight");

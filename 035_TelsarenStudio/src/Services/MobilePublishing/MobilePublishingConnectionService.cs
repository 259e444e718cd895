/*
 * Connects a project to an Apple publishing account on macOS, then persists that connection and
 * rechecks it later. Discovery first checks the Team ID format, then asks the Apple API which apps
 * and certificates the key can see, and requires a matching app and an unexpired certificate for
 * the team. The signing check compares local identities and profiles against that discovery.
 * SaveAsync writes the private key to the secrets store under a fresh reference and then saves the
 * record through the store against the revision it captured before discovery. A failed save
 * deletes the new key; a successful one deletes the key of the record it replaced. RecheckAsync
 * rebuilds credentials from the stored key and runs discovery and the signing check again.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>
/// Outcome of a signing check: a readiness flag plus the message shown to the user in either case.
/// </summary>
internal sealed record MobilePublishingSigningReadiness(bool Ready, string Message);

internal sealed class MobilePublishingConnectionService(
    IMobileAppleApi api,
    IMobilePublishingSecrets secrets,
    MobilePublishingConnectionStore store,
    Func<CancellationToken, Task<MobileProbeOutcome<MobileSigningInventory>>> signing,
    Func<bool>? isMacOS = null)
{
    /// <summary>
    /// The platform check can be supplied by the caller; when omitted, OperatingSystem.IsMacOS is
    /// used.
    /// </summary>
    private readonly Func<bool> _isMacOS = isMacOS ?? OperatingSystem.IsMacOS;

    internal MobilePublishingConnection? Load(MobilePublishingProject project) => store.Load(project);

    internal async Task<MobileAppleDiscovery> DiscoverAsync(
        MobileAppleCredentials credentials,
        MobilePublishingProject project,
        string teamIdentifier,
        CancellationToken ct)
    {
        RequireMac();
        // The Team ID must be exactly ten uppercase letters or digits, checked before any network
        // call; for example, a lowercase or nine-character value is rejected here.
        if (!Regex.IsMatch(teamIdentifier, "^[A-Z0-9]{10}$"))
            throw new MobilePublishingException("Enter the ten-character Team ID from your Apple Developer membership details. It is different from the issuer ID.");
        var discovery = await api.DiscoverAsync(credentials, project.BundleIdentifier, ct);
        // A cancellation that arrives during the await discards the discovery result instead of
        // validating it.
        ct.ThrowIfCancellationRequested();
        if (discovery.Apps.Count == 0)
            throw new MobilePublishingException("This key has no accessible app matching this project's Bundle Identifier. Check the team and app access, or create the app record in App Store Connect, then reconnect.");
        // Only certificates of this team that have not yet expired at the current UTC time count;
        // a valid certificate of another team does not satisfy this.
        if (!discovery.Certificates.Any(certificate => certificate.TeamIdentifier == teamIdentifier && certificate.ExpiresUtc > DateTimeOffset.UtcNow))
            throw new MobilePublishingException(
                "Apple returned no valid distribution certificate for this Team ID. Check the team, or create a distribution certificate in Xcode's account settings, then reconnect.");
        return discovery;
    }

    internal async Task<MobilePublishingSigningReadiness> CheckSigningAsync(
        MobileAppleDiscovery discovery,
        MobilePublishingProject project,
        string teamIdentifier,
        CancellationToken ct)
    {
        RequireMac();
        var local = await signing(ct);
        ct.ThrowIfCancellationRequested();
        // A failed local inspection yields a not-ready result instead of an exception, so callers
        // can still show the verified app access.
        if (!local.IsEvidence) return new MobilePublishingSigningReadiness(false, "Studio could not inspect local signing. Recheck App Store Publish in Mobile Setup; app access alone does not establish signing readiness.");
        // These are the SHA-1 thumbprints of the same team-matching, unexpired certificates that
        // discovery required, compared case-insensitively, so a local hash in lowercase still
        // matches.
        var certificates = discovery.Certificates
            .Where(certificate => certificate.TeamIdentifier == teamIdentifier && certificate.ExpiresUtc > DateTimeOffset.UtcNow)
            .Select(certificate => certificate.Sha1)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Local identities are kept only when their thumbprint is among Apple's valid
        // certificates. Profiles are kept only when their team list is exactly this one team, so a
        // profile listing two teams is dropped before selection for App Store IPA export.
        var result = MobileExportSigning.Select(
            new MobileSigningInventory(
                local.Value.Identities.Where(identity => certificates.Contains(identity.Sha1)).ToArray(),
                local.Value.Profiles.Where(profile => profile.TeamIdentifiers.SequenceEqual([teamIdentifier])).ToArray()),
            MobileExportMethod.AppStoreIpa,
            project.BundleIdentifier,
            DateTimeOffset.UtcNow);
        var selection = result.Selection;
        // A null selection means nothing fit; the selector's diagnostic is kept and followed by
        // the setup guidance.
        return selection is null
            ? new MobilePublishingSigningReadiness(false,
                result.Diagnostic.Message + " App access is verified; signing is not ready. Return to App Store Publish in Mobile Setup for the installation steps.")
            : new MobilePublishingSigningReadiness(true,
                $"Signing is ready for {project.BundleIdentifier}, team {teamIdentifier}, profile {selection.Profile.Name}. Publish will check again before exporting.");
    }

    internal async Task<MobilePublishingConnection> SaveAsync(
        MobileAppleCredentials credentials,
        MobilePublishingProject project,
        string teamIdentifier,
        MobileAppleApp selectedApp,
        CancellationToken ct,
        Func<bool>? isCurrent = null,
        Action<MobilePublishingConnection>? onCommitted = null)
    {
        // The revision is taken before the awaited discovery, so if another window saves in the
        // meantime, Save sees a different revision and refuses to overwrite.
        var revision = store.Revision(project);
        var discovery = await DiscoverAsync(credentials, project, teamIdentifier, ct);
        // The chosen app must still be in the fresh discovery and must carry the project's Bundle
        // Identifier.
        if (!discovery.Apps.Contains(selectedApp) || selectedApp.BundleIdentifier != project.BundleIdentifier)
            throw new MobilePublishingException("The selected Apple app no longer matches this project. Connect again and select the matching app.");
        // Schema version 1 and an "N"-format GUID reference are exactly what the store's Load
        // accepts; the fresh GUID also keeps the new key separate from the previous one.
        var connection = new MobilePublishingConnection(
            1, project, credentials.IssuerId, credentials.KeyId, teamIdentifier, selectedApp, Guid.NewGuid().ToString("N"));
        ct.ThrowIfCancellationRequested();

        // The key is stored before the record, so a record that reaches disk already has its key;
        // the catch below removes the key if the record is not written.
        await secrets.StoreAsync(connection.CredentialReference, credentials.PrivateKey);
        string? previousReference;
        try
        {
            ct.ThrowIfCancellationRequested();
            // The caller can abandon a save whose context is no longer current; this is reported
            // as a cancellation.
            if (isCurrent is not null && !isCurrent()) throw new OperationCanceledException(ct);
            previousReference = store.Save(connection, revision);
        }
        catch
        {
            // On any failure, including cancellation or a revision conflict, the key just stored
            // is removed before the exception continues.
            await secrets.DeleteAsync(connection.CredentialReference);
            throw;
        }
        // The callback runs once the record is on disk and before the old key is cleaned up, so a
        // cleanup problem cannot hide the commit.
        onCommitted?.Invoke(connection);

        if (previousReference is not null)
        {
            // Only a MobilePublishingException from removing the old key becomes a warning on the
            // returned connection; any other exception still propagates, even though the new
            // record is already saved.
            try { await secrets.DeleteAsync(previousReference); }
            catch (MobilePublishingException) { connection = connection with { CleanupWarning = "Connection saved, but the previous connection's local key could not be removed. Remove the obsolete dev.telsaren.studio.mobile-publishing item in Keychain Access when it is unlocked." }; }
        }
        return connection;
    }

    internal async Task<(MobileAppleDiscovery Discovery, MobilePublishingSigningReadiness Signing)> RecheckAsync(
        MobilePublishingConnection connection,
        CancellationToken ct)
    {
        RequireMac();
        var privateKey = await secrets.ReadAsync(connection.CredentialReference);
        ct.ThrowIfCancellationRequested();
        // A null key means the Keychain has no item for this reference.
        if (privateKey is null) throw new MobilePublishingException("The Apple key is missing from this Mac's Keychain. Choose the original .p8 key and reconnect.");
        var credentials = new MobileAppleCredentials(connection.IssuerId, connection.KeyId, privateKey);
        var discovery = await DiscoverAsync(credentials, connection.Project, connection.TeamIdentifier, ct);
        // The saved app is matched by Id and the project's Bundle Identifier rather than by full
        // equality, so differences in its other fields do not fail the recheck.
        if (!discovery.Apps.Any(app => app.Id == connection.App.Id && app.BundleIdentifier == connection.Project.BundleIdentifier))
            throw new MobilePublishingException("The saved Apple app is no longer accessible. Check app access and reconnect.");
        // The signing check reuses this fresh discovery instead of querying Apple a second time.
        return (discovery, await CheckSigningAsync(discovery, connection.Project, connection.TeamIdentifier, ct));
    }

    private void RequireMac()
    {
        if (!_isMacOS()) throw new MobilePublishingException("Apple publishing connections are available on macOS. You can still edit, Check and use Mobile Preview here.");
    }
}

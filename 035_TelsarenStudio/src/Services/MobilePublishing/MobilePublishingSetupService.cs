/*
 * Checks whether a project can be signed for App Store export on this Mac, and on request creates
 * or installs an App Store provisioning profile through Apple's signing API. CheckAsync is the
 * shared gate. It loads the stored credentials and confirms the key still reaches the saved app.
 * It then narrows Apple's distribution certificates to those whose private key is in the local
 * signing inventory, and keeps only profiles whose inspected content matches the team, bundle and
 * certificate. CreateProfileAsync and InstallProfileAsync take the connection signing lock and
 * then the operation lock, and rerun CheckAsync before changing anything. A persisted creation
 * receipt moves through Sending, Created, Rejected and Unknown, and a Sending or Unknown receipt
 * blocks another creation until it is reconciled.
 */
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>
/// Ready is true only when export signing selection succeeds. When no Apple certificate has a local
/// private key, Certificates and Profiles are empty and BundleResourceId is empty. Operation is the
/// stored receipt, possibly reconciled to Created in memory.
/// </summary>
internal sealed record MobilePublishingSetupReport(
    bool Ready,
    string Message,
    IReadOnlyList<MobileAppleCertificate> Certificates,
    IReadOnlyList<MobilePublishingProfileChoice> Profiles,
    string BundleResourceId,
    MobileProfileOperation? Operation);

/// <summary>
/// When isMacOS is null it falls back to OperatingSystem.IsMacOS.
/// </summary>
internal sealed class MobilePublishingSetupService(
    IMobileAppleApi discoveryApi,
    IMobileAppleSigningApi signingApi,
    IMobilePublishingSecrets secrets,
    MobilePublishingConnectionStore connections,
    MobilePublishingSetupStore store,
    IMobilePublishingProfileInstaller installer,
    Func<CancellationToken, Task<MobileProbeOutcome<MobileSigningInventory>>> signing,
    Func<bool>? isMacOS = null)
{
    /// <summary>
    /// These two delegate straight to the store and, unlike the signing methods, do no macOS check.
    /// </summary>
    internal MobilePublishingSetupProgress Progress(MobilePublishingProject project) => store.LoadProgress(project);
    internal void Remember(MobilePublishingProject project, MobilePublishingSetupStep step) => store.Remember(project, step);
    /// <summary>
    /// CredentialsAsync, CreateProfileAsync and InstallProfileAsync call this before any secret or
    /// Apple work.
    /// </summary>
    private readonly Func<bool> _isMacOS = isMacOS ?? OperatingSystem.IsMacOS;
    /// <summary>
    /// The passed connection must have the same fingerprint as the one saved for its project, so a
    /// caller holding an outdated connection cannot act for another team or app. The key is read
    /// from secrets by the connection's credential reference.
    /// </summary>
    private async Task<MobileAppleCredentials> CredentialsAsync(MobilePublishingConnection connection, CancellationToken ct)
    {
        if (!_isMacOS()) throw new MobilePublishingException("Native Apple signing setup is available on macOS.", false);
        var saved = connections.Load(connection.Project);
        if (saved is null || MobilePublishingSetupStore.ConnectionFingerprint(saved) != MobilePublishingSetupStore.ConnectionFingerprint(connection))
            throw new MobilePublishingException("The saved Apple connection changed. Reopen this setup for the intended team and app.", false);
        var key = await secrets.ReadAsync(connection.CredentialReference);
        // ReadAsync takes no token, so cancellation is checked only once the read finishes.
        ct.ThrowIfCancellationRequested();
        if (key is null) throw new MobilePublishingException("This Mac no longer has the API key. Choose the original .p8 key and reconnect.", false);
        return new(connection.IssuerId, connection.KeyId, key);
    }

    internal async Task<MobilePublishingSetupReport> CheckAsync(MobilePublishingConnection connection, CancellationToken ct)
    {
        var credentials = await CredentialsAsync(connection, ct);
        var accessible = await discoveryApi.DiscoverAsync(credentials, connection.Project.BundleIdentifier, ct);
        // The saved app must appear with both the same Id and the project's bundle identifier; a
        // match on only one of them is rejected.
        if (!accessible.Apps.Any(app => app.Id == connection.App!.Id && app.BundleIdentifier == connection.Project.BundleIdentifier))
            throw new MobilePublishingException("This key no longer has access to the saved app. Check its team/app permissions and reconnect.", false);
        // Only certificates of the connection's team that have not expired at check time are kept.
        var remote = accessible.Certificates.Where(certificate =>
            certificate.TeamIdentifier == connection.TeamIdentifier && certificate.ExpiresUtc > DateTimeOffset.UtcNow).ToArray();
        if (remote.Length == 0)
            throw new MobilePublishingException("No valid distribution certificate belongs to this team. Create or renew one in Xcode's account settings, then recheck. Keep existing signing assets.", false);
        var inventoryResult = await signing(ct);
        var inventory = inventoryResult;
        ct.ThrowIfCancellationRequested();
        // Without evidence of the local identities, no certificate can be shown to have its
        // private key, so the check aborts rather than reporting not ready.
        if (!inventory.IsEvidence)
            throw new MobilePublishingException("Studio could not inspect this Mac's signing identities. Unlock Keychain, then recheck App Store Publish in Mobile Setup.", false);
        // A certificate counts only with a non-empty Id and a local distribution identity of the
        // same SHA-1, compared case-insensitively, so "AB12" matches "ab12".
        var certificates = remote.Where(certificate => certificate.Id.Length > 0 &&
            inventory.Value.Identities.Any(identity => identity.IsDistributionKind && identity.Sha1.Equals(certificate.Sha1, StringComparison.OrdinalIgnoreCase))).ToArray();
        // This is a not-ready report rather than an error, and the stored receipt is still
        // returned so an uncertain creation stays visible.
        if (certificates.Length == 0) return new(
            false,
            "Apple has a distribution certificate, but its private key is not available on this Mac. In Xcode > Settings > Apple Accounts > Manage Certificates, create a distribution identity, or import the existing certificate with its private key from the Mac that created it. Do not revoke a working certificate.",
            [],
            [],
            "",
            store.LoadOperation(connection));
        var assets = await signingApi.SigningAssetsAsync(credentials, connection.Project.BundleIdentifier, ct);
        var choices = new List<MobilePublishingProfileChoice>();
        foreach (var profile in assets.Profiles)
        {
            ct.ThrowIfCancellationRequested();
            MobileProvisioningProfileEvidence evidence;
            // A profile whose content fails inspection is skipped instead of failing the whole
            // check.
            try { evidence = await installer.InspectAsync(profile.Content, ct); }
            catch (MobilePublishingException) { continue; }
            if (certificates.Any(certificate => Matches(profile, evidence, connection, certificate.Sha1)))
                choices.Add(new(profile, evidence));
        }

        var operation = store.LoadOperation(connection);
        // A Sending or Unknown receipt becomes Created only when exactly one choice has the
        // receipt's name and lists its certificate SHA-1; zero or two matches leave it uncertain.
        // This change is not saved here; InstallProfileAsync persists a Created receipt.
        if (operation?.Phase is "Sending" or "Unknown")
        {
            var matched = choices.Where(choice => choice.Profile.Name == operation.Name &&
                choice.Evidence.DeveloperCertificateSha1s.Contains(operation.CertificateSha1, StringComparer.OrdinalIgnoreCase)).ToArray();
            if (matched.Length == 1) operation = operation with
            {
                Phase = "Created",
                ProfileId = matched[0].Profile.Id
            };
        }

        // Installed local profiles are kept only if they match, for some usable certificate, a
        // profile Apple reports as a valid choice.
        var activeProfiles = inventory.Value.Profiles.Where(profile => choices.Any(choice =>
            certificates.Any(certificate => Matches(choice.Profile, profile, connection, certificate.Sha1)))).ToArray();
        // Selection runs on an inventory cut down to the identities of usable certificates and
        // those profiles, and a non-null Selection is what makes the report ready.
        var selection = Telsaren.Studio.Services.MobileHost.MobileExportSigning.Select(
            new MobileSigningInventory(
                inventory.Value.Identities.Where(identity =>
                    certificates.Any(certificate => certificate.Sha1.Equals(identity.Sha1, StringComparison.OrdinalIgnoreCase))).ToArray(),
                activeProfiles),
            MobileExportMethod.AppStoreIpa,
            connection.Project.BundleIdentifier,
            DateTimeOffset.UtcNow).Selection;
        var ready = selection is not null;
        var message = ready
            ? "Signing is ready. Apple app/team access, the distribution private key and an active matching App Store profile are verified. Publish will recheck before exporting."
            : choices.Count > 0
                ? "A matching App Store profile is available. Select it and choose Install Selected Profile, then recheck signing."
                : "The distribution private key is available. No active matching App Store profile was found. Select its certificate and explicitly create a profile.";
        // The warning is appended even when signing is ready, as long as reconciliation left the
        // receipt uncertain.
        if (operation?.Phase is "Sending" or "Unknown") message += " A previous creation has an uncertain outcome. Recheck or inspect Apple's Profiles page; Studio will not send another creation request.";
        return new(
            ready, message, certificates, choices, assets.BundleResourceId, operation);
    }

    /// <summary>
    /// All conditions must hold. The Apple record must be IOS_APP_STORE, ACTIVE, unexpired, and
    /// have a GUID UUID equal to the inspected one, with the same name. The content must be an
    /// unexpired App Store profile whose team list is exactly the connection's team and whose
    /// certificate teams include it. The entitlement must equal a prefix plus "." plus the bundle,
    /// so ABCDE12345 with com.example.app needs ABCDE12345.com.example.app. The certificate's SHA-1
    /// must be listed.
    /// </summary>
    internal static bool Matches(MobileAppleProfile profile, MobileProvisioningProfileEvidence evidence, MobilePublishingConnection connection, string certificateSha1)
        => profile.Type == "IOS_APP_STORE" && profile.State == "ACTIVE" && profile.ExpiresUtc > DateTimeOffset.UtcNow &&
           Guid.TryParse(profile.Uuid, out _) && evidence.Uuid == profile.Uuid &&
           evidence.Name == profile.Name && evidence.IsAppStoreProfile && !evidence.IsExpired(DateTimeOffset.UtcNow) &&
           evidence.TeamIdentifiers.SequenceEqual([connection.TeamIdentifier]) &&
           evidence.DeveloperCertificateTeams.Contains(connection.TeamIdentifier, StringComparer.Ordinal) &&
           evidence.ApplicationIdentifierPrefixes.Any(prefix => evidence.EntitlementApplicationIdentifier == prefix + "." + connection.Project.BundleIdentifier) &&
           evidence.DeveloperCertificateSha1s.Contains(certificateSha1, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Refuses to create when any matching profile already exists, when the selected certificate is
    /// no longer usable, or when a receipt is still uncertain, all judged by a fresh CheckAsync
    /// under both locks.
    /// </summary>
    internal async Task<MobileAppleProfile> CreateProfileAsync(MobilePublishingConnection connection, MobileAppleCertificate selected, CancellationToken ct, Func<bool> isCurrent)
    {
        if (!_isMacOS()) throw new MobilePublishingException("Native Apple signing setup is available on macOS.", false);
        using var connectionGate = connections.LockForSigning(connection.Project);
        using var gate = store.LockOperation(connection);
        var report = await CheckAsync(connection, ct);
        ct.ThrowIfCancellationRequested();
        // A false isCurrent means the caller's view was superseded, and it is treated as
        // cancellation.
        if (!isCurrent()) throw new OperationCanceledException(ct);
        if (report.Profiles.Count > 0) throw new MobilePublishingException("A matching profile already exists. Select and install it instead of creating another.", false);
        if (!report.Certificates.Contains(selected)) throw new MobilePublishingException("The selected distribution identity changed or its private key is missing. Recheck signing.", false);
        if (report.Operation?.Phase is "Sending" or "Unknown") throw new MobilePublishingException("A previous profile creation must be reconciled with Apple. Recheck or inspect Apple's Profiles page before another creation.", false);
        var credentials = await CredentialsAsync(connection, ct);
        ct.ThrowIfCancellationRequested();
        if (!isCurrent()) throw new OperationCanceledException(ct);
        // The bundle identifier is capped at 70 characters and a random suffix
        // keeps names distinct. Certificate selection remains exact because
        // Apple allows duplicate names.
        var name = "Telsaren " + connection.Project.BundleIdentifier[..Math.Min(70, connection.Project.BundleIdentifier.Length)] + " " + Guid.NewGuid().ToString("N")[..12];
        var operation = new MobileProfileOperation(1, MobilePublishingSetupStore.Scope(connection), name, selected.Id, selected.Sha1,
            report.BundleResourceId, connection.IssuerId, connection.KeyId, connection.CredentialReference, "Sending", null);
        // The Sending receipt is saved before the request, so a crash during it leaves a receipt
        // that CheckAsync reports as uncertain and that blocks a second creation.
        store.SaveOperation(connection, operation);
        MobileAppleProfile created;
        try
        {
            created = await signingApi.CreateProfileAsync(credentials, report.BundleResourceId, selected.Id, name, ct);
        }
        catch (MobilePublishingException e)
        {
            // A failure may leave an uncertain outcome at Apple. Preserve the
            // local receipt in either case; do not treat the attempt as safe
            // to retry blindly.
            store.SaveOperation(connection, operation with { Phase = e.UnknownOutcome ? "Unknown" : "Rejected" });
            throw;
        }
        catch
        {
            // Any other exception, cancellation included, is recorded as Unknown and rethrown as
            // an unknown-outcome publishing exception.
            store.SaveOperation(connection, operation with { Phase = "Unknown" });
            throw new MobilePublishingException("The creation outcome is uncertain. Recheck Apple profiles; no automatic retry will be sent.", true);
        }
        // Created and the profile id are saved before the caller's state is checked, so a later
        // cancellation still leaves Apple's profile on record.
        store.SaveOperation(connection, operation with { Phase = "Created", ProfileId = created.Id });
        // Past this point the profile exists at Apple but is not installed, so the message asks
        // for a recheck instead of another creation.
        if (ct.IsCancellationRequested || !isCurrent())
            throw new MobilePublishingException("Apple created the profile. It has not been installed on this Mac. Reopen this app's setup and recheck to continue safely.", false);
        MobileProvisioningProfileEvidence evidence;
        try
        {
            evidence = await installer.InspectAsync(created.Content, ct);
        }
        catch (MobilePublishingException)
        {
            store.SaveOperation(connection, operation with { Phase = "Unknown", ProfileId = created.Id });
            throw new MobilePublishingException("Apple returned a profile that could not be validated. Recheck or inspect Apple before creating another; no profile was installed.", false);
        }
        // The returned profile must carry the requested name and pass the same Matches rules for
        // the selected certificate; otherwise the receipt is kept as Unknown with the profile id.
        if (created.Name != name || !Matches(created, evidence, connection, selected.Sha1))
        {
            store.SaveOperation(connection, operation with { Phase = "Unknown", ProfileId = created.Id });
            throw new MobilePublishingException("Apple returned a profile that does not match this creation's app/team/certificate. The receipt was preserved; no profile was installed. Inspect Apple before continuing.", false);
        }
        return created;
    }

    /// <summary>
    /// Installs only a profile that a fresh CheckAsync, run under both locks, still reports as a
    /// usable choice.
    /// </summary>
    internal async Task InstallProfileAsync(MobilePublishingConnection connection, string profileId, CancellationToken ct, Func<bool> isCurrent)
    {
        if (!_isMacOS()) throw new MobilePublishingException("Native Apple signing setup is available on macOS.", false);
        using var connectionGate = connections.LockForSigning(connection.Project);
        using var gate = store.LockOperation(connection);
        // Neither selection nor inspection earns install authority. Revalidate the live team/certificate
        // relationship immediately before mutating this profile's stable identity.
        var report = await CheckAsync(connection, ct);
        // SingleOrDefault throws if two choices share the same Id.
        var selected = report.Profiles.SingleOrDefault(profile => profile.Profile.Id == profileId)
                       ?? throw new MobilePublishingException("That profile is no longer active and usable for this app/team. Recheck and select a current profile.", false);
        // This First always finds a certificate, because a profile becomes a choice only when some
        // usable certificate matched it. It picks the first usable certificate the profile lists.
        var certificate = report.Certificates.First(certificate => selected.Evidence.DeveloperCertificateSha1s.Contains(certificate.Sha1, StringComparer.OrdinalIgnoreCase));
        ct.ThrowIfCancellationRequested();
        if (!isCurrent()) throw new OperationCanceledException(ct);
        // Only a Created receipt, possibly just reconciled by CheckAsync, is written back;
        // Sending, Unknown or Rejected receipts are left as stored.
        if (report.Operation is { Phase: "Created" } stableOperation)
            // Preserve the reconciled Apple identity before installing.
            store.SaveOperation(connection, stableOperation);
        // The installer gets the certificate SHA-1 and isCurrent so it can bind the profile to
        // that identity and stop if the caller is superseded.
        await installer.InstallAsync(selected.Profile, connection, certificate.Sha1, ct, isCurrent);
    }
}

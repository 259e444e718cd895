/*
 * Picks the certificate, provisioning profile and team for an iOS export from one inventory
 * snapshot, and writes the matching export options property list. Select narrows the inventory in
 * fixed stages. It returns a distinct diagnostic for the first stage that leaves nothing, so the
 * message names the step to fix. When several candidates survive, ordinal ordering by profile UUID
 * and then by certificate SHA-1 makes the pick repeatable. ExportOptions takes a successful
 * selection and the same bundle identifier to build the document.
 */
using System.Xml.Linq;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>A signing identity chosen only from manually managed iOS evidence.</summary>
internal sealed record MobileExportSigningSelection(
    MobileSigningIdentityEvidence Identity,
    MobileProvisioningProfileEvidence Profile,
    string TeamIdentifier);

/// <summary>A signing decision or a blocking diagnostic that must be fixed before export.</summary>
internal sealed record MobileExportSigningResult(
    MobileExportSigningSelection? Selection,
    MobileExportDiagnostic? Diagnostic);

/// <summary>
/// Selects one signing identity, team identity and installed profile from one evidence snapshot.
/// The export decision is manual and deterministic. Optional signing identity and profile identifiers narrow the choice.
/// </summary>
internal static class MobileExportSigning
{
    internal static MobileExportSigningResult Select(
        MobileSigningInventory inventory,
        MobileExportMethod method,
        string bundleIdentifier,
        DateTimeOffset now,
        string? identitySha1 = null,
        string? profileUuid = null)
    {
        // Every failure returns a null selection with exactly one diagnostic. SimulatorApp returns both
        // null, meaning no signing is needed.
        static MobileExportSigningResult Block(string code, string message) =>
            new(null, new MobileExportDiagnostic(code, message));
        if (method == MobileExportMethod.SimulatorApp)
        {
            return new(null, null);
        }
        // Every method other than AppStoreIpa and SimulatorApp is handled with development certificates
        // and profiles.
        bool distribution = method == MobileExportMethod.AppStoreIpa;
        // Distribution-kind identities are used for AppStoreIpa and development-kind identities
        // otherwise. The optional SHA-1 filter ignores case.
        var identities = inventory.Identities.Where(identity =>
            distribution ? identity.IsDistributionKind : identity.IsDevelopmentKind).ToArray();
        if (identitySha1 is not null)
        {
            identities = identities.Where(identity => identity.Sha1.Equals(identitySha1, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
        if (identities.Length == 0)
        {
            return Block("mob.sign.identity.missing",
                distribution
                    ? "Create or install an Apple Distribution certificate with its private key in Xcode Accounts."
                    : "Create or install an Apple Development certificate with its private key in Xcode Accounts.");
        }
        var profiles = inventory.Profiles.Where(profile => distribution
            ? profile.IsAppStoreProfile : profile.IsDevelopmentProfile).ToArray();
        // Profile UUID matching is an exact, case-sensitive comparison, unlike the SHA-1 filter.
        if (profileUuid is not null)
        {
            profiles = profiles.Where(profile => profile.Uuid == profileUuid).ToArray();
        }
        if (profiles.Length == 0)
        {
            return Block("mob.sign.profile.missing", distribution
                ? "Install an App Store Connect provisioning profile for this app."
                : "Install a development provisioning profile for this app's registered devices.");
        }
        // Expiry is checked after the UUID filter. So an explicitly requested but expired profile
        // reports the expiry rather than a missing profile.
        profiles = profiles.Where(profile => !profile.IsExpired(now)).ToArray();
        if (profiles.Length == 0)
        {
            return Block("mob.sign.profile.expired", "Renew the expired provisioning profile, then recheck Mobile Setup.");
        }
        // Each application identifier prefix is joined to the bundle identifier. For prefix TEAM1
        // and com.example.app, the profile must cover TEAM1.com.example.app.
        profiles = profiles.Where(profile => profile.ApplicationIdentifierPrefixes.Any(prefix =>
            profile.CoversApplicationIdentifier(prefix + "." + bundleIdentifier))).ToArray();
        if (profiles.Length == 0)
        {
            return Block("mob.sign.profile.bundle.uncovered", "Install " +
                (distribution ? "an App Store Connect provisioning profile" : "a development provisioning profile")
                + " that covers " + bundleIdentifier + ".");
        }
        foreach (var profile in profiles.OrderBy(profile => profile.Uuid, StringComparer.Ordinal))
        {
            // A profile qualifies only if it has exactly one team identifier that also appears
            // among its certificate teams. The chosen identity is the lowest SHA-1 among filtered
            // identities that the profile lists, matched ignoring case.
            if (profile.TeamIdentifiers.Count == 1 &&
                profile.DeveloperCertificateTeams.Contains(profile.TeamIdentifiers[0], StringComparer.Ordinal))
            {
                var identity = identities
                    .OrderBy(identity => identity.Sha1, StringComparer.Ordinal)
                    .FirstOrDefault(identity => profile.DeveloperCertificateSha1s.Contains(identity.Sha1, StringComparer.OrdinalIgnoreCase));
                if (identity is not null)
                {
                    return new(new(identity, profile, profile.TeamIdentifiers[0]), null);
                }
            }
        }
        // Reached when profiles remain but none passes the team check or lists any of the filtered
        // identities.
        return Block("mob.sign.team.mismatch", "The app's provisioning profile does not contain an installed signing certificate from its team. Refresh signing in Xcode Accounts.");
    }

    /// <summary>
    /// The method is always app-store-connect with manual signing, whatever export method produced
    /// the selection. provisioningProfiles maps the bundle identifier to the chosen profile's UUID.
    /// </summary>
    internal static XDocument ExportOptions(MobileExportSigningSelection signing, string bundleIdentifier) =>
        new(new XElement("plist", new XAttribute("version", "1.0"),
            new XElement("dict",
                Pair("method", "app-store-connect"),
                Pair("destination", "export"),
                Pair("signingStyle", "manual"),
                Pair("teamID", signing.TeamIdentifier),
                Pair("signingCertificate", signing.Identity.Sha1),
                new XElement("key", "provisioningProfiles"),
                new XElement("dict", Pair(bundleIdentifier, signing.Profile.Uuid)),
                new XElement("key", "manageAppVersionAndBuildNumber"), new XElement("false"),
                new XElement("key", "stripSwiftSymbols"), new XElement("true"),
                new XElement("key", "uploadSymbols"), new XElement("false"))));

    /// <summary>
    /// Returns the key element and its string value as an array, which XElement flattens into
    /// adjacent children. This keeps the property list's alternating key and value order.
    /// </summary>
    private static object[] Pair(string name, string value) =>
        [new XElement("key", name), new XElement("string", value)];
}

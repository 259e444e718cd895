using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Metadata from one observed provisioning-profile file. No profile or
/// certificate body bytes are retained in the model state.
/// </summary>
internal sealed record MobileProvisioningProfileEvidence(
    string Uuid,
    string? Name,
    IReadOnlyList<string> TeamIdentifiers,
    string? TeamName,
    IReadOnlyList<string> ApplicationIdentifierPrefixes,
    string? EntitlementApplicationIdentifier,
    IReadOnlyList<string> ProvisionedDevices,
    IReadOnlyList<string> DeveloperCertificateSha1s,
    IReadOnlyList<string> DeveloperCertificateTeams,
    DateTimeOffset ExpiresUtc,
    bool IsXcodeManaged,
    IReadOnlyList<string> Platforms,
    bool? GetTaskAllow = true,
    bool ProvisionsAllDevices = false)
{
    /// <summary>True when the embedded expiration is at or before the supplied observation.</summary>
    internal bool IsExpired(DateTimeOffset now) => ExpiresUtc <= now;

    /// <summary>
    /// True when this profile's entitlement app identifier matches the supplied
    /// identifier exactly, or when a wildcard entitlement's prefix covers it.
    /// </summary>
    internal bool CoversApplicationIdentifier(string applicationIdentifier)
    {
        // An empty identifier never matches, even against a bare "*" entitlement that would
        // otherwise cover everything.
        if (applicationIdentifier.Length == 0) return false;
        // The entitlement is assumed non-null here; a profile with no entitlement identifier
        // throws rather than reporting no coverage.
        string entitlement = EntitlementApplicationIdentifier!;
        // A wildcard entitlement such as "ABCDE.com.example.*" is cut to "ABCDE.com.example." so
        // the match needs the trailing dot; "ABCDE.com.exampleapp" is not covered, while
        // "ABCDE.com.example.app" is.
        if (entitlement.EndsWith(".*", StringComparison.Ordinal))
        {
            // The identifier must still carry the profile's team prefix, because that prefix is
            // part of the kept entitlement text.
            return applicationIdentifier.StartsWith(
                entitlement[..^1], StringComparison.Ordinal);
        }
        // Comparison is ordinal, so identifiers that differ only in case do not match.
        return string.Equals(entitlement, applicationIdentifier, StringComparison.Ordinal);
    }

    /// <summary>
    /// True for a development profile that is explicitly device-bound and
    /// still permits a debugger. An empty device list, an all-devices
    /// declaration, or a non-debuggable profile is not device provisioning
    /// evidence for this model.
    /// </summary>
    internal bool IsDevelopmentProfile =>
        Platforms.Contains("iOS", StringComparer.Ordinal) &&
        ProvisionedDevices.Count > 0 &&
        GetTaskAllow == true &&
        !ProvisionsAllDevices;

    /// <summary>
    /// True for an App Store profile: no provisioned devices, no all-devices
    /// declaration, and a debug flag that is explicitly false. An unset or
    /// true debug flag disqualifies it.
    /// </summary>
    internal bool IsAppStoreProfile =>
        Platforms.Contains("iOS", StringComparer.Ordinal) &&
        ProvisionedDevices.Count == 0 &&
        GetTaskAllow == false &&
        !ProvisionsAllDevices;
}

/// <summary>
/// Immutable certificate/profile inventory retained as the signing snapshot's
/// independent evidence. No raw signing credential material is stored here.
/// </summary>
internal sealed record MobileSigningInventory(
    IReadOnlyList<MobileSigningIdentityEvidence> Identities,
    IReadOnlyList<MobileProvisioningProfileEvidence> Profiles)
{
    /// <summary>
    /// Shared instance backed by empty arrays; both lists stay empty, so every derived pair list is
    /// empty too.
    /// </summary>
    internal static readonly MobileSigningInventory Empty = new(
        Array.Empty<MobileSigningIdentityEvidence>(), Array.Empty<MobileProvisioningProfileEvidence>());

    /// <summary>All discovered development identities.</summary>
    internal IReadOnlyList<MobileSigningIdentityEvidence> DevelopmentIdentities =>
        Identities.Where(identity => identity.IsDevelopmentKind).ToArray();

    /// <summary>Every development identity paired with every profile that names it.</summary>
    internal IReadOnlyList<(MobileSigningIdentityEvidence Identity, MobileProvisioningProfileEvidence Profile)> UsablePairs =>
        DevelopmentIdentities
            .SelectMany(identity => Profiles
                .Where(profile => profile.DeveloperCertificateSha1s.Contains(identity.Sha1, StringComparer.Ordinal))
                .Select(profile => (Identity: identity, Profile: profile)))
            .ToArray();
}

/// <summary>
/// Host-gathered probe outcomes: per-device details and lock state, plus the
/// signing inventory.
/// </summary>
internal sealed record MobileDeviceProbeResults(
    IReadOnlyDictionary<string, MobileProbeOutcome<MobileDeviceDetailEvidence>> Details,
    IReadOnlyDictionary<string, MobileProbeOutcome<MobileDeviceLockEvidence>> Locks,
    MobileProbeOutcome<MobileSigningInventory> Signing)
{
    /// <summary>
    /// Each call builds fresh empty dictionaries, so callers filling one result never share state
    /// with another; signing is reported as not run rather than as an empty inventory.
    /// </summary>
    internal static MobileDeviceProbeResults None() => new(
        new Dictionary<string, MobileProbeOutcome<MobileDeviceDetailEvidence>>(StringComparer.Ordinal),
        new Dictionary<string, MobileProbeOutcome<MobileDeviceLockEvidence>>(StringComparer.Ordinal),
        MobileProbeOutcome<MobileSigningInventory>.NotRun("Device detail is not probed for this target."));
}

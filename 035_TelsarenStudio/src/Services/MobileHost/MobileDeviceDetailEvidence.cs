using System;

namespace Telsaren.Studio.Services.MobileHost;

internal sealed record MobileDeviceDetailEvidence(
    string Udid,
    string Name,
    string MarketingName,
    string ProductType,
    string DeviceFamily,
    string Platform,
    string Reality,
    string OsVersion,
    string OsBuild,
    string ConnectionState,
    string PairingState,
    string DeveloperMode,
    string TransportType,
    string BootState)
{
    // A simulator has no Developer Mode. Stating that is evidence, not a missing
    // probe — the device details must distinguish "not applicable" from "unknown".
    internal const string DeveloperModeNotApplicable = "not supported";
    internal const string DeveloperModeEnabled = "enabled";
    internal const string DeveloperModeDisabled = "disabled";

    /// <summary>
    /// Only the exact string "simulated" counts as a simulator; any other reality value, including
    /// an empty one, is treated as physical.
    /// </summary>
    internal bool IsSimulated => Reality == "simulated";
}

internal sealed record MobileDeviceLockEvidence(string Udid, MobileDeviceLockState LockState);

internal sealed record MobileSigningIdentityEvidence(string Sha1, string Name)
{
    // The kind comes from the name, because that is what the inventory
    // surfaces — `security find-identity` reports name and SHA-1 only. A
    // development kind is the one that can run on a device; a distribution
    // kind cannot.
    internal string Kind
    {
        get
        {
            // Checks run in this order and the first match wins. A name with none of these markers
            // is "other", which is neither development nor distribution.
            if (Name.Contains("Apple Development", StringComparison.Ordinal)) return "Apple Development";
            if (Name.Contains("Apple Distribution", StringComparison.Ordinal)) return "Apple Distribution";
            if (Name.Contains("iPhone Developer", StringComparison.Ordinal)) return "iPhone Developer";
            if (Name.Contains("iPhone Distribution", StringComparison.Ordinal)) return "iPhone Distribution";
            return "other";
        }
    }

    /// <summary>
    /// Both the current and the older naming of each certificate kind count toward that kind.
    /// </summary>
    internal bool IsDevelopmentKind => Kind is "Apple Development" or "iPhone Developer";

    internal bool IsDistributionKind => Kind is "Apple Distribution" or "iPhone Distribution";
}

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>Evidence for one device reported by the host.</summary>
internal sealed record MobilePhysicalDeviceEvidence(
    string? Name,
    string? Udid,
    string? State,
    string? Model,
    bool IsPhysical)
{
    /// <summary>
    /// Matches any State that begins with "available" in any casing, so "Available" and longer
    /// values starting with that word both count.
    /// </summary>
    internal bool IsAvailable =>
        State?.StartsWith("available", StringComparison.OrdinalIgnoreCase) == true;
}

/// <summary>Device inventory returned by devicectl.</summary>
internal sealed record MobileDevicectlInventory(
    IReadOnlyList<MobilePhysicalDeviceEvidence> Devices)
{
    /// <summary>
    /// Builds a new array on every read, keeping the order of Devices.
    /// </summary>
    internal IReadOnlyList<MobilePhysicalDeviceEvidence> PhysicalDevices =>
        Devices.Where(static device => device.IsPhysical).ToArray();
}

/// <summary>dotnet SDK and installed workload evidence for one host.</summary>
internal sealed record MobileDotnetEvidence(
    string? SdkVersion,
    string? CommitHash,
    string? WorkloadVersion,
    IReadOnlyDictionary<string, string> InstalledWorkloads)
{
    /// <summary>
    /// An id counts as installed only when it is present and its manifest version is non-empty, so
    /// an empty version returns false just as a missing id does.
    /// </summary>
    internal bool TryGetWorkload(string id, out string manifestVersion) =>
        InstalledWorkloads.TryGetValue(id, out manifestVersion!) && manifestVersion.Length > 0;
}

/// <summary>iOS platform pack advertised by the installed dotnet SDK.</summary>
internal sealed record MobileIosPackEvidence(
    string? Family,
    string? Version,
    string? RecommendedXcodeVersion,
    bool IsPreviewRelease);

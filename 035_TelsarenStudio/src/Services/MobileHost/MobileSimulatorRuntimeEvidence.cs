/*
 * Records describing Xcode simulator runtimes, device types and device instances. A device type
 * decides whether it fits a runtime by packing the runtime's version string into one integer and
 * checking it against the type's inclusive range. The inventory pairs the instance list with a
 * lookup from runtime identifier to runtime name.
 */
namespace Telsaren.Studio.Services.MobileHost;

/// <summary>Current Xcode's exact simulator Runtime inventory.</summary>
internal sealed record MobileSimulatorRuntimeEvidence(
    string Name,
    string Version,
    string Build,
    string Identifier,
    bool Available);

/// <summary>Current Xcode's exact simulator Device Type inventory entry.</summary>
internal sealed record MobileSimulatorDeviceTypeEvidence(
    string Name,
    string Identifier,
    string Family,
    uint MinimumRuntime,
    uint MaximumRuntime)
{
    internal bool Supports(MobileSimulatorRuntimeEvidence runtime)
    {
        // Only iPhone and iPad families qualify; a version without a dot, such as "17", fails
        // parsing and also yields false.
        if ((Family is not ("iPhone" or "iPad")) ||
            !Version.TryParse(runtime.Version, out var parsedVersion))
        {
            return false;
        }

        // A missing build part parses as -1 and is clamped to 0, so "17.2" packs to 17<<16 | 2<<8
        // | 0 = 1114624.
        var packedVersion = ((long)parsedVersion.Major << 16) |
                            ((long)parsedVersion.Minor << 8) |
                            (uint)Math.Max(0, parsedVersion.Build);
        return packedVersion >= MinimumRuntime && packedVersion <= MaximumRuntime;
    }
}

/// <summary>One current Xcode simulator Device, including existing states.</summary>
internal sealed record MobileSimulatorInstanceEvidence(
    string Name,
    string Udid,
    string State,
    string RuntimeIdentifier,
    string DeviceTypeIdentifier,
    bool IsAvailable)
{
    /// <summary>
    /// An instance counts as usable only when its availability flag is set and its state is not
    /// "Unavailable".
    /// </summary>
    internal bool IsUsable =>
        IsAvailable && State != "Unavailable";
}

/// <summary>Current Xcode's exact simulator Runtime and Device inventories.</summary>
internal sealed record MobileSimulatorDeviceInventory(
    IReadOnlyList<MobileSimulatorInstanceEvidence> Instances,
    IReadOnlyDictionary<string, string> RuntimeNamesByIdentifier);

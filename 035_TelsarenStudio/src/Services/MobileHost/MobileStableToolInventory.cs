/*
 * Groups one probe outcome per mobile toolchain component into a single immutable record, where
 * each outcome wraps its own typed evidence and list-valued components carry a read-only list. The
 * static AllNotRun factory yields an inventory in which no component has been probed.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services.MobileHost
{
    /// <summary>
    /// The tool-inventory probe outcomes: Xcode version, SDKs, simulator runtimes, simulator device
    /// types, .NET, and iOS packs.
    /// </summary>
    internal sealed record MobileStableToolInventory(
        MobileProbeOutcome<MobileXcodeVersionEvidence> XcodeVersion,
        MobileProbeOutcome<MobileSdkInventoryEvidence> Sdks,
        MobileProbeOutcome<IReadOnlyList<MobileSimulatorRuntimeEvidence>> Runtimes,
        MobileProbeOutcome<IReadOnlyList<MobileSimulatorDeviceTypeEvidence>> DeviceTypes,
        MobileProbeOutcome<MobileDotnetEvidence> Dotnet,
        MobileProbeOutcome<IReadOnlyList<MobileIosPackEvidence>> Packs)
    {
        /// <summary>
        /// Builds all six outcomes with NotRun and the same reason text, so a host where no
        /// component is probed still gets a complete inventory with every slot filled.
        /// </summary>
        internal static MobileStableToolInventory AllNotRun() => new(
            MobileProbeOutcome<MobileXcodeVersionEvidence>.NotRun("No probe runs for this component on this host."),
            MobileProbeOutcome<MobileSdkInventoryEvidence>.NotRun("No probe runs for this component on this host."),
            MobileProbeOutcome<IReadOnlyList<MobileSimulatorRuntimeEvidence>>.NotRun("No probe runs for this component on this host."),
            MobileProbeOutcome<IReadOnlyList<MobileSimulatorDeviceTypeEvidence>>.NotRun("No probe runs for this component on this host."),
            MobileProbeOutcome<MobileDotnetEvidence>.NotRun("No probe runs for this component on this host."),
            MobileProbeOutcome<IReadOnlyList<MobileIosPackEvidence>>.NotRun("No probe runs for this component on this host."));
    }
}

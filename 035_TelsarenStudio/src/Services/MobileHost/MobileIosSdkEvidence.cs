namespace Telsaren.Studio.Services.MobileHost;

/// <summary>One iOS SDK entry from the current Xcode's SDK inventory.</summary>
internal sealed record MobileIosSdkEvidence(
    MobileIosSdkKind Kind,
    string Name,
    string Identifier)
{
    internal string CatalogueToken => Identifier;
}

/// <summary>Current Xcode's exact SDK inventory.</summary>
internal sealed record MobileSdkInventoryEvidence(
    IReadOnlyList<MobileIosSdkEvidence> IosSdks)
{
    /// <summary>
    /// Takes the first device SDK in list order; null when none is listed.
    /// </summary>
    internal string? DeviceSdk =>
        IosSdks.FirstOrDefault(sdk => sdk.Kind == MobileIosSdkKind.Device)?.CatalogueToken;

    /// <summary>
    /// Same rule as the device SDK, for the first simulator entry.
    /// </summary>
    internal string? SimulatorSdk =>
        IosSdks.FirstOrDefault(sdk => sdk.Kind == MobileIosSdkKind.Simulator)?.CatalogueToken;
}

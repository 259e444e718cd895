/*
 * How a mobile app is exported: simulator app, device app, or store IPA.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileExportMethod
{
    SimulatorApp = 0,
    DevelopmentDeviceApp = 1,
    AppStoreIpa = 2,
}

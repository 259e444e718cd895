/*
 * Which iOS SDK a build uses: device or simulator.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileIosSdkKind
{
    Device = 0,
    Simulator = 1,
}

/*
 * Areas a mobile setup check covers, from Mac to compatibility.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileSetupArea
{
    Mac = 0,
    Xcode = 1,
    Dotnet = 2,
    Simulator = 3,
    Device = 4,
    Signing = 5,
    Compatibility = 6,
}

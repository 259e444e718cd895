/*
 * Categories of mobile host probe, from fast environment checks to Local.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileProbeCategory
{
    FastEnvironment = 0,
    ToolInventory = 1,
    DeviceDetail = 2,
    SigningInventory = 3,
    Local = 4,
}

/*
 * Holds a device count in use and an optional limit, which may be null.
 */
namespace Telsaren.Studio.Services.Licensing;

internal sealed record KeyTowerDeviceUsage(int Used, int? Limit);

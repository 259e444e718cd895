/*
 * Lock state of a mobile device; Unknown is the zero default.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileDeviceLockState
{
    Unknown = 0,
    Unlocked = 1,
    Locked = 2,
}

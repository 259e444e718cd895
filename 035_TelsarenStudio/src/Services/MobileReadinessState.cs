/*
 * Differs from the MobileHost enum of this name: Unknown is zero, Cancelled four.
 */
namespace Telsaren.Studio.Services;

internal enum MobileReadinessState
{
    Unknown = 0,
    Checking = 1,
    Ready = 2,
    Blocked = 3,
    Cancelled = 4,
}

/*
 * Readiness of the mobile host; NotChecked is the zero default.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileReadinessState
{
    NotChecked = 0,
    Checking = 1,
    Ready = 2,
    Blocked = 3,
    Unknown = 4,
}

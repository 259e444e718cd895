/*
 * State of one setup item, including in progress and needing a recheck.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileSetupItemState
{
    NotChecked = 0,
    Checking = 1,
    Ready = 2,
    ActionRequired = 3,
    Unknown = 4,
    InProgress = 5,
    NeedsRecheck = 6,
    Blocked = 7,
}

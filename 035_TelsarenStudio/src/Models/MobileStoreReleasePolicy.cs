/*
 * How a store version is released: manually, after approval, or scheduled.
 */
namespace Telsaren.Studio.Models;

public enum MobileStoreReleasePolicy
{
    Manual = 0,
    AfterApproval = 1,
    Scheduled = 2,
}

/*
 * The possible results of an update check, including an unavailable or failed check.
 */
namespace Telsaren.Studio.Services;

public enum UpdateCheckStatus
{
    UpdateAvailable,
    UpToDate,
    NotAvailable,
    Failed
}

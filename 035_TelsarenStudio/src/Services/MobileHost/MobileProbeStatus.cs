/*
 * Outcome of a mobile probe run, including timeout, cancellation and not run.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal enum MobileProbeStatus
{
    Succeeded = 0,
    Failed = 1,
    Malformed = 2,
    TimedOut = 3,
    Cancelled = 4,
    NotRun = 5,
}

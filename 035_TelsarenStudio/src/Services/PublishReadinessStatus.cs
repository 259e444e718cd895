/*
 * Publish readiness levels, ascending from Ready through Info and Warning to Error.
 */
namespace Telsaren.Studio.Services;

internal enum PublishReadinessStatus
{
    Ready = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
}

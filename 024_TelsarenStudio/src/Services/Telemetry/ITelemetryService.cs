/*
 * Declares a single asynchronous call that reports the studio being opened.
 */
namespace Telsaren.Studio.Services.Telemetry;

internal interface ITelemetryService
{
    Task TrackStudioOpenedAsync(CancellationToken ct);
}
